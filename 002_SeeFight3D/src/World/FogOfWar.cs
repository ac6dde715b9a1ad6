/*
 * Hides other ships beyond a visibility range from the local ship and drives linear scene fog so
 * the view fades out around that range. Each frame LateUpdate does four things in order: it strips
 * the hidden layer from every camera, sets fog from the camera's distance to the local ship,
 * rescans ships on a half-second timer, and then moves each ship's whole hierarchy onto or off
 * layer 30 through SetHidden. CanSee reads the per-ship visibility map that this pass keeps.
 * OnDestroy puts back the saved object layers and fog settings.
 */
using System.Collections.Generic;
using SeeFight3D.Balance;
using SeeFight3D.Combat;
using SeeFight3D.CameraFx;
using SeeFight3D.UI.Settings;
using SeeFight3D.World.Maps;
using UnityEngine;

namespace SeeFight3D.World {
    public sealed class FogOfWar : MonoBehaviour {
        public static FogOfWar Instance { get; private set; }

        /// <summary>
        /// Objects moved to this layer stop rendering because LateUpdate clears this bit from each
        /// camera's culling mask every frame.
        /// </summary>
        public const int HiddenLayer = 30;
        /// <summary>
        /// While this is set, the next LateUpdate switches fog off and shows again every ship this
        /// component hid. The fog update and the ship scan are skipped until it is cleared.
        /// </summary>
        public static bool Suspended;

        /// <summary>
        /// Example: a base range of 300 with a lookout bonus of 20 percent gives 300 * 1.2 = 360.
        /// </summary>
        public static float Range => GameBalanceManager.Settings.fogVisibleRange
                                      * (1f + LookoutPct / 100f);

        private static float LookoutPct {
            get {
                // The crew bonus is recomputed at most once every two seconds of unscaled time,
                // and the cached value is returned in between. Without a captain snapshot the
                // bonus is 0, so Range falls back to the base setting.
                if (Time.unscaledTime < _lookAt) return _look;
                _lookAt = Time.unscaledTime + 2f;
                var snap = Net.Profiles.CaptainProfile.LastSnapshot;
                _look = snap != null
                    ? Combat.CrewEffects.Compute(snap, Combat.CrewEffects.NowUnix).ViewPct
                    : 0f;
                return _look;
            }
        }
        private static float _look, _lookAt;
        /// <summary>
        /// Extra metres a visible ship may drift past Range before it is hidden, so a ship sitting
        /// on the boundary does not flicker.
        /// </summary>
        private const float Hysteresis = 12f;

        private readonly List<ShipHullHealth> _ships = new List<ShipHullHealth>();
        /// <summary>
        /// Ships missing from this map count as visible, both in CanSee and in LateUpdate.
        /// </summary>
        private readonly Dictionary<ShipHullHealth, bool> _visible =
            new Dictionary<ShipHullHealth, bool>();
        /// <summary>
        /// Holds the layer each object had before it moved to HiddenLayer, one entry per object in
        /// a ship's hierarchy, so unhiding restores mixed layers.
        /// </summary>
        private readonly Dictionary<GameObject, int> _origLayer =
            new Dictionary<GameObject, int>();
        /// <summary>
        /// Seconds until the next ship rescan. It starts at 0, so the first LateUpdate scans at
        /// once.
        /// </summary>
        private float _scanT;
        private bool _fogWas;
        private FogMode _modeWas;
        private float _startWas, _endWas;
        private Color _colorWas;

        public static FogOfWar Create() {
            // No fog object is made in batch mode, and an existing instance is reused rather than
            // duplicated.
            if (Application.isBatchMode) return null;
            if (Instance != null) return Instance;
            var go = new GameObject("FogOfWar");
            return go.AddComponent<FogOfWar>();
        }

        public static bool CanSee(ShipHullHealth h) {
            if (h == null) return false;
            // With no FogOfWar, every ship is visible. The local ship is always visible, and so is
            // every ship while there is no local ship.
            if (Instance == null) return true;
            var local = Maps.MapRuntime.LocalShip();
            if (local == null || h.gameObject == local.gameObject) return true;
            // A ship that has not yet been evaluated is treated as visible.
            return !Instance._visible.TryGetValue(h, out var v) || v;
        }

        private void Awake() {
            Instance = this;
            // Scene fog settings are captured before this component changes them, so OnDestroy can
            // restore them.
            _fogWas = RenderSettings.fog;
            _modeWas = RenderSettings.fogMode;
            _startWas = RenderSettings.fogStartDistance;
            _endWas = RenderSettings.fogEndDistance;
            _colorWas = RenderSettings.fogColor;
        }

