/*
 * Holds fixed tables of ship equipment (cannons, sails and two deck kinds) and the formulas that
 * turn a player profile into hull, cannon slots, levels and rewards for sinking NPCs. CannonDef
 * keeps most combat effects as a start/end pair, and its accessors blend each pair by upgrade
 * level. EconomyCatalog finds definitions by id in its static arrays and reads the profile's deck
 * counts, elite rank, sail and cannon entries. CannonSlots feeds TrimEquipped, which changes the
 * profile's cannon entries directly. LevelOf and EliteLevelOf climb the XpFor and ElpFor
 * thresholds, and the Sink methods ask NpcCatalog first and fall back to substrings of the NPC
 * name.
 */
using System;
using SeeFight3D.Net.Profiles;
using UnityEngine;

namespace SeeFight3D.Combat
{
    /// <summary>Static definition of an account cannon.</summary>
    public sealed class CannonDef
    {
        /// <summary>
        /// Lookup key for EconomyCatalog.Cannon, compared by exact, case-sensitive string equality;
        /// no two entries in the table share an id.
        /// </summary>
        public string Id;
        public string Name;
        public string Description;
        public string Icon;
        public Currency Currency;
        /// <summary>
        /// Amount in the unit named by Currency, so 750 on a Gold gun and 1500 on a Pearls gun are
        /// not comparable; several NotSold entries carry 0.
        /// </summary>
        public long Price;
        public int MinLevel;

        // Effects are stored as min/max and interpolated by cannon level.
        public float Hit;            // shot chance
        public float Range0, Range1;
        public float Reload0, Reload1;
        public float BaseDamage;
        public float Crit0, Crit1;
        public float CritDmg0, CritDmg1;
        public float EliteBonus0, EliteBonus1;
        public float Elp0, Elp1;       // elite-points multiplier
        public float XpPerShot;      // Admiral Cannon
        public float ElpPerShot;
        public float GoldBonus;
        public float EliteAmmoPct0, EliteAmmoPct1;
        public float VsNpcPct0, VsNpcPct1;
        public float VsPlayerPct0, VsPlayerPct1;
        public float AnyBonus0, AnyBonus1; // Lava: extra damage on EVERY shot
        public bool NotSold;         // drops/chests/events/crafting only
        public bool Repair;          // fires Repair Ammunition
        public float Heal0, Heal1;   // hull restored per ball that lands
        public string Source;        // where you can get it, for the shop
        public int MaxLevel;         // upgrade cap (0 = not upgradeable)
        public string Fx;            // muzzle effect: firestorm / doomhammer / thunderbolt / gold / repair

        /// <summary>
        /// Any non-gold currency counts as elite, so every Pearls gun is elite while the
        /// gold-bought Repair Cannon is not; this flag doubles UpgradeCrystals.
        /// </summary>
        public bool Elite => Currency != Currency.Gold;

        /// <summary>
        /// Blend factor for all level accessors: the level over the cap, clamped to 0..1. Levels
        /// below 0 act as 0, levels past the cap act as the cap, and a cap of 0 always gives 0,
        /// which also keeps the division away from zero.
        /// </summary>
        float K(int lvl) => MaxLevel > 0 ? Mathf.Clamp01(lvl / (float)MaxLevel) : 0f;
        /// <summary>
        /// Worked example: Thunderbolt at level 3 of 6 gives K = 0.5, so Range = 93 + (102 - 93) *
        /// 0.5 = 97.5 and Reload (below) = 5.5 + (4.9 - 5.5) * 0.5 = 5.2.
        /// </summary>
        public float Range(int l) => Mathf.Lerp(Range0, Range1, K(l));
        public float Reload(int l) => Mathf.Lerp(Reload0, Reload1, K(l));
        public float Crit(int l) => Mathf.Lerp(Crit0, Crit1, K(l));
        public float CritDamage(int l) => Mathf.Lerp(CritDmg0, CritDmg1, K(l));
        public float EliteBonus(int l) => Mathf.Lerp(EliteBonus0, EliteBonus1, K(l));
        public float Elp(int l) => Mathf.Lerp(Elp0, Elp1, K(l));
        public float EliteAmmoPct(int l) => Mathf.Lerp(EliteAmmoPct0, EliteAmmoPct1, K(l));
        public float VsNpcPct(int l) => Mathf.Lerp(VsNpcPct0, VsNpcPct1, K(l));
        public float VsPlayerPct(int l) => Mathf.Lerp(VsPlayerPct0, VsPlayerPct1, K(l));
        public float AnyBonus(int l) => Mathf.Lerp(AnyBonus0, AnyBonus1, K(l));
        /// <summary>
        /// Heal goes through the same blend, but every repair gun in the table has MaxLevel 0 and
        /// equal Heal0/Heal1, so its heal is fixed.
        /// </summary>
        public float Heal(int l) => Mathf.Lerp(Heal0, Heal1, K(l));

