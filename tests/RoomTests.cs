/*
 * Loads rooms of set chapters and checks the entities the mod swaps, adds, removes or reacts to.
 * These include spinner colours and dust spinners, intro car registration and its dialog, the car
 * key and the golden dashless key, the seed key with its wind and climb rules, and a touch switch
 * that sets a flag. Most tests build an area with one or two rooms, load a room, step frames and
 * then read session flags, save state or the entity list.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.Entities;
using Celeste.Mod.FenriTo;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace FenriTo.Tests;

public class RoomTests : World {
    [Fact]
    public void Job10_RainbowSpinnersInLleweradAndDustSpinnersInTheSummitsDRooms() {
        // The same two rooms are shared by both areas, so any difference comes from the chapter,
        // not the room data.
        LevelData[] rooms = { Room("d-01", Data("spinner"), Data("trackSpinner"), Data("rotateSpinner")), Room("a-01", Data("spinner")) };
        Areas(("Dong_0/Lleweraf", 1, rooms), ("Dong_0/7TimmusEht", 1, rooms));
        Assert.Equal(CrystalColor.Rainbow, Load(Key("Dong_0/Lleweraf"), "a-01").Entities.FindFirst<CrystalStaticSpinner>().color);
        Level level = Load(Key("Dong_0/7TimmusEht"), "d-01");
        // In the summit's d- room each spinner kind is replaced by its dust counterpart, in the
        // same order.
        Assert.Equal(new[] { typeof(DustStaticSpinner), typeof(DustTrackSpinner), typeof(DustRotateSpinner) }, level.Entities.Select(entity => entity.GetType()));
        // The same spinner in the summit's a- room keeps the default blue, so the swap applies
        // only to d- rooms.
        Assert.Equal(CrystalColor.Blue, Load(Key("Dong_0/7TimmusEht"), "a-01").Entities.FindFirst<CrystalStaticSpinner>().color);
    }

    [Fact]
    public void Job17_IntroCarsAreRegisteredOnceAndTheirDialogFollowsTheCount() {
        Areas(("Dong_0/1YticNekasrof", 1, new[] { Room("a-00", Data("player", 20, 20), Data("FenriTo/registerIntroCarTrigger", 10, 10, 7, 20, 20),
            Data("FenriTo/introCarDialogTrigger", 10, 10, 8, 20, 20, ("normalId", "car_normal"), ("allCarId", "car_all"), ("onlyOnce", false))) }));
        Save(Key("Dong_0/1YticNekasrof"));
        Level level = Load(Key("Dong_0/1YticNekasrof"), "a-00");
        Frames(level, 2);
        Assert.Equal(1, FenriToModule.AlvetecSaveData.RegisteredIntroCars);
        // Registering sets a session flag named from the room and the trigger ID 7.
        Assert.Contains("Alvetec_Car_a-00:7", level.Session.Flags);
        Assert.Equal("car_normal", level.Entities.FindFirst<DialogCutscene>().DialogID);
        Assert.False(SaveData.Instance.FoundAllCars());

        // After a reload with the same session the register trigger is gone, and registering ID 7
        // again returns false because it is a duplicate.
        Assert.Empty(Load(level.Session).Entities.OfType<RegisterIntroCarTrigger>());
        EntityID car = new EntityID("a-00", 7);
        Assert.False(FenriToModule.AlvetecSaveData.RegisterIntroCar(ref car));
        // IDs 100 to 127 add 28 more cars, for 29 in all, after which FoundAllCars is true and the
        // dialog uses the all-cars ID.
        for (int id = 100; id < 128; id++) {
            car = new EntityID("a-00", id);
            Assert.True(FenriToModule.AlvetecSaveData.RegisterIntroCar(ref car));
        }
        level = Load(Key("Dong_0/1YticNekasrof"), "a-00");
        Frames(level, 2);
        Assert.Equal("car_all", level.Entities.FindFirst<DialogCutscene>().DialogID);
        Assert.True(SaveData.Instance.FoundAllCars());
    }

    [Fact]
    public void Job18_CarKeyAfterAllNonGoldenBerriesAndItsDialog() {
        Areas(("Dong_0/8Eugolipe", 1, new[] { Room("a-00", Data("player", 20, 20), Data("FenriTo/carKey", 20, 20),
            Data("FenriTo/carKeyDialogTrigger", 200, 100, 3, 20, 20, ("normalId", "key_normal"), ("carKeyId", "key_found"))) }));
        SaveData save = Save(Key("Dong_0/8Eugolipe"));
        Level level = Load(Key("Dong_0/8Eugolipe"), "a-00");
        Frames(level);
        // With no berries collected, the car key spawns no Key.
        Assert.Empty(level.Entities.OfType<Key>());

        // With 177 berries saved, the reloaded room gives the player the key at once.
        for (int i = 0; i < 177; i++)
            save.AddStrawberry(new AreaKey(0), new EntityID("a-00", i), false);
        level = Load(Key("Dong_0/8Eugolipe"), "a-00");
        Frames(level, 2);
        Player player = level.Tracker.GetEntity<Player>();
        Assert.True(CarKey.CollectedKey(level.Session));
        Assert.IsType<Key>(player.Leader.Followers.Single().Entity);
        // Moving into the dialog trigger at (200, 100) shows the found dialog and sets
        // FoundCarKey.
        player.Position = new Vector2(210, 110);
        Frames(level, 2);
        Assert.Equal("key_found", level.Entities.FindFirst<DialogCutscene>().DialogID);
        Assert.True(save.FoundCarKey());
    }

    [Fact]
    public void Job19_GoldenDashlessKeyAndItsSwitchPuzzle() {
        Areas(("Dong_0/4EgdirNedlog", 1, new[] { Room("a-00", Data("player", 20, 20), Data("FenriTo/goldenDashlessKey", 20, 20),
            Data("FenriTo/goldenDashlessKeyTrigger", 0, 0, 2, 8, 8)) }));
        // Builds a level with the given dash count, as if started from the beginning, then adds a
        // touch switch and a switch gate before three frames.
        Level Dash(int dashes) {
            Level level = new Level { Session = new Session(Key("Dong_0/4EgdirNedlog")) { Level = "a-00", StartedFromBeginning = true, Dashes = dashes } };
            Engine.Scene = level;
            level.LoadLevel(Player.IntroTypes.None);
            level.Add(new TouchSwitch(Data("touchSwitch", 100, 100), Vector2.Zero));
            level.Add(new SwitchGate(Data("switchGate", 200, 100), Vector2.Zero));
            Frames(level, 3);
            return level;
        }
        Level level = Dash(0);
        Assert.Single(level.Entities.OfType<TouchSwitch>());
        Assert.Single(level.Entities.OfType<Key>());
        // With zero dashes one touch switch stays, a Key spawns and the key counts as collected.
        Assert.True(GoldenDashlessKey.CollectedKey(level.Session));

        level = Dash(1);
        // With one dash the key, trigger, switch and gate are all removed, leaving only the
        // player.
        Assert.Equal(new[] { typeof(Player) }, level.Entities.Select(entity => entity.GetType()));
    }

    [Fact]
    public void Job20_SeedKeyGathersSeedsIntoAKeyWithWindWhileCarried() {
        // One seed sits on the player spawn (20, 20) and one at (200, 150); the key forms at the
        // entity's own position (100, 100).
        EntityData seedKey = new EntityData { Name = "FenriTo/seedKey", ID = 5, Position = new Vector2(100, 100), Nodes = new[] { new Vector2(20, 20), new Vector2(200, 150) }, Values = { ["pattern"] = "Up" } };
        Areas(("Dong_0/6Noitcelfer", 1, new[] { Room("a-00", Data("player", 20, 20), Data("windController", values: ("pattern", "Left")), seedKey),
            Room("a-01", Data("player", 20, 20), seedKey) }));
        Level level = Load(Key("Dong_0/6Noitcelfer"), "a-00");
        Frames(level, 2);
        Player player = level.Tracker.GetEntity<Player>();
        WindController wind = level.Entities.FindFirst<WindController>();
        Assert.Equal(WindController.Patterns.Up, wind.pattern);
        // While the seeds are out the wind is forced to Up, overriding the room's Left controller,
        // and climb hops are blocked.
        Assert.True(player.ClimbHopBlockedCheck());
        // Reaching the second seed gathers the key: the seeds vanish, a flag named from the room
        // and ID 5 is set, the wind goes back to Left and climb hops are allowed.
        player.Position = new Vector2(200, 155);
        Frames(level, 2);
        Assert.Empty(level.Entities.OfType<SeedKeySeed>());
        Assert.Equal(new Vector2(100, 100), level.Entities.FindFirst<Key>().Position);
        Assert.Contains("AlvetecSeedKey_a-00:5", level.Session.Flags);
        Assert.Equal(WindController.Patterns.Left, wind.pattern);
        Assert.False(player.ClimbHopBlockedCheck());

        // Reloading with that flag skips the seeds and places the key straight away.
        level = Load(level.Session);
        Frames(level);
        Assert.Empty(level.Entities.OfType<SeedKeySeed>());
        Assert.Single(level.Entities.OfType<Key>());

        level = Load(Key("Dong_0/6Noitcelfer"), "a-01");
        Frames(level, 2);
        // Room a-01 has no wind controller, and climb hops are blocked there while the seeds are
        // out.
        Assert.True(level.Tracker.GetEntity<Player>().ClimbHopBlockedCheck());
    }

    [Fact]
    public void Job28_FlagSwitchTurnedOnSetsItsFlag() {
        // The flag switch sits on the player spawn, so it turns on within two frames.
        Areas(("Dong_0/5ElpmetRorrim", 1, new[] { Room("a-00", Data("player", 20, 20), Data("FenriTo/flagSwitch", 20, 20, values: ("flag", "gate_open"))) }));
        Level level = Load(Key("Dong_0/5ElpmetRorrim"), "a-00");
        TouchSwitch plain = new TouchSwitch(Data("touchSwitch", 300, 150), Vector2.Zero);
        level.Add(plain);
        Frames(level, 2);
        Assert.True(level.Entities.FindFirst<FlagSwitch>().Switch.Activated);
        Assert.Equal(new[] { "gate_open" }, level.Session.Flags);
        // Turning on a plain touch switch adds no flag, so only the flag switch writes to the
        // session.
        plain.TurnOn();
        Assert.Equal(new[] { "gate_open" }, level.Session.Flags);
    }
}
