/*
 * Checks the set's full-clear and golden rules, completion records, the session flags kept for
 * golden berries, berry cleanup when a save starts, the journal progress page and two helpers. Run
 * builds sessions with a chosen number of berries and car flags, and Chapters sets the detected
 * berry counts those sessions are measured against. Private module methods are reached by passing
 * their name to Call.
 */
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.FenriTo;
using Microsoft.Xna.Framework;
using Xunit;

namespace FenriTo.Tests;

public class GoldenTests : World {
    /// <summary>
    /// Berries get IDs 0 to berries-1 in room a-00, and cars get flags "Alvetec_Car_a-00:" plus
    /// 100, 101 and so on, so three cars give flags ending 100, 101 and 102.
    /// </summary>
    private static Session Run(string sid, AreaMode mode, bool cassette, int berries, int cars) {
        Session session = new Session(Key(sid, mode)) { Cassette = cassette };
        for (int i = 0; i < berries; i++)
            session.Strawberries.Add(new EntityID("a-00", i));
        for (int i = 0; i < cars; i++)
            session.SetFlag("Alvetec_Car_a-00:" + (100 + i));
        return session;
    }

    /// <summary>
    /// Every mode detects 2 berries; only area 0's A-side counts 3 when untracked ones are
    /// included, so that one extra berry there must be a golden for a golden full clear.
    /// </summary>
    private static void Chapters() {
        Areas(("Dong_0/1YticNekasrof", 3, new[] { Room("a-00") }), ("Dong_0/Lleweraf", 1, new[] { Room("a-00") }), ("Celeste/1-ForsakenCity", 2, new[] { Room("1") }));
        foreach (ModeProperties mode in AreaData.Areas.SelectMany(area => area.Mode))
            mode.MapData.DetectedStrawberries = mode.MapData.DetectedStrawberriesIncludingUntracked = 2;
        AreaData.Areas[0].Mode[0].MapData.DetectedStrawberriesIncludingUntracked = 3;
    }

    [Fact]
    public void Job05_FullClearOfTheSetNeedsCarsCassetteAndBerries() {
        Chapters();
        // Two berries and the cassette need at least one car in a set chapter; the vanilla chapter
        // needs no car.
        Assert.True(Run("Dong_0/1YticNekasrof", AreaMode.Normal, true, 2, 1).FullClear);
        Assert.False(Run("Dong_0/1YticNekasrof", AreaMode.Normal, true, 2, 0).FullClear);
        Assert.True(Run("Celeste/1-ForsakenCity", AreaMode.Normal, true, 2, 0).FullClear);
    }

    [Fact]
    public void FullClearRulesOfModesCassetteLlewerafAndGoldens() {
        Chapters();
        Session session = Run("Dong_0/1YticNekasrof", AreaMode.Normal, false, 2, 1);
        Assert.False(session.IsAlvetecFullClear());
        session.Cassette = true;
        Assert.True(session.IsAlvetecFullClear());
        // With 2 berries the normal full clear holds, but the golden full clear also needs the
        // third, untracked berry, here ID 9 with its golden flag.
        Assert.False(session.IsAlvetecGoldenFullClear());
        session.Strawberries.Add(new EntityID("a-00", 9));
        session.SetFlag("Alvetec_Golden_a-00:9");
        Assert.True(session.IsAlvetecGoldenFullClear());
        session.Strawberries.Remove(new EntityID("a-00", 0));
        // With berry 0 removed, berries 1 and 9 remain, yet the full clear fails, so the golden
        // does not count toward the 2 normal berries.
        Assert.False(session.IsAlvetecFullClear());
        // A B-side with no berries, no cassette and one car counts as full-cleared, but not golden
        // full-cleared.
        Assert.True(Run("Dong_0/1YticNekasrof", AreaMode.BSide, false, 0, 1).IsAlvetecFullClear());
        Assert.False(Run("Dong_0/1YticNekasrof", AreaMode.BSide, false, 0, 1).IsAlvetecGoldenFullClear());
        // Lleweraf needs no cassette but needs both 3 berries and 3 cars: two cars fail, and so do
        // two berries.
        Assert.False(Run("Dong_0/Lleweraf", AreaMode.Normal, false, 3, 2).IsAlvetecFullClear());
        Assert.True(Run("Dong_0/Lleweraf", AreaMode.Normal, false, 3, 3).IsAlvetecFullClear());
        Assert.False(Run("Dong_0/Lleweraf", AreaMode.Normal, false, 2, 3).IsAlvetecFullClear());
    }

