/*
 * Defines the serializable records that make up a player profile and the request and response
 * messages that carry profiles, ledgers, server lists, rank data and command results. ProfileData
 * holds the whole saved state as plain fields with defaults, plus helpers that read and write item
 * counts in its hold and storage lists by linear search on id. A newly built ProfileData starts at
 * version 1, so ProfileMigrations.Apply runs every upgrade step on it. LogbookCatalog pairs the
 * logbook category keys with display labels and fixes the retention and paging limits.
 */
using System;
using System.Collections.Generic;
using SeeFight3D.Combat;

namespace SeeFight3D.Net.Profiles
{
    [Serializable]
    public sealed class ProfileData
    {
        /// <summary>
        /// Starts at 1 so that a fresh profile is below every migration threshold; Apply raises it
        /// as each step completes.
        /// </summary>
        public int version = 1;
        public string uid;
        public string name;
        public long createdUnix;
        public long lastLoginUnix;
        /// <summary>
        /// The version-10 migration clamps this to the range 1..6.
        /// </summary>
        public int level = 1;
        public long xp;
        public long elitePoints;
        public int eliteLevel;
        public long gold;
        public long pearls;
        public long crystals;
        public string lionKeysDay = "";
        public int lionKeysBought;
        public long mojoFlasks;
        public long cauldronFlasks;
        /// <summary>
        /// After the version-5 migration the elite and gold deck counts together stay at 8 or less.
        /// </summary>
        public int goldDecks;
        public int eliteDecks;
        public bool isAdmin;
        public long renown;
        public int highestRank;
        public long highestRankUnix;
        public long monsterSinks;
        public long bossSinks;
        public long boardings;
        public long treasures;
        public long eventsWon;
        public long questsCompleted;
        public int[] jrProgress = new int[2];
        public long[] jrDoneAt = new long[2];
        /// <summary>
        /// Matches the fallback the migrations use when no owned design is active.
        /// </summary>
        public string activeDesign = "elite_1";
        /// <summary>
        /// After the version-3 migration this holds only catalog designs of Event kind, each once.
        /// </summary>
        public List<string> designs = new List<string>();
        public List<CannonStack> cannons = new List<CannonStack>();
        public List<EquipPreset> presets = new List<EquipPreset>();
        /// <summary>
        /// Sails reuse the cannon stack shape, with type, level, owned and equipped counts.
        /// </summary>
        public List<CannonStack> sails = new List<CannonStack>();
        public List<BonusProgress> bonusPieces = new List<BonusProgress>();
        public List<BonusProgress> bonus = new List<BonusProgress>();
        /// <summary>
        /// Hold and storage are expected to hold one stack per id; the helpers below read and
        /// change only the first match.
        /// </summary>
        public List<ItemStack> hold = new List<ItemStack>();
        public List<ItemStack> storage = new List<ItemStack>();
        public string loadedAmmo = "";
        public string loadedRepairAmmo = "";
        public string loadedHarpoon = "";
        public List<string> switchedOn = new List<string>();
        public List<BuffTimer> buffs = new List<BuffTimer>();
        public List<CrewOwned> crew = new List<CrewOwned>();
        public int pirateRank;
        public long rankPoints;
        public List<RankStep> rankHistory = new List<RankStep>();
        public int loginStreak;
        public long lastLoginDay;
        public int scars;
        public int eventsWeek;
        public string eventsWeekKey = "";
        public long sinksNpc;
        public long sinksPvp;
        public long damageDealt;
        public long bestHit;
        public long playSeconds;
        public string arrivalMap;
        public string arrivalGate;
        public float arrivalX;
        public float arrivalZ;
        public float arrivalYaw;
        public string lastMap = "emerald";
        /// <summary>
        /// The version-10 migration moves this quest and its progress into quests and then clears
        /// both fields.
        /// </summary>
        public string questId = "";
        public int questProgress;
        public string questsDone = "";
        public List<QuestActive> quests = new List<QuestActive>();
        public List<LogbookEntry> logbook = new List<LogbookEntry>();
        public string seaAt;
        public float seaX;
        public float seaZ;
        public float seaYaw;

        /// <summary>
        /// Searches only the hold, not storage, and returns 0 when no stack has the id.
        /// </summary>
        public long Count(string id)
        {
            foreach (ItemStack s in hold)
                if (s.id == id) return s.count;
            return 0;
        }

        /// <summary>
        /// A negative value is stored as 0 on an existing stack, which stays in the list with count
        /// 0; a new stack is added only for a positive value, so SetCount("x", 0) on a missing id
        /// adds nothing.
        /// </summary>
        public void SetCount(string id, long n)
        {
            foreach (ItemStack s in hold)
                if (s.id == id) { s.count = Math.Max(0, n); return; }
            if (n > 0) hold.Add(new ItemStack { id = id, count = n });
        }

        public long StorageCount(string id)
        {
            foreach (ItemStack s in storage)
                if (s.id == id) return s.count;
            return 0;
        }

        /// <summary>
        /// Unlike SetCount, a value of 0 or below removes the storage stack entirely, and the loop
        /// returns right after the first match so the index shift from RemoveAt never matters.
        /// </summary>
        public void SetStorage(string id, long n)
        {
            for (int i = 0; i < storage.Count; i++)
                if (storage[i].id == id)
                {
                    if (n <= 0) storage.RemoveAt(i);
                    else storage[i].count = n;
                    return;
                }
            if (n > 0) storage.Add(new ItemStack { id = id, count = n });
        }

        /// <summary>
        /// A stack is identified by type and level together; null comes back when no stack matches
        /// both.
        /// </summary>
        public CannonStack Cannon(string type, int level)
        {
            foreach (CannonStack s in cannons)
                if (s.type == type && s.level == level) return s;
            return null;
        }
    }

