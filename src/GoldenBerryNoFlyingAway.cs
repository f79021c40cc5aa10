/*
 * Defines a golden, winged strawberry entity, and through an IL hook on MapData.Load makes map
 * loading treat an entity with this entity's name the same way it treats a
 * "memorialTextController" entity. Load attaches the hook and Unload detaches it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoMod.Cil;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Mono.Cecil.Cil;
using System;
using Monocle;

namespace Celeste.Mod.FenriTo
{
    [RegisterStrawberry(false, true), CustomEntity(GoldenBerryNoFlyingAwayName)]
    public class GoldenBerryNoFlyingAway : Strawberry
    {
        /// <summary>
        /// This one string is both the entity's registered name and the value IsDashlessGolden
        /// compares against, so changing it changes both.
        /// </summary>
        public const string GoldenBerryNoFlyingAwayName = "FenriTo/goldenBerryNoFlyingAway";

        public GoldenBerryNoFlyingAway(EntityData data, Vector2 offset, EntityID gid) : base(data, offset, gid)
        {
            Golden = true;
            Winged = true;
        }
        public static void Load()
        {
            IL.Celeste.MapData.Load += RegisterDashlessIL;
        }

        public static void Unload()
        {
            IL.Celeste.MapData.Load -= RegisterDashlessIL;
        }

        private static void RegisterDashlessIL(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            cursor.Index = 0;
            // Stops right after the first call whose argument is the "memorialTextController"
            // string, while that call's bool result is still on the stack.
            if (cursor.TryGotoNext(MoveType.After, instr => instr.OpCode == OpCodes.Call && instr.Previous.MatchLdstr("memorialTextController")))
            {
                Logger.Log("FenriToModule", $"Injecting code to apply alvetec custom dashless golden at {cursor.Index} in IL for {cursor.Method.Name}");
                // Pushes local slot 3, which the delegate takes as the EntityData, so the patch
                // depends on that slot holding the entity being read.
                cursor.Emit(OpCodes.Ldloc_3);
                cursor.EmitDelegate<Func<bool, EntityData, bool>>(IsDashlessGolden);
            }
        }

        private static bool IsDashlessGolden(bool orig, EntityData entity)
        {
            // Keeps the original true result and adds a match on this entity's name, so other
            // entities are unaffected.
            return orig || entity.Name == GoldenBerryNoFlyingAwayName;
        }
    }
}
