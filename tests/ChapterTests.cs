/*
 * Checks how the mod changes chapter menus, file select, area data, cassette text and the complete
 * screen for areas of the Dong_0 set, while areas outside the set keep their vanilla behaviour.
 * Each test registers a small list of areas, saves with one of them as the last area and then
 * reads labels, properties or hook results. Several members are private and are reached by
 * reflection or by passing their name to Call. Vanilla areas come back with bracketed dialog keys
 * instead of resolved text.
 */
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod.FenriTo;
using Microsoft.Xna.Framework;
using Xunit;

namespace FenriTo.Tests;

public class ChapterTests : World {
    /// <summary>
    /// Registers three areas, each tuple giving an SID, a mode count and rooms: set areas with one
    /// and three modes, then a vanilla area with two.
    /// </summary>
    private static void TwoChapters() => Areas(("Dong_0/0Eugolorp", 1, new[] { Room("a-00") }), ("Dong_0/1YticNekasrof", 3, new[] { Room("a-00") }), ("Celeste/1-ForsakenCity", 2, new[] { Room("1") }));

    [Fact]
    public void Job02_PanelOfTheSetHasItsTitleModeLabelsAndRemixButton() {
        TwoChapters();
        Save(Key("Dong_0/1YticNekasrof"));
        OuiChapterPanel panel = new OuiChapterPanel();
        panel.Reset();
        // The expected title contains two spaces between the word and the number, and the
        // comparison is literal.
        Assert.Equal("Chapter  1", panel.chapter);
        Assert.Equal(new[] { "CLIMB", "B-Side", "C-Side" }, panel.modes.Select(mode => mode.Label));
        // AddRemixButton labels its button "B-Side" for a set chapter with three modes.
        Assert.Equal("B-Side", panel.AddRemixButton().Label);

        SaveData.Instance.LastArea_Safe = Key("Dong_0/0Eugolorp");
        panel.Reset();
        // A set chapter with only one mode shows a single BEGIN button.
        Assert.Equal("BEGIN", panel.modes.Single().Label);

        SaveData.Instance.LastArea_Safe = Key("Celeste/1-ForsakenCity");
        panel.Reset();
        // For a vanilla chapter the labels stay as the bracketed dialog keys, so none of the set's
        // text applies there.
        Assert.Equal(new[] { "[OVERWORLD_NORMAL]", "[overworld_remix]" }, panel.modes.Select(mode => mode.Label));
    }

    [Fact]
    public void Job03_CheckpointPreviewNamesOfTheSetAreTheirDialogKeys() {
        TwoChapters();
        // The preview name method is private and static, so it has to be looked up by name with
        // these binding flags.
        MethodInfo name = typeof(OuiChapterPanel).GetMethod("_GetCheckpointPreviewName", BindingFlags.Static | BindingFlags.NonPublic);
        // The expected key is the SID, then "_Checkpoint_", the mode letter (B or C) and the room
        // taken after the '|' in the second argument; a null room gives "start", as the next line
        // shows.
        Assert.Equal("[Dong_0/1YticNekasrof_Checkpoint_B_b-02]", name.Invoke(null, new object[] { Key("Dong_0/1YticNekasrof", AreaMode.BSide), "Dong_0/1YticNekasrof|b-02" }));
        Assert.Equal("[Dong_0/1YticNekasrof_Checkpoint_C_start]", name.Invoke(null, new object[] { Key("Dong_0/1YticNekasrof", AreaMode.CSide), null }));
        // Vanilla areas return the unbracketed path of SID, mode letter and "start".
        Assert.Equal("Celeste/1-ForsakenCity/A/start", name.Invoke(null, new object[] { Key("Celeste/1-ForsakenCity"), null }));
    }

    [Fact]
    public void Job04_SaveSlotGoldenIsWithheldUntilAllCarsAndTheCarKeyAreFound() {
        TwoChapters();
        SaveData save = Save(Key("Dong_0/1YticNekasrof"));
        save.Areas_Safe.ForEach(area => area.Modes[0].FullClear = true);
        OuiFileSelectSlot slot = new OuiFileSelectSlot(save);
        // Golden is a non-public instance property, so it is read through reflection.
        PropertyInfo golden = typeof(OuiFileSelectSlot).GetProperty("Golden", BindingFlags.Instance | BindingFlags.NonPublic);
        // Every area is full-cleared, yet the slot golden stays hidden until both SetFoundAllCars
        // and SetFoundCarKey have run.
        Assert.False((bool)golden.GetValue(slot));
        save.SetFoundAllCars();
        Assert.False((bool)golden.GetValue(slot));
        save.SetFoundCarKey();
        Assert.True((bool)golden.GetValue(slot));

        save.SetFoundAllCars(false);
        save.LastArea_Safe = Key("Celeste/1-ForsakenCity");
        // With cars unset again but a vanilla last area, the slot golden shows, so the cars and
        // car-key condition applies only when the last area belongs to the set.
        Assert.True((bool)golden.GetValue(slot));
    }

