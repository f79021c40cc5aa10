/*
 * One-shot trigger that hands camera control from the vanilla offset and target triggers to
 * AlvetecCameraOffsetTrigger. It acts through a single scan of all tracked Triggers on entry, and
 * removing itself afterwards means it never runs twice.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Cil;
using System.Collections.Generic;

namespace Celeste.Mod.FenriTo
{
    [CustomEntity("FenriTo/switchCameraOffsetTrigger")]
    public class SwitchCameraOffsetTrigger : Trigger
    {
        public bool RemoveTarget = false;
        public SwitchCameraOffsetTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
            RemoveTarget = data.Bool("removeTarget", false);
        }
        /// <summary>
        /// On entering, every exact CameraOffsetTrigger is removed. CameraTargetTriggers narrower
        /// than 3000 are removed only when removeTarget is set, and Alvetec offset triggers are
        /// enabled.
        /// </summary>
        public override void OnEnter(Player player)
        {
            base.OnEnter(player);
            List<Entity> list = base.Scene.Tracker.GetEntities<Trigger>();
            List<Trigger> killList = new List<Trigger>();
            // Triggers to delete are gathered during the scan and removed in a second loop. For
            // example, a CameraTargetTrigger 320 wide is removed, while one 3200 wide stays.
            foreach (Trigger item in list)
            {
                // Exact type comparison rather than is, so subclasses of these vanilla triggers
                // are kept. Because of the else chain, a trigger is either removed or enabled,
                // never both.
                if (item.GetType() == typeof(CameraOffsetTrigger))
                    killList.Add(item);
                else if (RemoveTarget && item.GetType() == typeof(CameraTargetTrigger) && item.Width < 3000) // seperated camera
                    killList.Add(item);
                else if (item is AlvetecCameraOffsetTrigger alvetecTrigger)
                    alvetecTrigger.Working = true;
            }
            foreach (Trigger k in killList)
            {
                k.RemoveSelf();
            }
            this.RemoveSelf();
        }
    }
}
