/*
 * Builds one fixed, position-indexed table of every loadout entry (ammunition, harpoons, items,
 * buffs, toggles and materials) when the class is first used. It also offers lookup helpers over
 * that table. Each entry starts as a bare LoadoutEntry from E or A. It is then passed outward
 * through small wrapper helpers that each set a few fields and return the same entry, so the
 * nesting order decides which write wins. The int constants name positions in All, and a check
 * after construction logs any entry whose Index differs from its slot. IndexOf, IsAmmo, IsShot and
 * IsHarpoon only read All, and the remaining constants are plain tuning values that nothing in
 * this class reads.
 */
using UnityEngine;
namespace SeeFight3D.Combat
{
    /// <summary>
    /// The full loadout list — an entry's index must match its position in All.
    /// • 0–3   base ammunition (Chain, Stone, Splinter, Fire).
    /// • 4–6   harpoons: iron 250, barbed and thunder (retired).
    /// • 7–22  items, bonus maps, buffs and materials; 23+ special ammunition.
    /// • 30    First Action specialist: charges black gunpowder (+10 % hit chance, +10 % crit
    ///         damage) — one charge per broadside.
    /// </summary>
    public static class LoadoutCatalog
    {
        // Base ammunition.
        public const int Chain = 0;
        public const int Stone = 1;
        public const int Splinter = 2;
        public const int Fire = 3;
        /// <summary>
        /// Special ammunition continues at 23, after the item block ends at 22. Each value here
        /// must equal both the Index passed to A and the entry's position in All, or code using the
        /// constant reaches a different entry.
        /// </summary>
        public const int Hollow = 23;
        public const int BurningIce = 24;
        public const int Confetti = 25;
        public const int Explosive = 26;
        public const int Flare = 27;

        // Items — single use, decrement when used.
        public const int RepairKit = 7;
        /// <summary>
        /// RepairKit through FireRocket (7–10) are wrapped in Retire inside All. Their slots still
        /// hold entries, so every later index keeps its position.
        /// </summary>
        public const int SpiritTonic = 8;
        public const int PowderRocket = 9;
        public const int FireRocket = 10;
        /// <summary>
        /// Indices 11–13 (the bonus maps) have no constant. GunnersGrog through ShipwrightsBlessing
        /// are built with Category Buff, OakPlanks and Sailcloth are retired materials, and
        /// IronFittings, Gunpowder and HempRope are plain materials with start counts 12, 30 and
        /// 20.
        /// </summary>
        public const int GunnersGrog = 14;
        public const int IronPlating = 15;
        public const int FairWinds = 16;
        public const int ShipwrightsBlessing = 17;
        public const int OakPlanks = 18;
        public const int Sailcloth = 19;
        public const int IronFittings = 20;
        public const int Gunpowder = 21;
        public const int HempRope = 22;

        // 30: black gunpowder (+10 % hit chance, +10 % crit damage). 31: Hailstorm (+10 % hit, -20 % range).
        public const int FirstAction = 30;

        // Specialists.
        public const int TortugaLight = 53;
        /// <summary>
        /// The Teleport Compass entry gets TeleportDelay 10 s through Fx, with a 300 s cooldown
        /// from E. Its text speaks of the same 10 s aura and 5 min cooldown.
        /// </summary>
        public const int TeleportCompass = 54;
        /// <summary>
        /// Built with unlimited true and a start count of 0. Its duration of 10,000,000 s is about
        /// 115.7 days, and its Fx sets both Stealth and AdminOnly.
        /// </summary>
        public const int AdminTortugaLight = 55;

        /// <summary>
        /// Indexed by catalogue index: All[i].Index is expected to equal i, and the constants in
        /// this class name those positions. It is filled once, in the static constructor below.
        /// </summary>
        public static readonly LoadoutEntry[] All;

