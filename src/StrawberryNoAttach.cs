/*
 * Builds a strawberry whose seeds do not ride solids. The berry's constructor swaps the base seeds
 * for StrawberrySeedNoAttach ones. A hook around StrawberrySeed.ReturnRoutine then puts their
 * depth back to 0 after the vanilla routine ends. Load and Unload add and remove that hook.
 */
using Celeste.Mod.Entities;
using Monocle;
using On.Celeste;
using System.Collections;

namespace Celeste.Mod.FenriTo
{
    [CustomEntity("FenriTo/strawberryNoAttach")]
    [RegisterStrawberry(true, false)]
    public class StrawberryNoAttach : Strawberry
    {
        public StrawberryNoAttach(EntityData data, Microsoft.Xna.Framework.Vector2 offset, EntityID gid) : base(data, offset, gid)
        {
            if (Seeds != null)
            {
                // The base seeds are thrown away and rebuilt one per map node, keeping each node's
                // index and the ghost state.
                Seeds.Clear();
                for (int i = 0; i < data.Nodes.Length; i++)
                {
                    Seeds.Add(new StrawberrySeedNoAttach(this, offset + data.Nodes[i], i, isGhostBerry));
                }
            }
        }
    }

    [TrackedAs(typeof(StrawberrySeed))]
    public class StrawberrySeedNoAttach : StrawberrySeed
    {
        public StrawberrySeedNoAttach(Strawberry strawberry, Microsoft.Xna.Framework.Vector2 position, int index, bool ghost) : base(strawberry, position, index, ghost)
        {
            // Dropping the StaticMover keeps the seed from being carried by solids. Depth 0 is the
            // value ResetReturnDepth restores.
            Remove(Get<StaticMover>());
            Depth = 0;
        }

        public static void Load()
        {
            On.Celeste.StrawberrySeed.ReturnRoutine += ResetReturnDepth;
        }

        public static void Unload()
        {
            On.Celeste.StrawberrySeed.ReturnRoutine -= ResetReturnDepth;
        }

        /// <summary>
        /// ReturnRoutine changes depth in its vanilla form. Resetting depth to 0 after running it
        /// keeps these seeds at their constructor depth when they return.
        /// </summary>
        private static IEnumerator ResetReturnDepth(On.Celeste.StrawberrySeed.orig_ReturnRoutine orig, StrawberrySeed self)
        {
            IEnumerator origEnum = orig(self);
            while (origEnum.MoveNext())
            {
                yield return origEnum.Current;
            }
            // The hook wraps the routine for every seed, so this type test limits the depth reset
            // to this class.
            if (self is StrawberrySeedNoAttach)
                self.Depth = 0;
        }
    }

}
