using UnityEngine;

namespace SeeFight3D.UI.Login
{
    /// <summary>
    /// The 3D title scene behind the login: a camera over the lagoon, the sun and the hero ship at
    /// its mooring, with the lagoon itself built by <see cref="LoginLagoon"/>. It is a root object
    /// of its own, so it outlives the login canvas and stays behind the menu that follows; it goes
    /// with the scene when the sea loads.
    /// </summary>
    public sealed class LoginKeyArt : MonoBehaviour
    {
        public Camera Camera { get; private set; }

        /// <summary>Towards the sun, for the glow the login screen lays over it.</summary>
        public Vector3 SunDirection => _sun != null ? -_sun.transform.forward : Vector3.up;

        Light _sun;
        GameObject _hero;
        LoginLagoon _lagoon;

        /// <summary>Builds the scene; a missing config or kit leaves just the camera, sun and sky.</summary>
        public static LoginKeyArt Create(LoginArtConfig cfg)
        {
            var art = new GameObject("LoginKeyArt").AddComponent<LoginKeyArt>();
            art.Build(cfg);
            return art;
        }

        void Build(LoginArtConfig cfg)
        {
            var camGo = new GameObject("KeyArtCamera", typeof(Camera));
            camGo.transform.SetParent(transform, false);
            Camera = camGo.GetComponent<Camera>();
            Camera.fieldOfView = 42f;
            Camera.nearClipPlane = 0.3f;
            Camera.farClipPlane = 6000f;
            Camera.clearFlags = CameraClearFlags.Skybox;
            // Drawn over any camera the front-end scene brings; one listener only, for the music.
            Camera.depth = 1f;
            if (FindAnyObjectByType<AudioListener>() == null) camGo.AddComponent<AudioListener>();

            var sunGo = new GameObject("KeyArtSun", typeof(Light));
            sunGo.transform.SetParent(transform, false);
            _sun = sunGo.GetComponent<Light>();
            _sun.type = LightType.Directional;

            if (cfg != null && cfg.heroShip != null)
            {
                _hero = Instantiate(cfg.heroShip, transform);
                _hero.name = "Hero";
                _hero.transform.localScale *= LoginLagoon.HeroScale;
            }
            // The lagoon poses the sun (warm and high) and keeps its fish clear of the hero.
            _lagoon = LoginLagoon.Create(transform, cfg != null ? cfg.lagoonKit : null, Camera, _sun);
            LateUpdate();
        }

        /// <summary>The camera sits at its base, eased a little with the pointer's parallax and
        /// looking into the lagoon; the hero rides the swell at her mooring.</summary>
        void LateUpdate()
        {
            Vector2 p = _lagoon != null ? _lagoon.Parallax : Vector2.zero;
            Camera.transform.position = LoginLagoon.CamBase + new Vector3(p.x * 2.5f, p.y * 1.2f, 0f);
            Camera.transform.LookAt(LoginLagoon.LookBase + new Vector3(p.x * 0.8f, 0f, 0f));
            if (_hero == null) return;
            float t = Time.time;
            _hero.transform.SetPositionAndRotation(
                LoginLagoon.HeroPos + Vector3.up * (Mathf.Sin(t * 0.9f) * 0.12f),
                Quaternion.Euler(Mathf.Sin(t * 0.7f) * 0.8f, LoginLagoon.HeroYaw, Mathf.Sin(t * 0.9f + 0.6f) * 1.5f));
        }

        /// <summary>The menu after the login shows the lagoon without the ship.</summary>
        public void HideHero()
        {
            if (_hero != null) _hero.SetActive(false);
        }
    }
}
