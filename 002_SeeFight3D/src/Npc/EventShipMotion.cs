using System.Collections.Generic;

using UnityEngine;

namespace SeeFight3D.Npc
{
    /// A slow roll and pitch for an event ship, and a recoil across all its cannons each time it fires.
    public sealed class EventShipMotion : MonoBehaviour
    {
        Quaternion _rest;
        /// <summary>
        /// Starts high so no recoil plays before the first shot.
        /// </summary>
        float _fireT = 99f;
        Transform[] _cannons;
        Vector3[] _cannonRest;
        float _seed;

        void Start()
        {
            _rest = transform.localRotation;
            _seed = Random.value * 10f;
            var cs = new List<Transform>();
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.name.Contains("Cannon")) cs.Add(t);
            _cannons = cs.ToArray();
            _cannonRest = new Vector3[_cannons.Length];
            for (int i = 0; i < _cannons.Length; i++) _cannonRest[i] = _cannons[i].localPosition;
        }

        /// Kicks every cannon back once.
        public void Fire() => _fireT = 0f;

        void LateUpdate()
        {
            float t = Time.time + _seed;
            transform.localRotation = _rest * Quaternion.Euler(
                Mathf.Sin(t * 0.7f) * 1.2f, 0f, Mathf.Sin(t * 0.9f + 1.3f) * 2.2f);
            if (_cannons == null) return;
            _fireT += Time.deltaTime;
            // A quick kick-back and a slower settle, across every gun at once.
            float e = _fireT < 0.15f ? _fireT / 0.15f : Mathf.Clamp01(1f - (_fireT - 0.15f) / 0.8f);
            for (int i = 0; i < _cannons.Length; i++)
            {
                if (_cannons[i] == null) continue;
                _cannons[i].localPosition = _cannonRest[i]
                    + _cannons[i].localRotation * Vector3.back * (0.06f * e);
            }
        }
    }
}