        // Crystals to go from (toLevel-1) to toLevel; elite guns cost twice as much.
        public long UpgradeCrystals(int toLevel) => 6L * toLevel * (Elite ? 2 : 1);
    }

    /// <summary>
    /// Static definition of a sail; a profile mounts these by id, and only Speed takes part in the
    /// sums here.
    /// </summary>
    public sealed class SailDef
    {
        public string Id;
        public string Name;
        public string Icon;
        public string Description;
        public Currency Currency;
        public long Price;
        /// <summary>
        /// Speed points per mounted sail, multiplied by the equipped count in SailPoints.
        /// </summary>
        public int Speed;
    }

    /// <summary>
    /// Static definition of a deck kind; only two instances exist, GoldDeck and EliteDeck, and a
    /// profile stores plain counts of each.
    /// </summary>
    public sealed class DeckDef
    {
        public string Id;
        public string Name;
        public string Icon;
        public string Description;
        public Currency Currency;
        /// <summary>
        /// Added once per owned deck of this kind by CannonSlots, after the count is clamped to
        /// 0..MaxDecks.
        /// </summary>
        public int Slots;
        /// <summary>
        /// Added once per owned deck by MaxHp, after the same clamp.
        /// </summary>
        public float Hp;        // hull added per deck
        /// <summary>
        /// Both instances list eight prices, one for each of the MaxDecks berths.
        /// </summary>
        public long[] Costs;    // price of each successive deck
    }

    /// <summary>
    /// Static catalog plus the profile formulas; it keeps no mutable state of its own, and each
    /// answer is computed from the ProfileData passed in.
    /// </summary>
    public static class EconomyCatalog
    {
        // Hull: 45,000 base, then +1,500 per elite rank. Gold and elite decks add 3,000 / 6,000.
        public const float ShipBaseHp = 45000f;
        /// <summary>
        /// Multiplied by the profile's elite rank, clamped below at 0, in MaxHp; at the rank cap of
        /// 30 this adds 45,000.
        /// </summary>
        public const float EliteHpPerLevel = 1500f;
        // Cannon slots: 20 base, plus 6 per gold deck and 10 per elite deck.
        public const int ShipBaseSlots = 20;
        /// <summary>
        /// Shared cap for gold plus elite decks: DeckBuyCheck refuses buys past it, and MaxHp and
        /// CannonSlots clamp each deck count to it.
        /// </summary>
        public const int MaxDecks = 8; // eight deck berths, gold or elite

        // Level caps for experience and elite rank.
        public const int MaxLevel = 50;
        /// <summary>
        /// Elite ranks start at 0 (EliteLevelOf), while experience levels start at 1 (LevelOf).
        /// </summary>
        public const int MaxEliteLevel = 30;

        public const float LegacyDamageScale = 5f;

