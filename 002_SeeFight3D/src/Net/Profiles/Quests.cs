using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeeFight3D.Net.Profiles
{
    /// <summary>
    /// Quest data as read from Resources/Data/quests.json: the givers, the
    /// quests and their objectives, and a player's quest state.
    /// </summary>
    [Serializable]
    public sealed class QuestObjective
    {
        public string kind;            // sink, board, loot, glitter, reach, damage, equip
        public string target;          // NPC type, "any" = any
        public string map;             // world code
        public string item;
        public string label;           // reach
        public int count;
        public float x, z, r;          // reach point, radius
    }
    [Serializable]
    public sealed class QuestDef
    {
        public string id;
        public string title;
        public string giver;
        public string brief;
        public string done;
        public int level;
        public bool test;
        public long xp;
        public long gold;
        public long pearls;
        public QuestObjective[] objectives = Array.Empty<QuestObjective>();
    }
    [Serializable]
    public sealed class QuestGiver
    {
        public int level;
        public string name;
        public string map;
        public string where;
        public float x, z;
    }
    [Serializable]
    internal sealed class QuestFile
    {
        public QuestGiver[] givers;
        public QuestDef[] quests;
    }
    [Serializable]
    public sealed class QuestActive
    {
        public string id;
        public long accepted;
        public int[] progress = Array.Empty<int>();
    }
    [Serializable]
    public sealed class QuestState
    {
        public int level;
        public bool jrOn;
        public QuestActive[] active = Array.Empty<QuestActive>();
        public string[] done = Array.Empty<string>();
        public int[] jrProgress = Array.Empty<int>();
        public long[] jrOpenAt = Array.Empty<long>();
    }

    /// <summary>
    /// The quest catalog, loaded from Resources/Data/quests.json. Ten quests
    /// per level, plus a test that opens once all ten are done.
    /// </summary>
    public static class QuestCatalog
    {
        public const int MaxActive = 3;
        public const int MaxLevel = 6;
        /// <summary>
        /// The test is the level's eleventh quest and is not counted in PerLevel.
        /// </summary>
        public const int PerLevel = 10;     // the eleventh is the test

        static QuestFile _file;
        static Dictionary<string, QuestDef> _byId;

        static QuestFile File
        {
            get
            {
                if (_file != null) return _file;
                var ta = Resources.Load<TextAsset>("Data/quests");
                // A missing asset gives an empty catalogue, not an error.
                _file = ta != null ? JsonUtility.FromJson<QuestFile>(ta.text) : new QuestFile();
                _file.quests ??= Array.Empty<QuestDef>();
                _file.givers ??= Array.Empty<QuestGiver>();
                _byId = new Dictionary<string, QuestDef>();
                foreach (var q in _file.quests)
                {
                    q.objectives ??= Array.Empty<QuestObjective>();
                    // A duplicate id keeps the later quest in the lookup, while All still lists
                    // both.
                    _byId[q.id] = q;
                }
                return _file;
            }
        }

        public static QuestDef[] All => File.quests;
        public static QuestGiver[] Givers => File.givers;

        public static QuestDef Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Touching File loads the catalogue and fills _byId before it is read.
            _ = File;
            return _byId.TryGetValue(id, out var q) ? q : null;
        }

        /// The quest giver of a level.
        public static QuestGiver GiverFor(int level)
        {
            foreach (var g in Givers) if (g.level == level) return g;
            return null;
        }

        /// A level's quests, in catalogue order, the test included.
        public static IEnumerable<QuestDef> ForLevel(int level)
        {
            foreach (var q in All) if (q.level == level) yield return q;
        }
        public static QuestDef TestFor(int level)
        {
            foreach (var q in All) if (q.level == level && q.test) return q;
            return null;
        }

        static bool InList(string csv, string id)
            => !string.IsNullOrEmpty(csv) && ("," + csv + ",").Contains("," + id + ",");

        public static bool IsDone(ProfileData p, string id) => InList(p?.questsDone, id);

        public static int DoneAtLevel(ProfileData p, int level)
        {
            var n = 0;
            foreach (var q in ForLevel(level)) if (!q.test && IsDone(p, q.id)) n++;
            return n;
        }

        public static QuestActive Active(ProfileData p, string id)
        {
            if (p?.quests == null) return null;
            foreach (var a in p.quests) if (a.id == id) return a;
            return null;
        }

        /// What refuses taking one; null if it may be taken.
        public static string CannotTake(ProfileData p, QuestDef q)
        {
            if (q == null) return "No such quest.";
            if (IsDone(p, q.id)) return "Already done.";
            if (Active(p, q.id) != null) return "Already on your list.";
            // Quests can only be taken at the player's current level, never from an earlier or a
            // later one.
            if (q.level != p.level)
                return q.level < p.level
                    ? "A quest of an earlier level."
                    : $"Reach level {q.level} first.";
            // The test opens only once all ten ordinary quests of that level are done.
            if (q.test && DoneAtLevel(p, q.level) < PerLevel)
                return $"Finish all {PerLevel} quests of level {q.level} first.";
            if ((p.quests?.Count ?? 0) >= MaxActive)
                return $"You already have {MaxActive} quests: finish or abandon one.";
            return null;
        }

        /// <summary>
        /// The level a world map belongs to, from its "N-x" code; 1 when the
        /// code does not name one.
        /// </summary>
        public static int MapLevel(string code)
        {
            if (string.IsNullOrEmpty(code)) return 1;
            var dash = code.IndexOf('-');
            // "3-2" gives 3; "0-1", "-2" or "abc" give 1.
            return int.TryParse(dash > 0 ? code.Substring(0, dash) : code, out var n)
                ? Mathf.Max(1, n) : 1;
        }

        /// <summary>
        /// A map-local position in world space. Without an active sea world the
        /// position is taken as it is; false if the map is not one of its regions.
        /// </summary>
        public static bool WorldPos(string mapCode, float x, float z, out Vector3 pos)
        {
            pos = new Vector3(x, 0f, z);
            if (!World.Maps.SeaWorld.Active) return true;
            foreach (var r in World.Maps.SeaWorld.Regions)
            {
                if (r.code != mapCode) continue;
                pos = r.offset + new Vector3(x, 0f, z);
                return true;
            }
            // With a sea world running, a map that is not one of its regions has no position.
            return false;
        }

        /// <summary>
        /// The grid cell a map point sits in, such as "12 D".
        /// </summary>
        public static string Cell(float x, float z)
        {
            const float half = 600f;
            const int cells = 30;
            // The map is 1200 units across in 30 cells, 40 units each: x -600 is column 00, x 599
            // is column 29.
            var size = 2f * half / cells;
            var c = Mathf.Clamp(Mathf.FloorToInt((x + half) / size), 0, cells - 1);
            // Rows count down from the north edge, so z 600 is row 0.
            var r = Mathf.Clamp(Mathf.FloorToInt((half - z) / size), 0, cells - 1);
            return $"{c:00} {UI.MapRulers.RowName(r)}";
        }

        /// <summary>
        /// Where an objective is told: reach points by coordinates, the rest
        /// by the cells the NPC type spawns in, so the quest line sends you there.
        /// </summary>
        public static string Where(QuestObjective o)
        {
            if (o.kind == "reach") return $"{o.map} · {Cell(o.x, o.z)}";
            if ((o.kind == "sink" || o.kind == "board" || o.kind == "damage" || o.kind == "loot")
                && !string.IsNullOrEmpty(o.target) && o.target != "any")
            {
                foreach (var kv in SeeFight3D.Npc.NpcCatalog.Sea1)
                {
                    // A map-less objective searches every map and reports the first map where the
                    // type spawns.
                    if (!string.IsNullOrEmpty(o.map) && kv.Key != o.map) continue;
                    var cells = new List<string>();
                    foreach (var s in kv.Value)
                    {
                        if (s.type != o.target) continue;
                        var c = Cell(s.center.x, s.center.z);
                        if (!cells.Contains(c)) cells.Add(c);
                    }
                    if (cells.Count > 0)
                        return kv.Key + " · " + string.Join(", ",
                            cells.GetRange(0, Mathf.Min(3, cells.Count)));
                }
            }
            return o.map ?? "";
        }

        public static string Describe(QuestObjective o, int progress)
        {
            var loc = Where(o);
            var tail = string.IsNullOrEmpty(loc) ? "" : " (" + loc + ")";
            // Progress shown is capped at the target, so "25/20" never appears.
            var count = $"{Mathf.Min(progress, o.count):N0}/{o.count:N0}";
            var who = Npc(o.target);
            switch (o.kind)
            {
                case "sink":    return $"Sink {who} {count}{tail}";
                case "board":   return $"Board {who} {count}{tail}";
                case "loot":    return $"Recover {o.item} from {who} {count}{tail}";
                case "glitter": return $"Collect sea glitter {count}{tail}";
                // A reach objective counts as met on progress of one or more; its count is not
                // shown.
                case "reach":   return (progress >= 1 ? "✓ " : "") + o.label + tail;
                case "damage":  return $"Deal damage to {who} {count}{tail}";
                case "equip":   return $"Mount {o.count} cannons ({Mathf.Min(progress, o.count)}/{o.count})";
            }
            return o.kind;
        }

        /// An NPC type in the plural: "Pirate barque" → "Pirate barques", so a
        /// task reads "Sink Pirate barques 12/20".
        public static string Npc(string target)
        {
            if (string.IsNullOrEmpty(target) || target == "any") return "any ship";
            var type = SeeFight3D.Npc.NpcCatalog.Get(target);
            return type != null ? Plural(type.name) : target;
        }

        static string Plural(string n)
        {
            if (n.EndsWith("s")) return n;
            // "Sloop" → "Sloops", "Galley" → "Galleys", "Ferry" → "Ferries"; names ending in "s"
            // stay as they are.
            if (n.EndsWith("y") && !n.EndsWith("ey")) return n.Substring(0, n.Length - 1) + "ies";
            return n + "s";
        }

        public static bool Complete(QuestDef q, QuestActive a)
        {
            if (q == null || a == null) return false;
            for (int i = 0; i < q.objectives.Length; i++)
                if (i >= a.progress.Length || a.progress[i] < q.objectives[i].count) return false;
            return true;
        }
    }
}
