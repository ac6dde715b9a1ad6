/*
 * Serializable data types describe a map. SeaGateDef is a gate with its position, leave direction
 * and the map and gate it links to. NpcGroupDef is one group of NPCs with a centre, radius, count
 * and cruise value. MapDefinition is an asset that holds identity, content source, spawn and
 * harbour placement, gates, NPC groups, lighting and water colours. Content picks the prefab, and
 * FindGate looks a gate up by id.
 */
using System;
using SeeFight3D.Net;
using UnityEngine;

namespace SeeFight3D.World.Maps
{
    [Serializable]
    public sealed class SeaGateDef
    {
        /// <summary>
        /// Defaults to "east", so gates added without an id all share that value.
        /// </summary>
        public string id = "east";
        public Vector3 position;
        /// <summary>Direction a ship sails to leave through this gate (degrees, 0 = +Z).</summary>
        [Tooltip("Direction a ship sails to leave through this gate (degrees, 0 = +Z).")]
        public float yaw;
        /// <summary>
        /// Id of the map this gate leads to; targetGate names the gate in that map.
        /// </summary>
        public string targetMap;
        public string targetGate;
    }

    [Serializable]
    public sealed class NpcGroupDef
    {
        public NpcKind kind;
        public Vector3 center;
        public float radius = 120f;
        public int count = 2;
        public float cruise = 6f;
    }

    /// <summary>
    /// Everything the client is told about a map: identity, how it looks, how it sails and what
    /// it fights (owner 2026-11-24).
    /// </summary>
    [CreateAssetMenu(menuName = "SeeFight3D/Map Definition")]
    public sealed class MapDefinition : ScriptableObject
    {
        /// <summary>
        /// MapCatalog.Get compares this id case-insensitively.
        /// </summary>
        [Header("Identity")] public string id;
        public string displayName;
        [Tooltip("Map code shown in game (owner 2026-11-23: 1-1, 2-1, 3-1, 4-1 along the first row, 5-1 / 5-2 north of 1-1 / 2-1). Empty = sea number + order.")]
        public string code;
        public string subtitle;
        [Tooltip("Player-vs-player map even when the sea is PvE (owner 2026-11-24: 5-1 and 5-2 are PvP).")]
        public bool pvp;

        [Header("Content")]
        [Tooltip("Keep the hand-built Ocean scene islands (Emerald Reach). Otherwise they are hidden and contentPrefab is used.")]
        public bool useSceneContent;
        /// <summary>
        /// Content prefers this prefab; contentKey is used only when it is empty. When both are
        /// empty, Content is null.
        /// </summary>
        public GameObject contentPrefab;
        [Tooltip("Players: the map prefab is downloaded content (set map_<id>, 2026-11-24); its content key (asset path, lower case, no extension). Filled by the player build (EditorTools.MapContentForPlayers), which leaves contentPrefab empty in the app.")]
        public string contentKey;

        /// <summary>The live prefab: scene-assigned or downloaded from the map set (GameContent).</summary>
        public GameObject Content => contentPrefab
            ? contentPrefab
            : (string.IsNullOrEmpty(contentKey) ? null : GameContent.Load<GameObject>(contentKey));
        public float playerSpawnYaw = 0f;
        [Tooltip("Harbour (shop radius) centre when it differs from the spawn point, e.g. spawn just off the quay so the town is in the first frame.")]
        public bool hasHarbourCentre = false;
        public Vector3 harbourCentre;
        [Tooltip("First-frame camera focus offset at the spawn point (e.g. toward the town behind the ship). Cleared once the ship sails or the captain pans/recentres.")]
        public Vector3 spawnCameraOffset;
        public Material skybox;

        [Header("Atmosphere")]
        public MapAmbientFx ambientFx;

        /// <summary>
        /// 7777 is also the port MapSession reports when no map is known.
        /// </summary>
        public ushort port = 7777;
        /// <summary>
        /// MapCaptureTour uses only the x and z of this value when it looks for the harbour.
        /// </summary>
        public Vector3 playerSpawn = new Vector3(0f, 0.3f, -300f);

        /// <summary>
        /// Defaults to empty arrays rather than null; FindGate still checks for null.
        /// </summary>
        public SeaGateDef[] gates = Array.Empty<SeaGateDef>();
        public NpcGroupDef[] npcGroups = Array.Empty<NpcGroupDef>();

        /// <summary>This map's gate with the given id (SeaWorld resolves links and spawns by id).</summary>
        public SeaGateDef FindGate(string gateId)
        {
            // A null or empty id returns null without searching.
            if (gates == null || string.IsNullOrEmpty(gateId)) return null;
            // Compares ids exactly and case-sensitively, unlike map ids in the catalog. If two
            // gates share an id, the first one wins.
            foreach (SeaGateDef g in gates) if (g != null && g.id == gateId) return g;
            return null;
        }

        [Header("Lighting (ignored when overrideLighting is off)")]
        public bool overrideLighting = true;
        public Color sunColor = Color.white;
        public float sunIntensity = 1.3f;
        public Vector2 sunAngles = new Vector2(40f, 30f);
        public Color ambientSky = new Color(0.60f, 0.65f, 0.70f);
        public Color ambientEquator = new Color(0.50f, 0.55f, 0.55f);
        public Color ambientGround = new Color(0.10f, 0.15f, 0.18f);
        public Color fogColor = new Color(0.70f, 0.80f, 0.85f);
        public float fogStart = 300f;
        public float fogEnd = 1500f;

        [Header("Water (per-renderer, Ocean material untouched)")]
        public bool overrideWater = true;
        public Color deepColor = new Color(0.04f, 0.29f, 0.36f, 0.95f);
        public Color shallowColor = new Color(0.16f, 0.54f, 0.48f, 0.82f);
        public Color horizonColor = new Color(0.42f, 0.72f, 0.78f, 0.7f);
    }
}
