using System.Linq;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.FenriTo;

/// <summary>
/// One seed of a SeedKey. The player takes it as a follower; once every seed of its key follows the
/// player, the seeds are gathered and the key appears.
/// </summary>
public class SeedKeySeed : Entity {
    private SeedKey seedKey;
    public Follower Follower;

    public SeedKeySeed(SeedKey seedKey, Vector2 position, int index) : base(position) {
        this.seedKey = seedKey;
        Depth = -100;
        Collider = new Hitbox(12f, 12f, -6f, -6f);
        Add(Follower = new Follower());
        Add(new PlayerCollider(OnPlayer));
    }

    private void OnPlayer(Player player) {
        player.Leader.GainFollower(Follower);
        Collidable = false;
        Depth = -1000000;
        if (seedKey.Seeds.All(seed => seed.Follower.Leader == player.Leader)) {
            foreach (SeedKeySeed seed in seedKey.Seeds) {
                player.Leader.LoseFollower(seed.Follower);
                seed.RemoveSelf();
            }
            seedKey.CollectedSeeds();
        }
    }
}
