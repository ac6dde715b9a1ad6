/*
 * Defines the byte operation codes that shop and quest requests use inside the networked
 * CaptainProfile. It also defines a serializable wrapper that holds a list of cauldron catalog
 * lines for a reply.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;

namespace SeeFight3D.Net.Profiles
{
    public sealed partial class CaptainProfile : NetworkBehaviour
    {
        #region merchant AI

        public enum ShopOp : byte
        {
            BuyCannon = 0,
            Equip = 1,
            Unequip = 2,
            Upgrade = 3,
            BuyAmmo = 4,
            BuyDeck = 5,
            BuyDesign = 6,
            EquipDesign = 7,
            MoveToStorage = 8,
            MoveToShip = 9,
            BuyItem = 10,
            BuyAmmoShots = 11,
            BuyCrew = 12,
            CrewAboard = 13,
            CrewAshore = 14,
            UnequipAll = 15,
            PresetSave = 16,
            PresetLoad = 17,
            PresetDelete = 18,
            BuySail = 19,
            EquipSail = 20,
            UnequipSail = 21,
            RepairShip = 22,
            /// <summary>
            /// Max has the value 11, the same as BuyAmmoShots, so codes 12 through 22 lie above it.
            /// </summary>
            Max = BuyAmmoShots,
            /// <summary>
            /// BuyShip is an alias, so it shares code 6 with BuyDesign.
            /// </summary>
            BuyShip = BuyDesign
        }

        /// <summary>
        /// The codes are not contiguous: 1, 3 and 9.
        /// </summary>
        public enum QuestOp : byte { Accept = 1, Abandon = 3, DevComplete = 9 }

        #endregion

        /// <summary>
        /// Wraps the list in an object with a public field.
        /// </summary>
        [Serializable]
        sealed class CauldronReply
        {
            public List<SeeFight3D.Combat.CauldronCatalog.Line> lines;
        }
    }
}