        /// <summary>
        /// Runs once, before the first access to All or to a static method. Reading a const such as
        /// Chain does not trigger it, because C# consts are inlined at the use site.
        /// </summary>
        static LoadoutCatalog()
        {
            // Entries are listed strictly in index order, and each call is read inside out. For
            // FirstAction (30): E sets Cooldown 1 and Duration 0, Buy sets PriceEach 0 in Pearls,
            // T sets Toggle, OnVolley true, OnHit false, HitBonus 0.1 and CritDamage 0.1, and Src
            // finally sets Rare, Source and zeroes both prices. A wrapper further out overwrites
            // any field that an inner one set.
            All = new[]
            {
                // ---------------- Ammunition ----------------
                A(0, "chain", "Chain Ammunition", "The standard cannonball. 4 damage.", "ammo_chain", 2000, 4, false, 10, "round"),
                A(1, "stone", "Stone Ammunition", "A huge stone cannonball for more damage. 6 damage.", "ammo_stone", 500, 6, false, 15, "stone"),
                A(2, "splinter", "Splinter Ammunition", "A cannonball filled with shrapnel. 10 damage.", "ammo_splinter", 300, 10, false, 20, "splinter"),
                A(3, "fire", "Fire Ammunition", "A heated cannonball: 14 damage.", "ammo_fire", 150, 14, false, 25, "heated"),
                Harpoon(Buy(E(4, "harpoon_iron", LoadoutCategory.Harpoon, "Iron Harpoon", "250 damage to a sea monster. One harpoon a throw.",
                    "harpoon_iron", 0), 100, Currency.Pearls), 250),
                Retire(E(5, "harpoon_barbed", LoadoutCategory.Harpoon, "Barbed Harpoon", "Bites deep and holds. Coming with the first monster hunts.",
                    "harpoon_barbed", 0, false, true)),
                Retire(E(6, "harpoon_thunder", LoadoutCategory.Harpoon, "Thunder Harpoon", "Charged by storm-glass. Coming with the first monster hunts.",
                    "harpoon_thunder", 0, false, true)),

                // ---------------- Items ----------------
                Retire(E(7, "repair_kit", LoadoutCategory.Item, "Repair Kit",
                    "Patches the hull at once: +4 % of max hull.", "item_repairkit", 5, false, false, 12f)),
                Retire(E(8, "spirit_tonic", LoadoutCategory.Item, "Spirit Tonic",
                    "Restores 60 spirit.", "item_tonic", 5, false, false, 12f)),
                Retire(E(9, "powder_rocket", LoadoutCategory.Item, "Powder Rocket",
                    "Fires a war rocket at your target: 24 damage, range 85 m.", "item_rocket", 20, false, false, 4f)),
                Retire(E(FireRocket, "fire_rocket", LoadoutCategory.Item, "Fire Rocket",
                    "Incendiary rocket: 12 damage and sets the target ablaze. Range 85 m.", "item_firerocket", 10, false, false, 6f)),
                Src(E(11, "map_kraken", LoadoutCategory.BonusMap, "Kraken's Maw",
                    "Bonus map: your own boiling sea of volcanic isles. 10 waves of Maw ships, the Maw Leviathan in the last. Every wave pays; the last pays a prize. Progress is kept.", "map_red", 0), "Cauldron of Aruba"),
                Src(E(12, "map_frozen", LoadoutCategory.BonusMap, "Frozen Armada",
                    "Bonus map: your own frozen sea among the icebergs. 20 waves of the Frozen Armada, the Rimewing in the last. Every wave pays; the last pays a prize. Progress is kept.", "map_blue", 0), "Cauldron of Aruba"),
                Src(E(13, "map_gilded", LoadoutCategory.BonusMap, "Gilded Atoll",
                    "Bonus map: your own golden atoll. 30 waves of the treasure fleet, the Gilded Behemoth in the last. Every wave pays; the last pays a prize. Progress is kept.", "map_yellow", 0), "Cauldron of Aruba"),
                Src(Fx(E(GunnersGrog, "gunners_grog", LoadoutCategory.Buff, "Gunner's Grog",
                    "+20% cannon damage for 60 s.", "buff_damage", 3, false, false, 2f, 60f), e => { e.DamageMul = 1.2f; }), "Loot from sunk ships, the Cauldron"),
                Src(Fx(E(IronPlating, "iron_plating", LoadoutCategory.Buff, "Iron Plating",
                    "-25% damage taken for 60 s.", "buff_armor", 3, false, false, 2f, 60f), e => { e.TakenMul = 0.75f; }), "Loot from sunk ships, the Cauldron"),
                Src(Fx(E(FairWinds, "fair_winds", LoadoutCategory.Buff, "Fair Winds",
                    "+25% sailing speed for 60 s.", "buff_speed", 3, false, false, 2f, 60f), e => { e.SpeedMul = 1.25f; }), "Loot from sunk ships, the Cauldron"),
                Src(E(ShipwrightsBlessing, "shipwrights_blessing", LoadoutCategory.Buff, "Shipwright's Blessing",
                    "Repairs 0.25 % of max hull per second for 30 s.", "buff_regen", 2, false, false, 2f, 30f), "Loot from sunk ships, the Cauldron"),
                Retire(E(OakPlanks, "oak_planks", LoadoutCategory.Material, "Oak Planks", "Hull timber. Repairs use 2.", "mat_planks", 24)),
                Retire(E(Sailcloth, "sailcloth", LoadoutCategory.Material, "Sailcloth", "Canvas for torn sails. Repairs use 1.", "mat_sailcloth", 16)),
                E(IronFittings, "iron_fittings", LoadoutCategory.Material, "Iron Fittings", "Nails, bolts and brackets.", "mat_iron", 12),
                E(Gunpowder, "gunpowder", LoadoutCategory.Material, "Gunpowder", "Black powder for rockets and kegs.", "mat_gunpowder", 30),
                E(HempRope, "hemp_rope", LoadoutCategory.Material, "Hemp Rope", "Rigging and boarding lines.", "mat_rope", 20),
                A(Hollow, "hollow", "Hollow Ammunition", "Extreme speed for greater impact. 20 damage.", "ammo_hollow", 100, 20, false, 30, "hollow"),
                Dot(A(BurningIce, "burning_ice", "Burning Ice Ammunition", "90 damage, then burning ice: 12 damage every 4 s, 3 times. 10 % chance to freeze. Elite points +100 %.", "ammo_burning_ice", 0, 90, true, 25, "burning_ice", Currency.Pearls), 12, 3, 4f, 0.1f),
                Epp(A(Confetti, "confetti", "Confetti Ammunition", "Confusing confetti explosions: 90 damage. Elite points +100 %.", "ammo_confetti", 0, 90, true, 20, "confetti", Currency.Pearls)),
                Epp(A(Explosive, "explosive", "Explosive Ammunition", "A massive explosion upon impact: 75 damage. Elite points +100 %.", "ammo_explosive", 50, 75, true, 10, "explosive", Currency.Pearls)),
                RareAmmo(Epp(A(Flare, "flare", "Flare Ammunition", "Lights up the battlefield in glorious colour: 75 damage. Very rarely available. Elite points +100 %.", "ammo_flare", 0, 75, true, 0, "flare", Currency.Pearls))),
                Retire(A(28, "retired_ammo_28", "Retired", "", "ammo_chain", 0, 0, false, 0, "round")),
                Retire(A(29, "retired_ammo_29", "Retired", "", "ammo_chain", 0, 0, false, 0, "round")),

                // ---- Toggles: switch on and every broadside (or hit) spends a charge ----
                Src(T(Buy(E(FirstAction, "keen_powder", LoadoutCategory.Buff, "Black Gunpowder",
                    "Switch on: +10 % hit chance and +10 % critical damage. One charge per broadside.",
                    "act_keen_powder", 100, false, false, 1f, 0f), 0, Currency.Pearls), true,
                    e => { e.HitBonus = 0.1f; e.CritDamage = 0.1f; }), "Cauldron of Aruba, bonus maps"),
                T(Buy(E(31, "scatter_charge", LoadoutCategory.Buff, "Hailstorm",
                    "Switch on: +10 % hit chance, -20 % range. One charge per broadside.",
                    "act_scatter_charge", 100, false, false, 1f, 0f), 4, Currency.Pearls), true,
                    e => { e.HitBonus = 0.1f; e.RangeMul = 0.8f; }),
                Src(T(Buy(E(32, "bronze_plates", LoadoutCategory.Buff, "Agwe's Armor Plates",
                    "Switch on: +10 % damage prevention. One plate per hit taken.",
                    "act_bronze_plates", 100, false, false, 1f, 0f), 0, Currency.Pearls), false,
                    e => { e.TakenMul = 0.9f; }), "Cauldron of Aruba, bonus maps"),

                // ---- Used items ----
                Fx(Stack(Buy(E(33, "hawkeye_lens", LoadoutCategory.Buff, "Eye of Precision",
                    "+2 % critical hit chance for 60 s. Stacks up to 5.", "act_hawkeye_lens",
                    5, false, false, 10f, 60f), 150, Currency.Pearls), 5), e => { e.CritChance = 0.02f; }),
                Src(Fx(Buy(E(34, "red_fury", LoadoutCategory.Buff, "Bloodlust",
                    "Every hit is critical for 45 s, but every hit you take is critical too.",
                    "act_red_fury", 2, false, false, 120f, 45f), 0, Currency.Pearls),
                    e => { e.CritChance = 1f; e.TakenMul = 1.5f; }), "Bonus maps, events"),
                Src(Fx(Buy(E(35, "reckless_charge", LoadoutCategory.Buff, "Recklessness",
                    "+100 % critical damage for 60 s, but -50 % damage prevention.",
                    "act_reckless", 2, false, false, 120f, 60f), 0, Currency.Pearls),
                    e => { e.CritDamage = 1f; e.TakenMul = 1.5f; }), "Events"),
                Grp(Fx(Buy(E(36, "gale_stone", LoadoutCategory.Buff, "Swiftstone",
                    "+25 % speed for 10 s.", "act_gale_stone", 5, false, false, 30f, 10f), 150, Currency.Pearls),
                    e => { e.SpeedMul = 1.25f; }), "speed"),
                Grp(Fx(Buy(E(37, "tempest_stone", LoadoutCategory.Buff, "Stone of Storms",
                    "+25 % speed for 15 s.", "act_tempest_stone", 3, false, false, 30f, 15f), 250, Currency.Pearls),
                    e => { e.SpeedMul = 1.25f; }), "speed"),
                Fx(Stack(Buy(E(38, "votive_lantern", LoadoutCategory.Buff, "Candle",
                    "+5 % XP for 3 min. Up to 5 candles burn at once (+25 %).", "act_votive_lantern",
                    5, false, false, 10f, 180f), 200, Currency.Pearls), 5), e => { e.XpMul = 1.05f; }),
                Fx(Buy(E(39, "lucky_figurehead", LoadoutCategory.Buff, "Snowman",
                    "+25 % XP for 5 min.", "act_lucky_figurehead", 2, false, false, 30f, 300f), 250, Currency.Pearls),
                    e => { e.XpMul = 1.25f; }),
                Src(Fx(Buy(E(40, "tide_hourglass", LoadoutCategory.Buff, "The Hour Glass",
                    "Resets every item cooldown except rockets; +20 % cannon damage, +20 % speed and +50 % repair for 30 min.",
                    "act_hourglass", 1, false, false, 5400f, 1800f), 0, Currency.Pearls),
                    e => { e.ResetCooldowns = true; e.DamageMul = 1.2f;
                           // The Hour Glass takes Cooldown 5400 s (90 min) and Duration 1800 s (30
                           // min, as its text says) from E's last two arguments. Src then sets
                           // Rare and zeroes the price again, although Buy already passed 0.
                           e.SpeedMul = 1.2f; e.RepairMul = 1.5f; }), "Events"),
                Grp(HealFlat(Buy(E(41, "menders_draught", LoadoutCategory.Item, "Triton's Blessing",
                    "Mends 2,500 hull at once.", "act_draught", 5, false, false, 60f),
                    500, Currency.Pearls), 2500), "heal"),
                Grp(HealFlat(Buy(E(42, "menders_tonic", LoadoutCategory.Item, "Triton's Benevolence",
                    "Mends 5,000 hull at once.", "act_tonic", 3, false, false, 60f),
                    1250, Currency.Pearls), 5000), "heal"),
                Src(Grp(HealFlat(Buy(E(43, "menders_elixir", LoadoutCategory.Item, "Triton's Crown",
                    "Mends 7,500 hull at once.", "act_elixir", 1, false, false, 60f),
                    0, Currency.Pearls), 7500), "heal"), "Events, chests"),
                Src(Fx(Buy(E(44, "master_kit", LoadoutCategory.Item, "Behemoth Repair Staff",
                    "Repairs the whole hull at once. Not in or just after combat.",
                    "act_master_kit", 1, false, false, 3600f, 0f), 0, Currency.Pearls),
                    e => { e.FullRepair = true; }), "Events, battle ranks"),
                Grp(Tgt(Fx(Buy(E(45, "thunder_rocket", LoadoutCategory.Item, "Skyfire",
                    "A war rocket: 550-600 damage, range 96 m. Rockets share one 10 s reload.",
                    "act_thunder_rocket", 5, false, false, 10f, 0f), 150, Currency.Pearls),
                    e => { e.RocketDamage = 575f; e.Range = 96f; }), ActionTarget.Enemy), "rocket"),
                Tgt(Fx(Buy(E(46, "frostbolt_rocket", LoadoutCategory.Item, "Elmo's Fire",
                    "For 20 s the target sails 30 % slower, takes 10 % more damage and reloads 10 % slower. Range 60 m.",
                    "act_frostbolt", 5, false, false, 20f, 20f), 500, Currency.Pearls),
                    e => { e.TargetSlow = 0.7f; e.TargetTakenMul = 1.1f; e.TargetReloadMul = 1.1f; e.Range = 60f; }),
                    ActionTarget.Enemy),
                Src(Tgt(Fx(Buy(E(47, "fog_pot", LoadoutCategory.Item, "Smoke Bomb",
                    "Smothers the target for 7 s: it cannot sail or fire, and takes almost no damage. Your escape.",
                    "act_fog_pot", 2, false, false, 180f, 7f), 0, Currency.Pearls),
                    e => { e.TargetStun = true; e.TargetSlow = 0.1f; e.TargetTakenMul = 0.01f; }), ActionTarget.Enemy), "Bonus maps, events"),
                Src(Fx(Buy(E(48, "seeker_mine", LoadoutCategory.Item, "Homing Mine",
                    "3,500 damage shared between every NPC ship within 45 m of you.", "act_seeker_mine",
                    3, false, false, 5f, 0f), 0, Currency.Pearls),
                    e => { e.MineDamage = 3500f; e.MineRadius = 45f; }), "Events"),
                Src(Tgt(Fx(Buy(E(49, "hunters_mark", LoadoutCategory.Item, "Lost Love",
                    "For 5 min an NPC ship takes 40 % more damage from everyone (not admirals).",
                    "act_hunters_mark", 2, false, false, 300f, 300f), 0, Currency.Pearls),
                    e => { e.TargetTakenMul = 1.4f; }), ActionTarget.Enemy), "Events"),
                Src(Tgt(HealFlat(Buy(E(50, "healers_blessing", LoadoutCategory.Item, "Asklepios' Talent",
                    "Mends 15,000 of the selected captain's hull.", "act_healers_blessing",
                    2, false, false, 180f, 0f), 0, Currency.Pearls), 15000), ActionTarget.Ally), "Events"),
                Tgt(Fx(Buy(E(51, "oath_of_brothers", LoadoutCategory.Buff, "Brothers in Arms",
                    "The selected captain gets +10 % hit chance and +5 % damage prevention for 3 min.",
                    "act_oath", 2, false, false, 30f, 180f), 60, Currency.Pearls),
                    e => { e.HitBonus = 0.1f; e.TakenMul = 0.95f; }), ActionTarget.Ally),
                Tgt(Fx(Buy(E(52, "mercys_banner", LoadoutCategory.Buff, "Companion of Mercy",
                    "The selected captain gets +10 % cannon damage and +5 % dodge for 3 min.",
                    "act_mercy", 2, false, false, 30f, 180f), 60, Currency.Pearls),
                    e => { e.DamageMul = 1.1f; e.TakenMul = 0.95f; }), ActionTarget.Ally),
                Fx(Buy(E(TortugaLight, "tortuga_light", LoadoutCategory.Buff, "Tortuga Light",
                    "A smuggler's lantern hides your ship for 30 min: NPCs and other captains lose sight of you. Firing or logging out puts it out.",
                    "act_tortuga_light", 2, false, false, 120f, 1800f), 60, Currency.Pearls),
                    e => { e.Stealth = true; }),
                Fx(Buy(E(TeleportCompass, "teleport_compass", LoadoutCategory.Item, "Teleport Compass",
                    "Opens the sea chart: pick a map, a rune aura gathers round your ship for 10 s, then takes it there. 5 min cooldown. Sinking cancels it.",
                    "act_teleport", 2, false, false, 300f, 0f), 40, Currency.Pearls),
                    e => { e.TeleportDelay = 10f; }),
                Fx(E(AdminTortugaLight, "admin_tortuga_light", LoadoutCategory.Buff, "Admin Tortuga Light",
                    "Admins only. Hidden from NPCs and other captains with no time limit; use again to show yourself. Firing or logging out puts it out.",
                    "act_admin_tortuga", 0, true, false, 1f, 10000000f),
                    e => { e.Stealth = true; e.AdminOnly = true; }),

                // ---- Pearl ammunition ----
                Epp(A(56, "shrapnel", "Shrapnel Ammunition", "A shell packed with shrapnel: 85 damage. Elite points +100 %.", "ammo_shrapnel", 0, 85, true, 14, "shrapnel", Currency.Pearls)),
                Crit(Epp(A(57, "reinforced_explosive", "Reinforced Explosive Ammunition", "75 damage and +4 % critical hit chance. Elite points +100 %.", "ammo_reinforced_explosive", 0, 75, true, 12, "explosive", Currency.Pearls)), 0.04f),
                Epp(A(58, "upgraded_explosive", "Upgraded Explosive Ammunition", "A bigger charge: 80 damage. Elite points +100 %.", "ammo_upgraded_explosive", 0, 80, true, 12, "explosive", Currency.Pearls)),
                Epp(A(59, "upgraded_shrapnel", "Upgraded Shrapnel Ammunition", "95 damage. Elite points +100 %.", "ammo_upgraded_shrapnel", 0, 95, true, 18, "shrapnel", Currency.Pearls)),
                Dot(A(60, "ice", "Ice Ammunition", "120 damage, then the ice bites: 10 damage every 4 s, 3 times. Elite points +100 %.", "ammo_ice", 0, 120, true, 30, "ice", Currency.Pearls), 10, 3, 4f, 0f),
                Epp(A(61, "marauder", "Marauder Ammunition", "A raider's favourite: 120 damage. Elite points +100 %.", "ammo_marauder", 0, 120, true, 30, "explosive", Currency.Pearls)),
                Crit(Epp(A(62, "hard_boiled", "Hard Boiled Ammunition", "120 damage and +6 % critical hit chance. Elite points +100 %.", "ammo_hard_boiled", 0, 120, true, 32, "explosive", Currency.Pearls)), 0.06f),
                Crit(Epp(A(63, "crystal_rounds", "Crystal Rounds", "125 damage and +3 % critical hit chance. Elite points +100 %.", "ammo_crystal_rounds", 0, 125, true, 32, "explosive", Currency.Pearls)), 0.03f),
                Reload(Epp(A(64, "depth_charge", "Depth Charge Ammunition", "250 damage, but the guns reload 2 s + 10 % slower. Elite points +100 %.", "ammo_depth_charge", 0, 250, true, 60, "explosive", Currency.Pearls)), 2f, 0.10f),
                Dot(A(65, "kraken_poison", "Kraken Poison Ammunition", "60 damage, then poison: 15 damage every 3 s, 4 times. Elite points +100 %.", "ammo_kraken_poison", 0, 60, true, 16, "confetti", Currency.Pearls), 15, 4, 3f, 0f),
                Dot(A(66, "pyre", "Pyre Ammunition", "50 damage, then fire: 10 damage every 3 s, 4 times. Elite points +100 %.", "ammo_pyre", 0, 50, true, 12, "heated", Currency.Pearls), 10, 4, 3f, 0f),
                Epp(A(67, "skull", "Skull Ammunition", "60 damage. Elite points +100 %.", "ammo_skull", 0, 60, true, 10, "skull", Currency.Pearls)),
                Epp(A(68, "bloodfyre", "Bloodfyre Ammunition", "120 damage. Elite points +100 %.", "ammo_bloodfyre", 0, 120, true, 30, "heated", Currency.Pearls)),
                Epp(A(69, "shell_shock", "Shell Shock Ammunition", "75 damage. Elite points +100 %.", "ammo_shell_shock", 0, 75, true, 12, "explosive", Currency.Pearls)),
                Epp(A(70, "aer", "Aer Ammunition", "Ammunition of the air: 100 damage. Elite points +100 %.", "ammo_aer", 0, 100, true, 20, "confetti", Currency.Pearls)),
                Epp(A(71, "aqua", "Aqua Ammunition", "Ammunition of the water: 100 damage. Elite points +100 %.", "ammo_aqua", 0, 100, true, 20, "burning_ice", Currency.Pearls)),
                Epp(A(72, "ignis", "Ignis Ammunition", "Ammunition of fire: 100 damage. Elite points +100 %.", "ammo_ignis", 0, 100, true, 20, "heated", Currency.Pearls)),
                Epp(A(73, "terra", "Terra Ammunition", "Ammunition of the earth: 100 damage. Elite points +100 %.", "ammo_terra", 0, 100, true, 20, "stone", Currency.Pearls)),
                Src(Epp(A(74, "pumpkin", "Pumpkin Ammunition", "A festive shot: 75 damage. Elite points +100 %.", "ammo_pumpkin", 0, 75, true, 0, "confetti", Currency.Pearls)), "Events"),
                Src(Epp(A(75, "snow", "Snow Ammunition", "A winter shot: 75 damage. Elite points +100 %.", "ammo_snow", 0, 75, true, 0, "burning_ice", Currency.Pearls)), "Events"),
                Src(Epp(A(76, "soccer", "Soccer Ammunition", "A sporting shot: 75 damage. Elite points +100 %.", "ammo_soccer", 0, 75, true, 0, "stone", Currency.Pearls)), "Events"),
                Src(Epp(A(77, "upgraded_soccer", "Upgraded Soccer Ammunition", "120 damage. Elite points +100 %.", "ammo_upgraded_soccer", 0, 120, true, 0, "stone", Currency.Pearls)), "Events"),
                Src(Epp(A(78, "heartbreaker", "Heartbreaker Ammunition", "90 damage. Elite points +100 %.", "ammo_heartbreaker", 0, 90, true, 0, "confetti", Currency.Pearls)), "Events"),
                Src(Epp(A(79, "rift", "Rift Ammunition", "120 damage. Elite points +100 %.", "ammo_rift", 0, 120, true, 0, "confetti", Currency.Pearls)), "Events"),
                Src(Epp(A(80, "scrap", "Scrap Ammunition", "Salvaged iron: 80 damage. Elite points +100 %.", "ammo_scrap", 0, 80, true, 0, "splinter", Currency.Pearls)), "The black market"),
                Src(Epp(A(81, "voodoo", "Voodoo Ammunition", "75 damage. Elite points +100 %.", "ammo_voodoo", 0, 75, true, 0, "confetti", Currency.Pearls)), "Treasure chests"),
                Src(Epp(A(82, "voodoo_blast", "Voodoo Blast Ammunition", "100 damage. Elite points +100 %.", "ammo_voodoo_blast", 0, 100, true, 0, "confetti", Currency.Pearls)), "Events"),
                Src(Epp(A(83, "voodoo_doom", "Voodoo Doom Ammunition", "50 damage. Against a voodoo shield 40 % goes straight into the hull. Elite points +100 %.", "ammo_voodoo_doom", 0, 50, true, 0, "confetti", Currency.Pearls)), "Events"),
                Src(Epp(A(84, "soul_eater", "Soul Eater Ammunition", "60 damage. Elite points +100 %.", "ammo_soul_eater", 0, 60, true, 0, "confetti", Currency.Pearls)), "Events"),
                Src(Epp(A(85, "lava", "Lava Ammunition", "Molten rock: 250 damage. Elite points +100 %.", "ammo_lava", 0, 250, true, 0, "heated", Currency.Pearls)), "Events"),

                // ---- Repair ammunition (only `repair` cannons fire it, and each ball that lands repairs the mate's hull) ----
                Repair(A(86, "repair_ammo", "Repair Ammunition", "For repair cannons only: each ball that lands repairs your mate's hull.", "ammo_repair", 0, 0, false, 40, "repair"), 1f),
                Repair(Epp(A(87, "repair_ammo_2", "Level 2 Repair Ammunition", "For repair cannons only: repairs 50 % more than Repair Ammunition. Elite points +100 %.", "ammo_repair_2", 0, 0, true, 10, "repair", Currency.Pearls)), 1.5f),

                // ---- More first-action specialists ----
                Src(T(Buy(E(88, "dragon_powder", LoadoutCategory.Buff, "Dragon Powder",
                    "Switch on: +15 % hit chance and +15 % critical damage. One charge per broadside.",
                    "act_dragon_powder", 0, false, false, 1f, 0f), 0, Currency.Pearls), true,
                    e => { e.HitBonus = 0.15f; e.CritDamage = 0.15f; }), "Events, bonus maps"),
                T(Buy(E(89, "windstorm", LoadoutCategory.Buff, "Windstorm",
                    "Switch on: +33 % range, -15 % hit chance. One charge per broadside.",
                    "act_windstorm", 0, false, false, 1f, 0f), 5, Currency.Pearls), true,
                    e => { e.HitBonus = -0.15f; e.RangeMul = 1.33f; }),
                Src(T(Buy(E(90, "coated_plates", LoadoutCategory.Buff, "Coated Armor Plates",
                    "Switch on: +5 % dodge. One plate per hit taken; works with other plates.",
                    "act_coated_plates", 0, false, false, 1f, 0f), 0, Currency.Pearls), false,
                    e => { e.TakenMul = 0.95f; }), "Events"),
                T(Buy(E(91, "super_plates", LoadoutCategory.Buff, "Super Armor Plates",
                    "Switch on: +10 % damage prevention. One plate per hit taken.",
                    "act_super_plates", 0, false, false, 1f, 0f), 200, Currency.Pearls), false,
                    e => { e.TakenMul = 0.9f; }),

                // ---- More rockets and used items ----
                Src(Grp(Tgt(Fx(Buy(E(92, "lionsfire", LoadoutCategory.Item, "Lionsfire",
                    "A heavy rocket for NPC ships: 2,800 damage, range 96 m. Rockets share one 10 s reload.",
                    "act_lionsfire", 0, false, false, 10f, 0f), 0, Currency.Pearls),
                    e => { e.RocketDamage = 2800f; e.Range = 96f; }), ActionTarget.Enemy), "rocket"),
                    "Boarding, events"),
                Src(Grp(Tgt(Fx(Buy(E(93, "dragonfire", LoadoutCategory.Item, "Dragonfire",
                    "A dragon's rocket: 3,200 damage at close range (30 m). Rockets share one 10 s reload.",
                    "act_dragonfire", 0, false, false, 10f, 0f), 0, Currency.Pearls),
                    e => { e.RocketDamage = 3200f; e.Range = 30f; }), ActionTarget.Enemy), "rocket"),
                    "Events"),
                Src(Grp(Fx(Buy(E(94, "stormforce", LoadoutCategory.Buff, "Stormforce",
                    "+35 % speed for 15 s.", "act_stormforce", 0, false, false, 30f, 15f), 0, Currency.Pearls),
                    e => { e.SpeedMul = 1.35f; }), "speed"), "Events"),
                Src(Grp(Fx(Buy(E(95, "pumpkin_power", LoadoutCategory.Buff, "Pumpkin Power",
                    "+35 % speed for 10 s.", "act_pumpkin_power", 0, false, false, 30f, 10f), 0, Currency.Pearls),
                    e => { e.SpeedMul = 1.35f; }), "speed"), "Events"),
                Src(Fx(Buy(E(96, "winter_lights", LoadoutCategory.Buff, "Winter Lights",
                    "+100 % elite points for 1 min.", "act_winter_lights", 0, false, false, 60f, 60f), 0, Currency.Pearls),
                    e => { e.ElpMul = 2f; }), "Events"),
                Src(Fx(Stack(Buy(E(97, "candle_2", LoadoutCategory.Buff, "Candle Level 2",
                    "+10 % XP and +10 % elite points for 3 min. Up to 5 burn at once.", "act_candle_2",
                    0, false, false, 10f, 180f), 0, Currency.Pearls), 5), e => { e.XpMul = 1.1f; e.ElpMul = 1.1f; }), "Events"),

                // ---- Voodoo family ----
                Grp(Vp(Buy(E(98, "ogoun_amulet", LoadoutCategory.Item, "Ogoun Amulet",
                    "Refills 1,500 of your voodoo shield. Amulets share a 30 s cooldown.",
                    "act_ogoun_amulet", 0, false, false, 30f, 0f), 250, Currency.Pearls), 1500), "amulet"),
                Grp(Vp(Buy(E(99, "agwe_amulet", LoadoutCategory.Item, "Agwe Amulet",
                    "Refills 3,750 of your voodoo shield. Amulets share a 30 s cooldown.",
                    "act_agwe_amulet", 0, false, false, 30f, 0f), 500, Currency.Pearls), 3750), "amulet"),
                Grp(Vp(Buy(E(100, "legba_amulet", LoadoutCategory.Item, "Legba Amulet",
                    "Refills 7,500 of your voodoo shield. Amulets share a 30 s cooldown.",
                    "act_legba_amulet", 0, false, false, 30f, 0f), 1250, Currency.Pearls), 7500), "amulet"),
                Src(Grp(Vp(Buy(E(101, "simbi_amulet", LoadoutCategory.Item, "Simbi Amulet",
                    "Refills 11,250 of your voodoo shield. Amulets share a 30 s cooldown.",
                    "act_simbi_amulet", 0, false, false, 30f, 0f), 0, Currency.Pearls), 11250), "amulet"), "Events"),
                Src(Grp(Vp(Buy(E(102, "taureau_amulet", LoadoutCategory.Item, "Taureau Amulet",
                    "Refills 15,000 of your voodoo shield. Amulets share a 30 s cooldown.",
                    "act_taureau_amulet", 0, false, false, 30f, 0f), 0, Currency.Pearls), 15000), "amulet"), "Events"),
                Src(Fx(Buy(E(103, "ogoun_blessing", LoadoutCategory.Buff, "Ogoun's Battle Blessing",
                    "Fills your voodoo shield and makes it 33 % stronger for 10 min. Not in combat.",
                    "act_ogoun_blessing", 0, false, false, 3600f, 600f), 0, Currency.Pearls),
                    e => { e.VpFull = true; e.VpMul = 1.33f; }), "Events"),
                Src(Fx(Buy(E(104, "blood_pact", LoadoutCategory.Item, "Blood Pact",
                    "Turns up to 20,000 of your voodoo shield into 1.25 times as much hull.",
                    "act_blood_pact", 0, false, false, 600f, 0f), 0, Currency.Pearls),
                    e => { e.PactVpToHp = 20000f; }), "Events"),
                Src(Fx(Buy(E(105, "voodoo_pact", LoadoutCategory.Item, "Voodoo Pact",
                    "Turns up to 20,000 of your hull into 1.25 times as much voodoo shield (never below 1 hull).",
                    "act_voodoo_pact", 0, false, false, 300f, 0f), 0, Currency.Pearls),
                    e => { e.PactHpToVp = 20000f; }), "Events"),
                Src(Tgt(Vp(Buy(E(106, "asklepios_curse", LoadoutCategory.Item, "Asklepios Curse",
                    "Refills 15,000 of the selected captain's voodoo shield.",
                    "act_asklepios_curse", 0, false, false, 180f, 0f), 0, Currency.Pearls), 15000), ActionTarget.Ally), "Events"),

                // ---- More harpoons ----
                Harpoon(Buy(E(CopperHarpoon, "harpoon_copper", LoadoutCategory.Harpoon, "Copper Harpoon",
                    "10 damage to a sea monster. One harpoon a throw.", "harpoon_copper", 200),
                    25, Currency.Gold), 10),
                Harpoon(Buy(E(108, "harpoon_lead", LoadoutCategory.Harpoon, "Lead Harpoon",
                    "25 damage to a sea monster. One harpoon a throw.", "harpoon_lead", 0),
                    50, Currency.Gold), 25),
                Harpoon(Buy(E(109, "harpoon_bronze", LoadoutCategory.Harpoon, "Bronze Harpoon",
                    "50 damage to a sea monster. One harpoon a throw.", "harpoon_bronze", 0),
                    100, Currency.Gold), 50),
                Src(Harpoon(Buy(E(110, "harpoon_steel", LoadoutCategory.Harpoon, "Steel Harpoon",
                    "500 damage to a sea monster. One harpoon a throw.", "harpoon_steel", 0),
                    0, Currency.Pearls), 500), "Events, bonus maps"),
                Src(Harpoon(Buy(E(111, "harpoon_damask", LoadoutCategory.Harpoon, "Damask Harpoon",
                    "1,200 damage to a sea monster. One harpoon a throw.", "harpoon_damask", 0),
                    0, Currency.Pearls), 1200), "Bonus maps"),
                Src(Harpoon(Buy(E(112, "harpoon_lava", LoadoutCategory.Harpoon, "Lava Harpoon",
                    "2,000 damage to a sea monster. One harpoon a throw.", "harpoon_lava", 0),
                    0, Currency.Pearls), 2000), "Events"),

                // ---- Jolly Roger Day ----
                Buy(E(113, "lion_key", LoadoutCategory.Material, "Lion Key",
                    "Opens one Lion Chest. Sold on Jolly Roger Day only (50 a day); Lion Keys stay yours for every Jolly Roger Day.",
                    "act_lion_key", 0), 150, Currency.Pearls),
                Src(Fx(E(114, "lion_chest", LoadoutCategory.Item, "Lion Chest",
                    "Open it with a Lion Key: Crystals, Super Armor Plates, Lionheart, Bloodlust, Unstoppable, Dragonfire, Triton's Crown, Mojo and more.",
                    "act_lion_chest", 0, false, false, 1f), e => { e.LionChest = true; }), "Jolly Roger Day: event ships, shipwrecks"),
                Src(Fx(Buy(E(115, "lionheart", LoadoutCategory.Buff, "Lionheart",
                    "+15 % cannon damage for 10 min.", "act_lionheart", 0, false, false, 2f, 600f), 0, Currency.Pearls),
                    e => { e.DamageMul = 1.15f; }), "Lion Chests"),
                Src(Fx(Buy(E(116, "bloodlust", LoadoutCategory.Buff, "Bloodlust",
                    "+10 % critical hit chance for 10 min.", "act_bloodlust", 0, false, false, 2f, 600f), 0, Currency.Pearls),
                    e => { e.CritChance = 0.1f; }), "Lion Chests"),
                Src(Fx(Buy(E(117, "unstoppable", LoadoutCategory.Buff, "Unstoppable",
                    "+15 % speed and 10 % less damage taken for 5 min.", "act_unstoppable", 0, false, false, 2f, 300f), 0, Currency.Pearls),
                    e => { e.SpeedMul = 1.15f; e.TakenMul = 0.9f; }), "Lion Chests"),
            };

            // Verifies the position rule after the table is built. A mismatch is only logged
            // through Debug.LogError; the entry stays where it is and nothing throws. For example,
            // inserting a new entry before FirstAction would put keen_powder at position 31 with
            // Index 30. That logs an error for it and for every entry after it, and code using a
            // constant would then read a different entry.
            for (var i = 0; i < All.Length; i++)
                if (All[i].Index != i)
                    Debug.LogError("[SeeFight3D] LoadoutCatalog: " + All[i].Id + " has index " + All[i].Index + " at position " + i);
        }

