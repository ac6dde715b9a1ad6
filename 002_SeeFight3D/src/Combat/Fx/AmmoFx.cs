/*
 * Plays pooled particle effects for combat events and supplies per-ammo looks for fired balls.
 * Ensure creates one persistent instance and loads the FxLibrary that every builder draws
 * materials from. Impact, Water, Muzzle, Frozen and LevelUp each turn an event into a string key
 * and call Play, which reuses an idle rig from that key's queue or builds one through Build on
 * first use. Update fades each active rig's flash light and, once its lifetime has passed, hides
 * the rig and returns it to its key's queue. The static ball helpers pick mesh, size, spin, trail
 * gradient and in-flight emitter settings by ammo name, while ball and accent materials are cached
 * on the instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeeFight3D.Combat.Fx
{
    // All combat effects: muzzle flashes, ball impacts, the water column and
    // per-ball trail colors. Effects are pooled particle rigs, built lazily on
    // first use, so nothing costs anything until it actually happens.
    public sealed class AmmoFx : MonoBehaviour
    {
        /// <summary>
        /// Shared instance. Ensure is the only place that assigns it and the only place that loads
        /// _lib, so Play does nothing on an instance that was not created through Ensure.
        /// </summary>
        static AmmoFx _instance;
        FxLibrary _lib;
        /// <summary>
        /// Idle rigs, one queue per effect key. Play creates a key's queue before it builds the
        /// first rig, so Update's _pools[rig.Key] lookup always finds a queue. Keys that Build does
        /// not know still leave an empty queue behind.
        /// </summary>
        readonly Dictionary<string, Queue<Rig>> _pools = new Dictionary<string, Queue<Rig>>();
        /// <summary>
        /// Rigs that are playing now. Update scans this list every frame and moves each finished
        /// rig back into its queue.
        /// </summary>
        readonly List<Rig> _active = new List<Rig>();
        /// <summary>
        /// Ball materials created on first request and then shared. A null ammo name is stored
        /// under "round".
        /// </summary>
        readonly Dictionary<string, Material> _ballMats = new Dictionary<string, Material>();
        /// <summary>
        /// Accent materials, cached the same way as _ballMats and also keyed with null treated as
        /// "round".
        /// </summary>
        readonly Dictionary<string, Material> _accentMats = new Dictionary<string, Material>();
        /// <summary>
        /// Static, so every caller shares it. ProjectileMesh fills it once on its first call.
        /// </summary>
        static Dictionary<string, Mesh> _meshes;

        // Ball sizing: the proper projectiles are the hero. These are world metres.
        public const float ProjectileSize = 2.8f;
        public const float TrailWidth = 2.6f;
        /// <summary>
        /// Play multiplies every rig's scale by this value, except for the "frozen" rig. Impact
        /// also scales the explosion by it, and several Build cases reuse the same 1.8 as a literal
        /// value.
        /// </summary>
        public const float ShotFxSize = 1.8f;  // scale of the pooled world effects

        // Call it from Awake, or lazily from anything that needs an instance.
        public static AmmoFx Ensure()
        {
            // Later calls return the first instance. DontDestroyOnLoad keeps this object across
            // scene loads, and every rig is parented under it, so the rigs survive too.
            if (_instance != null) return _instance;
            var go = new GameObject("AmmoFx");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<AmmoFx>();
            // The library is assigned after AddComponent returns, so nothing in this component can
            // use it during its own startup callbacks.
            _instance._lib = FxLibrary.Load();
            return _instance;
        }

        // ---------------------------------------------------------------
        // World effects
        // ---------------------------------------------------------------

        public void Impact(Vector3 pos, Vector3 towardShooter, string ammo, bool crit)
        {
            // direction hint so effects can come off the struck side
            var up = Quaternion.LookRotation(towardShooter.sqrMagnitude > 0.01f
                ? towardShooter.normalized
                : Vector3.up);
            // The rotation faces back toward the shooter. If that vector is shorter than 0.1
            // (squared length 0.01), it faces straight up instead. A crit plays the same "hit_"
            // rig at 1.25, which Play turns into 1.25 × 1.8 = 2.25 world scale instead of 1.8.
            // Ammo with no "hit_" case in Build, such as "round", shows nothing here.
            Play("hit_" + ammo, pos, up, crit ? 1.25f : 1f);
            // Explosive ammo keeps its pooled "hit_explosive" rig and adds a camera shake and a
            // separate ExplosionFx blast on top of it.
            if (ammo == "explosive")
            {
                CameraShake.AddAt(pos, 0.45f);
                // The blast size is 1.5 × 1.8 = 2.7 on a crit and 1.2 × 1.8 = 2.16 otherwise.
                ExplosionFx.Play(ExplosionFx.Kind.Blast, pos,
                    (crit ? 1.5f : 1.2f) * AmmoFx.ShotFxSize);
            }
        }

        // Ammo plunking into the sea rather than a ship.
        public void Water(Vector3 pos, string ammo)
        {
            // only the effects that mean something in the water
            if (ammo == "ice" || ammo == "skull" || ammo == "heated" || ammo == "explosive")
                Play("water_" + ammo, pos, Quaternion.identity, 1f);
        }

        /// <summary>
        /// The cannon name picks a "muzzle_" key. Build only has cases for gold, firestorm,
        /// doomhammer and thunderbolt, so other names play nothing after an empty queue is made.
        /// </summary>
        public void Muzzle(Vector3 pos, Quaternion rot, string cannon)
        {
            // Null or empty cannon names return before any pool is touched, so no queue is created
            // for them.
            if (string.IsNullOrEmpty(cannon)) return;
            Play("muzzle_" + cannon, pos, rot, 1f);
            // the hammer's made of impact, so the cameras agree
            if (cannon == "doomhammer") CameraShake.AddAt(pos, 0.25f);
        }

        /// <summary>
        /// Marks a ship as frozen with a frost burst. The "frozen" key is exempt from
        /// MinimalEffects and from the ShotFxSize scale.
        /// </summary>
        public void Frozen(Transform ship)
        {
            if (ship == null) return;
            // Placed 3 m above the ship's pivot, at scale 1.
            Play("frozen", ship.position + Vector3.up * 3f, Quaternion.identity, 1f);
        }

        /// <summary>
        /// The elite flag switches to the blue "elite_up" variant, which Build makes from the same
        /// case as "level_up".
        /// </summary>
        public void LevelUp(Transform ship, bool elite)
        {
            if (ship == null) return;
            // Placed 1.5 m above the ship's pivot. Play still scales it by ShotFxSize, which gives
            // 1.8.
            Play(elite ? "elite_up" : "level_up",
                ship.position + Vector3.up * 1.5f, Quaternion.identity, 1f);
        }

        // ---------------------------------------------------------------
        // Ball visuals
        // ---------------------------------------------------------------

        /// Shared material for the fired ball of an ammo type.
        public Material BallMaterial(string ammo)
        {
            // The cache key treats null as "round", but the switch below tests the raw value, so a
            // null name falls through to the default dark metal look. A miss creates a new
            // Material that later calls then share.
            if (_ballMats.TryGetValue(ammo ?? "round", out var m)) return m;
            m = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            // base colour and emission per ball, metalness where it suits
            Color c = new Color(0.09f, 0.085f, 0.08f);
            // Black means no emission unless a case sets a colour. The emission check below relies
            // on this.
            Color e = Color.black;
            // Default surface values for unlisted types. Grape and round keep metal 0.45 and
            // smooth 0.5, because only grape's colour is overridden.
            float metal = 0.45f, smooth = 0.5f;
            switch (ammo)
            {
                case "stone": c = new Color(0.66f, 0.62f, 0.55f); metal = 0f; smooth = 0.1f; break;
                case "splinter": c = new Color(0.33f, 0.21f, 0.11f); metal = 0f; smooth = 0.25f; break;
                case "hollow": c = new Color(0.22f, 0.16f, 0.09f); metal = 0.7f; smooth = 0.6f; break;
                case "grape": c = new Color(0.12f, 0.12f, 0.13f); break;
                // Emission components above 1 are HDR intensities, so heated balls read as
                // brighter than their base colour.
                case "heated":
                    c = new Color(0.5f, 0.12f, 0.03f);
                    e = new Color(2.6f, 0.75f, 0.15f);
                    break;
                case "explosive": c = new Color(0.07f, 0.065f, 0.06f); metal = 0.55f; smooth = 0.55f; break;
                case "shrapnel": c = new Color(0.45f, 0.46f, 0.5f); metal = 0.9f; smooth = 0.75f; break;
                case "ice": c = new Color(0.7f, 0.9f, 1f); e = new Color(0.35f, 0.9f, 1.6f);
                    metal = 0f; smooth = 0.9f; break;
                case "skull": c = new Color(0.2f, 0.05f, 0.3f); e = new Color(1.1f, 0.35f, 2.2f); break;
                case "burning_ice": c = new Color(0.55f, 0.8f, 0.95f); e = new Color(0.15f, 0.45f, 0.9f);
                    metal = 0f; smooth = 0.95f; break;
                case "confetti": c = new Color(0.16f, 0.10f, 0.22f); metal = 0.6f; smooth = 0.7f; break;
                case "flare": c = new Color(0.35f, 0.2f, 0.12f); metal = 0.7f; smooth = 0.6f; break;
                case "repair": c = new Color(0.3f, 0.5f, 0.3f); e = new Color(0.5f, 2.4f, 0.8f);
                    metal = 0f; smooth = 0.6f; break;
            }
            // These are the property names of the URP Lit shader that was found above.
            m.SetColor("_BaseColor", c);
            m.SetFloat("_Metallic", metal);
            m.SetFloat("_Smoothness", smooth);
            // Emission is switched on only when some channel is above zero. That happens for
            // heated, ice, skull, burning_ice and repair. The GI flag None keeps the glow out of
            // global illumination.
            if (e.maxColorComponent > 0f)
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", e);
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            }
            // Stored under the same null-to-"round" key that the lookup used, so the second
            // request for a type returns this instance.
            _ballMats[ammo ?? "round"] = m;
            return m;
        }

        /// Sculpted projectile meshes, per ammo type.
        public static Mesh ProjectileMesh(string ammo)
        {
            // Loads only once. If the resource holds no matching meshes, the dictionary stays
            // empty and later calls do not retry.
            if (_meshes == null)
            {
                _meshes = new Dictionary<string, Mesh>();
                // Meshes named "projectile_<type>" are stored under the suffix, so
                // "projectile_stone" becomes "stone". Meshes without the prefix are ignored.
                foreach (var m in Resources.LoadAll<Mesh>("Fx/Projectiles/projectiles"))
                    if (m.name.StartsWith("projectile_"))
                        _meshes[m.name.Substring("projectile_".Length)] = m;
            }
            // A null ammo name looks up "round". An unknown type returns null, and the caller has
            // to handle that.
            return _meshes.TryGetValue(ammo ?? "round", out var mesh) ? mesh : null;
        }

        /// Matching accent and effect materials, so the ball, its trail and
        /// its strike all share one colour story per type.
        public Material AccentMaterial(string ammo)
        {
            // Null is normalised first, so both the cache and the switch see "round". That differs
            // from BallMaterial, where null skips the switch.
            ammo = ammo ?? "round";
            if (_accentMats.TryGetValue(ammo, out var m)) return m;
            m = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            // Default accent for unlisted types such as stone, grape, ice, skull and shrapnel: a
            // grey metal with metal 0.8 and smooth 0.55.
            Color c = new Color(0.35f, 0.35f, 0.37f);
            Color e = Color.black;
            float metal = 0.8f, smooth = 0.55f;
            switch (ammo)
            {
                case "round": c = new Color(0.32f, 0.31f, 0.3f); break;
                case "splinter": c = new Color(0.62f, 0.64f, 0.68f); smooth = 0.75f; break;
                // Every emissive accent also sets metal to 0, so its colour comes from the base
                // and glow rather than from reflections.
                case "heated": c = new Color(1f, 0.45f, 0.1f); e = new Color(3.2f, 1.1f, 0.2f); metal = 0f; break;
                case "hollow": c = new Color(0.85f, 0.62f, 0.25f); smooth = 0.8f; break;
                case "burning_ice": c = new Color(0.6f, 0.95f, 1f); e = new Color(0.5f, 1.8f, 3.4f); metal = 0f; smooth = 0.95f; break;
                case "confetti": c = new Color(1f, 0.5f, 0.8f); e = new Color(2.2f, 0.7f, 1.6f); metal = 0f; break;
                case "explosive": c = new Color(1f, 0.75f, 0.3f); e = new Color(4f, 1.6f, 0.3f); metal = 0f; break;
                case "flare": c = new Color(1f, 0.7f, 0.95f); e = new Color(4f, 1.3f, 3.4f); metal = 0f; break;
                case "repair": c = new Color(0.5f, 1f, 0.6f); e = new Color(0.6f, 3f, 1f); metal = 0f; break;
            }
            m.SetColor("_BaseColor", c);
            m.SetFloat("_Metallic", metal);
            m.SetFloat("_Smoothness", smooth);
            // Emission here covers heated, burning_ice, confetti, explosive, flare and repair.
            if (e.maxColorComponent > 0f)
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", e);
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            }
            // The key is cached after normalisation, so null and "round" share one material.
            _accentMats[ammo] = m;
            return m;
        }

        /// Per-ball spin speed, deg/s about the flight line.
        public static float Spin(string ammo)
        {
            // Hollow and flare do not spin. Every name not listed, null included, spins at 420
            // deg/s.
            switch (ammo)
            {
                case "hollow": case "flare": return 0f;
                case "confetti": return 620f;
                case "stone": return 260f;
                case "explosive": return 180f;
                case "burning_ice": return 340f;
                default: return 420f;
            }
        }

        /// <summary>
        /// Builds a looping hue wheel: seven colour keys at hue i/6 and time i/6, with saturation
        /// 0.65 and value 1. Hue 0 and hue 1 are both red, so the ends match. Alpha stays 1 across
        /// the whole gradient.
        /// </summary>
        static Gradient Rainbow()
        {
            var g = new Gradient();
            var keys = new GradientColorKey[7];
            // For example, i = 3 puts hue 0.5 (cyan) at time 0.5.
            for (int i = 0; i < 7; i++)
                keys[i] = new GradientColorKey(Color.HSVToRGB(i / 6f, 0.65f, 1f), i / 6f);
            g.SetKeys(keys, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
            return g;
        }

        /// Per-ball styling of the continuous in-flight trail.
        public static void ConfigureInFlight(ParticleSystem ps, string ammo, FxLibrary lib)
        {
            // If either argument is null, the system is left untouched.
            if (ps == null || lib == null) return;
            var main = ps.main;
            var emission = ps.emission;
            var rend = ps.GetComponent<ParticleSystemRenderer>();
            // World space lets particles stay where they were emitted while the ball moves on, so
            // they form a trail behind it.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // A slow 0–0.6 drift is the default. Explosive and confetti override it below.
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.6f);
            main.gravityModifier = 0f;
            var mat = lib.sparks;
            // The rate starts at zero, so every type without a case (round, grape, ice, skull,
            // hollow, shrapnel, repair) ends up with its trail stopped and cleared.
            float rate = 0f;
            Color c0 = Color.white, c1 = Color.white;
            // Default lifetime 0.3–0.5 s and size 0.3–0.6. A case overwrites these only when it
            // needs different values.
            float life0 = 0.3f, life1 = 0.5f, sz0 = 0.3f, sz1 = 0.6f;
            bool rainbow = false;
            switch (ammo)
            {
                case "heated": mat = lib.fire; rate = 70f;
                    life0 = 0.25f; life1 = 0.45f; sz0 = 0.7f; sz1 = 1.3f;
                    c0 = new Color(1f, 0.75f, 0.3f);
                    c1 = new Color(0.9f, 0.2f, 0.05f);
                    break;
                case "burning_ice": mat = lib.fire; rate = 60f;
                    life0 = 0.3f; life1 = 0.5f; sz0 = 0.6f; sz1 = 1.1f;
                    c0 = new Color(0.7f, 0.95f, 1f);
                    c1 = new Color(0.15f, 0.35f, 1f);
                    break;
                // Explosive sparks get a faster 1.5–3.5 start speed, so they fling off the ball
                // instead of hanging in place.
                case "explosive": mat = lib.sparks; rate = 45f;
                    life0 = 0.2f; life1 = 0.4f; sz0 = 0.12f; sz1 = 0.26f;
                    c0 = new Color(1f, 0.9f, 0.5f);
                    c1 = new Color(1f, 0.35f, 0.05f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 3.5f);
                    break;
                case "flare": mat = lib.sparks; rate = 90f;
                    life0 = 0.4f; life1 = 0.8f; sz0 = 0.18f; sz1 = 0.4f;
                    // Flare sets no c0 or c1, because rainbow mode ignores those colours.
                    rainbow = true;
                    break;
                case "confetti": mat = lib.debris; rate = 36f;
                    life0 = 0.9f; life1 = 1.5f; sz0 = 0.12f; sz1 = 0.22f;
                    rainbow = true;
                    // Confetti is the only trail with gravity, so its pieces fall away under the
                    // ball.
                    main.gravityModifier = 0.35f;
                    main.startSpeed = new ParticleSystem.MinMaxCurve(1f, 2.5f);
                    break;
                case "stone": mat = lib.smoke; rate = 10f;
                    life0 = 0.5f; life1 = 0.9f; sz0 = 0.5f; sz1 = 0.9f;
                    // Stone sets alpha on c0, which is the only source of the trail's alpha keys.
                    // The alpha of c1 is never read.
                    c0 = new Color(0.8f, 0.75f, 0.65f, 0.45f);
                    c1 = new Color(0.7f, 0.68f, 0.62f, 0f);
                    break;
                case "splinter": mat = lib.sparks; rate = 14f;
                    life0 = 0.15f; life1 = 0.3f; sz0 = 0.08f; sz1 = 0.16f;
                    c0 = new Color(1f, 0.85f, 0.6f);
                    c1 = new Color(0.8f, 0.5f, 0.2f);
                    break;
            }
            rend.sharedMaterial = mat;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life0, life1);
            main.startSize = new ParticleSystem.MinMaxCurve(sz0, sz1);
            // Rainbow mode gives each particle a random start colour from the hue wheel. Other
            // types start white, so only the colour-over-lifetime gradient tints them.
            if (rainbow)
                main.startColor = new ParticleSystem.MinMaxGradient(Rainbow())
                    { mode = ParticleSystemGradientMode.RandomColor };
            else
                main.startColor = Color.white;
            // Rainbow trails keep white colour keys, which lets the random start colour show
            // through. Other trails fade from c0 to c1. Alpha goes from c0.a to c0.a × 0.8 at half
            // life and then to 0. For stone that is 0.45, 0.36, 0.
            var col = new Gradient();
            col.SetKeys(new[] { new GradientColorKey(rainbow ? Color.white : c0, 0f),
                                new GradientColorKey(rainbow ? Color.white : c1, 1f) },
                        new[] { new GradientAlphaKey(rainbow ? 1f : c0.a, 0f),
                                new GradientAlphaKey(rainbow ? 0.9f : c0.a * 0.8f, 0.5f),
                                new GradientAlphaKey(0f, 1f) });
            var cm = ps.colorOverLifetime;
            cm.color = col;
            cm.enabled = true;
            // A steady flow along the way rather than particles-per-second,
            // because those vanish at the muzzle (the ball starts moving the
            // instant it launches). Distance is zero when standing still, so
            // nothing piles up on the cannon. Keep the time rate at zero.
            emission.rateOverTime = 0f;
            // If attack effects are turned off, or minimal effects are on, every trail is forced
            // to zero, whatever the ammo type.
            if (!UI.Settings.GameSettings.AttackEffects || UI.Settings.GameSettings.MinimalEffects)
                rate = 0f;
            // Particles are emitted per metre travelled. Heated's 70 gives 8.4 per metre, flare's
            // 90 gives 10.8 and stone's 10 gives 1.2.
            emission.rateOverDistance = rate * 0.12f;
            // A zero rate stops the system and clears particles already in flight. That way a
            // system reused for a type without a trail, or with effects turned off, shows nothing
            // left over.
            if (rate > 0f) ps.Play();
            else ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        /// Ball diameter for an ammo type, real world metres.
        public static float BallScale(string ammo)
        {
            // The diameter is ProjectileSize times a factor per type. The default is 2.8 × 0.6 =
            // 1.68 m, grape is 2.8 × 0.38 = 1.064 m and explosive is 2.8 × 0.85 = 2.38 m. Null and
            // unknown names take the default.
            switch (ammo)
            {
                case "grape": return ProjectileSize * 0.38f;   // little shot, many of them
                case "explosive": return ProjectileSize * 0.85f;
                case "splinter": return ProjectileSize * 0.7f;
                case "stone": return ProjectileSize * 0.72f;
                case "ice": return ProjectileSize * 0.62f;
                case "skull": return ProjectileSize * 0.68f;
                case "burning_ice": return ProjectileSize * 0.66f;
                case "confetti": return ProjectileSize * 0.66f;
                case "flare": return ProjectileSize * 0.62f;
                default: return ProjectileSize * 0.6f;
            }
        }

        /// Trail colours per ball, used when the trail system is built.
        public static Gradient TrailGradient(string ammo)
        {
            // Each case sets a start colour, an end colour and a peak alpha. Round, null and any
            // unlisted type take the pale default at alpha 0.55.
            Color start, end;
            float alpha;
            switch (ammo)
            {
                case "heated": start = new Color(1f, 0.6f, 0.25f); end = new Color(0.55f, 0.5f, 0.48f); alpha = 0.75f; break;
                case "explosive": start = new Color(1f, 0.75f, 0.4f); end = new Color(0.35f, 0.33f, 0.32f); alpha = 0.65f; break;
                case "ice": start = new Color(0.75f, 0.95f, 1f); end = new Color(0.85f, 0.95f, 1f); alpha = 0.6f; break;
                case "skull": start = new Color(0.75f, 0.4f, 1f); end = new Color(0.3f, 0.9f, 0.5f); alpha = 0.65f; break;
                case "stone": start = new Color(0.8f, 0.76f, 0.68f); end = new Color(0.7f, 0.68f, 0.62f); alpha = 0.45f; break;
                case "burning_ice": start = new Color(0.55f, 0.95f, 1f); end = new Color(0.3f, 0.55f, 1f); alpha = 0.75f; break;
                case "confetti": start = new Color(1f, 0.55f, 0.85f); end = new Color(1f, 0.9f, 0.35f); alpha = 0.7f; break;
                case "flare": start = new Color(1f, 0.5f, 0.95f); end = new Color(0.45f, 1f, 0.6f); alpha = 0.8f; break;
                default: start = new Color(0.95f, 0.92f, 0.86f); end = new Color(0.78f, 0.78f, 0.78f); alpha = 0.55f; break;
            }
            // Alpha runs from the peak at 0, to 0.55 × peak at 0.4, to 0 at the end. Heated gives
            // 0.75, 0.4125, 0.
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) },
                      new[] { new GradientAlphaKey(alpha, 0f), new GradientAlphaKey(alpha * 0.55f, 0.4f),
                              new GradientAlphaKey(0f, 1f) });
            return g;
        }

        // ---------------------------------------------------------------
        // Pooled playback
        // ---------------------------------------------------------------

        void Play(string key, Vector3 pos, Quaternion rot, float scale)
        {
            // Without a library, Build could not find materials, so nothing plays.
            if (_lib == null) return;
            // Minimal effects suppresses every pooled effect except the freeze marker, which stays
            // visible.
            if (key != "frozen" && UI.Settings.GameSettings.MinimalEffects) return;
            // The queue is created before building, which Update depends on when it requeues the
            // rig.
            if (!_pools.TryGetValue(key, out var pool))
                _pools[key] = pool = new Queue<Rig>();
            // An idle rig is reused when the queue has one. Otherwise Build makes a new rig. Build
            // returns null for keys it has no case for, and then nothing is shown or kept.
            var rig = pool.Count > 0 ? pool.Dequeue() : Build(key);
            if (rig == null) return;
            // Position and rotation are set while the rig is still inactive, so its systems start
            // at the new spot and do not flash at the old one.
            rig.Root.transform.SetPositionAndRotation(pos, rot);
            // World scale is the caller's scale times 1.8, except for "frozen". A non-crit impact
            // is 1 × 1.8 = 1.8.
            rig.Root.transform.localScale = Vector3.one * scale * (key == "frozen" ? 1f : AmmoFx.ShotFxSize);
            rig.Root.SetActive(true);
            // A reused rig may still hold particles from its last use. Clear drops them, and each
            // system is started on its own because every one is listed in Systems.
            foreach (var ps in rig.Systems) { ps.Clear(true); ps.Play(false); }
            // Started is the reference point for both the light fade and the lifetime check in
            // Update.
            rig.Started = Time.time;
            // Update may have dimmed or disabled the light at the end of the last use, so it is
            // reset to full peak here.
            if (rig.Light != null) { rig.Light.enabled = true; rig.Light.intensity = rig.LightPeak; }
            _active.Add(rig);
        }

        void Update()
        {
            float now = Time.time;
            // The loop runs backward so that RemoveAt does not skip the rig that shifts into the
            // freed slot.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                var rig = _active[i];
                // Age is measured in scaled game time, so with timeScale at 0 the rigs neither
                // fade nor return to the pool.
                float age = now - rig.Started;
                if (rig.Light != null)
                {
                    // k falls linearly from 1 to 0 over LightTime, and intensity is peak × k². For
                    // hit_heated, with peak 7 and time 0.9, an age of 0.45 gives k = 0.5 and
                    // intensity 1.75.
                    float k = Mathf.Clamp01(1f - age / rig.LightTime);
                    rig.Light.intensity = rig.LightPeak * k * k;
                    // The light stays disabled until Play switches it on again for the rig's next
                    // use.
                    if (k <= 0f) rig.Light.enabled = false;
                }
                // Lifetime is the value given to New. The rig goes back to its own key's queue for
                // the next Play of that effect.
                if (age >= rig.Lifetime)
                {
                    rig.Root.SetActive(false);   // stops update and renders
                    _active.RemoveAt(i);
                    // This queue exists because Play created it before the rig was first built.
                    _pools[rig.Key].Enqueue(rig);
                }
            }
        }

        /// <summary>
        /// One pooled effect instance. It holds the root object, the particle systems Play
        /// restarts, an optional flash light and the timing that Update checks.
        /// </summary>
        class Rig
        {
            public string Key;
            public GameObject Root;
            public List<ParticleSystem> Systems = new List<ParticleSystem>();
            public Light Light;
            /// <summary>
            /// LightPeak and LightTime only matter when Light is set. Lifetime is the number of
            /// seconds before the rig is returned to the pool. Started is the Time.time of the last
            /// Play.
            /// </summary>
            public float LightPeak, LightTime, Lifetime, Started;
        }

        /// <summary>
        /// The root is named after the key and parented under this component with local values
        /// kept, so it inherits the persistent parent's lifetime across scenes.
        /// </summary>
        Rig New(string key, float life)
        {
            var r = new Rig { Key = key, Root = new GameObject("AmmoFx_" + key), Lifetime = life };
            r.Root.transform.SetParent(transform, false);
            return r;
        }

        /// <summary>
        /// Registering the system in Systems is what lets Play clear and restart it on every reuse.
        /// The world flag is passed straight to FxBuilder.Make, and the flash systems pass false.
        /// </summary>
        ParticleSystem Add(Rig r, string name, Material m, bool world = true)
        {
            var ps = FxBuilder.Make(r.Root.transform, name, m, world);
            r.Systems.Add(ps);
            return ps;
        }

        // ---------------------------------------------------------------
        // Builders
        // ---------------------------------------------------------------

        void Light(Rig r, Color c, float range, float peak, float time)
        {
            // Stores the peak intensity and fade time that Update uses. A rig built without
            // calling this has no light, and Update skips the fade for it.
            r.Light = FxBuilder.FlashLight(r.Root.transform, c, range);
            r.LightPeak = peak;
            r.LightTime = time;
        }

        /// <summary>
        /// One case per effect key. Each case sets the rig's lifetime in New, adds systems
        /// configured through FxBuilder and may add a flash light. The keys cover "hit_" impacts,
        /// "water_" splashes, "muzzle_" signatures, "frozen", "level_up" and "elite_up".
        /// </summary>
        Rig Build(string key)
        {
            switch (key)
            {
                // ---------------- impacts ----------------
                case "hit_stone": {
                    // The stone impact lives 4 s, which gives the dust burst time to run before
                    // the rig is hidden.
                    var r = New(key, 4f);
                    var dust = Add(r, "Dust", _lib.smoke);
                    FxBuilder.Burst(dust, 12, (1.5f, 3f), (2f, 7f), (1.6f, 2.8f), new Color(0.72f, 0.66f, 0.56f, 0.55f));
                    FxBuilder.Shape(dust, ParticleSystemShapeType.Sphere, 25, 0.7f);
                    FxBuilder.SizeOverLife(dust, 0.6f, 2.4f);
                    FxBuilder.FadeOut(dust, new Color(0.78f, 0.72f, 0.62f), new Color(0.7f, 0.68f, 0.64f), 0.05f);
                    FxBuilder.Drag(dust, 0.3f);
                    FxBuilder.Sheet(dust);
                    var chips = Add(r, "Chips", _lib.debris);
                    FxBuilder.Burst(chips, 18, (0.7f, 1.4f), (6f, 15f), (0.2f, 0.45f), new Color(0.5f, 0.48f, 0.44f));
                    FxBuilder.Shape(chips, ParticleSystemShapeType.Cone, 50, 0.3f);
                    FxBuilder.Gravity(chips, 1.8f);
                    FxBuilder.Spin(chips, 300f);
                    return r;
                }
                // The splinter impact is two debris systems, dark shards and pale wood, and it
                // lives 3 s.
                case "hit_splinter": {
                    var r = New(key, 3f);
                    var shards = Add(r, "Splinters", _lib.debris);
                    FxBuilder.Burst(shards, 44, (0.9f, 2f), (10f, 26f), (0.2f, 0.55f), new Color(0.42f, 0.27f, 0.13f));
                    FxBuilder.Shape(shards, ParticleSystemShapeType.Cone, 65, 0.5f);
                    FxBuilder.Stretch(shards, 0.04f, 3.5f);
                    FxBuilder.Gravity(shards, 1.7f);
                    FxBuilder.Spin(shards, 520f);
                    var pale = Add(r, "PaleWood", _lib.debris);
                    FxBuilder.Burst(pale, 16, (0.6f, 1.2f), (6f, 14f), (0.15f, 0.3f), new Color(0.82f, 0.68f, 0.46f));
                    FxBuilder.Shape(pale, ParticleSystemShapeType.Sphere, 25, 0.5f);
                    FxBuilder.Gravity(pale, 1.4f);
                    return r;
                }
                // Hollow is a short 2.5 s ring with a screen-space flash. Its light peaks at 6 and
                // fades out within 0.12 s.
                case "hit_hollow": {
                    var r = New(key, 2.5f);
                    var ring = Add(r, "ShockRing", _lib.sparks);
                    FxBuilder.Burst(ring, 40, (0.25f, 0.45f), (18f, 26f), (0.25f, 0.5f), new Color(1f, 0.9f, 0.65f));
                    FxBuilder.Shape(ring, ParticleSystemShapeType.Circle, 25, 0.4f);
                    FxBuilder.Stretch(ring, 0.03f, 2.5f);
                    FxBuilder.Drag(ring, 0.6f);
                    var flash = Add(r, "Flash", _lib.flash, false);
                    FxBuilder.Burst(flash, 1, (0.09f, 0.12f), (0, 0), (7f, 8f), new Color(1f, 0.85f, 0.6f));
                    Light(r, new Color(1f, 0.8f, 0.5f), 22f, 6f, 0.12f);
                    return r;
                }
                // This key is reached when Impact is called with ammo "chain". It pairs canvas
                // pieces with stretched link sparks.
                case "hit_chain": {
                    var r = New(key, 4f);
                    var canvas = Add(r, "Canvas", _lib.debris);
                    FxBuilder.Burst(canvas, 22, (1.6f, 3.2f), (5f, 12f), (0.5f, 1.1f), new Color(0.93f, 0.89f, 0.8f));
                    FxBuilder.Shape(canvas, ParticleSystemShapeType.Cone, 35, 1f);
                    FxBuilder.Gravity(canvas, 0.3f);
                    FxBuilder.Noise(canvas, 2.5f, 0.6f);
                    FxBuilder.Spin(canvas, 260f);
                    var links = Add(r, "Links", _lib.sparks);
                    FxBuilder.Burst(links, 24, (0.3f, 0.6f), (12f, 24f), (0.12f, 0.22f), new Color(0.85f, 0.85f, 0.9f));
                    FxBuilder.Shape(links, ParticleSystemShapeType.Circle, 25, 0.6f);
                    FxBuilder.Stretch(links, 0.05f, 3f);
                    return r;
                }
                case "hit_grape": {
                    // Grape uses ShotFxSize's 1.8 as its lifetime in seconds.
                    var r = New(key, AmmoFx.ShotFxSize);
                    var pellets = Add(r, "Pellets", _lib.sparks);
                    FxBuilder.Burst(pellets, 60, (0.15f, 0.4f), (20f, 40f), (0.08f, 0.16f), new Color(1f, 0.8f, 0.45f));
                    FxBuilder.Shape(pellets, ParticleSystemShapeType.Cone, 70, 1.2f);
                    FxBuilder.Stretch(pellets, 0.04f, 2f);
                    var puffs = Add(r, "Puffs", _lib.smoke);
                    FxBuilder.Burst(puffs, 10, (0.8f, 1.6f), (1f, 4f), (0.7f, 1.3f), new Color(0.6f, 0.58f, 0.55f, 0.5f));
                    FxBuilder.Shape(puffs, ParticleSystemShapeType.Sphere, 25, 1.5f);
                    FxBuilder.Sheet(puffs);
                    return r;
                }
                case "hit_heated": {
                    // The heated impact is the longest-lit hit. Its light peaks at 7 and fades
                    // over 0.9 s, inside the 4.5 s lifetime.
                    var r = New(key, 4.5f);
                    var fire = Add(r, "FireBloom", _lib.fire);
                    FxBuilder.Burst(fire, 18, (0.5f, 1f), (2f, 7f), (ShotFxSize, 3.4f), new Color(1f, 0.5f, 0.15f));
                    FxBuilder.Shape(fire, ParticleSystemShapeType.Sphere, 25, 0.9f);
                    FxBuilder.SizeOverLife(fire, 0.8f, 1.6f);
                    FxBuilder.FadeOut(fire, new Color(1f, 0.85f, 0.45f), new Color(0.85f, 0.2f, 0.04f), 0.02f);
                    FxBuilder.Gravity(fire, -0.2f);
                    FxBuilder.Sheet(fire);
                    var tongues = Add(r, "Tongues", _lib.fire);
                    FxBuilder.Burst(tongues, 26, (1.4f, 3f), (0.5f, 2f), (0.8f, 1.6f), new Color(1f, 0.45f, 0.1f));
                    FxBuilder.Shape(tongues, ParticleSystemShapeType.Box, 25, 1f);
                    FxBuilder.Gravity(tongues, -0.35f);
                    FxBuilder.SizeOverLife(tongues, 1f, 0.2f);
                    FxBuilder.Sheet(tongues);
                    var em = Add(r, "Embers", _lib.sparks);
                    FxBuilder.Burst(em, 30, (1f, 2.5f), (2f, 8f), (0.1f, 0.22f), new Color(1f, 0.55f, 0.15f));
                    FxBuilder.Shape(em, ParticleSystemShapeType.Sphere, 25, 1f);
                    FxBuilder.Gravity(em, -0.1f);
                    FxBuilder.Noise(em, 1.6f, 0.8f);
                    // Three fire-related systems share this one light. The embers keep drifting
                    // after the light is already off.
                    Light(r, new Color(1f, 0.45f, 0.15f), 24f, 7f, 0.9f);
                    return r;
                }
                case "hit_explosive": {
                    // Impact plays this rig and, at the same time, a separate ExplosionFx blast.
                    // The rig itself adds a smoke column and debris, with the strongest light of
                    // any hit: peak 14 over 0.35 s.
                    var r = New(key, 6f);
                    var col = Add(r, "Column", _lib.smoke);
                    FxBuilder.Burst(col, 18, (3.5f, 6f), (3f, 9f), (3f, 5f), new Color(0.18f, 0.16f, 0.15f, 0.65f));
                    FxBuilder.Shape(col, ParticleSystemShapeType.Cone, 18, 1f);
                    FxBuilder.SizeOverLife(col, 0.6f, 3.2f);
                    FxBuilder.Wind(col, new Vector3(0.8f, 2.6f, 0.3f));
                    FxBuilder.Drag(col, 0.25f);
                    FxBuilder.Sheet(col);
                    var rubble = Add(r, "Debris", _lib.debris);
                    FxBuilder.Burst(rubble, 34, (1.2f, 2.4f), (12f, 30f), (0.25f, 0.6f), new Color(0.25f, 0.16f, 0.09f));
                    FxBuilder.Shape(rubble, ParticleSystemShapeType.Sphere, 25, 0.8f);
                    FxBuilder.Gravity(rubble, 1.6f);
                    FxBuilder.Spin(rubble, 420f);
                    Light(r, new Color(1f, 0.55f, 0.2f), 40f, 14f, 0.35f);
                    return r;
                }
                case "hit_shrapnel": {
                    // Shrapnel is the shortest-lived impact at 2.2 s.
                    var r = New(key, 2.2f);
                    var shards = Add(r, "Shards", _lib.sparks);
                    FxBuilder.Burst(shards, 80, (0.2f, 0.55f), (22f, 46f), (0.08f, 0.18f), new Color(0.85f, 0.92f, 1f));
                    FxBuilder.Shape(shards, ParticleSystemShapeType.Sphere, 25, 0.4f);
                    FxBuilder.Stretch(shards, 0.06f, 3f);
                    FxBuilder.Gravity(shards, 0.8f);
                    var glints = Add(r, "Glints", _lib.flash, false);
                    FxBuilder.Burst(glints, 6, (0.06f, 0.12f), (0, 0), (1.2f, 2.2f), new Color(0.9f, 0.95f, 1f));
                    FxBuilder.Shape(glints, ParticleSystemShapeType.Sphere, 25, 1.6f);
                    Light(r, new Color(0.8f, 0.9f, 1f), 18f, 6f, 0.1f);
                    return r;
                }
                case "hit_ice": {
                    // Three systems (shards, frost and glitter) share one pale blue light that
                    // peaks at 7 over 0.3 s.
                    var r = New(key, 4f);
                    var shards = Add(r, "IceShards", _lib.debris);
                    FxBuilder.Burst(shards, 30, (0.7f, 1.5f), (8f, 20f), (0.25f, 0.6f), new Color(0.75f, 0.95f, 1f));
                    FxBuilder.Shape(shards, ParticleSystemShapeType.Sphere, 25, 0.6f);
                    FxBuilder.Stretch(shards, 0.03f, 2.2f);
                    FxBuilder.Gravity(shards, 1.5f);
                    FxBuilder.Spin(shards, 200f);
                    var frost = Add(r, "Frost", _lib.smoke);
                    FxBuilder.Burst(frost, 16, (1.6f, 3f), (1.5f, 5f), (2f, 3.4f), new Color(0.82f, 0.95f, 1f, 0.55f));
                    FxBuilder.Shape(frost, ParticleSystemShapeType.Sphere, 25, 1.2f);
                    FxBuilder.SizeOverLife(frost, 0.6f, 2.2f);
                    FxBuilder.FadeOut(frost, new Color(0.85f, 0.97f, 1f), new Color(0.7f, 0.85f, 0.95f), 0.05f);
                    FxBuilder.Drag(frost, 0.35f);
                    FxBuilder.Sheet(frost);
                    var glitter = Add(r, "Glitter", _lib.sparks);
                    FxBuilder.Burst(glitter, 36, (0.8f, AmmoFx.ShotFxSize), (1f, 6f), (0.08f, 0.16f), new Color(0.7f, 0.95f, 1f));
                    FxBuilder.Shape(glitter, ParticleSystemShapeType.Sphere, 25, 1.6f);
                    FxBuilder.Noise(glitter, 1f, 1f);
                    Light(r, new Color(0.45f, 0.85f, 1f), 24f, 7f, 0.3f);
                    return r;
                }
                case "hit_burning_ice": {
                    // Burning ice reuses the ice shard and frost setup and adds cold flames.
                    var r = New(key, 4.5f);
                    var shards = Add(r, "IceShards", _lib.debris);
                    FxBuilder.Burst(shards, 26, (0.7f, 1.4f), (8f, 18f), (0.25f, 0.55f), new Color(0.75f, 0.95f, 1f));
                    FxBuilder.Shape(shards, ParticleSystemShapeType.Sphere, 25, 0.6f);
                    FxBuilder.Stretch(shards, 0.03f, 2.2f);
                    FxBuilder.Gravity(shards, 1.5f);
                    FxBuilder.Spin(shards, 200f);
                    var flames = Add(r, "ColdFlames", _lib.fire);
                    FxBuilder.Burst(flames, 22, (0.8f, 1.6f), (1.5f, 4f), (1.4f, 2.6f), new Color(0.35f, 0.75f, 1f));
                    FxBuilder.Shape(flames, ParticleSystemShapeType.Sphere, 25, 1f);
                    FxBuilder.SizeOverLife(flames, 0.6f, 1.6f);
                    FxBuilder.FadeOut(flames, new Color(0.7f, 0.95f, 1f), new Color(0.15f, 0.35f, 1f), 0.05f);
                    FxBuilder.Gravity(flames, -0.35f);
                    FxBuilder.Sheet(flames);
                    var frost = Add(r, "Frost", _lib.smoke);
                    FxBuilder.Burst(frost, 12, (1.6f, 3f), (1.5f, 4f), (2f, 3.2f), new Color(0.82f, 0.95f, 1f, 0.5f));
                    FxBuilder.Shape(frost, ParticleSystemShapeType.Sphere, 25, 1.2f);
                    FxBuilder.SizeOverLife(frost, 0.6f, 2.2f);
                    FxBuilder.Drag(frost, 0.35f);
                    FxBuilder.Sheet(frost);
                    Light(r, new Color(0.35f, 0.7f, 1f), 26f, 8f, 0.4f);
                    return r;
                }
                case "hit_confetti": {
                    var r = New(key, 5f);
                    var puff = Add(r, "Puff", _lib.smoke);
                    FxBuilder.Burst(puff, 14, (0.8f, 1.6f), (3f, 8f), (1.6f, 2.8f), new Color(0.95f, 0.9f, 0.95f, 0.55f));
                    FxBuilder.Shape(puff, ParticleSystemShapeType.Sphere, 25, 0.9f);
                    FxBuilder.SizeOverLife(puff, 0.6f, 2f);
                    FxBuilder.Drag(puff, 0.5f);
                    FxBuilder.Sheet(puff);
                    // Each Burst call takes a single colour, so every confetti colour gets its own
                    // system. Five colours means five systems, all added in the loop below.
                    var colors = new[] { new Color(1f, 0.25f, 0.35f), new Color(1f, 0.85f, 0.2f),
                                         new Color(0.3f, 0.75f, 1f), new Color(0.4f, 1f, 0.45f), new Color(1f, 0.45f, 0.95f) };
                    for (int i = 0; i < colors.Length; i++)
                    {
                        var conf = Add(r, "Confetti" + i, _lib.debris);
                        FxBuilder.Burst(conf, 22, (2f, 3.6f), (8f, 18f), (0.14f, 0.26f), colors[i]);
                        FxBuilder.Shape(conf, ParticleSystemShapeType.Sphere, 25, 0.7f);
                        FxBuilder.Gravity(conf, 0.35f);
                        FxBuilder.Drag(conf, 1.6f);
                        FxBuilder.Spin(conf, 540f);
                        FxBuilder.Noise(conf, 1.6f, 1.2f);
                    }
                    var flash = Add(r, "Flash", _lib.flash, false);
                    FxBuilder.Burst(flash, 2, (0.1f, 0.16f), (0, 0), (4f, 6f), new Color(1f, 0.85f, 0.95f));
                    // The light peaks at 7 over 0.35 s, while the confetti pieces keep falling for
                    // the rest of the 5 s lifetime.
                    Light(r, new Color(1f, 0.6f, 0.9f), 24f, 7f, 0.35f);
                    return r;
                }
                case "hit_flare": {
                    var r = New(key, 4.5f);
                    var flash = Add(r, "Flash", _lib.flash, false);
                    FxBuilder.Burst(flash, 3, (0.12f, 0.2f), (0, 0), (6f, 9f), new Color(1f, 0.75f, 1f));
                    // Three star colours, each with its own system for the same reason as the
                    // confetti.
                    var sparks = new[] { new Color(1f, 0.4f, 0.95f), new Color(0.45f, 1f, 0.6f), new Color(1f, 0.9f, 0.4f) };
                    for (int i = 0; i < sparks.Length; i++)
                    {
                        var st = Add(r, "Stars" + i, _lib.sparks);
                        FxBuilder.Burst(st, 40, (1.2f, 2.6f), (10f, 26f), (0.14f, 0.3f), sparks[i]);
                        FxBuilder.Shape(st, ParticleSystemShapeType.Sphere, 25, 0.5f);
                        FxBuilder.Stretch(st, 0.05f, 2.4f);
                        FxBuilder.Gravity(st, 0.25f);
                        FxBuilder.Drag(st, 0.9f);
                    }
                    var smoke = Add(r, "Smoke", _lib.smoke);
                    FxBuilder.Burst(smoke, 10, (2f, 3.5f), (1f, 3f), (2f, 3.5f), new Color(0.85f, 0.7f, 0.9f, 0.45f));
                    FxBuilder.Shape(smoke, ParticleSystemShapeType.Sphere, 25, 1f);
                    FxBuilder.SizeOverLife(smoke, 0.6f, 2.4f);
                    FxBuilder.Gravity(smoke, -0.1f);
                    FxBuilder.Sheet(smoke);
                    // Flare has one of the largest lights, range 36 and peak 12.
                    Light(r, new Color(1f, 0.45f, 0.95f), 36f, 12f, 0.6f);
                    return r;
                }
                case "hit_skull": {
                    // Skull pairs purple spirit smoke that fades to green with green wisps. This
                    // matches the colour pairing in its trail gradient.
                    var r = New(key, 4.5f);
                    var spirits = Add(r, "Spirits", _lib.smoke);
                    FxBuilder.Burst(spirits, 18, (1.6f, 3.2f), (2f, 6f), (1.6f, 3f), new Color(0.55f, 0.2f, 0.85f, 0.6f));
                    FxBuilder.Shape(spirits, ParticleSystemShapeType.Sphere, 25, 1f);
                    FxBuilder.SizeOverLife(spirits, 0.5f, 2.4f);
                    FxBuilder.FadeOut(spirits, new Color(0.7f, 0.35f, 1f), new Color(0.2f, 0.9f, 0.45f), 0.08f);
                    FxBuilder.Gravity(spirits, -0.25f);
                    FxBuilder.Noise(spirits, 2.2f, 0.7f);
                    FxBuilder.Sheet(spirits);
                    var wisps = Add(r, "Wisps", _lib.sparks);
                    FxBuilder.Burst(wisps, 40, (0.8f, 2f), (3f, 10f), (0.12f, 0.24f), new Color(0.45f, 1f, 0.55f));
                    FxBuilder.Shape(wisps, ParticleSystemShapeType.Sphere, 25, 1.2f);
                    FxBuilder.Noise(wisps, 3f, 1.2f);
                    FxBuilder.Gravity(wisps, -0.15f);
                    var flash = Add(r, "Flash", _lib.flash, false);
                    FxBuilder.Burst(flash, 2, (0.1f, 0.16f), (0, 0), (5f, 7f), new Color(0.75f, 0.35f, 1f));
                    Light(r, new Color(0.65f, 0.3f, 1f), 26f, 8f, 0.5f);
                    return r;
                }

                // ---------------- water ----------------
                case "water_ice": {
                    // The four water keys match exactly the four ammo types that Water lets
                    // through.
                    var r = New(key, 3f);
                    var freeze = Add(r, "Rime", _lib.foam);
                    FxBuilder.Burst(freeze, 6, (ShotFxSize, AmmoFx.ProjectileSize), (1f, 3f), (2f, 3.5f), new Color(0.85f, 0.97f, 1f, 0.8f));
                    FxBuilder.Horizontal(freeze);
                    FxBuilder.SizeOverLife(freeze, 0.5f, 1.6f);
                    var mist = Add(r, "Mist", _lib.smoke);
                    FxBuilder.Burst(mist, 8, (1f, 2f), (1f, 3f), (1.2f, 2f), new Color(0.85f, 0.96f, 1f, 0.45f));
                    FxBuilder.Shape(mist, ParticleSystemShapeType.Sphere, 25, 1f);
                    FxBuilder.Sheet(mist);
                    return r;
                }
                case "water_heated": {
                    // The steam rig has a single system and no light, and it lives 2.5 s.
                    var r = New(key, 2.5f);
                    var steam = Add(r, "Steam", _lib.smoke);
                    FxBuilder.Burst(steam, 12, (1.2f, 2.4f), (2f, 6f), (1.4f, 2.4f), new Color(0.95f, 0.96f, 0.97f, 0.5f));
                    FxBuilder.Shape(steam, ParticleSystemShapeType.Cone, 20, 0.8f);
                    FxBuilder.SizeOverLife(steam, 0.5f, 2.2f);
                    FxBuilder.Sheet(steam);
                    return r;
                }
                case "water_skull": {
                    var r = New(key, 2.5f);
                    var glow = Add(r, "Glow", _lib.sparks);
                    FxBuilder.Burst(glow, 24, (0.8f, 1.6f), (1f, 5f), (0.12f, 0.24f), new Color(0.5f, 1f, 0.55f));
                    FxBuilder.Shape(glow, ParticleSystemShapeType.Circle, 25, 1.5f);
                    FxBuilder.Gravity(glow, -0.2f);
                    return r;
                }
                case "water_explosive": {
                    // The water explosive is a single spray column with a narrow 8° cone, pulled
                    // back down by gravity 1.4.
                    var r = New(key, 3f);
                    var geyser = Add(r, "Column", _lib.spray);
                    FxBuilder.Burst(geyser, 18, (1f, AmmoFx.ShotFxSize), (14f, 24f), (1.4f, 2.4f), new Color(0.92f, 0.96f, 1f, 0.8f));
                    FxBuilder.Shape(geyser, ParticleSystemShapeType.Cone, 8, 0.8f);
                    FxBuilder.Gravity(geyser, 1.4f);
                    FxBuilder.Stretch(geyser, 0.05f, 1.6f);
                    return r;
                }

                // ---------------- cannon signatures ----------------
                case "muzzle_gold": {
                    // Muzzle rigs are short, 1.2 to 1.4 s, except doomhammer at 3 s.
                    var r = New(key, 1.2f);
                    var sparks = Add(r, "GoldSparks", _lib.sparks);
                    FxBuilder.Burst(sparks, 22, (0.3f, 0.8f), (14f, 30f), (0.12f, 0.24f), new Color(1f, 0.82f, 0.35f));
                    FxBuilder.Shape(sparks, ParticleSystemShapeType.Cone, 18, 0.2f);
                    FxBuilder.Stretch(sparks, 0.05f, 2f);
                    FxBuilder.Gravity(sparks, 1f);
                    return r;
                }
                case "muzzle_firestorm": {
                    var r = New(key, 1.4f);
                    var fire = Add(r, "Firestorm", _lib.fire);
                    FxBuilder.Burst(fire, 16, (0.2f, 0.4f), (20f, 34f), (1.6f, 3f), new Color(1f, 0.38f, 0.1f));
                    FxBuilder.Shape(fire, ParticleSystemShapeType.Cone, 12, 0.3f);
                    FxBuilder.SizeOverLife(fire, 0.6f, 1.8f);
                    FxBuilder.FadeOut(fire, new Color(1f, 0.8f, 0.4f), new Color(0.9f, 0.15f, 0.03f), 0.02f);
                    FxBuilder.Drag(fire, 0.3f);
                    FxBuilder.Sheet(fire);
                    Light(r, new Color(1f, 0.35f, 0.1f), 30f, 9f, 0.18f);
                    return r;
                }
                case "muzzle_doomhammer": {
                    // Doomhammer's light peaks at 11 over 0.14 s. Muzzle also adds a camera shake
                    // for this cannon.
                    var r = New(key, 3f);
                    var shock = Add(r, "ShockSmoke", _lib.smoke);
                    FxBuilder.Burst(shock, 22, (1.4f, 2.4f), (10f, 16f), (1.6f, 2.6f), new Color(0.82f, 0.8f, 0.76f, 0.55f));
                    FxBuilder.Shape(shock, ParticleSystemShapeType.Circle, 25, 0.5f);
                    FxBuilder.Drag(shock, 0.6f);
                    FxBuilder.Sheet(shock);
                    var sparks = Add(r, "HeavySparks", _lib.sparks);
                    FxBuilder.Burst(sparks, 26, (0.4f, 0.9f), (16f, 32f), (0.18f, 0.32f), new Color(1f, 0.6f, 0.25f));
                    FxBuilder.Shape(sparks, ParticleSystemShapeType.Cone, 22, 0.3f);
                    FxBuilder.Stretch(sparks, 0.05f, 2.4f);
                    FxBuilder.Gravity(sparks, 1.4f);
                    Light(r, new Color(1f, 0.6f, 0.3f), 34f, 11f, 0.14f);
                    return r;
                }
                case "muzzle_thunderbolt": {
                    // Thunderbolt uses high noise (6, 3) on stretched sparks to make the jagged
                    // look.
                    var r = New(key, 1.2f);
                    var bolt = Add(r, "Lightning", _lib.sparks);
                    FxBuilder.Burst(bolt, 40, (0.12f, 0.3f), (16f, 36f), (0.1f, 0.2f), new Color(0.6f, 0.85f, 1f));
                    FxBuilder.Shape(bolt, ParticleSystemShapeType.Cone, 30, 0.4f);
                    FxBuilder.Stretch(bolt, 0.08f, 3f);
                    FxBuilder.Noise(bolt, 6f, 3f);
                    var flash = Add(r, "BlueFlash", _lib.flash, false);
                    FxBuilder.Burst(flash, 2, (0.06f, 0.1f), (0, 0), (4f, 6f), new Color(0.55f, 0.8f, 1f));
                    Light(r, new Color(0.45f, 0.75f, 1f), 32f, 12f, 0.12f);
                    return r;
                }
                case "frozen": {
                    // "frozen" is never multiplied by ShotFxSize, so the large shape radii of 6
                    // and 7 apply at the rig's plain scale of 1.
                    var r = New(key, 3f);
                    var frost = Add(r, "Frost", _lib.smoke);
                    FxBuilder.Burst(frost, 30, (ShotFxSize, 3f), (2f, 8f), (2.4f, 4f), new Color(0.8f, 0.95f, 1f, 0.55f));
                    FxBuilder.Shape(frost, ParticleSystemShapeType.Sphere, 25, 6f);
                    FxBuilder.SizeOverLife(frost, 0.5f, ShotFxSize);
                    FxBuilder.Sheet(frost);
                    var glitter = Add(r, "Glitter", _lib.sparks);
                    FxBuilder.Burst(glitter, 60, (1f, 2.4f), (0.5f, 3f), (0.1f, 0.2f), new Color(0.75f, 0.97f, 1f));
                    FxBuilder.Shape(glitter, ParticleSystemShapeType.Sphere, 25, 7f);
                    // The freeze light peaks at 6 and takes a full second to fade.
                    Light(r, new Color(0.5f, 0.85f, 1f), 30f, 6f, 1f);
                    return r;
                }
                case "level_up":
                case "elite_up": {
                    // Both level keys share this case. Elite swaps the gold for pale blue and
                    // passes 120 instead of 80 to the rise burst.
                    bool elite = key == "elite_up";
                    var gold = elite ? new Color(0.55f, 0.85f, 1f) : new Color(1f, 0.82f, 0.35f);
                    var r = New(key, 3.5f);
                    var rise = Add(r, "Rise", _lib.sparks);
                    FxBuilder.Burst(rise, elite ? 120 : 80, (1.2f, 2.4f), (4f, 12f), (0.15f, 0.32f), gold);
                    FxBuilder.Shape(rise, ParticleSystemShapeType.Circle, 25, 7f);
                    FxBuilder.Gravity(rise, -0.6f);
                    FxBuilder.Noise(rise, 1.2f, 0.8f);
                    var ring = Add(r, "Ring", _lib.flash, false);
                    // The ring reuses the chosen colour at alpha 0.7.
                    FxBuilder.Burst(ring, 3, (0.4f, 0.7f), (0, 0), (14f, 20f), new Color(gold.r, gold.g, gold.b, 0.7f));
                    Light(r, gold, 40f, 10f, 1.2f);
                    return r;
                }
            }
            // Unknown keys return null, and Play then shows nothing for them.
            return null;
        }
    }
}
