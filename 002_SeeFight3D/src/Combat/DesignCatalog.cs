using System.Collections.Generic;
using UnityEngine;

namespace SeeFight3D.Combat
{
    /// <summary>A hull design. ONE CODE PATH for every design: elites interpolate their
    /// damage bonus linearly from their unlock level up to elite level 30; event and admin
    /// designs have fixed bonuses. Client, server and HUD read this list.</summary>
    public sealed class DesignDef
    {
        public string Id, Name, Description, Icon, Visual;
        public DesignKind Kind;
        public int EliteLevel;                // elites only: the level it unlocks
        public Currency Currency;             // how it is bought in the shop
        public long Price;

        // The bonus: elites interpolate Dmg0->Dmg1 over levels; events are flat.
        public float Dmg0;                    // 0.006 per elite level / flat for events
        /// <summary>
        /// Any Dmg1 not above Dmg0 makes the bonus flat as well, not only 0.
        /// </summary>
        public float Dmg1;                    // 0 = flat: Dmg0 applies regardless of elite level
        public float Hp;                      // bonus_hp added to the loadout's hull cap
        public float VsEvent;                 // extra damage multiplier vs event ships
        public string AmmoAffinity;           // ammo id this design boosts ("hollow", "flare"...)
        public float AmmoBonus;               // extra damage multiplier for that ammo
        public float SpeedKn;                 // top speed in knots (admins)
        public float HullTotal;               // total hull of the ship (admins)

        /// <summary>Elite damage multiplier at a given elite level: the linear
        /// interpolation between the two elite design points, clamped between the
        /// unlock level and 30.</summary>
        public float DamageBonus(int eliteLevel)
        {
            // Non-elites and flat elites return Dmg0 whatever the level.
            if (Kind != DesignKind.Elite || Dmg1 <= Dmg0) return Dmg0;
            // InverseLerp clamps, so a level below the unlock gives Dmg0 and above 30 gives Dmg1.
            // For elite 10 at level 20: t = 0.5, bonus = 0.06 + 0.01 = 0.07.
            float t = Mathf.InverseLerp(EliteLevel, 30f, eliteLevel);   // 0 at the unlock level, 1 at 30
            return Mathf.Lerp(Dmg0, Dmg1, t);
        }
    }

    public static class DesignCatalog
    {
        public const string Default = "elite_1";
        /// <summary>
        /// KnotsPerMs converts metres per second to knots: 10 m/s is 19.4 kn.
        /// </summary>
        public const float AdminSpeedKn = 100f, AdminHull = 1e7f, KnotsPerMs = 1.94f;

        private static DesignDef[] _all;
        /// <summary>
        /// Built once on first access and cached; All[0] is always elite_1, which Get relies on as
        /// its fallback.
        /// </summary>
        public static DesignDef[] All { get { return _all ?? (_all = Build()); } }

        public const int EliteSeries = 26;           // elite_1 .. elite_26
        private static DesignDef[] Build()
        {
            var list = new List<DesignDef>();
            // ELITE SERIES: each hull's design unlocks at its elite level; the bonus rises
            // by 0.006 per level.
            for (int lvl = 1; lvl <= EliteSeries; lvl++)
                list.Add(new DesignDef
                {
                    Id = "elite_" + lvl, Name = "Elite " + lvl, Kind = DesignKind.Elite,
                    EliteLevel = lvl <= 1 ? 0 : lvl,                // unlocks AT the elite level; 1 = the starter
                    Currency = Currency.Gold, Price = 0,
                    Dmg0 = lvl == 1 ? 0f : 0.006f * lvl, Dmg1 = lvl == 1 ? 0f : 0.006f * lvl + 0.02f,
                    Hp = lvl == 1 ? 0f : 25f * lvl,
                    Visual = "Designs/Visual_elite_" + lvl,
                    Description = EliteText(lvl),
                });
            list.AddRange(Events);
            return list.ToArray();
        }

        /// <summary>Lore blurbs per elite; elites not yet authored read as the series voice.</summary>
        private static string EliteText(int n)
        {
            switch (n)
            {
                case 1:  return "The captain's first Elite. Comes with the ship.";
                case 14: return "Iron spikes along the gunwales. Elite level 14.";
                case 15: return "Single great sail and a bow chaser. Elite level 15.";
                case 17: return "Spiked hull, white canvas. Elite level 17.";
                case 18: return "One sail, twin bow cannons, spiked flanks. Elite level 18.";
                case 20: return "Heavy spiked hull. Elite level 20.";
                case 21: return "Black and gold, a crown on the canvas. Elite level 21.";
                case 23: return "Spiked hull in the colours of the deep. Elite level 23.";
                case 24: return "Crowned one-sail flagship. Elite level 24.";
                case 25: return "Red Redemption: blood-red sails. Elite level 25.";
                case 26: return "Sanguis Regalis: the crowned red flagship. The summit of the elite.";
                default: return "Elite design of the " + Ordinal(n) + " elite rank.";
            }
        }