        public static readonly CannonDef[] Cannons =
        {
            // ---- Gold cannons and the Treasure Chest guns ----
            new CannonDef { Id = "pdr8", Name = "8-Pounder", Icon = "cannon_pdr8", Currency = Currency.Gold, Price = 750,
                Hit = 0.25f, Range0 = 15f, Range1 = 15f, Reload0 = 50f, Reload1 = 50f, BaseDamage = 3f,
                Elp0 = 1f, Elp1 = 1f, MaxLevel = 0,
                Description = "The smallest gun on the seas." },
            new CannonDef { Id = "pdr12", Name = "12-Pounder", Icon = "cannon_pdr12", Currency = Currency.Gold, Price = 2000,
                Hit = 0.29f, Range0 = 24f, Range1 = 24f, Reload0 = 40f, Reload1 = 40f, BaseDamage = 4f,
                Elp0 = 1f, Elp1 = 1f, MaxLevel = 0,
                Description = "A light deck gun. Cheap, short and slow to reload." },
            new CannonDef { Id = "pdr16", Name = "16-Pounder", Icon = "cannon_pdr16", Currency = Currency.Gold, Price = 3500,
                Hit = 0.35f, Range0 = 30f, Range1 = 30f, Reload0 = 35f, Reload1 = 35f, BaseDamage = 5f,
                Elp0 = 1f, Elp1 = 1f, MaxLevel = 0,
                Description = "A light gun with a little more reach." },
            new CannonDef { Id = "pdr20", Name = "20-Pounder", Icon = "cannon_pdr20", Currency = Currency.Gold, Price = 6000,
                Hit = 0.38f, Range0 = 36f, Range1 = 36f, Reload0 = 20f, Reload1 = 20f, BaseDamage = 6f,
                Elp0 = 1f, Elp1 = 1f, MaxLevel = 0,
                Description = "Reloads twice as fast as a 16-Pounder." },
            new CannonDef { Id = "pdr24", Name = "24-Pounder", Icon = "cannon_pdr24", Currency = Currency.Gold, Price = 8500,
                Hit = 0.43f, Range0 = 42f, Range1 = 42f, Reload0 = 15f, Reload1 = 15f, BaseDamage = 7f,
                Elp0 = 1f, Elp1 = 1f, MaxLevel = 0,
                Description = "The workhorse of every gun deck." },
            new CannonDef { Id = "pdr30", Name = "30-Pounder", Icon = "cannon_pdr30", Currency = Currency.Gold, Price = 10000,
                Hit = 0.45f, Range0 = 54f, Range1 = 54f, Reload0 = 10f, Reload1 = 10f, BaseDamage = 9f,
                Elp0 = 1f, Elp1 = 1f, MaxLevel = 0,
                Description = "Long bronze barrel, quick to reload for its weight." },
            new CannonDef { Id = "pdr50", Name = "50-Pounder", Icon = "cannon_pdr50", Currency = Currency.Gold, Price = 100000,
                Fx = "gold", Hit = 0.75f, Range0 = 75f, Range1 = 75f, Reload0 = 7f, Reload1 = 7f, BaseDamage = 12f,
                Crit0 = 0f, Crit1 = 0.2f, CritDmg0 = 0f, CritDmg1 = 0.2f, Elp0 = 1f, Elp1 = 1f, MaxLevel = 5,
                Description = "The finest cannon gold can buy. Upgrades add 4% critical chance and damage per level." },
            new CannonDef { Id = "pdr60", Name = "60-Pounder", Icon = "cannon_pdr60", Currency = Currency.Pearls, Price = 1500,
                Fx = "gold", Hit = 0.75f, Range0 = 90f, Range1 = 90f, Reload0 = 7f, Reload1 = 7f, BaseDamage = 14f,
                Crit0 = 0.1f, Crit1 = 0.2f, CritDmg0 = 0.1f, CritDmg1 = 0.2f, EliteBonus0 = 1, EliteBonus1 = 2,
                Elp0 = 1.2f, Elp1 = 1.4f, MaxLevel = 5, NotSold = true, Source = "Treasure chests",
                Description = "Elite iron. Hits harder with pearl-bought shot." },
            new CannonDef { Id = "admiral", Name = "Admiral Cannon", Icon = "cannon_admiral", Currency = Currency.Pearls, Price = 0,
                Fx = "gold", Hit = 0.75f, Range0 = 90f, Range1 = 90f, Reload0 = 7f, Reload1 = 7f, BaseDamage = 14f,
                GoldBonus = 0.4f, EliteBonus0 = 1, EliteBonus1 = 1, Elp0 = 1f, Elp1 = 1f, MaxLevel = 0,
                XpPerShot = 1, ElpPerShot = 1, NotSold = true, Source = "Map admirals, treasure chests",
                Description = "Extra experience and elite points for every cannonball fired." },

            // ---- Elite cannons: events and treasure chests ----
            new CannonDef { Id = "firestorm", Name = "Firestorm", Icon = "cannon_firestorm", Currency = Currency.Pearls, Price = 3000,
                Fx = "firestorm", Hit = 0.75f, Range0 = 90f, Range1 = 90f, Reload0 = 6f, Reload1 = 5.4f, BaseDamage = 12f,
                Crit0 = 0.2f, Crit1 = 0.2f, CritDmg0 = 0.2f, CritDmg1 = 0.2f, EliteBonus0 = 3, EliteBonus1 = 9,
                Elp0 = 1.5f, Elp1 = 1.7f, MaxLevel = 6, NotSold = true, Source = "Events",
                Description = "The fastest reload of all cannons." },
            new CannonDef { Id = "doomhammer", Name = "Doomhammer", Icon = "cannon_doomhammer", Currency = Currency.Pearls, Price = 4000,
                Fx = "doomhammer", Hit = 0.75f, Range0 = 90f, Range1 = 90f, Reload0 = 8.7f, Reload1 = 8.1f, BaseDamage = 18f,
                Crit0 = 0.2f, Crit1 = 0.2f, CritDmg0 = 0.2f, CritDmg1 = 0.2f, EliteBonus0 = 15, EliteBonus1 = 33,
                Elp0 = 1.8f, Elp1 = 2f, MaxLevel = 6, NotSold = true, Source = "Events",
                Description = "The most powerful broadside, and the slowest reload." },
            new CannonDef { Id = "thunderbolt", Name = "Thunderbolt", Icon = "cannon_thunderbolt", Currency = Currency.Pearls, Price = 6000,
                Fx = "thunderbolt", Hit = 0.75f, Range0 = 93f, Range1 = 102f, Reload0 = 5.5f, Reload1 = 4.9f, BaseDamage = 16f,
                Crit0 = 0.25f, Crit1 = 0.31f, CritDmg0 = 0.39f, CritDmg1 = 0.51f, EliteBonus0 = 40, EliteBonus1 = 50,
                EliteAmmoPct0 = 0.7f, EliteAmmoPct1 = 0.85f, Elp0 = 1.25f, Elp1 = 2.5f, MaxLevel = 6, NotSold = true, Source = "Events",
                Description = "Storm-forged. The longest reach on the seas." },
            new CannonDef { Id = "pdr55", Name = "55-Pounder", Icon = "cannon_pdr55", Currency = Currency.Pearls, Price = 0,
                Fx = "gold", Hit = 0.75f, Range0 = 90f, Range1 = 90f, Reload0 = 7f, Reload1 = 7f, BaseDamage = 13f,
                Crit0 = 0f, Crit1 = 0.2f, CritDmg0 = 0f, CritDmg1 = 0.2f, Elp0 = 1.1f, Elp1 = 1.3f, MaxLevel = 5,
                NotSold = true, Source = "Crafting",
                Description = "Elite heavy gun. Upgrades add 4% critical chance and damage per level." },
            new CannonDef { Id = "voodoo", Name = "Voodoo", Icon = "cannon_voodoo", Currency = Currency.Pearls, Price = 0,
                Fx = "doomhammer", Hit = 0.75f, Range0 = 90f, Range1 = 90f, Reload0 = 7f, Reload1 = 7f, BaseDamage = 15f,
                Crit0 = 0.2f, Crit1 = 0.2f, CritDmg0 = 0.2f, CritDmg1 = 0.2f, EliteBonus0 = 0, EliteBonus1 = 4,
                Elp0 = 1.3f, Elp1 = 1.5f, MaxLevel = 5, NotSold = true, Source = "Crafting",
                Description = "Cursed iron. Upgrades raise its elite ammunition bonus." },
            new CannonDef { Id = "devastator", Name = "Devastator", Icon = "cannon_devastator", Currency = Currency.Pearls, Price = 0,
                Fx = "doomhammer", Hit = 0.75f, Range0 = 90f, Range1 = 90f, Reload0 = 8f, Reload1 = 8f, BaseDamage = 17f,
                Crit0 = 0.25f, Crit1 = 0.37f, CritDmg0 = 0.5f, CritDmg1 = 1.22f, EliteBonus0 = 15, EliteBonus1 = 21,
                Elp0 = 1.6f, Elp1 = 1.9f, MaxLevel = 6, NotSold = true, Source = "Events",
                Description = "Brutal critical hits." },
            new CannonDef { Id = "painbringer", Name = "Painbringer", Icon = "cannon_painbringer", Currency = Currency.Pearls, Price = 0,
                Fx = "firestorm", Hit = 0.75f, Range0 = 90f, Range1 = 90f, Reload0 = 7f, Reload1 = 6.4f, BaseDamage = 16f,
                Crit0 = 0.2f, Crit1 = 0.2f, CritDmg0 = 0.2f, CritDmg1 = 0.2f, EliteBonus0 = 10, EliteBonus1 = 22,
                EliteAmmoPct0 = 0.5f, EliteAmmoPct1 = 1.1f, Elp0 = 1.6f, Elp1 = 1.9f, MaxLevel = 6, NotSold = true, Source = "Events",
                Description = "Elite ammunition hits much harder." },
            new CannonDef { Id = "rift", Name = "Rift", Icon = "cannon_rift", Currency = Currency.Pearls, Price = 0,
                Fx = "thunderbolt", Hit = 0.8f, Range0 = 90f, Range1 = 90f, Reload0 = 6.5f, Reload1 = 6.5f, BaseDamage = 15f,
                Crit0 = 0.2f, Crit1 = 0.2f, CritDmg0 = 0.2f, CritDmg1 = 0.2f, EliteBonus0 = 1, EliteBonus1 = 7,
                Elp0 = 1.4f, Elp1 = 1.7f, MaxLevel = 6, NotSold = true, Source = "Events",
                Description = "Uncanny aim: upgrades raise its hit chance to 86%." },
            new CannonDef { Id = "worldbreaker", Name = "Worldbreaker", Icon = "cannon_worldbreaker", Currency = Currency.Pearls, Price = 0,
                Fx = "doomhammer", Hit = 0.75f, Range0 = 90f, Range1 = 90f, Reload0 = 6.9f, Reload1 = 6.3f, BaseDamage = 17f,
                Crit0 = 0.2f, Crit1 = 0.23f, CritDmg0 = 0.2f, CritDmg1 = 0.5f, EliteBonus0 = 20, EliteBonus1 = 32,
                EliteAmmoPct0 = 0.7f, EliteAmmoPct1 = 0.7f, Elp0 = 1.8f, Elp1 = 2.1f, MaxLevel = 6, NotSold = true, Source = "Events",
                Description = "Cracks hulls like eggshells." },
            new CannonDef { Id = "bastion", Name = "Bastion", Icon = "cannon_bastion", Currency = Currency.Pearls, Price = 0,
                Fx = "gold", Hit = 0.75f, Range0 = 90f, Range1 = 90f, Reload0 = 6.5f, Reload1 = 5.9f, BaseDamage = 17f,
                Crit0 = 0.2f, Crit1 = 0.23f, CritDmg0 = 0.22f, CritDmg1 = 0.4f, EliteBonus0 = 25, EliteBonus1 = 37,
                EliteAmmoPct0 = 0.7f, EliteAmmoPct1 = 0.7f, Elp0 = 1.9f, Elp1 = 2.2f, MaxLevel = 6, NotSold = true, Source = "Events",
                Description = "A fortress gun for the open sea." },
            new CannonDef { Id = "overlord", Name = "Overlord", Icon = "cannon_overlord", Currency = Currency.Pearls, Price = 0,
                Fx = "thunderbolt", Hit = 0.75f, Range0 = 90f, Range1 = 90f, Reload0 = 5.6f, Reload1 = 5.3f, BaseDamage = 18f,
                Crit0 = 0.2f, Crit1 = 0.27f, CritDmg0 = 0.26f, CritDmg1 = 0.5f, EliteBonus0 = 28, EliteBonus1 = 40,
                Elp0 = 1.5f, Elp1 = 2.2f, MaxLevel = 6, NotSold = true, Source = "Events",
                Description = "Fast, heavy and greedy for elite points." },
            new CannonDef { Id = "lava", Name = "Lava", Icon = "cannon_lava", Currency = Currency.Pearls, Price = 0,
                Fx = "firestorm", Hit = 1f, Range0 = 90f, Range1 = 93f, Reload0 = 5.6f, Reload1 = 5.4f, BaseDamage = 16f,
                Crit0 = 0.25f, Crit1 = 0.27f, CritDmg0 = 0.1f, CritDmg1 = 0.14f, AnyBonus0 = 0, AnyBonus1 = 4,
                Elp0 = 1.4f, Elp1 = 1.6f, MaxLevel = 2, NotSold = true, Source = "Events",
                Description = "Never misses. Upgrades add fire damage to every shot." },
            new CannonDef { Id = "steambrass", Name = "Steambrass", Icon = "cannon_steambrass", Currency = Currency.Pearls, Price = 0,
                Fx = "gold", Hit = 0.75f, Range0 = 102f, Range1 = 102f, Reload0 = 4.9f, Reload1 = 4.9f, BaseDamage = 18f,
                Crit0 = 0.31f, Crit1 = 0.31f, CritDmg0 = 0.51f, CritDmg1 = 0.51f, EliteBonus0 = 50f, EliteBonus1 = 50f,
                EliteAmmoPct0 = 0.85f, EliteAmmoPct1 = 0.85f, VsNpcPct0 = 0.05f, VsNpcPct1 = 0.35f, Elp0 = 2.5f, Elp1 = 2.5f,
                MaxLevel = 6, NotSold = true, Source = "Events",
                Description = "Built to hunt NPC fleets: upgrades add up to 35% damage against them." },
            new CannonDef { Id = "deathbringer", Name = "Deathbringer", Icon = "cannon_deathbringer", Currency = Currency.Pearls, Price = 0,
                Fx = "doomhammer", Hit = 0.75f, Range0 = 102f, Range1 = 102f, Reload0 = 4.9f, Reload1 = 4.9f, BaseDamage = 18f,
                Crit0 = 0.31f, Crit1 = 0.31f, CritDmg0 = 0.51f, CritDmg1 = 0.51f, EliteBonus0 = 50f, EliteBonus1 = 50f,
                EliteAmmoPct0 = 0.85f, EliteAmmoPct1 = 0.85f, VsPlayerPct0 = 0.05f, VsPlayerPct1 = 0.35f, Elp0 = 2.5f, Elp1 = 2.5f,
                MaxLevel = 6, NotSold = true, Source = "Events",
                Description = "Built to hunt captains: upgrades add up to 35% damage against them." },

            // ---- Repair cannons ----
            new CannonDef { Id = "repair1", Name = "Repair Cannon", Icon = "cannon_repair1", Currency = Currency.Gold, Price = 10000,
                Fx = "repair", Repair = true, Hit = 0.45f, Range0 = 54f, Range1 = 54f, Reload0 = 10f, Reload1 = 10f,
                Heal0 = 8f, Heal1 = 8f, Elp0 = 1f, Elp1 = 1f, MaxLevel = 0,
                Description = "Fires Repair Ammunition at a fellow captain: every ball that lands mends her hull." },
            new CannonDef { Id = "repair2", Name = "Level 2 Repair Cannon", Icon = "cannon_repair2", Currency = Currency.Pearls, Price = 7500,
                Fx = "repair", Repair = true, Hit = 0.75f, Range0 = 75f, Range1 = 75f, Reload0 = 7f, Reload1 = 7f,
                Heal0 = 12f, Heal1 = 12f, Elp0 = 1f, Elp1 = 1f, MaxLevel = 0,
                Description = "A better repair gun: more reach, a faster reload, and more hull per ball." },
            new CannonDef { Id = "repair3", Name = "Level 3 Repair Cannon", Icon = "cannon_repair3", Currency = Currency.Pearls, Price = 0,
                Fx = "repair", Repair = true, Hit = 0.77f, Range0 = 81f, Range1 = 81f, Reload0 = 6.5f, Reload1 = 6.5f,
                Heal0 = 15f, Heal1 = 15f, Elp0 = 1.1f, Elp1 = 1.1f, MaxLevel = 0, NotSold = true, Source = "Events, treasure chests",
                Description = "A fine repair gun." },
            new CannonDef { Id = "repair4", Name = "Level 4 Repair Cannon", Icon = "cannon_repair4", Currency = Currency.Pearls, Price = 0,
                Fx = "repair", Repair = true, Hit = 0.79f, Range0 = 87f, Range1 = 87f, Reload0 = 6f, Reload1 = 6f,
                Heal0 = 20f, Heal1 = 20f, Elp0 = 1.2f, Elp1 = 1.2f, MaxLevel = 0, NotSold = true, Source = "Events, treasure chests",
                Description = "A master shipwright's repair gun." },
            new CannonDef { Id = "repair5", Name = "Level 5 Repair Cannon", Icon = "cannon_repair5", Currency = Currency.Pearls, Price = 0,
                Fx = "repair", Repair = true, Hit = 0.81f, Range0 = 93f, Range1 = 93f, Reload0 = 5.5f, Reload1 = 5.5f,
                Heal0 = 25f, Heal1 = 25f, Elp0 = 1.3f, Elp1 = 1.3f, MaxLevel = 0, NotSold = true, Source = "Events, treasure chests",
                Description = "The best repair gun on the seas." }
        };

