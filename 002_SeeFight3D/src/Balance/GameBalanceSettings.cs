/*
 * Holds tunable numbers for player cannons, NPC combat and population, respawn, fog of war, sea
 * glitter loot, projectile looks and the ocean surface in one asset. GameBalanceManager.ApplyOcean
 * copies the ocean group into the ocean material. The field initializers are also the values used
 * when the manager falls back to a freshly created instance.
 */
using UnityEngine;

namespace SeeFight3D.Balance
{
    /// <summary>
    /// The default file name matches the name GameBalanceManager loads from Resources, so an asset
    /// created from this menu and kept in a Resources folder is found without being assigned.
    /// </summary>
    [CreateAssetMenu(fileName = "GameBalance", menuName = "SeeFight3D/Game Balance Settings", order = 0)]
    public sealed class GameBalanceSettings : ScriptableObject
    {
        [Header("Player cannons")]
        public float playerCannonDamage = 18f;
        public float playerCannonRange = 75f;
        public float playerCannonCooldown = 1.4f;
        public float playerMuzzleHeight = 3.5f;
        [Tooltip("Approx cannonball flight speed (m/s). Higher = faster shots.")]
        public float playerProjectileSpeed = 55f;

        [Header("NPC combat")]
        public float npcAggroRange = 70f;
        public float npcLeashRange = 120f;
        public float npcFireRange = 65f;
        public float npcDamage = 45f;
        [Tooltip("Seconds between NPC broadsides (default 6).")]
        public float npcFireCooldown = 6f;
        public float npcChaseSpeed = 5.5f;
        public float npcTurnSpeed = 40f;
        public float npcProjectileSpeed = 45f;

        /// <summary>
        /// None of these multipliers has a Range attribute, so the inspector accepts any value,
        /// including zero or negatives.
        /// </summary>
        [Header("NPC population & rewards (server; owner 2026-11-21: much more NPCs, more rewards, more HP)")]
        [Tooltip("Multiplier on every map's NPC group counts (rounded up).")]
        public float npcCountMultiplier = 2.5f;
        [Tooltip("Multiplier on NPC hull HP (prefab max HP × this).")]
        public float npcHpMultiplier = 2f;
        [Tooltip("Multiplier on sink/board rewards: XP, gold and salvage.")]
        public float npcRewardMultiplier = 2.5f;
        [Tooltip("Multiplier on NPC cannon damage: player hulls start at 45k HP, so NPC broadsides scale to stay a threat.")]
        public float npcDamageMultiplier = 15f;

        [Header("Respawn, logout, shops")]
        [Tooltip("Hull points after 'Respawn at sea' (owner: 1k).")]
        public float respawnHp = 1000f;
        [Tooltip("Seconds after dealing/taking damage before logout or shop purchases are allowed.")]
        public float combatLockSeconds = 10f;

        [Header("Fog of war (client view)")]
        [Tooltip("Other ships further than this from your ship are hidden in the world, on the minimap and for targeting.")]
        public float fogVisibleRange = 220f;

        [Header("Sea glitters (loot spots on open water, owner 2026-11-22)")]
        public int glittersPerZone = 50;
        public float glitterRadius = 9f;
        /// <summary>
        /// With both defaults at 300, the two respawn bounds leave no spread.
        /// </summary>
        public float glitterRespawnMin = 300f;
        public float glitterRespawnMax = 300f;
        /// <summary>
        /// Declared as long rather than int, so gold and XP values can exceed the 32-bit range.
        /// </summary>
        public long glitterGoldBase = 300L;
        public long glitterGoldPerLevel = 60L;
        public long glitterXpMin = 150L;
        /// <summary>
        /// Range only limits the inspector slider; a value written from code or in the asset file
        /// is not clamped.
        /// </summary>
        [Range(0f, 0.2f)] public float glitterXpShare = 0.015f;
        public int glitterPearlsMin = 2;
        public int glitterPearlsMax = 6;
        [Range(0f, 0.3f)] public float glitterHullShare = 0.06f;
        public int glitterAmmoMin = 100;
        public int glitterAmmoMax = 300;

        [Header("Projectile look")]
        public Color cannonballColor = new Color(0.14f, 0.12f, 0.1f, 1f);
        public float cannonballScale = 0.9f;
        public Color trailStartColor = new Color(0.55f, 0.55f, 0.55f, 0.55f);
        public Color trailEndColor = new Color(0.7f, 0.75f, 0.8f, 0f);
        public float trailTime = 0.28f;
        public float trailStartWidth = 0.22f;
        public float projectileArcFactor = 0.07f;

        [Header("Ocean (applied to M_Ocean_Stylized + OceanWaves)")]
        public float waveHeight = 1.05f;
        public float waveFrequency = 0.062f;
        public float waveSpeed = 1.2f;
        public float waveSteepness = 0.58f;
        public float bumpScale = 0.92f;
        public float foamAmount = 0.3f;
        public float foamScale = 0.04f;
        public float glintStrength = 1.4f;
        public float smoothness = 0.74f;
        public float refraction = 0.03f;
        public float opacity = 0.86f;
        /// <summary>
        /// Written only when the ocean shader has a _PaintBand property.
        /// </summary>
        public float paintBand = 0.035f;
        public Color deepColor = new Color(0.02f, 0.18f, 0.28f, 0.96f);
        public Color shallowColor = new Color(0.12f, 0.48f, 0.52f, 0.8f);
        public Color horizonColor = new Color(0.45f, 0.75f, 0.82f, 0.72f);
        public Vector4 bumpScroll = new Vector4(0.028f, 0.018f, -0.016f, 0.032f);
        [Tooltip("Ocean mesh grid density (8–256). Higher = smoother waves, heavier cost.")]
        public int oceanMeshSegments = 200;
    }
}
