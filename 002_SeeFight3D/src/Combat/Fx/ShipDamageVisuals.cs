using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace SeeFight3D.Combat.Fx
{
    // Daño visual del barco por % de vida: velas con agujeros y quemadas (shader SeeFight3D/SailDamage),
    // casco ennegrecido, fuegos y humo bajo el 50%, partes destruidas bajo el 25% y mástiles que se
    // doblan al hundirse. Nada al 100%. Respawn o reconstrucción restauran todo.
    public sealed class ShipDamageVisuals : MonoBehaviour
    {
        static readonly Regex SailName = new(@"sail|vela|canvas", RegexOptions.IgnoreCase);
        static readonly Regex MastName = new(@"mast|mastil|palo", RegexOptions.IgnoreCase);
        static readonly int DamageId = Shader.PropertyToID("_Damage");
        static readonly int BurnId = Shader.PropertyToID("_Burn");
        static readonly int SootId = Shader.PropertyToID("_Soot");
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        // Materiales del sheet del fuego: cada textura anima sola por su tile.
        static readonly Dictionary<string, Material> FireMats = new();

        static Material FireMat(string name, bool additive)
        {
            // The cache is static and shared by every ship. The null check rebuilds an entry whose
            // material was destroyed. A missing texture or shader returns null, and callers fall
            // back to the library material.
            if (FireMats.TryGetValue(name, out var m) && m != null) return m;
            var tex = Resources.Load<Texture2D>("Fx/Fire/" + name);
            var shader = Shader.Find("SeeFight3D/FxParticle");
            if (tex == null || shader == null) return null;
            m = new Material(shader) { name = "M_" + name };
            m.SetTexture("_MainTex", tex);
            m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetFloat("_DstBlend", additive ? (float)UnityEngine.Rendering.BlendMode.One
                                             : (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetFloat("_Additive", additive ? 1f : 0f);
            // Additive flames draw after alpha-blended smoke (3010 > 3000).
            m.renderQueue = additive ? 3010 : 3000;
            return FireMats[name] = m;
        }

        readonly List<SailSlot> _sails = new();
        readonly List<(Renderer r, int index)> _hullSlots = new();
        readonly List<Transform> _masts = new();
        readonly List<Vector3> _mastAxes = new();
        readonly List<Quaternion> _mastStart = new();
        sealed class SailSlot
        {
            public Renderer R; public int Index; public Material Original; public Material Damaged;
        }

        ShipHullHealth _hull;
        FxLibrary _lib;
        bool _swapped;
        float _shown; // 0..1 lo _Damage del shader de velas
        float _lastHp = -1f;
        float _sinkT;
        readonly List<GameObject> _packFires = new();

        // Fuegos y humo: sistemas hijos del root, compartidos entre todas las velas.
        ParticleSystem _shreds, _sailFire, _sailSmoke, _sailEmbers;
        MaterialPropertyBlock _mpb;
        bool _brokenSwap, _wasSunk;
        float _evtHp = -1f;

        void Start()
        {
            _lib = FxLibrary.Load();
            // Headless builds and a missing sail damage template disable the component entirely,
            // and Rebind then does nothing.
            if (Application.isBatchMode || _lib == null || _lib.sailDamage == null) { enabled = false; return; }
            _hull = GetComponent<ShipHullHealth>();
            _mpb = new MaterialPropertyBlock();
            Collect();
            if (_hull != null) _hull.HpChanged += OnHpChanged;
        }

        // Tras una RECONSTRUCCIÓN (cambio de nivel): el cache viejo apunta al rig anterior.
        // Re-enganchar al rig actual y al daño actual.
        public void Rebind()
        {
            if (!enabled || _lib == null) return;
            // Only the damaged clones are destroyed; originals are shared assets. Because several
            // slots can point at the same clone, Destroy may be called more than once on one
            // material.
            foreach (var s in _sails)
                if (s.Damaged != null) Destroy(s.Damaged);
            _sails.Clear(); _hullSlots.Clear();
            _masts.Clear(); _mastAxes.Clear(); _mastStart.Clear();
            var fx = transform.Find("FxSails");
            // The old FX root goes away and Collect builds a new one. Destroy is deferred, so for
            // one frame both FxSails objects exist.
            if (fx != null) Destroy(fx.gameObject);
            _swapped = false; _brokenSwap = false; _shown = 0f;
            Collect();
        }

        void Collect()
        {
            // Velas: renderers bajo un rig/pieza que se llame así, o con material de ese nombre.
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                // Particle, trail, line, sprite and UI renderers are skipped so effects and HUD
                // are never treated as sails or hull.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer || r is SpriteRenderer ||
                    r.GetComponentInParent<Canvas>() != null) continue;
                bool isSailRig = IsUnder(r.transform, SailName);
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null) continue;
                    // Every other non-null material slot becomes hull and gets tinted by the
                    // scorch.
                    if (isSailRig || SailName.IsMatch(m.name))
                    {
                        _sails.Add(new SailSlot { R = r, Index = i, Original = m });
                    }
                    else
                    {
                        _hullSlots.Add((r, i)); // casco: se ennegrece con el daño
                    }
                }
            }
            // Mástiles: el eje de caída es el Z local, el lado al azar (el mismo para todos).
            var fall = Vector3.forward * (Random.value < 0.5f ? -1f : 1f);
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                // Only active masts are collected, so a mast hidden at collection time never
                // bends.
                if (t == transform || !MastName.IsMatch(t.name) || t.name.ToLowerInvariant().Contains("destroyed")
                    || !t.gameObject.activeInHierarchy) continue; // la versión _destroyed del mismo palo queda fuera
                // Children whose parent also matches are skipped, so a mast is rotated once as a
                // whole rather than bending again inside its parent.
                if (MastName.IsMatch(t.parent != null ? t.parent.name : "")) continue; // solo el palo de más arriba
                _masts.Add(t);
                _mastStart.Add(t.localRotation);
                _mastAxes.Add(fall);
            }
            var bounds = SailBounds();
            // Hijo del ROOT (no del palo): así el fuego NO se mece con el rig.
            var fx = new GameObject("FxSails").transform;
            fx.SetParent(transform, false);
            fx.position = bounds.center;
            // Trocitos de vela que flotan en el aire.
            _shreds = FxBuilder.Looping(fx, "SailShreds", _lib.debris,
                (1.6f, 3.2f), (2f, 7f), (0.35f, 0.8f), new Color(0.92f, 0.88f, 0.78f));
            FxBuilder.Shape(_shreds, UnityEngine.ParticleSystemShapeType.Box, 0f, 0f);
            var shp = _shreds.shape;
            shp.scale = new Vector3(Mathf.Max(2f, bounds.size.x * 0.7f), Mathf.Max(2f, bounds.size.y * 0.6f),
                Mathf.Max(2f, bounds.size.z * 0.7f));
            FxBuilder.Gravity(_shreds, 0.35f);
            FxBuilder.Noise(_shreds, 2.2f, 0.6f);
            FxBuilder.Spin(_shreds, 300f);
            FxBuilder.FadeOut(_shreds, new Color(0.95f, 0.9f, 0.8f), new Color(0.35f, 0.3f, 0.25f), 0.02f);

            // FUEGOS DE VELA: sheet de llamas 4x2 aditivo (o el fuego de la librería si falta).
            var flameMat = FireMat("fx_flames_4x2", true) ?? _lib.fire;
            _sailFire = FxBuilder.Looping(fx, "SailFire", flameMat, (0.45f, 0.85f), (0.4f, 1.2f), (1.4f, 3.2f), Color.white);
            _sailFire.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            FxBuilder.Shape(_sailFire, UnityEngine.ParticleSystemShapeType.Box, 0f, 0f);
            var fsp = _sailFire.shape;
            fsp.scale = shp.scale;
            {
                var fmain = _sailFire.main;
                fmain.startRotation = 0f;
                fmain.startSize3D = true;
                fmain.startSizeX = new ParticleSystem.MinMaxCurve(2.2f, 4.6f);   // llama más ANCHA
                fmain.startSizeY = new ParticleSystem.MinMaxCurve(3.3f, 6.9f);   // y más ALTA
                fmain.startSizeZ = 1f;
                fmain.maxParticles = 300;
            }
            { var fv = _sailFire.velocityOverLifetime;                  // SUBE con solo
                fv.enabled = true; fv.space = ParticleSystemSimulationSpace.World; // un respiro lateral.
                fv.x = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
                fv.y = new ParticleSystem.MinMaxCurve(1.6f, 3.2f);
                fv.z = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f); }
            // Crece (0.55→1) y se CONSUME arriba: se encoge hasta 0.35.
            { var fz = _sailFire.sizeOverLifetime; fz.enabled = true;
                fz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0.55f), new Keyframe(0.25f, 1f), new Keyframe(1f, 0.35f))); }
            // Color: blanco cálido → naranja → rojo; aparece y se apaga suave.
            { var fc = _sailFire.colorOverLifetime; fc.enabled = true;
                var fg = new Gradient();
                fg.SetKeys(
                    new[] { new GradientColorKey(new Color(1f, 0.95f, 0.85f), 0f),
                            new GradientColorKey(new Color(1f, 0.75f, 0.45f), 0.6f),
                            new GradientColorKey(new Color(0.9f, 0.35f, 0.15f), 1f) },
                    new[] { new GradientAlphaKey(0f, 0f),
                            new GradientAlphaKey(1f, 0.12f),
                            new GradientAlphaKey(0.85f, 0.6f),
                            new GradientAlphaKey(0f, 1f) });
                fc.color = fg; }
            { var fa = _sailFire.textureSheetAnimation; fa.enabled = true;
                fa.mode = ParticleSystemAnimationMode.Grid; fa.numTilesX = 4; fa.numTilesY = 2;
                fa.animation = ParticleSystemAnimationType.WholeSheet;
                // El frame NO avanza con la vida: elegido al nacer → cada partícula es una
                // llama distinta del sheet.
                fa.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
                // 7.99 keeps the random frame inside the 8 tiles (4×2) and never reaches index 8.
                fa.startFrame = new ParticleSystem.MinMaxCurve(0f, 7.99f); }
            { var fr = _sailFire.GetComponent<ParticleSystemRenderer>();
                fr.renderMode = ParticleSystemRenderMode.Billboard;
                fr.alignment = ParticleSystemRenderSpace.View;
                fr.sortingFudge = -2f; }
            // Chispas: la capa secundaria — muchas, mínimas, flotando y apagándose arriba.
            _sailEmbers = FxBuilder.Looping(fx, "SailEmbers", _lib.sparks,
                (1.2f, 2.4f), (1.5f, 4f), (0.08f, 0.2f), new Color(1f, 0.6f, 0.2f));
            _sailEmbers.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            FxBuilder.Shape(_sailEmbers, UnityEngine.ParticleSystemShapeType.Box, 0f, 0f);
            var ess = _sailEmbers.shape;
            ess.scale = shp.scale;
            FxBuilder.Noise(_sailEmbers, 1.6f, 0.9f);
            FxBuilder.FadeOut(_sailEmbers, new Color(1f, 0.8f, 0.4f), new Color(1f, 0.3f, 0.05f), 0.02f);

            // A FUEGO ABIERTO (desde 50%): PackFire x3 — medium de proa, big de en medio y
            // medium de popa.
            foreach (var go in _packFires) if (go != null) Destroy(go);
            _packFires.Clear();
            float depth = Mathf.Max(6f, bounds.size.z), halfW = Mathf.Max(3f, bounds.size.x);
            // Example: a sail depth of 33 gives 33 / 22 = 1.5. The result is clamped to 0.8–1.7.
            float packScale = Mathf.Clamp(depth / 22f, 0.8f, 1.7f);
            // The fire height is a third up the sail bounds, not the waterline. Depth and width
            // are floored at 6 and 3 so small ships still spread the fires.
            var localDeck = transform.InverseTransformPoint( // cubierta alta: NO a la altura del agua
                new Vector3(bounds.center.x, bounds.min.y + 0.33f * bounds.size.y, bounds.center.z));
            var pack = new (PackFire.Size size, Vector3 offset, float scale)[]
            {
                (PackFire.Size.Medium, new Vector3(-0.18f * halfW, 0f,  0.28f * depth), 2.2f), // proa
                (PackFire.Size.Big,    new Vector3( 0.12f * halfW, 0f, -0.05f * depth), 1.5f), // en medio
                (PackFire.Size.Medium, new Vector3(-0.08f * halfW, 0f, -0.32f * depth), 2.0f), // popa
            };
            foreach (var (size, offset, scale) in pack)
            {
                var go = PackFire.Spawn(size, transform, localDeck + offset, scale * packScale, loop: true);
                if (go == null) continue;
                // PackFires start hidden; Update turns them on by health.
                go.SetActive(false);
                _packFires.Add(go);
            }
            _sailSmoke = FxBuilder.Looping(fx, "SailSmoke", FireMat("fx_smoke_5x5", false) ?? _lib.smoke,
                (3.5f, 5.5f), (1.5f, 3f), (3f, 5f), new Color(0.16f, 0.15f, 0.15f, 0.8f)); // más denso
            _sailSmoke.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            FxBuilder.Shape(_sailSmoke, UnityEngine.ParticleSystemShapeType.Box, 0f, 0f);
            var hsp = _sailSmoke.shape;
            hsp.scale = shp.scale * 0.8f;
            // This offset is in shape-local space; with the -90° X rotation, local Z points up, so
            // smoke starts above the sails.
            hsp.position = new Vector3(0f, 0f, 2.5f);
            FxBuilder.SizeOverLife(_sailSmoke, 0.6f, 3.4f);
            FxBuilder.FadeOut(_sailSmoke, new Color(0.18f, 0.16f, 0.15f), new Color(0.42f, 0.42f, 0.44f), 0.08f);
            FxBuilder.Wind(_sailSmoke, new Vector3(1.4f, 2.2f, 0.5f));
            {
                var hsa = _sailSmoke.textureSheetAnimation; hsa.enabled = true;
                hsa.mode = ParticleSystemAnimationMode.Grid; hsa.numTilesX = 5; hsa.numTilesY = 5;
                hsa.animation = ParticleSystemAnimationType.WholeSheet;
                hsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f,
                    AnimationCurve.Linear(0f, 0f, 1f, 1f)); } // anima cada partícula en su ciclo
        }

        void OnDestroy()
        {
            if (_hull != null) _hull.HpChanged -= OnHpChanged;
            foreach (var s in _sails) if (s.Damaged != null) Destroy(s.Damaged);
        }

        void OnHpChanged(float current, float max)
        {
            // Only a drop of more than 0.01 from the previous event emits shreds. The first event
            // (_evtHp < 0) and any healing emit nothing.
            if (_evtHp >= 0f && current < _evtHp - 0.01f && _shreds != null)
                _shreds.Emit(Random.Range(6, 13)); // un tiro: un puñado de trocitos de vela al aire
            _evtHp = current;
        }

        Bounds SailBounds()
        {
            // Without sails the bounds fall back to a 4-unit box 10 units above the ship's origin.
            bool first = false;
            Bounds b = new(transform.position + Vector3.up * 10f, Vector3.one * 4f);
            foreach (var s in _sails)
            {
                if (s.R == null) continue;
                if (!first) { b = s.R.bounds; first = true; }
                else b.Encapsulate(s.R.bounds);
            }
            return b;
        }

        static bool IsUnder(Transform t, Regex rx)
        {
            for (var p = t; p != null; p = p.parent)
            {
                if (rx.IsMatch(p.name)) return true;
                // The search stops at the ship's visual root, so a "Ship_" or "Visual_" name
                // further up cannot mark everything as sail.
                if (p.name.StartsWith("Visual_") || p.name.StartsWith("Ship_")) break;
            }
            return false;
        }

        // Cambia las velas a una copia con el shader de agujeros; ResetVisuals restaura el original.
        void SwapSails()
        {
            if (_swapped) return;
            _swapped = true;
            var holeShader = _lib.sailDamage.shader;
            var holeTex = _lib.sailDamage.GetTexture("_HoleTex");
            // One clone per original material, so sails that share a material also share their
            // damage clone.
            var made = new Dictionary<Material, Material>();
            foreach (var s in _sails)
            {
                if (s.R == null || s.Original == null) continue;
                if (!made.TryGetValue(s.Original, out var mat))
                {
                    mat = new Material(holeShader);
                    var baseTex = s.Original.HasProperty("_BaseMap") ? s.Original.GetTexture("_BaseMap") : null;
                    if (baseTex == null && s.Original.HasProperty("_MainTex"))
                        baseTex = s.Original.GetTexture("_MainTex");
                    mat.SetTexture("_BaseMap", baseTex);
                    if (s.Original.HasProperty("_BaseMap"))
                    {
                        mat.SetTextureScale("_BaseMap", s.Original.GetTextureScale("_BaseMap"));
                        mat.SetTextureOffset("_BaseMap", s.Original.GetTextureOffset("_BaseMap"));
                    }
                    Color c = s.Original.HasProperty("_BaseColor") ? s.Original.GetColor("_BaseColor")
                        : s.Original.HasProperty("_Color") ? s.Original.GetColor("_Color") : Color.white;
                    mat.SetColor("_BaseColor", c);
                    bool cut = s.Original.HasProperty("_AlphaClip") && s.Original.GetFloat("_AlphaClip") > 0.5f;
                    // Cutoff 0 disables clipping unless the original used alpha clip. This keeps
                    // its own cutout edges while the hole texture adds more.
                    mat.SetFloat("_Cutoff", cut ? (s.Original.HasProperty("_Cutoff") ? s.Original.GetFloat("_Cutoff") : 0.5f) : 0f);
                    mat.SetTexture("_HoleTex", holeTex);
                    // Random scale per clone, so ships do not show identical hole patterns.
                    mat.SetFloat("_HoleScale", _lib.sailDamage.GetFloat("_HoleScale") * Random.Range(0.85f, 1.2f));
                    made[s.Original] = mat;
                }
                s.Damaged = mat;
                var mats = s.R.sharedMaterials;
                // The index is re-checked because the renderer's material count may have changed
                // since Collect.
                if (s.Index < mats.Length) { mats[s.Index] = mat; s.R.sharedMaterials = mats; }
            }
        }

        void Update()
        {
            if (_hull == null) return;
            bool sunk = _hull.IsSunk;
            float n = _hull.Normalized;
            // The first frame seeds _lastHp, so the starting health never counts as a jump.
            if (_lastHp < 0f) _lastHp = n;
            // A jump of more than 25% of max health in one frame counts as a rebuild and restores
            // the intact look. Slower healing only undoes the broken parts (the next line), not
            // the sail holes.
            if (!sunk && n > _lastHp + 0.25f) ResetVisuals(); // reconstrucción: vive de nuevo
            // The 30% threshold sits above the 25% break point, so health hovering near 25% does
            // not toggle parts every frame.
            if (!sunk && _brokenSwap && n >= 0.3f) UnBreak(); // se curó el casco: vuelve el intacto
            // Respawn: una sola vez al salir del hundimiento.
            if (_wasSunk && !sunk) ResetVisuals();
            _wasSunk = sunk;
            _lastHp = n;
            // Vela rota por tramos: 100-75 intacto, 75-50 nace el daño, 50-25 crece, bajo 25 casi entera rota.
            float target = sunk ? 1f
                : n >= 0.75f ? 0f
                : n >= 0.50f ? Mathf.Lerp(0.15f, 0.40f, Mathf.InverseLerp(0.75f, 0.50f, n))
                : n >= 0.25f ? Mathf.Lerp(0.40f, 0.65f, Mathf.InverseLerp(0.50f, 0.25f, n))
                : Mathf.Lerp(0.85f, 1f, Mathf.InverseLerp(0.25f, 0f, n));
            if (sunk) _sinkT += Time.deltaTime;
            // Damage eases toward the target at 0.6 per second, or 0.22 while sinking, so holes
            // grow gradually instead of popping.
            _shown = Mathf.MoveTowards(_shown, target, Time.deltaTime * (sunk ? 0.22f : 0.6f));
            // Materials are only cloned once visible damage appears, so full-health ships keep
            // their shared originals.
            if (_shown > 0.005f) SwapSails();

            bool burningAct = sunk || n < 0.5f;
            // Burn is 0 at or above 50% health and runs from 0.3 at 50% up to 1.0 at 5%, clamped
            // beyond. Example: n = 0.275 gives 0.5 * 0.7 + 0.3 = 0.65.
            float burn = sunk ? 1f :
                burningAct ? Mathf.InverseLerp(0.5f, 0.05f, n) * 0.7f + 0.3f : 0f;
            foreach (var s in _sails)
            {
                if (s.Damaged == null) continue;
                s.Damaged.SetFloat(DamageId, _shown);
                // The phase offset per material slot keeps the burn flicker from pulsing in sync
                // across sails.
                s.Damaged.SetFloat(BurnId, burn * (0.75f + 0.25f * Mathf.Sin(Time.time * 9f + s.Index)));
                s.Damaged.SetFloat(SootId, Mathf.Clamp01(_shown * 1.2f));
            }
            // Casco ennegrecido por debajo del 60% de vida; más al hundirse.
            float scorch = Mathf.Clamp01((1f - n - 0.4f) * 1.4f) + (sunk ? 0.3f : 0f);
            if (scorch > 0.01f)
            {
                Color c = Color.Lerp(Color.white, new Color(0.42f, 0.38f, 0.35f), Mathf.Clamp01(scorch));
                foreach (var (r, idx) in _hullSlots)
                {
                    if (r == null) continue;
                    r.GetPropertyBlock(_mpb, idx);
                    _mpb.SetColor(BaseColorId, c);
                    r.SetPropertyBlock(_mpb, idx);
                }
            }

            // Fuego ABIERTO: más fuegos a medida que el casco se consume; al hundirse arden
            // todos durante los primeros 7 s.
            bool packOn = _packFires.Count > 0; // con PackFire, la llama y el humo de vela se apagan
            // Open-fire staircase: index 1 (big, midships) lights when pack > 0, index 0 (bow
            // medium) when pack > 1, index 2 (stern medium) when pack > 2. Example: burn 0.6 gives
            // pack 2, so big and bow burn. While sunk, all burn until 7 s of sinking, then none.
            int pack = sunk ? (_sinkT < 7f ? _packFires.Count : 0) : !burningAct ? 0 : burn < 0.55f ? 1 : burn < 0.8f ? 2 : 3;
            for (int i = 0; i < _packFires.Count; i++)
            {
                var pf = _packFires[i];
                if (pf == null) continue;
                // This mapping assumes the fires were added in the pack order bow, middle, stern;
                // if a Spawn returned null the list shifts and the indices point at different
                // fires.
                bool shouldOn = (i == 1 ? 1 : i == 0 ? 0 : 2) < pack; // escalera: medium → + big → + medium
                if (pf.activeSelf != shouldOn) pf.SetActive(shouldOn);
            }
            SetRate(_sailFire, packOn ? 0f
                : sunk ? (_sinkT < 6f ? 90f : 0f) : burningAct ? Mathf.Lerp(22f, 70f, burn) : 0f);
            SetRate(_sailEmbers, sunk ? (_sinkT < 6f ? 30f : 0f) : burningAct ? Mathf.Lerp(4f, 18f, burn) : 0f);
            SetRate(_sailSmoke, packOn ? 0f : sunk ? (_sinkT < 8f ? 10f : 0f) : burningAct ? Mathf.Lerp(2f, 7f, burn) : 0f);

            // Al hundirse: los mástiles se doblan 24° (+5° por cada palo siguiente).
            if (sunk)
            {
                // Masts wait 0.4 s after sinking starts, then bend over 3.2 s with smoothstep
                // easing.
                float f = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_sinkT - 0.4f) / 3.2f));
                for (int i = 0; i < _masts.Count; i++)
                {
                    if (_masts[i] == null) continue;
                    // Each later mast leans 5° more. Example: the third mast (i = 2) ends at 34°.
                    float ang = f * (24f + i * 5f);
                    _masts[i].localRotation = _mastStart[i] * Quaternion.AngleAxis(ang, _mastAxes[i]);
                }
            }

            // Bajo 25% o hundido: partes destruidas.
            if (sunk || n < 0.25f)
            {
                // The _brokenSwap guard keeps the full hierarchy scan from running every frame.
                if (!_brokenSwap) SwapToBroken();
            }
        }

        // 25% o hundido: SIEMPRE la versión partida ("DESTROYED"), no solo en el hundimiento;
        // al volver por encima del 30% la intacta regresa (UnBreak).
        void SwapToBroken()
        {
            _brokenSwap = true;
            var all = GetComponentsInChildren<Transform>(true);
            foreach (var t in all)
            {
                var n = t.name;
                if (!n.ToLowerInvariant().Contains("destroyed")) continue;
                // This strips the known "destroyed" suffixes to get a stem. Siblings are matched
                // only by the first space-separated word of that stem, so any other intact sibling
                // sharing that prefix can be the one hidden.
                string stem = n.Replace(" (1) DESTROYED", "").Replace("_destroyed", "").Replace(" DESTROYED", "");
                foreach (var sib in all)
                {
                    if (sib == t || sib.parent != t.parent) continue;
                    if (sib.name.StartsWith(stem.Split(' ')[0]) && !sib.name.ToLowerInvariant().Contains("destroyed"))
                    {
                        // Solo se registra para volver atrás lo que este swap cambia de verdad, y solo
                        // entre hermanos inmediatos.
                        if (sib.gameObject.activeSelf || !t.gameObject.activeSelf)
                            _brokenPairs.Add((sib.gameObject, t.gameObject));
                        sib.gameObject.SetActive(false);
                        t.gameObject.SetActive(true);
                        // Only the first matching sibling is swapped for each destroyed object.
                        break;
                    }
                }
            }
        }

        readonly List<(GameObject intact, GameObject broken)> _brokenPairs = new();
        void UnBreak()
        {
            foreach (var (intact, broken) in _brokenPairs)
            {
                if (broken != null) broken.SetActive(false);
                if (intact != null) intact.SetActive(true);
            }
            _brokenPairs.Clear();
            _brokenSwap = false;
            for (int i = 0; i < _masts.Count; i++)
                if (_masts[i] != null) _masts[i].localRotation = _mastStart[i];
        }

        void ResetVisuals()
        {
            // UnBreak also resets masts, but it runs first so intact parts are active again before
            // the sails and hull are restored.
            UnBreak();
            foreach (var ps in new[] { _shreds, _sailFire, _sailSmoke, _sailEmbers })
                if (ps != null) ps.Clear(true);
            _shown = 0f;
            _sinkT = 0f;
            foreach (var s in _sails)
            {
                if (s.R == null || s.Original == null) continue;
                var mats = s.R.sharedMaterials;
                if (s.Index < mats.Length) { mats[s.Index] = s.Original; s.R.sharedMaterials = mats; }
            }
            _swapped = false;
            for (int i = 0; i < _masts.Count; i++)
                if (_masts[i] != null) _masts[i].localRotation = _mastStart[i];
            foreach (var (r, idx) in _hullSlots)
            {
                if (r == null) continue;
                // Clearing and writing an empty block drops the per-slot tint, so the hull shows
                // its own material color again.
                _mpb.Clear();
                r.SetPropertyBlock(_mpb, idx);
            }
        }

        static void SetRate(ParticleSystem ps, float rate)
        {
            if (ps == null) return;
            var em = ps.emission;
            em.rateOverTime = rate;
        }
    }
}
