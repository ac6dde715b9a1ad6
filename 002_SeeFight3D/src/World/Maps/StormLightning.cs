/*
 * Runs a storm ambience on the local client: a rain loop that fades in, and every 4 to 11 seconds
 * either a cloud flash (about 35 percent of the time) or a lightning strike. Both kinds of event
 * run the shared Flicker sequence, which passes a level from 0 to 1 to a callback. The callback
 * writes _boost and the overlay alpha, and for strikes it also drives a point light and a bolt
 * quad. LateUpdate reads _boost each frame to scale the scene sun and tint the ambient sky from a
 * base captured while _boost is near zero, and OnDestroy puts that base back. Each event ends with
 * Thunder, which is delayed and quietened by distance.
 */
using System.Collections;
using SeeFight3D.Combat.Fx;
using SeeFight3D.UI.Settings;
using SeeFight3D.UI.Login;
using UnityEngine;
using UnityEngine.UI;

namespace SeeFight3D.World.Maps
{
    /// <summary>Atmosphere of the storm level: a rain loop, random cloud
    /// flashes and lightning strikes that brighten the sun, the ambient sky and
    /// a screen overlay, each followed by thunder delayed by distance.
    /// Effects are presentational, so everything is local random, never
    /// the shared simulation.</summary>
    public sealed class StormLightning : MonoBehaviour
    {
        /// <summary>
        /// Time.time at which Update fires the next event; the first one comes 2 to 5 seconds after
        /// Start.
        /// </summary>
        float _next;
        Image _flash;
        AudioSource _rain, _thunder;
        AudioClip[] _claps;
        Light _sun;
        Light _strikeLight;
        /// <summary>
        /// A value of -1 means no sun base has been captured yet, so OnDestroy restores nothing
        /// until LateUpdate has found a sun.
        /// </summary>
        float _sunBase = -1f;
        Color _ambBase;
        /// <summary>
        /// Flash level written by the Flicker callbacks: it peaks at 1 for strikes and 0.45 for
        /// cloud flashes, and LateUpdate turns it into sun and ambient changes.
        /// </summary>
        float _boost;

        /// <summary>
        /// Starts a strike at once, outside the Update timer.
        /// </summary>
        public void DebugStrike() { StartCoroutine(Strike()); }

        void Start()
        {
            _next = Time.time + Random.Range(2f, 5f);
            var canvasGo = new GameObject("StormFlash", typeof(Canvas));
            canvasGo.transform.SetParent(transform, false);
            var c = canvasGo.GetComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 1;
            // A full-screen overlay image that starts at alpha 0, so it stays invisible between
            // flashes; raycastTarget is off so it never catches clicks.
            _flash = new GameObject("Flash", typeof(RectTransform)).AddComponent<Image>();
            _flash.transform.SetParent(canvasGo.transform, false);
            var rt = _flash.rectTransform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            _flash.color = new Color(0.8f, 0.86f, 1f, 0f);
            _flash.raycastTarget = false;

            // A clip that fails to load stays null in the array; Thunder gives up on that pick
            // instead of playing it.
            _claps = new[]
            {
                Resources.Load<AudioClip>("Audio/Storm/storm_thunder_3"),
                Resources.Load<AudioClip>("Audio/Storm/storm_thunder_19"),
                Resources.Load<AudioClip>("Audio/Storm/storm_thunder_41"),
            };
            // The rain is 2D (spatialBlend 0) and starts at volume 0 so Update can raise it; it
            // only plays if the clip loaded.
            _rain = gameObject.AddComponent<AudioSource>();
            _rain.clip = Resources.Load<AudioClip>("Audio/Storm/storm_rain_loop_7");
            _rain.loop = true;
            _rain.spatialBlend = 0f;
            _rain.volume = 0f;
            _rain.playOnAwake = false;
            if (_rain.clip != null) _rain.Play();
            _thunder = gameObject.AddComponent<AudioSource>();
            _thunder.spatialBlend = 0f;
            _thunder.playOnAwake = false;

            // A single point light is reused by every strike and moved to each target; its
            // intensity stays 0 until a Flicker raises it, to at most 9.
            var strikeGo = new GameObject("StrikeLight", typeof(Light));
            strikeGo.transform.SetParent(transform, false);
            _strikeLight = strikeGo.GetComponent<Light>();
            _strikeLight.type = LightType.Point;
            _strikeLight.color = new Color(0.75f, 0.82f, 1f);
            _strikeLight.range = 420f;
            _strikeLight.intensity = 0f;
            _strikeLight.shadows = LightShadows.None;
        }

