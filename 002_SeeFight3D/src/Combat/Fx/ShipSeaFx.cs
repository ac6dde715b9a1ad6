/*
 * Drives a ship's spray, wake and damage particles from its motion and hull health. Start measures
 * the hull and creates three anchor transforms as children of the ship: one at the bow, one at the
 * stern and one on the deck. It then builds eight looping particle systems on those anchors.
 * Update changes only emission rates, keeps the bow and stern anchors on the wave surface and adds
 * bursts when the bow rises quickly. Speed comes from the transform's frame-to-frame displacement,
 * so anything that moves the ship drives the spray. The damage emitters and the one-time sinking
 * splashes both reset when the hull stops being sunk.
 */
using SeeFight3D.UI.Settings;
using UnityEngine;

namespace SeeFight3D.Combat.Fx
{
    public sealed class ShipSeaFx : MonoBehaviour
    {
        ParticleSystem _bowL, _bowR, _bowMist, _sternFoam, _sideFoam;
        ParticleSystem _dmgSmoke, _dmgFire, _dmgEmbers;
        bool _wasSunk;
        float _lastHp = 1f;
        /// <summary>
        /// Fallback sizes for when no hull bounds are found. They set the anchor offsets, the flank
        /// foam width and the sinking splash positions.
        /// </summary>
        float _halfLen = 9f, _halfBeam = 3f;
        float _freshUntil;

        Transform _bow, _stern, _deck;
        ShipHullHealth _hull;
        Vector3 _prevPos;
        float _speed;
        /// <summary>
        /// Wave height under the bow on the previous frame. Its change per second is the heave that
        /// triggers plunge bursts.
        /// </summary>
        float _prevBowH;
        /// <summary>
        /// Seconds left before another plunge burst may fire. It counts down every frame and is
        /// reset to 1.1 after a burst.
        /// </summary>
        float _plungeCd;