        /// <summary>
        /// Creates a non-ammunition entry. The optional flags default to false and the cooldown and
        /// duration to 0 seconds. It leaves price, currency, damage and group unset, so those come
        /// only from the wrappers. The start argument becomes StartCount: for example, Gunner's
        /// Grog starts with 3, and the toggles 30–32 start with 100.
        /// </summary>
        static LoadoutEntry E(int i, string id, LoadoutCategory c, string name, string desc, string icon, int start, bool unlimited = false, bool locked = false, float cooldown = 0f, float duration = 0f)
            => new LoadoutEntry
            {
                Index = i,
                Id = id,
                Category = c,
                Name = name,
                Description = desc,
                Icon = icon,
                StartCount = start,
                Unlimited = unlimited,
                Locked = locked,
                Cooldown = cooldown,
                Duration = duration
            };

        /// <summary>
        /// Only sets the Retired flag. The entry keeps its slot in All, so indices after it do not
        /// move. IsHarpoon rejects retired entries; IsAmmo and IsShot do not look at the flag, so
        /// retired ammunition at 28 and 29 still counts as ammunition there.
        /// </summary>
        static LoadoutEntry Retire(LoadoutEntry e)
        {
            e.Retired = true;
            return e;
        }

        /// <summary>
        /// Calls the given lambda on the entry and returns it. This is how effect fields without a
        /// dedicated wrapper get filled, such as DamageMul, TakenMul, SpeedMul, RocketDamage, Range
        /// and Stealth. The lambda runs at the nesting level where Fx sits, so a wrapper further
        /// out can still overwrite what it set.
        /// </summary>
        static LoadoutEntry Fx(LoadoutEntry e, System.Action<LoadoutEntry> set)
        {
            set(e);
            return e;
        }

