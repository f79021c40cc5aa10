/*
 * Makes screen-edge transitions in Alvetec areas depend on carrying Theo. An IL hook on
 * Level.EnforceBounds pins the player at the left edge, or turns off the down transition, while
 * Theo is not held. A hook on TheoCrystal.Update replaces Theo's own left and bottom edge handling
 * and his automatic move near the left edge. Each injected check asks MustTakeTheoLeft or
 * MustTakeTheoDown, so areas outside Alvetec keep vanilla behavior.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using MonoMod.Cil;
using System;
using System.Runtime.CompilerServices;
using Mono.Cecil.Cil;
using FMOD;
using Celeste.Mod.UI;
using On.Celeste;

namespace Celeste.Mod.FenriTo
{
    public static class TheoManager
    {
        // IL Gen manipulation
        public static void Load()
        {
            IL.Celeste.Level.EnforceBounds += CheckTheoBound;
            IL.Celeste.TheoCrystal.Update += CheckTheoUpdate;

        }

        public static void Unload()
        {
            IL.Celeste.Level.EnforceBounds -= CheckTheoBound;
            IL.Celeste.TheoCrystal.Update -= CheckTheoUpdate;
        }

        // Hooking methods
        public static bool MustTakeTheoLeft(Level level)
        {
            // Holding Theo is required at the left edge in Alvetec areas unless a
            // CanGoLeftWithoutTheoTrigger exists in the level.
            return Util.IsAlvetecAreaKey(level.Session.Area) && level.Tracker.GetEntity<CanGoLeftWithoutTheoTrigger>() == null;
        }
        public static bool MustTakeTheoDown(Level level)
        {
            // Holding Theo is required at the bottom edge only in Alvetec areas that contain a
            // MustGoDownWithTheoTrigger.
            return Util.IsAlvetecAreaKey(level.Session.Area) && level.Tracker.GetEntity<MustGoDownWithTheoTrigger>() != null;
        }

        public static bool CheckTheo(Player player)
        {
            TheoCrystal theo = player.level.Tracker.GetEntity<TheoCrystal>();

            // A level with no TheoCrystal always passes. Otherwise the player must be holding
            // Theo.
            return theo == null || (player.Holding != null && player.Holding.IsHeld && player.Holding.Entity is TheoCrystal);
        }

        // helper methods for IL
        private static void CheckTheoBound(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            cursor.Index = 0;
            ILLabel label = null;
            // The pattern spans the end of the horizontal bounds call (ldarg1, OnBoundsH, br) and
            // the left-edge test after it. The label captures that br's target, where vanilla
            // continues after handling a horizontal bound.
            if (cursor.TryGotoNext(MoveType.Before,
                instr => instr.MatchLdarg1() && Util.OffsetInstr(instr, 1).MatchCallvirt<Player>("OnBoundsH") && Util.OffsetInstr(instr, 2).MatchBr(out label)
                && Util.OffsetInstr(instr, 3).MatchLdarg1() && Util.OffsetInstr(instr, 4).MatchCallvirt<Entity>("get_Left")
                && Util.OffsetInstr(instr, 5).OpCode == OpCodes.Ldloca_S && Util.OffsetInstr(instr, 6).MatchCall<Rectangle>("get_Left")
                && Util.OffsetInstr(instr, 7).MatchConvR4() && Util.OffsetInstr(instr, 8).OpCode == OpCodes.Bge_Un)) // find if(player.Left < bounds.Left + 1) condition
            {
                Logger.Log("FenriToModule", $"Injecting code to apply alvetec theo left bound at {cursor.Index} in IL for {cursor.Method.Name}");
                // Moving past the three OnBoundsH instructions puts the cursor at the start of the
                // left-edge test. MoveAfterLabels makes branches landing there run the injected
                // check first.
                cursor.Index += 3;
                cursor.MoveAfterLabels();
                cursor.Emit(OpCodes.Ldarg_0);
                cursor.Emit(OpCodes.Ldarg_1);
                cursor.EmitDelegate(CheckLeftBound);
                // When CheckLeftBound pins the player it returns true, and this jump skips the
                // vanilla left-edge code.
                cursor.Emit(OpCodes.Brtrue, label);

            }
            cursor.Index = 0;
            // Here the label is the brtrue's target, the path taken when DisableDownTransition is
            // set; the cursor sits on the fall-through path.
            if (cursor.TryGotoNext(MoveType.After,
                instr => instr.MatchBrtrue(out label) && instr.Previous.MatchLdfld<LevelData>("DisableDownTransition")
                )) // find if(!player.DisableDownTransition && ...)
            {
                Logger.Log("FenriToModule", $"Injecting code to apply alvetec theo down bound at {cursor.Index} in IL for {cursor.Method.Name}");
                cursor.MoveBeforeLabels();
                cursor.Emit(OpCodes.Ldarg_0);
                cursor.Emit(OpCodes.Ldarg_1);
                cursor.EmitDelegate(CheckDownBound);
                // A false result takes the same jump as DisableDownTransition, so without Theo the
                // bottom edge acts as if down transitions were disabled.
                cursor.Emit(OpCodes.Brfalse, label);

            }
        }

        private static bool CheckLeftBound(Level level, Player player)
        {
            // For example, with Bounds.Left at 100 and the player's Left at 99.5, the player is
            // set to 101 and held there until Theo is carried.
            if (MustTakeTheoLeft(level) && !CheckTheo(player) && player.Left < level.Bounds.Left + 1)
            {
                player.Left = level.Bounds.Left + 1;
                return true;
            }
            return false;
        }

        private static bool CheckDownBound(Level level, Player player)
        {
            if (MustTakeTheoDown(level) && !CheckTheo(player))
                return false;
            return true;
        }

        private static void CheckTheoUpdate(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            cursor.Index = 0;
            ILLabel target = null;
            // The target is the branch right after Theo's RemoveSelf. All three later injections
            // jump to it when their delegate returns true.
            if (cursor.TryGotoNext(MoveType.After,
                instr => instr.MatchCall<Entity>("RemoveSelf") && instr.Next.MatchBr(out target) // find this.RemoveSelf();
                ))
            {


                // Injecting after the bge.un.s puts the call on the fall-through path, so
                // TheoUpdateLeft runs only while the vanilla near-left-edge condition holds.
                if (cursor.TryGotoNext(MoveType.After,
                    instr => instr.OpCode == OpCodes.Bge_Un_S)) // find if (this.Center.X < this.level.Bounds.Left + 10)
                {
                    Logger.Log("FenriToModule", $"Injecting code to apply alvetec theo left update at {cursor.Index} in IL for {cursor.Method.Name}");
                    cursor.Emit(OpCodes.Ldarg_0);
                    cursor.EmitDelegate(TheoUpdateLeft);
                    cursor.Emit(OpCodes.Brtrue, target);

                }
            }
            cursor.Index = 0;
            if (cursor.TryGotoNext(MoveType.After,
                instr => instr.MatchLdstr("event:/game/general/assist_screenbottom")
                ))
            {
                // Searching back from the bottom-edge sound reaches the branch into the invincible
                // bottom case.
                if (cursor.TryGotoPrev(MoveType.After,
                    instr => instr.OpCode == OpCodes.Brfalse_S)) // find if (this.invincible)
                {
                    Logger.Log("FenriToModule", $"Injecting code to apply alvetec theo down invincible update at {cursor.Index} in IL for {cursor.Method.Name}");
                    cursor.Emit(OpCodes.Ldarg_0);
                    cursor.EmitDelegate(TheoUpdateDown);
                    cursor.Emit(OpCodes.Brtrue, target);

                }
            }
            cursor.Index = 0;
            if (cursor.TryGotoNext(MoveType.After,
                instr => instr.MatchCallvirt<TheoCrystal>("Die") // find method call base.Die()
                ))
            {
                // The same backward search from Die lands inside the fallen-below-bounds case, so
                // both bottom cases go through TheoUpdateDown.
                if (cursor.TryGotoPrev(MoveType.After,
                    instr => instr.OpCode == OpCodes.Ble_Un_S)) // find if (this.Top - 8 > this.level.Bounds.Bottom)
                {
                    Logger.Log("FenriToModule", $"Injecting code to apply alvetec theo down update at {cursor.Index} in IL for {cursor.Method.Name}");
                    cursor.Emit(OpCodes.Ldarg_0);
                    cursor.EmitDelegate(TheoUpdateDown);
                    cursor.Emit(OpCodes.Brtrue, target);

                }
            }
            cursor.Index = 0;
            
            if (cursor.TryGotoNext(MoveType.After,
                instr => instr.MatchCall<Rectangle>("get_Left") && instr.Next.MatchLdcI4(10) && instr.Next.Next.MatchAdd() // find this.level.Bounds.Left + 10
                ))
            {
                // The 32 pushed here is the auto-move speed near the left edge. GetAutoMoveLeft
                // takes it with Theo and leaves its own result in its place.
                if (cursor.TryGotoNext(MoveType.After,
                    instr => instr.MatchLdcR4(32)
                    ))
                {
                    Logger.Log("FenriToModule", $"Injecting code to apply alvetec theo auto left move at {cursor.Index} in IL for {cursor.Method.Name}");
                    cursor.Emit(OpCodes.Ldarg_0);
                    cursor.EmitDelegate(GetAutoMoveLeft);

                }
            }
        }

        private static bool TheoUpdateLeft(TheoCrystal theo)
        {
            // Returns true for the whole near-edge zone even when nothing moves, so vanilla
            // handling never runs in these areas. Theo only drifts left once his center is past
            // Bounds.Left.
            if (MustTakeTheoLeft(theo.Level))
            {
                if (theo.Center.X < theo.Level.Bounds.Left)
                {
                    theo.MoveH(-32f * Engine.DeltaTime, null, null); // always get knocked back
                    // At 60 frames per second Theo moves about 0.53 pixels per frame. He is
                    // removed once his right side is more than 8 pixels past the left bound.
                    if (theo.Right + 8f < theo.Level.Bounds.Left)
                    {
                        theo.RemoveSelf();
                    }
                }
                
                return true;
            }
            return false;
        }

        private static bool TheoUpdateDown(TheoCrystal theo)
        {
            if (MustTakeTheoDown(theo.Level))
            {
                // Both vanilla bottom cases become a steady 32 pixels per second fall, with
                // removal once Theo's top is more than 8 pixels below the bounds.
                theo.MoveV(32f * Engine.DeltaTime, null, null);
                if (theo.Top - 8f > theo.Level.Bounds.Bottom)
                {
                    theo.RemoveSelf();
                }
                return true;
            }
            return false;
        }

        private static float GetAutoMoveLeft(float orig, TheoCrystal theo)
        {
            if (MustTakeTheoLeft(theo.Level))
            {
                return 0f;  // disable automove
            }
            return orig;
        }

        //Other helper methods
        public static bool Is5BEasyMode()
        {
            // Reads the Easy5B value from the module's save data; Set5BEasyMode writes the same
            // field.
            return FenriToModule.AlvetecSaveData.Easy5B;
        }

        public static void Set5BEasyMode(bool easy)
        {
            FenriToModule.AlvetecSaveData.Easy5B = easy;
        }
    }
}