        public static DesignDef Get(string id)
        {
            foreach (var d in All) if (d.Id == id) return d;
            // Unknown or null ids fall back to the elite_1 starter, never null, so callers get a
            // zero bonus instead of a crash.
            return All[0];
        }

        /// <summary>Total damage multiplier a profile's active design grants with
        /// the given ammo: the elite interpolation + the design's ammo affinity.</summary>
        public static float DamageBonus(SeeFight3D.Net.Profiles.ProfileData p, string ammoId)
        {
            // Through Get, an unset or unknown active design resolves to elite_1.
            var d = Get(p.activeDesign);
            float b = d.DamageBonus(p.eliteLevel);
            // The ammo bonus is added to the design bonus, not multiplied: Skull & Bones with
            // flare gives 0.10 + 0.20 = 0.30.
            if (!string.IsNullOrEmpty(d.AmmoAffinity) && d.AmmoAffinity == ammoId)
                b += d.AmmoBonus;
            return b;
        }

        /// <summary>bonus_hp of the active design, added to the loadout's hull cap.</summary>
        public static float BonusHp(SeeFight3D.Net.Profiles.ProfileData p)
        { return Get(p.activeDesign).Hp; }

        /// <summary>Ownership check: elites by their unlock level, admin designs by the
        /// profile's admin role, all others by the profile's design list.</summary>
        public static bool Unlocked(SeeFight3D.Net.Profiles.ProfileData p, DesignDef d)
        {
            switch (d.Kind)
            {
                case DesignKind.Elite: return p.eliteLevel >= d.EliteLevel;
                case DesignKind.Admin: return SeeFight3D.Net.Profiles.AdminCatalog.IsAdmin(p);
                default: return p.designs.Contains(d.Id);
            }
        }

        /// <summary>Is design id owned (the Elite₁ starter counts as owned forever).</summary>
        public static bool Owned(SeeFight3D.Net.Profiles.ProfileData p, string id)
        {
            // Short-circuits before the lookup, so the starter counts as owned whatever the
            // profile holds.
            if (id == Default) return true;
            // Unlike Get, Find returns null for unknown ids, so an unknown id is never treated as
            // owned.
            var d = Find(id);
            if (d == null) return false;
            switch (d.Kind)
            {
                case DesignKind.Elite: return p.eliteLevel >= d.EliteLevel;
                case DesignKind.Admin: return SeeFight3D.Net.Profiles.AdminCatalog.IsAdmin(p);
                default: return p.designs.Contains(id);
            }
        }

        public static DesignDef Find(string id)
        {
            foreach (var d in All) if (d.Id == id) return d;
            return null;
        }

        public static string Ordinal(int n)
        {
            // 11, 12 and 13 (and 111 and the like) take "th" before the last-digit rule: 12 gives
            // "12th", 22 gives "22nd".
            if (n % 100 >= 11 && n % 100 <= 13) return n + "th";
            switch (n % 10) { case 1: return n + "st"; case 2: return n + "nd"; case 3: return n + "rd"; default: return n + "th"; }
        }