        private void OnDestroy() {
            if (Instance == this) Instance = null;
            // Restores the layers of ships still hidden and skips objects already destroyed.
            foreach (var kv in _origLayer)
                if (kv.Key != null) kv.Key.layer = kv.Value;
            RenderSettings.fog = _fogWas;
            RenderSettings.fogMode = _modeWas;
            RenderSettings.fogStartDistance = _startWas;
            RenderSettings.fogEndDistance = _endWas;
            RenderSettings.fogColor = _colorWas;
        }

        private void LateUpdate() {
            var local = Maps.MapRuntime.LocalShip();
            var cam = Camera.main;
            float range = Range;

            // This runs before the Suspended check, so hidden-layer objects stay culled even while
            // suspended.
            foreach (var c in Camera.allCameras)
                c.cullingMask &= ~(1 << HiddenLayer);

            if (Suspended) {
                RenderSettings.fog = false;
                foreach (var kv in _visible)
                    if (kv.Key != null && !kv.Value) SetHidden(kv.Key.gameObject, false);
                _visible.Clear();
                return;
            }

            if (cam != null && local != null) {
                // Fog distances are measured from the camera, so offsetting them by the
                // camera-to-ship distance centres the fade on the ship rather than on the camera.
                float camDist = Vector3.Distance(cam.transform.position, local.transform.position);
                RenderSettings.fog = GameSettings.FogOfWar;
                RenderSettings.fogMode = FogMode.Linear;

                // The fog colour comes from the current sea zone, or else the map definition, and
                // only when that definition overrides lighting. Otherwise a fixed default colour
                // is used.
                var def = SeaZoneTracker.Current != null ? SeaZoneTracker.Current.def
                    : MapRuntime.Current != null ? MapRuntime.Current.Definition : null;
                RenderSettings.fogColor = def != null && def.overrideLighting
                    ? def.fogColor : new Color(0.6f, 0.73f, 0.77f);
                // Example: with the camera 40 m from the ship and a range of 360, fog runs from 94
                // m to 382 m.
                RenderSettings.fogStartDistance = camDist + range * 0.15f;
                RenderSettings.fogEndDistance = camDist + range * 0.95f;

                float bank = FogBank.Intensity;
                // A fog bank pulls colour and distances toward its own values in proportion to its
                // intensity. At intensity 1, fog starts at 0.6 of the camera distance and ends 95
                // m past the ship.
                if (bank > 0.001f) {
                    RenderSettings.fogColor = Color.Lerp(RenderSettings.fogColor, FogBank.FogColor, bank);
                    RenderSettings.fogStartDistance = Mathf.Lerp(RenderSettings.fogStartDistance, camDist * 0.6f, bank);
                    RenderSettings.fogEndDistance = Mathf.Lerp(RenderSettings.fogEndDistance, camDist + 95f, bank);
                }
            }

            _scanT -= Time.unscaledDeltaTime;
            if (_scanT <= 0f) {
                // Ships are found again every half second of unscaled time. Ships destroyed
                // between scans show up as null and are skipped.
                _scanT = 0.5f;
                _ships.Clear();
                _ships.AddRange(FindObjectsByType<ShipHullHealth>());
            }
            if (local == null) return;

            Vector3 mp = local.transform.position;
            for (int i = 0; i < _ships.Count; i++) {
                var s = _ships[i];
                if (s == null || s.gameObject == local.gameObject) continue;
                // Distance is horizontal only, and height is ignored.
                Vector3 d = s.transform.position - mp; d.y = 0f;
                float dist = d.magnitude;
                bool wasVis = !_visible.TryGetValue(s, out bool v) || v;
                // Example with a range of 360: a visible ship stays visible out to 372 m, while a
                // hidden one reappears only within 360 m. Stealthed ships are hidden at any
                // distance.
                bool want = (wasVis ? dist <= range + Hysteresis : dist <= range)
                            && !ShipLoadout.IsStealthed(s);
                // The ContainsKey check forces a first entry for a newly seen ship, even when that
                // only calls SetHidden with false.
                if (want != wasVis || !_visible.ContainsKey(s)) {
                    _visible[s] = want;
                    SetHidden(s.gameObject, !want);
                }
            }
        }

        private void SetHidden(GameObject root, bool hidden) {
            // Inactive children are included so they move layers too.
            foreach (var t in root.GetComponentsInChildren<Transform>(true)) {
                var go = t.gameObject;
                if (hidden) {
                    // Objects already on HiddenLayer are not recorded, so hiding twice never
                    // overwrites the saved original layer with 30.
                    if (go.layer != HiddenLayer) {
                        _origLayer[go] = go.layer;
                        go.layer = HiddenLayer;
                    }
                } else if (_origLayer.TryGetValue(go, out int lay)) {
                    go.layer = lay;
                    _origLayer.Remove(go);
                }
            }
        }
    }
}