    [Fact]
    public void Job08_AreaDataOfTheSetGetsItsScreensSpikesInterludesAndFinalChapter() {
        // Four areas with no rooms, read back by index: set areas at 0 to 2, a vanilla one at 3.
        Areas(("Dong_0/0Eugolorp", 1, new LevelData[0]), ("Dong_0/4EgdirNedlog", 3, new LevelData[0]), ("Dong_0/Lleweraf", 1, new LevelData[0]), ("Celeste/4-GoldenRidge", 3, new LevelData[0]));
        Assert.True(AreaData.Areas[0].Interlude_Safe);
        // Index 1 gets both a complete-screen name and a lower-case spike name; vanilla index 3
        // keeps a null complete-screen name.
        Assert.Equal(("Cliffside", "cliffside"), (AreaData.Areas[1].CompleteScreenName, AreaData.Areas[1].Spike));
        // Index 2 can't be full-cleared and is marked final.
        Assert.False(AreaData.Areas[2].CanFullClear);
        Assert.True(AreaData.Areas[2].IsFinal_Safe);
        Assert.Null(AreaData.Areas[3].CompleteScreenName);
    }

    [Fact]
    public void Job09_CassetteUnlockTextOfTheSet() {
        Areas(("Dong_0/1YticNekasrof", 2, new[] { Room("a-00") }), ("Celeste/1-ForsakenCity", 2, new[] { Room("1") }));
        Level level = Load(Key("Dong_0/1YticNekasrof"), "a-00");
        Cassette.UnlockedBSide unlocked = new Cassette.UnlockedBSide();
        level.Add(unlocked);
        Frames(level);
        // Set chapters get this literal sentence, while the vanilla chapter below keeps the
        // bracketed key.
        Assert.Equal("The B-Side of this chapter is unlocked.", unlocked.text);

        level = Load(Key("Celeste/1-ForsakenCity"), "1");
        level.Add(unlocked = new Cassette.UnlockedBSide());
        Frames(level);
        Assert.Equal("[OVERWORLD_REMIX_UNLOCKED]", unlocked.text);
    }

    [Fact]
    public void Job13_MirroredArtCompleteTitleBSideKeyAndInterludeGoldenOfTheSet() {
        Areas(("Dong_0/0Eugolorp", 1, new[] { Room("a-00") }), ("Dong_0/7TimmusEht", 3, new[] { Room("a-00") }), ("Dong_0/8Eugolipe", 1, new[] { Room("a-00") }), ("Celeste/1-ForsakenCity", 2, new[] { Room("1") }));
        SaveData save = Save(Key("Dong_0/0Eugolorp"));
        OuiChapterPanel panel = new OuiChapterPanel { Area = Key("Dong_0/0Eugolorp") };
        Assert.True(Util.IsAlvetecChapter(panel));
        // Icon Area values are indices into the registered list: 1 is a set area and 3 is the
        // vanilla one.
        Assert.True(Util.IsAlvetecIcon(new OuiChapterSelectIcon { Area = 1 }));
        Assert.False(Util.IsAlvetecIcon(new OuiChapterSelectIcon { Area = 3 }));
        Assert.True(Util.IsAlvetecComplete());
        // The hook replaces the vanilla remix-unlocked key with a set-specific key for set
        // chapters.
        Assert.Equal("Dong_0_Unlock_BSide", Call(typeof(FenriToModule), "AlvetecUnlockBSideKey", "OVERWORLD_REMIX_UNLOCKED", panel));

        Level level = Load(Key("Dong_0/0Eugolorp"), "a-00");
        // A hint that has not been added to any scene makes the render hook report false; after it
        // is added to a loaded set level and one frame runs, it reports true.
        Assert.False((bool)Call(typeof(FenriToModule), "AlvetecReturnMapRender", new ReturnMapHint(), Vector2.Zero, 10f, 2f));
        ReturnMapHint hint = new ReturnMapHint();
        level.Add(hint);
        Frames(level);
        Assert.True((bool)Call(typeof(FenriToModule), "AlvetecReturnMapRender", hint, Vector2.Zero, 10f, 2f));

        Session session = new Session(Key("Dong_0/0Eugolorp")) { Cassette = true };
        // A cassette and one car flag are enough for the complete screen to read "Chapter Full
        // Clear".
        session.Flags.Add("Alvetec_Car_a-00:1");
        AreaComplete complete = new AreaComplete(session);
        Call(typeof(FenriToModule), "AlvetecCompleteTitle", complete);
        Assert.Equal("Chapter Full Clear", complete.title.Text);
        complete = new AreaComplete(new Session(Key("Dong_0/0Eugolorp", AreaMode.BSide)));
        Call(typeof(FenriToModule), "AlvetecCompleteTitle", complete);
        Assert.Equal("B-Side Complete", complete.title.Text);
        complete = new AreaComplete(new Session(Key("Dong_0/7TimmusEht", AreaMode.BSide)));
        Call(typeof(FenriToModule), "AlvetecCompleteTitle", complete);
        // For this B-side the hook leaves the title null, unlike the B-side of the first area.
        Assert.Null(complete.title);

        // Marking areas 0 and 2 completed is not enough for AlvetecGolden: it turns an incoming
        // true into false until all cars are found.
        save.Areas_Safe[0].Modes[0].Completed = save.Areas_Safe[2].Modes[0].Completed = true;
        Assert.False((bool)Call(typeof(FenriToModule), "AlvetecGolden", true, panel));
        save.SetFoundAllCars();
        // Once all cars are found, the hook gives true even when the incoming value is false.
        Assert.True((bool)Call(typeof(FenriToModule), "AlvetecGolden", false, panel));
        // A panel for 8Eugolipe gets false despite an incoming true, while 7TimmusEht keeps true.
        Assert.False((bool)Call(typeof(FenriToModule), "AlvetecGolden", true, new OuiChapterPanel { Area = Key("Dong_0/8Eugolipe") }));
        Assert.True((bool)Call(typeof(FenriToModule), "AlvetecGolden", true, new OuiChapterPanel { Area = Key("Dong_0/7TimmusEht") }));
    }
}
