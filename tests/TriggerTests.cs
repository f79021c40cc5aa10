/*
 * Tests for the room triggers of the summit-style map: each test loads room a-00 of a one-mode
 * area, adds vanilla and module entities, advances frames and asserts which entities remain and
 * what they changed. Some entities come from map data passed to Summit and others are added
 * directly to the level. The reloads go through Load(level.Session), so effects stored in the
 * session, such as flags or keys, decide what the reloaded room holds.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.FenriTo;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.RuntimeDetour;
using Xunit;

namespace FenriTo.Tests;

/// <summary>Stands in for another mod's entity, which CheckTwoDashesTrigger knows by its type's name alone.</summary>
public class BadelineBoostTeleport : Entity {
}

/// <summary>
/// Shares the World setup, so each test gets a freshly registered module and cleared area list.
/// </summary>
public class TriggerTests : World {
    /// <summary>
    /// The player always starts at (20,20) in room a-00.
    /// </summary>
    private static Level Summit(params EntityData[] entities) => Play("Dong_0/7TimmusEht", Data("player", 20, 20), entities);

    [Fact]
    public void Job22_SeekerTeleportControllerNamesTheTargetRoom() {
        // Checks that an IL manipulator is registered whose target is the method <End>b__0 of the
        // type <>c__DisplayClass14_0.
        Assert.Contains(HookEndpoint.Manipulators, hook => hook.Target?.DeclaringType.Name == "<>c__DisplayClass14_0" && hook.Target.Name == "<End>b__0");
        Level level = Summit(Data("FenriTo/seekerTeleportController", values: ("room", "e-05")));
        object controller = Call(typeof(SeekerTeleportController), "FindController", level);
        Assert.Equal("e-05", Call(typeof(SeekerTeleportController), "GetTargetRoom", "c-00", controller));
        // With no controller, GetTargetRoom returns the given room name unchanged.
        Assert.Equal("c-00", Call(typeof(SeekerTeleportController), "GetTargetRoom", "c-00", null));
    }

    [Fact]
    public void Job25_CameraOffsetTriggersSwitchOver() {
        // The offset trigger, with id 1 and size 40x40 at the origin, holds offset (2,1). The
        // switch trigger at (100,0) carries removeTarget.
        Level level = Summit(Data("FenriTo/alvetecCameraOffsetTrigger", 0, 0, 1, 40, 40, ("cameraX", 2), ("cameraY", 1)),
            Data("FenriTo/switchCameraOffsetTrigger", 100, 0, 3, 20, 20, ("removeTarget", true)));
        level.Add(new CameraOffsetTrigger(Data("cameraOffsetTrigger", 200, 0, 4), Vector2.Zero));
        level.Add(new CameraTargetTrigger(new EntityData { Width = 100, Height = 8, Position = new Vector2(200, 100), Nodes = new[] { Vector2.Zero } }, Vector2.Zero));
        level.Add(new CameraTargetTrigger(new EntityData { Width = 3000, Height = 8, Position = new Vector2(200, 100), Nodes = new[] { Vector2.Zero } }, Vector2.Zero));
        Frames(level, 2);
        // The player starts at (20,20), inside the 40x40 offset trigger, yet the camera offset is
        // still zero after two frames.
        Assert.Equal(Vector2.Zero, level.CameraOffset);

        Player player = level.Tracker.GetEntity<Player>();
        // This spot lies inside the 20x20 switch trigger at (100,0).
        player.Position = new Vector2(105, 10);
        Frames(level, 2);
        // Once the switch trigger has acted, only the offset trigger and one camera target trigger
        // remain tracked. The vanilla offset trigger and the switch trigger itself are gone.
        Assert.Equal(new[] { typeof(AlvetecCameraOffsetTrigger), typeof(CameraTargetTrigger) }, level.Tracker.GetEntities<Trigger>().Select(trigger => trigger.GetType()));
        player.Position = new Vector2(20, 20);
        Frames(level);
        // Back inside the offset trigger, its (2,1) offset now takes effect.
        Assert.Equal(new Vector2(2, 1), level.CameraOffset);
    }

    [Fact]
    public void Job26_FinalRoomIsClearedAndItsCameraFollowsThePlayer() {
        Level level = Summit();
        // The set is built after each load, so the flagged and unflagged rooms get the same
        // entities.
        void Add() {
            // An 8x4 entity with a StaticMover, placed at (104,98) so that it overlaps the top of
            // the 16x16 breaker box at (100,100).
            Entity spikes = new Entity(new Vector2(104, 98)) { Collider = new Hitbox(8, 4) };
            spikes.Add(new StaticMover());
            level.Add(spikes);
            level.Add(new LightningBreakerBox(Data("lightningBlock", 100, 100, width: 16, height: 16), Vector2.Zero));
            level.Add(new Lightning(Data("lightning"), Vector2.Zero));
            level.Add(new WindTrigger(Data("windTrigger"), Vector2.Zero));
            level.Add(new ChangeRespawnTrigger(Data("changeRespawnTrigger"), Vector2.Zero));
            level.Add(new BadelineBoost(Data("badelineBoost"), Vector2.Zero));
            level.Add(new FlingBird(Data("flingBird"), Vector2.Zero));
            level.Add(new CameraOffsetTrigger(Data("cameraOffsetTrigger"), Vector2.Zero));
            level.Add(new CameraTargetTrigger(new EntityData { Width = 100, Height = 8, Nodes = new[] { Vector2.Zero } }, Vector2.Zero));
            level.Add(new CameraTargetTrigger(new EntityData { Width = 3000, Height = 300, Nodes = new[] { new Vector2(400, 300) } }, Vector2.Zero));
            level.Add(new FinalRoomClearTrigger(Data("FenriTo/finalRoomClearTrigger", values: ("flag", "final")), Vector2.Zero));
            Frames(level);
        }
        Add();
        Player player = level.Tracker.GetEntity<Player>();
        // Without the flag, the camera targets give (240,210) for a camera at (200,150).
        Assert.Equal(new Vector2(240, 210), level.GetFullCameraTargetAt(player, new Vector2(200, 150)));

        level.Session.SetFlag("final");
        level = Load(level.Session);
        Add();
        player = level.Tracker.GetEntity<Player>();
        // With the flag set, the camera target follows the player: it is zero and the player stays
        // at (20,20).
        Assert.Equal(Vector2.Zero, level.GetFullCameraTargetAt(player, new Vector2(200, 150)));
        Assert.Equal(new Vector2(20, 20), player.Position);
        Frames(level);
        // After one frame, every added entity except one camera target trigger has been removed.
        Assert.Equal(new[] { typeof(Player), typeof(CameraTargetTrigger) }, level.Entities.Select(entity => entity.GetType()));
    }

    [Fact]
    public void Job27_RoomTriggersActOnTheirRoom() {
        Level level = Summit(Data("FenriTo/depthTouchSwitch", 300, 150, values: ("depth", 5)),
            Data("FenriTo/hideSandwichLavaTrigger", 0, 0, 2, 100, 100),
            Data("FenriTo/setFlagWithJellyTrigger", 0, 0, 4, 40, 40, ("flag", "jelly")), Data("windController", values: ("pattern", "Left")));
        level.Add(new CrushBlock(Data("crushBlock"), Vector2.Zero));
        level.Add(new BadelineBoostTeleport());
        level.Add(new CheckTwoDashesTrigger(Data("FenriTo/checkTwoDashesTrigger"), Vector2.Zero));
        level.Add(new WindTrigger(Data("windTrigger", 200), Vector2.Zero));
        level.Add(new RemoveAllWindTrigger(Data("FenriTo/removeAllWindTrigger", 0, 0, 3, 40, 40), Vector2.Zero));
        level.Add(new SandwichLava(Data("sandwichLava"), Vector2.Zero));
        level.Add(new GlassBlock(Data("glassBlock"), Vector2.Zero));
        level.Add(new JellyBlock(Data("FenriTo/jellyBlock"), Vector2.Zero));
        Frames(level, 2);
        Assert.Equal(5, level.Entities.FindFirst<DepthTouchSwitch>().Depth);
        Assert.Single(level.Tracker.GetEntities<TouchSwitch>());
        Assert.Single(level.Entities.OfType<CrushBlock>());
        Assert.Empty(level.Entities.OfType<BadelineBoostTeleport>());
        Assert.Empty(level.Entities.OfType<WindTrigger>());
        Assert.Equal(WindController.Patterns.None, level.Entities.FindFirst<WindController>().pattern);
        Assert.Empty(level.Entities.OfType<SandwichLava>());
        Assert.Single(level.Entities.OfType<GlassBlock>());
        Assert.Empty(level.Session.Flags);

        Player player = level.Tracker.GetEntity<Player>();
        // The second round gives the player two dashes and a held glider, standing at (98,20). It
        // adds one more dash trigger and a second jelly block.
        player.MaxDashes = 2;
        Glider jelly = new Glider(Data("glider"), Vector2.Zero);
        player.Holding = jelly.Hold;
        player.Position = new Vector2(98, 20);
        level.Add(new CheckTwoDashesTrigger(Data("FenriTo/checkTwoDashesTrigger"), Vector2.Zero));
        level.Add(new JellyBlock(Data("FenriTo/jellyBlock"), Vector2.Zero));
        Frames(level, 2);
        // With two dashes the crush block is removed, and of the two jelly blocks only one
        // remains.
        Assert.Empty(level.Entities.OfType<CrushBlock>());
        Assert.Single(level.Entities.OfType<JellyBlock>());
        Assert.True(level.Entities.FindFirst<SandwichLava>().Waiting);
        player.Position = new Vector2(20, 20);
        Frames(level);
        // Holding the glider inside the 40x40 flag trigger at the origin sets the flag jelly.
        Assert.Equal(new[] { "jelly" }, level.Session.Flags);
    }

    [Fact]
    public void Job29_KeysOfThisVersionAreLeftToTheGame() {
        Level level = Summit();
        Player player = level.Tracker.GetEntity<Player>();
        // A plain vanilla key with EntityID("a-00", 9).
        Key key = new Key(Vector2.Zero, new EntityID("a-00", 9), null);
        level.Add(key);
        Frames(level);
        KeyManager.RegisterKey(key);
        Assert.Empty(level.Session.Flags);
        // The module neither sets a flag nor takes the key; AddKey returns false.
        Assert.False(KeyManager.AddKey(level, player, key.ID));
        level.Session.Keys.Add(key.ID);
        // Recording the key in the session and reloading brings it back as one Key entity with
        // that ID, following the player.
        level = Load(level.Session);
        Assert.Equal(key.ID, level.Entities.OfType<Key>().Single().ID);
        Assert.IsType<Key>(level.Tracker.GetEntity<Player>().Leader.Followers.Single().Entity);
    }
}
