/*
 * Debug console commands that toggle 5B easy mode through TheoManager, teleport the player, set or
 * clear two save flags through Util, and fill save data with collectibles. CollectAll does the
 * collecting for one area and is reused by the set-wide and vanilla-wide commands, which then
 * raise the unlocked-area count so the collected areas can be selected.
 */
using System;
using System.Linq;
using Monocle;

namespace Celeste.Mod.FenriTo;

public static class Commands
{
    [Command("alvetec_tell5b", "Tells whether 5B easy mode is on")]
    public static void CmdTell5B() {
        // These commands need a loaded save file; without one they do nothing.
        if (SaveData.Instance == null) return;
        Engine.Commands.Log($"{TheoManager.Is5BEasyMode()}");
    }

    [Command("alvetec_change5b", "Turns 5B easy mode on (true) or off (false)")]
    public static void CmdChange5B(bool easy) {
        if (SaveData.Instance == null) return;
        TheoManager.Set5BEasyMode(easy);
    }

    [Command("alvetec_teleport", "Teleports the player to the named room")]
    public static void CmdTeleport(string room) {
        Player player = Engine.Scene.Tracker.GetEntity<Player>();
        // Outside a level no Player is tracked, so the command does nothing.
        if (player != null) {
            (player.Scene as Level).TeleportTo(player, room, Player.IntroTypes.None);
        }
    }

    [Command("alvetec_find_intro_car", "Sets (or with false clears) the found-all-intro-cars flag")]
    public static void CmdFindIntroCar(bool setTo = true) {
        Util.SetFoundAllCars(SaveData.Instance, setTo);
    }

    [Command("alvetec_find_car_key", "Sets (or with false clears) the found-car-key flag")]
    public static void CmdFindCarKey(bool setTo = true)
    {
        Util.SetFoundCarKey(SaveData.Instance, setTo);
    }

    [Command("alvetec_collect_all", "Collects everything in each mode of the last area played")]
    public static void CmdCollectAll() {
        if (SaveData.Instance == null) return;
        AreaKey area = SaveData.Instance.LastArea_Safe;
        AreaData areaData = AreaData.Get(area);
        if (areaData == null) return;
        CollectAll(areaData);
    }

    [Command("alvetec_collect_set", "Collects everything in the level set of the last area played")]
    public static void CmdCollectSet() {
        if (SaveData.Instance == null) return;
        AreaKey area = SaveData.Instance.LastArea_Safe;
        int count = 0;
        foreach (AreaData setArea in AreaData.Areas) {
            if (setArea.LevelSet == area.LevelSet) {
                count++;
                CollectAll(setArea);
            }
        }
        // UnlockedAreas is set to the highest index, not a count; a set of 5 areas gives 4.
        SaveData.Instance.GetLevelSetStatsFor(area.LevelSet).UnlockedAreas = count - 1;
    }

    [Command("alvetec_collect_vanilla", "Collects everything in the vanilla areas")]
    public static void CmdCollectVanilla() {
        // Covers area IDs 0 through 10, so 10 below unlocks all eleven.
        for (int i = 0; i < 11; i++) {
            AreaData areaData = AreaData.Get(i);
            CollectAll(areaData);
        }
        SaveData.Instance.UnlockedAreas = 10;
    }

    public static void CollectAll(AreaData area) {
        Engine.Commands.Log("Start Collecting " + area.SID);
        int i = 0;
        // Walks every mode slot; HasMode skips sides the area doesn't have.
        while (i < area.Mode.Length) {
            if (area.HasMode((AreaMode)i)) {
                ModeProperties mode = area.Mode[i];
                // 65 is 'A', so modes 0, 1 and 2 print as A, B and C.
                Engine.Commands.Log($"Mode {(char)(65 + i)}:");
                int count = 0;
                int golden = 0;
                MapData data = mode.MapData;
                // True only for the A-side of areas 0 to 10 that have a B-side; it is used as a
                // fallback when the map data reports no cassette or heart. Area 0 has no B-side,
                // so its A-side gets no fallback.
                bool vanilla = area.ID >= 0 && area.ID <= 10 && area.HasMode(AreaMode.BSide) && i == 0;
                // Marks the mode completed in the save entry indexed by area ID.
                SaveData.Instance.Areas_Safe[area.ID].Modes[i].Completed = true;
                AreaKey areaKey = new AreaKey(area.ID, (AreaMode)i);
                foreach (LevelData levelData in data.Levels) {
                    foreach (EntityData entityData in levelData.Entities) {
                        string name = entityData.Name;
                        // Matching against every registered berry type also counts berries from
                        // other mods, not only the standard strawberry.
                        if (StrawberryRegistry.GetRegisteredBerries().Any(berry => berry.entityName == name))
                        {
                            // A berry counts as golden if it is in either golden list, including
                            // the dashless one.
                            bool isGolden = data.Goldenberries.Contains(entityData) || data.DashlessGoldenberries.Contains(entityData);
                            // Each berry is saved with the room name and entity ID taken from the
                            // map data.
                            SaveData.Instance.AddStrawberry(areaKey, new EntityID(levelData.Name, entityData.ID), isGolden);
                            count++;
                            if (isGolden) golden++;
                        }
                    }
                }
                if (count > 0) Engine.Commands.Log($"Collected {count} Berries. {golden} Golden.");
                if (data.DetectedCassette) {
                    SaveData.Instance.RegisterCassette(areaKey);
                    Engine.Commands.Log("Collected Cassette.");
                }
                else if (vanilla) {
                    SaveData.Instance.RegisterCassette(areaKey);
                    Engine.Commands.Log("Collected Vanilla Cassette.");
                }
                if (data.DetectedHeartGem) {
                    SaveData.Instance.RegisterHeartGem(areaKey);
                    Engine.Commands.Log("Collected Heart");
                }
                else if (vanilla) {
                    SaveData.Instance.RegisterHeartGem(areaKey);
                    Engine.Commands.Log("Collected Vanilla Heart.");
                }

                // Checkpoints can be null for modes without checkpoints, so the loop is skipped
                // then.
                if (data.ModeData.Checkpoints != null) {
                    foreach (CheckpointData checkpointData in data.ModeData.Checkpoints) {
                        // Each checkpoint is unlocked by its room name.
                        SaveData.Instance.SetCheckpoint(areaKey, checkpointData.Level);
                    }
                }
            }
            i++;
        }
    }
}