        /// <summary>
        /// Sets the per-item price and its currency; A sets PricePer100 for ammunition instead. Buy
        /// must sit inside Src, never outside it, because Src zeroes PriceEach. For example, Eye of
        /// Precision (33) keeps 150 Pearls each, while Homing Mine (48) ends at 0 either way.
        /// </summary>
        static LoadoutEntry Buy(LoadoutEntry e, long each, Currency cur)
        {
            e.PriceEach = each;
            e.PriceCurrency = cur;
            return e;
        }

        /// <summary>
        /// Tags entries with a shared group string. The shown values are "speed" (36, 37, 94, 95),
        /// "heal" (41–43), "rocket" (45, 92, 93) and "amulet" (98–102). These match the
        /// descriptions that speak of a shared reload or cooldown. Elmo's Fire (46) is a
        /// rocket-style item without the tag.
        /// </summary>
        static LoadoutEntry Grp(LoadoutEntry e, string group)
        {
            e.Group = group;
            return e;
        }

        /// <summary>
        /// Sets who the action targets. Enemy is used for 45, 46, 47, 49, 92 and 93; Ally is used
        /// for 50, 51, 52 and 106. Entries without Tgt keep whatever default LoadoutEntry gives
        /// Target.
        /// </summary>
        static LoadoutEntry Tgt(LoadoutEntry e, ActionTarget t)
        {
            e.Target = t;
            return e;
        }