    [Fact]
    public void Job06_CompletionRecordsBAndCFullClearBestTimeAndGoldenFullClear() {
        Chapters();
        SaveData save = Save(Key("Dong_0/1YticNekasrof"));
        AreaModeStats stats = save.Areas_Safe[0].Modes[1];
        // The B-side is given one berry including untracked ones, so a golden full clear there
        // needs exactly one berry in the session.
        AreaData.Areas[0].Mode[1].MapData.DetectedStrawberriesIncludingUntracked = 1;
        Session session = Run("Dong_0/1YticNekasrof", AreaMode.BSide, false, 0, 1);
        session.StartedFromBeginning = true;
        session.Time = 500;
        save.RegisterCompletion(session);
        session.Time = 700;
        // Completing at 500 and then at 700 leaves the best full-clear time at 500.
        save.RegisterCompletion(session);
        Assert.True(stats.Completed && stats.FullClear);
        Assert.Equal(500, stats.BestFullClearTime);
        Assert.False(FenriToModule.AlvetecSaveData.IsGoldenFullClear("Dong_0/1YticNekasrof", AreaMode.BSide));

        session.Strawberries.Add(new EntityID("a-00", 9));
        save.RegisterCompletion(session);
        // Adding one berry records a golden full clear for the B-side only; the A-side stays
        // unmarked.
        Assert.True(FenriToModule.AlvetecSaveData.IsGoldenFullClear("Dong_0/1YticNekasrof", AreaMode.BSide));
        Assert.False(FenriToModule.AlvetecSaveData.IsGoldenFullClear("Dong_0/1YticNekasrof", AreaMode.Normal));
    }

    [Fact]
    public void Job07_GoldenBerriesOfTheSetAreKeptAsSessionFlags() {
        Chapters();
        Level level = Load(Key("Dong_0/1YticNekasrof"), "a-00");
        Strawberry golden = new Strawberry(Data("goldenBerry"), Vector2.Zero, new EntityID("a-00", 4));
        Strawberry red = new Strawberry(Data("strawberry"), Vector2.Zero, new EntityID("a-00", 5));
        level.Add(golden);
        level.Add(red);
        Frames(level);
        golden.OnCollect();
        red.OnCollect();
        // Only the golden berry adds a session flag, named from its room and ID, while both
        // berries still enter Strawberries.
        Assert.Equal(new[] { "Alvetec_Golden_a-00:4" }, level.Session.Flags);
        Assert.Equal(2, level.Session.Strawberries.Count);
    }

    [Fact]
    public void Job11_OldBerriesAreRemovedWhenASaveStarts() {
        Areas(("Dong_0/1YticNekasrof", 1, new LevelData[0]), ("Dong_0/2EtisDlo", 1, new LevelData[0]));
        SaveData save = new SaveData { LastArea_Safe = Key("Dong_0/1YticNekasrof") };
        save.AfterInitialize();
        // Area 0 gets berries in rooms "1" and "2", area 1 gets two in room "3".
        foreach ((int area, string room, int id) in new[] { (0, "1", 5), (0, "2", 3), (1, "3", 7), (1, "3", 8) })
            save.AddStrawberry(new AreaKey(area), new EntityID(room, id), false);
        SaveData.Start(save, 0);
        // After Start, area 0 keeps only room "2" ID 3 and area 1 keeps one of its two, so the
        // area totals are 1 and 1 and the level set total is 2.
        Assert.Equal(new[] { new EntityID("2", 3) }, save.Areas_Safe[0].Modes[0].Strawberries);
        Assert.Single(save.Areas_Safe[1].Modes[0].Strawberries);
        Assert.Equal((1, 1, 2), (save.Areas_Safe[0].Modes[0].TotalStrawberries, save.Areas_Safe[1].Modes[0].TotalStrawberries, save.LevelSets[0].TotalStrawberries));
    }

    [Fact]
    public void RemoveBerryMatchesItsRoomAndID() {
        Areas(("Dong_0/1YticNekasrof", 1, new LevelData[0]));
        SaveData save = Save(Key("Dong_0/1YticNekasrof"));
        save.AddStrawberry(new AreaKey(0), new EntityID("1", 5), false);
        save.AddStrawberry(new AreaKey(0), new EntityID("11", 6), false);
        // Both calls pair a room with the other berry's ID, so nothing is removed; room "1" must
        // not match room "11".
        Call(typeof(FenriToModule), "RemoveBerry", save.LevelSets[0], "Dong_0_1YticNekasrof", "1", "6");
        Call(typeof(FenriToModule), "RemoveBerry", save.LevelSets[0], "Dong_0_1YticNekasrof", "11", "5");
        Assert.Equal(2, save.Areas_Safe[0].Modes[0].Strawberries.Count);
        // The exact pair "11" and "6" removes only that berry, leaving ("1", 5).
        Call(typeof(FenriToModule), "RemoveBerry", save.LevelSets[0], "Dong_0_1YticNekasrof", "11", "6");
        Assert.Equal(new[] { new EntityID("1", 5) }, save.Areas_Safe[0].Modes[0].Strawberries);
    }