        // Restore the captured sun and ambient so a flash cut off mid-ramp
        // doesn't leave the scene bleached.
        void OnDestroy()
        {
            if (_sun != null && _sunBase >= 0f) _sun.intensity = _sunBase;
            if (_sunBase >= 0f) RenderSettings.ambientSkyColor = _ambBase;
        }

        void Update()
        {
            // Ease the rain toward the ambience volume so it never clicks in.
            if (_rain != null)
                _rain.volume = Mathf.MoveTowards(_rain.volume, 0.45f * GameSettings.AmbienceGain,
                    Time.deltaTime * 0.3f);
            if (Time.time < _next) return;
            _next = Time.time + Random.Range(4f, 11f);
            // A random value below 0.35 picks a cloud flash, otherwise a strike.
            StartCoroutine(Random.value < 0.35f ? CloudFlash() : Strike());
        }

        // After the other updates: at rest the sun and ambient base are
        // captured; while a flash ramps they are boosted from that base.
        void LateUpdate()
        {
            // The sun is fetched lazily from RenderSettings; with no sun, LateUpdate does nothing.
            if (_sun == null) { _sun = RenderSettings.sun; if (_sun != null) { _sunBase = _sun.intensity; _ambBase = RenderSettings.ambientSkyColor; } }
            if (_sun == null) return;
            // While no flash is active, the base is captured again every frame, so other changes
            // to the sun or ambient become the new base; during a flash the base stays frozen.
            if (_boost <= 0.001f) { _sunBase = _sun.intensity; _ambBase = RenderSettings.ambientSkyColor; return; }
            // Worked numbers: a strike peak (boost 1) gives 4.5 times the base intensity, and a
            // cloud-flash peak (0.45) gives 2.575 times.
            _sun.intensity = _sunBase * (1f + _boost * 3.5f);
            RenderSettings.ambientSkyColor = Color.Lerp(_ambBase, new Color(0.85f, 0.9f, 1.1f), _boost * 0.75f);
        }

        /// <summary>Lightning as lightning: a short double-flash then a slow decay.</summary>
        IEnumerator Flicker(System.Action<float> apply)
        {
            // Five held steps lasting 0.35 s in total, then a decay from 0.6 at 2.4 per second
            // (about 0.25 s); the final apply(0) leaves every callback at exactly zero.
            float[] lv = { 1f, 0.15f, 0.85f, 0.3f, 0.6f };
            float[] ht = { 0.07f, 0.06f, 0.09f, 0.05f, 0.08f };
            for (int k = 0; k < lv.Length; k++)
            {
                apply(lv[k]);
                yield return new WaitForSeconds(ht[k]);
            }
            for (float w = 0.6f; w > 0f; w -= Time.deltaTime * 2.4f) { apply(w); yield return null; }
            apply(0f);
        }

        IEnumerator CloudFlash()
        {
            yield return Flicker(f =>
            {
                _boost = f * 0.45f;
                if (_flash != null) _flash.color = new Color(0.8f, 0.86f, 1f, f * 0.07f);
            });
            // The distance is random between 500 and 900 m, so the delay is about 1.46 s up to the
            // 2.6 s clamp.
            yield return Thunder(Random.Range(500f, 900f));
        }

