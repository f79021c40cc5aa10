/*
 * Touch switch drawn at the depth given by the entity's "depth" field (default 0), tracked as a
 * plain TouchSwitch.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.FenriTo
{
    [CustomEntity("FenriTo/depthTouchSwitch")]
    [TrackedAs(typeof(TouchSwitch))]
    public class DepthTouchSwitch : TouchSwitch
    {
        public DepthTouchSwitch(EntityData data, Vector2 offset) :
            base(data, offset)
            {
                Depth = data.Int("depth", 0);
            }
    }
}
