/*
 * Keeps per-area progress for the mod in a list of AlvetecAreaStats, each keyed by a level name
 * from Util.GetAlvetecLevelName plus an AreaMode. Lookups scan the list linearly, and the write
 * paths add a new entry for a key the first time it is used. Intro cars are recorded as sets of
 * EntityIDs. The golden full-clear flag is set by SetGoldenFullClear and read back by
 * IsGoldenFullClear.
 */
using Celeste.Mod;
using Monocle;
using System;
using System.Collections.Generic;
using System.Linq;
using YamlDotNet.Serialization;

namespace Celeste.Mod.FenriTo
{
    public class FenriToModuleSaveData : EverestModuleSaveData
    {
        /// <summary>
        /// Derived from AreaStats on every read and not stored, so it cannot drift from the
        /// per-area sets. For example, with two areas holding 3 and 2 cars it returns 5.
        /// </summary>
        [YamlIgnore]
        public int RegisteredIntroCars
        {
            get
            {
                int result = 0;
                foreach (AlvetecAreaStats s in AreaStats)
                {
                    result += s.IntroCars.Count;
                }
                return result;
            }
        }
        public List<AlvetecAreaStats> AreaStats = new List<AlvetecAreaStats>();
        public bool Easy5B = false;

        /// <summary>
        /// Returns the first entry matching both name and mode, or null if there is none. Callers
        /// that write create the entry themselves.
        /// </summary>
        public AlvetecAreaStats GetStats(string levelName, AreaMode mode)
        {
            foreach (AlvetecAreaStats s in AreaStats)
            {
                if (s.levelName == levelName && s.mode == mode)
                    return s;
            }
            return null;
        }
        /// <summary>
        /// Needs Engine.Scene to be a Level, because the area comes from its session. Returns true
        /// only the first time a given ID is recorded for the current area and mode, and false on
        /// every repeat.
        /// </summary>
        public bool RegisterIntroCar(ref EntityID triggerID)
        {
            Level level = Engine.Scene as Level;
            AreaKey area = level.Session.Area;
            string levelName = Util.GetAlvetecLevelName(area.SID);
            AlvetecAreaStats stats = GetStats(levelName, area.Mode);
            if(stats == null)
            {
                stats = new AlvetecAreaStats(levelName, area.Mode);
                AreaStats.Add(stats);
            }
            if(stats.IntroCars.Contains(triggerID))
            {
                return false;
            }
            else
            {
                stats.IntroCars.Add(triggerID);
                return true;
            }
        }
        /// <summary>
        /// Only ever sets the flag to true; nothing here clears it again.
        /// </summary>
        public void SetGoldenFullClear(Session session)
        {
            AreaKey area = session.Area;
            string levelName = Util.GetAlvetecLevelName(area.SID);
            AlvetecAreaStats stats = GetStats(levelName, area.Mode);
            if (stats == null)
            {
                stats = new AlvetecAreaStats(levelName, area.Mode);
                AreaStats.Add(stats);
            }
            stats.GoldenFullClear = true;
        }
        /// <summary>
        /// Takes a raw SID and runs it through the same name conversion the write paths use, so
        /// both sides agree on the key. An area with no entry counts as not cleared.
        /// </summary>
        public bool IsGoldenFullClear(string SID, AreaMode mode)
        {
            string levelName = Util.GetAlvetecLevelName(SID);
            AlvetecAreaStats stats = GetStats(levelName, mode);
            if (stats == null)
                return false;
            return stats.GoldenFullClear;
        }

    }
    public class AlvetecAreaStats
    {
        public string levelName;
        public AreaMode mode;
        /// <summary>
        /// A HashSet, so a car ID is stored at most once per area.
        /// </summary>
        public HashSet<EntityID> IntroCars;
        public bool GoldenFullClear;

        /// <summary>
        /// The parameterless form leaves levelName null and mode at its default value, for the YAML
        /// deserializer to fill in. It still creates an empty set.
        /// </summary>
        public AlvetecAreaStats()
        {
            IntroCars = new HashSet<EntityID>();
            GoldenFullClear = false;
        }
        public AlvetecAreaStats(string levelName, AreaMode mode)
        {
            this.levelName = levelName;
            this.mode = mode;
            IntroCars = new HashSet<EntityID>();
            GoldenFullClear = false;
        }
    }
}
