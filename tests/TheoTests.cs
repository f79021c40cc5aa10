/*
 * Tests for the Theo handling in the B-side room: each test builds a room with the World helpers,
 * adds Theo and trigger entities by hand, advances whole frames and checks the outcome. The
 * private static TheoManager methods are reached through Call by reflection, so a renamed or
 * re-signed method fails here at run time. Easy mode, set through the question trigger or
 * Set5BEasyMode, is read back after the level is reloaded.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.Entities;
using Celeste.Mod.FenriTo;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace FenriTo.Tests;

public class TheoTests : World {
    /// <summary>
    /// Registers an area with two modes that share this one room, with the player prepended at
    /// (20,20). It then starts a save on the B-side and loads the room in B-side mode.
    /// </summary>
    private static Level Temple(string room, params EntityData[] entities) {
        Areas(("Dong_0/5ElpmetRorrim", 2, new[] { Room(room, entities.Prepend(Data("player", 20, 20)).ToArray()) }));
        Save(Key("Dong_0/5ElpmetRorrim", AreaMode.BSide));
        return Load(Key("Dong_0/5ElpmetRorrim", AreaMode.BSide), room);
    }

    [Fact]
    public void Job14_TheoMustBeCarriedLeftAndDown() {
        Level level = Temple("b-00");
        Player player = level.Tracker.GetEntity<Player>();
        TheoCrystal theo = new TheoCrystal(Data("theoCrystal", 100, 100), Vector2.Zero);
        level.Add(theo);
        Frames(level);
        // The room spans x 0 to 320, so -3 puts the player past the left edge.
        player.Left = -3f;
        Assert.True((bool)Call(typeof(TheoManager), "CheckLeftBound", level, player));
        // CheckLeftBound both reports the crossing and moves the player back, here to Left = 1.
        Assert.Equal(1f, player.Left);
        Assert.True((bool)Call(typeof(TheoManager), "CheckDownBound", level, player));
        Assert.Equal(0f, Call(typeof(TheoManager), "GetAutoMoveLeft", 32f, theo));

        // With both triggers in the room, neither bound is enforced any more.
        level.Add(new MustGoDownWithTheoTrigger(Data("FenriTo/mustGoDownWithTheoTrigger"), Vector2.Zero));
        level.Add(new CanGoLeftWithoutTheoTrigger(Data("FenriTo/canGoLeftWithoutTheoTrigger"), Vector2.Zero));
        Frames(level);
        Assert.False((bool)Call(typeof(TheoManager), "CheckDownBound", level, player));
        player.Left = -3f;
        Assert.False((bool)Call(typeof(TheoManager), "CheckLeftBound", level, player));
        // The room is 180 high, so y = 300 is below it, and TheoUpdateDown reports that.
        theo.Position.Y = 300f;
        Assert.True((bool)Call(typeof(TheoManager), "TheoUpdateDown", theo));
        // The holding link is set on both sides, as a real pickup would. With Theo carried,
        // CheckDownBound reports the bound again, and one more frame takes Theo out of the scene.
        player.Holding = theo.Hold;
        theo.Hold.Holder = player;
        Assert.True((bool)Call(typeof(TheoManager), "CheckDownBound", level, player));
        Frames(level);
        Assert.Null(theo.Scene);
    }

    [Fact]
    public void Job15_The5BQuestionSetsEasyModeAndTheTheoTriggersActOnIt() {
        // The question trigger, with id 4 and size 20x20 at (10,10), covers the player at (20,20).
        // The fake Theo trigger is placed away from the player at x = 300.
        Level level = Temple("a-00", Data("FenriTo/easy5BDialogTrigger", 10, 10, 4, 20, 20), Data("FenriTo/fakeTheoTrigger", 300, 0, 5));
        TheoCrystal theo = new TheoCrystal(Data("theoCrystal", 100, 100), Vector2.Zero);
        level.Add(theo);
        Player player = level.Tracker.GetEntity<Player>();
        player.Holding = theo.Hold;
        theo.Hold.Holder = player;
        Frames(level, 40);
        Assert.Equal(11, player.StateMachine.State);
        // Each input is held for exactly one frame and then released, so it counts as one press:
        // down, then confirm.
        Input.MenuDown.Pressed = true;
        Frames(level);
        Input.MenuDown.Pressed = false;
        Input.MenuConfirm.Pressed = true;
        Frames(level);
        Input.MenuConfirm.Pressed = false;
        Frames(level, 20);
        Assert.True(TheoManager.Is5BEasyMode());
        Assert.True(Easy5BDialogTrigger.HasMadeChoice(level.Session));
        Assert.Equal(0, player.StateMachine.State);
        Assert.Null(player.Holding);
        // After the choice, Theo is dropped and its pickup collider is moved to (800,800), far
        // outside the 320x180 room.
        Assert.Equal(new Vector2(800, 800), theo.Hold.PickupCollider.Position);

        // Reloading the same session must not start the question cutscene again, since the choice
        // is kept in the session.
        level = Load(level.Session);
        Frames(level, 3);
        Assert.Empty(level.Entities.OfType<CutsceneEntity>());
    }

    [Fact]
    public void RemoveTheoTriggerClearsThePuzzleInEasyModeAndOnlyCoverWallsOtherwise() {
        Level level = Temple("c-10", Data("FenriTo/mustGoDownWithTheoTrigger", 50, 50));
        // The entities are added in a fixed order, so the type lists asserted below follow this
        // insertion order. The function is called once per load.
        void Add() {
            level.Add(new TheoCrystal(Data("theoCrystal", 100, 100), Vector2.Zero));
            level.Add(new HeartGem(Data("heartGem", 10, 10), Vector2.Zero));
            level.Add(new TouchSwitch(Data("touchSwitch"), Vector2.Zero));
            level.Add(new CoverupWall(Data("coverupWall", width: 120), Vector2.Zero));
            level.Add(new CoverupWall(Data("coverupWall", width: 40), Vector2.Zero));
            level.Add(new JumpThru(Data("jumpThru"), Vector2.Zero));
            level.Add(new RemoveTheoTrigger(Data("FenriTo/removeTheoTrigger"), Vector2.Zero));
        }
        Add();
        Frames(level, 2);
        // Without easy mode, only the cover walls are touched: the 120-wide wall is removed and
        // the 40-wide one stays. The jump-through and the remove trigger are gone too.
        Assert.Equal(new[] { typeof(Player), typeof(MustGoDownWithTheoTrigger), typeof(TheoCrystal), typeof(HeartGem), typeof(TouchSwitch), typeof(CoverupWall) },
            level.Entities.Select(entity => entity.GetType()));
        Assert.Equal(40f, level.Entities.FindFirst<CoverupWall>().Width);

        // In easy mode the puzzle is cleared: Theo, the touch switch and the 40-wide wall are
        // removed, the jump-through stays, and the heart gem is moved to (162,42).
        TheoManager.Set5BEasyMode(true);
        level = Load(level.Session);
        Add();
        Frames(level, 2);
        Assert.Equal(new[] { typeof(Player), typeof(MustGoDownWithTheoTrigger), typeof(HeartGem), typeof(CoverupWall), typeof(JumpThru) },
            level.Entities.Select(entity => entity.GetType()));
        Assert.Equal(new Vector2(162, 42), level.Entities.FindFirst<HeartGem>().Position);
        Assert.Equal(120f, level.Entities.FindFirst<CoverupWall>().Width);
    }
}