        void Start()
        {
            // Disabling here means Update never runs without the anchors and particle systems
            // built below.
            if (Application.isBatchMode || FxLibrary.Load() == null) { enabled = false; return; }
            var lib = FxLibrary.Load();
            _hull = GetComponent<ShipHullHealth>();
            _prevPos = transform.position;

            var hullLocal = new Vector3(0, 2f, 0);
            float hullTop = 3f;
            if (ShipHitLocator.TryGetHullBounds(transform, out var hb))
            {
                hullLocal = transform.InverseTransformPoint(hb.center);
                // Half-length takes the longer horizontal extent and half-beam the shorter, so it
                // does not matter whether the bounds lie long in x or in z.
                _halfLen = Mathf.Max(hb.extents.x, hb.extents.z);
                _halfBeam = Mathf.Min(hb.extents.x, hb.extents.z);
                // Deck height is the ship-local y of a point three quarters of the way up the
                // bounds. For example, bounds from y 0 to 8 give a world height of 6 before
                // conversion.
                hullTop = transform.InverseTransformPoint(new Vector3(hb.center.x, Mathf.Lerp(hb.min.y, hb.max.y, 0.75f), hb.center.z)).y;
            }

            // The bow sits 86% of the half-length ahead of the hull centre and the stern 92%
            // behind it. The deck passes -1, so it keeps its hull-relative height instead of being
            // snapped to a waterline.
            _bow = Anchor("FxBow", hullLocal + Vector3.forward * (_halfLen * 0.86f), 0.3f);
            _stern = Anchor("FxStern", hullLocal - Vector3.forward * (_halfLen * 0.92f), 0.2f);
            _deck = Anchor("FxDeck", new Vector3(hullLocal.x, hullTop, hullLocal.z - _halfLen * 0.1f), -1f);

            // Bow jets that sweep out and fall (ejector-style spray)
            _bowL = FxBuilder.Looping(_bow, "BowSprayL", lib.droplets, (0.5f, 1.1f), (4f, 9f), (0.2f, 0.55f), new Color(1, 1, 1, 0.85f));
            _bowL.transform.localRotation = Quaternion.Euler(-28, -62, 0);
            FxBuilder.Shape(_bowL, ParticleSystemShapeType.Cone, 20f, 0.4f);
            FxBuilder.Gravity(_bowL, 1.3f);
            FxBuilder.Stretch(_bowL, 0.05f, 1.4f);
            FxBuilder.FadeOut(_bowL, Color.white, new Color(0.92f, 0.96f, 1f));
            _bowR = FxBuilder.Looping(_bow, "BowSprayR", lib.droplets, (0.5f, 1.1f), (4f, 9f), (0.2f, 0.55f), new Color(1, 1, 1, 0.85f));
            _bowR.transform.localRotation = Quaternion.Euler(-28, 62, 0);
            FxBuilder.Shape(_bowR, ParticleSystemShapeType.Cone, 20f, 0.4f);
            FxBuilder.Gravity(_bowR, 1.3f);
            FxBuilder.Stretch(_bowR, 0.05f, 1.4f);
            FxBuilder.FadeOut(_bowR, Color.white, new Color(0.92f, 0.96f, 1f));
            // Fluffy mist thickens the bow wave
            _bowMist = FxBuilder.Looping(_bow, "BowMist", lib.spray, (0.8f, 1.5f), (2f, 5f), (1.6f, 3.2f), new Color(1, 1, 1, 0.55f));
            _bowMist.transform.localRotation = Quaternion.Euler(-35, 0, 0);
            FxBuilder.Shape(_bowMist, ParticleSystemShapeType.Cone, 45f, 0.8f);
            FxBuilder.Gravity(_bowMist, 0.5f);
            FxBuilder.SizeOverLife(_bowMist, 0.6f, 1.6f);
            FxBuilder.FadeOut(_bowMist, Color.white, Color.white, 0.1f);
            // Wake
            _sternFoam = FxBuilder.Looping(_stern, "SternFoam", lib.foam, (3f, 5f), (0.2f, 0.8f), (4.5f, 7f), new Color(1, 1, 1, 0.38f));
            FxBuilder.Shape(_sternFoam, ParticleSystemShapeType.Box, 0, 1.6f);
            FxBuilder.Horizontal(_sternFoam);
            FxBuilder.SizeOverLife(_sternFoam, 0.6f, 2.2f);
            FxBuilder.FadeOut(_sternFoam, Color.white, Color.white, 0.08f);
            FxBuilder.Spin(_sternFoam, 10f);
            // Bow-wave foam streaking along the flanks
            _sideFoam = FxBuilder.Looping(_bow, "BowWaveFoam", lib.foam, (2.5f, 4f), (0.5f, 1.5f), (3.5f, 5.5f), new Color(1, 1, 1, 0.32f));
            FxBuilder.Shape(_sideFoam, ParticleSystemShapeType.Box, 0, _halfBeam * 0.9f);
            FxBuilder.Horizontal(_sideFoam);
            FxBuilder.SizeOverLife(_sideFoam, 0.5f, 2.4f);
            FxBuilder.FadeOut(_sideFoam, Color.white, Color.white, 0.08f);

            // Damage
            _dmgSmoke = FxBuilder.Looping(_deck, "DamageSmoke", lib.smoke, (4f, 6.5f), (1.5f, 3.5f), (2f, 3.2f), new Color(0.35f, 0.33f, 0.32f, 0.55f));
            _dmgSmoke.transform.localRotation = Quaternion.Euler(-90, 0, 0);
            FxBuilder.Shape(_dmgSmoke, ParticleSystemShapeType.Cone, 12f, 1.2f);
            FxBuilder.SizeOverLife(_dmgSmoke, 0.5f, 3f);
            FxBuilder.FadeOut(_dmgSmoke, new Color(0.3f, 0.28f, 0.27f), new Color(0.55f, 0.55f, 0.55f), 0.1f);
            FxBuilder.Wind(_dmgSmoke, new Vector3(1.2f, 1.4f, 0.5f));
            FxBuilder.Sheet(_dmgSmoke);
            FxBuilder.Spin(_dmgSmoke, 18f);
            _dmgFire = FxBuilder.Looping(_deck, "DamageFire", lib.fire, (0.4f, 0.8f), (1.5f, 4f), (1.2f, 2.4f), new Color(1f, 0.55f, 0.2f));
            _dmgFire.transform.localRotation = Quaternion.Euler(-90, 0, 0);
            FxBuilder.Shape(_dmgFire, ParticleSystemShapeType.Cone, 15f, 1.4f);
            FxBuilder.SizeOverLife(_dmgFire, 0.9f, 0.3f);
            FxBuilder.FadeOut(_dmgFire, new Color(1f, 0.85f, 0.45f), new Color(0.9f, 0.2f, 0.05f));
            FxBuilder.Sheet(_dmgFire);
            _dmgEmbers = FxBuilder.Looping(_deck, "DamageEmbers", lib.sparks, (1f, 2.5f), (2f, 6f), (0.08f, 0.2f), new Color(1f, 0.6f, 0.2f));
            _dmgEmbers.transform.localRotation = Quaternion.Euler(-90, 0, 0);
            FxBuilder.Shape(_dmgEmbers, ParticleSystemShapeType.Cone, 25f, 1.2f);
            FxBuilder.Noise(_dmgEmbers, 1.5f, 0.7f);
            FxBuilder.FadeOut(_dmgEmbers, new Color(1f, 0.85f, 0.4f), new Color(1f, 0.3f, 0.05f));
        }

        /// <summary>
        /// Creates a child at a ship-local position. For a waterline of zero or more, it sets the
        /// world height and then restores local x and z, because writing world y under a tilted
        /// ship can shift them. Update's KeepOnWater replaces these heights for the bow and stern
        /// anchors.
        /// </summary>
        Transform Anchor(string name, Vector3 local, float waterline)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = local;
            if (waterline >= 0)
            {
                var wp = go.transform.position;
                wp.y = waterline;
                go.transform.position = wp;
                go.transform.localPosition = new Vector3(local.x, go.transform.localPosition.y, local.z);
            }
            return go.transform;
        }

