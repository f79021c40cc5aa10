/*
 * Exercises the mod's berry entities inside freshly built levels: the seeker berry that a seeker
 * carries and collects, seeker berry seeds that follow a seeker, seeds that do not attach, and the
 * golden berry that does not fly away. Each section builds a new level through Reflection, adds
 * entities, steps frames and then checks followers, session lists, save stats or depth. Private
 * hook methods are reached by passing their type and name to Call, so renaming those methods
 * breaks these tests without a compile error.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.FenriTo;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace FenriTo.Tests;

public class BerryTests : World {
    /// <summary>
    /// Every section starts from a new level of the same map, with a player entity at (300, 170)
    /// followed by whatever entity data the caller passes.
    /// </summary>
    private static Level Reflection(params EntityData[] entities) => Play("Dong_0/6Noitcelfer", Data("player", 300, 170), entities);

    [Fact]
    public void Job21_SeekerCarriesAndCollectsItsBerryAndGathersItsSeeds() {
        Level level = Reflection();
        SaveData save = Save(level.Session.Area);
        Seeker seeker = new Seeker(Data("seeker", 100, 100), Vector2.Zero);
        level.Add(seeker);
        // The winged berry is placed at the seeker's own position (100, 100), so a single frame is
        // enough for the seeker to pick it up.
        level.Add(new SeekerBerry(Data("FenriTo/seekerBerry", 100, 100, 1, values: ("winged", true)), Vector2.Zero, new EntityID("a-00", 1)));
        Frames(level);
        SeekerBerry berry = level.Entities.FindFirst<SeekerBerry>();
        Assert.Same(berry, seeker.Get<Leader>().Followers.Single().Entity);
        Assert.False(berry.Free);
        // Firing the dash listener while the seeker carries the berry is expected to end, within
        // 30 frames, in a full collection: the berry leaves the scene, one points entity appears,
        // and its ID lands in both Strawberries and DoNotLoad.
        berry.Get<DashListener>().OnDash(Vector2.UnitX);
        Frames(level, 30);
        Assert.Null(berry.Scene);
        Assert.Single(level.Entities.OfType<StrawberryPoints>());
        Assert.Contains(berry.ID, level.Session.Strawberries);
        Assert.Contains(berry.ID, level.Session.DoNotLoad);
        Assert.Equal(1, save.GetLevelSetStatsFor("Dong_0").TotalStrawberries);

        level = Reflection();
        seeker = new Seeker(Data("seeker", 0, 0), Vector2.Zero);
        // Two nodes give this berry two seeds; until every seed is gathered the berry reports
        // WaitingOnSeeds.
        berry = new SeekerBerry(new EntityData { Name = "FenriTo/seekerBerry", ID = 2, Position = new Vector2(200, 50), Nodes = new[] { new Vector2(10, 10), new Vector2(30, 10) } }, Vector2.Zero, new EntityID("a-00", 2));
        level.Add(seeker);
        level.Add(berry);
        Frames(level, 2);
        Assert.True(berry.WaitingOnSeeds);
        foreach (StrawberrySeed seed in berry.Seeds)
            seed.Get<SeekerCollider>().OnCollide(seeker);
        // Forty frames after the last seed is touched the level is frozen for the gathering
        // sequence, and 600 more frames let that sequence finish before the checks on the berry.
        Frames(level, 40);
        Assert.True(level.Frozen);
        Frames(level, 600);
        Assert.False(level.Frozen);
        Assert.False(berry.WaitingOnSeeds);
        Assert.Empty(level.Entities.OfType<SeekerBerrySeed>());
        Assert.Same(berry, seeker.Get<Leader>().Followers.Single().Entity);
        // After gathering, the berry follows the seeker and sits exactly on the seeker's position.
        Assert.Equal(seeker.Position, berry.Position);

        level = Reflection();
        // No nodes here, so the berry is live at once at its start point (100, 100), which the
        // loop below expects it to return to.
        berry = new SeekerBerry(Data("FenriTo/seekerBerry", 100, 100, 3), Vector2.Zero, new EntityID("a-00", 3));
        level.Add(berry);
        Frames(level);
        // The loop runs twice so that a second seeker death, after the berry has already returned
        // once, is also covered.
        for (int death = 0; death < 2; death++) {
            seeker = new Seeker(Data("seeker", 150, 100), Vector2.Zero);
            level.Add(seeker);
            berry.Get<SeekerCollider>().OnCollide(seeker);
            // Moving the berry onto the seeker before the death makes the return to (100, 100) a
            // real move rather than a no-op.
            berry.Position = seeker.Position;
            SeekerBerry.BeforeSeekerDied(seeker);
            Frames(level, 30);
            Assert.Equal(new Vector2(100, 100), berry.Position);
        }
    }

    [Fact]
    public void SeekerBerrySeedsDropWhenTheirSeekerIsStruckAndLeadersDropOnDeath() {
        Level level = Reflection();
        Seeker seeker = new Seeker(Data("seeker"), Vector2.Zero);
        Strawberry berry = new SeekerBerry(new EntityData { Name = "FenriTo/seekerBerry", Nodes = new[] { new Vector2(10, 10), new Vector2(30, 10) } }, Vector2.Zero, new EntityID("a-00", 2));
        level.Add(seeker);
        level.Add(berry);
        Frames(level, 2);
        // Seeds exist only after the two frames above, since the berry builds them when it is
        // added.
        StrawberrySeed seed = berry.Seeds[0];
        seed.Get<SeekerCollider>().OnCollide(seeker);
        // SeekerBerryUpdate reports true once a seeker collider has claimed the seed, and the
        // seed's follower then has a leader.
        Assert.True((bool)Call(typeof(SeekerBerrySeed), "SeekerBerryUpdate", seed));
        Assert.True(seed.follower.HasLeader);
        // After the seeker's State is set to 6, the next update makes the seed drop its leader.
        seeker.State = 6;
        Call(typeof(SeekerBerrySeed), "SeekerBerryUpdate", seed);
        Assert.False(seed.follower.HasLeader);
        // A seed built straight from the constructor, never touched by a seeker, makes the update
        // report false.
        Assert.False((bool)Call(typeof(SeekerBerrySeed), "SeekerBerryUpdate", new StrawberrySeed(berry, Vector2.Zero, 0, false)));

        seed.Get<SeekerCollider>().OnCollide(seeker);
        // Re-attaching the seed and then calling BeforeSeekerDied must leave the seeker with no
        // followers at all.
        SeekerBerry.BeforeSeekerDied(seeker);
        Assert.Empty(seeker.Get<Leader>().Followers);
    }

    [Fact]
    public void Job23_SeedsThatDoNotAttachComeBackAtDepthZero() {
        // The single node sits on the player spawn (300, 170), so the player picks up the seed
        // within the first two frames.
        EntityData data = new EntityData { Name = "FenriTo/strawberryNoAttach", ID = 3, Position = new Vector2(200, 50), Nodes = new[] { new Vector2(300, 170) } };
        Level level = Reflection(data);
        Frames(level, 2);
        StrawberrySeedNoAttach seed = Assert.IsType<StrawberrySeedNoAttach>(level.Tracker.GetEntity<StrawberrySeed>());
        // While followed, the no-attach seed has no StaticMover and sits at depth -1000000.
        Assert.Null(seed.Get<StaticMover>());
        Assert.Equal(-1000000, seed.Depth);
        Player player = level.Tracker.GetEntity<Player>();
        player.Leader.LoseFollowers();
        player.Position = new Vector2(20, 20);
        // Once the seed is dropped and the player moved far away, 30 frames bring the seed back to
        // depth 0.
        Frames(level, 30);
        Assert.Equal(0, seed.Depth);

        // An ordinary seed placed on the player is picked up and dropped the same way, but after
        // one frame it stays at -1000000, which is the contrast this test relies on.
        StrawberrySeed plain = new StrawberrySeed(seed.Strawberry, new Vector2(20, 20), 1, false);
        level.Add(plain);
        Frames(level, 2);
        player.Leader.LoseFollowers();
        Frames(level);
        Assert.Equal(-1000000, plain.Depth);
    }

    [Fact]
    public void Job24_GoldenBerryThatDoesNotFlyAwayCountsAsDashlessGolden() {
        // The trigger with ID 8 is loaded alongside the berry; after one frame it is gone from the
        // level and the berry has lost its DashListener.
        Level level = Reflection(Data("FenriTo/goldenBerryNoFlyingAway", 100, 100, 7, values: ("winged", true)), Data("FenriTo/goldenBerryNoFlyingAwayTrigger", 0, 0, 8));
        Frames(level);
        GoldenBerryNoFlyingAway berry = level.Entities.FindFirst<GoldenBerryNoFlyingAway>();
        Assert.True(berry.Golden && berry.Winged);
        Assert.Null(berry.Get<DashListener>());
        Assert.Empty(level.Entities.OfType<GoldenBerryNoFlyingAwayTrigger>());
        // A berry built from the same data but never added to a level still has its DashListener,
        // so the listener is only taken away after the level's frames run.
        Assert.NotNull(new GoldenBerryNoFlyingAway(Data("FenriTo/goldenBerryNoFlyingAway", values: ("winged", true)), Vector2.Zero, default).Get<DashListener>());

        // The first argument is the incoming result; data named GoldenBerryNoFlyingAwayName turns
        // false into true, while a plain goldenBerry leaves it false.
        Assert.True((bool)Call(typeof(GoldenBerryNoFlyingAway), "IsDashlessGolden", false, Data(GoldenBerryNoFlyingAway.GoldenBerryNoFlyingAwayName)));
        Assert.False((bool)Call(typeof(GoldenBerryNoFlyingAway), "IsDashlessGolden", false, Data("goldenBerry")));
    }
}
