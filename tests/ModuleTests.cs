/*
 * Checks that the loaded module holds its full set of hooks and that unregistering it removes
 * every one, with the chapter panel's title switching from the set's text back to the vanilla key.
 */
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.FenriTo;
using MonoMod.RuntimeDetour;
using Xunit;

namespace FenriTo.Tests;

public class ModuleTests : World {
    [Fact]
    public void Job01_LoadAttachesEveryHookAndPartAndUnloadTakesThemOff() {
        // Fifteen handlers and fifteen IL manipulators must be attached; the manipulators include
        // Level.orig_LoadLevel and MapData.Load.
        Assert.Equal(15, HookEndpoint.Handlers.Count);
        Assert.Equal(15, HookEndpoint.Manipulators.Count);
        Assert.Contains(HookEndpoint.Manipulators, hook => hook.Target == typeof(Level).GetMethod("orig_LoadLevel"));
        Assert.Contains(HookEndpoint.Manipulators, hook => hook.Target == typeof(MapData).GetMethod("Load"));
        Areas(("Dong_0/1YticNekasrof", 1, new[] { Room("a-00") }));
        Save(Key("Dong_0/1YticNekasrof"));
        OuiChapterPanel panel = new OuiChapterPanel();
        panel.Reset();
        Assert.Equal("Chapter  0", panel.chapter);

        // After unregistering, both lists are empty and the panel falls back to the bracketed
        // vanilla key.
        Everest.Unregister(Module);
        Assert.Empty(HookEndpoint.Handlers);
        Assert.Empty(HookEndpoint.Manipulators);
        panel.Reset();
        Assert.Equal("[area_chapter]", panel.chapter);
    }
}
