/*
 * Dresses a ship in a frost aura on graphical clients. Start builds a "FrostAura" child root.
 * Unless a descendant particle system is named "FX_Fireflies_01", it adds a teal halo, a low haze
 * and gold sparkles to that root. A teal point light is always added. Update pulses the light and
 * hides the whole root while the hull is sunk. OnDestroy removes the root.
 */
using Unity.Netcode;
using UnityEngine;

namespace SeeFight3D.Combat.Fx
{
    // Frost round the ship: a teal halo, a cold haze shell, gold sparkles and a teal glow.
    public sealed class FrostAuraFx : MonoBehaviour
    {
        private static readonly Color Teal = new Color(0.35f, 1f, 0.95f);
        private Light _light;
        private ShipHullHealth _hull;
        private GameObject _root;

        private void Start()
        {
            // Only graphical clients carry this effect.
            if (Application.isBatchMode || !ItemFx.Available) { enabled = false; return; }
            _hull = GetComponent<ShipHullHealth>();
            // ItemFx supplies the haze and sparkle materials, and FxLibrary supplies the halo's
            // sparks material.
            var fx = ItemFx.Ensure(); var lib = FxLibrary.Load();
            _root = new GameObject("FrostAura");
            _root.transform.SetParent(transform, false);

            // Already dressed with the fireflies effect: do not double up.
            if (!(transform.GetComponentsInChildren<ParticleSystem>(true).Length > 0
                && System.Array.Exists(GetComponentsInChildren<ParticleSystem>(true), p => p.name == "FX_Fireflies_01")))
            {
                var glow = FxBuilder.Make(_root.transform, "Halo", lib.sparks, false);
                glow.transform.localPosition = Vector3.up * 3f;
                var glowMain = glow.main;
                // At 18 per second and 1.2–1.8 s of life, about 22–32 halo particles are alive at
                // once, under the cap of 40.
                glowMain.loop = true; glowMain.duration = 1f; glowMain.maxParticles = 40;
                glowMain.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 1.8f);
                glowMain.startSpeed = 0f;
                glowMain.startSize = new ParticleSystem.MinMaxCurve(7f, 11f);
                glowMain.startColor = new Color(Teal.r, Teal.g, Teal.b, 0.22f);
                var glowEm = glow.emission; glowEm.rateOverTime = 18f;
                var glowShape = glow.shape; glowShape.enabled = true;
                glowShape.shapeType = ParticleSystemShapeType.Box;
                glowShape.scale = new Vector3(6f, 3f, 24f);
                FxBuilder.FadeOut(glow, new Color(Teal.r, Teal.g, Teal.b, 0.22f), new Color(Teal.r, Teal.g, Teal.b, 0), 0.3f);
                // Sets the on-screen size cap far above one viewport, so the 7–11 unit halo
                // particles are not shrunk up close.
                glow.GetComponent<ParticleSystemRenderer>().maxParticleSize = 50f;
                glow.Play();

                // Cold fog hugging the hull.
                var shell = FxBuilder.Make(_root.transform, "FrostHaze", fx.Mat("fx_fog", false), false);
                shell.transform.localPosition = Vector3.up * 0.5f;
                var shellMain = shell.main;
                shellMain.loop = true; shellMain.duration = 2f; shellMain.maxParticles = 60;
                shellMain.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
                shellMain.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.6f);
                shellMain.startSize = new ParticleSystem.MinMaxCurve(4f, 7f);
                shellMain.startColor = new Color(0.85f, 1f, 1f, 0.14f);
                shellMain.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                // At 6 per second and 2.5–4 s of life, about 15–24 haze particles are alive, well
                // under the cap of 60.
                var shellEm = shell.emission; shellEm.rateOverTime = 6f;
                var shellShape = shell.shape; shellShape.enabled = true;
                shellShape.shapeType = ParticleSystemShapeType.Box;
                // A flat box, 0.4 units high, keeps the haze close to the waterline.
                shellShape.scale = new Vector3(8f, 0.4f, 26f);
                FxBuilder.FadeOut(shell, new Color(0.85f, 1f, 1f, 0.14f), new Color(0.85f, 1f, 1f, 0), 0.3f);
                shell.Play();

                // Gold sparkle mixed into the frost.
                var gold = FxBuilder.Make(_root.transform, "GoldSparkles", fx.Mat("fx_star", true), true);
                gold.transform.localPosition = Vector3.up * 4f;
                var goldMain = gold.main;
                goldMain.loop = true; goldMain.duration = 1f; goldMain.maxParticles = 50;
                goldMain.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 2.6f);
                goldMain.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1.2f);
                goldMain.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
                goldMain.startColor = new Color(1f, 0.82f, 0.35f);
                // At 9 per second and 1.5–2.6 s of life, about 14–23 sparkles are alive, under the
                // cap of 50.
                var goldEm = gold.emission; goldEm.rateOverTime = 9f;
                var goldShape = gold.shape; goldShape.enabled = true;
                goldShape.shapeType = ParticleSystemShapeType.Box;
                goldShape.scale = new Vector3(10f, 6f, 24f);
                FxBuilder.Gravity(gold, -0.15f);
                FxBuilder.FadeOut(gold, new Color(1f, 0.82f, 0.35f), new Color(1f, 0.82f, 0.35f, 0), 0.2f);
                gold.Play();
            }

            // The light is built even when the emitters were skipped, so a ship with fireflies
            // still gets the teal glow.
            var lightGo = new GameObject("AuraLight");
            lightGo.transform.SetParent(_root.transform, false);
            lightGo.transform.localPosition = Vector3.up * 5f;
            _light = lightGo.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = Teal;
            _light.range = 34f;
            // Only a starting value; the first Update replaces it.
            _light.intensity = 3f;
            _light.shadows = LightShadows.None;
        }

        private void Update()
        {
            if (_light == null) return;
            bool sunk = _hull != null && _hull.IsSunk;
            // Afloat, the intensity swings between 1.8 and 3.4. Sunk, it drops to 0.
            _light.intensity = sunk ? 0f : (2.6f + 0.8f * Mathf.Sin(Time.time * 1.6f));
            // SetActive is called only when the state differs. While sunk, the whole root is
            // hidden, including the light.
            if (_root != null && _root.activeSelf == sunk) _root.SetActive(!sunk);
        }
        /// <summary>
        /// Also removes the aura when only this component is destroyed and the ship stays.
        /// </summary>
        private void OnDestroy() { if (_root != null) Destroy(_root); }
    }
}
