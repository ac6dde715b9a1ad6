/*
 * Holds the player's ship class and ship name as static properties. The class getter always
 * returns Elite, whatever is assigned. The name is read from SettingsStore and trimmed, falling
 * back to "Unnamed Vessel" when blank; writes are normalised the same way and saved at once.
 */
using UnityEngine;

namespace SeeFight3D.Ships
{
    /// <summary>The player's ship class and name.</summary>
    public static class PlayerShipChoice
    {
        private const string PrefsClass = "SeeFight3D.SelectedShipClass";
        private const string PrefsName = "SeeFight3D.ShipName";

        public static ShipClassId SelectedClass
        {
            get { return ShipClassId.Elite; }
            set { }
        }

        public static string ShipName
        {
            get
            {
                string saved = UI.Settings.SettingsStore.GetString(PrefsName, string.Empty);
                if (!string.IsNullOrWhiteSpace(saved))
                {
                    return saved.Trim();
                }

                return "Unnamed Vessel";
            }

            set
            {
                UI.Settings.SettingsStore.SetString(PrefsName, string.IsNullOrWhiteSpace(value) ? "Unnamed Vessel" : value.Trim());
                UI.Settings.SettingsStore.Save();
            }
        }

        /// <summary>Resources.Load name for a ship class.</summary>
        public static string ResourcesPrefabName(ShipClassId id)
        {
            // Uses the enum member name, so Elite gives "Ship_Elite", the Resources name the
            // spawner loads.
            return $"Ship_{id}";
        }
    }
}
