/*
 * Holds one loadout entry as plain public fields, with no behaviour of its own. Most fields
 * default to zero, false or null. The exceptions are MaxStack, which starts at 1, Range, which
 * starts at 85, and the Target and buff multipliers, which start at 1.
 */
using System;
using SeeFight3D.Ships;
using SeeFight3D.UI;
using SeeFight3D.World;
using SeeFight3D.World.Maps;
using Unity.Netcode;
using UnityEngine;

namespace SeeFight3D.Combat
{
    /// <summary>
    /// One loadout entry: catalog data plus its gameplay stats.
    /// </summary>
    public sealed class LoadoutEntry
    {
        /// <summary>
        /// Numeric position of the entry. The probes get such positions from an id through
        /// LoadoutCatalog.IndexOf and pass them to ShipLoadout calls.
        /// </summary>
        public int Index;
        public string Id;
        public LoadoutCategory Category;
        public string Name;
        public string Description;
        public string Icon;
        public int StartCount;
        /// <summary>
        /// Starts at 1, not 0, so an entry that never sets it still has a stack size of one.
        /// </summary>
        public int MaxStack = 1;
        public bool Unlimited;
        public bool Locked;
        public bool Retired;
        public float Cooldown;
        public float Duration;
        public float Damage;
        public bool Elite;
        public long PricePer100;
        public Currency PriceCurrency;
        public string Fx;

        // gameplay
        public float ElpBonus;
        public float DotDamage;
        public int DotTicks;
        public float DotInterval;
        public float FreezeChance;
        public bool Burns;
        public bool Rare;
        public string Source;
        public float CritBonus;
        public float ReloadAdd;
        public float ReloadPct;
        public float RepairAmmo;
        public float HarpoonDamage;
        public bool LionChest;
        public ActionTarget Target;
        public string Group;
        public bool Toggle;
        public bool OnVolley;
        public bool OnHit;

        // abilities
        public long PriceEach;
        public float HitBonus;
        public float CritChance;
        public float CritDamage;
        /// <summary>
        /// An entry that does not set its own range keeps 85.
        /// </summary>
        public float Range = 85f;
        public float HealFraction;
        public float HealFlat;
        public float VpHeal;
        public bool VpFull;
        public float PactVpToHp;
        public float PactHpToVp;
        public bool FullRepair;
        public bool AdminOnly;
        public bool Stealth;
        public float TeleportDelay;
        public bool ResetCooldowns;
        /// <summary>
        /// These three start at 1, unlike the zero defaults of the other numeric ability fields.
        /// </summary>
        public float TargetSlow = 1f;
        public float TargetReloadMul = 1f;
        public float TargetTakenMul = 1f;

        // buffs
        public float RangeMul = 1f;
        public float DamageMul = 1f;
        public float TakenMul = 1f;
        public float SpeedMul = 1f;
        public float XpMul = 1f;
        public float RepairMul = 1f;
        public float ElpMul = 1f;
        public float VpMul = 1f;

        // items
        public bool TargetStun;
        public float RocketDamage;
        public float MineDamage;
        public float MineRadius;
    }
}