        /// <summary>
        /// Sets how many copies may run at once. Only 33, 38 and 97 use it, each with 5; for Candle
        /// (38) that is 5 × 5 % = +25 % XP, as its description says.
        /// </summary>
        static LoadoutEntry Stack(LoadoutEntry e, int max)
        {
            e.MaxStack = max;
            return e;
        }

        static LoadoutEntry Heal(LoadoutEntry e, float fraction)
        {
            e.HealFraction = fraction;
            return e;
        }

        /// <summary>
        /// Stores a fixed amount of hull to mend: 2,500, 5,000 and 7,500 for 41–43, and 15,000 for
        /// the ally-targeted entry 50.
        /// </summary>
        static LoadoutEntry HealFlat(LoadoutEntry e, float amount)
        {
            e.HealFlat = amount;
            return e;
        }

        /// <summary>
        /// Stores a fixed voodoo-shield refill. The amulets 98–102 use 1,500, 3,750, 7,500, 11,250
        /// and 15,000, and Asklepios Curse (106) uses 15,000 on an ally.
        /// </summary>
        static LoadoutEntry Vp(LoadoutEntry e, float amount)
        {
            e.VpHeal = amount;
            return e;
        }

        /// <summary>
        /// Stores damage per throw against sea monsters. IsHarpoon requires this to be above 0, so
        /// the retired harpoons 5 and 6, which never pass through here, are excluded twice over.
        /// The shown values run from 10 (Copper, 107) to 2,000 (Lava, 112).
        /// </summary>
        static LoadoutEntry Harpoon(LoadoutEntry e, float dmg)
        {
            e.HarpoonDamage = dmg;
            return e;
        }

