using System;
using SeeFight3D.Combat;

namespace SeeFight3D.Net.Profiles
{
    /// <summary>
    /// What a brand-new account starts with, in one place: the profile it is
    /// created with and the same grant written out as text.
    /// </summary>
    public static class StarterProfile
    {
        public const long Gold = 2500000;
        public const long Pearls = 500000;
        public const long Crystals = 20;
        public const string FirstCannon = "pdr12";
        public const int FirstCannonCount = 20;
        public const string FirstDesign = "elite_1";

        public static ProfileData Create(string uid, string name)
        {
            var p = new ProfileData
            {
                version = 11,
                uid = uid,
                name = name,
                createdUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                gold = Gold,
                pearls = Pearls,
                crystals = Crystals,
                activeDesign = FirstDesign,
            };
            // The first design is both owned and active.
            p.designs.Add(FirstDesign);
            p.cannons.Add(new CannonStack { type = FirstCannon, level = 0,
                owned = FirstCannonCount, equipped = FirstCannonCount });

            // Every current, limited loadout item starts at its catalogue
            // start count.
            foreach (var item in LoadoutCatalog.All)
                if (!item.Unlimited && !item.Retired && item.StartCount > 0) p.SetCount(item.Id, item.StartCount);
            return p;
        }

        /// <summary>The starting grant, written out as text.</summary>
        public static string Describe() =>
            $"gold:+{Gold},pearls:+{Pearls},crystals:+{Crystals}," +
            $"{FirstCannon}:+{FirstCannonCount},design:{FirstDesign}";
    }
}
