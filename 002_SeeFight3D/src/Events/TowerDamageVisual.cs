/*
 * Shows one of four child models (HP100, HP75, HP50, HP25) under a structure. The model is chosen
 * from guild build progress while a build is underway, and from the parent hull's health
 * otherwise. Start records each child's local position and scale. Update re-chooses the state
 * every 0.25 s and, every frame, animates the visible child's height and a vertical shake while
 * building. Apply switches the active child and toggles its particles, lights and materials for
 * the building state.
 */
using System.Collections.Generic;
using UnityEngine;
using SeeFight3D.Combat;

namespace SeeFight3D.Events
{
    public sealed class TowerDamageVisual : MonoBehaviour
    {
        ShipHullHealth _hull;
        int _shown = -1;
        Transform[] _states;
        Vector3[] _base;
        Vector3[] _scale;
        /// <summary>
        /// _rise is the target height fraction from 0 to 1; _riseShown starts at -1 so the first
        /// frame snaps straight to the target.
        /// </summary>
        float _rise = 1f, _riseShown = -1f;
        float _t;
        bool _building;
        /// <summary>
        /// The original shared materials of each renderer, cached the first time Apply visits it,
        /// so they can be restored after building.
        /// </summary>
        readonly Dictionary<Renderer, Material[]> _orig = new Dictionary<Renderer, Material[]>();

        void Start()
        {
            _hull = GetComponentInParent<ShipHullHealth>();
            _states = new[] { transform.Find("HP100"), transform.Find("HP75"), transform.Find("HP50"), transform.Find("HP25") };
            _base = new Vector3[_states.Length];
            _scale = new Vector3[_states.Length];
            for (int i = 0; i < _states.Length; i++)
                if (_states[i] != null) { _base[i] = _states[i].localPosition; _scale[i] = _states[i].localScale; }
            // _shown starts at -1, so this call always takes effect and shows HP100 in the normal
            // state.
            Apply(0, false);
        }

        void Update()
        {
            if (Application.isBatchMode || _hull == null || _states == null) return;
            if ((_t -= Time.deltaTime) <= 0f)
            {
                _t = .25f;
                var bp = GuildIslands.BuildProgressAt(transform.position);
                // A negative progress means no build here. For example, bp 0.1 gives rise 0.4 and
                // state 3 (HP25), bp 0.6 gives full height and state 2, and bp 0.98 gives state 0.
                if (bp >= 0f) { _rise = Mathf.Clamp01(bp / .25f); Apply(bp < .5f ? 3 : bp < .75f ? 2 : bp < .97f ? 1 : 0, true); }
                else
                {
                    _rise = 1f;
                    float mx = _hull.MaxHp, f = mx > 0f ? _hull.Hp / mx : 1f;
                    // A missing MaxHp counts as full health. For example, 60% health is above 0.5,
                    // so state 1 (HP75) is shown.
                    Apply(f > .75f ? 0 : f > .5f ? 1 : f > .25f ? 2 : 3, false);
                }
            }
            var t = _states[_shown];
            if (t == null) return;
            // Height moves at 0.2 per second, so growing from 0 to full takes 5 s.
            float rise = _riseShown < 0f ? _rise : Mathf.MoveTowards(_riseShown, _rise, Time.deltaTime * .2f);
            _riseShown = rise;
            float shake = _building ? Mathf.Sin(Time.time * 23f) * .03f : 0f;
            t.localPosition = _base[_shown] + new Vector3(0f, shake, 0f);
            var s = _scale[_shown];
            // The visible height runs from 6% to 100% of the recorded scale.
            t.localScale = new Vector3(s.x, s.y * Mathf.Lerp(.06f, 1f, rise), s.z);
        }

        void Apply(int i, bool building)
        {
            // Unchanged input is a no-op, so the 0.25 s re-evaluation does not reset particles or
            // materials.
            if (i == _shown && building == _building) return;
            _shown = i;
            _building = building;
            for (int k = 0; k < _states.Length; k++)
            {
                if (_states[k] == null) continue;
                _states[k].gameObject.SetActive(k == i);
                // Hidden children are restored to their recorded transform, so they reappear
                // undistorted.
                if (k != i) { _states[k].localPosition = _base[k]; _states[k].localScale = _scale[k]; }
            }
            var cur = _states[i];
            if (cur != null)
                foreach (var p in cur.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (building) { p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); p.gameObject.SetActive(false); }
                    else p.gameObject.SetActive(true);
                }
            if (cur != null)
                foreach (var l in cur.GetComponentsInChildren<Light>(true)) l.enabled = !building;
            // Under construction the fire-flagged materials are swapped for the first
            // plain material of the same renderer.
            if (cur != null)
                foreach (var r in cur.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer) continue;
                    if (!_orig.TryGetValue(r, out var full)) { full = r.sharedMaterials; _orig[r] = full; }
                    if (!building) r.sharedMaterials = full;
                    else
                    {
                        Material wood = null;
                        // The first material not named Guild_Fire is used as the replacement; a
                        // renderer with only fire materials keeps them.
                        foreach (var m in full) if (m != null && !m.name.StartsWith("Guild_Fire")) { wood = m; break; }
                        if (wood == null) continue;
                        var cut = (Material[])full.Clone();
                        for (int k = 0; k < cut.Length; k++) if (cut[k] != null && cut[k].name.StartsWith("Guild_Fire")) cut[k] = wood;
                        r.sharedMaterials = cut;
                    }
                }
        }
    }
}
