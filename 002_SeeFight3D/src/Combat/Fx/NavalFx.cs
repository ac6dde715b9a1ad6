/*
 * Plays purely visual cannon fire: FireBroadside resolves the firer's gun ports, picks which
 * cannons hit, and starts one delayed FireOne coroutine per cannon. Each FireOne plays a muzzle
 * rig and launches a pooled cannonball through LaunchBall and Fly, whose arrival callback plays a
 * hull impact or a water splash and, for at most one cannon per volley, the damage text. Particle
 * rigs are built lazily per Rig kind, kept in per-kind queues, and returned by Update once their
 * lifetime passes; balls go back to their queue when Fly ends. One persistent instance comes from
 * Ensure, and when the effects library failed to load, Play does nothing and balls get no
 * in-flight particles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SeeFight3D.Balance;
using SeeFight3D.World;
using SeeFight3D.Ships;
using SeeFight3D.UI.Settings;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace SeeFight3D.Combat.Fx
{
    /// <summary>
    /// The broadside animation. A full salvo is many cannons firing on a
    /// short stagger, each with its own muzzle flash and smoke, a
    /// cannonball with a tracer trail, and an impact burst or a column of
    /// water.
    ///
    /// Pooled and purely local: nothing here changes the combat rules.
    /// When the effects prefabs are absent the particle rigs are skipped.
    /// </summary>
    public sealed class NavalFx : MonoBehaviour
    {
        /// <summary>
        /// Each kind keys its own pool queue and maps to one build routine in BuildRig.
        /// </summary>
        public enum Rig { Muzzle, HullImpact, WaterSplash, BigSplash }

        /// <summary>
        /// A pooled effect: a root object holding particle systems and an optional flash light;
        /// Started and Kind are rewritten on every Play so Update can fade the light and requeue
        /// the rig in the right pool.
        /// </summary>
        private sealed class FxRig
        {
            public GameObject Root;
            public readonly List<ParticleSystem> Systems = new();
            public Light Light;
            /// <summary>
            /// Intensity the light is set to when the rig starts playing.
            /// </summary>
            public float LightPeak;
            /// <summary>
            /// Seconds for the light to fade from LightPeak to zero.
            /// </summary>
            public float LightTime;
            /// <summary>
            /// Seconds after Started before Update deactivates the rig and returns it to its pool.
            /// </summary>
            public float Lifetime;
            public float Started;
            public Rig Kind;
        }

        /// <summary>
        /// One pooled cannonball; LaunchBall swaps its mesh, materials, scale and trail settings
        /// for the ammo kind on each launch.
        /// </summary>
        private sealed class FxBall
        {
            public GameObject Go;
            public TrailRenderer Trail;
            public MeshFilter Filter;
            public MeshRenderer Renderer;
            public Vector3 SpinAxis;
            /// <summary>
            /// Degrees per second about SpinAxis; zero or less makes Fly point the ball along its
            /// path instead.
            /// </summary>
            public float Spin;
            /// <summary>
            /// Null when the library was missing at the time MakeBall built this ball.
            /// </summary>
            public ParticleSystem InFlight;
        }

        /// <summary>
        /// Set by Ensure so every caller shares one component.
        /// </summary>
        private static NavalFx _instance;
        private FxLibrary _lib;

        private Material _ironMat;
        /// <summary>
        /// Static mesh taken from the first primitive sphere; the fallback when an ammo kind has no
        /// two-submesh model.
        /// </summary>
        private static Mesh _sphereMesh;
        /// <summary>
        /// Created per kind on the first Play of that kind, so Update can always find the queue for
        /// an active rig.
        /// </summary>
        private readonly Dictionary<Rig, Queue<FxRig>> _pools = new();
        /// <summary>
        /// Rigs currently playing; Update scans it every frame.
        /// </summary>
        private readonly List<FxRig> _active = new();
        /// <summary>
        /// Idle cannonballs, refilled when Fly ends.
        /// </summary>
        private readonly Queue<FxBall> _balls = new();

        /// <summary>True when the effects prefabs exist and this is not headless.</summary>
        public static bool Available =>
            FxLibrary.Load() != null && !Application.isBatchMode;

        /// <summary>Finds the persistent instance, creating it if needed.</summary>
        public static NavalFx Ensure()
        {
            // Later calls return the same instance; the first creates an object that survives
            // scene loads and loads the library once, which may be null.
            if (_instance != null) return _instance;
            var go = new GameObject("NavalFx");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<NavalFx>();
            _instance._lib = FxLibrary.Load();
            return _instance;
        }

        /// <summary>
        /// A full volley from <paramref name="firer"/> against <paramref name="target"/>.
        /// Cannons come from the firer's gun ports; each one fires on its own
        /// delay and only some of them hit.
        /// </summary>
        public void FireBroadside(Transform firer, Transform target,
            float dealt, bool impactFx = true, float speed = -1f, VolleyStyle style = null)
        {
            // With no firer or target nothing plays, not even the hull animation.
            if (firer == null || target == null) return;
            var ports = GunPorts.Resolve(firer, target.position,
                out bool halfSalvo);
            // The hit count is n times the hit fraction, rounded, and forced to at least one when
            // damage was dealt: 10 ports at 0.6 give 6 hits, and 3 ports at 0.1 give round(0.3) =
            // 0, raised to 1 if dealt is above 0.01.
            int n = ports.Count;
            if (speed <= 0f)
                speed = GameBalanceManager.Settings.playerProjectileSpeed;
            // An ammo type can thin the salvo.
            float hitFraction = style != null ? style.HitFraction : 0.6f;
            // A salvo that does damage lands at least one ball.
            int hits = dealt > 0.01f
                ? Mathf.Clamp(Mathf.RoundToInt(n * hitFraction), 1, n)
                : Mathf.Clamp(Mathf.RoundToInt(n * hitFraction), 0, n);
            // The identity list means order[pick.Next(n)] is simply a random cannon index.
            var order = new List<int>();
            for (int i = 0; i < n; i++) order.Add(i);
            // Random indices are drawn until hits distinct ones are collected; repeats are
            // absorbed by the set.
            var hittingCannons = new HashSet<int>();
            // Seeded from frame number and firer hash, so the same ship firing twice in one frame
            // gets the same picks; the generator also supplies each cannon's jitter and r01.
            var pick = new System.Random(Time.frameCount ^ firer.GetHashCode());
            while (hittingCannons.Count < hits)
                hittingCannons.Add(order[pick.Next(n)]);

            // Only the first hitting cannon in port order carries the damage, so a volley shows
            // one damage number.
            bool impactPlayed = false;

            // Animated hull: the broadside shows on the ship.
            firer.GetComponentInChildren<ShipLifeMotion>()?.Fire();

            // Reduced-effects mode: one muzzle flash and projectile instead of
            // a full broadside. The combat outcome stays the same; only the
            // visual spam is collapsed.
            if (GameSettings.MinimalEffects && n > 0)
            {
                // Collapsed volley: one shot from the middle port (index 3 of 7 ports), no delay,
                // a hit if any cannon hit, and the full dealt value.
                StartCoroutine(FireOne(firer, ports[n / 2], halfSalvo, target,
                    hits > 0, dealt, impactFx, speed, 0f, (float)pick.NextDouble(), style));
                return;
            }
            // Cannon i waits i × 0.085 s plus up to 0.035 s of jitter, so the fifth cannon (i = 4)
            // fires between 0.34 and 0.375 s.
            for (int i = 0; i < n; i++)
            {
                // Cannons do not fire in one puff: each recoils a beat after
                // the last, like a real broadside.
                float delay = i * 0.085f + (float)pick.NextDouble() * 0.035f;
                // Hit membership is decided by the pre-drawn set, independent of the delay order.
                bool isHit = hittingCannons.Contains(i);
                bool thisImpact = false;
                // Requires damage above 0.01 so a volley that dealt none assigns no damage text.
                if (isHit && !impactPlayed && dealt > 0.01f)
                {
                    thisImpact = true;             // one burst / one text
                    impactPlayed = true;
                }
                // Every cannon other than the damage carrier passes 0 damage and so spawns no text
                // on arrival.
                StartCoroutine(FireOne(firer, ports[i], halfSalvo, target,
                    isHit, thisImpact ? dealt : 0f, impactFx, speed, delay,
                    (float)pick.NextDouble(), style));
            }
        }

        /// <summary>Projectile without a ship volley.</summary>
        public void FireAtPoint(Vector3 from, Vector3 to, Transform firer, float speed = -1f)
        {
            // Non-positive speed means the balance settings' player projectile speed.
            if (speed <= 0f)
                speed = GameBalanceManager.Settings.playerProjectileSpeed;
            Vector3 d = to - from;
            // The muzzle faces the horizontal shot direction tilted slightly upward.
            Play(Rig.Muzzle, from,
                Quaternion.LookRotation(Flat(d).normalized + Vector3.up * 0.1f), firer, 1f);
            CombatAudio.Ensure().PlayShot(
                UnityEngine.Random.Range(0.88f, 1.08f), 0.7f);
            // No follow target, so Fly ends the ball where it drops below the waves, and it always
            // splashes at scale 1.
            LaunchBall(from, to, null, Vector3.zero, speed,
                hitPos => Splash(hitPos, 1f));
        }

        /// <summary>An impact on a hull: splinters, embers, a smoke puff.</summary>
        public void HullImpact(Vector3 pos, Vector3 fromDir, float scale = 1f)
        {
            // A near-zero direction falls back to straight up so LookRotation gets a usable
            // vector.
            var dir = fromDir.sqrMagnitude > 0.01f ? fromDir.normalized : Vector3.up;
            Play(Rig.HullImpact, pos, Quaternion.LookRotation(dir), null, scale);
            // A single big fireball.
            ExplosionFx.Play(ExplosionFx.Kind.Burst, pos, 0.9f * scale * 1.8f);
            CameraShake.AddAt(pos, 0.35f * scale);
        }

        /// <summary>A geyser of water where a shot fell short.</summary>
        public void SplashAt(Vector3 pos, float scale = 1f)
            => Play(Rig.WaterSplash, pos, Quaternion.identity, null, scale);

        /// <summary>
        /// A column of water, sampled onto the real waves so it does not float
        /// on a sheet of glass above them.
        /// </summary>
        public void Splash(Vector3 pos, float scale = 1f)
        {
            // The height is replaced by the wave height at this moment; a scale above 1.6, such as
            // an explosive miss at 1.7, picks the big column.
            pos.y = OceanWaves.SampleHeight(pos.x, pos.z, Time.time);
            Play(scale > 1.6f ? Rig.BigSplash : Rig.WaterSplash, pos,
                Quaternion.identity, null, scale);
            CameraShake.AddAt(pos, 0.12f * scale);
        }

        /// <summary>
        /// One cannon's shot. localPort is in the firer's space and converted only after the delay,
        /// so a moving ship fires from where she is then; r01 sets the hull spot, which side of the
        /// target a miss falls on, and the shot volume.
        /// </summary>
        private IEnumerator FireOne(Transform firer, Vector3 localPort,
            bool starboard, Transform target, bool hit, float dealt,
            bool impactFx, float speed, float delay, float r01,
            VolleyStyle style = null)
        {
            // The jitter and stagger delay are waited out before anything plays.
            if (delay > 0f) yield return new WaitForSeconds(delay);
            // Either ship may have been destroyed during the delay; Unity's null check then ends
            // the shot silently.
            if (firer == null || target == null) yield break;

            Vector3 port = firer.TransformPoint(localPort);
            // halfSalvo from GunPorts picks the right side of the firer; otherwise the left.
            Vector3 outward = starboard ? firer.right : -firer.right;
            if (GunPorts.IsBowGun(firer))
                outward = target.position - port;   // deck gun aims at the target
            // The direction is flattened and then tilted 0.12 upward so the muzzle points just
            // above the horizon.
            outward.y = 0f;
            outward.Normalize();
            var rot = Quaternion.LookRotation(outward + Vector3.up * 0.12f);

            Play(Rig.Muzzle, port, rot, firer, 1f);
            if (style != null) AmmoFx.Ensure().Muzzle(port, rot, style.Cannon);
            CombatAudio.Ensure().PlayShot(
                UnityEngine.Random.Range(0.82f, 1.06f), 0.55f + 0.2f * r01);
            // The local player's guns are the loud ones.
            if (IsLocalShip(firer)) CameraShake.Add(0.22f);

            // Land on a part of the hull, not a blind-random point.
            Vector3 hitLocal, end; Transform trackTarget = null;
            // A hit aims at a hull spot stored in the target's local space, so Fly can keep
            // retargeting it as the ship moves.
            if (hit)
            {
                hitLocal = HullAimLocal(target, port, r01);
                trackTarget = target;
                end = target.TransformPoint(hitLocal);
            }
            else
            {
                // A miss lands around the target: with r01 below 0.55 it falls 7–16 m short along
                // the line from the gun, otherwise 9–18 m beyond, plus up to 11 m to either side;
                // a target within 0.1 m horizontally falls back to the muzzle direction.
                Vector3 out2 = Flat(target.position - port);
                float dist = out2.magnitude;
                var fwd = dist > 0.1f ? out2 / dist : outward;
                Vector3 side = Vector3.Cross(Vector3.up, fwd);
                float alongShip = r01 < 0.55f ? -UnityEngine.Random.Range(7f, 16f)
                                              : UnityEngine.Random.Range(9f, 18f);
                end = target.position + fwd * alongShip
                    + side * UnityEngine.Random.Range(-11f, 11f);
                // At sea level with no follow target, so Fly ends the ball where it crosses the
                // waves.
                end.y = 0f;
                hitLocal = Vector3.zero;
            }
            // Captured now so the impact direction points back to where the gun was when it fired.
            var shooterPos = port;
            string ammoKind = style != null ? style.Ammo : null;
            // Runs on arrival; impactFx false suppresses every effect, damage text included.
            LaunchBall(port, end, trackTarget, hitLocal, speed, hitPos =>
            {
                if (!impactFx) return;
                if (hit)
                {
                    // Explosive rounds enlarge the hull burst to 1.35.
                    HullImpact(hitPos, shooterPos - hitPos,
                        ammoKind == "explosive" ? 1.35f : 1f);
                    if (ammoKind != null)
                        AmmoFx.Ensure().Impact(hitPos, shooterPos - hitPos,
                            ammoKind, style.Crit && dealt > 0.01f);
                    CombatAudio.Ensure().PlayImpact(
                        UnityEngine.Random.Range(0.9f, 1.1f), 0.8f);
                }
                else
                {
                    // Explosive misses use 1.7, which Splash turns into the big column.
                    Splash(hitPos, ammoKind == "explosive" ? 1.7f : 1f);
                    if (ammoKind != null) AmmoFx.Ensure().Water(hitPos, ammoKind);
                    CombatAudio.Ensure().PlaySplash(0.45f);
                }
                // Only the single damage-carrying cannon passes this test.
                if (dealt > 0.01f)
                {
                    CombatFxPool.Ensure().SpawnDamageText(hitPos, dealt, 0.95f,
                        target, shooterPos);
                    if (style != null && style.Crit)
                        CombatFxPool.Ensure().SpawnLabel(hitPos + Vector3.up * 3f,
                            "Critical!", new Color(1f, 0.55f, 0.25f), 1f, target);
                }
            }, style != null ? style.Ammo : null);
        }

        /// <summary>
        /// Where a hull shot lands: anywhere along the length from bow to
        /// stern, on the side facing the shooter, at the plank band.
        /// <paramref name="r01"/> picks a distinct spot per shot within a volley.
        /// </summary>
        private static Vector3 HullAimLocal(Transform target, Vector3 from,
            float r01)
        {
            // Without hull bounds the defaults assume a hull 18 m long, 6 m wide, with the plank
            // band 3 m above the ship's origin.
            Vector3 aim = target.position;
            float halfLength = 9f, halfBeam = 3f;
            float deckY = target.position.y + 3f;
            if (ShipHitLocator.TryGetHullBounds(target, out var b))
            {
                aim = b.center;
                // Half length is 80% of the larger horizontal extent, half beam the smaller one,
                // and the band sits 55% of the way up the bounds.
                halfLength = Mathf.Max(b.extents.x, b.extents.z) * 0.8f;
                halfBeam = Mathf.Min(b.extents.x, b.extents.z);
                deckY = Mathf.Lerp(b.min.y, b.max.y, 0.55f); // midships, above the keel
            }
            // +1 when the shooter is on the target's right side, so the shot lands on the facing
            // side.
            float side = Vector3.Dot(from - aim, target.right) >= 0f ? 1f : -1f;
            // r01 slides the spot along the keel line: with half length 9, r01 0 is 9 m astern of
            // centre, 0.5 is midships and 0.75 is 4.5 m forward; the spot sits at 85% of the half
            // beam out.
            Vector3 p = aim
                      + Flat(target.forward).normalized * Mathf.Lerp(-halfLength, halfLength, r01)
                      + Flat(target.right).normalized * side * halfBeam * 0.85f;
            // Up to 0.8 m of random height so shots don't stack on one line.
            p.y = deckY + UnityEngine.Random.Range(-0.8f, 0.8f);
            // Returned in local space so the spot rides with the ship.
            return target.InverseTransformPoint(p);
        }

        /// <summary>True when <paramref name="t"/> is the local player's ship.</summary>
        private static bool IsLocalShip(Transform t)
        {
            // In a running network session the ship is the local player's object; otherwise the
            // name prefix decides.
            var nm = NetworkManager.Singleton;
            if (nm != null && nm.IsListening && nm.LocalClient != null
                && nm.LocalClient.PlayerObject != null)
                return nm.LocalClient.PlayerObject.transform == t;
            return t != null && t.name.StartsWith("PlayerShip_Local");
        }

        /// <summary>
        /// Drops the vertical part for horizontal directions.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        // ------------------------------------------------------------------
        // Cannonballs: pooled, lobbed in a parabola with the trail fading.
        // ------------------------------------------------------------------

        private void LaunchBall(Vector3 from, Vector3 to, Transform follow,
            Vector3 aimLocal, float speed, Action<Vector3> onArrive,
            string ammo = null)
        {
            // Reuses an idle ball or builds one; no ammo means the kind "round".
            FxBall b = _balls.Count > 0 ? _balls.Dequeue() : MakeBall();
            string kind = ammo ?? "round";
            // The round is a model built for its kind, with the matching trail.
            var afx = AmmoFx.Ensure();
            var ammoMesh = AmmoFx.ProjectileMesh(kind);
            // Models with at least two submeshes get body and accent materials; anything else
            // falls back to the plain sphere with one material.
            if (ammoMesh != null && ammoMesh.subMeshCount >= 2)
            {
                b.Filter.sharedMesh = ammoMesh;
                b.Renderer.sharedMaterials = new[] { afx.BallMaterial(kind),
                                                     afx.AccentMaterial(kind) };
            }
            else
            {
                b.Filter.sharedMesh = _sphereMesh;
                b.Renderer.sharedMaterials = new[] { afx.BallMaterial(kind) };
            }
            b.Go.transform.localScale = Vector3.one * AmmoFx.BallScale(kind);
            b.Trail.colorGradient = AmmoFx.TrailGradient(kind);
            // Each kind has its own trail: a hollow round a long thin one,
            // flares, hot rounds and repair rounds a thick one.
            switch (kind)
            {
                // Widths are multiples of 2.6: a hollow round 1.17, the thick trails 3.51, every
                // other kind 2.6.
                case "hollow": b.Trail.time = 1.1f; b.Trail.widthMultiplier = 0.45f * 2.6f; break;
                case "flare": case "heated": case "burning_ice": case "repair":
                    b.Trail.time = 0.9f; b.Trail.widthMultiplier = 1.35f * 2.6f; break;
                default: b.Trail.time = 0.75f; b.Trail.widthMultiplier = 1.0f * 2.6f; break;
            }
            b.Spin = AmmoFx.Spin(kind);
            b.SpinAxis = UnityEngine.Random.onUnitSphere;
            // The ball is activated and moved before Trail.Clear, so the trail drops the points
            // left from its last landing instead of streaking across to the new start.
            b.Go.SetActive(true);
            b.Go.transform.position = from;
            b.Go.transform.rotation = UnityEngine.Random.rotation;
            b.Trail.Clear();
            // InFlight may be null here when the library was missing at build time.
            AmmoFx.ConfigureInFlight(b.InFlight, kind, _lib);
            StartCoroutine(Fly(b, from, to, follow, aimLocal, speed, onArrive));
        }

        private FxBall MakeBall()
        {
            // Created once per instance on the first ball built.
            if (_ironMat == null)
            {
                // Instance-local, not a static.
                _ironMat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
                _ironMat.SetColor("_BaseColor", new Color(0.09f, 0.085f, 0.08f));
                _ironMat.SetFloat("_Metallic", 0.45f);
                _ironMat.SetFloat("_Smoothness", 0.5f);
            }
            var ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            ball.name = "Cannonball";
            // The ball is visual only, with no collider to interfere with physics.
            Destroy(ball.GetComponent<Collider>());
            ball.transform.SetParent(transform, worldPositionStays: false);
            ball.transform.localScale = Vector3.one * 0.6f;
            ball.GetComponent<MeshRenderer>().sharedMaterial = _ironMat;
            ball.GetComponent<MeshRenderer>().shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            // The first built ball provides the shared fallback sphere mesh.
            if (_sphereMesh == null) _sphereMesh = ball.GetComponent<MeshFilter>().sharedMesh;

            ParticleSystem burn = null;
            if (_lib != null)
            {
                // A burning fuse along the flight: a flare reads at a glance.
                burn = FxBuilder.Make(ball.transform, "InFlight", _lib.sparks, true);
                // A looping one-second emitter, left stopped and cleared; Fly stops it again when
                // the ball lands.
                var main = burn.main;
                main.loop = true;
                main.duration = 1f;
                main.maxParticles = 300;
                main.playOnAwake = false;
                var shape = burn.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.3f;
                burn.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            // The width grows from 0.35 at the head to 2.2 at the tail; LaunchBall overwrites
            // time, width multiplier and colours on every launch.
            var trail = ball.AddComponent<TrailRenderer>();
            trail.sharedMaterial = _lib != null ? _lib.trail : null;
            trail.time = 0.75f;
            trail.minVertexDistance = 0.4f;
            trail.textureMode = LineTextureMode.Tile;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.35f), new Keyframe(0.25f, 0.9f), new Keyframe(1f, 2.2f));
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(new Color(0.95f, 0.92f, 0.86f), 0f),
                        new GradientColorKey(new Color(0.78f, 0.78f, 0.78f), 1f) },
                new[] { new GradientAlphaKey(0.55f, 0f), new GradientAlphaKey(0.32f, 0.4f),
                        new GradientAlphaKey(0f, 1f) });
            trail.colorGradient = grad;
            // Balls stay inactive until LaunchBall places them.
            ball.SetActive(false);
            return new FxBall { Go = ball, Trail = trail,
                Filter = ball.GetComponent<MeshFilter>(),
                Renderer = ball.GetComponent<MeshRenderer>(),
                InFlight = burn };
        }

        private IEnumerator Fly(FxBall ball, Vector3 from, Vector3 to,
            Transform follow, Vector3 aimLocal, float speed, Action<Vector3> onArrive)
        {
            // Flight time is the straight-line distance over the speed, with the speed floored at
            // 10, clamped to 0.45–2.6 s: 60 m at 40 m/s gives 1.5 s and a peak height of 1.75 ×
            // 1.5² ≈ 3.9 m.
            float distH = Vector3.Distance(from, to);
            float T = Mathf.Clamp(distH / Mathf.Max(10f, speed), 0.45f, 2.6f);
            float apex = 1.75f * T * T;    // peak height of the arc (m)
            float t = 0f;
            var xf = ball.Go.transform;
            Vector3 prev = from;

            while (t < T)
            {
                // p is clamped so the frame that passes T places the ball exactly on the end
                // point.
                t += Time.deltaTime;
                float p = Mathf.Clamp01(t / T);
                // A moving ship is still hit where she is now.
                if (follow != null) to = follow.TransformPoint(aimLocal);
                Vector3 flat = Vector3.Lerp(from, to, p);
                // 4·apex·p·(1 − p) is zero at both ends and equals apex at p = 0.5.
                flat.y += 4f * apex * p * (1f - p);   // parabolic arc
                xf.position = flat;
                // Tumble about a random axis; face along the flight path when
                // the round does not spin.
                if (ball.Spin > 0f)
                    xf.Rotate(ball.SpinAxis, ball.Spin * Time.deltaTime, Space.World);
                else if ((flat - prev).sqrMagnitude > 1e-6f)
                    xf.rotation = Quaternion.LookRotation(flat - prev, Vector3.up);
                prev = flat;
                // A shot with no ship to follow ends where it meets the water.
                if (follow == null && flat.y < OceanWaves.SampleHeight(flat.x, flat.z, Time.time)
                    && p > 0.5f)
                    break;
                yield return null;
            }

            // The ball is back in the pool before the callback runs, so effects spawned there may
            // reuse it.
            Vector3 arrived = xf.position;
            if (ball.InFlight != null)
                ball.InFlight.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ball.Go.SetActive(false);
            _balls.Enqueue(ball);
            onArrive?.Invoke(arrived);
        }

        // ------------------------------------------------------------------
        // Effect rigs: built once, pooled afterwards.
        // ------------------------------------------------------------------

        private void Play(Rig kind, Vector3 pos, Quaternion rot,
            Transform attach, float scale)
        {
            // Without the library every rig is skipped.
            if (_lib == null) return;
            // Particle rigs are skipped in minimal-effects mode; the big
            // water column still plays.
            if (kind != Rig.BigSplash && GameSettings.MinimalEffects) return;
            if (!_pools.TryGetValue(kind, out var pool))
                _pools[kind] = pool = new Queue<FxRig>();
            // Rigs are built only when the kind's pool is empty.
            var rig = pool.Count > 0 ? pool.Dequeue() : BuildRig(kind);
            rig.Root.transform.SetParent(transform, worldPositionStays: false);
            rig.Root.transform.SetPositionAndRotation(pos, rot);
            // Every kind except the big splash is scaled 1.8; the big splash already has its 1.8
            // built into particle counts and speeds.
            rig.Root.transform.localScale =
                Vector3.one * scale * (kind == Rig.BigSplash ? 1f : 1.8f);
            rig.Root.SetActive(true);
            // Each system is cleared and played on its own, since Play is called without children.
            foreach (var ps in rig.Systems) { ps.Clear(true); ps.Play(false); }
            rig.Started = Time.time;
            rig.Kind = kind;
            // A reused rig starts with its light back at full intensity.
            if (rig.Light != null) { rig.Light.enabled = true; rig.Light.intensity = rig.LightPeak; }
            _active.Add(rig);
        }

        private void Update()
        {
            float now = Time.time;
            // Iterates backwards so RemoveAt does not skip the next rig.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                var r = _active[i];
                float age = now - r.Started;
                if (r.Light != null)
                {
                    // Quadratic fade: a muzzle light (peak 9, 0.11 s) at 0.055 s has u = 0.5 and
                    // intensity 9 × 0.25 = 2.25, and it is disabled once u reaches 0.
                    float u = Mathf.Clamp01(1f - age / r.LightTime);
                    r.Light.intensity = r.LightPeak * u * u;
                    if (u <= 0f) r.Light.enabled = false;
                }
                // The rig's own Kind selects the queue Play created for it.
                if (age >= r.Lifetime)
                {
                    r.Root.SetActive(false);
                    _active.RemoveAt(i);
                    _pools[r.Kind].Enqueue(r);
                }
            }
        }

        /// <summary>
        /// Called only when the kind's pool is empty; the root is parented here so pooled rigs stay
        /// under this object.
        /// </summary>
        private FxRig BuildRig(Rig kind)
        {
            var rig = new FxRig { Root = new GameObject("Fx_" + kind) };
            rig.Root.transform.SetParent(transform, worldPositionStays: false);
            switch (kind)
            {
                case Rig.Muzzle: BuildMuzzle(rig); break;
                case Rig.HullImpact: BuildImpact(rig); break;
                case Rig.WaterSplash: BuildSplash(rig, 1f); break;
                case Rig.BigSplash: BuildSplash(rig, 1.8f); break;
            }
            return rig;
        }

        /// <summary>
        /// Muzzle rig: flash, flame, sparks and smoke systems plus a light that fades in 0.11 s;
        /// the rig is recycled 5 s after starting.
        /// </summary>
        private void BuildMuzzle(FxRig rig)
        {
            // Bright flash.
            var flash = FxBuilder.Make(rig.Root.transform, "Flash", _lib.flash, false);
            FxBuilder.Burst(flash, 2, (0.05f, 0.09f), (0f, 0f), (3.6f, 5.2f), Color.white);
            FxBuilder.Shape(flash, ParticleSystemShapeType.Sphere, 25f, 0.2f);
            rig.Systems.Add(flash);

            // Orange flame.
            var fire = FxBuilder.Make(rig.Root.transform, "Flame", _lib.fire, true);
            FxBuilder.Burst(fire, 7, (0.12f, 0.22f), (14f, 26f), (1.4f, 2.6f), new Color(1f, 0.62f, 0.22f));
            FxBuilder.Shape(fire, ParticleSystemShapeType.Cone, 9f, 0.25f);
            FxBuilder.SizeOverLife(fire, 0.6f, 1.6f);
            FxBuilder.FadeOut(fire, new Color(1f, 0.85f, 0.5f), new Color(1f, 0.35f, 0.08f), .02f);
            FxBuilder.Drag(fire, 0.35f);
            rig.Systems.Add(fire);

            // Sparks shooting out along the barrel.
            var sparks = FxBuilder.Make(rig.Root.transform, "Sparks", _lib.sparks, true);
            FxBuilder.Burst(sparks, 18, (0.25f, 0.7f), (18f, 40f), (0.12f, 0.3f), new Color(1f, 0.72f, 0.3f));
            FxBuilder.Shape(sparks, ParticleSystemShapeType.Cone, 14f, 0.2f);
            FxBuilder.Stretch(sparks, 0.05f, 2f);
            FxBuilder.Gravity(sparks, 1.2f);
            FxBuilder.FadeOut(sparks, new Color(1f, 0.9f, 0.6f), new Color(1f, 0.4f, 0.1f), .02f);
            rig.Systems.Add(sparks);

            // White smoke.
            var smoke = FxBuilder.Make(rig.Root.transform, "Smoke", _lib.smoke, true);
            FxBuilder.Burst(smoke, 26, (3.5f, 6.5f), (4f, 18f), (1.8f, 3.2f),
                new Color(0.9f, 0.89f, 0.86f, 0.5f));
            FxBuilder.Shape(smoke, ParticleSystemShapeType.Cone, 20f, 0.6f);
            FxBuilder.SizeOverLife(smoke, 0.5f, 4.2f);
            FxBuilder.FadeOut(smoke, new Color(0.95f, 0.94f, 0.9f), new Color(0.78f, 0.78f, 0.78f), 0.06f);
            FxBuilder.Drag(smoke, 0.18f);
            FxBuilder.Wind(smoke, new Vector3(0.9f, 0.85f, 0.4f));
            FxBuilder.Sheet(smoke);
            FxBuilder.Spin(smoke, 25f);
            rig.Systems.Add(smoke);

            rig.Light = FxBuilder.FlashLight(rig.Root.transform, new Color(1f, 0.7f, 0.35f), 32f);
            rig.LightPeak = 9f;
            rig.LightTime = 0.11f;
            rig.Lifetime = 5f;
        }

        /// <summary>
        /// Hull impact rig: splinters, embers and dark smoke with a light fading in 0.16 s;
        /// recycled after 5 s.
        /// </summary>
        private void BuildImpact(FxRig rig)
        {
            // Heavy wood splinters.
            var deb = FxBuilder.Make(rig.Root.transform, "Splinters", _lib.debris, true);
            FxBuilder.Burst(deb, 26, (0.9f, 1.8f), (8f, 20f), (0.18f, 0.45f), new Color(0.32f, 0.2f, 0.1f));
            FxBuilder.Shape(deb, ParticleSystemShapeType.Cone, 55f, 0.4f);
            FxBuilder.Stretch(deb, 0.03f, 3.2f);
            FxBuilder.Gravity(deb, 1.6f);
            FxBuilder.Spin(deb, 400f);
            rig.Systems.Add(deb);

            // Small sparks, a little ember glow on timber.
            var emb = FxBuilder.Make(rig.Root.transform, "Embers", _lib.sparks, true);
            FxBuilder.Burst(emb, 22, (0.8f, 2f), (3f, 11f), (0.1f, 0.25f), new Color(1f, 0.6f, 0.2f));
            FxBuilder.Shape(emb, ParticleSystemShapeType.Sphere, 25f, 0.8f);
            FxBuilder.Gravity(emb, -0.08f);
            FxBuilder.Noise(emb, 1.4f, 0.8f);
            FxBuilder.FadeOut(emb, new Color(1f, 0.85f, 0.4f), new Color(1f, 0.3f, 0.05f), .02f);
            rig.Systems.Add(emb);

            // Smoke bubbling out of the hole.
            var smoke = FxBuilder.Make(rig.Root.transform, "Smoke", _lib.smoke, true);
            FxBuilder.Burst(smoke, 14, (3f, 5.5f), (1.5f, 5f), (1.8f, 3f),
                new Color(0.36f, 0.34f, 0.33f, 0.55f));
            FxBuilder.Shape(smoke, ParticleSystemShapeType.Sphere, 25f, 0.8f);
            FxBuilder.SizeOverLife(smoke, 0.5f, 3.6f);
            FxBuilder.FadeOut(smoke, new Color(0.32f, 0.3f, 0.29f), new Color(0.58f, 0.58f, 0.58f), 0.08f);
            FxBuilder.Wind(smoke, new Vector3(0.8f, 2.2f, 0.4f));
            FxBuilder.Drag(smoke, 0.2f);
            FxBuilder.Sheet(smoke);
            FxBuilder.Spin(smoke, 20f);
            rig.Systems.Add(smoke);

            rig.Light = FxBuilder.FlashLight(rig.Root.transform, new Color(1f, 0.6f, 0.3f), 26f);
            rig.LightPeak = 7f;
            rig.LightTime = 0.16f;
            rig.Lifetime = 5f;
        }

        /// <summary>
        /// big scales particle counts and some speeds and sizes: the column's 26 become 47 in the
        /// big splash, the crown's 46 become 83 and the mist's 6 become 11. With no light, Update
        /// only times this rig out after 3.6 s.
        /// </summary>
        private void BuildSplash(FxRig rig, float big)
        {
            // The spray systems are turned so they emit upwards.
            var up = Quaternion.Euler(-90f, 0f, 0f);

            // The column shooting up.
            var col = FxBuilder.Make(rig.Root.transform, "Column", _lib.spray, true, up);
            FxBuilder.Burst(col, Mathf.RoundToInt(26 * big), (1.1f, 1.9f),
                (14f * big, 24f * big), (0.9f, 1.9f), new Color(0.97f, 0.99f, 1f, 0.9f));
            FxBuilder.Shape(col, ParticleSystemShapeType.Cone, 6f, 0.5f);
            FxBuilder.Gravity(col, 1.25f);
            FxBuilder.SizeOverLife(col, 0.7f, 1.5f);
            FxBuilder.FadeOut(col, Color.white, new Color(0.9f, 0.95f, 1f), 0.04f);
            FxBuilder.Stretch(col, 0.09f, 1.2f);
            rig.Systems.Add(col);

            // Droplets that land back around.
            var crown = FxBuilder.Make(rig.Root.transform, "Crown", _lib.droplets, true, up);
            FxBuilder.Burst(crown, Mathf.RoundToInt(46 * big), (0.7f, 1.4f),
                (7f, 15f * big), (0.16f, 0.4f), new Color(1f, 1f, 1f, 0.9f));
            FxBuilder.Shape(crown, ParticleSystemShapeType.Cone, 38f, 0.8f);
            FxBuilder.Gravity(crown, 1.4f);
            FxBuilder.Stretch(crown, 0.04f, 1.6f);
            rig.Systems.Add(crown);

            // Misty halo.
            var mist = FxBuilder.Make(rig.Root.transform, "Mist", _lib.smoke, true, up);
            FxBuilder.Burst(mist, Mathf.RoundToInt(6 * big), (1.8f, 3f), (1.5f, 5f),
                (2.6f, 4.4f), new Color(0.95f, 0.97f, 1f, 0.28f));
            FxBuilder.Shape(mist, ParticleSystemShapeType.Cone, 30f, 1.2f);
            FxBuilder.SizeOverLife(mist, 0.6f, 2.2f);
            FxBuilder.FadeOut(mist, Color.white, Color.white, 0.2f);
            FxBuilder.Wind(mist, new Vector3(0.6f, 0.4f, 0.2f));
            FxBuilder.Sheet(mist);
            rig.Systems.Add(mist);

            // White ring spreading over the water.
            var ring = FxBuilder.Make(rig.Root.transform, "FoamRing", _lib.foam, true);
            FxBuilder.Burst(ring, 2, (2.4f, 3.4f), (0f, 0f), (3f * big, 4f * big),
                new Color(1f, 1f, 1f, 0.85f));
            // Horizontal on the surface.
            FxBuilder.Horizontal(ring);
            FxBuilder.SizeOverLife(ring, 0.5f, 3.2f);
            FxBuilder.FadeOut(ring, Color.white, Color.white, 0.04f);
            FxBuilder.Spin(ring, 12f);
            rig.Systems.Add(ring);

            rig.Lifetime = 3.6f;
        }
    }
}