    [Serializable]
    public sealed class ItemStack
    {
        public string id;
        public long count;
    }

    [Serializable]
    public sealed class LogbookEntry
    {
        public long t;
        public string c;
        public string text;
    }

    [Serializable]
    public sealed class LogbookPage
    {
        public string cat;
        public int page;
        public int pages;
        public int total;
        public LogbookEntry[] rows;
    }

    public static class LogbookCatalog
    {
        /// <summary>
        /// The thirteen category keys, each of which Label turns into its display text.
        /// </summary>
        public static readonly string[] Categories =
        {
            "paid", "received", "used",
            "boarding", "cauldron", "treasures",
            "battles", "npcs", "monsters",
            "guild", "quests", "events", "rank"
        };
        public const int KeepDays = 7;
        /// <summary>
        /// At 16 entries per page, a full log of 1500 entries would take 94 pages if the page count
        /// rounds up.
        /// </summary>
        public const int MaxEntries = 1500;
        public const int PerPage = 16;
        public static string Label(string c)
        {
            // Any key not in Categories, null included, falls through to "Select all".
            return c == "paid" ? "Paid" : c == "received" ? "Received"
                : c == "used" ? "Used" : c == "boarding" ? "Boarding"
                : c == "cauldron" ? "Cauldron of Aruba" : c == "treasures" ? "Treasures"
                : c == "battles" ? "Battles" : c == "npcs" ? "NPCs"
                : c == "monsters" ? "Monsters" : c == "guild" ? "Guild"
                : c == "quests" ? "Quests" : c == "events" ? "Events"
                : c == "rank" ? "Rank" : "Select all";
        }
    }

    [Serializable]
    public sealed class BuffTimer
    {
        public string id;
        public long endUnix;
    }

    [Serializable]
    public sealed class RankStep
    {
        public int rank;
        public long atUnix;
    }

    [Serializable]
    public sealed class RankInfo
    {
        public string day;
        public int captains;
        public int rank;
        public int position;
        public long points;
        public float a;
        public float b;
        public float c;
        public float d;
        public float e;
        public long xp;
        public long elp;
        public long renown;
        public int level;
        public int eliteLevel;
        public int eventsWeek;
        public int renownGrade;
        public int scars;
        public int streak;
        /// <summary>
        /// Starts as an empty array rather than null, so readers can take its Length without a null
        /// check.
        /// </summary>
        public long[] cutoffs = new long[0];
    }

    [Serializable]
    public sealed class HallRow
    {
        public int position;
        public string uid;
        public string name;
        public long score;
        public int rank;
    }

    [Serializable]
    public sealed class HallPage
    {
        public string category;
        public string period;
        public int page;
        public int pages;
        public int total;
        public HallRow me;
        /// <summary>
        /// Also starts as an empty array, while me may still be null.
        /// </summary>
        public HallRow[] rows = new HallRow[0];
    }

    [Serializable]
    public sealed class CrewOwned
    {
        public string id;
        public long expiresUnix;
        public bool equipped;
        public long acquiredUnix;
    }

    [Serializable]
    public sealed class CannonStack
    {
        public string type;
        public int level;
        /// <summary>
        /// The migrations seed a first stack with 20 owned and 20 equipped.
        /// </summary>
        public int owned;
        public int equipped;
    }

    [Serializable]
    public sealed class BonusProgress
    {
        public string id;
        public int wave;
    }

    [Serializable]
    public sealed class EquipPreset
    {
        public string name;
        /// <summary>
        /// A named preset keeps its own list of cannon stacks, apart from the profile's cannons.
        /// </summary>
        public List<CannonStack> stacks = new List<CannonStack>();
    }

    [Serializable]
    public sealed class LedgerEntry
    {
        /// <summary>
        /// Milliseconds since the epoch, unlike the other Unix fields, which the migrations fill in
        /// seconds.
        /// </summary>
        public long atUnixMs;
        public string uid;
        public string server;
        public string reason;
        public string key;
        /// <summary>
        /// The change is held as a string, not a number.
        /// </summary>
        public string delta;
    }

    /// <summary>
    /// One flat message shape holds the fields for every request kind, with op as a string selector
    /// and the remaining fields set as each operation needs.
    /// </summary>
    [Serializable]
    public sealed class ProfileRequest
    {
        public string op;
        public string user;
        public string pass;
        public string device;
        public string token;
        public bool remember;
        public string rememberToken;
        public string secret;
        public string server;
        public string uid;
        public bool release;
        public ProfileData profile;
        public LedgerEntry[] ledger;
        public int port;
        public int players;
        public int cap;
        public string snapshot;
        public OpsCommand[] results;
        public string instance;
        public string realm;
        public string eventId;
        public string state;
        public string line;
        public string hallCategory;
        public string hallPeriod;
        public int hallPage;
        public string by;
    }

    [Serializable]
    public sealed class OpsCommand
    {
        public int id;
        public int port;
        public string line;
        public string by;
        public string result;
        public string status;
        /// <summary>
        /// Both timestamps are plain strings, not Unix numbers.
        /// </summary>
        public string at;
        public string doneAt;
    }

    [Serializable]
    public sealed class LiveServer
    {
        public string map;
        public int port;
        public int players;
        public int cap;
        public float age;
    }

    /// <summary>
    /// ok reports success, error carries the failure text, and retry marks whether the request may
    /// be sent again.
    /// </summary>
    [Serializable]
    public sealed class ProfileResponse
    {
        public bool ok;
        public string error;
        public bool retry;
        public string token;
        public string rememberToken;
        public string uid;
        public string name;
        public ProfileData profile;
        public LiveServer[] servers;
        public OpsCommand[] commands;
        public string state;
        public int pollMs;
        public int pirateRank;
    }
}
