/*
 * Surrounds a ship with gold particles and a warm light. Start builds everything under one child,
 * "GoldDust": a dust shower, short twinkles, a dust wake and a pulsing point light. Update pulses
 * the light and hides the whole child while the hull reports it is sunk. OnDestroy only needs to
 * destroy that one child to remove everything Start created.
 */
using UnityEngine;

namespace SeeFight3D.Combat.Fx
{
    /// <summary>
    /// The legendary treasure fleet's signature gold dust: a mote shower around the hull,
    /// twinkles, a dust wake, and a restrained warm glow.
    /// </summary>
    public sealed class GoldDustFx : MonoBehaviour
    {
        private static readonly Color Gold = new Color(1f, 0.8f, 0.32f);

        private Light _light;
        private ShipHullHealth _hull;
        /// <summary>
        /// Parent of every object this component creates, so a single SetActive or Destroy call
        /// covers them all.
        /// </summary>
        private GameObject _root;

        private void Start()
        {
            // Disabling here also stops Update; _root stays null, so OnDestroy does nothing.
            if (Application.isBatchMode || !ItemFx.Available) { enabled = false; return; }
            _hull = GetComponent<ShipHullHealth>();
            ItemFx item = ItemFx.Ensure();

            _root = new GameObject("GoldDust");
            _root.transform.SetParent(transform, false);

            // No world-space flag here, so the dust moves with the ship. Its box is a fixed size
            // rather than fitted to the hull.
            ParticleSystem dust = FxBuilder.Make(_root.transform, "Dust", item.Mat("fx_star", true));
            dust.transform.localPosition = Vector3.up * 5f;
            var main = dust.main;
            main.loop = true;
            main.duration = 1f;
            // At 55 per second with lifetimes of 2.5 to 4.5 s, about 140 to 250 motes would be
            // alive at once, so this cap of 220 can limit spawning.
            main.maxParticles = 220;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
            main.startColor = Gold;
            var emission = dust.emission;
            emission.rateOverTime = 55f;
            var shape = dust.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(16f, 12f, 30f);
            // Gentle upward drift swirling around the ship.
            var vel = dust.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            // orbitalY swirls the motes around the local Y axis while y lifts them at 0.35 units
            // per second.
            vel.orbitalY = new ParticleSystem.MinMaxCurve(0.25f);
            vel.y = new ParticleSystem.MinMaxCurve(0.35f);
            vel.x = new ParticleSystem.MinMaxCurve(0f);
            vel.z = new ParticleSystem.MinMaxCurve(0f);
            FxBuilder.FadeOut(dust, Gold, new Color(Gold.r, Gold.g, Gold.b, 0f), 0.25f);
            dust.Play();

            ParticleSystem twinkles = FxBuilder.Make(_root.transform, "Twinkles", item.Mat("fx_star", true));
            twinkles.transform.localPosition = Vector3.up * 6f;
            var tMain = twinkles.main;
            tMain.loop = true;
            tMain.duration = 1f;
            tMain.maxParticles = 30;
            tMain.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
            // With zero speed, lifetimes under a second and a large size, the twinkles flash in
            // place. At 10 per second about 9 are alive, well under the cap of 30.
            tMain.startSpeed = 0f;
            tMain.startSize = new ParticleSystem.MinMaxCurve(2.6f, 3.8f);
            tMain.startColor = new Color(1f, 0.93f, 0.6f);
            tMain.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            var tEmission = twinkles.emission;
            tEmission.rateOverTime = 10f;
            var tShape = twinkles.shape;
            tShape.enabled = true;
            tShape.shapeType = ParticleSystemShapeType.Box;
            tShape.scale = new Vector3(14f, 14f, 26f);
            FxBuilder.FadeOut(twinkles, new Color(1f, 0.93f, 0.6f), new Color(1f, 0.93f, 0.6f, 0f), 0.3f);
            twinkles.Play();

            // Simulated in world space, 10 units behind the origin, so the dust stays behind where
            // the ship has been.
            ParticleSystem wakeDust = FxBuilder.Make(_root.transform, "WakeDust", item.Mat("fx_star", true), simulateInWorldSpace: true);
            wakeDust.transform.localPosition = new Vector3(0f, 1.5f, -10f);
            var wMain = wakeDust.main;
            wMain.loop = true;
            wMain.duration = 1f;
            wMain.maxParticles = 260;
            wMain.startLifetime = new ParticleSystem.MinMaxCurve(2f, 3.5f);
            wMain.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
            wMain.startSize = new ParticleSystem.MinMaxCurve(0.8f, 1.5f);
            wMain.startColor = Gold;
            var wEmission = wakeDust.emission;
            // With no time-based rate, the wake only emits while the ship moves, at 5 particles
            // per unit travelled.
            wEmission.rateOverTime = 0f;
            wEmission.rateOverDistance = 5f;
            var wShape = wakeDust.shape;
            wShape.enabled = true;
            wShape.shapeType = ParticleSystemShapeType.Box;
            wShape.scale = new Vector3(8f, 2f, 4f);
            FxBuilder.Gravity(wakeDust, -0.04f);
            FxBuilder.FadeOut(wakeDust, Gold, new Color(Gold.r, Gold.g, Gold.b, 0f), 0.15f);
            wakeDust.Play();

            var lightGo = new GameObject("GoldLight");
            lightGo.transform.SetParent(_root.transform, false);
            lightGo.transform.localPosition = Vector3.up * 6f;
            _light = lightGo.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = Gold;
            _light.range = 34f;
            _light.intensity = 2.6f;
            _light.shadows = LightShadows.None;
        }

        private void Update()
        {
            if (_light == null) return;
            bool sunk = _hull != null && _hull.IsSunk;
            // Pulses between 1.8 and 3.0 with a period of about 4.8 s. The sunk state forces 0.
            _light.intensity = sunk ? 0f : 2.4f + 0.6f * Mathf.Sin(Time.time * 1.3f);
            // SetActive is called only when the active state is wrong, so the child is hidden
            // while sunk and shown again if the hull stops reporting sunk.
            if (_root != null && _root.activeSelf == sunk) _root.SetActive(!sunk);
        }

        private void OnDestroy()
        {
            // Destroying the root also removes its three particle systems and the light.
            if (_root != null) Destroy(_root);
        }
    }
}
