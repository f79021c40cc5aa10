/*
 * Lets a map choose the room that PlayerSeeker's end sequence sends the player to. Load uses
 * reflection to attach an IL hook to the anonymous method inside PlayerSeeker.End. That hook finds
 * the level's controller just before the level is unloaded, then replaces the fixed "c-00" room
 * name with the result of GetTargetRoom.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Cil;
using System;
using System.Reflection;
using MonoMod.RuntimeDetour;
using Mono.Cecil.Cil;

namespace Celeste.Mod.FenriTo
{
    /// <summary>
    /// The room name is read by the PlayerSeeker end-cutscene hook. An empty attribute keeps the
    /// default target.
    /// </summary>
    [CustomEntity("FenriTo/seekerTeleportController")]
    [Tracked(false)]
    public class SeekerTeleportController : Entity
    {
        public string room;
        public SeekerTeleportController(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            room = data.Attr( "room" , "");
        }

        private static ILHook playerSeekerTeleportHook;

        public static void Load()
        {
            
            playerSeekerTeleportHook = new ILHook(Util.GetNestedType(typeof(Celeste.PlayerSeeker), "<>c__DisplayClass14_0")
                .GetMethod("<End>b__0", BindingFlags.NonPublic | BindingFlags.Instance),
                SetTargetRoomIL);
        }

        public static void Unload()
        {
            // Load must have run first; otherwise the hook field is still null here.
            playerSeekerTeleportHook.Dispose();
        }

        // IL Gen: if the teleport controller exist, change targetRoom to the stored one
        private static void SetTargetRoomIL(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            cursor.Index = 0;
            VariableDefinition variableDefinition = new VariableDefinition(il.Import(typeof(SeekerTeleportController)));
            il.Body.Variables.Add(variableDefinition);
            if (cursor.TryGotoNext(MoveType.Before,
                 instr => instr.MatchCallvirt<Level>("UnloadLevel")))
            {
                Logger.Log("FenriToModule", $"Injecting code to apply alvetec seeker teleport at {cursor.Index} in IL for {cursor.Method.Name}");
                // Dup copies the Level that UnloadLevel is about to be called on. FindController
                // consumes the copy, and the original call still gets its receiver.
                cursor.Emit(OpCodes.Dup);
                cursor.EmitDelegate(FindController);
                // The controller is looked up before the unload call and kept in a new local,
                // ready for the later string swap.
                cursor.EmitStloc(variableDefinition);

                if (cursor.TryGotoNext(MoveType.After,
                     instr => instr.MatchLdstr("c-00")))
                {
                    cursor.EmitLdloc(variableDefinition);
                    // GetTargetRoom takes the pushed "c-00" and leaves its own result on the
                    // stack. If this match fails, the stored local is never read.
                    cursor.EmitDelegate(GetTargetRoom);
                }

            }
        }


        private static SeekerTeleportController FindController(Level level)
        {
            // Returns null when the level has no tracked controller, which GetTargetRoom treats as
            // keeping the original room.
            return level.Tracker.GetEntity<SeekerTeleportController>();
        }
        private static string GetTargetRoom(string orig, SeekerTeleportController controller)
        {
            // With no controller in the level, or no room named, the vanilla room is used.
            if (controller == null || string.IsNullOrEmpty(controller.room)) return orig;
            return controller.room;
        }
    }
    
}