    [Fact]
    public void Job12_JournalProgressPageOfTheSet() {
        Areas(("Dong_0/0Eugolorp", 1, new[] { Room("a-00") }), ("Dong_0/Lleweraf", 1, new[] { Room("a-00") }), ("Celeste/1-ForsakenCity", 1, new[] { Room("1") }));
        SaveData save = Save(Key("Dong_0/0Eugolorp"));
        save.AddStrawberry(new AreaKey(0), new EntityID("a-00", 1), false);
        Load(Key("Dong_0/0Eugolorp"), "a-00");
        EntityID car = new EntityID("a-00", 2);
        // One berry, one registered intro car and a golden full clear give the first row its
        // values.
        FenriToModule.AlvetecSaveData.RegisterIntroCar(ref car);
        FenriToModule.AlvetecSaveData.SetGoldenFullClear(new Session(Key("Dong_0/0Eugolorp")));

        OuiJournal journal = new OuiJournal();
        // For a set save the hook returns true and leaves the journal with a single progress page.
        Assert.True((bool)Call(typeof(FenriToModule), "AlvetecJournalProgress", journal));
        List<OuiJournalPage.Row> rows = Assert.IsType<OuiJournalAlvetecProgress>(journal.Pages.Single()).table.Rows;
        Assert.Equal(new[] { "1", "1/1" }, rows[0].Entries.Skip(1).Take(2).Cast<OuiJournalPage.TextCell>().Select(cell => cell.Text));
        Assert.Equal("goldberry", Assert.IsType<OuiJournalPage.IconCell>(rows[0].Entries[3]).Icon);
        // Lleweraf's row shows "0" and "0/3" with an empty icon cell, since nothing was collected
        // there.
        Assert.Equal(new[] { "0", "0/3" }, rows[1].Entries.Skip(1).Take(2).Cast<OuiJournalPage.TextCell>().Select(cell => cell.Text));
        Assert.IsType<OuiJournalPage.EmptyCell>(rows[1].Entries[3]);

        save.LastArea_Safe = Key("Celeste/1-ForsakenCity");
        // With a vanilla last area the hook returns false and adds no page.
        Assert.False((bool)Call(typeof(FenriToModule), "AlvetecJournalProgress", journal = new OuiJournal()));
        Assert.Empty(journal.Pages);
    }

    [Fact]
    public void HasCollectedAllBerryExceptGoldenNeedsExactly177() {
        Areas(("Dong_0/0Eugolorp", 1, new[] { Room("a-00") }), ("Dong_0/1YticNekasrof", 1, new[] { Room("a-00") }));
        // The golden is registered as ID 1 in area 1's room a-00.
        AreaData.Areas[1].Mode[0].MapData.Goldenberries.Add(new EntityData { ID = 1, Level = AreaData.Areas[1].Mode[0].MapData.Levels[0] });
        SaveData save = Save(Key("Dong_0/0Eugolorp"));
        for (int i = 0; i < 177; i++)
            save.AddStrawberry(new AreaKey(i % 2), new EntityID("a-00", i), false);
        Session session = new Session(Key("Dong_0/0Eugolorp"));
        Assert.False(Util.HasCollectedAllBerryExceptGolden(session));
        save.AddStrawberry(new AreaKey(0), new EntityID("a-00", 500), false);
        Assert.True(Util.HasCollectedAllBerryExceptGolden(session));
        save.AddStrawberry(new AreaKey(0), new EntityID("a-00", 501), false);
        Assert.False(Util.HasCollectedAllBerryExceptGolden(session));
    }

    [Fact]
    public void GetAlvetecLevelNameStripsTheSetAndOneDigit() {
        // The "Dong_0/" or "Dong_0_" prefix and one leading digit are stripped, so "Dong_0_12Two"
        // keeps "2Two"; names without a digit lose only the prefix, and null stays null.
        Assert.Equal("Eugolorp", "Dong_0/0Eugolorp".GetAlvetecLevelName());
        Assert.Equal("Lleweraf", "Dong_0/Lleweraf".GetAlvetecLevelName());
        Assert.Equal("2Two", "Dong_0_12Two".GetAlvetecLevelName());
        Assert.Null(((string)null).GetAlvetecLevelName());
    }
}
