/*
 * Turns a profile's owned crew contracts into the figures the rest of the game reads. Each
 * contract first passes Active (expiry) and Serving (catalogue availability, the aboard flag for
 * hand-moved lines, and not outranked within its line); only then do its supported catalogue
 * effects count. Compute sums those effects by stat into a fresh CrewStats and clamps several
 * sums, CapacityOf and Used count seats, and EquipRefusal combines them to decide whether a
 * contract may go on deck. Every method takes the same `now` in Unix seconds, so passing NowUnix
 * once keeps one evaluation consistent.
 */
using SeeFight3D.Net.Profiles;
using UnityEngine;

namespace SeeFight3D.Combat
{
    /// <summary>What the crew deliver, summed from the CATALOGUE and switched ONLY by the
    /// authored effect stat — never a member's id or word: a new crew member with the same
    /// stat works with zero code changes.</summary>
    public sealed class CrewStats
    {
        /// <summary>
        /// Percent fields hold whole-number percentages summed straight from the effect values; a
        /// negative ReloadPct means a shorter reload.
        /// </summary>
        public float HitPct, NpcHitPct, ReloadPct, RepairValue, NpcDodgePct, XpPct, SpeedPct, ViewPct, CannonRange, CritDamagePct;
        public float BoardingBonus, BoardingProtection, BoardingThresholdPct;
        public int CannonSlots, Capacity;
        public bool RepairWhileMoving, AmmoRestock, SailRepair;
        /// <summary>Extra Voodoo-Doll charges from the crew.</summary>
        public float VoodooPoints;
        /// <summary>Extra HP each Voodoo charge repairs.</summary>
        public float VoodooRepair;

        /// <summary>Caps applied to the sums: NPC dodge up to 70%, reload cut down to -50%,
        /// hit bonuses up to 65%.</summary>
        public const float MaxNpcDodge = 70f, MaxReloadCut = -50f, MaxHit = 65f;

        /// <summary>
        /// Shared empty result with every field at its default, for callers that have no profile to
        /// evaluate.
        /// </summary>
        public static readonly CrewStats None = new CrewStats();
    }

