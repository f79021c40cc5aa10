/*
 * While the player stays inside, takes the first SandwichLava in the scene out of it when the
 * player is left of 95% of the trigger's width, and adds the same instance back once they pass
 * that point. The lava field holds the removed instance in between, so it is removed only once
 * until it is shown again.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.FenriTo;

[CustomEntity("FenriTo/hideSandwichLavaTrigger")]
public class HideSandwichLavaTrigger : Trigger {
    const float threshold = 0.95f;

    SandwichLava lava;

    public HideSandwichLavaTrigger(EntityData data, Vector2 offset) : base(data, offset) {
        lava = null;
    }

    public override void OnStay(Player player) {
        base.OnStay(player);
        // Ranges from 0 at the left edge to 1 at the right. For example, 96 px across a 100 px
        // trigger gives 0.96, which shows the lava.
        float playerProximity = this.GetPositionLerp(player, PositionModes.LeftToRight);
        if (playerProximity < threshold) {
            HideLava();
        }
        else {
            ShowLava();
        }
    }

    void HideLava() {
        if (lava == null) {
            lava = Scene.Entities.OfType<SandwichLava>().FirstOrDefault();
            if (lava != null) {
                lava.Waiting = true;
                lava.RemoveSelf();
            }
        }
    }

    void ShowLava() {
        if (lava != null) {
            lava.Waiting = true;
            Scene.Add(lava);
            lava = null;
        }
    }
}
