using SeeFight3D.Combat;
using SeeFight3D.World.Maps;
using Unity.Netcode;
using UnityEngine;

namespace SeeFight3D.Ships
{
    /// <summary>
    /// A ring under the selected target. It lives on its own object rather than on the ship so
    /// the ship's own material never has to move (and so a sunk hull's pool swap can't orphan
    /// it) — it just keys off ShipTargeting.Current every frame.
    ///
    /// Drawn flat just above the waterline.
    /// </summary>
    public sealed class SelectionRing : MonoBehaviour
    {
        private const int Points = 64;
        private static SelectionRing _instance;

        private LineRenderer _line;
        private ShipHullHealth _shown;
        private float _radius = 12f;

        /// <summary>Creates the single ring the first time it is asked for.</summary>
        public static void Ensure()
        {
            // Only one ring ever exists, and a batch run gets none at all.
            if (_instance != null || Application.isBatchMode) return;
            var go = new GameObject("SelectionRing");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<SelectionRing>();
        }

        private void Awake()
        {
            _line = gameObject.AddComponent<LineRenderer>();
            _line.loop = true;
            _line.positionCount = Points;
            _line.useWorldSpace = true;
            _line.widthMultiplier = 0.7f;
            _line.numCornerVertices = 2;
            _line.alignment = LineAlignment.TransformZ;
            // Lying flat with TransformZ alignment lets the line face up off the water rather than
            // toward the camera.
            _line.transform.rotation = Quaternion.Euler(90f, 0f, 0f);

            // URP Unlit colours through _BaseColor, while the sprite fallback uses the plain
            // colour, so both are set.
            var mat = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default"));
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", new Color(0.95f, 0.12f, 0.08f));
            mat.color = new Color(0.95f, 0.12f, 0.08f);
            _line.sharedMaterial = mat;
            _line.startColor = _line.endColor = new Color(0.95f, 0.12f, 0.08f);
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _line.receiveShadows = false;
            _line.enabled = false;
        }

        private void LateUpdate()
        {
            var ship = MapRuntime.LocalShip();
            var targeting = ship != null ? ship.GetComponent<ShipTargeting>() : null;
            var shown = targeting != null ? targeting.Current : null;
            // Hiding also resets _shown, so the same ship picked again later gets its size worked
            // out afresh.
            if (shown == null || shown.IsSunk || !shown.gameObject.activeInHierarchy)
            {
                _line.enabled = false;
                _shown = null;
                return;
            }

            // Footprint is measured only when the target changes, not every frame.
            if (shown != _shown)
            {
                _shown = shown;
                // Size = the hull's own footprint, so a galleon's ring isn't a cutter's.
                float beam = 0f;
                foreach (var c in shown.GetComponentsInChildren<Collider>(false))
                {
                    if (c.isTrigger) continue;
                    var e = c.bounds.extents;
                    beam = Mathf.Max(beam, Mathf.Max(e.x, e.z));
                }
                if (beam < 1f)
                {
                    // Trigger-only prefabs: fall back on the hull renderers.
                    foreach (var r in shown.GetComponentsInChildren<Renderer>(false))
                    {
                        if (!r.name.ToLowerInvariant().Contains("hull")) continue;
                        var e = r.bounds.extents;
                        beam = Mathf.Max(beam, Mathf.Max(e.x, e.z));
                    }
                }
                // When no collider or hull renderer gives a useful size, 10 m is used; with the
                // 2.5 m margin the radius is then 12.5 m, inside the 6–26 m clamp.
                if (beam < 1f) beam = 10f;
                _radius = Mathf.Clamp(beam + 2.5f, 6f, 26f);
            }

            _line.enabled = true;
            var at = shown.transform.position;
            at.y = 0.45f;

            // Breathe a little so the eye finds it; capped in screen size so it never
            // fills the frame at close range.
            float r2 = _radius * (1f + 0.03f * Mathf.Sin(Time.time * 3f));
            var cam = Camera.main;
            if (cam != null)
            {
                var a = cam.WorldToScreenPoint(at);
                var b = cam.WorldToScreenPoint(at + cam.transform.right * r2);
                float px = Vector2.Distance(a, b);
                float cap = Screen.height * 0.28f;
                // a.z > 0 means the centre is in front of the camera; behind it the screen
                // distance is meaningless and the cap is skipped.
                if (a.z > 0 && px > cap) r2 *= cap / px;
            }

            for (int i = 0; i < Points; i++)
            {
                float ang = (i / (float)Points) * Mathf.PI * 2f;
                _line.SetPosition(i, at + new Vector3(Mathf.Cos(ang) * r2, 0f, Mathf.Sin(ang) * r2));
            }
        }
    }
}
