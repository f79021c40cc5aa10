// Stand-in for the Everest mod loader's API (Celeste.Mod and its Entities namespace) and for FMOD: a plain stand-in
// that holds the members the mod calls and does the loader's part: it registers a module's custom entities,
// strawberries and console commands, makes the module's save data when a save starts, and builds a room's entities
// by their [CustomEntity] names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod {

public abstract class EverestModule {
    public EverestModuleSaveData _SaveData;

    public virtual Type SaveDataType => null;

    public abstract void Load();

    public abstract void Unload();
}

public class EverestModuleSaveData {
}

public static class Everest {
    public static readonly List<EverestModule> Modules = new List<EverestModule>();
    private static readonly Dictionary<string, Type> customEntities = new Dictionary<string, Type>();

    /// <summary>Registers the module's custom entities, strawberries and commands, then loads it.</summary>
    public static void Register(EverestModule module) {
        foreach (Type type in module.GetType().Assembly.GetTypes()) {
            foreach (string id in type.GetCustomAttribute<CustomEntityAttribute>()?.IDs ?? new string[0]) {
                customEntities[id] = type;
                if (type.IsDefined(typeof(RegisterStrawberryAttribute)) && !StrawberryRegistry.GetRegisteredBerries().Any(registered => registered.entityName == id))
                    StrawberryRegistry.GetRegisteredBerries().Add(new StrawberryRegistry.RegisteredBerry { entityName = id });
            }
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) {
                if (method.IsDefined(typeof(Command)))
                    Engine.Commands.Register(method);
            }
        }
        Modules.Add(module);
        module.Load();
    }

    public static void Unregister(EverestModule module) {
        module.Unload();
        Modules.Remove(module);
    }

    internal static void LoadSaveData() {
        foreach (EverestModule module in Modules)
            module._SaveData = module.SaveDataType == null ? null : (EverestModuleSaveData)Activator.CreateInstance(module.SaveDataType);
    }

    /// <summary>Makes a custom entity through its (EntityData, Vector2, EntityID) or (EntityData, Vector2) constructor.</summary>
    internal static bool LoadCustomEntity(EntityData data, Level level, LevelData levelData, Vector2 offset) {
        if (!customEntities.TryGetValue(data.Name, out Type type))
            return false;
        ConstructorInfo withID = type.GetConstructor(new[] { typeof(EntityData), typeof(Vector2), typeof(EntityID) });
        level.Add((Entity)(withID != null ? withID.Invoke(new object[] { data, offset, new EntityID(levelData.Name, data.ID) }) : Activator.CreateInstance(type, data, offset)));
        return true;
    }

    public static class Events {
        public static class Level {
            public delegate bool LoadEntityHandler(global::Celeste.Level level, LevelData levelData, Vector2 offset, EntityData entityData);

            public static event LoadEntityHandler OnLoadEntity;

            /// <summary>True when a handler made the entity itself.</summary>
            internal static bool LoadEntity(global::Celeste.Level level, LevelData levelData, Vector2 offset, EntityData entityData) {
                return OnLoadEntity?.GetInvocationList().Cast<LoadEntityHandler>().Aggregate(false, (handled, handler) => handler(level, levelData, offset, entityData) || handled) ?? false;
            }
        }
    }
}

public enum LogLevel { Verbose, Debug, Info, Warn, Error }

public static class Logger {
    private static readonly Dictionary<string, LogLevel> minimumLevels = new Dictionary<string, LogLevel>();

    public static void SetLogLevel(string tag, LogLevel level) => minimumLevels[tag] = level;

    public static void Log(string tag, string str) {
        if (LogLevel.Verbose >= minimumLevels.GetValueOrDefault(tag, LogLevel.Info))
            Console.WriteLine($"(Verbose) [{tag}] {str}");
    }
}

public class LevelSetStats {
    public string Name;
    public List<AreaStats> Areas = new List<AreaStats>();
    public int AreaOffset;
    public int UnlockedAreas;
    public int TotalStrawberries;

    public int MaxArea => Areas.Count - 1;
}

public static class StrawberryRegistry {
    public class RegisteredBerry {
        public string entityName;
    }

    private static readonly List<RegisteredBerry> registeredBerries = new List<RegisteredBerry> {
        new RegisteredBerry { entityName = "strawberry" },
        new RegisteredBerry { entityName = "goldenBerry" },
        new RegisteredBerry { entityName = "memorialTextController" },
    };

    public static List<RegisteredBerry> GetRegisteredBerries() => registeredBerries;
}

}

namespace Celeste.Mod.Entities {

[AttributeUsage(AttributeTargets.Class)]
public class CustomEntityAttribute : Attribute {
    public string[] IDs;

    public CustomEntityAttribute(params string[] ids) {
        IDs = ids;
    }
}

[AttributeUsage(AttributeTargets.Class)]
public class RegisterStrawberryAttribute : Attribute {
    public RegisterStrawberryAttribute(bool tracked, bool blocksNormalCollection) {
    }
}

public class DialogCutsceneTrigger : Trigger {
    public DialogCutsceneTrigger(EntityData data, Vector2 offset, EntityID entId) : base(data, offset) {
    }
}

/// <summary>Says one dialog entry and ends.</summary>
public class DialogCutscene : CutsceneEntity {
    public readonly string DialogID;

    public DialogCutscene(string dialogID, Player player, bool endLevel = false) {
        DialogID = dialogID;
    }

    public override void OnBegin(Level level) => Add(new Coroutine(Routine(level)));

    private IEnumerator Routine(Level level) {
        yield return Textbox.Say(DialogID);
        EndCutscene(level);
    }

    public override void OnEnd(Level level) {
    }
}

}

// The loader's namespaces that src/ imports and takes nothing from.
namespace Celeste.Mod.UI { internal static class Namespace { } }
namespace Celeste.Mod.Helpers { internal static class Namespace { } }

namespace FMOD.Studio {

/// <summary>Stand-in for FMOD's event instance: the sound device is not here, so none is ever made.</summary>
public class EventInstance {
}

}
