// Does the Everest loader's part and no more: loads the module, starts a save, builds a room of a chapter of the
// set from its entity data, runs frames while the player walks to the seeds, runs a console command, and unloads.
using System;
using System.Collections.Generic;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.FenriTo;
using Microsoft.Xna.Framework;
using Monocle;

// Registered before the save starts, since SaveData.Start ends by asking Everest to load each
// module's save data.
FenriToModule module = new FenriToModule();
Everest.Register(module);

// Builds entity data with empty Values; attributes such as pattern are set afterwards through the
// list index.
EntityData Entity(string name, int id, float x, float y, int width = 0, int height = 0, params Vector2[] nodes) =>
    new EntityData { Name = name, ID = id, Position = new Vector2(x, y), Width = width, Height = height, Nodes = nodes };
// The bounds start at the origin, so LoadLevel's offset is zero and each entity position below is
// a room coordinate.
LevelData room = new LevelData {
    Name = "a-00", Bounds = new Rectangle(0, 0, 320, 180),
    Entities = new List<EntityData> {
        Entity("player", 0, 40, 150),
        Entity("strawberry", 1, 160, 40),
        Entity("windController", 2, 0, 0),
        Entity("FenriTo/seedKey", 3, 160, 90, nodes: new[] { new Vector2(40, 145), new Vector2(280, 145) }),
    },
    Triggers = new List<EntityData> { Entity("FenriTo/registerIntroCarTrigger", 4, 20, 130, 40, 40) },
};
// Index 2 is the wind controller above; LoadLevel parses this text into WindController.Patterns,
// ignoring case.
room.Entities[2].Values["pattern"] = "Left";
room.Entities[3].Values["pattern"] = "Up";
// The level set is the part of the SID before its last slash; only the Normal mode has a map.
AreaData.Areas.Add(new AreaData { SID = "Dong_0/1YticNekasrof", Name = "Dong_0/1YticNekasrof", Mode = new[] { new ModeProperties { MapData = new MapData { Levels = { room } } } } });
// Load numbers areas by their place in Areas, so AreaKey(0) below means this area only while it is
// first in the list.
AreaData.Load();

SaveData.Start(new SaveData { LastArea_Safe = new AreaKey(0) }, 0);
Level level = new Level { Session = new Session(new AreaKey(0)) { Level = "a-00" } };
Engine.Scene = level;
level.LoadLevel(Player.IntroTypes.None);
// Each frame runs Player.Update, which fires the triggers and player colliders the player
// overlaps.
for (int frame = 0; frame < 3; frame++)
    level.Update();
Player player = level.Tracker.GetEntity<Player>();
WindController wind = level.Entities.FindFirst<WindController>();
Console.WriteLine($"carrying a seed: wind {wind.pattern}, climb hop blocked {player.ClimbHopBlockedCheck()}");

// Puts the player's feet at x 280, where the key's second node lies.
player.Position = new Vector2(280, 150);
for (int frame = 0; frame < 3; frame++)
    level.Update();
// If no Key is in the scene, the null-conditional prints an empty position.
Key key = level.Entities.FindFirst<Key>();
Console.WriteLine($"both seeds gathered: wind {wind.pattern}, key at {key?.Position}");
Console.WriteLine($"intro cars registered in the save: {FenriToModule.AlvetecSaveData.RegisteredIntroCars}");
Console.WriteLine($"session flags: {string.Join(", ", level.Session.Flags)}");

Engine.Commands.ExecuteCommand("alvetec_collect_all", new string[0]);
Console.WriteLine("alvetec_collect_all logged:");
Engine.Commands.Lines.ForEach(line => Console.WriteLine("  " + line));
Console.WriteLine($"strawberries in the save: {SaveData.Instance.LevelSets[0].TotalStrawberries}");

Everest.Unregister(module);
