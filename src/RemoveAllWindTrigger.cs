/*
 * On entry, removes every trigger whose exact type is WindTrigger, sets the first WindController
 * found to no wind, then removes itself.
 */
using System.Collections.Generic;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.FenriTo;

[CustomEntity("FenriTo/removeAllWindTrigger")]
public class RemoveAllWindTrigger : Trigger {
    public RemoveAllWindTrigger(EntityData data, Vector2 offset) : base(data, offset) {
    }

    public override void OnEnter(Player player) {
        base.OnEnter(player);
        List<Entity> entities = Scene.Tracker.GetEntities<Trigger>();
        List<Trigger> triggers = new List<Trigger>();
        foreach (Trigger trigger in entities) {
            // The exact type comparison leaves subclasses of WindTrigger in place.
            if (trigger.GetType() == typeof(WindTrigger)) triggers.Add(trigger);
        }
        foreach (var windTrigger in triggers) {
            windTrigger.RemoveSelf();
        }

        WindController w = Scene.Entities.FindFirst<WindController>();
        if (w != null) {
            // Without this, a controller already running would keep blowing after its triggers are
            // gone.
            w.SetPattern(WindController.Patterns.None);
        }
        RemoveSelf();
    }
}
