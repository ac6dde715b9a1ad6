using UnityEngine;

namespace SeeFight3D.Combat.Fx
{
    /// <summary>
    /// One look, one FX language: the shared set of effect materials that every effect in the
    /// game reads from.
    /// </summary>
    public sealed class FxLibrary : ScriptableObject
    {
        public Material smoke;
        public Material fire;
        public Material flash;
        public Material sparks;
        public Material droplets;

        public Material spray;
        public Material foam;
        public Material trail;
        public Material debris;
        public Material shipWreck;

        public Material sailDamage;

        static FxLibrary _cached;
        static bool _tried;

        /// <summary>Load the asset from Resources once; null if it is missing.</summary>
        public static FxLibrary Load()
        {
            // _tried makes a missing asset return null on later calls without another Resources
            // lookup.
            if (_cached != null || _tried) return _cached;
            _tried = true;
            // The asset must be at Resources/Fx/FxLibrary.
            _cached = Resources.Load<FxLibrary>("Fx/FxLibrary");
            return _cached;
        }
    }
}
