/*
 * Makes Theo's crystal impossible to pick up once the two conditions in Fake both hold, checking
 * on Awake and again on every Update until then. When they first hold, the crystal's pickup hitbox
 * is shifted away and any MustGoDownWithTheoTrigger is removed. After that the triggered field
 * makes later calls return at once.
 */
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.Entities;
using MonoMod.RuntimeDetour;
using Celeste.Mod;

namespace Celeste.Mod.FenriTo
{
    [CustomEntity("FenriTo/fakeTheoTrigger")]
    public class FakeTheoTrigger : Trigger
    {
        private bool triggered;
        private Session session;
        public FakeTheoTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
            triggered = false;
        }
        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            session = (scene as Level).Session;

            Fake();
        }
        public override void Update()
        {
            base.Update();
            Fake();
        }
        private void Fake()
        {
            // Set only after a successful run, so the work happens at most once per instance.
            if (triggered) return;
            if(Easy5BDialogTrigger.HasMadeChoice(session) && TheoManager.Is5BEasyMode())
            {
                TheoCrystal theo = Scene.Tracker.GetEntity<TheoCrystal>();
                if(theo != null && theo.Hold.PickupCollider is Hitbox hitbox)
                {
                    // The hitbox position is relative to the crystal, so an offset of 800, 800
                    // puts the grab area well away from Theo.
                    hitbox.Position.X = 800;
                    hitbox.Position.Y = 800;
                }
                MustGoDownWithTheoTrigger mustGoDownTrigger = Scene.Tracker.GetEntity<MustGoDownWithTheoTrigger>();
                if (mustGoDownTrigger != null) mustGoDownTrigger.RemoveSelf();
                triggered = true;
            }
        }
    }
}
