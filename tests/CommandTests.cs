/*
 * Runs the mod's console commands by name through the engine's command system and checks their
 * output lines and their effect on the save, the session and the player. The order matters: the
 * tell command is run before any save exists, then save-changing, teleport and collect commands
 * run on one save.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.FenriTo;
using Monocle;
using Xunit;

namespace FenriTo.Tests;

public class CommandTests : World {
    /// <summary>
    /// Arguments are passed as strings, so booleans are given as "true" or "false" text.
    /// </summary>
    private static void Run(string command, params string[] args) => Engine.Commands.ExecuteCommand(command, args);

    [Fact]
    public void Job16_ConsoleCommandsRunByName() {
        Areas(("Dong_0/1YticNekasrof", 2, new[] { Room("a-00", Data("player", 20, 20)), Room("b-00", Data("player", 40, 30)) }), ("Dong_0/2EtisDlo", 1, new[] { Room("a-00") }));
        Run("alvetec_tell5b");
        // With no save loaded yet, alvetec_tell5b adds no output line.
        Assert.Empty(Engine.Commands.Lines);
        SaveData save = Save(Key("Dong_0/1YticNekasrof"));
        Run("alvetec_change5b", "true");
        Run("alvetec_tell5b");
        Assert.Equal("True", Engine.Commands.Lines.Last());

        // With no argument the find commands set their flags; passing "false" clears them again.
        Run("alvetec_find_intro_car");
        Run("alvetec_find_car_key");
        Assert.True(save.FoundAllCars() && save.FoundCarKey());
        Run("alvetec_find_intro_car", "false");
        Run("alvetec_find_car_key", "false");
        Assert.False(save.FoundAllCars() || save.FoundCarKey());

        Level level = Load(Key("Dong_0/1YticNekasrof"), "a-00");
        Run("alvetec_teleport", "b-00");
        Frames(level, 2);
        Assert.Equal("b-00", level.Session.Level);
        // Teleporting sets the session room and places the player at b-00's spawn, (40, 30), after
        // two frames.
        Assert.Equal(new Microsoft.Xna.Framework.Vector2(40, 30), level.Tracker.GetEntity<Player>().Position);

        MapData map = AreaData.Areas[0].Mode[0].MapData;
        map.Levels[0].Entities.Add(Data("strawberry", id: 3));
        map.Levels[0].Entities.Add(Data("goldenBerry", id: 4));
        // The golden entity is also listed in Goldenberries, so the summary counts it both among
        // the two berries and as the one golden.
        map.Goldenberries.Add(map.Levels[0].Entities.Last());
        map.DetectedCassette = map.DetectedHeartGem = true;
        map.ModeData.Checkpoints = new[] { new CheckpointData { Level = "a-00" } };
        Run("alvetec_collect_all");
        AreaStats stats = save.Areas_Safe[0];
        Assert.Contains("Collected 2 Berries. 1 Golden.", Engine.Commands.Lines);
        // collect_all also marks the B-side completed, takes the cassette and heart gem, and
        // records the checkpoint room.
        Assert.True(stats.Modes[0].Completed && stats.Modes[1].Completed && stats.Cassette && stats.Modes[0].HeartGem);
        Assert.Equal(new[] { new EntityID("a-00", 3), new EntityID("a-00", 4) }, stats.Modes[0].Strawberries);
        Assert.Contains("a-00", stats.Modes[0].Checkpoints);

        Run("alvetec_collect_set");
        // collect_set unlocks up to index 1, the last of the two registered areas, and completes
        // that area as well.
        Assert.Equal(1, save.LevelSets[0].UnlockedAreas);
        Assert.True(save.Areas_Safe[1].Modes[0].Completed);
    }
}
