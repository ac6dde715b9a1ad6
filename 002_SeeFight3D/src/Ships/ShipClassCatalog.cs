/*
 * Maps each ship class to its prefab asset path, display name and short role text. PrefabPath
 * indexes the array by the enum's byte value, so the array order must follow the ShipClassId
 * numbering. An id past the end throws IndexOutOfRangeException.
 */
using UnityEngine;

namespace SeeFight3D.Ships
{
    /// <summary>Where each class's prefab lives.</summary>
    public static class ShipClassCatalog
    {
        public static readonly string[] PrefabPaths =
        {
            "Assets/_Project/Prefabs/Ships/Classes/Ship_Sloop.prefab",
            "Assets/_Project/Prefabs/Ships/Classes/Ship_Cutter.prefab",
            "Assets/_Project/Prefabs/Ships/Classes/Ship_Brigantine.prefab",
            "Assets/_Project/Prefabs/Ships/Classes/Ship_Frigate.prefab",
            "Assets/_Project/Prefabs/Ships/Classes/Ship_Galleon.prefab",
            "Assets/_Project/Prefabs/Ships/Classes/Ship_Stormcaller.prefab",
            "Assets/_Project/Prefabs/Ships/Classes/Ship_Elite.prefab",
        };

        public static string PrefabPath(ShipClassId id) => PrefabPaths[(byte)id];

        /// <summary>
        /// The shown name is the enum member name as written, so renaming a member changes the
        /// text.
        /// </summary>
        public static string DisplayName(ShipClassId id) => id.ToString();

        /// <summary>
        /// Any id without an arm here gets an empty string.
        /// </summary>
        public static string RoleBlurb(ShipClassId id) => id switch
        {
            ShipClassId.Sloop => "Scout · focus",
            ShipClassId.Cutter => "Harasser · focus",
            ShipClassId.Brigantine => "Fighter · powder",
            ShipClassId.Frigate => "Striker · powder",
            ShipClassId.Galleon => "Tank · powder",
            ShipClassId.Stormcaller => "Arcane · mana",
            ShipClassId.Elite => "Flagship · powder",
            _ => "",
        };
    }
}
