/*
 * Trigger that sets its session flag once the player stays inside it while holding a Glider, then
 * removes itself, so the flag is set once per load of the trigger.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.FenriTo
{
    [CustomEntity("FenriTo/setFlagWithJellyTrigger")]
    public class SetFlagWithJellyTrigger : Trigger
    {
        private string flag;
        public SetFlagWithJellyTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
            flag = data.Attr("flag", "");
        }
        public override void OnStay(Player player)
        {
            base.OnStay(player);
            // Any other held entity does nothing, and the trigger stays in place.
            if (player.Holding != null && player.Holding.Entity is Glider) {
                (base.Scene as Level).Session.SetFlag(flag, true);
                this.RemoveSelf();
            }
        }
    }
    
}