        void Update()
        {
            // The floor keeps the velocity division finite when a frame reports zero delta time.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            var pos = transform.position;
            var vel = (pos - _prevPos) / dt;
            vel.y = 0;
            _prevPos = pos;
            float fwdSpeed = Vector3.Dot(vel, transform.forward);
            // Reversing gives a negative speed, which is clamped to zero. The blend factor 1 -
            // e^(-4dt) keeps smoothing independent of frame rate; it is about 0.064 per frame at
            // 60 fps.
            _speed = Mathf.Lerp(_speed, Mathf.Max(0, fwdSpeed), 1f - Mathf.Exp(-dt * 4f));

            bool sunk = _hull != null && _hull.IsSunk;
            // Maps speed to 0..1: below 1.2 gives 0, 6.2 gives 0.5, and 11.2 or more gives 1.
            float moving = sunk || GameSettings.MinimalEffects ? 0f : Mathf.Clamp01((_speed - 1.2f) / 10f);
            // Jets scale with the square of moving. At moving 0.5 each emits 70 × 0.25 = 17.5 per
            // second, which keeps the spray faint at low speed.
            SetRate(_bowL, 70f * moving * moving);
            SetRate(_bowR, 70f * moving * moving);
            SetRate(_bowMist, 14f * moving);
            // The wake stays off below moving 0.02, which is a smoothed speed of 1.4.
            SetRate(_sternFoam, sunk || moving < 0.02f ? 0f : 6.5f * moving);
            SetRate(_sideFoam, 5f * moving);
            KeepOnWater(_bow);
            KeepOnWater(_stern);

            // Bow slamming into a wave lifts up: that extra rise drives the biggest crest
            float bowH = SeeFight3D.World.OceanWaves.SampleHeight(_bow.position.x, _bow.position.z, Time.time);
            float heave = (bowH - _prevBowH) / dt;
            _prevBowH = bowH;
            _plungeCd -= dt;
            // A burst needs moving above 0.35 (speed over 4.7), a bow rise faster than 0.55 per
            // second, and an expired cooldown.
            if (!sunk && moving > 0.35f && heave > 0.55f && _plungeCd <= 0f)
            {
                _plungeCd = 1.1f;
                _bowL.Emit(18);
                _bowR.Emit(18);
                _bowMist.Emit(4);
            }

            // Damage smoke / fire
            float hp = _hull != null ? _hull.Normalized : 1f;
            // When the hull is refloated, live damage particles are removed at once instead of
            // fading.
            if (_wasSunk && !sunk)
                foreach (var p in new[] { _dmgSmoke, _dmgFire, _dmgEmbers })
                    if (p != null) p.Clear(true);
            _wasSunk = sunk;
            _lastHp = hp;
            // Smoke starts at 2 per second below 75% health and reaches 9 at 10%; at hp 0.425 it
            // is 5.5. Fire goes from 6 below 50% health to 26 at 5%; at hp 0.275 it is 16. Embers
            // follow at 0.8 of the fire rate.
            float smoke = sunk ? 0f : hp < 0.75f ? Mathf.Lerp(2f, 9f, Mathf.InverseLerp(0.75f, 0.1f, hp)) : 0f;
            float fire = sunk ? 0f : hp < 0.5f ? Mathf.Lerp(6f, 26f, Mathf.InverseLerp(0.5f, 0.05f, hp)) : 0f;
            SetRate(_dmgSmoke, smoke);
            SetRate(_dmgFire, fire);
            SetRate(_dmgEmbers, fire * 0.8f);
            if (_dmgSmoke != null)
            {
                var m = _dmgSmoke.main;
                m.startColor = hp < 0.5f
                    ? (ParticleSystem.MinMaxGradient)new Color(0.2f, 0.19f, 0.19f, 0.62f)
                    : (ParticleSystem.MinMaxGradient)new Color(0.45f, 0.44f, 0.43f, 0.5f);
            }

            // Sinking fizz when the hull goes under
            if (sunk && !_sunkFxDone)
            {
                _sunkFxDone = true;
                NavalFx.Ensure().Splash(transform.position + transform.forward * (_halfLen * 0.3f), 2.4f);
                NavalFx.Ensure().Splash(transform.position - transform.forward * (_halfLen * 0.4f), 1.8f);
            }
            // Resetting the flag while afloat lets a later sinking play the splashes again.
            if (!sunk) _sunkFxDone = false;
        }

        static void KeepOnWater(Transform t)
        {
            if (t == null) return;
            var p = t.position;
            // Anchors ride 0.15 above the wave height sampled at their own x and z.
            p.y = SeeFight3D.World.OceanWaves.SampleHeight(p.x, p.z, Time.time) + 0.15f;
            t.position = p;
        }

        static void SetRate(ParticleSystem ps, float rate)
        {
            if (ps == null) return;
            var e = ps.emission;
            e.rateOverTime = rate;
        }

        bool _sunkFxDone;
    }
}
