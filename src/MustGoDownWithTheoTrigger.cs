/*
 * Declares a trigger with no behaviour of its own; tracking lets other code look it up.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.FenriTo;

[Monocle.Tracked(false), CustomEntity("FenriTo/mustGoDownWithTheoTrigger")]
public class MustGoDownWithTheoTrigger : Trigger {
    public MustGoDownWithTheoTrigger(EntityData data, Vector2 offset) : base(data, offset) {
    }
}