        // The event designs with their flat bonuses, followed by the admin designs.
        private static readonly DesignDef[] Events = new[]
        {
            new DesignDef { Id = "elite_blacksails", Name = "Black Sails", Kind = DesignKind.Event,
                Currency = Currency.Event, Dmg0 = 0.05f, Hp = 200f, Visual = "Designs/Visual_elite_blacksails",
                Description = "Night-dyed canvas for raiders who strike first. Event design." },
            new DesignDef { Id = "elite_amistadores", Name = "Los Amistadores", Kind = DesignKind.Event,
                Currency = Currency.Event, Dmg0 = 0.06f, Hp = 250f, AmmoAffinity = "hollow", AmmoBonus = 0.10f,
                Visual = "Designs/Visual_elite_amistadores",
                Description = "A brotherhood's flagship. +10% with Hollow Shot. Event design." },
            new DesignDef { Id = "ev_halloween", Name = "Hallowed Galleon", Kind = DesignKind.Event,
                Currency = Currency.Event, Dmg0 = 0.08f, Hp = 300f, VsEvent = 0.10f, Visual = "Designs/Visual_ev_halloween",
                Description = "Halloween event. +10% vs event ships." },
            new DesignDef { Id = "ev_pumpkin", Name = "Pumpkin Corsair", Kind = DesignKind.Event,
                Currency = Currency.Event, Dmg0 = 0.08f, Hp = 350f, VsEvent = 0.10f, Visual = "Designs/Visual_ev_pumpkin",
                Description = "Halloween event. +10% vs event ships." },
            new DesignDef { Id = "ev_skullbones", Name = "Skull & Bones", Kind = DesignKind.Event,
                Currency = Currency.Event, Dmg0 = 0.10f, Hp = 400f, VsEvent = 0.10f, AmmoAffinity = "flare", AmmoBonus = 0.20f,
                Visual = "Designs/Visual_ev_skullbones",
                Description = "Halloween ranking. +20% with Flare Ammunition." },
            new DesignDef { Id = "ev_longwei", Name = "Long Wei", Kind = DesignKind.Event,
                Currency = Currency.Event, Dmg0 = 0.09f, Hp = 400f, VsEvent = 0.10f, Visual = "Designs/Visual_ev_longwei",
                Description = "Lunar New Year event." },
            new DesignDef { Id = "ev_eternaldragon", Name = "Eternal Dragon", Kind = DesignKind.Event,
                Currency = Currency.Event, Dmg0 = 0.11f, Hp = 500f, VsEvent = 0.10f, Visual = "Designs/Visual_ev_eternaldragon",
                Description = "Lunar New Year ranking." },
            new DesignDef { Id = "ev_frozen", Name = "Frostbound", Kind = DesignKind.Event,
                Currency = Currency.Event, Dmg0 = 0.09f, Hp = 450f, VsEvent = 0.10f, AmmoAffinity = "burning_ice", AmmoBonus = 0.15f,
                Visual = "Designs/Visual_ev_frozen",
                Description = "Winter event. +15% with Burning Ice Ammunition." },
            new DesignDef { Id = "ev_unity", Name = "Unity", Kind = DesignKind.Event,
                Currency = Currency.Event, Dmg0 = 0.09f, Hp = 450f, VsEvent = 0.10f, AmmoAffinity = "flare", AmmoBonus = 0.15f,
                Visual = "Designs/Visual_ev_unity",
                Description = "Jolly Roger Day prize. +10% vs event ships, +15% with Flare Ammunition." },
            new DesignDef { Id = "ev_jollyroger", Name = "Jolly Roger Legacy", Kind = DesignKind.Event,
                Currency = Currency.Event, Dmg0 = 0.12f, Hp = 650f, VsEvent = 0.15f, Visual = "Designs/Visual_ev_jollyroger",
                Description = "Jolly Roger Day's rarest prize. +15% vs event ships." },
            new DesignDef { Id = "ev_kraken", Name = "Kraken's Call", Kind = DesignKind.Event,
                Currency = Currency.Event, Dmg0 = 0.12f, Hp = 600f, VsEvent = 0.15f, Visual = "Designs/Visual_ev_kraken",
                Description = "Sea-monster hunt. +15% vs event ships." },
            new DesignDef { Id = "ev_champion", Name = "Champion's Cup", Kind = DesignKind.Event,
                Currency = Currency.Event, Dmg0 = 0.10f, Hp = 400f, VsEvent = 0.10f, Visual = "Designs/Visual_ev_champion",
                Description = "Tournament champions only." },
            new DesignDef { Id = "ev_reaper", Name = "Reaper Ciclona", Kind = DesignKind.Event,
                Currency = Currency.Event, Dmg0 = 0.12f, Hp = 650f, VsEvent = 0.12f, Visual = "Designs/Visual_ev_reaper",
                Description = "Storm-season ranking prize." },

            // ADMIN DESIGNS: 100 kn and a 10,000,000 hull regardless of the player's elite
            // level, available to admins only.
            new DesignDef { Id = "admin_frostbyte", Name = "Frostbyte", Kind = DesignKind.Admin,
                Currency = Currency.Event, SpeedKn = AdminSpeedKn, HullTotal = AdminHull,
                Dmg0 = 0.20f, Hp = 1000f, VsEvent = 0.20f, Visual = "Designs/Visual_admin_frostbyte",
                Description = "The keepers' flagship: frost-white hull, glowing ice spikes, snowflake sails and the ice cannon. Admins only." },
            new DesignDef { Id = "admin_wraith", Name = "Sovereign Wraith", Kind = DesignKind.Admin,
                Currency = Currency.Event, SpeedKn = AdminSpeedKn, HullTotal = AdminHull,
                Dmg0 = 0.20f, Hp = 1000f, VsEvent = 0.20f, Visual = "Designs/Visual_admin_wraith",
                Description = "The spectral flagship of the realm's keepers: drowned silver, moonlit sails, soul-fire lanterns. Admins only." },
            new DesignDef { Id = "admin_galley", Name = "Golden Galley", Kind = DesignKind.Admin,
                Currency = Currency.Event, SpeedKn = AdminSpeedKn, HullTotal = AdminHull,
                Dmg0 = 0.20f, Hp = 1000f, VsEvent = 0.20f, Visual = "Designs/Visual_admin_galley",
                Description = "A gilded war galley: twin chase cannons, skull-crowned mast, oars and teal gems along the hull. Admins only." },
        };
    }
}