        public const float RepairHealScale = 10f;

        /// <summary>
        /// Shared instance, so a change to its Slots or Hp changes CannonSlots and MaxHp for every
        /// profile at once.
        /// </summary>
        public static readonly DeckDef GoldDeck = new DeckDef
        {
            Id = "gold_deck", Name = "Gold Deck", Icon = "deck_gold", Currency = Currency.Gold,
            Slots = 6, Hp = 3000f,
            Costs = new long[] { 100000, 210000, 440000, 930000, 1900000, 4000000, 8500000, 18000000 },
            Description = "A teak gun deck: +6 cannon slots, +3,000 hull."
        };
        /// <summary>
        /// Same shape as GoldDeck with more slots and hull, and priced in pearls; DeckBuyCheck lets
        /// it take a berth that holds a gold deck.
        /// </summary>
        public static readonly DeckDef EliteDeck = new DeckDef
        {
            Id = "elite_deck", Name = "Elite Deck", Icon = "deck_elite", Currency = Currency.Pearls,
            Slots = 10, Hp = 6000f,
            Costs = new long[] { 15000, 22000, 32000, 48000, 70000, 100000, 140000, 200000 },
            Description = "A mahogany battery deck: +10 cannon slots, +6,000 hull."
        };
        public const int SailSlots = 4;
        // Each sail speed point is worth 0.1 % (45 speed = +4.5%).
        public const float VoodooBase = 2500f;
        public const float VoodooScale = 0.1f;
        public const float SailSpeedPerPoint = 0.001f;

