// Stand-in for the generated hook events of MonoMod (MMHOOK_Celeste), part of the small working replacement in
// MonoMod.cs: each On.Celeste.* event detours its stand-in member for real; each IL.Celeste.* event keeps its
// manipulator and rewrites nothing.
using System.Collections;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Game = global::Celeste;

namespace On.Celeste {

public static class Cassette {
    public static class UnlockedBSide {
        public delegate void orig_Added(Entity self, Scene scene);
        public delegate void hook_Added(orig_Added orig, Entity self, Scene scene);
        public static event hook_Added Added {
            add => HookEndpoint.Add(HookEndpoint.Member(typeof(Game.Cassette.UnlockedBSide), "Added"), value);
            remove => HookEndpoint.Remove(HookEndpoint.Member(typeof(Game.Cassette.UnlockedBSide), "Added"), value);
        }
    }
}

public static class OuiChapterPanel {
    public delegate void orig_Reset(Game.OuiChapterPanel self);
    public delegate void hook_Reset(orig_Reset orig, Game.OuiChapterPanel self);
    public static event hook_Reset Reset {
        add => HookEndpoint.Add(HookEndpoint.Member(typeof(Game.OuiChapterPanel), "Reset"), value);
        remove => HookEndpoint.Remove(HookEndpoint.Member(typeof(Game.OuiChapterPanel), "Reset"), value);
    }

    public delegate Game.OuiChapterPanel.Option orig_AddRemixButton(Game.OuiChapterPanel self);
    public delegate Game.OuiChapterPanel.Option hook_AddRemixButton(orig_AddRemixButton orig, Game.OuiChapterPanel self);
    public static event hook_AddRemixButton AddRemixButton {
        add => HookEndpoint.Add(HookEndpoint.Member(typeof(Game.OuiChapterPanel), "AddRemixButton"), value);
        remove => HookEndpoint.Remove(HookEndpoint.Member(typeof(Game.OuiChapterPanel), "AddRemixButton"), value);
    }
}

public static class AreaData {
    public delegate void orig_Load();
    public delegate void hook_Load(orig_Load orig);
    public static event hook_Load Load {
        add => HookEndpoint.Add(HookEndpoint.Member(typeof(Game.AreaData), "Load"), value);
        remove => HookEndpoint.Remove(HookEndpoint.Member(typeof(Game.AreaData), "Load"), value);
    }
}

public static class SaveData {
    public delegate void orig_RegisterCompletion(Game.SaveData self, Game.Session session);
    public delegate void hook_RegisterCompletion(orig_RegisterCompletion orig, Game.SaveData self, Game.Session session);
    public static event hook_RegisterCompletion RegisterCompletion {
        add => HookEndpoint.Add(HookEndpoint.Member(typeof(Game.SaveData), "RegisterCompletion"), value);
        remove => HookEndpoint.Remove(HookEndpoint.Member(typeof(Game.SaveData), "RegisterCompletion"), value);
    }

    public delegate void orig_Start(Game.SaveData data, int slot);
    public delegate void hook_Start(orig_Start orig, Game.SaveData data, int slot);
    public static event hook_Start Start {
        add => HookEndpoint.Add(HookEndpoint.Member(typeof(Game.SaveData), "Start"), value);
        remove => HookEndpoint.Remove(HookEndpoint.Member(typeof(Game.SaveData), "Start"), value);
    }
}

public static class Strawberry {
    public delegate void orig_OnCollect(Game.Strawberry self);
    public delegate void hook_OnCollect(orig_OnCollect orig, Game.Strawberry self);
    public static event hook_OnCollect OnCollect {
        add => HookEndpoint.Add(HookEndpoint.Member(typeof(Game.Strawberry), "OnCollect"), value);
        remove => HookEndpoint.Remove(HookEndpoint.Member(typeof(Game.Strawberry), "OnCollect"), value);
    }
}

public static class StrawberrySeed {
    public delegate IEnumerator orig_ReturnRoutine(Game.StrawberrySeed self);
    public delegate IEnumerator hook_ReturnRoutine(orig_ReturnRoutine orig, Game.StrawberrySeed self);
    public static event hook_ReturnRoutine ReturnRoutine {
        add => HookEndpoint.Add(HookEndpoint.Member(typeof(Game.StrawberrySeed), "ReturnRoutine"), value);
        remove => HookEndpoint.Remove(HookEndpoint.Member(typeof(Game.StrawberrySeed), "ReturnRoutine"), value);
    }
}

public static class CrystalStaticSpinner {
    public delegate void orig_ctor_EntityData_Vector2_CrystalColor(Game.CrystalStaticSpinner self, Game.EntityData data, Vector2 offset, Game.CrystalColor color);
    public delegate void hook_ctor_EntityData_Vector2_CrystalColor(orig_ctor_EntityData_Vector2_CrystalColor orig, Game.CrystalStaticSpinner self, Game.EntityData data, Vector2 offset, Game.CrystalColor color);
    public static event hook_ctor_EntityData_Vector2_CrystalColor ctor_EntityData_Vector2_CrystalColor {
        // The three parameter types pick out the constructor overload to detour, as the generated
        // event name ctor_EntityData_Vector2_CrystalColor does in MMHOOK.
        add => HookEndpoint.Add(HookEndpoint.Member(typeof(Game.CrystalStaticSpinner), "ctor", typeof(Game.EntityData), typeof(Vector2), typeof(Game.CrystalColor)), value);
        remove => HookEndpoint.Remove(HookEndpoint.Member(typeof(Game.CrystalStaticSpinner), "ctor", typeof(Game.EntityData), typeof(Vector2), typeof(Game.CrystalColor)), value);
    }
}

public static class Level {
    public delegate Vector2 orig_GetFullCameraTargetAt(Game.Level self, Game.Player player, Vector2 at);
    public delegate Vector2 hook_GetFullCameraTargetAt(orig_GetFullCameraTargetAt orig, Game.Level self, Game.Player player, Vector2 at);
    public static event hook_GetFullCameraTargetAt GetFullCameraTargetAt {
        add => HookEndpoint.Add(HookEndpoint.Member(typeof(Game.Level), "GetFullCameraTargetAt"), value);
        remove => HookEndpoint.Remove(HookEndpoint.Member(typeof(Game.Level), "GetFullCameraTargetAt"), value);
    }
}

public static class TouchSwitch {
    public delegate void orig_TurnOn(Game.TouchSwitch self);
    public delegate void hook_TurnOn(orig_TurnOn orig, Game.TouchSwitch self);
    public static event hook_TurnOn TurnOn {
        add => HookEndpoint.Add(HookEndpoint.Member(typeof(Game.TouchSwitch), "TurnOn"), value);
        remove => HookEndpoint.Remove(HookEndpoint.Member(typeof(Game.TouchSwitch), "TurnOn"), value);
    }
}

public static class Player {
    public delegate bool orig_ClimbHopBlockedCheck(Game.Player self);
    public delegate bool hook_ClimbHopBlockedCheck(orig_ClimbHopBlockedCheck orig, Game.Player self);
    public static event hook_ClimbHopBlockedCheck ClimbHopBlockedCheck {
        add => HookEndpoint.Add(HookEndpoint.Member(typeof(Game.Player), "ClimbHopBlockedCheck"), value);
        remove => HookEndpoint.Remove(HookEndpoint.Member(typeof(Game.Player), "ClimbHopBlockedCheck"), value);
    }
}

}

