namespace SeeFight3D.Combat
{
    using System;
    using System.Collections.Generic;

    /// <summary>Item drops, testable on their own: the rules live here, the server just rolls
    /// and credits. Items referenced by NAME so the catalog stays the only place that changes.</summary>
    public static class LootTables
    {
        /// Season ammo by month: what the sea is generous with right now.
        public static string[] SeasonAmmo(DateTime utc)
        {
            // Every month falls through to the default pool except October, June-July and
            // December-February, so the result is never empty and ammo[rng.Next(ammo.Length)] is
            // always in range.
            switch (utc.Month)
            {
                case 10: return new[] { "pumpkin" };                 // october
                case 12: case 1: return new[] { "snow" };            // December / January
                case 2: return new[] { "heartbreaker", "snow" };     // February: hearts
                // "soccer" is listed twice so it is picked two times in three against
                // "upgraded_soccer".
                case 6: case 7: return new[] { "soccer", "soccer", "upgraded_soccer" }; // World Cup season
                default: return new[] { "voodoo", "voodoo_blast", "voodoo_doom", "soul_eater", "rift", "scrap" };
            }
        }

        /// <summary>
        /// Drops are kept as (catalog index, count) pairs; an unknown name, a non-positive count or
        /// a retired item is skipped, so a roll can yield nothing.
        /// </summary>
        private static void Add(List<(int, int)> list, string id, int n)
        {
            int i = LoadoutCatalog.IndexOf(id);
            if (i >= 0 && n > 0 && !LoadoutCatalog.All[i].Retired) list.Add((i, n));
        }

        /// <summary>Feast drops.</summary>
        public static List<(int, int)> EventSink(Random rng, bool boarded, DateTime utc)
        {
            var drops = new List<(int, int)>();
            // Seasonal ammo in 60% of sinks.
            if (rng.NextDouble() < 0.6)
            {
                var ammo = SeasonAmmo(utc);
                // Base count is 25..75 inclusive (Next(51) gives 0..50), doubled to 50..150 when
                // the ship was boarded.
                Add(drops, ammo[rng.Next(ammo.Length)], (25 + rng.Next(51)) * (boarded ? 2 : 1));
            }
            // Scrolls/consumables with their own ranges in the same pool.
            string[] pool = { "fog_pot", "seeker_mine", "hunters_mark", "healers_blessing",
                "menders_elixir", "reckless_charge", "red_fury", "dragon_powder", "coated_plates",
                "stormforce", "pumpkin_power", "winter_lights", "candle_2",
                "keen_powder", "bronze_plates", "dragonfire" };
            // mins, maxs and pool are parallel arrays and must stay the same length and order; a
            // max below its min would make rng.Next throw.
            int[] mins = { 1, 1, 1, 1, 1, 1, 1, 10, 10, 1, 1, 1, 1, 10, 10, 1 };
            int[] maxs = { 1, 2, 1, 1, 1, 1, 1, 30, 30, 2, 2, 2, 3, 30, 30, 2 };
            // 0.04 / 0.16 is 0.25, so one sink in four rolls a consumable from this pool.
            if (rng.NextDouble() < 0.04 / 0.16)
            {
                int i = rng.Next(pool.Length);
                // Count is uniform in min..max inclusive, e.g. dragon_powder 10..30, doubled to
                // 20..60 when boarded.
                Add(drops, pool[i], (mins[i] + rng.Next(maxs[i] - mins[i] + 1)) * (boarded ? 2 : 1));
            }
            return drops;
        }

        /// <summary>Boarding drops, added on top of the sink loot.</summary>
        public static List<(int, int)> Boarding(Random rng)
        {
            var drops = new List<(int, int)>();
            double roll = rng.NextDouble();
            // The branches share one roll: lionsfire 1..3 at 8%, coated_plates 5..10 at the next
            // 5%, nothing the other 87%.
            if (roll < 0.08) Add(drops, "lionsfire", 1 + rng.Next(3));
            else if (roll < 0.13) Add(drops, "coated_plates", 5 + rng.Next(6));
            return drops;
        }

        /// <summary>An admiral's sink bends the feast table toward scrolls — the sailor
        /// who cleared the way (at least a tenth of the damage) gets a prize half the time.</summary>
        public static List<(int, int)> Admiral(Random rng, float share)
        {
            var drops = new List<(int, int)>();
            // A share under 0.10 never drops; otherwise the 0.5 roll leaves a one-in-two chance.
            if (share < 0.10f || rng.NextDouble() >= 0.5) return drops;
            string[] pool = { "tide_hourglass", "master_kit", "menders_elixir",
                "healers_blessing", "fog_pot", "dragonfire", "lionsfire", "lava",
                "winter_lights" };
            int[] mins = { 1, 1, 1, 1, 1, 2, 2, 50, 2 };
            int[] maxs = { 1, 1, 2, 2, 2, 4, 4, 150, 4 };
            int i = rng.Next(pool.Length);
            // Admiral counts are not doubled for boarding; lava, for instance, gives 50..150.
            Add(drops, pool[i], mins[i] + rng.Next(maxs[i] - mins[i] + 1));
            return drops;
        }
    }
}