        /// <summary>
        /// Searched front to back by Sail(id); ids are unique, so the first match is the only
        /// match.
        /// </summary>
        public static readonly SailDef[] Sails =
        {
            new SailDef { Id = "spirit", Name = "Spirit Sails", Icon = "sail_spirit", Speed = 20, Currency = Currency.Gold, Price = 2000, Description = "Light canvas: +20 speed (+2 %)." },
            new SailDef { Id = "lateen", Name = "Lateen Sails", Icon = "sail_lateen", Speed = 30, Currency = Currency.Gold, Price = 6000, Description = "Triangular sails that point high into the wind: +30 speed (+3 %)." },
            new SailDef { Id = "square", Name = "Square Rig Sails", Icon = "sail_square", Speed = 38, Currency = Currency.Gold, Price = 15000, Description = "Broad square sails for a following wind: +38 speed (+3.8 %)." },
            new SailDef { Id = "gaff", Name = "Gaff Sails", Icon = "sail_gaff", Speed = 45, Currency = Currency.Pearls, Price = 150, Description = "Four-cornered fore-and-aft sails: +45 speed (+4.5 %)." },
            new SailDef { Id = "bermuda", Name = "Bermuda Sails", Icon = "sail_bermuda", Speed = 53, Currency = Currency.Pearls, Price = 400, Description = "Tall racing sails, the fastest canvas: +53 speed (+5.3 %)." },
        };