        IEnumerator Strike()
        {
            var cam = Camera.main;
            // Without a main camera the strike does nothing, not even thunder.
            if (cam == null) yield break;
            // Three in four land in view; the rest near the top of the frame,
            // far out.
            bool seen = Random.value < 0.75f;
            var ray = cam.ViewportPointToRay(new Vector3(Random.Range(0.12f, 0.88f),
                seen ? Random.Range(0.35f, 0.85f) : 0.97f, 0f));
            Vector3 target;
            // A ray pointing down meets the y = 0 plane at distance -origin.y/direction.y; for
            // example, origin height 20 and direction y of -0.1 give 200 along the ray. A flat or
            // upward ray instead puts the strike 500 ahead horizontally.
            if (ray.direction.y < -0.02f) target = ray.origin + ray.direction * (-ray.origin.y / ray.direction.y);
            else { var fwd = cam.transform.forward; fwd.y = 0f; target = cam.transform.position + fwd.normalized * 500f; }
            target.y = 0f;
            float dist = Vector3.Distance(new Vector3(cam.transform.position.x, 0f, cam.transform.position.z), target);

            var bolt = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(bolt.GetComponent<Collider>());
            bolt.name = "LightningBolt";
            // The bolt is at least 140 tall, or 2.2 times the camera height; it is centred at half
            // height and lowered by 3, so its base dips below y = 0.
            float h = Mathf.Max(140f, cam.transform.position.y * 2.2f);
            bolt.transform.position = target + Vector3.up * (h * 0.5f - 3f);
            var toCam = cam.transform.position - bolt.transform.position; toCam.y = 0f;
            // The forward vector points away from the camera so the quad's visible face looks at
            // the viewer; a random negative x scale mirrors the bolt, and its width is 0.42 of its
            // height.
            bolt.transform.rotation = Quaternion.LookRotation(-toCam.normalized, Vector3.up);
            bolt.transform.localScale = new Vector3(h * 0.42f * (Random.value < 0.5f ? 1f : -1f), h, 1f);
            var mr = bolt.GetComponent<MeshRenderer>();
            string boltName = "fx_bolt_" + "abc"[Random.Range(0, 3)];
            // When no material comes back, the primitive keeps its default material.
            var boltMat = ItemFx.Available ? ItemFx.Ensure().Mat(boltName, true) : null;
            if (boltMat != null) mr.sharedMaterial = boltMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The property block changes colour per renderer without modifying the shared
            // material.
            var mpb = new MaterialPropertyBlock();

            _strikeLight.transform.position = target + Vector3.up * 30f;
            if (NavalFx.Available)
            {
                NavalFx.Ensure().SplashAt(target, 3.2f);
                NavalFx.Ensure().SplashAt(target + new Vector3(Random.Range(-4f, 4f), 0f,
                    Random.Range(-4f, 4f)), 2.2f);
            }
            yield return Flicker(f =>
            {
                _boost = f;
                if (_flash != null) _flash.color = new Color(0.8f, 0.86f, 1f, f * 0.1f);
                _strikeLight.intensity = f * 9f;
                if (bolt != null)
                {
                    // Alpha is f * 1.6, so the bolt is fully opaque for f of 0.625 or more; below
                    // 0.12 the renderer is hidden, so the bolt vanishes during the tail of the
                    // decay.
                    mpb.SetColor("_Color", new Color(1f, 1f, 1f, Mathf.Clamp01(f * 1.6f)));
                    mpb.SetColor("_BaseColor", new Color(1f, 1f, 1f, Mathf.Clamp01(f * 1.6f)));
                    mr.SetPropertyBlock(mpb);
                    mr.enabled = f > 0.12f;
                }
            });
            if (bolt != null) Destroy(bolt);
            yield return Thunder(dist);
        }

        IEnumerator Thunder(float dist)
        {
            // Thunder lags the flash by the travel time of sound.
            const float SoundMetresPerSecond = 343f;
            // Example: 686 m gives 2 s; distances under about 103 m clamp to 0.3 s and those over
            // about 892 m clamp to 2.6 s.
            yield return new WaitForSeconds(Mathf.Clamp(dist / SoundMetresPerSecond, 0.3f, 2.6f));
            if (_claps == null) yield break;
            var clip = _claps[Random.Range(0, _claps.Length)];
            if (clip == null) yield break;
            _thunder.pitch = Random.Range(0.88f, 1.06f);
            // Volume is 1 at 160 m or closer and falls linearly to 0.45 at 900 m or farther; for
            // example, 530 m gives 0.725 before the effects gain is applied.
            _thunder.PlayOneShot(clip,
                Mathf.Lerp(1f, 0.45f, Mathf.InverseLerp(160f, 900f, dist)) * GameSettings.EffectsGain);
        }
    }

}
