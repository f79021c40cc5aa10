/*
 * Utility extensions for a mod whose chapters live in the "Dong_0" level set. They turn area keys,
 * SIDs and level-set names into path-safe strings and compare them with the constants, get and set
 * save-data flags for the car collectibles, and count per-session cars, berries and golden flags
 * to decide full and golden full clears. It also has small MonoMod IL-cursor helpers and a
 * reflection lookup for nested types. Every SID and level-set comparison runs through SafePath
 * first, so both slash styles match the underscore-joined constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MonoMod.Cil;
using MonoMod.Utils;
using Mono.Cecil.Cil;

namespace Celeste.Mod.FenriTo {
public static class Util {
	public const string Alvetec     = "Dong_0";
	public const string Eugolorp    = "Dong_0_0Eugolorp"; // Prologue
	public const string YticNekasrof = "Dong_0_1YticNekasrof"; // Forsaken City
	public const string EtisDlo     = "Dong_0_2EtisDlo"; // old site
	public const string TroserLaitselec = "Dong_0_3TroserLaitselec"; // Celestial Resort
	public const string EgdirNedlog = "Dong_0_4EgdirNedlog"; // Golden Ridge
	public const string ElpmetRorrim = "Dong_0_5ElpmetRorrim"; // Mirror Temple
	public const string Noitcelfer  = "Dong_0_6Noitcelfer"; // Reflection
	public const string TimmusEht   = "Dong_0_7TimmusEht"; // The Summit
	public const string Eugolipe    = "Dong_0_8Eugolipe"; // Epilogue
	public const string Eroc        = "Dong_0_9Eroc"; // Core
	public const string Lleweraf    = "Dong_0_Lleweraf"; // Farewell

	public const string CheckpointFormat = "{0}_Checkpoint_{1}_{2}";
	public const string TitleText       = "Dong_0_Title";
	public const string BeginText       = "Dong_0_Begin";
	public const string ClimbText       = "Dong_0_Climb";
	public const string BSideText       = "Dong_0_Remix_B";
	public const string CSideText       = "Dong_0_Remix_C";
	public const string CompleteText    = "Dong_0_Complete_{0}{1}";
	public const string CassetteText    = "Dong_0_Cassette";
	public const string UnlockText      = "Dong_0_Unlock_BSide";

	/// <summary>
	/// nameof yields "Alvetec", so the flag is "Alvetec_FindAllCars", not based on the "Dong_0"
	/// value.
	/// </summary>
	public const string IntroCarFlag    = nameof(Alvetec) + "_FindAllCars";
	public const string CarKeyFlag      = nameof(Alvetec) + "_FindCarKey";
	public const int CarCount           = 29;
	public const string IntroCarPrefix  = nameof(Alvetec) + "_Car_";
	public const string GoldenPrefix    = nameof(Alvetec) + "_Golden_";

	public static string SafePath(this string str) {
		// A null input comes back as null through the null-conditional call. Both slash kinds
		// become underscores, so "Dong_0/0Eugolorp" and "Dong_0\0Eugolorp" both give
		// "Dong_0_0Eugolorp".
		return str?.Replace('/', '_').Replace('\\', '_');
	}

	public static string GetAlvetecLevelName(this string str) {
		if (str == null) return null;
		// Cuts the "Dong_0" prefix plus one separator, seven characters in all. Any non-null input
		// must be longer than that, or level[0] has nothing to read. Example: "Dong_0/0Eugolorp"
		// gives "0Eugolorp" here, and the digit check below then returns "Eugolorp".
		string level = str.SafePath().Substring(Alvetec.Length + 1);
		return char.IsNumber(level[0]) ? level.Substring(1) : level;
	}

	public static bool MatchLdloc(this Instruction instr, int value) {
		return instr.MatchLdloc(out int v) && v == value;
	}

	public static void CloneInstr(this ILCursor cursor, int offset = 0) {
		// The source instruction is read before anything is emitted, so the offset is relative to
		// the cursor's index at call time. Opcode and operand are reused as they are.
		Instruction instr = cursor.Instrs[cursor.Index + offset];
		cursor.Emit(instr.OpCode, instr.Operand);
	}

	public static Instruction OffsetInstr(this Instruction instr, int offset = 0) {
		Instruction current = instr;
		// Walks the linked Next or Previous pointers one step per unit of offset. An offset of
		// zero returns the instruction itself.
		while (offset > 0) {
			current = current.Next;
			offset--;
		}
		while (offset < 0) {
			current = current.Previous;
			offset++;
		}
		return current;
	}

	public static Type GetNestedType(Type type, string nestedName) {
		Type[] types = type.GetNestedTypes(
			BindingFlags.Instance |
			BindingFlags.Static |
			BindingFlags.Public |
			BindingFlags.NonPublic
		);
		foreach (var t in types) {
			// Compares the simple Name without the outer type, and returns the first match or
			// null.
			if (t.Name == nestedName) {
				return t;
			}
		}
		return null;
	}

	public static bool FoundAllCars(this SaveData data) {
		return data.HasFlag(IntroCarFlag);
	}

	public static void SetFoundAllCars(this SaveData data, bool setTo = true) {
		if (setTo) data.SetFlag(IntroCarFlag);
		else data.Flags.Remove(IntroCarFlag);
	}

	public static bool FoundCarKey(this SaveData data) {
		return data.HasFlag(CarKeyFlag);
	}

	public static void SetFoundCarKey(this SaveData data, bool setTo = true) {
		if (setTo) data.SetFlag(CarKeyFlag);
		else data.Flags.Remove(CarKeyFlag);
	}

	public static bool IsAlvetec(string levelSet) {
		// A null level set becomes null through SafePath and so never matches.
		return levelSet.SafePath() == Alvetec;
	}

	public static bool IsAlvetecComplete() {
		if (SaveData.Instance == null) return false;
		// Judges by the level set of the last area played, and returns false while no save is
		// loaded.
		return IsAlvetec(AreaKeyExt.GetLevelSet(SaveData.Instance.LastArea_Safe));
	}

	public static bool IsAlvetecArea(AreaData area) {
		return area != null && IsAlvetec(area.LevelSet);
	}

	public static bool IsAlvetecAreaKey(AreaKey area) {
		return IsAlvetec(area.LevelSet);
	}

	public static bool IsAlvetecIcon(OuiChapterSelectIcon icon) {
		AreaData area = AreaData.Get(icon.Area);
		return IsAlvetecArea(area);
	}

	public static bool IsAlvetecChapter(OuiChapterPanel chapter) {
		return IsAlvetecArea(chapter.Data);
	}

	public static bool IsSummitResort(Level level) {
		var session = level.Session;
		var key = session.Area;
		return IsAlvetecAreaKey(key) && key.SID.SafePath() == TimmusEht &&
			session.Level.StartsWith("d-");
	}

	public static int CollectedIntroCars(this Session session) {
		int res = 0;
		// Counts every session flag that starts with "Alvetec_Car_", whatever follows the prefix.
		foreach (string flag in session.Flags) {
			if (flag.StartsWith(IntroCarPrefix))
				res++;
		}
		return res;
	}

	public static int TotalIntroCarInLevel(this Session session) {
		if (session.Area.SID.SafePath() == Lleweraf)
			return 3;
		return 1;
	}

	public static int CollectedGoldenBerry(this Session session) {
		int res = 0;
		foreach (string flag in session.Flags) {
			if (flag.StartsWith(GoldenPrefix))
				res++;
		}
		return res;
	}

	public static int CollectedBerryExceptGolden(this Session session) {
		// Golden pickups are tracked as "Alvetec_Golden_" flags. Subtracting their count leaves
		// only the normal berries in Strawberries.
		return session.Strawberries.Count - session.CollectedGoldenBerry();
	}

	public static int TotalNormalBerryInLevel(this Session session) {
		int res = session.MapData.DetectedStrawberries;
		if (session.Area.SID.SafePath() == Lleweraf)
			return res + 1;
		return res;
	}

	public static bool IsAlvetecFullClear(this Session session) {
		// && binds tighter than ||, so the berry test applies only to Normal mode. Normal mode
		// also needs either the cassette or the Lleweraf SID. Example: Normal mode, cassette held,
		// berries 10 of 10 and cars 0 of 1 gives false, because the car test always applies.
		return (session.Area.Mode != AreaMode.Normal ||
			(session.Cassette ||
				session.Area.SID.SafePath() == Lleweraf) &&
			session.CollectedBerryExceptGolden() >= session.TotalNormalBerryInLevel()) &&
			session.CollectedIntroCars() >= session.TotalIntroCarInLevel();
	}

	public static bool IsAlvetecGoldenFullClear(this Session session) {
		// Unlike the check above, the berry count here covers every mode. It counts all collected
		// berries, goldens included, against DetectedStrawberriesIncludingUntracked.
		return (session.Area.Mode != AreaMode.Normal ||
			session.Cassette ||
			session.Area.SID.SafePath() == Lleweraf) &&
			session.Strawberries.Count >= session.MapData.DetectedStrawberriesIncludingUntracked &&
			session.CollectedIntroCars() >= session.TotalIntroCarInLevel();
	}

	public static bool HasCollectedAllBerryExceptGolden(Session session) {
		string levelSet = session.Area.LevelSet;
		LevelSetStats levelSetStats = SaveData.Instance.GetLevelSetStatsFor(levelSet);
		int offset;
		if (levelSetStats != null) {
			offset = levelSetStats.AreaOffset;
			int collectedGolden = 0;
			// MaxArea is inclusive, and AreaOffset maps each level-set-relative index to its entry
			// in the global AreaData.Areas list.
			for (int gameplayAreaIndex = 0;
				gameplayAreaIndex <= levelSetStats.MaxArea;
				++gameplayAreaIndex) {
				AreaStats areaStats = levelSetStats.Areas[gameplayAreaIndex];
				AreaData areaData = AreaData.Areas[offset + gameplayAreaIndex];
				// Stops at the shorter of the two mode arrays, so modes present only in area data
				// or only in stats are skipped.
				for (int modeIndex = 0;
					 modeIndex < areaData.Mode.Length && modeIndex < areaStats.Modes.Length;
					 ++modeIndex) {
					AreaModeStats areaModeStats = areaStats.Modes[modeIndex];
					ModeProperties mode = areaData.Mode[modeIndex];
					if (areaModeStats != null && mode != null) {
						foreach (EntityID strawb in areaModeStats.Strawberries) {
							// A saved berry counts as golden only when both its ID and its room
							// name match a golden berry of that mode's map.
							if (mode.MapData.Goldenberries.Any(berry => berry.ID == strawb.ID 
							&& berry.Level.Name == strawb.Level)) {
								collectedGolden++;
							}
						}
					}
				}
			}
			// The result is true only when the level-set total minus the goldens found above is
			// exactly 177, and false on any other count.
			return levelSetStats.TotalStrawberries - collectedGolden == 177;
		} 
		else return false;
	}


}}
