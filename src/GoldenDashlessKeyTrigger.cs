using Celeste.Mod;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using System.Linq;

namespace Celeste.Mod.FenriTo
{
    [CustomEntity("FenriTo/goldenDashlessKeyTrigger")]
    public class GoldenDashlessKeyTrigger : Trigger
    {
        public GoldenDashlessKeyTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
        }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            GoldenDashlessKey key = scene.Tracker.GetEntity<GoldenDashlessKey>();
            // Switches and gates are cleared when the room has no key, when no key was made, or when
            // the key already follows someone.
            if (key?.follower == null || key.follower.HasLeader)
            {
                foreach (Entity t in scene.Tracker.GetEntities<TouchSwitch>())
                {
                    t.RemoveSelf();
                }
                foreach (SwitchGate s in scene.Entities.OfType<SwitchGate>())
                {
                    // Awake runs before DestroyStaticMovers so the gate's static movers are
                    // attached and get destroyed with it.
                    s.Awake(scene);
				    s.DestroyStaticMovers();
                    s.RemoveSelf();
                }
            }
            // The trigger removes itself every time, since its work is done once on wake.
            RemoveSelf();
        }
    }
}
