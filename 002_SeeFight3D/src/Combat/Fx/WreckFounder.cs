using System.Collections.Generic;
using SeeFight3D.World;
using UnityEngine;

namespace SeeFight3D.Combat.Fx
{
    /// <summary>
    /// Sinks a ship that has broken in two. The halves part, the bow noses
    /// down and the stern tips up, and the break burns: fire under dark
    /// smoke, then steam along the waterline. Boiling splashes rise around
    /// the break while the halves go under. After Duration the effect
    /// destroys itself and every object handed to it.
    /// </summary>
    public sealed class WreckFounder : MonoBehaviour
    {
        private Transform _bow, _stern, _fx;
        private List<Material> _bowMats, _sternMats;
        private readonly List<GameObject> _roots = new List<GameObject>();
        private readonly List<Object> _owned = new List<Object>();
        private Vector3 _bowStart, _sternStart, _fwd, _right, _break;
        private Quaternion _rot;
        private float _halfLen, _t, _nextBoil;
        private float _bowPitch, _sternPitch, _bowRoll, _sternRoll;
        private float _bowSink, _sternSink;
        private float _sizeK = 1f;
        private ParticleSystem _smoke, _fire, _steam;
        private bool _lastGasp;
        private const float Duration = 12f;

        /// <summary>
        /// Takes over both lists' contents: when this object is destroyed every root and owned
        /// object is destroyed with it, so callers must not destroy them themselves. The lists are
        /// copied, so the caller may reuse them afterwards.
        /// </summary>
        public void Begin(FxLibrary lib, Transform bow, Transform stern,
                          List<Material> bowMats, List<Material> sternMats,
                          Vector3 breakPoint, Quaternion breakRot,
                          Vector3 fwd, Vector3 right, float halfLen,
                          List<GameObject> roots, List<Object> owned)
        {
            _bow = bow;
            _stern = stern;
            _bowMats = bowMats;
            _sternMats = sternMats;
            _break = breakPoint;
            _rot = breakRot;
            _fwd = fwd;
            _right = right;
            _halfLen = halfLen;
            _roots.AddRange(roots);
            _owned.AddRange(owned);
            _bowStart = bow.position;
            _sternStart = stern.position;

            // The split is not a mirror: the bow is heavier and noses
            // under, the stern rides higher with more up-pitch. A touch of
            // random lean each so no two wrecks read identical.
            _bowPitch = Random.Range(34f, 46f);
            _sternPitch = Random.Range(26f, 36f);
            _bowRoll = Random.Range(-10f, 10f);
            _sternRoll = Random.Range(-10f, 10f);
            _bowSink = Random.Range(0.9f, 1.05f);
            _sternSink = Random.Range(1.1f, 1.25f);
            // The effect scales with hull size but stays in range: a half length of 9 gives 1, a
            // half length of 4.5 is held at 0.7, and 18 is held at 1.3.
            _sizeK = Mathf.Clamp(halfLen / 9f, 0.7f, 1.3f);

            _fx = new GameObject("BreakFx").transform;
            // Parented so the break effects are destroyed along with this object.
            _fx.SetParent(transform, false);
            _fx.SetPositionAndRotation(breakPoint, breakRot);

            // Smoke all along the break: dark, towers, thins out.
            _smoke = FxBuilder.Looping(_fx, "BreakSmoke", lib.smoke,
                (3.5f, 6f), (2.5f, 5f), (3f, 6f),
                new Color(0.13f, 0.12f, 0.12f, 0.6f));
            FxBuilder.Shape(_smoke, ParticleSystemShapeType.Box, 0f, 0f);
            var sshape = _smoke.shape;
            // The box runs along the break, its depth set by the hull: a half length of 10 gives 4
            // m of smoke.
            sshape.scale = new Vector3(3f, 1f, halfLen * 0.4f);
            var semit = _smoke.emission;
            semit.rateOverTime = 10f;
            FxBuilder.SizeOverLife(_smoke, 0.5f, 3f);
            FxBuilder.FadeOut(_smoke, new Color(0.16f, 0.14f, 0.13f), new Color(0.45f, 0.45f, 0.45f), 0.06f);
            FxBuilder.Wind(_smoke, new Vector3(1.4f, 2.2f, 0.5f));
            FxBuilder.Sheet(_smoke);

            // Fire at the keel, where the iron burns.
            _fire = FxBuilder.Looping(_fx, "BreakFire", lib.fire,
                (0.5f, 1.1f), (2f, 5f), (1.8f, 3.8f),
                new Color(1f, 0.55f, 0.2f));
            FxBuilder.Shape(_fire, ParticleSystemShapeType.Box, 0f, 0f);
            var fshape = _fire.shape;
            fshape.scale = new Vector3(2.6f, 0.6f, halfLen * 0.35f);
            var femit = _fire.emission;
            femit.rateOverTime = 26f;
            FxBuilder.SizeOverLife(_fire, 1f, 0.3f);
            FxBuilder.FadeOut(_fire, new Color(1f, 0.85f, 0.45f), new Color(0.9f, 0.2f, 0.05f), 0.02f);
            FxBuilder.Sheet(_fire);

            // Steam: white, low, and spreading along the waterline.
            _steam = FxBuilder.Looping(_fx, "BreakSteam", lib.smoke,
                (1.6f, 2.8f), (2f, 4f), (2.5f, 5f),
                new Color(0.92f, 0.94f, 0.95f, 0.2f));
            FxBuilder.Shape(_steam, ParticleSystemShapeType.Box, 0f, 0f);
            var tshape = _steam.shape;
            tshape.scale = new Vector3(4f, 0.2f, halfLen * 0.5f);
            var temit = _steam.emission;
            // Steam begins silent; Update switches it on only between 2.5 s and 8 s.
            temit.rateOverTime = 0f;
            FxBuilder.SizeOverLife(_steam, 0.6f, 2.6f);
            FxBuilder.FadeOut(_steam, new Color(0.95f, 0.96f, 0.97f), new Color(0.8f, 0.82f, 0.85f), 0.05f);
            FxBuilder.Sheet(_steam);

            _smoke.Play();
            _fire.Play();
            _steam.Play();
        }

