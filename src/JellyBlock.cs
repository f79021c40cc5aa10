using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.FenriTo;

/// <summary>
/// Glass block that only shows up when the player holds a glider
/// </summary>
[TrackedAs(typeof(GlassBlock))]
[CustomEntity("FenriTo/jellyBlock")]
public class JellyBlock : GlassBlock
{
    public JellyBlock(EntityData data, Vector2 offset) : base(data, offset) {}

    public override void Awake(Scene scene)
    {
        // This is checked only once, when the block wakes, so it does not appear or vanish later.
        Player player = scene.Entities.FindFirst<Player>();
        if (player.Holding != null && player.Holding.Entity is Glider)
        {
            base.Awake(scene);
        }
        else
        {
            RemoveSelf();
        }
    }
}
