/*
 * Holds the fixed NPC data the game reads: the All table of NpcType records, Sea1 spawn groups
 * keyed by zone code, Admirals rules and per-zone base HP in MapHp. It also holds constants for
 * the raider commodore, boss, world beast and Clawmaw calls. Lookups go through Get, which builds
 * an id-keyed dictionary from All on its first call. FromName recovers a type from a network
 * object name of the form ObjectName builds. AdmiralFor and IsSpecial are small helpers over the
 * same data. Every table is a static field, so all callers share one instance of each.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeeFight3D.Npc
{
    /// <summary>Static NPC data: overworld types, per-zone spawns, drowned commodore boss.</summary>
    public static class NpcCatalog
    {
        /// <summary>
        /// Id of the ordinary raider. Its blurb and RaidersForCommodore tie its sinkings to the
        /// commodore.
        /// </summary>
        public const string RaiderId = "reef_raider";
        /// <summary>
        /// Id of the raider flagship, a Heavy type with hp 1900.
        /// </summary>
        public const string CommodoreId = "raider_commodore";
        /// <summary>
        /// The ten Reef Raider sinkings named in the reef_raider and raider_commodore blurbs.
        /// </summary>
        public const int RaidersForCommodore = 10;
        /// <summary>
        /// Boss id. Its entry has boss = true, which IsSpecial reports, and BossZones lists where
        /// it rises.
        /// </summary>
        public const string BossId = "drowned_commodore";
        /// <summary>
        /// 1800 s, the 30 minutes stated in the boss blurb.
        /// </summary>
        public const float BossInterval = 1800f;
        /// <summary>±20 percent base HP swing.</summary>
        public const float HpSpread = 0.2f;
        /// <summary>
        /// World beast id. Its entry is a one-off creature that does not set aggressive.
        /// </summary>
        public const string BeastId = "duskwing";
        /// <summary>
        /// 1200 s, the 20 minutes stated in the duskwing blurb.
        /// </summary>
        public const float BeastInterval = 1200f;
        /// <summary>Zone where the world beast surfaces.</summary>
        public const string BeastZone = "1-1";

        /// <summary>Admiral rule for an admiral type id, or null.</summary>
        public static AdmiralRule AdmiralFor(string admiralId)
        {
            // Linear scan that returns the first rule whose admiral field matches. Admirals holds
            // a single rule, so only "admiral_lucia" yields a result, and a null or unknown id
            // yields null.
            foreach (var a in Admirals) if (a.admiral == admiralId) return a;
            return null;
        }

        /// <summary>Bosses, one-offs, creatures and fixed-reward types.</summary>
        public static bool IsSpecial(NpcType t) =>
            t != null && (t.boss || t.oneOff || t.creature || t.fixedReward);

        /// <summary>
        /// Crab boss id. By the ClawlingAt rule, three thresholds with ClawlingsPerCall = 2 mean
        /// six Clawlings over a full fight.
        /// </summary>
        public const string ClawmawId = "clawmaw";
        public const string ClawlingId = "clawling";
        public const int ClawlingsPerCall = 2;

        /// <summary>
        /// The NpcType table, in the order FromName searches it. Fields left out keep the NpcType
        /// defaults: damage 1, cruise 6, renown 1 and lootTier 1. Some entries carry ranges in
        /// hpMin/hpMax and damageMin/damageMax. For example, blackflame_corsair has hp 125000
        /// within 100000–150000. The jr_ event ships set only the ranges, leaving hp at 0 and
        /// damage at 1. Anchored structures use cruise 0.01. Raid fleet entries pay 0 gold and 0
        /// xp, leaving renown and loot tier as their reward.
        /// </summary>
        public static readonly NpcType[] All = new NpcType[]
        {
            new NpcType { id = "salt_trader", name = "Salt Trader", hull = NpcHull.Merchant, visual = "salt_trader", hp = 380, damage = 0.4f, cruise = 4.5f, gold = 1400, xp = 100, renown = 1, lootTier = 1, blurb = "Unarmed coastal trader; fights back weakly." },
            new NpcType { id = "barnacle_lugger", name = "Barnacle Lugger", hull = NpcHull.Light, visual = "barnacle_lugger", hp = 420, damage = 0.7f, cruise = 5.5f, gold = 2400, xp = 130, renown = 1, lootTier = 1, blurb = "Patched-up two-master; only fights when shot at." },
            new NpcType { id = "reef_raider", name = "Reef Raider", hull = NpcHull.Light, visual = "reef_raider", hp = 480, damage = 1.0f, aggressive = true, cruise = 6.5f, gold = 3000, xp = 160, pearls = 5, renown = 1, lootTier = 1, blurb = "Raider brigantine; ten sunk bring out their Commodore." },
            new NpcType { id = "raider_commodore", name = "Raider Commodore", hull = NpcHull.Heavy, visual = "raider_commodore", hp = 1900, damage = 2.0f, aggressive = true, cruise = 6.0f, gold = 30000, xp = 900, pearls = 40, renown = 5, lootTier = 3, blurb = "Raider flagship, appears after ten Reef Raiders are sunk." },
            new NpcType { id = "crimson_frigate", name = "Crimson Frigate", hull = NpcHull.Heavy, visual = "crimson_frigate", hp = 600, damage = 1.4f, aggressive = true, cruise = 6.0f, gold = 7500, xp = 320, renown = 2, lootTier = 2, blurb = "Red-sailed corsair frigate." },
            new NpcType { id = "wasp_fluyt", name = "Wasp Fluyt", hull = NpcHull.Light, visual = "wasp_fluyt", hp = 700, damage = 1.2f, aggressive = true, cruise = 7.0f, gold = 4500, xp = 220, renown = 2, lootTier = 2, blurb = "Fast armed cargo ship in yellow and black." },
            new NpcType { id = "wayward_brig", name = "Wayward Brig", hull = NpcHull.Light, visual = "wayward_brig", hp = 800, damage = 1.3f, aggressive = true, cruise = 6.5f, gold = 9000, xp = 340, pearls = 10, renown = 2, lootTier = 2, blurb = "Lost privateer; boarding pays pearls." },
            new NpcType { id = "saint_isadora", name = "Saint Isadora", hull = NpcHull.Heavy, visual = "saint_isadora", hp = 1000, damage = 1.8f, aggressive = true, cruise = 5.5f, gold = 16000, xp = 520, pearls = 10, renown = 3, lootTier = 3, blurb = "Rose-sailed galleon of a fallen order." },
            new NpcType { id = "iron_envoy", name = "Iron Envoy", hull = NpcHull.Heavy, visual = "iron_envoy", hp = 900, damage = 2.2f, aggressive = true, cruise = 5.0f, gold = 45000, xp = 1300, renown = 4, lootTier = 3, blurb = "Iron-banded tax galleon; the richest prize of the first sea." },
            new NpcType { id = "drowned_commodore", name = "The Drowned Commodore", hull = NpcHull.Heavy, visual = "drowned_commodore", hp = 30000, damage = 3.0f, aggressive = true, cruise = 5.0f, gold = 300000, xp = 25000, pearls = 2500, renown = 50, lootTier = 3, boss = true, blurb = "Ghost galleon that rises every 30 minutes in 1-1 or 2-1." },
            // Leashed encounter and sea creatures.
            new NpcType { id = "mist_wraith", name = "Mist Wraith", hull = NpcHull.Light, visual = "mist_wraith", hp = 520, damage = 0.8f, cruise = 4.5f, gold = 3500, xp = 180, pearls = 8, renown = 2, lootTier = 1, leashed = true, blurb = "Ghost sloop of the fog bank off the Emerald lane; only fights back." },
            new NpcType { id = "reefcoil", name = "Reefcoil Serpent", hull = NpcHull.Heavy, visual = "reefcoil", hp = 2600, damage = 2.0f, aggressive = true, cruise = 5.5f, gold = 20000, xp = 800, pearls = 30, renown = 4, lootTier = 3, creature = true, blurb = "Sea serpent of the reef channels; lunges at ships that come close." },
            new NpcType { id = "clawmaw", name = "Clawmaw", hull = NpcHull.Heavy, visual = "clawmaw", hp = 4200, damage = 2.4f, aggressive = true, cruise = 3.5f, gold = 35000, xp = 1200, pearls = 50, renown = 5, lootTier = 3, creature = true, blurb = "Crab colossus; calls Clawlings as its shell cracks." },
            new NpcType { id = "clawling", name = "Clawling", hull = NpcHull.Light, visual = "clawling", hp = 160, damage = 0.5f, aggressive = true, cruise = 6.0f, gold = 400, xp = 30, renown = 1, lootTier = 1, creature = true, oneOff = true, blurb = "Young crab called by a Clawmaw." },
            new NpcType { id = "duskwing", name = "Duskwing Ray", hull = NpcHull.Heavy, visual = "duskwing", hp = 2400, damage = 1.2f, cruise = 5.5f, gold = 25000, xp = 1000, pearls = 60, renown = 3, lootTier = 3, creature = true, oneOff = true, blurb = "Giant glowing ray that surfaces in 1-1 every 20 minutes; only fights back." },
            // Zone 5 ships.
            new NpcType { id = "rat_pack", name = "Rat Pack Raider", hull = NpcHull.Light, visual = "rat_pack", hp = 7000, damage = 2.6f, aggressive = true, cruise = 6.5f, gold = 60000, xp = 2000, blurb = "Ratty little raider with a big crew; runs in packs north of Emerald Reach." },
            new NpcType { id = "sinclaire_galley", name = "Sinclaire Galley", hull = NpcHull.Heavy, visual = "sinclaire_galley", hp = 7000, damage = 2.8f, aggressive = true, cruise = 5.5f, gold = 65000, xp = 2200, blurb = "Oared war galley of the Sinclaire men; slow to turn, hard to stop." },
            new NpcType { id = "amistador_elite", name = "Amistador Elite", hull = NpcHull.Heavy, visual = "amistador_elite", hp = 14000, damage = 3.2f, aggressive = true, cruise = 6.0f, gold = 120000, xp = 4000, blurb = "Black-and-gold elite of Los Amistadores; guards Stormcrest Waters." },
            new NpcType { id = "santa_lucia", name = "Santa Lucia", hull = NpcHull.Heavy, visual = "santa_lucia", hp = 14000, damage = 3.4f, aggressive = true, cruise = 5.5f, gold = 130000, xp = 4300, blurb = "Three-decked galleon flying the Santa Lucia colours." },
            new NpcType { id = "blackflame_corsair", name = "Blackflame Corsair", hull = NpcHull.Heavy, visual = "blackflame_corsair", hp = 125000, hpMin = 100000, hpMax = 150000, damageMin = 1000, damageMax = 1500, anchored = true, respawnSeconds = 300f, aggressive = true, cruise = 5.0f, gold = 0, xp = 2500, pearls = 2500, renown = 0, fixedReward = true, burningSails = true, blurb = "Black-sailed corsair whose sails never stop burning. Holds its ground and hits hard." },
            // Raid fleets (Kraken's Maw, Frozen Armada, Gilded Atoll).
            new NpcType { id = "maw_cutter", name = "Maw Cutter", hull = NpcHull.Light, visual = "maw_cutter", hp = 2000, damage = 1.2f, aggressive = true, cruise = 7.0f, gold = 0, xp = 0, renown = 1, lootTier = 1, oneOff = true, blurb = "Red-sailed cutter of Kraken's Maw." },
            new NpcType { id = "maw_reaver", name = "Maw Reaver", hull = NpcHull.Heavy, visual = "maw_reaver", hp = 2000, damage = 1.6f, aggressive = true, cruise = 6.0f, gold = 0, xp = 0, renown = 1, lootTier = 1, oneOff = true, blurb = "Crimson raid ship of Kraken's Maw." },
            new NpcType { id = "maw_leviathan", name = "The Maw Leviathan", hull = NpcHull.Heavy, visual = "maw_leviathan", hp = 2000, damage = 2.6f, aggressive = true, cruise = 5.0f, gold = 0, xp = 0, renown = 1, lootTier = 1, oneOff = true, blurb = "Flagship of Kraken's Maw; waits for the last wave." },
            new NpcType { id = "frost_sloop", name = "Frost Sloop", hull = NpcHull.Light, visual = "frost_sloop", hp = 2000, damage = 1.3f, aggressive = true, cruise = 7.0f, gold = 0, xp = 0, renown = 1, lootTier = 1, oneOff = true, blurb = "Grey-sailed sloop of the Frozen Armada." },
            new NpcType { id = "frost_frigate", name = "Frost Frigate", hull = NpcHull.Heavy, visual = "frost_frigate", hp = 2000, damage = 1.7f, aggressive = true, cruise = 6.0f, gold = 0, xp = 0, renown = 1, lootTier = 1, oneOff = true, blurb = "Blue-sailed frigate of the Frozen Armada." },
            new NpcType { id = "frost_warden", name = "Frost Warden", hull = NpcHull.Heavy, visual = "frost_warden", hp = 2000, damage = 2.0f, aggressive = true, cruise = 5.5f, gold = 0, xp = 0, renown = 1, lootTier = 1, oneOff = true, blurb = "Blue raid ship guarding the Frozen Armada." },
            new NpcType { id = "rimewing", name = "The Rimewing", hull = NpcHull.Heavy, visual = "rimewing", hp = 2000, damage = 2.8f, aggressive = true, cruise = 5.5f, gold = 0, xp = 0, renown = 1, lootTier = 1, oneOff = true, blurb = "Winged flagship of the Frozen Armada; waits for the last wave." },
            new NpcType { id = "gilded_privateer", name = "Gilded Privateer", hull = NpcHull.Light, visual = "gilded_privateer", hp = 2000, damage = 1.5f, aggressive = true, cruise = 7.0f, gold = 0, xp = 0, renown = 1, lootTier = 1, oneOff = true, blurb = "Privateer of the Gilded Atoll." },
            new NpcType { id = "gilded_galleon", name = "Gilded Galleon", hull = NpcHull.Heavy, visual = "gilded_galleon", hp = 2000, damage = 2.0f, aggressive = true, cruise = 6.0f, gold = 0, xp = 0, renown = 1, lootTier = 1, oneOff = true, blurb = "Treasure galleon of the Gilded Atoll." },
            new NpcType { id = "gilded_behemoth", name = "The Gilded Behemoth", hull = NpcHull.Heavy, visual = "gilded_behemoth", hp = 2000, damage = 3.2f, aggressive = true, cruise = 5.0f, gold = 0, xp = 0, renown = 1, lootTier = 1, oneOff = true, blurb = "Flagship of the Gilded Atoll; waits for the last wave." },
            // Guild island towers.
            new NpcType { id = "isle_tower_def", name = "Defensive Guild Tower", hull = NpcHull.Heavy, visual = "gtower_def", hp = 60000, damage = 1f, aggressive = true, anchored = true, structure = true, cruise = 0.01f, oneOff = true, fixedReward = true, blurb = "Guild island tower: high hull, lighter guns." },
            new NpcType { id = "isle_tower_off", name = "Offensive Guild Tower", hull = NpcHull.Heavy, visual = "gtower_off", hp = 60000, damage = 1f, aggressive = true, anchored = true, structure = true, cruise = 0.01f, oneOff = true, fixedReward = true, blurb = "Guild island tower: heavy guns, thinner walls." },
            new NpcType { id = "isle_tower_bal", name = "Normal Guild Tower", hull = NpcHull.Heavy, visual = "gtower_bal", hp = 60000, damage = 1f, aggressive = true, anchored = true, structure = true, cruise = 0.01f, oneOff = true, fixedReward = true, blurb = "Guild island tower: even walls and guns." },
            // Jolly Roger Day event ships (maps 1-20 / 1-45; event ammunition only).
            new NpcType { id = "jr_freedom", name = "Freedom", hull = NpcHull.Heavy, visual = "event_freedom", hpMin = 500000, hpMax = 500000, damageMin = 300, damageMax = 450, cruise = 5.0f, renown = 10, lootTier = 3, oneOff = true, blurb = "Jolly Roger Day event ship (maps 1-20). Elite ammunition only; Flare hits harder." },
            new NpcType { id = "jr_freedom2", name = "Freedom II", hull = NpcHull.Heavy, visual = "event_freedom2", hpMin = 1000000, hpMax = 1000000, damageMin = 500, damageMax = 700, cruise = 5.0f, renown = 20, lootTier = 3, oneOff = true, blurb = "Jolly Roger Day event ship (maps 1-45). Elite ammunition only; Flare hits harder. Board her for a Commonwealth Officer." },
            new NpcType { id = "jr_shipwreck", name = "Shipwreck", hull = NpcHull.Light, visual = "jr_shipwreck", hpMin = 400, hpMax = 400, cruise = 0.01f, renown = 1, lootTier = 1, oneOff = true, creature = true, wreck = true, leashed = true, blurb = "Jolly Roger Day: a wreck afloat. Harpoon it for Flare Ammunition, Crystals, Hailstorms and now and then a Lion Chest." },
            // Santa Lucia admiral (appears only when enough of her galleons are sunk).
            new NpcType { id = "admiral_lucia", name = "Admiral Lúcia", hull = NpcHull.Heavy, visual = "admiral_lucia", hp = 450000, damage = 4.5f, aggressive = true, cruise = 5.0f, gold = 1000000, xp = 25000, pearls = 50000, renown = 0, lootTier = 3, oneOff = true, admiral = true, blurb = "Flagship admiral of the Santa Lucia fleet. Appears only when enough of her galleons are sunk." },
        };

        /// <summary>
        /// Id index filled lazily by Get from All. It stays null until the first lookup.
        /// </summary>
        static Dictionary<string, NpcType> _byId;

        public static NpcType Get(string id)
        {
            // Built on the first call only. Every later lookup reads the same dictionary.
            if (_byId == null)
            {
                _byId = new Dictionary<string, NpcType>();
                // Indexer assignment means a repeated id keeps the later entry instead of
                // throwing.
                foreach (var t in All) _byId[t.id] = t;
            }
            // A null or unknown id returns null rather than throwing. For example, Get("clawmaw")
            // finds the Clawmaw entry and Get("nope") gives null.
            return id != null && _byId.TryGetValue(id, out var found) ? found : null;
        }

        /// <summary>Resolves a type from a network object name (Npc_{hull}_{id}_{zone}_{i}).</summary>
        public static NpcType FromName(string objectName)
        {
            // Null or empty names return null. Otherwise the first type in All order wins if its
            // id appears between underscores or ends the name after one. For example,
            // Npc_PirateHeavy_jr_freedom2_1-20_0 does not contain "_jr_freedom_", so it resolves
            // to Freedom II, not Freedom.
            if (string.IsNullOrEmpty(objectName)) return null;
            foreach (var t in All)
                if (objectName.Contains("_" + t.id + "_") || objectName.EndsWith("_" + t.id)) return t;
            // Reached when no id matches, as with names not in the ObjectName form.
            return null;
        }

        /// <summary>Network object name for one spawn slot.</summary>
        public static string ObjectName(NpcType t, string zone, int i) =>
            $"Npc_{(t.hull == NpcHull.Merchant ? "Merchant" : (t.hull == NpcHull.Heavy ? "PirateHeavy" : "PirateLight"))}_{t.id}_{zone}_{i}";

        /// <summary>Spawn groups per zone.</summary>
        public static readonly System.Collections.Generic.Dictionary<string, NpcSpawn[]> Sea1 =
            new System.Collections.Generic.Dictionary<string, NpcSpawn[]>
        {
            ["1-1"] = new NpcSpawn[]
            {
                new NpcSpawn { type = "salt_trader", count = 2, center = new Vector3(-280f, 0f, -200f), radius = 160f },
                new NpcSpawn { type = "salt_trader", count = 1, center = new Vector3(260f, 0f, 260f), radius = 150f },
                new NpcSpawn { type = "barnacle_lugger", count = 2, center = new Vector3(200f, 0f, 120f), radius = 170f },
                new NpcSpawn { type = "barnacle_lugger", count = 1, center = new Vector3(-220f, 0f, 260f), radius = 160f },
                new NpcSpawn { type = "mist_wraith", count = 2, center = new Vector3(-440f, 0f, 200f), radius = 90f },
            },
            ["2-1"] = new NpcSpawn[]
            {
                new NpcSpawn { type = "reef_raider", count = 3, center = new Vector3(-150f, 0f, 220f), radius = 170f },
                new NpcSpawn { type = "reef_raider", count = 2, center = new Vector3(250f, 0f, -230f), radius = 170f },
                new NpcSpawn { type = "crimson_frigate", count = 1, center = new Vector3(260f, 0f, 220f), radius = 150f },
                new NpcSpawn { type = "reefcoil", count = 1, center = new Vector3(0f, 0f, 320f), radius = 170f },
                new NpcSpawn { type = "clawmaw", count = 1, center = new Vector3(-300f, 0f, -300f), radius = 120f },
            },
            ["3-1"] = new NpcSpawn[]
            {
                new NpcSpawn { type = "reef_raider", count = 2, center = new Vector3(-250f, 0f, -200f), radius = 160f },
                new NpcSpawn { type = "crimson_frigate", count = 1, center = new Vector3(200f, 0f, 250f), radius = 150f },
                new NpcSpawn { type = "wasp_fluyt", count = 2, center = new Vector3(-220f, 0f, 260f), radius = 170f },
                new NpcSpawn { type = "wayward_brig", count = 1, center = new Vector3(260f, 0f, -240f), radius = 160f },
                new NpcSpawn { type = "reefcoil", count = 1, center = new Vector3(0f, 0f, -320f), radius = 170f },
            },
            ["4-1"] = new NpcSpawn[]
            {
                new NpcSpawn { type = "reef_raider", count = 2, center = new Vector3(-260f, 0f, 0f), radius = 170f },
                new NpcSpawn { type = "wasp_fluyt", count = 1, center = new Vector3(0f, 0f, 300f), radius = 160f },
                new NpcSpawn { type = "wayward_brig", count = 1, center = new Vector3(250f, 0f, 250f), radius = 150f },
                new NpcSpawn { type = "saint_isadora", count = 1, center = new Vector3(260f, 0f, -250f), radius = 150f },
                new NpcSpawn { type = "iron_envoy", count = 1, center = new Vector3(0f, 0f, -320f), radius = 150f },
                new NpcSpawn { type = "reefcoil", count = 1, center = new Vector3(-250f, 0f, 300f), radius = 160f },
                new NpcSpawn { type = "clawmaw", count = 1, center = new Vector3(300f, 0f, 40f), radius = 120f },
            },
            ["5-1"] = new NpcSpawn[]
            {
                new NpcSpawn { type = "rat_pack", count = 10, center = new Vector3(-170f, 0f, 120f), radius = 330f, exact = true },
                new NpcSpawn { type = "sinclaire_galley", count = 10, center = new Vector3(170f, 0f, -120f), radius = 330f, exact = true },
                new NpcSpawn { type = "blackflame_corsair", count = 5, center = new Vector3(0f, 0f, 150f), radius = 380f, exact = true },
            },
            ["5-2"] = new NpcSpawn[]
            {
                new NpcSpawn { type = "amistador_elite", count = 10, center = new Vector3(-170f, 0f, -120f), radius = 330f, exact = true },
                new NpcSpawn { type = "santa_lucia", count = 10, center = new Vector3(170f, 0f, 120f), radius = 330f, exact = true },
                new NpcSpawn { type = "blackflame_corsair", count = 5, center = new Vector3(0f, 0f, 150f), radius = 380f, exact = true },
            },
        };

        /// <summary>Admiral rules: sinking 'count' ships of 'trigger' brings out the admiral.</summary>
        public static readonly AdmiralRule[] Admirals = new AdmiralRule[]
        {
            new AdmiralRule { trigger = "santa_lucia", admiral = "admiral_lucia", count = 50, hpMin = 400000, hpMax = 500000, gold = 1000000, xp = 25000, pearls = 50000, crew = "crown_mercenary_3", crewDays = 3 },
        };

        /// <summary>
        /// One admiral rule: after count sinkings of the trigger type, the admiral type appears,
        /// with HP bounds and rewards given here. The single entry in Admirals needs 50 santa_lucia
        /// sinkings for admiral_lucia.
        /// </summary>
        public sealed class AdmiralRule
        {
            /// <summary>
            /// Type id whose sinkings are counted.
            /// </summary>
            public string trigger;
            /// <summary>
            /// Type id of the admiral that appears. AdmiralFor matches on this field.
            /// </summary>
            public string admiral;
            /// <summary>
            /// Sinkings required, 50 in the Lúcia rule.
            /// </summary>
            public int count;
            /// <summary>
            /// HP bounds for the admiral. The Lúcia rule gives 400000–500000, and her NpcType entry
            /// sets hp 450000, the midpoint.
            /// </summary>
            public float hpMin;
            public float hpMax;
            /// <summary>
            /// Rewards held as long values. The Lúcia rule repeats the gold, xp and pearls of her
            /// NpcType entry.
            /// </summary>
            public long gold;
            public long xp;
            public long pearls;
            /// <summary>
            /// Crew id paired with crewDays. The Lúcia rule uses crown_mercenary_3 with 3 days.
            /// </summary>
            public string crew;
            public int crewDays;
        }

        /// <summary>Base HP per zone.</summary>
        public static readonly System.Collections.Generic.Dictionary<string, float> MapHp = new System.Collections.Generic.Dictionary<string, float>
        {
            ["1-1"] = 900f,
            ["2-1"] = 1800f,
            ["3-1"] = 3600f,
            ["4-1"] = 7000f,
            ["5-1"] = 14000f,
            ["5-2"] = 28000f,
        };

        /// <summary>Zones that host the boss.</summary>
        public static readonly string[] BossZones = { "1-1", "2-1" };

        /// <summary>Clawmaw calls Clawlings when its shell cracks below each of these HP fractions.</summary>
        public static readonly float[] ClawlingAt = { 0.75f, 0.50f, 0.25f };
    }
}