        public const float EventGoldAmmoFactor = 0.35f;

        /// <summary>
        /// Linear search by exact id; returns null for an unknown or null id, which callers such as
        /// SailPoints must handle.
        /// </summary>
        public static SailDef Sail(string id)
        {
            foreach (var s in Sails) if (s.Id == id) return s;
            return null;
        }

        /// <summary>Number of sails currently mounted.</summary>
        public static int SailsMounted(ProfileData p)
        {
            // Counts every equipped sail, including entries whose type matches no SailDef, so this
            // total can be higher than the sails SailPoints scores.
            int n = 0;
            // A null profile or null sail list gives 0 instead of throwing.
            if (p?.sails != null)
                foreach (var s in p.sails) n += s.equipped;
            return n;
        }

        /// <summary>Total speed points of the mounted sails.</summary>
        public static int SailPoints(ProfileData p)
        {
            int n = 0;
            if (p?.sails != null)
                foreach (var s in p.sails)
                {
                    // Unknown sail types resolve to null and add nothing. Example: 2 gaff and 2
                    // bermuda give 45*2 + 53*2 = 196 points.
                    var d = Sail(s.type);
                    if (d != null) n += d.Speed * s.equipped;
                }
            return n;
        }

        public static CannonDef Cannon(string id)
        {
            // Exact, case-sensitive match on Id; null when nothing matches.
            foreach (var c in Cannons) if (c.Id == id) return c;
            return null;
        }

