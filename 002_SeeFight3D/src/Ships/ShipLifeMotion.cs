using System.Collections.Generic;
using UnityEngine;

namespace SeeFight3D.Ships
{
    /// <summary>
    /// Makes a ship feel alive: rowing, sail ripples, flag wave and a fire recoil on the
    /// guns.
    ///
    /// It drives SkinnedMeshRenderer BLEND SHAPES that live ON the ship mesh, matched by
    /// name: "OarSweep"/"OarLift" animate the oars, and "SailBillow"/"SailRipple"/"FlagWave"
    /// shape the fabric. Child transforms whose name contains "_Cannon" get the recoil.
    /// </summary>
    public sealed class ShipLifeMotion : MonoBehaviour
    {
        struct Key { public SkinnedMeshRenderer r; public int i; public string name; }
        readonly List<Key> _keys = new List<Key>();
        Transform[] _cannons;
        Vector3[] _cannonRest;
        float _phase, _seed, _speed;
        Vector3 _lastPos;
        /// <summary>
        /// Starts far past the 0.95 s recoil window so the guns sit at rest until Fire is called.
        /// </summary>
        float _fireT = 99f;

        void Start()
        {
            // A random time offset keeps sails and flags on different ships from moving in step.
            _seed = Random.value * 10f;

            foreach (SkinnedMeshRenderer smr in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh m = smr.sharedMesh;
                if (m == null) continue;
                for (int i = 0; i < m.blendShapeCount; i++)
                    _keys.Add(new Key { r = smr, i = i, name = m.GetBlendShapeName(i) });
            }

            var cannons = new List<Transform>();
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (t.name.Contains("_Cannon")) cannons.Add(t);
            _cannons = cannons.ToArray();
            _cannonRest = new Vector3[_cannons.Length];
            for (int i = 0; i < _cannons.Length; i++) _cannonRest[i] = _cannons[i].localPosition;

            _lastPos = transform.position;
        }

        /// <summary>Starts the gun recoil.</summary>
        public void Fire() => _fireT = 0f;

        void LateUpdate()
        {
            // The floor keeps the speed division finite when a frame reports zero delta time.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 p = transform.position;
            // Speed uses only horizontal movement, so bobbing on waves does not make the oars row
            // faster.
            float spd = new Vector2(p.x - _lastPos.x, p.z - _lastPos.z).magnitude / dt;
            _lastPos = p;
            // Speed is capped at 30 and eased in at a rate of dt*2 so a sudden teleport or hitch
            // does not jerk the rowing rate.
            _speed = Mathf.Lerp(_speed, Mathf.Min(spd, 30f), dt * 2f);

            // ---------------- oars and sails (blend shapes) ----------------
            _phase += dt * Mathf.Lerp(2.4f, 5.7f, Mathf.Clamp01(_speed / 12f));
            float t = Time.time + _seed;
            foreach (Key k in _keys)
            {
                if (k.r == null) continue;
                float v = k.name switch
                {
                    "OarSweep"   => (Mathf.Sin(_phase) * 0.5f + 0.5f) * 100f,          // planted-stroke arc
                    "OarLift"    => Mathf.Clamp01(Mathf.Cos(_phase)) * 100f,            // raised on the upstroke
                    "SailBillow" => (0.55f + 0.25f * Mathf.Sin(t * 0.6f)
                                          + 0.2f * Mathf.Clamp01(_speed / 12f)) * 100f,  // gentle standing curve
                    "SailRipple" => (Mathf.Sin(t * 2.3f) * 0.5f + 0.5f) * 60f,           // shimmer
                    "FlagWave"   => (Mathf.Sin(t * 3.1f) * 0.5f + 0.5f) * 100f,          // snapping pennant
                    _ => -1f,
                };
                // Names other than the five listed return -1 and are left untouched.
                if (v >= 0f) k.r.SetBlendShapeWeight(k.i, v);
            }

            // ---------------- cannon recoil ----------------
            if (_cannons == null) return;
            _fireT += dt;
            // Recoil ramps from 0 to 1 over the first 0.15 s, then falls back to 0 over the next
            // 0.8 s, so it is fully settled 0.95 s after Fire. Example: at 0.55 s the value is 1 -
            // 0.4/0.8 = 0.5.
            float recoil = _fireT < 0.15f ? _fireT / 0.15f : Mathf.Clamp01(1f - (_fireT - 0.15f) / 0.8f);
            for (int i = 0; i < _cannons.Length; i++)
            {
                Transform c = _cannons[i];
                if (c == null) continue;
                Transform parent = c.parent;
                // The kick is along the ship's backward axis, converted into the parent's local
                // space because localPosition is expressed there, not in the ship's own space.
                Vector3 kick = parent != null
                    ? parent.InverseTransformVector(-transform.forward * 0.6f)
                    : -transform.forward * 0.6f;
                c.localPosition = _cannonRest[i] + kick * recoil;
            }
        }
    }
}