    public static class CrewEffects
    {
        public static long NowUnix { get { return System.DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        /// <summary>
        /// An expiresUnix of 0 marks a contract that never runs out; any other value is active only
        /// while it is strictly later than now.
        /// </summary>
        public static bool Active(CrewOwned c, long now)
        { return c != null && (c.expiresUnix == 0 || c.expiresUnix > now); }

        /// <summary>Is this contract benefiting the hull right now? A line moved by hand serves
        /// only while aboard; any other line serves unless a higher level of the same line
        /// (the catalogue's key) is active.</summary>
        public static bool Serving(ProfileData p, CrewOwned c, long now)
        {
            if (!Active(c, now)) return false;
            var d = CrewCatalog.Get(c.id);
            if (d == null || !d.available) return false;
            // Hand-moved lines ignore level ranking: an equipped contract serves even if a higher
            // level of the same key is owned.
            if (CrewCatalog.Movable(d)) return c.equipped;
            foreach (var other in p.crew)
            {
                // Only expiry is checked on the rival contract, not its availability or aboard
                // flag, so any unexpired higher level of the key outranks this one.
                if (ReferenceEquals(other, c) || !Active(other, now)) continue;
                var od = CrewCatalog.Get(other.id);
                if (od != null && od.key == d.key && od.level > d.level) return false;
            }
            return true;
        }

        public static int CapacityOf(ProfileData p, long now)
        {
            int cap = CrewCatalog.BaseCapacity;
            // With no profile or crew list the ship still gets the catalogue's base seats.
            if (p?.crew == null) return cap;
            foreach (var c in p.crew)
            {
                if (!Serving(p, c, now)) continue;
                var d = CrewCatalog.Get(c.id);
                if (d?.effects == null) continue;
                foreach (var e in d.effects)
                    if (e.supported && e.stat == "crew_capacity") cap += Mathf.RoundToInt(e.value);
            }
            return cap;
        }

        /// <summary>Crew aboard, measured in SEATS (slotCost).</summary>
        public static int Used(ProfileData p, long now)
        {
            int n = 0;
            if (p?.crew == null) return 0;
            foreach (var c in p.crew)
            {
                var d = CrewCatalog.Get(c.id);
                // Lines that serve as soon as hired take no seats; a negative slotCost counts as
                // zero.
                if (CrewCatalog.Movable(d) && Serving(p, c, now)) n += Mathf.Max(0, d.slotCost);
            }
            return n;
        }

        public static CrewStats Compute(ProfileData p, long now)
        {
            var s = new CrewStats { Capacity = CapacityOf(p, now) };
            if (p?.crew == null) return s;
            foreach (var c in p.crew)
            {
                if (!Serving(p, c, now)) continue;
                var d = CrewCatalog.Get(c.id);
                if (d?.effects == null) continue;
                foreach (var e in d.effects)
                {
                    if (!e.supported) continue;
                    // Stats that match no case, such as crew_capacity (counted by CapacityOf), are
                    // skipped here without error.
                    switch (e.stat)
                    {
                        case "hit_pct": s.HitPct += e.value; break;
                        case "npc_hit_pct": s.NpcHitPct += e.value; break;
                        case "reload_pct": s.ReloadPct += e.value; break;
                        case "repair_value": s.RepairValue += e.value; break;
                        case "repair_while_moving": s.RepairWhileMoving = true; break;
                        case "ammo_restock": s.AmmoRestock = true; break;
                        case "sail_repair": s.SailRepair = true; break;
                        case "voodoo_points": s.VoodooPoints += e.value; break;
                        case "voodoo_repair": s.VoodooRepair += e.value; break;
                        case "cannon_slots": s.CannonSlots += Mathf.RoundToInt(e.value); break;
                        case "cannon_range": s.CannonRange += e.value; break;
                        case "npc_dodge_pct": s.NpcDodgePct += e.value; break;
                        case "xp_pct": s.XpPct += e.value; break;
                        case "speed_pct": s.SpeedPct += e.value; break;
                        case "view_pct": s.ViewPct += e.value; break;
                        case "crit_damage_pct": s.CritDamagePct += e.value; break;
                        case "boarding_bonus": s.BoardingBonus += e.value; break;
                        case "boarding_protection": s.BoardingProtection += e.value; break;
                        // The threshold is not summed: the strongest single effect wins, so two
                        // members with 10 and 15 give 15.
                        case "boarding_threshold_pct": s.BoardingThresholdPct = Mathf.Max(s.BoardingThresholdPct, e.value); break;
                    }
                }
            }
            // Clamps apply after summing all crew, so one member can use the full headroom.
            s.NpcDodgePct = Mathf.Min(s.NpcDodgePct, CrewStats.MaxNpcDodge);
            // Reload is a cut, so the floor is applied with Max: two -30 effects sum to -60 and
            // are raised to -50.
            s.ReloadPct = Mathf.Max(s.ReloadPct, CrewStats.MaxReloadCut);
            s.HitPct = Mathf.Min(s.HitPct, CrewStats.MaxHit);
            s.NpcHitPct = Mathf.Min(s.NpcHitPct, CrewStats.MaxHit);
            return s;
        }

        /// <summary>Why this contract cannot be brought ON DECK, or null when it can: one member
        /// per line aboard, one member per exclusive group, and the ship's seat capacity.</summary>
        public static string EquipRefusal(ProfileData p, CrewOwned c, long now)
        {
            var d = CrewCatalog.Get(c?.id);
            if (d == null) return "Unknown crew member.";
            if (!d.available) return d.name + ": coming later (needs a game system that is not in yet).";
            if (!CrewCatalog.Movable(d)) return d.name + " serves as soon as hired: there is nothing to bring aboard.";
            if (!Active(c, now)) return d.name + "'s contract has run out.";
            if (c.equipped) return d.name + " is already aboard.";
            foreach (var other in p.crew)
            {
                // Only unexpired contracts already on deck can block this one.
                if (!other.equipped || !Active(other, now) || ReferenceEquals(other, c)) continue;
                var od = CrewCatalog.Get(other.id);
                if (od == null) continue;
                if (od.key == d.key) return "A " + od.name + " is already aboard: send them ashore first.";
                if (!string.IsNullOrEmpty(d.exclusive) && od.exclusive == d.exclusive)
                    return "Only one Crown officer aboard: " + od.name + " is serving.";
            }
            int cap = CapacityOf(p, now);
            // The candidate is not serving yet, so its own crew_capacity effects are added by hand
            // to see whether it brings the seats it needs.
            foreach (var e in d.effects) if (e.supported && e.stat == "crew_capacity") cap += Mathf.RoundToInt(e.value);
            // Example: 3 seats, 2 used, a candidate with slotCost 2 and no capacity effect gives 4
            // > 3 and is refused.
            if (Used(p, now) + Mathf.Max(0, d.slotCost) > cap)
                return $"No room aboard ({Used(p, now)} / {CapacityOf(p, now)} crew).";
            return null;
        }
    }
}
