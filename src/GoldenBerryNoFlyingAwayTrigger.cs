/*
 * Stops golden winged strawberries from reacting to dashes. On Awake it strips the DashListener
 * from every strawberry that is both golden and winged, then removes itself, so it acts once per
 * room load.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.Entities;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.FenriTo
{
    [CustomEntity("FenriTo/goldenBerryNoFlyingAwayTrigger")]
    public class GoldenBerryNoFlyingAwayTrigger : Trigger
    {
        public GoldenBerryNoFlyingAwayTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {

        }
        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            List<Strawberry> berries = scene.Entities.FindAll<Strawberry>();
            foreach(Strawberry berry in berries)
            {
                if(berry.Golden && berry.Winged)
                {
                    DashListener listener = berry.Get<DashListener>();
                    // A berry without a listener is left untouched.
                    if (listener != null)
                        berry.Remove(listener);
                }
            }
            RemoveSelf();
        }
    }
}
