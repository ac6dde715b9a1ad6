/*
 * Loads the PlayerShipConfig asset from Resources by its type name and caches it statically. A
 * failed load leaves the cache null, so the next call tries again. A set shipPrefab overrides
 * class-based prefab choice in the spawner.
 */
using UnityEngine;

namespace SeeFight3D.Ships
{
    /// <summary>
    /// Assets/Resources/PlayerShipConfig.asset. The one ship used for every captain.
    /// </summary>
    public sealed class PlayerShipConfig : ScriptableObject
    {
        public GameObject shipPrefab;
        public GameObject showcasePrefab;
        public string displayName = "Elite";

        private static PlayerShipConfig _cached;

        public static PlayerShipConfig Load()
        {
            if (_cached != null) { return _cached; }
            _cached = Resources.Load<PlayerShipConfig>(nameof(PlayerShipConfig));
            return _cached;
        }
    }
}
