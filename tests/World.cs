using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.FenriTo;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenriTo.Tests;

/// <summary>Does the loader's part for each test: the module is registered and loaded, and unloaded after.</summary>
public abstract class World : IDisposable {
    protected readonly FenriToModule Module = new FenriToModule();

    protected World() {
        AreaData.Areas.Clear();
        SaveData.Instance = null;
        Engine.Commands.Lines.Clear();
        Everest.Register(Module);
    }

    public void Dispose() {
        if (Everest.Modules.Contains(Module))
            Everest.Unregister(Module);
    }

    public static EntityData Data(string name, float x = 0f, float y = 0f, int id = 0, int width = 8, int height = 8, params (string Key, object Value)[] values) {
        return new EntityData { Name = name, ID = id, Position = new Vector2(x, y), Width = width, Height = height, Values = values.ToDictionary(v => v.Key, v => v.Value) };
    }

    public static LevelData Room(string name, params EntityData[] entities) {
        return new LevelData { Name = name, Bounds = new Rectangle(0, 0, 320, 180), Entities = entities.ToList() };
    }

    /// <summary>Registers areas by SID, each with the given modes and rooms, and loads them as the game does.</summary>
    public static void Areas(params (string SID, int Modes, LevelData[] Rooms)[] areas) {
        foreach ((string sid, int modes, LevelData[] rooms) in areas) {
            AreaData.Areas.Add(new AreaData {
                SID = sid, Name = sid,
                Mode = Enumerable.Range(0, modes).Select(_ => new ModeProperties { MapData = new MapData { Levels = rooms.ToList() } }).ToArray(),
            });
        }
        AreaData.Load();
    }

    public static AreaKey Key(string sid, AreaMode mode = AreaMode.Normal) => new AreaKey(AreaData.Areas.FindIndex(area => area.SID == sid), mode);

    /// <summary>Starts a save whose last area is the given one.</summary>
    public static SaveData Save(AreaKey last) {
        SaveData save = new SaveData { LastArea_Safe = last };
        SaveData.Start(save, 0);
        return save;
    }

    /// <summary>Loads the session's room as the level does, and runs the frame that adds its entities.</summary>
    public static Level Load(Session session) {
        Level level = new Level { Session = session };
        Engine.Scene = level;
        level.LoadLevel(Player.IntroTypes.None);
        level.Update();
        return level;
    }

    public static Level Load(AreaKey area, string room) => Load(new Session(area) { Level = room });

    /// <summary>Loads room a-00 of a one-mode area that holds only this room, with its player and entities.</summary>
    public static Level Play(string sid, EntityData player, EntityData[] entities) {
        Areas((sid, 1, new[] { Room("a-00", entities.Prepend(player).ToArray()) }));
        return Load(Key(sid), "a-00");
    }

    public static void Frames(Level level, int count = 1) {
        for (int i = 0; i < count; i++)
            level.Update();
    }

    public static object Call(Type type, string name, params object[] args) {
        return type.GetMethod(name, BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, args);
    }
}
