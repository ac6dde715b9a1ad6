using UnityEngine;

namespace SeeFight3D.World.Maps
{
    /// <summary>Cardinal edge of a tile.</summary>
    public enum EdgeDir { North, East, South, West }

    /// <summary>
    /// Mirrors NpcHull's three kinds, as map spawn kinds.
    /// </summary>
    public enum NpcKind { LightPirate, HeavyPirate, Merchant }

    /// <summary>
    /// Ambient zone weather.
    /// </summary>
    public enum MapAmbientFx
    {
        /// <summary>
        /// None means no ambient effect.
        /// </summary>
        None,
        Snow,
        Embers,
        LanternMotes,
        Petals,
        PowderHaze,
        ShoalSpray,
        Storm
    }
}