        /// <summary>A toggle: spends a charge per broadside when <paramref name="volley"/> is set,
        /// otherwise per hit taken.</summary>
        static LoadoutEntry T(LoadoutEntry e, bool volley, System.Action<LoadoutEntry> set)
        {
            // Exactly one of OnVolley and OnHit ends up true. The armor plates 32, 90 and 91 pass
            // false, so they spend on hits taken.
            e.Toggle = true;
            e.OnVolley = volley;
            e.OnHit = !volley;
            // Forces Duration to 0 after E, so E's duration argument has no effect on toggles. The
            // set lambda runs last and could still change Duration.
            e.Duration = 0f;
            set(e);
            return e;
        }

        /// <summary>Elite points +100 %.</summary>
        static LoadoutEntry Epp(LoadoutEntry e)
        {
            // Stored as a fraction, so 1 means +100 %. Dot writes the same value, so
            // damage-over-time ammunition gets the bonus without Epp.
            e.ElpBonus = 1f;
            return e;
        }

        static LoadoutEntry Burning(LoadoutEntry e)
        {
            e.Burns = true;
            return e;
        }

        /// <summary>Very rarely available.</summary>
        static LoadoutEntry RareAmmo(LoadoutEntry e)
        {
            // Only Flare (27) calls this. Src sets the same Rare flag on every sourced entry, so
            // Rare alone does not single out Flare.
            e.Rare = true;
            return e;
        }