        /// <summary>Why another deck can't be bought, or null when it can. elite
        /// may replace a gold deck.</summary>
        public static string DeckBuyCheck(ProfileData p, bool elite, out bool replacesGold)
        {
            // Set before any return, so the out value is always false unless an elite buy actually
            // needs to displace a gold deck.
            replacesGold = false;
            // Negative stored counts are treated as 0, so a corrupt value cannot make a full ship
            // look as if it had free berths.
            int g = Mathf.Max(0, p.goldDecks), e = Mathf.Max(0, p.eliteDecks);
            if (elite)
            {
                // Even an elite buy cannot help when every berth already holds an elite deck.
                if (e >= MaxDecks) return "All " + MaxDecks + " deck berths hold elite decks.";
                // Berths are full but some hold gold decks: the buy is allowed and the caller is
                // told it must swap one out. Example: 3 gold + 5 elite gives replacesGold = true.
                if (g + e >= MaxDecks)
                {
                    // Only reached when g + e is at or past the cap while e is below it, so g is
                    // positive in practice; the check still guards the gold count.
                    if (g <= 0) return "All " + MaxDecks + " deck berths are taken.";
                    replacesGold = true;
                }
                return null;
            }
            // A gold deck never displaces anything, so it fails whenever the total reaches the
            // cap. Only berth counts are checked here, not price or currency.
            return g + e >= MaxDecks ? "All " + MaxDecks + " deck berths are taken (an elite deck can replace a gold one)." : null;
        }

        /// <summary>Unequips cannons, last stacks first, until the equipped
        /// count fits the slots. Returns how many were stripped.</summary>
        public static int TrimEquipped(ProfileData p)
        {
            // over is zero or negative when everything fits, so the loop never runs and 0 comes
            // back.
            int over = Equipped(p) - CannonSlots(p), shed = 0;
            // Walks from the last cannon entry toward the first and stops as soon as the excess is
            // gone, so earlier entries keep their equipped counts.
            for (int i = p.cannons.Count - 1; i >= 0 && over > 0; i--)
            {
                // Takes no more than the entry holds and no more than the remaining excess, and a
                // negative count takes nothing. Example: 20 slots, 25 equipped, last two entries
                // at 4 and 3: the last drops by 3 to 0 and the one before drops by 2 to 2,
                // returning 5.
                int t = Mathf.Min(over, Mathf.Max(0, p.cannons[i].equipped));
                p.cannons[i].equipped -= t;
                over -= t;
                shed += t;
            }
            return shed;
        }

        /// <summary>Total number of cannons equipped.</summary>
        public static int Equipped(ProfileData p)
        {
            // Negative equipped counts add nothing, matching how TrimEquipped leaves them alone.
            int n = 0;
            foreach (var c in p.cannons) n += Mathf.Max(0, c.equipped);
            return n;
        }
        /// <summary>Hull from the active design when it sets one, otherwise
        /// 45k + 1.5k per elite rank + 3k/6k per deck plus the design bonus.</summary>
        public static float MaxHp(ProfileData p)
        {
            // The active design decides between two hull rules: a positive HullTotal on it
            // replaces the whole built-up sum below.
            var d = Combat.DesignCatalog.Get(p.activeDesign);
            // Built-up hull: example 10 elite ranks, 2 gold decks and 1 elite deck give 45,000 +
            // 15,000 + 6,000 + 6,000 = 72,000, plus whatever DesignCatalog.BonusHp adds.
            return d.HullTotal > 0 ? d.HullTotal : ShipBaseHp + EliteHpPerLevel * Mathf.Max(0, p.eliteLevel) +
                   GoldDeck.Hp * Mathf.Clamp(p.goldDecks, 0, MaxDecks) +
                   EliteDeck.Hp * Mathf.Clamp(p.eliteDecks, 0, MaxDecks) +
                   Combat.DesignCatalog.BonusHp(p);
        }