        private void Update()
        {
            // If a half is destroyed by something else, the effect ends at once rather than
            // driving a missing transform.
            if (_bow == null || _stern == null)
            {
                Destroy(gameObject);
                return;
            }
            _t += Time.deltaTime;

            // k reaches about 0.45 at 1 s, 0.95 at 5 s, and never quite 1, so the pitch and roll
            // settle without a visible stop.
            float k = 1f - Mathf.Exp(-_t * 0.6f);       // fast snap, soft settle
            // Sink grows faster than linear: at t = 10 and _sizeK = 1 it is about 14 m, times each
            // half's own factor.
            float sink = 0.2f * Mathf.Pow(_t, 1.85f) * _sizeK;  // accelerating, sized to the hull
            float drift = Mathf.Min(_t, 7f);            // the parts drift apart and stop
            // A small bob that dies out by 5 s; it is added to the bow and taken from the stern,
            // so the halves rock against each other.
            float rock = Mathf.Sin(_t * 1.7f) * 0.25f * Mathf.Clamp01(1f - _t / 5f);

            // The bow drifts forward 0.6 m/s and the stern back 0.45 m/s, both until 7 s, so the
            // gap stops widening at about 7.35 m.
            _bow.position = _bowStart + _fwd * (0.6f * drift) + Vector3.down * (sink * _bowSink - rock);
            _stern.position = _sternStart - _fwd * (0.45f * drift) + Vector3.down * (sink * _sternSink + rock);
            // Negative pitch noses the bow down and positive pitch tips the stern up, about the
            // shared break rotation.
            _bow.rotation = _rot * Quaternion.Euler(-_bowPitch * k, 0f, _bowRoll * k);
            _stern.rotation = _rot * Quaternion.Euler(_sternPitch * k, 0f, _sternRoll * k);

            // Each half's materials get its world-to-local matrix and a
            // glow that fades out over the first seconds.
            var worldToBow = _bow.worldToLocalMatrix;
            var worldToStern = _stern.worldToLocalMatrix;
            // The glow fades linearly to zero at 7 s.
            float glow = Mathf.Clamp01(1f - _t / 7f);
            foreach (var m in _bowMats)
            {
                if (m != null) { m.SetMatrix("_WorldToHalf", worldToBow); m.SetFloat("_Glow", glow); }
            }
            foreach (var m in _sternMats)
            {
                if (m != null) { m.SetMatrix("_WorldToHalf", worldToStern); m.SetFloat("_Glow", glow); }
            }

            // The break effects ride 1.2 m above the midpoint of the halves until sink passes 1.2
            // m, then drop with the hulls, reaching the midpoint once sink reaches 2.4 m.
            float lift = Mathf.Max(0f, sink - 1.2f);
            _fx.position = Vector3.Lerp(_bow.position, _stern.position, 0.5f)
                         + Vector3.up * Mathf.Max(0f, 1.2f - lift);

            // Steam only while the iron is hot and the break wet.
            var semit = _steam.emission;
            semit.rateOverTime = (_t > 2.5f && _t < 8f) ? 8f : 0f;
            if (_t > 4.5f)
            {
                // Smoke and fire stop emitting; what is already out fades.
                var e1 = _smoke.emission; e1.rateOverTime = 0f;
                var e2 = _fire.emission; e2.rateOverTime = 0f;
            }

            if (NavalFx.Available && _t > _nextBoil && _t < 9f)
            {
                // A splash every 0.16 to 0.32 s, scattered over the hull length and 3 m to either
                // side, stopping at 9 s.
                _nextBoil = _t + Random.Range(0.16f, 0.32f);
                var p = _break + _fwd * Random.Range(-_halfLen, _halfLen)
                               + _right * Random.Range(-3f, 3f);
                // Splashes sit on the wave surface at this moment rather than at the break height.
                p.y = OceanWaves.SampleHeight(p.x, p.z, Time.time);
                NavalFx.Ensure().Splash(p, Random.Range(0.6f, 1.3f));
            }

            // The last gasp: two big splashes as the bow goes under.
            if (!_lastGasp && _t > 8.2f && NavalFx.Available)
            {
                // Set before splashing so the last gasp fires only once.
                _lastGasp = true;
                var p1 = _bow.position; p1.y = OceanWaves.SampleHeight(p1.x, p1.z, Time.time);
                NavalFx.Ensure().Splash(p1, 2.2f);
                NavalFx.Ensure().Splash(p1 + _fwd * 3f, 1.6f);
            }

            // The fixed end at 12 s; OnDestroy then removes every root and owned object.
            if (_t >= Duration) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Null checks skip objects already destroyed elsewhere.
            foreach (var r in _roots) { if (r != null) Destroy(r); }
            foreach (var o in _owned) { if (o != null) Destroy(o); }
        }
    }
}
