/*
 * Registers detours and IL patches into the game that change how the chapters of one level set are
 * presented and scored, then removes them on unload. Util decides whether an area, panel or save
 * belongs to that set. IL patches find anchor instructions with ILCursor and insert calls to
 * static helpers in this class; each helper either changes a value already on the stack or returns
 * true so that vanilla drawing is skipped. Hook and On detours wrap the originals, mostly calling
 * orig first and then adjusting its result. The static hook fields are created in Load and
 * disposed in Unload, so Unload relies on Load having run first.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Celeste.Mod.Helpers;
using Microsoft.Xna.Framework;
using Mono.Cecil.Cil;
using Monocle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;

namespace Celeste.Mod.FenriTo;

/// <summary>
/// Everest module entry point. The constructor sets Instance, which AlvetecSaveData reads, so that
/// accessor works only once the module has been constructed.
/// </summary>
public class FenriToModule : EverestModule {
    public static FenriToModule Instance { get; private set; }

    public override Type SaveDataType => typeof(FenriToModuleSaveData);
    /// <summary>
    /// The cast holds because SaveDataType names FenriToModuleSaveData, which is the type Everest
    /// creates for this module's save data.
    /// </summary>
    public static FenriToModuleSaveData AlvetecSaveData => (FenriToModuleSaveData)Instance._SaveData;

    /// <summary>
    /// These private or compiler-named members are found by name once, at class initialization.
    /// Each Hook or ILHook in Load depends on its member existing under that exact name and
    /// binding.
    /// </summary>
    private static readonly MethodInfo entryDrawCheckpointMethod = typeof(OuiChapterPanel).GetMethod("orig_DrawCheckpoint", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly MethodInfo getCheckpointNameMethod = typeof(OuiChapterPanel).GetMethod("_GetCheckpointPreviewName", BindingFlags.Static | BindingFlags.NonPublic);
    /// <summary>
    /// IncrementStatsDisplay and orig_Enter are patched through GetStateMachineTarget in Load,
    /// because their bodies run inside the generated state machine rather than in the method
    /// itself.
    /// </summary>
    private static readonly MethodInfo unlockBSideMethod = typeof(OuiChapterPanel).GetMethod("IncrementStatsDisplay", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly MethodInfo getFileGolden = typeof(OuiFileSelectSlot).GetMethod("get_Golden", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly MethodInfo fullClearMethod = typeof(Session).GetMethod("get_FullClear", BindingFlags.Instance | BindingFlags.Public);
    private static readonly MethodInfo makeJournalMethod = typeof(OuiJournal).GetMethod("orig_Enter", BindingFlags.Instance | BindingFlags.Public);

    public FenriToModule() {
        Instance = this;
        // Verbose level lets the "Injecting code" messages that each IL patch logs on success show
        // up in the log.
        Logger.SetLogLevel(nameof(FenriToModule), LogLevel.Verbose);
    }

    public override void Load() {
        // Hook and ILHook objects are kept in static fields so that Unload can dispose them. On
        // and IL event hooks are attached with += and detached with -= in Unload.
        chapterRenderHook = new ILHook(entryDrawCheckpointMethod, AlvetecChapterRenderIL);
        getCheckPointNameHook = new Hook(getCheckpointNameMethod, AlvetecGetCheckpointName);
        unlockBSideHook = new ILHook(unlockBSideMethod.GetStateMachineTarget(), AlvetecUnlockBSide);
        fileGoldenHook = new Hook(getFileGolden, AlvetecGetFileGolden);
        IL.Celeste.CompleteRenderer.ImageLayer.Render += AlvetecCompleteImageRenderIL;
        IL.Celeste.OuiChapterSelectIcon.Render += AlvetecIconRenderIL;
        IL.Celeste.ReturnMapHint.Render += AlvetecReturnMapRenderIL;
        IL.Celeste.AreaComplete.ctor += AlvetecCompleteTitleIL;
        On.Celeste.Cassette.UnlockedBSide.Added += AlvetecUnlockCassette;
        On.Celeste.OuiChapterPanel.Reset += AlvetecChapterPanelReset;
        On.Celeste.OuiChapterPanel.AddRemixButton += AlvetecAddRemixButton;
        IL.Celeste.OuiChapterPanel.Render += AlvetecGoldenIL;
        On.Celeste.AreaData.Load += AlvetecAreaLoad;
        fullClearHook = new Hook(fullClearMethod, AlvetecSessionFullClear);
        On.Celeste.SaveData.RegisterCompletion += AlvetecCheckGoldenFullClear;
        On.Celeste.Strawberry.OnCollect += AlvetecTrackGoldenInSession;
        journalHook = new ILHook(makeJournalMethod.GetStateMachineTarget(), AlvetecJournalProgressIL);
        On.Celeste.CrystalStaticSpinner.ctor_EntityData_Vector2_CrystalColor
            += AlvetecSetSpinnerColor;
        Everest.Events.Level.OnLoadEntity += AlvetecSetSpinnerType;
        On.Celeste.SaveData.Start += AlvetecRemoveOldBerries;
        // Each helper type registers its own hooks here and removes them in its matching Unload
        // call.
        StrawberrySeedNoAttach.Load();
        FinalRoomClearTrigger.Load();
        FlagSwitch.Load();
        GoldenBerryNoFlyingAway.Load();
        KeyManager.Load();
        SeedKey.Load();
        SeekerBerry.Load();
        SeekerBerrySeed.Load();
        SeekerTeleportController.Load();
        TheoManager.Load();
    }

    public override void Unload() {
        // Each hook added in Load is undone here; a hook without a matching removal would keep
        // patching the game after the module unloads.
        chapterRenderHook.Dispose();
        getCheckPointNameHook.Dispose();
        unlockBSideHook.Dispose();
        fileGoldenHook.Dispose();
        IL.Celeste.CompleteRenderer.ImageLayer.Render -= AlvetecCompleteImageRenderIL;
        IL.Celeste.OuiChapterSelectIcon.Render -= AlvetecIconRenderIL;
        IL.Celeste.ReturnMapHint.Render -= AlvetecReturnMapRenderIL;
        IL.Celeste.AreaComplete.ctor -= AlvetecCompleteTitleIL;
        On.Celeste.Cassette.UnlockedBSide.Added -= AlvetecUnlockCassette;
        On.Celeste.OuiChapterPanel.Reset -= AlvetecChapterPanelReset;
        On.Celeste.OuiChapterPanel.AddRemixButton -= AlvetecAddRemixButton;
        IL.Celeste.OuiChapterPanel.Render -= AlvetecGoldenIL;
        On.Celeste.AreaData.Load -= AlvetecAreaLoad;
        fullClearHook.Dispose();
        On.Celeste.SaveData.RegisterCompletion -= AlvetecCheckGoldenFullClear;
        On.Celeste.Strawberry.OnCollect -= AlvetecTrackGoldenInSession;
        journalHook.Dispose();
        On.Celeste.CrystalStaticSpinner.ctor_EntityData_Vector2_CrystalColor -= AlvetecSetSpinnerColor;
        Everest.Events.Level.OnLoadEntity -= AlvetecSetSpinnerType;
        On.Celeste.SaveData.Start -= AlvetecRemoveOldBerries;
        StrawberrySeedNoAttach.Unload();
        FinalRoomClearTrigger.Unload();
        FlagSwitch.Unload();
        GoldenBerryNoFlyingAway.Unload();
        KeyManager.Unload();
        SeedKey.Unload();
        SeekerBerry.Unload();
        SeekerBerrySeed.Unload();
        SeekerTeleportController.Unload();
        TheoManager.Unload();
    }

    #region Chapter panel

    private static ILHook chapterRenderHook;
    /// <summary>
    /// If no MirrorMode load is found, nothing is emitted and orig_DrawCheckpoint keeps its vanilla
    /// behavior.
    /// </summary>
    private static void AlvetecChapterRenderIL(ILContext il) {
        ILCursor cursor = new ILCursor(il);
        cursor.Index = 0;
        // Placed right after the MirrorMode flag is loaded. XOR-ing it with IsAlvetecChapter
        // inverts the flag for this pack's chapters, so their checkpoint art is drawn mirrored
        // when mirror mode is off and unmirrored when it is on.
        if(cursor.TryGotoNext(MoveType.After, instr => instr.MatchLdfld<Assists>("MirrorMode"))) {
            Logger.Log(nameof(FenriToModule), $"Injecting code to apply alvetec checkpoint at {cursor.Index} in IL for {cursor.Method.Name}");
            // The panel instance is pushed as the argument for IsAlvetecChapter. Its bool result
            // is then XOR-ed with the MirrorMode value below it on the stack.
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Func<OuiChapterPanel, bool>>(Util.IsAlvetecChapter);
            cursor.Emit(OpCodes.Xor);
        }
    }

    private static Hook getCheckPointNameHook;
    /// <summary>
    /// For areas outside this pack the original name is returned. For this pack the name comes from
    /// a dialog key built from the SID, the mode letter and the room.
    /// </summary>
    private static string AlvetecGetCheckpointName(Func<AreaKey, string, string> orig, AreaKey area, string level) {
        if(!Util.IsAlvetecAreaKey(area))
            return orig(area, level);
        
        // A null level means the chapter start. With a null level, index becomes -1, the substring
        // is skipped, and the key ends in "start".
        int index = level?.IndexOf('|') ?? -1;
        if(index >= 0) {
            // remove sid
            level = level.Substring(index + 1);
        }

        // Mode is added to 'A', so Normal (0) gives A, BSide gives B and CSide gives C. Example:
        // BSide with level "sid|room2" becomes room2, giving key "<SID>_Checkpoint_B_room2".
        return Dialog.Clean($"{area.SID}_Checkpoint_{(char)('A' + area.Mode)}_{level ?? "start"}");
    }

    private static ILHook unlockBSideHook;
    private static void AlvetecUnlockBSide(ILContext il) {
        ILCursor cursor = new ILCursor(il);
        cursor.Index = 0;
        // After ldstr the vanilla dialog key is on the stack. Local 1 of the state machine is
        // pushed and treated as the panel; the delegate consumes both values and leaves exactly
        // one string, so the stack shape stays the same.
        if(cursor.TryGotoNext(MoveType.After, instr => instr.MatchLdstr("OVERWORLD_REMIX_UNLOCKED"))) {
            Logger.Log(nameof(FenriToModule), $"Injecting code to apply alvetec unlock b side at {cursor.Index} in IL for {cursor.Method.Name}");
            cursor.Emit(OpCodes.Ldloc_1);
            cursor.EmitDelegate<Func<string, OuiChapterPanel, string>>(AlvetecUnlockBSideKey);
        }
    }
    /// <summary>
    /// Substitutes Util.UnlockText as the remix-unlocked key only for this pack's areas; all other
    /// areas keep the original key.
    /// </summary>
    private static string AlvetecUnlockBSideKey(string orig, OuiChapterPanel panel) {
        if(Util.IsAlvetecArea(panel.Data)) {
            return Util.UnlockText;
        }
        
        return orig;
    }

    private static Hook fileGoldenHook;
    /// <summary>
    /// For this pack, a file shows the golden mark only when vanilla already reports golden and the
    /// save has all cars and the car key. The hook can turn true into false but never turns false
    /// into true.
    /// </summary>
    private static bool AlvetecGetFileGolden(Func<OuiFileSelectSlot, bool> orig, OuiFileSelectSlot self) {
        bool normalGolden = orig(self);
        if(normalGolden && self.SaveData != null && Util.IsAlvetec(self.SaveData.LevelSet)) {
            return Util.FoundAllCars(self.SaveData) && Util.FoundCarKey(self.SaveData);
        }

        return normalGolden;
    }

    #endregion Chapter panel

    #region Completion / Chapter select icon / return map indicator

    /// <summary>
    /// Unlike the other mirror patches, nothing is pushed before the delegate, because
    /// IsAlvetecComplete takes no arguments.
    /// </summary>
    private static void AlvetecCompleteImageRenderIL(ILContext il) {
        ILCursor cursor = new ILCursor(il);
        cursor.Index = 0;
        if(cursor.TryGotoNext(MoveType.After, instr => instr.MatchLdfld<Assists>("MirrorMode"))) {
            Logger.Log(nameof(FenriToModule), $"Injecting code to apply alvetec complete area at {cursor.Index} in IL for {cursor.Method.Name}");
            // No instance is loaded here. IsAlvetecComplete decides from global state alone.
            cursor.EmitDelegate<Func<bool>>(Util.IsAlvetecComplete);
            cursor.Emit(OpCodes.Xor);
        }
    }

    private static void AlvetecIconRenderIL(ILContext il) {
        ILCursor cursor = new ILCursor(il);
        cursor.Index = 0;
        if(cursor.TryGotoNext(MoveType.After, instr => instr.MatchLdfld<Assists>("MirrorMode"))) {
            Logger.Log(nameof(FenriToModule), $"Injecting code to apply alvetec icon at {cursor.Index} in IL for {cursor.Method.Name}");
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Func<OuiChapterSelectIcon, bool>>(Util.IsAlvetecIcon);
            cursor.Emit(OpCodes.Xor);
        }
    }

    /// <summary>
    /// Works in two passes. The first marks the skip target at the start of the ldloc.0, ldloc 5,
    /// ldloc 4, ldc.r4 0.8 sequence. If that sequence is not found, the method returns without
    /// injecting, so no branch is ever emitted without a target.
    /// </summary>
    private static void AlvetecReturnMapRenderIL(ILContext il) {
        ILCursor cursor = new ILCursor(il);
        cursor.Index = 0;
        ILLabel failure = null;
        if(cursor.TryGotoNext(
            instr => instr.MatchLdloc0()
                && Util.MatchLdloc(instr.Next, 5)
                && Util.MatchLdloc(instr.Next.Next, 4)
                && instr.Next.Next.Next.MatchLdcR4(0.8f)
        )) {
            // TryGotoNext uses its default Before position, so the label sits on the ldloc.0 that
            // begins the matched sequence.
            failure = cursor.MarkLabel();
        }

        if(failure == null)
            return;

        // The search restarts from the top because the injection point is looked up independently
        // of where the label was found.
        cursor.Index = 0;
        // The pattern is the start of the checkpoint draw. Injecting before it means a true result
        // from AlvetecReturnMapRender skips the vanilla checkpoint drawing entirely and jumps to
        // the marked label.
        if(cursor.TryGotoNext(
            instr => instr.MatchLdarg0()
                && instr.Next.MatchLdfld<ReturnMapHint>("checkpoint")
                && Util.MatchLdloc(instr.Next.Next, 5)
        )) {
            Logger.Log(nameof(FenriToModule), $"Injecting code to apply alvetec return to map icon at {cursor.Index} in IL for {cursor.Method.Name}");
            cursor.Emit(OpCodes.Ldarg_0);
            // Locals 5, 4 and 6 are passed as position, num2 and num3 to AlvetecReturnMapRender,
            // so their order must match the delegate's parameter order.
            cursor.Emit(OpCodes.Ldloc_S, (byte)5);
            cursor.Emit(OpCodes.Ldloc_S, (byte)4);
            cursor.Emit(OpCodes.Ldloc_S, (byte)6);
            cursor.EmitDelegate<Func<ReturnMapHint, Vector2, float, float, bool>>(AlvetecReturnMapRender);
            // Brtrue consumes the delegate's bool. On false, execution falls through into the
            // vanilla checkpoint drawing with the stack unchanged.
            cursor.Emit(OpCodes.Brtrue, failure);
        }
    }
    /// <summary>
    /// Returns false, leaving drawing to vanilla, when the scene is not a Level, there is no
    /// session, or the area is outside this pack. Otherwise it draws the checkpoint itself and
    /// returns true.
    /// </summary>
    private static bool AlvetecReturnMapRender(ReturnMapHint hint, Vector2 value, float num2, float num3) {
        if(hint.Scene is not Level level)
            return false;
        Session session = level.Session;
        if(session == null)
            return false;
        AreaKey area = session.Area;
        if(!Util.IsAlvetecAreaKey(area))
            return false;

        // Example: num3 = 1 gives num4 = 0.25 and a scale of (-0.25, 0.25). The negative X flips
        // the image horizontally, and 0.1 is the rotation passed to DrawCentered.
        float num4 = num3 * 0.25f;
        hint.checkpoint.DrawCentered(value + new Vector2(num2 / 2f, 0f), Color.White, new Vector2(-num4, num4), 0.1f);
        return true;
    }

    private static void AlvetecCompleteTitleIL(ILContext il) {
        ILCursor cursor = new ILCursor(il);
        cursor.Index = 0;
        // The call is inserted right after title is stored, so AlvetecCompleteTitle sees the
        // vanilla title and can replace or clear it.
        if(cursor.TryGotoNext(MoveType.After, instr => instr.MatchStfld<AreaComplete>("title"))) {
            Logger.Log(nameof(FenriToModule), $"Injecting code to apply alvetec complete title at {cursor.Index} in IL for {cursor.Method.Name}");
            // MoveBeforeLabels retargets labels on the next instruction to the emitted code, so
            // branches that jump to that point also run the replacement.
            cursor.MoveBeforeLabels();
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Action<AreaComplete>>(AlvetecCompleteTitle);
        }
    }
    /// <summary>
    /// Leaves the title untouched when vanilla made none or the area is outside this pack.
    /// </summary>
    private static void AlvetecCompleteTitle(AreaComplete complete) {
        if(complete.title == null)
            return;

        Session session = complete.Session;
        AreaKey area = session.Area;
        if(!Util.IsAlvetecAreaKey(area))
            return;

        if(Util.SafePath(area.SID) == Util.TimmusEht) {
            // spoilers
            complete.title = null;
            return;
        }

        // Example: Normal mode with a full clear gives key "Dong_0_Complete_Normal_Fullclear",
        // while a BSide run gives "Dong_0_Complete_BSide"; the suffix is added only in Normal
        // mode. Session.FullClear here passes through AlvetecSessionFullClear.
        string text = Dialog.Clean(
                $"Dong_0_Complete_{area.Mode}{(area.Mode == AreaMode.Normal && session.FullClear ? "_Fullclear" : "")}");
        Vector2 position = new(960f, 200f);
        // The scale fits the text into 1600 pixels with a cap of 3. A 400-wide text gives 4,
        // capped to 3; an 800-wide text gives 2.
        float scale = Math.Min(1600f / ActiveFont.Measure(text).X, 3f);
        complete.title = new(position, text, scale);
    }

    #endregion Completion / Chapter select icon / return map indicator

    #region Misc

    private static void AlvetecUnlockCassette(On.Celeste.Cassette.UnlockedBSide.orig_Added orig, Entity self, Scene scene) {
        // orig runs first so vanilla sets up the entity, and its text is then overwritten for this
        // pack's areas.
        orig(self, scene);
        if(self is not Cassette.UnlockedBSide unlockedBSide)
            return;
        if(scene is not Level level)
            return;
        Session session = level.Session;
        if(session == null)
            return;
        AreaKey area = session.Area;
        if(!Util.IsAlvetecAreaKey(area))
            return;
        // AutoNewline wraps the cassette dialog to a width of 900.
        unlockedBSide.text = ActiveFont.FontSize.AutoNewline(Dialog.Clean(Util.CassetteText), 900);
    }

    /// <summary>
    /// Runs after vanilla Reset, so it overwrites the labels vanilla just set for this pack's
    /// chapters.
    /// </summary>
    private static void AlvetecChapterPanelReset(On.Celeste.OuiChapterPanel.orig_Reset orig, OuiChapterPanel self) {
        orig(self);
        if(Util.IsAlvetecArea(self.Data)) {
            // The {x} placeholder becomes the chapter index left-padded to two characters, so
            // index 3 gives " 3".
            self.chapter = Dialog.Get(Util.TitleText).Replace("{x}", self.Area.ChapterIndex.ToString().PadLeft(2));
            foreach(OuiChapterPanel.Option modeOption in self.modes) {
                string alvetecDialog = null;
                if(modeOption.ID == "A")
                    alvetecDialog = self.Data.Interlude_Safe ? Util.BeginText : Util.ClimbText;
                else if(modeOption.ID == "B")
                    alvetecDialog = Util.BSideText;
                else if(modeOption.ID == "C")
                    alvetecDialog = Util.CSideText;
                // Mode A uses BeginText for areas marked Interlude_Safe and ClimbText otherwise;
                // only that label is uppercased.
                modeOption.Label = Dialog.Clean(alvetecDialog);
                if(modeOption.ID == "A")
                    modeOption.Label = modeOption.Label.ToUpper();
            }
        }
    }

    /// <summary>
    /// The remix button vanilla creates is relabeled with the same BSideText key that Reset uses
    /// for mode B.
    /// </summary>
    private static OuiChapterPanel.Option AlvetecAddRemixButton(On.Celeste.OuiChapterPanel.orig_AddRemixButton orig, OuiChapterPanel self) {
        OuiChapterPanel.Option result = orig(self);
        if(Util.IsAlvetecArea(self.Data)) {
            result.Label = Dialog.Clean(Util.BSideText);
        }
        return result;
    }

    private static void AlvetecGoldenIL(ILContext il) {
        ILCursor cursor = new ILCursor(il);
        cursor.Index = 0;
        // This matches the first ldsfld that directly follows an endfinally. After it, local 1 is
        // overwritten with AlvetecGolden's result, while the ldsfld value stays on the stack for
        // the original code.
        if(cursor.TryGotoNext(MoveType.After, instr => instr.OpCode == OpCodes.Ldsfld && instr.Previous.MatchEndfinally())) {
            Logger.Log(nameof(FenriToModule), $"Injecting code to apply alvetec interlude golden at {cursor.Index} in IL for {cursor.Method.Name}");
            // The delegate receives the current local 1 and the panel, and its result replaces
            // local 1.
            cursor.Emit(OpCodes.Ldloc_1);
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Func<bool, OuiChapterPanel, bool>>(AlvetecGolden);
            cursor.Emit(OpCodes.Stloc_1);
        }
    }
    /// <summary>
    /// Takes effect only for this pack's areas whose current mode is completed. Eugolorp then
    /// depends on all cars being found and Eugolipe on the car key, so the result can turn true or
    /// false; all other areas keep orig.
    /// </summary>
    private static bool AlvetecGolden(bool orig, OuiChapterPanel panel) {
        if(Util.IsAlvetecArea(panel.Data) && panel.RealStats.Modes[(int)panel.Area.Mode].Completed) {
            string SID = Util.SafePath(panel.Area.SID);
            if(SID == Util.Eugolorp)
                return Util.FoundAllCars(SaveData.Instance);
            else if(SID == Util.Eugolipe)
                return Util.FoundCarKey(SaveData.Instance);
        }
        return orig;
    }

    /// <summary>
    /// Runs after every vanilla AreaData.Load, so these overrides are reapplied each time area data
    /// is reloaded. Each area is matched by its SafePath SID.
    /// </summary>
    private static void AlvetecAreaLoad(On.Celeste.AreaData.orig_Load orig) {
        orig();
        foreach(AreaData areaData in AreaData.Areas) {
            string SID = Util.SafePath(areaData.SID);
            if(SID == Util.Eugolorp) {
                // Eugolorp
                areaData.Interlude_Safe = true;
            } else if(SID == Util.YticNekasrof) {
                // CompleteScreenName and Spike reuse vanilla asset names so that these chapters
                // borrow existing complete screens and spike styles.
                areaData.CompleteScreenName = "ForsakenCity";
            } else if(SID == Util.EtisDlo) {
                areaData.CompleteScreenName = "OldSite";
            } else if(SID == Util.TroserLaitselec) {
                // Resort
                areaData.CompleteScreenName = "CelestialResort";
            } else if(SID == Util.EgdirNedlog) {
                // Ridge
                areaData.CompleteScreenName = "Cliffside";
                areaData.Spike = "cliffside";
            } else if(SID == Util.ElpmetRorrim) {
                // Temple
                areaData.CompleteScreenName = "MirrorTemple";
            } else if(SID == Util.Noitcelfer) {
                // Reflection
                areaData.CompleteScreenName = "Fall";
                areaData.Spike = "reflection";
            } else if(SID == Util.TimmusEht) {
                // Summit
                areaData.CompleteScreenName = "Summit";
                areaData.Spike = "outline";
            } else if(SID == Util.Eugolipe) {
                // Eugolipe
                areaData.Interlude_Safe = true;
            } else if(SID == Util.Eroc) {
                // Core
                areaData.CompleteScreenName = "Core";
            } else if(SID == Util.Lleweraf) {
                // Lleweraf is made unable to full clear and is marked as final.
                areaData.CanFullClear = false;
                areaData.IsFinal_Safe = true;
            }
        }
    }

    #endregion Misc

    #region Golden

    private static Hook fullClearHook;
    /// <summary>
    /// For this pack, Session.FullClear is decided entirely by Util.IsAlvetecFullClear and ignores
    /// vanilla's rule.
    /// </summary>
    private static bool AlvetecSessionFullClear(Func<Session, bool> orig, Session self) {
        // Util.IsAlvetecFullClear also decides the full-clear checks in RegisterCompletion and the
        // completion title, since both read Session.FullClear.
        if(Util.IsAlvetecAreaKey(self.Area)) {
            return Util.IsAlvetecFullClear(self);
        }

        return orig(self);
    }

    /// <summary>
    /// Vanilla registration runs first. For this pack's non-Normal modes, a full clear is then also
    /// recorded here; Normal mode is left to vanilla.
    /// </summary>
    private static void AlvetecCheckGoldenFullClear(On.Celeste.SaveData.orig_RegisterCompletion orig, SaveData self, Session session) {
        orig(self, session);

        AreaKey area = session.Area;
        if(Util.IsAlvetecAreaKey(area)) {
            AreaModeStats modeStats = self.Areas_Safe[area.ID].Modes[(int)area.Mode];
            if(area.Mode != AreaMode.Normal && session.FullClear) {
                modeStats.FullClear = true;
                // The best time is written only for runs started from the beginning, and only when
                // no time is stored yet (0 or less) or the new time is shorter. Example: a stored
                // 5000 with a session of 4000 becomes 4000.
                if(session.StartedFromBeginning && (modeStats.BestFullClearTime <= 0L || session.Time < modeStats.BestFullClearTime)) {
                    modeStats.BestFullClearTime = session.Time;
                }
            }

            // Golden full clears are stored in the module's own save data rather than in the
            // vanilla stats.
            if(Util.IsAlvetecGoldenFullClear(session))
                AlvetecSaveData.SetGoldenFullClear(session);
        }
    }

    private static void AlvetecTrackGoldenInSession(On.Celeste.Strawberry.orig_OnCollect orig, Strawberry self) {
        orig(self);
        // The cast assumes the berry is collected inside a Level.
        Session session = ((Level)self.Scene).Session;
        if(Util.IsAlvetecAreaKey(session.Area)) {
            if(self.Golden)
                session.SetFlag(Util.GoldenPrefix + self.ID.ToString(), true);
        }
    }

    private static ILHook journalHook;
    /// <summary>
    /// Works in two passes. The skip target is the first ldloc.1 after the OuiJournalProgress
    /// constructor, which is the code following vanilla's progress page. Without that target,
    /// nothing is injected.
    /// </summary>
    private static void AlvetecJournalProgressIL(ILContext il) {
        ILCursor cursor = new ILCursor(il);
        cursor.Index = 0;
        ILLabel failure = null;
        if(cursor.TryGotoNext(MoveType.After, instr => instr.MatchNewobj<OuiJournalProgress>())) {
            if(cursor.TryGotoNext(instr => instr.MatchLdloc1())) {
                failure = cursor.MarkLabel();
            }
        }

        if(failure == null)
            return;

        cursor.Index = 0;
        // The injection point is an ldloc.1 whose third following instruction constructs
        // OuiJournalProgress, so the new check runs before vanilla's progress page is built.
        if(cursor.TryGotoNext(
            instr => instr.MatchLdloc1()
                && instr.Next.Next.Next.MatchNewobj<OuiJournalProgress>()
        )) {
            Logger.Log(nameof(FenriToModule), $"Injecting code to apply alvetec journal progress at {cursor.Index} in IL for {cursor.Method.Name}");
            // The delegate treats local 1 of the state machine as the journal. A true result
            // branches past the vanilla progress page.
            cursor.Emit(OpCodes.Ldloc_1);
            cursor.EmitDelegate<Func<OuiJournal, bool>>(AlvetecJournalProgress);
            cursor.Emit(OpCodes.Brtrue_S, failure);
        }
    }
    /// <summary>
    /// Keys off the last area's level set. For this pack it adds OuiJournalAlvetecProgress in place
    /// of the vanilla page and returns true so the vanilla page is skipped.
    /// </summary>
    private static bool AlvetecJournalProgress(OuiJournal journal) {
        if(Util.IsAlvetec(SaveData.Instance.LastArea_Safe.LevelSet)) {
            journal.Pages.Add(new OuiJournalAlvetecProgress(journal));
            return true;
        }
        return false;
    }

    #endregion Golden

    #region Core

    /// <summary>
    /// The color is swapped before the original constructor runs, so the spinner is built as
    /// Rainbow in Lleweraf.
    /// </summary>
    private static void AlvetecSetSpinnerColor(On.Celeste.CrystalStaticSpinner.orig_ctor_EntityData_Vector2_CrystalColor orig, CrystalStaticSpinner self, EntityData data, Vector2 offset, CrystalColor color) {
        Session session = null;
        // While a level is loading, the scene is a LevelLoader rather than a Level, so both are
        // checked. In any other scene the session stays null and the color is left unchanged.
        if(Engine.Scene is LevelLoader levelLoader) {
            session = levelLoader.Level.Session;
        } else if(Engine.Scene is Level level) {
            session = level.Session;
        }

        if(session != null) {
            AreaKey area = session.Area;
            if(Util.IsAlvetecAreaKey(area)) {
                if(Util.SafePath(area.SID) == Util.Lleweraf) {
                    color = CrystalColor.Rainbow;
                }
            }
        }

        orig(self, data, offset, color);
    }

    /// <summary>
    /// Returning true tells Everest the entity is handled, so vanilla does not also create it.
    /// Inside the summit resort check, the three spinner kinds are replaced by their dust versions;
    /// any other entity falls through with false.
    /// </summary>
    private static bool AlvetecSetSpinnerType(Level level, LevelData levelData, Vector2 offset, EntityData entityData) {
        if(Util.IsSummitResort(level)) {
            if(entityData.Name == "spinner") {
                level.Add(new DustStaticSpinner(entityData, offset));
                return true;
            } else if(entityData.Name == "trackSpinner") {
                level.Add(new DustTrackSpinner(entityData, offset));
                return true;
            } else if(entityData.Name == "rotateSpinner") {
                level.Add(new DustRotateSpinner(entityData, offset));
                return true;
            }
        }
        return false;
    }
    #endregion Core

    #region Removal of Old Efficiency Berries
    /// <summary>
    /// Runs after every save start, so the removal is retried each time a file is loaded; a berry
    /// already removed no longer matches later.
    /// </summary>
    private static void AlvetecRemoveOldBerries(On.Celeste.SaveData.orig_Start orig,SaveData data, int slot) {
        orig(data, slot);

        if(SaveData.Instance is null)
            return;
        
        // The pack's level set is found by comparing its SafePath name with Util.Alvetec. If the
        // save has no such set, nothing changes.
        LevelSetStats levelSetStats = SaveData.Instance.LevelSets.Find(set => Util.SafePath(set.Name) == Util.Alvetec);

        if(levelSetStats != null) {
            RemoveBerry(levelSetStats, Util.YticNekasrof, "1");
            RemoveBerry(levelSetStats, Util.EtisDlo, "3");
        }
    }

    /// <summary>
    /// Searches only mode 0 stats. EntityID text has the form "level:id", so "1:42" splits into "1"
    /// and "42". A null ID matches any berry in that room.
    /// </summary>
    private static void RemoveBerry(LevelSetStats stats, string mapName, string levelName, string ID = null) {
        AreaStats map = stats.Areas.Find(set => Util.SafePath(set.SID) == mapName);

        if(map != null) { 
            foreach(EntityID berryID in map.Modes[0].Strawberries) {
                string[] ID_split = berryID.ToString().Split(':');

                if(ID_split[0] == levelName && (ID == null || ID_split[1] == ID)) {
                    Logger.Log(nameof(FenriToModule), $"removing old berry in {mapName}, level:{levelName}, ID:{(ID == null ? "" : ID)}");
                    // Removes the first match and lowers both the mode total and the level set
                    // total by one. The break leaves the loop before the changed collection is
                    // enumerated again.
                    map.Modes[0].Strawberries.Remove(berryID);
                    map.Modes[0].TotalStrawberries--;
                    stats.TotalStrawberries -= 1;
                    break;
                }
            }
        }
    }
    #endregion Removal of Old Efficiency Berries
}
