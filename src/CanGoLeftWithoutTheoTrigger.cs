/*
 * Registers a trigger under the FenriTo/canGoLeftWithoutTheoTrigger entity name that has no
 * behaviour of its own; it is tracked so other code can find it through the scene tracker.
 */
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.FenriTo
{
    // Name: FenriTo/canGoLeftWithoutTheoTrigger
    [CustomEntity("FenriTo/canGoLeftWithoutTheoTrigger")]
    [Tracked(false)]
    public class CanGoLeftWithoutTheoTrigger : Trigger
    {
        public CanGoLeftWithoutTheoTrigger(EntityData data, Vector2 offset)
            : base(data, offset)
        {
        }
    }
}