        public static int CannonSlots(ProfileData p)
        {
            // Example: 3 gold and 2 elite decks give 20 + 18 + 20 = 58 slots plus the crew's
            // CannonSlots. The crew part is evaluated at the current time (CrewEffects.NowUnix),
            // so the result can change between calls, and TrimEquipped may then strip more or
            // fewer cannons.
            return ShipBaseSlots + GoldDeck.Slots * Mathf.Clamp(p.goldDecks, 0, MaxDecks) +
                   EliteDeck.Slots * Mathf.Clamp(p.eliteDecks, 0, MaxDecks) +
                   CrewEffects.Compute(p, CrewEffects.NowUnix).CannonSlots;
        }

        /// <summary>Experience needed to sit at `level`:
        /// 800 * (level-1)^1.9, rounded.</summary>
        public static long XpFor(int level)
        {
            // Level 1 and any lower input need no experience, which is why LevelOf can start at 1.
            if (level <= 1) return 0;
            // Example: level 2 needs 800 * 1^1.9 = 800; level 3 needs 800 * 2^1.9, about 2,986;
            // level 4 needs about 6,451.
            return (long)System.Math.Round(800.0 * System.Math.Pow(level - 1, 1.9));
        }
        /// <summary>Elite points needed for an elite rank: the smaller of
        ///   1000 * (1.55^level - 1) / 0.55  and  1000 * level^2.2, rounded.</summary>
        public static long ElpFor(int level)
        {
            // Rank 0 and below need nothing, which is why EliteLevelOf can start at 0.
            if (level <= 0) return 0;
            // The geometric term is the smaller one up to rank 10 (rank 2: 2,550 against 4,595;
            // rank 10: about 143,700 against 158,500); from rank 11 the power term wins (about
            // 195,500 against 223,700), so later ranks grow more slowly.
            return (long)System.Math.Round(System.Math.Min(1000.0 * (System.Math.Pow(1.55, level) - 1) / 0.55,
                                                           1000.0 * System.Math.Pow(level, 2.2)));
        }
        public static int LevelOf(long xp)
        {
            // Climbs one level while the next threshold is reached, stopping at MaxLevel. Example:
            // 3,000 xp passes 800 and 2,986 but not about 6,451, so the level is 3. Zero or
            // negative xp stays at 1.
            int l = 1;
            while (l < MaxLevel && xp >= XpFor(l + 1)) l++;
            return l;
        }
        public static int EliteLevelOf(long elp)
        {
            // Same climb for elite points with the cap at 30. Example: 2,600 points pass 1,000 and
            // 2,550 but not rank 3's 4,952, so the rank is 2.
            int l = 0;
            while (l < MaxEliteLevel && elp >= ElpFor(l + 1)) l++;
            return l;
        }

        /// <summary>Experience for sinking an NPC; falls back by name when the
        /// NPC type is unknown.</summary>
        public static long SinkXp(string npc)
        {
            // A catalog match wins; its xp is returned as is.
            var t = SeeFight3D.Npc.NpcCatalog.FromName(npc);
            if (t != null) return t.xp;
            // Fallback order matters: "Heavy" is tested before "Merchant", so a name holding both
            // gives 400. Contains is case-sensitive, and any other name gives 160.
            return npc.Contains("Heavy") ? 400 : npc.Contains("Merchant") ? 140 : 160;
        }
        public static long SinkGold(string npc)
        {
            // Same catalog-first rule as SinkXp, so the two rewards stay consistent for known
            // NPCs.
            var t = SeeFight3D.Npc.NpcCatalog.FromName(npc);
            if (t != null) return t.gold;
            // Same substring order as SinkXp, with 2,400, 1,800 and 900 gold in its place.
            return npc.Contains("Heavy") ? 2400 : npc.Contains("Merchant") ? 1800 : 900;
        }

        /// <summary>Flat pearl reward for sinking an NPC; 0 for unknown types.</summary>
        public static long SinkPearls(string npc)
        {
            // No name fallback here, so an NPC missing from the catalog never pays pearls.
            var t = SeeFight3D.Npc.NpcCatalog.FromName(npc);
            return t != null ? t.pearls : 0;
        }

        /// <summary>Crystal reward by loot tier: 6-10 from tier 3, 2-3 at
        /// tier 2, otherwise 1 with a 60% chance.</summary>
        public static long SinkCrystals(string npc, System.Random rng)
        {
            // Unknown NPCs get a tier from the name alone: tier 2 if it contains "Heavy",
            // otherwise tier 1.
            var t = SeeFight3D.Npc.NpcCatalog.FromName(npc);
            int lt = t != null ? t.lootTier : (npc.Contains("Heavy") ? 2 : 1);
            // Next's upper bound is exclusive, so the ranges are 6 + 0..4 and 2 + 0..1. Any tier
            // below 2, including 0, uses the 60% roll. Each call draws once from the supplied
            // generator, so seeded results depend on call order.
            return lt >= 3 ? 6 + rng.Next(0, 5) : lt == 2 ? 2 + rng.Next(0, 2) : (rng.NextDouble() < 0.6 ? 1 : 0);
        }
    }
}
