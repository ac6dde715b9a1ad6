/*
 * Holds the Cauldron's reward table and turns a number of thrown flasks into a merged list of
 * grants. Each flask draws one reward by weight in Pick, rolls an amount within that reward's
 * inclusive min..max range and, for map pieces and crew, a specific target; Roll then folds flasks
 * with the same reward and target into one Line. InHaven decides where the Cauldron can be used
 * from the map code and the ship's horizontal distance to the pier position that TavernCatalog
 * supplies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SeeFight3D.Net.Profiles;

namespace SeeFight3D.Combat
{
    /// <summary>
    /// The Cauldron of Aruba: flasks of Mojo are thrown in, and each flask rolls one
    /// weighted reward: ammunition, upgrade reagents, more Mojo, bonus map pieces,
    /// crew members or Voodoo Decks (Hexwrights).
    /// </summary>
    public static class CauldronCatalog
    {
        public enum Kind : byte { Item, Crew, Mojo, BonusMap }

        /// <summary>
        /// A table entry; weight is relative to the sum of all weights, and min and max bound the
        /// amount rolled per flask, both inclusive.
        /// </summary>
        public sealed class Reward
        {
            public string id;
            public string label;
            public Kind kind;
            public int item = -1; // item id when kind == Item
            public string[] crew; // CrewCatalog ids when kind == Crew
            public int min, max;
            public float weight;
        }

        /// <summary>
        /// One grant on the result list; amount sums the rolled amounts of every flask merged into
        /// it and count says how many flasks fed it.
        /// </summary>
        [Serializable]
        public sealed class Line
        {
            public string id;
            public string label;
            public string target; // what to grant: item id, crew id, or "mojo"
            public int amount;
            public int count; // flasks rolled for this line (merged per reward and target)
        }

        public const string Name = "Cauldron of Aruba";
        public const string Keeper = "Nadira Boro";

        /// <summary>Throw amounts offered.</summary>
        public static readonly int[] Amounts = { 1, 10, 50, 100, MaxThrow };
        /// <summary>
        /// Upper bound on a single throw, also the last entry in Amounts.
        /// </summary>
        public const int MaxThrow = 500;

        /// <summary>The Cauldron can only be used within this radius of Haven's pier.</summary>
        public const float HavenRadius = 260f;
        public static Vector3 HavenCentre => TavernCatalog.PierPos;

        public const float GlitterFlaskChance = 0.35f;
        public const float GlitterHandfulChance = 0.04f;
        public const int GlitterHandfulMin = 3, GlitterHandfulMax = 5;

        /// <summary>
        /// Only map "1-1" qualifies, and a null map code is let through; height is ignored and the
        /// squared distance is compared with 260² = 67600, so a ship 200 east and 170 north of the
        /// pier (40000 + 28900 = 68900) is outside.
        /// </summary>
        public static bool InHaven(Vector3 shipPos, string mapCode)
        {
            if (mapCode != null && mapCode != "1-1") return false;
            Vector3 d = shipPos - HavenCentre; d.y = 0f;
            return d.sqrMagnitude <= HavenRadius * HavenRadius;
        }

        /// <summary>
        /// Weights add up to 106.8, so explosive ammunition comes up about 13% of the time and the
        /// Voodoo Deck about 0.75%. Order matters only for Pick's walk and its fallback to the
        /// first entry.
        /// </summary>
        public static readonly Reward[] Rewards =
        {
            new Reward { id = "explosive", label = "Explosive Ammunition", kind = Kind.Item, item = 26, min = 40, max = 120, weight = 14f },
            new Reward { id = "flare", label = "Flare Ammunition", kind = Kind.Item, item = 27, min = 40, max = 120, weight = 14f },
            new Reward { id = "repair", label = "Repair Ammunition", kind = Kind.Item, item = LoadoutCatalog.RepairAmmo1, min = 40, max = 120, weight = 10f },
            new Reward { id = "black_gunpowder", label = "Black Gunpowder", kind = Kind.Item, item = 30, min = 10, max = 30, weight = 8f },
            new Reward { id = "armor_plates", label = "Agwe's Armor Plates", kind = Kind.Item, item = 32, min = 10, max = 30, weight = 8f },
            new Reward { id = "hailstorm", label = "Hailstorm", kind = Kind.Item, item = 31, min = 10, max = 30, weight = 7f },
            // Upgrade-reagent restocks.
            new Reward { id = "tempest_torpedo", label = "Homing Mine (for Tempest I Torpedo)", kind = Kind.Item, item = 48, min = 1, max = 2, weight = 6f },
            new Reward { id = "lions_bulwark", label = "Coated Armor Plates (for Lion's Bulwark)", kind = Kind.Item, item = 90, min = 10, max = 30, weight = 6f },
            new Reward { id = "blacks_fire", label = "Bloodlust (for Black's Fire)", kind = Kind.Item, item = 34, min = 1, max = 1, weight = 6f },
            new Reward { id = "emergency_repairs", label = "Behemoth Repair Staff (for Emergency Repairs)", kind = Kind.Item, item = 44, min = 1, max = 1, weight = 5f },
            new Reward { id = "damask_harpoons", label = "Dragon Powder (until harpoons exist)", kind = Kind.Item, item = 88, min = 10, max = 30, weight = 5f },
            new Reward { id = "ammo_mix", label = "Gold Ammunition", kind = Kind.Item, item = 3, min = 100, max = 300, weight = 5f },
            new Reward { id = "teleport", label = "Teleport Compass", kind = Kind.Item, item = 54, min = 1, max = 1, weight = 2f },
            new Reward { id = "mojo", label = "Additional Flasks of Mojo", kind = Kind.Mojo, min = 1, max = 3, weight = 5f },
            new Reward { id = "bonus_map", label = "Bonus Map Piece", kind = Kind.BonusMap, min = 1, max = 1, weight = 3.5f },
            new Reward { id = "crew", label = "Crew Member", kind = Kind.Crew, min = 3, max = 7, weight = 1.5f,
                crew = new[] { "deck_hands_1", "powder_boys_1", "lookout_1", "sailmaker_1", "helmsman_1", "carpenter_1", "bosun_1", "rocketeer_1" } },
            new Reward { id = "voodoo_deck", label = "Voodoo Deck (Hexwright)", kind = Kind.Crew, min = 3, max = 7, weight = 0.8f,
                crew = new[] { "hexwright_1" } },
        };

        /// <summary>
        /// Item ids a bonus map piece can grant, each picked with equal chance.
        /// </summary>
        private static readonly int[] BonusMaps = { 11, 12, 13 };

        /// <summary>
        /// Sum of all weights, computed on the first Pick; -1 means not yet computed. Weight
        /// changes made after that are not reflected.
        /// </summary>
        private static float _total = -1f;

        /// <summary>
        /// Draws x in [0, total) and subtracts weights in table order until x reaches zero: with x
        /// 30, explosive leaves 16, flare leaves 2 and repair takes it to -8, so repair is chosen.
        /// </summary>
        private static Reward Pick(System.Random rng)
        {
            if (_total < 0f) { _total = 0f; foreach (var r in Rewards) _total += r.weight; }
            double x = rng.NextDouble() * _total;
            foreach (var r in Rewards) { x -= r.weight; if (x <= 0) return r; }
            // Reached only if rounding leaves x just above zero after the last weight; the first
            // entry is returned then.
            return Rewards[0];
        }

        /// <summary>Roll a shopping list of `flasks` flasks, merged by reward and target.</summary>
        public static List<Line> Roll(int flasks, System.Random rng)
        {
            // Lines keep the order in which each reward/target pair first appeared, and index
            // finds an existing line by key. A flask count of zero or less returns an empty list.
            var lines = new List<Line>();
            var index = new Dictionary<string, Line>();
            for (int i = 0; i < flasks; i++)
            {
                // Each flask draws its random numbers in a fixed order (pick, amount, then
                // target), so the same seed and flask count give the same list.
                Reward r = Pick(rng);
                // Next excludes its upper bound, hence the + 1: explosive rolls 40 to 120.
                int amt = rng.Next(r.min, r.max + 1);
                string target;
                string label = r.label;
                switch (r.kind)
                {
                    case Kind.Item: target = r.item.ToString(); break;
                    case Kind.BonusMap:
                        int mapItem = BonusMaps[rng.Next(BonusMaps.Length)];
                        target = mapItem.ToString();
                        label = "Bonus Map Piece: " + LoadoutCatalog.All[mapItem].Name;
                        break;
                    case Kind.Crew:
                        string cid = r.crew[rng.Next(r.crew.Length)];
                        target = cid;
                        CrewDef def = CrewCatalog.Get(cid);
                        // The label falls back to the raw crew id when CrewCatalog has no entry
                        // for it.
                        label = (r.id == "voodoo_deck" ? "Voodoo Deck: " : "Crew Member: ") + (def != null ? def.name : cid) + " (days)";
                        break;
                    default: target = "mojo"; break;
                }
                // Merging key: two explosive flasks rolling 50 and 80 become one line with amount
                // 130 and count 2, while two different crew ids stay on separate lines.
                string key = r.id + "|" + target;
                if (!index.TryGetValue(key, out Line line))
                {
                    line = new Line { id = r.id, label = label, target = target };
                    index[key] = line;
                    lines.Add(line);
                }
                line.amount += amt;
                line.count++;
            }
            return lines;
        }

        /// <summary>
        /// Linear lookup of a reward's kind; an unknown id is reported as Item.
        /// </summary>
        public static Kind KindOf(string rewardId)
        {
            foreach (var r in Rewards) if (r.id == rewardId) return r.kind;
            return Kind.Item;
        }
    }
}
