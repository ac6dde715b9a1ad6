namespace SeeFight3D.Combat
{
    using System.IO;
    using System;
    using UnityEngine;
    using SeeFight3D.Npc;
    using SeeFight3D.Net.Profiles;

    /// <summary>Pirate ranks 1..30 (Deckhand … Lord of the Seven Seas)
    /// with their renown thresholds and the prize shares.</summary>
    public static class RankCatalog
    {
        private static RankRules _rules;

        public static readonly string[] Names =
        {
            "Deckhand", "Landsman", "Ordinary Seaman", "Able Seaman", "Topman", "Gunner's Mate", "Gunner", "Quartermaster's Mate", "Quartermaster", "Boatswain", "Master's Mate", "Sailing Master", "Midshipman", "Ensign", "Lieutenant", "First Lieutenant", "Lieutenant Commander", "Commander", "Post Captain", "Captain", "Senior Captain", "Commodore", "Flag Captain", "Rear Admiral", "Vice Admiral", "Admiral", "Fleet Admiral", "Grand Admiral", "Sea Lord", "Lord of the Seven Seas"
        };

        /// Prize share per rank, in percent.
        public static readonly float[] SharePct =
        {
            0f, 0f, 7.5f, 7f, 7f, 6.5f, 6f, 5.5f, 5f, 4.5f, 4.1f, 3.7f, 3.3f, 2.9f, 2.5f, 2.1f, 1.8f, 1.5f, 1.25f, 1f, 0.8f, 0.6f, 0.45f, 0.3f, 0.2f, 0.12f, 0.07f, 0.04f, 0.02f, 0.02f, 0f
        };

        /// <summary>Cumulative renown: 25·(r−1)^2.2 rounded; rank 1 starts at 0.</summary>
        public static long Threshold(int r)
        {
            // E.g. rank 2 needs 25, rank 3 needs round(25·2^2.2) = 115; the thresholds rise
            // strictly, which RankOf relies on.
            return r <= 1 ? 0L : (long)Mathf.Round(25f * Mathf.Pow(r - 1, 2.2f));
        }

        public static long SinkRenown(string npcName)
        {
            NpcType type = NpcCatalog.FromName(npcName);
            if (type != null) return type.renown;
            // A name the NPC catalog does not know is worth 3 renown if it contains "Heavy",
            // otherwise 1; npcName must be non-null.
            return npcName.Contains("Heavy") ? 3L : 1L;
        }

        public static int RankOf(long renown)
        {
            int rank = 1;
            while (rank < MaxRank && renown >= Threshold(rank + 1)) rank++;
            return rank;
        }
        /// <summary>Medal row of the rank (0-based, five ranks per row) and the
        /// rank's place within that row (1..5).</summary>
        public static (int medal, int stageCount) Medal(int rank)
        {
            int i = Mathf.Clamp(rank, 1, MaxRank) - 1;
            // E.g. rank 7 gives medal row 1, stage 2; ranks outside 1..MaxRank clamp first.
            return (i / 5, i % 5 + 1);
        }

        public static string Name(int rank) { return Names[Mathf.Clamp(rank, 1, MaxRank) - 1]; }
        public static int MaxRank { get { return Names.Length; } }
        public static int RankOf(ProfileData p) { return p != null ? Mathf.Clamp(p.pirateRank, 1, MaxRank) : 1; }
        public static int RenownGrade(long renown) { return RankOf(renown); }
        /// <summary>The pirate formula for a profile: i = (xp/1000 + renown/10)/2,
        /// level term = level + elite level + this week's events + renown grade/5,
        /// boosters = 3, bad-karma = max(0, 1 − 0.05·scars),
        /// sailorhood = login streak/10 (streak capped at 30) (computed for display).</summary>
        public static (float a, float b, float c, float d, float e,
            long p) PirateFormula(ProfileData p, string weekKey)
        {
            if (p == null) return (0, 0, 0, 0, 0, 0);
            float i = ((p.xp + p.elitePoints) / 1000f + p.renown / 10f) / 2f;
            // Weekly events count only when stored for the given week key, capped at 30.
            int events = p.eventsWeekKey == weekKey ? Mathf.Clamp(p.eventsWeek, 0, 30) : 0;
            float level = p.level + p.eliteLevel + events + RenownGrade(p.renown) / 5f;
            float boosters = 3f; // seed default
            float badKarma = Mathf.Max(0f, 1f - 0.05f * Mathf.Max(0, p.scars));
            int streak = p.loginStreak;
            // No recorded streak: a login within the last two days counts as 1.
            if (streak <= 0 && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - p.lastLoginUnix < 172800L)
                streak = 1;
            // Streak is capped at 30, so sailorhood is at most 3.0; a zero streak zeroes the whole
            // estimate.
            float sailorhood = Mathf.Clamp(streak, 0, 30) / 10f;
            double raw = (double)i * level * boosters * badKarma * sailorhood;
            // Every factor multiplies, so any zero (no xp and renown, 20 or more scars, no streak)
            // makes the estimate 0.
            return (i, level, boosters, badKarma, sailorhood, (long)Math.Round(raw));
        }
        /// <summary>Rank-up gift: ×5 ranks pay gold and gems.</summary>
        public static (long gold, long gems) RankReward(int rank)
        {
            // Only ranks 5, 10, …, 30 pay; e.g. rank 10 gives 40000 gold and 1200 gems.
            return rank % 5 == 0 ? (rank * 4000L, rank * 120L) : (0L, 0L);
        }
        // ---------- ranking.json ----------
        public static RankRules Rules
        {
            // Loaded once from ranking.json (batch mode only); missing path or
            // broken file = defaults.
            get
            {
                // Cached after the first access; later edits to ranking.json are not seen until
                // restart, and outside batch mode the defaults always apply.
                if (_rules != null) return _rules;
                _rules = new RankRules();
                try
                {
                    string path = RulesPath;
                    if (Application.isBatchMode && File.Exists(path))
                        JsonUtility.FromJsonOverwrite(File.ReadAllText(path), _rules);
                }
                catch (Exception e) { Debug.LogWarning($"[SeeFight3D] ranking.json unreadable: {e.Message}"); }
                return _rules;
            }
        }
        public static string RulesPath
        {
            get
            {
                string fromProject = Path.Combine(Application.dataPath, "..", "Server", "config", "ranking.json");
                string repoRoot = Path.Combine(Application.dataPath, "..", "..", "..", "config", "ranking.json");
                // The in-project Server/config path wins when the file exists, or when neither
                // file exists but its folder does; otherwise the path three levels up is used.
                return !File.Exists(fromProject)
                    && (File.Exists(repoRoot) || !Directory.Exists(Path.GetDirectoryName(fromProject)))
                    ? repoRoot
                    : fromProject;
            }
        }
        /// <summary>Persist the tunables so a server restart keeps them.</summary>
        public static void SaveRules()
        {
            // Writes to RulesPath even outside batch mode, where the file would never be read back
            // in.
            try { File.WriteAllText(RulesPath, JsonUtility.ToJson(Rules, true)); }
            catch (Exception e) { Debug.LogWarning($"[SeeFight3D] ranking.json not written: {e.Message}"); }
        }
        /// <summary>Renown-hall categories with their available flag.</summary>
        public static readonly (string id, string name, bool available)[] HallCategories =
        {
            ("xp", "User experience", true), ("npc_sinks", "NPC kills", true),
            ("player_sinks", "Player kills", true), ("monster_sinks", "Monster kills", true),
            ("boardings", "Boarding", true), ("battle_points", "Battle points", false),
            ("treasures", "Treasure chests", true), ("sinkings", "Sinkings", true),
            ("fleets", "Fleets", false), ("espionage", "Espionage", false),
            ("renown", "Renown", true), ("boss_sinks", "Bosses & admirals", true),
            ("damage", "Damage dealt", true), ("quests", "Quests", true), ("events", "Events", true)
        };
        public static readonly string[] GuildCategories =
        {
            "Guild experience", "Guild tower damage", "Guild player kills",
            "Guild NPC kills", "Guild battle points", "Guild activity"
        };
        [Serializable] public sealed class RankRules
        {
            /// <summary>
            /// These field names are the JSON keys; renaming one silently drops its value from
            /// existing files.
            /// </summary>
            public long pvp = 10, quest = 5, treasure = 1, eventReward = 5, boss = 15;
            public float pvpRepeatWindowMinutes = 30f;
            public float pvpRepeatFactor = 0.5f;
            public int pvpRepeatMax = 4;
        }
    }
}