namespace IL.Celeste {

public static class CompleteRenderer {
    public static class ImageLayer {
        public static event ILContext.Manipulator Render {
            add => HookEndpoint.AddIL(HookEndpoint.Member(typeof(Game.CompleteRenderer.ImageLayer), "Render"), value);
            remove => HookEndpoint.RemoveIL(HookEndpoint.Member(typeof(Game.CompleteRenderer.ImageLayer), "Render"), value);
        }
    }
}

public static class OuiChapterSelectIcon {
    public static event ILContext.Manipulator Render {
        add => HookEndpoint.AddIL(HookEndpoint.Member(typeof(Game.OuiChapterSelectIcon), "Render"), value);
        remove => HookEndpoint.RemoveIL(HookEndpoint.Member(typeof(Game.OuiChapterSelectIcon), "Render"), value);
    }
}

public static class ReturnMapHint {
    public static event ILContext.Manipulator Render {
        add => HookEndpoint.AddIL(HookEndpoint.Member(typeof(Game.ReturnMapHint), "Render"), value);
        remove => HookEndpoint.RemoveIL(HookEndpoint.Member(typeof(Game.ReturnMapHint), "Render"), value);
    }
}

public static class AreaComplete {
    public static event ILContext.Manipulator ctor {
        add => HookEndpoint.AddIL(HookEndpoint.Member(typeof(Game.AreaComplete), "ctor"), value);
        remove => HookEndpoint.RemoveIL(HookEndpoint.Member(typeof(Game.AreaComplete), "ctor"), value);
    }
}

public static class OuiChapterPanel {
    public static event ILContext.Manipulator Render {
        add => HookEndpoint.AddIL(HookEndpoint.Member(typeof(Game.OuiChapterPanel), "Render"), value);
        remove => HookEndpoint.RemoveIL(HookEndpoint.Member(typeof(Game.OuiChapterPanel), "Render"), value);
    }
}

public static class Level {
    public static event ILContext.Manipulator EnforceBounds {
        add => HookEndpoint.AddIL(HookEndpoint.Member(typeof(Game.Level), "EnforceBounds"), value);
        remove => HookEndpoint.RemoveIL(HookEndpoint.Member(typeof(Game.Level), "EnforceBounds"), value);
    }
}

public static class TheoCrystal {
    public static event ILContext.Manipulator Update {
        add => HookEndpoint.AddIL(HookEndpoint.Member(typeof(Game.TheoCrystal), "Update"), value);
        remove => HookEndpoint.RemoveIL(HookEndpoint.Member(typeof(Game.TheoCrystal), "Update"), value);
    }
}

public static class StrawberrySeed {
    public static event ILContext.Manipulator Update {
        add => HookEndpoint.AddIL(HookEndpoint.Member(typeof(Game.StrawberrySeed), "Update"), value);
        remove => HookEndpoint.RemoveIL(HookEndpoint.Member(typeof(Game.StrawberrySeed), "Update"), value);
    }
}

public static class MapData {
    public static event ILContext.Manipulator Load {
        add => HookEndpoint.AddIL(HookEndpoint.Member(typeof(Game.MapData), "Load"), value);
        remove => HookEndpoint.RemoveIL(HookEndpoint.Member(typeof(Game.MapData), "Load"), value);
    }
}

}
