using System.Collections.Generic;
using SeeFight3D.Ships;
using SeeFight3D.Combat;
using Unity.Netcode;
using UnityEngine;

namespace SeeFight3D.World.Maps
{
    /// <summary>Rank bonus-zone instances.
    ///
    /// Opening a slot places the map's content in that arena, additively over the sea floor
    /// the instance kept, and re-stamps the nav grid on the server so paths know the new
    /// land. Closing the slot removes the content and re-stamps again.</summary>
    public static class BonusInstances
    {
        /// <summary>
        /// An open slot always has an entry; content may be a bare empty object.
        /// </summary>
        private static readonly Dictionary<int, GameObject> _content = new Dictionary<int, GameObject>();

        public static bool IsOpen(int slot)
        {
            return _content.ContainsKey(slot);
        }

        public static void Open(int slot, MapDefinition map)
        {
            var arenas = SeaWorld.Arenas;
            if (slot < 0 || slot >= arenas.Count) return;
            // Reopening a slot first tears down the old content and clears its map.
            Close(slot);
            SeaWorld.SetArenaMap(slot, map);
            var region = arenas[slot];
            GameObject content = null;
            var prefab = map != null ? map.Content : null;
            if (prefab != null)
            {
                content = Object.Instantiate(prefab, region.offset, Quaternion.identity);
                content.name = "BonusContent_" + region.code + "_" + map.id;
                // Shallows dressing is additive over the sea floor the instance kept.
                var seabed = content.transform.Find("Shallows/Seafloor");
                // The prefab's own seafloor is turned off so it does not double the sea floor
                // already there.
                if (seabed != null) seabed.gameObject.SetActive(false);
            }
            else content = new GameObject("BonusContent_" + region.code + "_empty");
            _content[slot] = content;
            // Only the authority restamps: batch mode, no network manager, or server.
            if (Application.isBatchMode || NetworkManager.Singleton == null || NetworkManager.Singleton.IsServer) ShipNavGrid.Restamp(Rect(region));
            Debug.Log($"[SeeFight3D] Bonus instance {region.code} opened: {(map != null ? map.displayName : "?")}{(prefab == null ? " (no content)" : "")}");
        }

        public static void Close(int slot)
        {
            if (!_content.TryGetValue(slot, out var content)) return;
            // The entry goes before destruction, so IsOpen is already false when the restamp runs.
            _content.Remove(slot);
            if (content != null) Object.DestroyImmediate(content);
            SeaWorld.SetArenaMap(slot, null);
            var arenas = SeaWorld.Arenas;
            if (slot < arenas.Count)
            {
                // An index past the arena list skips the restamp but still clears the map.
                if (Application.isBatchMode || NetworkManager.Singleton == null || NetworkManager.Singleton.IsServer) ShipNavGrid.Restamp(Rect(arenas[slot]));
            }
            Debug.Log($"[SeeFight3D] Bonus instance B-{slot + 1} closed");
        }

        private static Rect Rect(SeaWorld.Region r)
        {
            // A 1200-unit square centred on the region offset, 600 each way.
            return new Rect(r.offset.x - 600f, r.offset.z - 600f, 1200f, 1200f);
        }
    }
}
