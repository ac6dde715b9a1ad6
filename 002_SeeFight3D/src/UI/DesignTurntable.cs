using SeeFight3D.Combat;
using SeeFight3D.Net;
using UnityEngine;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    /// <summary>
    /// The shipyard's 3D preview: a design's model on a turntable high above the sea, filmed by a
    /// camera of its own into the RawImage the dock shows. Dragging turns it and the wheel zooms.
    /// The camera films only while that image is on screen; the stage goes with the scene.
    /// </summary>
    public static class DesignTurntable
    {
        const int Layer = 29;                      // the model, its light and camera share it alone
        static readonly Vector3 Stage = new Vector3(0f, 3000f, 0f);
        const float MinZoom = -4f, MaxZoom = 6f;

        static Camera _cam;
        static Transform _pivot;
        static GameObject _model;
        static RenderTexture _texture;
        static RawImage _image;
        static string _shown;
        static float _yaw = 215f, _zoom, _size = 30f;

        /// <summary>Puts the design on the turntable and its picture into the image; false when
        /// the design has no model, and the caller shows a flat picture instead.</summary>
        public static bool Show(RawImage image, string designId)
        {
            if (image == null || Application.isBatchMode) return false;
            if (_model == null || designId != _shown)
            {
                var prefab = GameContent.Load<GameObject>(DesignCatalog.Get(designId).Visual);
                if (prefab == null) return false;
                EnsureStage();
                if (_model != null) Object.Destroy(_model);
                _model = Object.Instantiate(prefab, _pivot, false);
                _model.name = "Turntable_" + designId;
                foreach (var t in _model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer;
                _size = Centre(_model);
                _shown = designId;
            }
            _image = image;
            image.texture = _texture;
            image.color = Color.white;
            Film();
            return true;
        }

        /// <summary>Turns the model about its mast, in degrees.</summary>
        public static void Spin(float degrees) => _yaw += degrees;

        /// <summary>Positive steps come closer, negative ones back off.</summary>
        public static void Zoom(float steps) => _zoom = Mathf.Clamp(_zoom + steps, MinZoom, MaxZoom);

        static void EnsureStage()
        {
            if (_cam != null) return;
            var root = new GameObject("DesignTurntable");
            root.transform.position = Stage;
            root.AddComponent<Runner>();
            _pivot = new GameObject("Pivot").transform;
            _pivot.SetParent(root.transform, false);

            var camGo = new GameObject("TurntableCamera", typeof(Camera));
            camGo.transform.SetParent(root.transform, false);
            _cam = camGo.GetComponent<Camera>();
            _cam.cullingMask = 1 << Layer;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            _cam.fieldOfView = 30f;
            // The dock's image is 980 x 551, 16:9.
            _texture = new RenderTexture(1280, 720, 24);
            _cam.targetTexture = _texture;

            var key = new GameObject("TurntableLight", typeof(Light));
            key.transform.SetParent(root.transform, false);
            key.transform.rotation = Quaternion.Euler(40f, 150f, 0f);
            var light = key.GetComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.3f;
            light.cullingMask = 1 << Layer;
        }

        /// <summary>Moves the model so its middle sits on the pivot; returns its longest side.</summary>
        static float Centre(GameObject model)
        {
            var renderers = model.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return 30f;
            Bounds b = renderers[0].bounds;
            foreach (var r in renderers) b.Encapsulate(r.bounds);
            model.transform.position += new Vector3(_pivot.position.x - b.center.x, 0f, _pivot.position.z - b.center.z);
            return Mathf.Max(4f, Mathf.Max(b.size.x, b.size.z));
        }

        static void Film()
        {
            bool on = _image != null && _image.isActiveAndEnabled && _image.texture == _texture;
            _cam.enabled = on;
            if (!on) return;
            _pivot.localRotation = Quaternion.Euler(0f, _yaw, 0f);
            // Each zoom step is 12% nearer; the camera looks down a little on the deck.
            float dist = _size * 1.6f * Mathf.Pow(0.88f, _zoom);
            _cam.transform.localPosition = new Vector3(0f, dist * 0.32f, -dist);
            _cam.transform.LookAt(_pivot.position + Vector3.up * (_size * 0.12f));
        }

        sealed class Runner : MonoBehaviour
        {
            void LateUpdate()
            {
                if (_cam != null) Film();
            }
        }
    }
}
