/*
 * Plays the visual effects for item and captain-skill use. A singleton, created lazily, owns a
 * material cache, per-key pools of one-shot effect rigs and a list of the rigs now playing. Public
 * entry points either call Play or start a coroutine. Play takes a pooled rig, building it on
 * first use via Build, and Update later fades its light and returns it to the pool when its
 * lifetime ends. A coroutine builds a longer effect that follows its target, drives it frame by
 * frame and destroys it afterwards. Ensure must run first so the library, prefabs and instance
 * exist, and FamilyOf maps item numbers to the cast recipe keys that Build recognises.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using SeeFight3D.UI.Login;


namespace SeeFight3D.Combat.Fx
{
    /// <summary>
    /// Item and captain-skill visuals: cast colours on the ship, travel VFX for
    /// the projectiles, proximity fog / mark stamp, teleport countdown aura, mend cross bursts
    /// and the tortuga bubble. Short one-shot effects are pooled.
    /// </summary>
    public sealed class ItemFx : MonoBehaviour
    {
        /// <summary>
        /// The single instance created by Ensure; it is static so every caller reaches the same
        /// pools and caches.
        /// </summary>
        static ItemFx _instance;

        /// <summary>Item families: each gets its own colour language.</summary>
        public enum Family { None, Damage, Defence, Speed, Wisdom, Time, Mending, Banner }

        /// <summary>
        /// Shared effect library: it supplies the fallback materials for Mat and the flash, smoke
        /// and spray materials used by the recipes; while it is null, Play does nothing.
        /// </summary>
        FxLibrary _lib;
        /// <summary>
        /// Materials built by Mat, keyed by sprite name with a trailing '+' for the additive
        /// variant, so 'fx_ring' and 'fx_ring+' are separate entries.
        /// </summary>
        readonly Dictionary<string, Material> _mats = new Dictionary<string, Material>();
        /// <summary>
        /// Idle rigs per effect key; Play dequeues from here and Update enqueues finished rigs back
        /// under their own Key.
        /// </summary>
        readonly Dictionary<string, Queue<Rig>> _pools = new Dictionary<string, Queue<Rig>>();
        /// <summary>
        /// Rigs now being shown; Update walks this list each frame to fade lights and retire
        /// expired rigs.
        /// </summary>
        readonly List<Rig> _active = new List<Rig>();
        /// <summary>
        /// Loaded once in Ensure. If a prefab is null, the rocket flies as trail and sparks only,
        /// and the mine detonates one unit above its spawn spot.
        /// </summary>
        GameObject _rocketPrefab, _minePrefab;
        /// <summary>
        /// Caption shown before the countdown number. TeleportAuraRun reads it every frame, so a
        /// later SetTeleportCaption also changes any aura already running.
        /// </summary>
        string _teleportTo = "Teleport";

        /// <summary>One pooled FX instance. Lights fade, systems stop, then it goes home.</summary>
        sealed class Rig
        {
            /// <summary>
            /// Effect key this rig was built for; Update uses it to pick the pool the rig returns
            /// to.
            /// </summary>
            public string Key;
            public GameObject Root;
            /// <summary>
            /// Every system added through Add; Play clears and restarts each of them when the rig
            /// is reused.
            /// </summary>
            public readonly List<ParticleSystem> Systems = new List<ParticleSystem>();
            public Light Light;
            /// <summary>
            /// Set by the Light helper: Play resets the light to LightPeak, and Update fades it to
            /// zero over LightTime seconds.
            /// </summary>
            public float LightPeak, LightTime;
            /// <summary>
            /// Lifetime is fixed at build time and decides when Update hides the rig, whether or
            /// not its particles are still visible; Started is reset on each Play.
            /// </summary>
            public float Lifetime, Started;
        }

        /// <summary>
        /// True only outside batch mode and when the effect library loads, so callers can skip
        /// effects on headless runs.
        /// </summary>
        public static bool Available => !Application.isBatchMode && FxLibrary.Load() != null;

        /// <summary>The shared instance, created on first use so MatchScene needs no wiring.</summary>
        public static ItemFx Ensure()
        {
            // Later calls return the existing instance. The first call builds an object that
            // survives scene loads, then loads the library and both projectile prefabs once.
            if (_instance != null) return _instance;
            var go = new GameObject("ItemFx");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<ItemFx>();
            _instance._lib = FxLibrary.Load();
            _instance._rocketPrefab = Resources.Load<GameObject>("Fx/Items/item_rocket");
            _instance._minePrefab = Resources.Load<GameObject>("Fx/Items/item_mine");
            return _instance;
        }

        /// <summary>The FX family of an item — catalogue order from ItemCatalog.cs KINDS.</summary>
        public static Family FamilyOf(int item)
        {
            // Items absent from every list map to None, which makes Cast draw nothing and makes
            // Thread use gold instead of mending green.
            switch (item)
            {
                case 14: case 30: case 31: case 33: case 34: case 35: case 88: case 89: return Family.Damage;   // CD — non-buffs
                case 15: case 32: case 90: case 91: return Family.Defence;  // HEALTH
                case 16: case 36: case 37: case 94: case 95: return Family.Speed;    // SPEED
                case 38: case 39: case 96: case 97: return Family.Wisdom;   // WISDOM
                case 40: return Family.Time;     // TIME
                case 7: case 17: case 41: case 42: case 43: case 44: case 50: return Family.Mending; // REGEN
                case 51: case 52: return Family.Banner;   // Captaincy / Admiralty
                default: return Family.None;
            }
        }

        /// <summary>
        /// Returns a cached particle material for an item sprite. The glow variant blends
        /// additively (SrcAlpha, One) and uses render queue 3010, so it draws after the
        /// alpha-blended variant at 3000. If the texture or the particle shader cannot be found,
        /// the library's sparks or smoke material is cached under that key instead, so the failed
        /// lookup is not retried.
        /// </summary>
        public Material Mat(string sprite, bool glow)
        {
            string key = sprite + (glow ? "+" : "");
            // The null check also catches cached materials that Unity has destroyed; those are
            // rebuilt.
            if (_mats.TryGetValue(key, out var m) && m != null) return m;
            var tex = Resources.Load<Texture2D>("Fx/Items/" + sprite);
            var shader = Shader.Find("SeeFight3D/FxParticle");
            if (tex == null || shader == null) return _mats[key] = glow ? _lib.sparks : _lib.smoke;
            m = new Material(shader) { name = "M_Item_" + key };
            m.SetTexture("_MainTex", tex);
            m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetFloat("_DstBlend", glow ? (float)UnityEngine.Rendering.BlendMode.One : (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetFloat("_Additive", glow ? 1f : 0f);
            m.renderQueue = glow ? 3010 : 3000;
            return _mats[key] = m;
        }

        /// <summary>Cast colour bloom on the using ship, keyed by family (8d.4 table).</summary>
        public void Cast(Transform ship, int item)
        {
            if (ship == null) return;
            Family f = FamilyOf(item);
            if (f == Family.None) return;
            // The key is built from the enum name, so Family.Damage asks Play for 'cast_Damage',
            // and Build must have a case spelled the same way. The bloom sits 2 units above the
            // ship's pivot, and items 43 and 44 get it at 1.3 times size.
            Play("cast_" + f, ship.position + Vector3.up * 2f, Quaternion.identity, item == 44 || item == 43 ? 1.3f : 1f);
        }

        /// <summary>Mending casts on allies also draw a thread to the target (8d.5).</summary>
        public void Thread(Transform from, Transform to, int item)
        {
            if (from == null || to == null) return;
            StartCoroutine(ThreadRoutine(from, to, item));
        }

        /// <summary>Projectile travel VFX, impact effect and a shared impact callback (8d.4 rocket/mine row).</summary>
        public void Rocket(Transform shooter, Transform target, int item, Action<Vector3> onImpact)
        {
            if (shooter == null || target == null) return;
            // Item 48 is handled as a mine that appears beside the target, so only the target is
            // passed on; every other item flies as a shell from the shooter. Both routines call
            // onImpact with the point where the effect finished.
            StartCoroutine(item == 48 ? MineRoutine(target, onImpact) : RocketRoutine(shooter, target, item, onImpact));
        }

        /// <summary>Powder smoke parented to a target for the given time.</summary>
        public void Fog(Transform target, float seconds)
        {
            // Runs until the time is up or the target is destroyed; see Attached.
            if (target != null) StartCoroutine(Attached(target, "fog", seconds));
        }

        /// <summary>Rage mark rune over a target, with a stamp when it lands.</summary>
        public void Mark(Transform target, float seconds)
        {
            if (target != null) StartCoroutine(Attached(target, "mark", seconds));
        }

        /// <summary>Shock rings racing out from the ship, scaled to the pulse radius.</summary>
        public void MinePulse(Transform ship, float radius)
        {
            if (ship == null) return;
            // The pulse recipe is tuned for a 60-unit radius: radius 60 plays at scale 1 and
            // radius 30 at 0.5, which shrinks the outer ring's final width from 120 to 60 units.
            Play("mine_pulse", ship.position + Vector3.up * 0.5f, Quaternion.identity, radius / 60f);
        }

        IEnumerator ThreadRoutine(Transform from, Transform to, int item)
        {
            // Not pooled: each thread gets a fresh LineRenderer object, which is destroyed when
            // the routine ends.
            var go = new GameObject("ItemFx_Thread");
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            // 24 points are enough for the arc to look smooth; world space lets the points be set
            // directly from ship positions.
            lr.positionCount = 24; lr.useWorldSpace = true; lr.widthMultiplier = 0.8f;
            lr.sharedMaterial = Mat("fx_ring", true);
            lr.textureMode = LineTextureMode.Stretch;
            // Mending items draw green, and any other item draws gold.
            Color c = FamilyOf(item) == Family.Mending ? new Color(0.6f, 1f, 0.55f) : new Color(1f, 0.85f, 0.45f);
            // Runs for 0.9 seconds of frame time and stops early if either end is destroyed; the
            // cast bloom still plays on the target if it survives.
            for (float t = 0; t < 0.9f && from != null && to != null; t += Time.deltaTime)
            {
                float k = t / 0.9f;
                // Both endpoints are re-read every frame, 6 units above each pivot, so the line
                // tracks moving ships.
                Vector3 a = from.position + Vector3.up * 6f;
                Vector3 b = to.position + Vector3.up * 6f;
                for (int i = 0; i < lr.positionCount; i++)
                {
                    // f runs from 0 at the caster to 1 at the target, and the sine adds a hump
                    // that peaks 8 units high at the midpoint (f = 0.5).
                    float f = (float)i / (lr.positionCount - 1);
                    lr.SetPosition(i, Vector3.Lerp(a, b, f) + Vector3.up * Mathf.Sin(f * Mathf.PI) * 8f);
                }
                // Alpha follows sin(k*pi): transparent at the start and end, and fully opaque at
                // 0.45 seconds.
                lr.startColor = lr.endColor = new Color(c.r, c.g, c.b, Mathf.Sin(k * Mathf.PI));
                yield return null;
            }
            Destroy(go);
            // The target then gets the same cast bloom the caster would, chosen by the item's
            // family.
            if (to != null) Cast(to, item);
        }

        IEnumerator RocketRoutine(Transform shooter, Transform target, int item, Action<Vector3> onImpact)
        {
            // The launch point is 6 units over the shooter. The aim point is computed once, so the
            // shell flies to a fixed point and does not home in on a moving target.
            Vector3 from = shooter.position + Vector3.up * 6f;
            Vector3 to = ShipHitLocator.GetHitPoint(target, shooter.position, 4f);
            float dist = Vector3.Distance(from, to);
            // Item 45 is slower. Flight time is distance over speed: for example, 140 units at 70
            // gives 2 seconds.
            float speed = item == 45 ? 55f : 70f;
            var root = new GameObject("ItemFx_Rocket");
            root.transform.SetParent(transform, false);

            if (_rocketPrefab != null)
            {
                var body = Instantiate(_rocketPrefab, root.transform, false);
                body.transform.localScale = Vector3.one * (item == 45 ? 2.4f : 1.8f);
                // Colliders on the visual body are removed so the flying model cannot collide with
                // anything.
                foreach (var c in body.GetComponentsInChildren<Collider>()) Destroy(c);
            }
            // Item 46 swaps the powder look for frost: smoke with the fog material and no Sheet
            // setup, ice sparks, a blue light and the frost impact.
            bool frost = item == 46;
            var smoke = FxBuilder.Make(root.transform, "Trail", frost ? Mat("fx_fog", false) : _lib.smoke, true);
            var sm = smoke.main;
            sm.loop = true;
            sm.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.4f);
            sm.startSize = new ParticleSystem.MinMaxCurve(0.9f, 1.6f);
            sm.startSpeed = 0.3f;
            sm.startColor = frost ? new Color(0.85f, 0.95f, 1f, 0.6f) : new Color(0.55f, 0.53f, 0.5f, 0.55f);
            var em = smoke.emission;
            // Smoke is emitted per unit of distance travelled, so the trail's density does not
            // depend on frame rate.
            em.rateOverDistance = 4f;
            FxBuilder.SizeOverLife(smoke, 0.6f, 2.2f);
            if (!frost) FxBuilder.Sheet(smoke);
            var sparks = FxBuilder.Make(root.transform, "Sparks", Mat(frost ? "fx_ice" : "fx_ember", true), true);
            var sp = sparks.main;
            sp.loop = true;
            sp.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            sp.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
            sp.startSpeed = new ParticleSystem.MinMaxCurve(1f, 3f);
            // Item 10 gets orange sparks; other non-frost shells get a paler gold.
            sp.startColor = frost ? new Color(0.8f, 0.95f, 1f)
                : item == 10 ? new Color(1f, 0.6f, 0.2f) : new Color(1f, 0.82f, 0.45f);
            var se = sparks.emission;
            se.rateOverTime = 40f;
            smoke.Play(); sparks.Play();
            // The shell glows as it flies (reads at puffy-scene distance).
            var light = FxBuilder.FlashLight(root.transform,
                frost ? new Color(0.5f, 0.85f, 1f) : new Color(1f, 0.6f, 0.25f), 10f);
            // Held at 3 for the whole flight and only switched off at impact.
            light.intensity = 3f;

            float flight = dist / speed;
            Vector3 dir = (to - from).normalized;
            for (float t = 0; t < flight; t += Time.deltaTime)
            {
                float k = t / flight;
                // k is linear progress from 0 to 1. Arc height is capped at min(10, dist*0.12): a
                // 50-unit shot peaks at 6 units, and shots of about 84 units or more reach the
                // full 10.
                Vector3 pos = Vector3.Lerp(from, to, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * Mathf.Min(10, dist * 0.12f);
                // A point 2% further along the same arc sets the facing, so the body noses up and
                // then down with the curve.
                Vector3 ahead = Vector3.Lerp(from, to, Mathf.Min(1, k + 0.02f)) + Vector3.up * Mathf.Sin(Mathf.Min(1, k + 0.02f) * Mathf.PI) * Mathf.Min(10, dist * 0.12f);
                // Falls back to the straight direction when pos and ahead nearly coincide, as on a
                // very short shot, because LookRotation needs a non-zero vector.
                root.transform.SetPositionAndRotation(pos, Quaternion.LookRotation((ahead - pos).sqrMagnitude > 1e-4f ? ahead - pos : dir));
                yield return null;
            }
            // Removes only the model, that is, children with neither particles nor a light. The
            // trails stop emitting but stay on the root, so their live particles fade out before
            // the root is destroyed two seconds later. Destroy is deferred to the end of the
            // frame, so removing children does not disturb this loop.
            foreach (Transform c in root.transform)
                if (c.GetComponent<ParticleSystem>() == null && c.GetComponent<Light>() == null) Destroy(c.gameObject);
            smoke.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            sparks.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            light.enabled = false;
            string impact;
            // Impact recipe per item: 10 and 93 use fire, 45 and 92 thunder, 46 frost, and
            // anything else powder.
            switch (item)
            {
                case 10:
                case 93: impact = "hit_fire"; break;
                case 45:
                case 92: impact = "hit_thunder"; break;
                case 46: impact = "hit_frost"; break;
                default: impact = "hit_powder"; break;
            }
            // The effect faces back along the flight direction. Items numbered 92 and above get
            // larger impacts: 1.4x here and bigger explosion scales below.
            Play(impact, to, Quaternion.LookRotation(-dir), item >= 92 ? 1.4f : 1f);
            // Frost shells skip the explosion layers.
            if (item != 46)
            {
                ExplosionFx.Play(ExplosionFx.Kind.Burst, to, item >= 92 ? 1.7f : 1.25f);
                ExplosionFx.Play(ExplosionFx.Kind.Blast, to, item >= 92 ? 1.5f : 1.05f);
            }
            // Only items 45, 92 and 93 shake the camera, and 92 and 93 shake it harder.
            if (item == 45 || item == 92 || item == 93)
                CameraShake.AddAt(to, item >= 92 ? 0.8f : 0.5f);
            // Called after the visuals start, with the fixed aim point rather than the target's
            // current position.
            onImpact?.Invoke(to);
            Destroy(root, 2f);
        }

        IEnumerator MineRoutine(Transform target, Action<Vector3> onImpact)
        {
            // A random point within 6 units either way along the target's right and forward axes,
            // at a fixed height of -1.2 whatever the target's own height.
            Vector3 at = target.position + target.right * UnityEngine.Random.Range(-6f, 6f)
                + target.forward * UnityEngine.Random.Range(-6f, 6f);
            at.y = -1.2f;
            GameObject mine = null;
            if (_minePrefab != null) { mine = Instantiate(_minePrefab, transform, false); mine.transform.position = at; mine.transform.localScale = Vector3.one * 2.2f; }
            // Over 0.7 seconds the mine rises 1.6 units, reaching the top at 0.5 seconds because
            // SmoothStep clamps its input. Meanwhile it spins 120 degrees per second and rocks by
            // up to 6 degrees; it does not follow the target.
            for (float t = 0; t < 0.7f; t += Time.deltaTime)
            {
                if (mine != null) { mine.transform.position = at + Vector3.up * Mathf.SmoothStep(0, 1.6f, t / 0.5f);
                    mine.transform.rotation = Quaternion.Euler(0, t * 120f, Mathf.Sin(t * 14f) * 6f); }
                yield return null;
            }
            // Without a prefab, the blast sits 1 unit above the spawn point.
            Vector3 pos = mine != null ? mine.transform.position : at + Vector3.up;
            if (mine != null) Destroy(mine);
            // Pooled spray and ring first, then the shared explosion layers one unit higher.
            Play("mine_blast", pos, Quaternion.identity, 1f);
            ExplosionFx.Play(ExplosionFx.Kind.Burst, pos + Vector3.up, 1.5f);
            ExplosionFx.Play(ExplosionFx.Kind.Blast, pos + Vector3.up, 1.3f);
            CameraShake.AddAt(pos, 0.35f);
            onImpact?.Invoke(pos);
        }

        /// <summary>Powder smoke / rage aura parented to a target (fog, mark stamp).</summary>
        IEnumerator Attached(Transform target, string key, float seconds)
        {
            // The root is a child of the target, so destroying the target also removes the effect;
            // the null check before Destroy covers that case. The mark sits 7 units up and the fog
            // 2 units up.
            var root = new GameObject("ItemFx_" + key);
            root.transform.SetParent(target, false);
            root.transform.localPosition = Vector3.up * (key == "mark" ? 7f : 2f);
            var systems = new List<ParticleSystem>();
            // Any key other than 'fog' builds the mark rune.
            if (key == "fog")
            {
                var fog = FxBuilder.Make(root.transform, "Fog", Mat("fx_fog", false), true);
                var m = fog.main;
                m.loop = true;
                m.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5f);
                m.startSize = new ParticleSystem.MinMaxCurve(12f, 22f);
                m.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1.2f);
                m.startColor = new Color(0.86f, 0.88f, 0.9f, 0.75f);
                m.maxParticles = 80;
                m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                var em = fog.emission;
                em.rateOverTime = 14f;
                // A burst of 24 fills the cloud at once, then 14 per second keep it up, capped at
                // 80 particles.
                em.SetBursts(new[] { new ParticleSystem.Burst(0f, 24) });
                FxBuilder.Shape(fog, ParticleSystemShapeType.Sphere, 25, 14f);
                FxBuilder.SizeOverLife(fog, 0.7f, 1.3f);
                FxBuilder.FadeOut(fog, new Color(0.86f, 0.88f, 0.9f, 0.75f),
                    new Color(0.86f, 0.88f, 0.9f, 0f), 0.2f);
                FxBuilder.Spin(fog, 8f);
                systems.Add(fog);
            }
            else
            {
                var rune = FxBuilder.Make(root.transform, "Rune", Mat("fx_rune", true), false);
                var m = rune.main;
                m.loop = true;
                m.startLifetime = 2.2f;
                m.startSize = 14f;
                m.startSpeed = 0f;
                // One rune at the start plus one per second, each living 2.2 seconds, keeps two or
                // three overlapping runes alive; maxParticles 4 bounds the count.
                m.maxParticles = 4;
                m.startColor = new Color(1f, 0.3f, 0.22f, 1f);
                // maxParticleSize is a fraction of screen size, so 50 effectively removes the cap
                // and the 14-unit rune is not shrunk near the camera.
                rune.GetComponent<ParticleSystemRenderer>().maxParticleSize = 50f;
                var em = rune.emission;
                em.rateOverTime = 1f;
                em.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });
                FxBuilder.Horizontal(rune);
                FxBuilder.Spin(rune, 40f);
                FxBuilder.FadeOut(rune, new Color(1f, 0.25f, 0.2f, 0.9f),
                    new Color(1f, 0.25f, 0.2f, 0f), 0.25f);
                FxBuilder.SizeOverLife(rune, 0.85f, 1.1f);
                systems.Add(rune);
                // The stamp is a pooled one-shot, played once when the mark starts. It sits in
                // world space at the target's position and does not follow it.
                Play("mark_stamp", target.position + Vector3.up * 3f, Quaternion.identity, 1f);
            }
            foreach (var s in systems) s.Play();
            // A seconds value of zero or less ends the effect in the same frame it started.
            float end = Time.time + seconds;
            while (Time.time < end && target != null) yield return null;
            // StopEmitting lets live particles finish, and the root is destroyed four seconds
            // later.
            foreach (var s in systems) if (s != null) s.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            if (root != null) Destroy(root, 4f);
        }

        /// <summary>Teleport countdown aura on the using ship (8d.8).</summary>
        public void TeleportAura(Transform ship, float seconds, ShipHullHealth hull)
        {
            // The aura runs until the time is up, the ship is destroyed or the hull reports sunk.
            if (ship != null) StartCoroutine(TeleportAuraRun(ship, seconds, hull));
        }

        /// <summary>Public label swap before the aura starts: "Teleport" for self, "<player> is teleporting".</summary>
        public void SetTeleportCaption(string text) { _teleportTo = string.IsNullOrEmpty(text) ? "Teleport" : text; }

        IEnumerator TeleportAuraRun(Transform ship, float seconds, ShipHullHealth hull)
        {
            // The rune disc, expanding ring, rising glyphs and point light are parented to the
            // ship so they move with it; the countdown label lives on its own screen-space canvas.
            var root = new GameObject("ItemFx_teleport");
            root.transform.SetParent(ship, false);
            root.transform.localPosition = Vector3.up * 0.6f;
            Color gold = new Color(0.45f, 0.85f, 1f, 1f);
            // The "lilypad": a flat rune disc (Hazy Moon ring) under the ship…
            var rune = FxBuilder.Make(root.transform, "Rune", Mat("fx_rune", true), false);
            var rm = rune.main;
            rm.loop = true;
            rm.startLifetime = 1.6f; rm.startSize = 26f; rm.startSpeed = 0f;
            // A 1.6-second life at 1.2 per second, plus the opening burst, keeps about two
            // overlapping discs; maxParticles 3 bounds the count.
            rm.maxParticles = 3;
            rm.startColor = gold;
            rune.GetComponent<ParticleSystemRenderer>().maxParticleSize = 60f;
            var re = rune.emission;
            re.rateOverTime = 1.2f;
            re.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });
            FxBuilder.Horizontal(rune);
            FxBuilder.Spin(rune, 70f);
            FxBuilder.FadeOut(rune, new Color(0.5f, 0.8f, 1f, 0.9f), new Color(0.6f, 0.4f, 1f, 0f), 0.2f);
            // …an expanding shockwave ring off the same disc sprite…
            var ring = FxBuilder.Make(root.transform, "Ring", Mat("fx_ring", true), false);
            var gm = ring.main;
            gm.loop = true;
            gm.startLifetime = 1.0f; gm.startSize = 8f; gm.startSpeed = 0f;
            gm.maxParticles = 4;
            gm.startColor = new Color(0.7f, 0.55f, 1f, 1f);
            ring.GetComponent<ParticleSystemRenderer>().maxParticleSize = 60f;
            var ge = ring.emission;
            ge.rateOverTime = 1f;
            FxBuilder.Horizontal(ring);
            // Each ring grows from 8 to 8*4.2 = 33.6 units over its one-second life, and one ring
            // is emitted per second.
            FxBuilder.SizeOverLife(ring, 1.0f, 4.2f);
            FxBuilder.FadeOut(ring, new Color(0.7f, 0.55f, 1f, 0.9f), new Color(0.7f, 0.55f, 1f, 0f), 0.1f);
            // …plus violet-gold rune glyphs drifting up around the hull.
            var sparks = FxBuilder.Make(root.transform, "Glyphs", Mat("fx_glyph", true), true);
            var sm = sparks.main;
            sm.loop = true;
            sm.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.0f);
            sm.startSize = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
            sm.startSpeed = 0f;                // they hang on their radial spawn points…
            sm.maxParticles = 120;
            sm.startColor = new ParticleSystem.MinMaxGradient(gold, new Color(0.75f, 0.55f, 1f, 1f));
            sm.gravityModifier = -0.35f;       // …and rise (rune glyphs, not embers)
            var se = sparks.emission;
            se.rateOverTime = 26f;
            // Glyphs spawn on a circle of radius 11 around the hull.
            FxBuilder.Shape(sparks, ParticleSystemShapeType.Circle, 25f, 11f);
            sparks.GetComponent<ParticleSystemRenderer>().maxParticleSize = 8f;
            FxBuilder.FadeOut(sparks, gold, new Color(0.6f, 0.4f, 1f, 0f), 0.2f);
            var light = new GameObject("Glow").AddComponent<Light>();
            light.transform.SetParent(root.transform, false);
            light.transform.localPosition = Vector3.up * 4f;
            light.type = LightType.Point;
            light.color = new Color(0.55f, 0.7f, 1f);
            light.range = 28f;
            // Starts dark; the countdown loop sets the intensity every frame.
            light.intensity = 0f;
            foreach (var s in new[] { rune, ring, sparks }) s.Play();
            // Drachma countdown label: screen-space canvas pinned above the ship with
            // a quick pop-in tick each second — "the charge is almost home", visibly.
            var canvasGo = new GameObject("TeleportCountdown", typeof(Canvas), typeof(CanvasScaler));
            var cvs = canvasGo.GetComponent<Canvas>();
            cvs.renderMode = RenderMode.ScreenSpaceOverlay;
            // The sorting order decides how this canvas stacks against other overlay canvases.
            cvs.sortingOrder = 7;
            var scaler = canvasGo.GetComponent<CanvasScaler>();
            // With a 1600x900 reference resolution and a 0.5 match, the canvas scale follows the
            // screen size, so pixel positions are divided by that scale below.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1600, 900);
            scaler.matchWidthOrHeight = 0.5f;
            var art = LoginArtConfig.Load();
            // Uses the login art's heading font when one is configured, and Unity's built-in
            // legacy font otherwise.
            var font = art != null && art.headingFont != null ? art.headingFont
                                                              : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            var tgo = new GameObject("Count", typeof(RectTransform));
            tgo.transform.SetParent(canvasGo.transform, false);
            var txt = tgo.AddComponent<UnityEngine.UI.Text>();
            txt.font = font; txt.fontSize = 30; txt.alignment = TextAnchor.MiddleCenter;
            txt.color = new Color(0.75f, 0.92f, 1f); txt.horizontalOverflow = HorizontalWrapMode.Overflow;
            txt.verticalOverflow = VerticalWrapMode.Overflow; txt.raycastTarget = false;
            var dn = tgo.AddComponent<UnityEngine.UI.Outline>();
            dn.effectColor = new Color(0.1f, 0.05f, 0.25f, 0.95f); dn.effectDistance = new Vector2(2, -2);
            var trt = (RectTransform)tgo.transform;
            // Anchored at the bottom-left corner, so anchoredPosition is measured from the same
            // origin as screen coordinates.
            trt.anchorMin = trt.anchorMax = Vector2.zero; trt.sizeDelta = new Vector2(520, 44);
            RectTransform layer = (RectTransform)canvasGo.transform;

            float end = Time.time + seconds;
            while (Time.time < end && ship != null && (hull == null || !hull.IsSunk))
            {
                float left = end - Time.time;
                // A flicker of 1.2 either way around 1.5 at 6 rad/s, plus a ramp from 0 to 3 as
                // the countdown runs out; halfway through, the ramp adds 1.5. The loop only runs
                // while time remains, so a seconds value of zero or less never reaches the
                // division.
                light.intensity = 1.5f + 1.2f * Mathf.Sin(Time.time * 6f) + (1f - left / seconds) * 3f;
                var cam = Camera.main;
                if (cam != null)
                {
                    // The label is pinned 18 units above the ship and hidden when that point is
                    // behind the camera (z <= 0).
                    Vector3 s = cam.WorldToScreenPoint(ship.position + Vector3.up * 18f);
                    tgo.SetActive(s.z > 0);
                    // Screen pixels divided by the canvas scale give canvas units: on a 3200x1800
                    // screen the scale is 2, so pixel 1600 maps to 800.
                    float k = layer.lossyScale.x > 0 ? 1f / layer.lossyScale.x : 1f;
                    trt.anchoredPosition = new Vector2(s.x, s.y) * k;
                }
                // Ceil shows the whole seconds still to go: 2.3 seconds left reads as 3 and 0.1
                // reads as 1, so 0 is never shown.
                txt.text = $"{_teleportTo}  {Mathf.CeilToInt(left)}";
                float frac = left - Mathf.Floor(left);
                // frac is the part of the current second still left. Each new number therefore
                // appears at about 1.35x and eases back to 1x as its second runs out; frac 0.5
                // gives 1.0875.
                tgo.transform.localScale = Vector3.one * (1f + 0.35f * frac * frac);
                yield return null;
            }
            // Reached on timeout, ship loss or sinking. The canvas goes at once, the particles
            // stop emitting and fade, and the root follows after 2.5 seconds.
            Destroy(canvasGo);
            foreach (var s in new[] { rune, ring, sparks })
                if (s != null) s.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (light != null) Destroy(light.gameObject);
            if (root != null) Destroy(root, 2.5f);
        }

        /// <summary>Short outward star burst where the teleported hull appears (8d.8 payoff).</summary>
        public void TeleportBurst(Vector3 pos)
        {
            // One-shot and not pooled: the object is placed in world space without a parent and
            // destroyed after 2.5 seconds.
            var root = new GameObject("ItemFx_teleport_burst");
            root.transform.position = pos + Vector3.up * 2f;
            var stars = FxBuilder.Make(root.transform, "Star", Mat("fx_star", true), true);
            FxBuilder.Burst(stars, 40, (0.6f, 1.2f), (8f, 22f), (1.2f, 2.6f), new Color(0.7f, 0.85f, 1f, 1f));
            FxBuilder.Shape(stars, ParticleSystemShapeType.Sphere, 25, 4f);
            stars.GetComponent<ParticleSystemRenderer>().maxParticleSize = 10f;
            FxBuilder.FadeOut(stars, new Color(0.8f, 0.9f, 1f, 1f), new Color(0.6f, 0.4f, 1f, 0f), 0.05f);
            var ring = FxBuilder.Make(root.transform, "Ring", Mat("fx_ring", true), false);
            // A single ring 6 units wide grows to 42 units (1 to 7 times) over 0.7 seconds.
            FxBuilder.Burst(ring, 1, (0.7f, 0.7f), (0f, 0f), (6f, 6f), new Color(0.6f, 0.75f, 1f, 1f));
            ring.GetComponent<ParticleSystemRenderer>().maxParticleSize = 80f;
            FxBuilder.Horizontal(ring);
            FxBuilder.SizeOverLife(ring, 1f, 7f);
            FxBuilder.FadeOut(ring, new Color(0.7f, 0.8f, 1f, 1f), new Color(0.7f, 0.5f, 1f, 0f), 0.05f);
            var light = new GameObject("Flash").AddComponent<Light>();
            light.transform.SetParent(root.transform, false);
            light.type = LightType.Point;
            light.color = new Color(0.6f, 0.75f, 1f);
            light.range = 45f;
            light.intensity = 8f;
            stars.Play(); ring.Play();
            // A linear fade from 8 to 0 over 0.6 seconds, unlike the squared fade that pooled rigs
            // get in Update.
            StartCoroutine(FadeLight(light, 0.6f));
            Destroy(root, 2.5f);
        }

        IEnumerator FadeLight(Light l, float t)
        {
            // The peak is captured once, and the loop ends early if the light is destroyed along
            // with its root.
            float peak = l != null ? l.intensity : 0f;
            float t0 = Time.time;
            while (l != null && Time.time < t0 + t)
            {
                // The fade is linear: halfway through the time, the intensity is half the peak.
                l.intensity = peak * (1f - (Time.time - t0) / t);
                yield return null;
            }
            if (l != null) l.enabled = false;
        }

        /// <summary>Loadouts whose repair effect is currently running.</summary>
        readonly HashSet<ShipLoadout> _repairing = new HashSet<ShipLoadout>();

        /// <summary>A cross/plus field over the repairing ship while it Repairs.</summary>
        public void Repair(Transform ship, ShipLoadout lo)
        {
            // A loadout already in _repairing is ignored, so repeated calls during one repair do
            // not stack effects.
            if (ship == null || lo == null || _repairing.Contains(lo)) return;
            StartCoroutine(RepairRun(ship, lo));
        }

        IEnumerator RepairRun(Transform ship, ShipLoadout lo)
        {
            // Added before the first yield. StartCoroutine runs synchronously up to that point, so
            // the guard in Repair already sees the entry on a second call in the same frame.
            _repairing.Add(lo);
            var root = new GameObject("ItemFx_repair");
            root.transform.SetParent(ship, false);
            root.transform.localPosition = Vector3.up * 1.5f;
            // Cross-bearing FIELD at deck level above the ship — crosses over its own colours
            // inside a half-open tent of green smoke.
            float fieldRadius = 13f;
            // The field radius is the larger horizontal extent of the first child renderer found,
            // times 0.9, clamped to 9..22: extents of 8 and 30 give 27, which is clamped to 22.
            // Without a renderer it stays 13.
            var rendererOps = ship.GetComponentInChildren<Renderer>();
            if (rendererOps != null)
                fieldRadius = Mathf.Clamp(Mathf.Max(rendererOps.bounds.extents.x, rendererOps.bounds.extents.z) * 0.9f, 9f, 22f);
            Color gcol = new Color(0.45f, 1f, 0.55f, 1f);
            var crosses = FxBuilder.Make(root.transform, "Crosses", Mat("fx_cross", true), true);
            var cmr = crosses.main;
            cmr.loop = true;
            cmr.startLifetime = new ParticleSystem.MinMaxCurve(2.6f, 3.4f);
            cmr.startSize = new ParticleSystem.MinMaxCurve(4.5f, 6.5f);
            cmr.startSpeed = 0f;
            cmr.maxParticles = 60;
            cmr.startColor = gcol;
            // Local simulation keeps the crosses with the ship as it moves.
            cmr.simulationSpace = ParticleSystemSimulationSpace.Local;
            var cem = crosses.emission;
            cem.rateOverTime = 11f;
            FxBuilder.Shape(crosses, ParticleSystemShapeType.Circle, 25, fieldRadius);
            var csh = crosses.shape;
            csh.rotation = new Vector3(90f, 0f, 0f); // horizontal ring at the field's rim
            // With radiusThickness 0.05, crosses spawn only near the circle's edge, so they start
            // on the rim of the field.
            csh.radiusThickness = 0.05f;
            var cvel = crosses.velocityOverLifetime;
            cvel.enabled = true;
            cvel.space = ParticleSystemSimulationSpace.Local;
            cvel.orbitalY = 0.9f; // slow lazy spin around the ship
            cvel.y = 1.3f;        // crosses drift UP through the field and glide out at the top
            cvel.x = 0f; cvel.z = 0f;
            FxBuilder.FadeOut(crosses, gcol, new Color(0.45f, 1f, 0.55f, 0f), 0.2f);
            Color gsm = new Color(0.35f, 0.9f, 0.42f, 0.36f);
            var smoke = FxBuilder.Make(root.transform, "GreenSmoke", Mat("fx_fog", false), true);
            var smr = smoke.main;
            smr.loop = true;
            smr.startLifetime = new ParticleSystem.MinMaxCurve(3f, 4.5f);
            smr.startSize = new ParticleSystem.MinMaxCurve(6f, 10f);
            smr.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 3f);
            smr.maxParticles = 90;
            smr.startColor = gsm;
            smr.gravityModifier = -0.05f;
            smr.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            var sem = smoke.emission;
            sem.rateOverTime = 11f;
            // Smoke fills a sphere of less than half the field radius, inside the ring of crosses.
            FxBuilder.Shape(smoke, ParticleSystemShapeType.Sphere, 25, fieldRadius * 0.45f);
            smoke.GetComponent<ParticleSystemRenderer>().maxParticleSize = 25f;
            FxBuilder.FadeOut(smoke, gsm, new Color(0.35f, 0.9f, 0.42f, 0f), 0.2f);
            FxBuilder.Spin(smoke, 25f);
            var light = new GameObject("RepairLight").AddComponent<Light>();
            light.transform.SetParent(root.transform, false);
            light.transform.localPosition = Vector3.up * 5f;
            light.type = LightType.Point; light.color = new Color(0.5f, 1f, 0.55f);
            // The light's reach scales with the field: 2.6*13 = 33.8 for the default radius.
            light.range = fieldRadius * 2.6f;
            crosses.Play(); smoke.Play();
            float t0 = Time.time;
            // Runs while the loadout reports Repairing, and for at least half a second so a repair
            // that ends at once still shows. It stops if the ship or the loadout is destroyed.
            while (ship != null && lo != null && (lo.Repairing || Time.time < t0 + 0.5f))
            {
                light.intensity = 2f + 0.6f * Mathf.Sin(Time.time * 4f);
                yield return null;
            }
            if (crosses != null) crosses.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (smoke != null) smoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (light != null) Destroy(light.gameObject);
            if (root != null) Destroy(root, 4.5f);
            // Removed last, after cleanup, so Repair can start a fresh effect for this loadout.
            _repairing.Remove(lo);
        }

        /// <summary>Tortuga charge (its own ability) and the public vanish pop (8d.7).</summary>
        public void TortugaLight(Transform ship, float seconds, bool own)
        {
            if (ship == null) return;
            // Other players see only a one-shot haze at the ship's position, and seconds is unused
            // on that path; the owner gets the lasting aura.
            if (!own)
            {
                // Not parented to the ship, and destroyed after 3.5 seconds.
                var pop = new GameObject("ItemFx_tortuga_vanish") { transform = { position = ship.position + Vector3.up * 3f } };
                var haze = FxBuilder.Make(pop.transform, "Haze", Mat("fx_fog", false), true);
                FxBuilder.Burst(haze, 18, (1.6f, 2.6f), (1f, 4f), (8f, 16f), new Color(0.62f, 0.85f, 0.62f, 0.55f));
                FxBuilder.Shape(haze, ParticleSystemShapeType.Sphere, 25, 8f);
                haze.GetComponent<ParticleSystemRenderer>().maxParticleSize = 40f;
                FxBuilder.FadeOut(haze, new Color(0.62f, 0.85f, 0.62f, 0.55f), new Color(0.62f, 0.85f, 0.62f, 0f), 0.15f);
                haze.Play();
                Destroy(pop, 3.5f);
                return;
            }
            StartCoroutine(TortugaRun(ship, seconds));
        }

        IEnumerator TortugaRun(Transform ship, float seconds)
        {
            var root = new GameObject("ItemFx_tortuga");
            root.transform.SetParent(ship, false);
            root.transform.localPosition = Vector3.up * 2f;
            // A very low alpha (0.13) keeps the haze faint.
            Color soft = new Color(0.55f, 1f, 0.6f, 0.13f);
            var haze = FxBuilder.Make(root.transform, "Haze", Mat("fx_fog", false), true);
            var hm = haze.main;
            hm.loop = true;
            hm.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
            hm.startSize = new ParticleSystem.MinMaxCurve(5f, 9f);
            hm.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
            hm.maxParticles = 60;
            hm.startColor = soft;
            hm.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            var he = haze.emission;
            he.rateOverTime = 4f;
            FxBuilder.Shape(haze, ParticleSystemShapeType.Sphere, 25, 11f);
            haze.GetComponent<ParticleSystemRenderer>().maxParticleSize = 30f;
            FxBuilder.FadeOut(haze, soft, new Color(0.55f, 1f, 0.6f, 0f), 0.25f);
            FxBuilder.Spin(haze, 10f);
            var motes = FxBuilder.Make(root.transform, "Motes", Mat("fx_ember", true), true);
            var mm = motes.main;
            mm.loop = true;
            mm.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 2.5f);
            mm.startSize = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
            mm.startSpeed = 0.4f;
            mm.maxParticles = 80;
            mm.startColor = new Color(0.75f, 1f, 0.55f, 1f);
            mm.gravityModifier = -0.15f;
            var me = motes.emission;
            me.rateOverTime = 14f;
            FxBuilder.Shape(motes, ParticleSystemShapeType.Sphere, 25, 7f);
            var light = new GameObject("Lantern").AddComponent<Light>();
            light.transform.SetParent(root.transform, false);
            light.transform.localPosition = Vector3.up * 6f;
            light.type = LightType.Point; light.color = new Color(0.55f, 1f, 0.5f);
            light.range = 24f;
            haze.Play(); motes.Play();
            // Read once; it may be null.
            var lo = ship.GetComponent<ShipLoadout>();
            float start = Time.time, end = Time.time + seconds;
            // Ends when the time is up or the ship is gone. With a loadout it also ends once
            // Stealthed is false, but not within the first second, so the aura still shows if the
            // stealth flag is set a little later. Without a loadout it runs the full time.
            while (ship != null && Time.time < end && (lo == null || lo.Stealthed || Time.time < start + 1f))
            {
                // Two sines at 3.1 and 11 rad/s give an uneven flicker between 0.85 and 2.35.
                light.intensity = 1.6f + 0.5f * Mathf.Sin(Time.time * 3.1f) + 0.25f * Mathf.Sin(Time.time * 11f);
                yield return null;
            }
            if (haze != null) haze.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (motes != null) motes.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (light != null) Destroy(light.gameObject);
            if (root != null) Destroy(root, 4f);
        }

        void Play(string key, Vector3 pos, Quaternion rot, float scale)
        {
            // Without a library, no pooled effect plays.
            if (_lib == null) return;
            // A queue is created per key on first request, including keys that Build does not
            // know.
            if (!_pools.TryGetValue(key, out var q)) _pools[key] = q = new Queue<Rig>();
            // Reuses an idle rig or builds a new one; unknown keys yield null, and nothing is
            // played.
            Rig r = q.Count > 0 ? q.Dequeue() : Build(key);
            if (r == null) return;
            r.Root.transform.SetPositionAndRotation(pos, rot);
            // Scale is set on every play because a reused rig keeps the scale of its last play.
            r.Root.transform.localScale = Vector3.one * scale;
            r.Root.SetActive(true);
            // Clear removes leftovers from the previous play before the restart. Every system is
            // in Systems, so each is played on its own without the children flag.
            foreach (var s in r.Systems) { s.Clear(true); s.Play(false); }
            r.Started = Time.time;
            // The light is reset to its peak because Update left it dimmed and disabled after the
            // last play.
            if (r.Light) { r.Light.enabled = true; r.Light.intensity = r.LightPeak; }
            // Update now owns the rig until its Lifetime has passed.
            _active.Add(r);
        }

        void Update()
        {
            float now = Time.time;
            // Iterates backwards so RemoveAt does not skip the next rig.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                Rig r = _active[i];
                float alive = now - r.Started;
                if (r.Light)
                {
                    // Squared fade: with a peak of 6 over 0.5 seconds, k is 0.5 at 0.25 seconds
                    // and the intensity 1.5; once k reaches 0 the light is disabled.
                    float k = Mathf.Clamp01(1f - alive / r.LightTime);
                    r.Light.intensity = r.LightPeak * k * k;
                    if (k <= 0f) r.Light.enabled = false;
                }
                // Rigs are hidden and pooled strictly by Lifetime, so a recipe's Lifetime must
                // cover its longest particle or that particle is cut off.
                if (alive < r.Lifetime) continue;
                r.Root.SetActive(false);
                _active.RemoveAt(i);
                // Goes back to the queue named by its key, ready for the next Play.
                _pools[r.Key].Enqueue(r);
            }
        }

        // ---------------- Builders ----------------

        Rig New(string key, float life)
        {
            // Rigs are parented to this object, which survives scene loads, so pooled rigs survive
            // too; Play sets the world position each time.
            var r = new Rig { Key = key, Root = new GameObject("ItemFx_" + key), Lifetime = life };
            r.Root.transform.SetParent(transform, false);
            return r;
        }

        ParticleSystem Add(Rig r, string name, Material m, bool world = true)
        {
            var ps = FxBuilder.Make(r.Root.transform, name, m, world);
            // Registering the system in the rig is what lets Play clear and restart it on reuse; a
            // system made without Add would not replay.
            r.Systems.Add(ps);
            return ps;
        }

        void Light(Rig r, Color c, float range, float peak, float time)
        {
            // Each rig holds one light; if this is called twice, Update controls only the later
            // light.
            r.Light = FxBuilder.FlashLight(r.Root.transform, c, range);
            r.LightPeak = peak; r.LightTime = time;
        }

        // A one-shot ring expanding across the ground (8d.4 milestone ring recipe).
        void Ring(Rig r, string sprite, bool glow, Color c, float from, float to, float life)
        {
            var ps = Add(r, "Ring", Mat(sprite, glow), false);
            // One particle that starts 'from' units wide and lives 'life' seconds.
            FxBuilder.Burst(ps, 1, (life, life), (0f, 0f), (from, from), c);
            FxBuilder.Horizontal(ps);
            // Size over life scales from 1 to to/from, so the ring ends 'to' units wide: 8 to 120
            // is a 15x growth. The Max guard keeps a zero 'from' from dividing by zero.
            FxBuilder.SizeOverLife(ps, 1f, to / Mathf.Max(0.01f, from));
            FxBuilder.FadeOut(ps, c, new Color(c.r, c.g, c.b, 0f), 0.15f);
            // A fraction of screen size, so 50 lifts the usual on-screen size cap for large rings.
            ps.GetComponent<ParticleSystemRenderer>().maxParticleSize = 50f;
        }

        Rig Build(string key)
        {
            // Each case builds one recipe with its pool Lifetime. The cast keys must match the
            // Family names that Cast appends, and unknown keys return null.
            switch (key)
            {
                case "cast_Damage":
                {
                    var r = New(key, 2.5f);
                    var embers = Add(r, "Embers", Mat("fx_ember", true));
                    FxBuilder.Burst(embers, 45, (0.8f, 1.6f), (4f, 11f), (0.5f, 1.1f), new Color(1f, 0.55f, 0.2f));
                    FxBuilder.Shape(embers, ParticleSystemShapeType.Cone, 35, 5f);
                    // The cone is rotated -90 degrees about X so it opens upwards.
                    embers.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                    // Negative gravity makes the embers float up.
                    FxBuilder.Gravity(embers, -0.4f);
                    var stars = Add(r, "Stars", Mat("fx_star", true));
                    FxBuilder.Burst(stars, 10, (0.4f, 0.7f), (2f, 5f), (1.2f, 2.2f), new Color(1f, 0.4f, 0.25f));
                    FxBuilder.Shape(stars, ParticleSystemShapeType.Sphere, 25, 6f);
                    // This ring grows from 6 to 30 units over 0.8 seconds.
                    Ring(r, "fx_ring", true, new Color(1f, 0.35f, 0.2f, 0.9f), 6f, 30f, 0.8f);
                    Light(r, new Color(1f, 0.45f, 0.2f), 30f, 5f, 0.6f);
                    return r;
                }
                case "cast_Defence":
                {
                    var r = New(key, 2.5f);
                    var shield = Add(r, "Shield", Mat("fx_shield", true), false);
                    FxBuilder.Burst(shield, 1, (1.3f, 1.3f), (0f, 0f), (14f, 14f), new Color(1f, 0.85f, 0.6f, 0.95f));
                    FxBuilder.Horizontal(shield);
                    FxBuilder.SizeOverLife(shield, 0.7f, 2.2f);
                    FxBuilder.FadeOut(shield, new Color(1f, 0.85f, 0.6f, 0.95f), new Color(1f, 0.85f, 0.6f, 0f), 0.15f);
                    FxBuilder.Spin(shield, 30f);
                    shield.GetComponent<ParticleSystemRenderer>().maxParticleSize = 50f;
                    // Two rings expand together: a gold one from 10 to 36 units, and one using the
                    // shield sprite from 18 to 40.
                    Ring(r, "fx_ring", true, new Color(1f, 0.82f, 0.45f, 1f), 10f, 36f, 1.1f);
                    Ring(r, "fx_shield", true, new Color(1f, 0.9f, 0.6f, 1f), 18f, 40f, 1.3f);
                    var glints = Add(r, "Glints", Mat("fx_star", true));
                    FxBuilder.Burst(glints, 24, (0.6f, 1.1f), (1f, 4f), (0.6f, 1.2f), new Color(1f, 0.75f, 0.4f));
                    FxBuilder.Shape(glints, ParticleSystemShapeType.Circle, 25, 12f);
                    glints.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                    Light(r, new Color(1f, 0.7f, 0.35f), 26f, 3f, 0.8f);
                    return r;
                }
                case "cast_Speed":
                {
                    var r = New(key, 2.2f);
                    var wind = Add(r, "Wind", Mat("fx_wind", false), false);
                    FxBuilder.Burst(wind, 14, (0.6f, 1.1f), (8f, 16f), (4f, 7f), new Color(0.9f, 1f, 1f, 0.85f));
                    FxBuilder.Shape(wind, ParticleSystemShapeType.Circle, 25, 14f);
                    wind.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                    var vel = wind.velocityOverLifetime;
                    vel.enabled = true; vel.space = ParticleSystemSimulationSpace.Local;
                    // Orbital velocity swirls the wind around the ship, while negative radial
                    // velocity pulls it inwards.
                    vel.orbitalZ = 2.4f; vel.radial = -4f;
                    FxBuilder.FadeOut(wind, new Color(0.9f, 1f, 1f, 0.85f), new Color(0.9f, 1f, 1f, 0f), 0.2f);
                    FxBuilder.Stretch(wind, 0.05f, 1.6f);
                    Ring(r, "fx_ring", true, new Color(0.75f, 1f, 1f, 0.7f), 8f, 36f, 0.9f);
                    return r;
                }
                case "cast_Wisdom":
                {
                    var r = New(key, 3f);
                    var bloom = Add(r, "Stars", Mat("fx_star", true));
                    FxBuilder.Burst(bloom, 40, (1.4f, 2.4f), (1f, 3f), (0.6f, 1.4f), new Color(1f, 0.85f, 0.4f));
                    FxBuilder.Shape(bloom, ParticleSystemShapeType.Circle, 25, 9f);
                    bloom.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                    var vel = bloom.velocityOverLifetime;
                    vel.enabled = true; vel.space = ParticleSystemSimulationSpace.Local;
                    // The rotated circle emits in a horizontal plane; after the -90 degree turn
                    // about X, local z points up, so the stars rise while they orbit.
                    vel.orbitalZ = 1.5f; vel.z = 5f;
                    Light(r, new Color(1f, 0.85f, 0.45f), 24f, 3f, 1.2f);
                    return r;
                }
                case "cast_Time":
                {
                    var r = New(key, 2.6f);
                    var sand = Add(r, "Sand", Mat("fx_sand", true), false);
                    // Three large sand discs, 12 to 18 units wide, spun fast and grown from 0.5 to
                    // 1.6 times.
                    FxBuilder.Burst(sand, 3, (1.4f, 1.8f), (0f, 0f), (12f, 18f), new Color(1f, 0.9f, 0.6f, 0.95f));
                    FxBuilder.Horizontal(sand);
                    FxBuilder.Spin(sand, -200f); // fast counter-clockwise jitter — time rushing backwards
                    FxBuilder.SizeOverLife(sand, 0.5f, 1.6f);
                    FxBuilder.FadeOut(sand, new Color(1f, 0.9f, 0.6f, 0.95f), new Color(1f, 0.9f, 0.6f, 0f), 0.15f);
                    sand.GetComponent<ParticleSystemRenderer>().maxParticleSize = 50f;
                    // A single flash using the shared library material.
                    var f = Add(r, "Flash", _lib.flash, true);
                    FxBuilder.Burst(f, 1, (0.35f, 0.35f), (0f, 0f), (18f, 18f), new Color(1f, 0.85f, 0.5f));
                    Light(r, new Color(1f, 0.85f, 0.5f), 30f, 5f, 0.8f);
                    return r;
                }
                case "cast_Mending":
                {
                    var r = New(key, 2.8f);
                    var motes = Add(r, "Motes", Mat("fx_heal", true));
                    FxBuilder.Burst(motes, 30, (1.2f, 2f), (2f, 6f), (0.7f, 1.4f), new Color(0.7f, 1f, 0.55f));
                    FxBuilder.Shape(motes, ParticleSystemShapeType.Circle, 25, 10f);
                    motes.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                    FxBuilder.Gravity(motes, -0.5f); // wisps rise like incense
                    FxBuilder.Spin(motes, 90f);      // counter-rotating outside/inside pair reads as growth
                    Ring(r, "fx_ring", true, new Color(0.6f, 1f, 0.5f, 0.85f), 6f, 28f, 1.1f);
                    Light(r, new Color(0.6f, 1f, 0.5f), 24f, 3f, 1f);
                    return r;
                }
                case "cast_Banner":
                {
                    var r = New(key, 2.6f);
                    var badge = Add(r, "Glyph", Mat("fx_glyph", false), true);
                    FxBuilder.Burst(badge, 1, (1.8f, 1.8f), (0f, 0f), (6f, 6f), Color.white);
                    // A single glyph badge shows 14 units above the cast point.
                    badge.transform.localPosition = Vector3.up * 14f;
                    FxBuilder.SizeOverLife(badge, 0.6f, 1.15f);
                    FxBuilder.FadeOut(badge, Color.white, new Color(1f, 1f, 1f, 0f), 0.15f);
                    var sparks = Add(r, "Stars", Mat("fx_star", true));
                    FxBuilder.Burst(sparks, 24, (0.8f, 1.4f), (2f, 5f), (0.6f, 1.2f), new Color(0.6f, 0.75f, 1f));
                    FxBuilder.Shape(sparks, ParticleSystemShapeType.Sphere, 25, 8f);
                    Light(r, new Color(0.55f, 0.7f, 1f), 24f, 3f, 1f);
                    return r;
                }
                case "hit_powder":
                case "hit_fire":
                {
                    // Powder and fire share one recipe; fire gets a bigger flash (9 against 7) and
                    // twice the embers (50 against 25).
                    bool fire = key == "hit_fire";
                    var r = New(key, 3f);
                    var flash = Add(r, "Flash", _lib.flash);
                    FxBuilder.Burst(flash, 1, (0.2f, 0.2f), (0f, 0f), (fire ? 9f : 7f, fire ? 9f : 7f), new Color(1f, 0.75f, 0.4f));
                    var embers = Add(r, "Embers", Mat("fx_ember", true));
                    FxBuilder.Burst(embers, fire ? 50 : 25, (0.6f, 1.4f), (6f, 16f), (0.3f, 0.7f), new Color(1f, 0.6f, 0.2f));
                    FxBuilder.Shape(embers, ParticleSystemShapeType.Sphere, 25, 1f);
                    // Positive gravity makes the embers fall back down.
                    FxBuilder.Gravity(embers, 0.6f);
                    var smoke = Add(r, "Smoke", _lib.smoke);
                    FxBuilder.Burst(smoke, 10, (1.4f, 2.4f), (1f, 3f), (3f, 5f), new Color(0.3f, 0.28f, 0.26f, 0.6f));
                    FxBuilder.Shape(smoke, ParticleSystemShapeType.Sphere, 25, 1.5f);
                    FxBuilder.SizeOverLife(smoke, 0.6f, 2f);
                    FxBuilder.Sheet(smoke);
                    Light(r, new Color(1f, 0.55f, 0.2f), 22f, 6f, 0.5f);
                    return r;
                }
                case "hit_thunder":
                {
                    var r = New(key, 3f);
                    var bolt = Add(r, "Lightning", Mat("fx_lightning", true), true);
                    FxBuilder.Burst(bolt, 5, (0.15f, 0.3f), (0f, 0f), (8f, 14f), new Color(0.75f, 0.85f, 1f));
                    FxBuilder.Shape(bolt, ParticleSystemShapeType.Sphere, 25, 4f);
                    // A random tilt of up to 0.6 radians either way gives each bolt its own angle;
                    // the bolts sit 5 units up.
                    var m = bolt.main; m.startRotation = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f);
                    bolt.transform.localPosition = Vector3.up * 5f;
                    var f = Add(r, "Flash", _lib.flash, true);
                    FxBuilder.Burst(f, 2, (0.25f, 0.35f), (0f, 0f), (16f, 20f), new Color(0.8f, 0.9f, 1f));
                    var smoke = Add(r, "Smoke", _lib.smoke);
                    FxBuilder.Burst(smoke, 16, (1.6f, 2.8f), (2f, 5f), (4f, 7f), new Color(0.28f, 0.27f, 0.3f, 0.65f));
                    FxBuilder.Shape(smoke, ParticleSystemShapeType.Sphere, 25, 2.5f);
                    FxBuilder.SizeOverLife(smoke, 0.6f, 2.2f);
                    FxBuilder.Sheet(smoke);
                    // A fast ring, 4 to 34 units in 0.5 seconds, paired with the strongest pooled
                    // light (peak 10 over a 40-unit range).
                    Ring(r, "fx_ring", true, new Color(0.7f, 0.85f, 1f, 0.9f), 4f, 34f, 0.5f);
                    Light(r, new Color(0.7f, 0.85f, 1f), 40f, 10f, 0.45f);
                    return r;
                }
                case "hit_frost":
                {
                    var r = New(key, 2.5f);
                    var shards = Add(r, "Shards", Mat("fx_ice", true));
                    FxBuilder.Burst(shards, 26, (0.5f, 1.1f), (5f, 14f), (0.8f, 1.6f), new Color(0.8f, 0.95f, 1f));
                    FxBuilder.Shape(shards, ParticleSystemShapeType.Sphere, 25, 1f);
                    // Strong gravity drops the shards quickly after the burst.
                    FxBuilder.Gravity(shards, 1.2f);
                    var sm = shards.main; sm.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                    var mist = Add(r, "Mist", Mat("fx_fog", false));
                    FxBuilder.Burst(mist, 10, (1f, 1.8f), (1f, 3f), (3f, 5f), new Color(0.85f, 0.95f, 1f, 0.6f));
                    FxBuilder.Shape(mist, ParticleSystemShapeType.Sphere, 25, 2f);
                    FxBuilder.SizeOverLife(mist, 0.6f, 1.8f);
                    Ring(r, "fx_ring", true, new Color(0.7f, 0.92f, 1f, 0.85f), 3f, 22f, 0.6f);
                    Light(r, new Color(0.5f, 0.85f, 1f), 24f, 5f, 0.7f);
                    return r;
                }
                case "mine_pulse":
                {
                    // At scale 1 the hot ring ends 120 units wide, a 60-unit radius that matches
                    // the radius MinePulse divides by; the softer echo ends at 90.
                    var r = New(key, 1.6f);
                    // The boom a ball makes: a hot shock ring that races out across the
                    // water, then a softer echo of it — ships up to ~60u away should FEEL the explosion.
                    Ring(r, "fx_ring", true, new Color(1f, 0.45f, 0.25f, 0.9f), 8f, 120f, 1.1f);
                    Ring(r, "fx_ring", true, new Color(1f, 0.8f, 0.5f, 0.6f), 4f, 90f, 1.3f);
                    return r;
                }
                case "mine_blast":
                {
                    var r = New(key, 3f);
                    var spray = Add(r, "Column", _lib.spray, true);
                    FxBuilder.Burst(spray, 18, (0.8f, 1.4f), (10f, 20f), (2f, 4f), new Color(0.9f, 0.96f, 1f, 0.85f));
                    // A narrow 12-degree cone rotated to point up throws a column of spray that
                    // gravity pulls back down.
                    FxBuilder.Shape(spray, ParticleSystemShapeType.Cone, 12, 1.5f);
                    spray.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                    FxBuilder.Gravity(spray, 1.4f);
                    // The same propagating wavefront as the rocket shock —
                    // mines punch just as hard as balls and should reach the supports alike.
                    Ring(r, "fx_ring", true, new Color(1f, 0.6f, 0.3f, 0.8f), 3f, 26f, 0.6f);
                    Light(r, new Color(1f, 0.55f, 0.25f), 26f, 7f, 0.5f);
                    return r;
                }
                case "mark_stamp":
                {
                    var r = New(key, 1.2f);
                    var rune = Add(r, "Stamp", Mat("fx_rune", true), false);
                    // The stamp starts 30 units wide and shrinks to 0.35 times that (10.5 units)
                    // over 0.9 seconds, like a stamp pressing down.
                    FxBuilder.Burst(rune, 1, (0.9f, 0.9f), (0f, 0f), (30f, 30f), new Color(1f, 0.3f, 0.25f, 1f));
                    FxBuilder.Horizontal(rune);
                    FxBuilder.SizeOverLife(rune, 1f, 0.35f);
                    FxBuilder.FadeOut(rune, new Color(1f, 0.3f, 0.25f, 1f), new Color(1f, 0.3f, 0.25f, 0f), 0.1f);
                    rune.GetComponent<ParticleSystemRenderer>().maxParticleSize = 50f;
                    Light(r, new Color(1f, 0.25f, 0.2f), 24f, 4f, 0.5f);
                    return r;
                }
                // Unknown keys build nothing, and Play then returns without playing.
                default: return null;
            }
        }
    }
}
