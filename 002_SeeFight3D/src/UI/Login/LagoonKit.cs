using UnityEngine;

namespace SeeFight3D.UI.Login
{
    /// <summary>
    /// The lagoon kit prefab's parts, set in the Inspector: the materials of the sky, the water,
    /// the seabed and the creatures, and the island with its radius. <see cref="LoginLagoon"/>
    /// copies the prefab and builds the scene from them.
    /// </summary>
    public sealed class LagoonKit : MonoBehaviour
    {
        public Material sky;
        public Material water;      // reads _WaveHeight
        public Material seabed;     // carries _CausticsTex
        public Material[] fish;
        public Material starfish, turtle, ray, dolphin;
        public Transform island;
        public float islandRadius;
    }
}
