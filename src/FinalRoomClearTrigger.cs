/*
 * Clears the final room when a session flag named in the map data is set. On Awake it removes
 * lightning, breaker boxes, several trigger types, boosts, fling birds and smaller camera target
 * triggers, then removes itself. A static hook on Level.GetFullCameraTargetAt replaces the camera
 * target with the player's own CameraTarget while a tracked instance's flag is on. Load and Unload
 * attach and detach that hook and must be called in pairs.
 */
using Celeste.Mod;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.ModInterop;
using System.Collections.Generic;

namespace Celeste.Mod.FenriTo
{
    [CustomEntity("FenriTo/finalRoomClearTrigger")]
    [Tracked(false)]
    public class FinalRoomClearTrigger : Trigger
    {
        /// <summary>
        /// Reads the flag from the session on every access, so it follows later changes to the
        /// flag.
        /// </summary>
        public bool Working => SceneAs<Level>().Session.GetFlag(flag);

        private string flag;
        public FinalRoomClearTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
            flag = data.Attr("flag", "");
        }
        public override void Awake(Scene scene)
        {
            base.Awake(scene);

            if (Working)
            {
                List<Entity> removeList = new List<Entity>();
                foreach (Entity e in scene.Entities)
                {
                    if(e is LightningBreakerBox breakerBox)
                    {
                        // A box whose static mover list is still empty is awakened first, so
                        // DestroyStaticMovers has attached movers to destroy. The box itself then
                        // falls through to removal.
                        if (breakerBox.staticMovers.Count == 0)
                            e.Awake(scene);
                        breakerBox.DestroyStaticMovers();
                    }
                    else if(!(e is Lightning || e is WindTrigger || e is ChangeRespawnTrigger || e is BadelineBoost || e is FlingBird || e is CameraOffsetTrigger || (e is CameraTargetTrigger && e.Width < 3000f)))
                    {
                        continue;
                    }
                    removeList.Add(e);
                }
                // Removal happens in a second pass over the collected list.
                foreach (Entity e in removeList)
                {
                    e.RemoveSelf();
                }
                RemoveSelf();
            }
        }
        public static void Load()
        {
            On.Celeste.Level.GetFullCameraTargetAt += FinalRoomGetCamera;
        }
        public static void Unload()
        {
            On.Celeste.Level.GetFullCameraTargetAt -= FinalRoomGetCamera;
        }

        /// <summary>
        /// Moves the player to the queried point just long enough to read CameraTarget, then
        /// restores the real position. The original method is skipped entirely in that case.
        /// </summary>
        private static Vector2 FinalRoomGetCamera(On.Celeste.Level.orig_GetFullCameraTargetAt orig, Level self, Player player, Vector2 at)
        {
            FinalRoomClearTrigger trigger = self.Tracker.GetEntity<FinalRoomClearTrigger>();
            if (trigger != null && trigger.Working)
            {
                Vector2 holdPosition = player.Position;
                player.Position = at;
                Vector2 cameraTarget = player.CameraTarget;
                player.Position = holdPosition;
                return cameraTarget;
            }
            return orig(self, player, at);
        }
    }
}