        /// <summary>Not sold in the shop: where it is found instead. Both prices go to 0.</summary>
        static LoadoutEntry Src(LoadoutEntry e, string source)
        {
            // Because this zeroes PriceEach and PricePer100, any price set by A or an inner Buy is
            // discarded. For example, Pumpkin Ammunition (74) is built with PricePer100 0 anyway,
            // and a Buy placed outside Src would restore a price. It also sets Rare.
            e.Rare = true;
            e.Source = source;
            e.PricePer100 = 0;
            e.PriceEach = 0;
            return e;
        }

        /// <summary>Ammunition that adds to every shot's critical hit chance.</summary>
        static LoadoutEntry Crit(LoadoutEntry e, float bonus)
        {
            // Stores a fraction added to critical hit chance. The values are 0.04 for 57, 0.06 for
            // 62 and 0.03 for 63, matching the +4 %, +6 % and +3 % in their texts.
            e.CritBonus = bonus;
            return e;
        }

        /// <summary>Ammunition that changes the guns' reload time: +<paramref name="add"/> seconds,
        /// then pct is a percentage of the result.</summary>
        static LoadoutEntry Reload(LoadoutEntry e, float add, float pct)
        {
            // Only Depth Charge (64) uses this, storing 2 s and 0.10 to match its "2 s + 10 %"
            // text.
            e.ReloadAdd = add;
            e.ReloadPct = pct;
            return e;
        }

