using UnityEngine;

namespace SeeFight3D.Net.Profiles
{
    /// <summary>
    /// The tavern: its name and keeper, where ships berth, what grog costs
    /// and the rumours told at the bar.
    /// </summary>
    public static class TavernCatalog
    {
        public const string Name = "The Salty Lantern";
        public const string Keeper = "Old Marl, the tavern keeper";
        public const float BerthRange = 32f;
        public const float MaxDockSpeed = 1.2f;
        public const long GrogCost = 50;
        /// <summary>
        /// Grog restores a quarter of the hull.
        /// </summary>
        public const float GrogHullFraction = 0.25f;

        /// Whether a ship is within berth range, measured on the water plane.
        public static bool AtBerth(Vector3 shipPos)
        {
            var d = shipPos - BerthPos;
            // Height is dropped, so a ship riding up on a wave stays in range.
            d.y = 0f;
            // Squared distances avoid a square root: 32 units is 1024 squared.
            return d.sqrMagnitude <= BerthRange * BerthRange;
        }

        public static readonly Vector3 PierPos = new Vector3(-170f, 0f, -340f);
        public static readonly Vector3 BerthPos = new Vector3(-116f, 0f, -340f);

        public static readonly string[] Rumours =
        {
            "They say ten Reef Raiders sunk in a row bring their Commodore out of hiding. Mind his broadsides.",
            "Fog is thick off the north-west lane again. Sailors swear the ships in it have no crews, only lanterns.",
            "Every half hour or so a drowned galleon rises near the Emerald Reach or the Palmshade Isles. Big prize, bigger guns.",
            "A crab the size of a frigate in the Palmshade shallows. Hurt it and the little ones come running.",
            "Wren at the lighthouse pays well for clearing the lane. Tell her Marl sent you.",
            "Sail off the east edge of a map and you are in the next one. The whole sea is one sea, if you have the nerve.",
        };
    }
}