        /// <summary>Ammunition for repair cannons: each ball that lands repairs the mate's hull.</summary>
        static LoadoutEntry Repair(LoadoutEntry e, float mul)
        {
            // Stores a repair multiplier: 1 for 86 and 1.5 for 87, the "50 % more" of level 2.
            // IsShot treats any entry with this above 0 as not a shot.
            e.RepairAmmo = mul;
            return e;
        }

        /// <summary>
        /// Stores the follow-up damage pattern. For Burning Ice (24), that is 12 damage × 3 ticks
        /// every 4 s, or 36 extra damage across 12 s, with a 0.1 freeze chance. The other callers
        /// (60, 65, 66) pass a freeze chance of 0.
        /// </summary>
        static LoadoutEntry Dot(LoadoutEntry e, float dmg, int ticks, float interval, float freeze)
        {
            e.DotDamage = dmg;
            e.DotTicks = ticks;
            e.DotInterval = interval;
            e.FreezeChance = freeze;
            e.ElpBonus = 1f;   // every special ammunition doubles elite points
            return e;
        }

        /// <summary>
        /// Creates an ammunition entry (Category Ammo) priced per 100 rounds. Currency defaults to
        /// Gold, which is why the five entries in GoldAmmo pass none. A never sets Cooldown,
        /// Duration or PriceEach. Elite only records the flag; the elite-point bonus comes from Epp
        /// or Dot.
        /// </summary>
        static LoadoutEntry A(int i, string id, string name, string desc, string icon, int start, float damage, bool elite, long pricePer100, string fx, Currency cur = Currency.Gold, bool unlimited = false)
            => new LoadoutEntry
            {
                Index = i,
                Id = id,
                Category = LoadoutCategory.Ammo,
                Name = name,
                Description = desc,
                Icon = icon,
                StartCount = start,
                Damage = damage,
                Elite = elite,
                Unlimited = unlimited,
                PricePer100 = pricePer100,
                PriceCurrency = cur,
                Fx = fx
            };

        /// <summary>Catalogue index of an item id, or -1.</summary>
        public static int IndexOf(string id)
        {
            // A linear scan using C#'s ordinal, case-sensitive string equality, returning the
            // first match. The result is a position in All, and it equals the entry's Index only
            // when the constructor check logged nothing. IsAmmo and IsHarpoon turn the -1 into
            // false.
            for (var i = 0; i < All.Length; i++)
                if (All[i].Id == id)
                    return i;
            return -1;
        }

        /// <summary>
        /// Checks the range first, so -1 from IndexOf or any out-of-range value yields false
        /// instead of an IndexOutOfRangeException. Ammunition sits at 0–3, 23–29 and 56–87.
        /// </summary>
        public static bool IsAmmo(int i) => i >= 0 && i < All.Length && All[i].Category == LoadoutCategory.Ammo;

        /// <summary>
        /// Ammunition minus the repair rounds. Only 86 and 87 have RepairAmmo set above 0 by
        /// Repair, so they fail this test while remaining ammunition for IsAmmo.
        /// </summary>
        public static bool IsShot(int i) => IsAmmo(i) && All[i].RepairAmmo <= 0f;

        /// <summary>
        /// True for 4 and 107–112. Entries 5 and 6 fail the test through Retired and through
        /// HarpoonDamage never being set by Harpoon.
        /// </summary>
        public static bool IsHarpoon(int i) => i >= 0 && i < All.Length
            && All[i].Category == LoadoutCategory.Harpoon && All[i].HarpoonDamage > 0 && !All[i].Retired;

        /// <summary>
        /// These tuning values and the ones after them are not read anywhere in this class; their
        /// names and the entry descriptions are their only link to the table.
        /// </summary>
        public const float RepairPerSecond = 40f;
        public const float RepairSeconds = 6f;
        public const float RepairCooldown = 20f;
        public const float RepairFraction = 0.08f;
        /// <summary>
        /// 0.04 matches the "+4 % of max hull" text of the retired Repair Kit (7).
        /// </summary>
        public const float RepairKitFraction = 0.04f;
        /// <summary>
        /// 0.0025 per second over Shipwright's Blessing's 30 s Duration comes to 0.075, the 7.5 %
        /// implied by its "0.25 % per second for 30 s" text.
        /// </summary>
        public const float BlessingFractionPerSecond = 0.0025f;
        /// <summary>
        /// RepairPlanks 2 and RepairCloth 1 match the "Repairs use 2" and "Repairs use 1" texts of
        /// Oak Planks (18) and Sailcloth (19).
        /// </summary>
        public const int RepairPlanks = 2;
        public const int RepairCloth = 1;
        public const float PassiveRepairFraction = 0.015f;
        public const float PassiveRepairCalm = 6.0f;
        /// <summary>
        /// BoardMaxHull and the two chance limits are fractions in 0–1, with 0.15 below 0.90.
        /// BoardCooldownPlayer is four times BoardCooldown (60 s against 15 s). BoardPlayerLootCap
        /// is a long, like the price fields.
        /// </summary>
        public const float BoardRange = 26f;
        public const float BoardMaxHull = 0.40f;
        public const float BoardCooldown = 15f;
        public const float BoardCooldownPlayer = 60f;
        public const float BoardBaseBonus = 10f;
        public const float BoardMinChance = 0.15f;
        public const float BoardMaxChance = 0.90f;
        public const float BoardPlayerLoot = 0.02f;
        public const long BoardPlayerLootCap = 50000;
        public const int BoardRope = 1;
        /// <summary>
        /// 85 matches the range in the retired Powder Rocket and Fire Rocket texts. The newer
        /// rockets carry their own Range through Fx instead: 96 for 45 and 92, 30 for 93, and 60
        /// for 46.
        /// </summary>
        public const float RocketRange = 85f;

        /// <summary>The Repair Ammunition pair: `repair` cannons fire these and each ball that lands
        /// repairs your mate's hull.</summary>
        public const int RepairAmmo1 = 86;
        /// <summary>
        /// Must equal the Index of the level 2 Repair entry in All, just as RepairAmmo1 must match
        /// 86.
        /// </summary>
        public const int RepairAmmo2 = 87;
        /// <summary>
        /// All references this constant before its declaration, which C# allows for consts. The
        /// position check in the static constructor guards that 107 is where Copper Harpoon lands.
        /// </summary>
        public const int CopperHarpoon = 107;
        /// <summary>A harpoon reaches 30 m and reloads in 6 s.</summary>
        public const float HarpoonRange = 30f;
        /// <summary>
        /// 6 s, next to the 30 m range above. Neither is read in this class.
        /// </summary>
        public const float HarpoonReload = 6f;

        /// <summary>
        /// Lists indices 0, 1, 2, 3 and 23, all built by A with its default Gold currency. Hollow's
        /// 23 makes this a list rather than a contiguous range. As a static field initializer, it
        /// is assigned before the static constructor body runs.
        /// </summary>
        public static readonly int[] GoldAmmo = { Chain, Stone, Splinter, Fire, Hollow };
    }
}
