using SeeFight3D.UI.Settings;
using SeeFight3D.World.Maps;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace SeeFight3D.CameraFx
{
    /// <summary>
    /// Chase camera. Starts locked onto the player's ship; any manual pan
    /// detaches it until the player asks to return. Zoom moves between
    /// fixed steps by mouse wheel or pinch.
    /// </summary>
    public sealed class ShipCameraFollow : MonoBehaviour
    {
        public static ShipCameraFollow Instance { get; private set; }
        public bool Following => _following;

        [SerializeField] private Transform target;
        [SerializeField] private float pitch = 55f;               // degrees above the horizon
        [SerializeField] private float yaw = 0f;
        [SerializeField] private float fieldOfView = 32f;
        // Discrete zoom levels instead of a free float, so a wheel scroll
        // carries the player from one view to a clearly different one.
        [SerializeField] private float[] zoomSteps = { 85f, 125f, 180f };
        [SerializeField] private int zoomIndex = 1;
        [SerializeField] private float panSpeed = 220f;           // m/s when panning with the keyboard
        [SerializeField] private float followLag = 6f;            // how quickly the camera catches up to the ship
        [SerializeField] private float mapHalfExtent = 720f;      // fallback clamp when there is no sea world
        [SerializeField] private bool edgeScroll = false;         // pan when the pointer nears the screen edge

        private bool _following = true;
        private Vector3 _focus;
        private float _pinch;
        private float _distance;
        private bool _snapped;          // first follow frame snaps, after that the camera glides
        private Camera _cam;
        // The map's spawn camera offset, applied while the ship is still
        // near the spawn point and the camera is following.
        private Vector3 _frameOffset;
        private Vector3 _frameFrom;

        private void Awake()
        {
            Instance = this;
            _cam = GetComponent<Camera>();
            // The chase camera hides geometry between itself and the ship
            // (see CameraOccluderFade).
            if (!Application.isBatchMode && GetComponent<CameraOccluderFade>() == null)
                gameObject.AddComponent<CameraOccluderFade>();
            // These values overwrite whatever was set in the inspector.
            fieldOfView = 40f;
            zoomSteps = new[] { 55f, 85f, 115f, 170f, 260f };
            zoomIndex = 2;                           // start from the middle step
            _distance = zoomSteps[Mathf.Clamp(zoomIndex, 0, zoomSteps.Length - 1)];
        }

        /// <summary>Targeting a ship re-centres the camera on it.</summary>
        public void SetTarget(Transform t)
        {
            target = t;
            _following = true;
            _snapped = false;
            _frameOffset = Vector3.zero;
            var def = MapRuntime.Current != null ? MapRuntime.Current.Definition : null;
            if (t != null && def != null && !def.useSceneContent
                && def.spawnCameraOffset.sqrMagnitude > 0.01f)
            {
                var d = t.position - def.playerSpawn;
                d.y = 0f;
                // 900 is 30 squared, so the comparison needs no square root.
                if (d.sqrMagnitude < 900f) // within 30 m of the spawn point
                {
                    _frameOffset = def.spawnCameraOffset;
                    _frameFrom = t.position;
                }
            }
        }

        /// <summary>Pan to an arbitrary point and stop following (e.g. clicking the minimap).</summary>
        public void LookAtPoint(Vector3 p)
        {
            _focus = new Vector3(p.x, 0f, p.z);
            _following = false;
        }

        /// <summary>Re-attach to the target ship.</summary>
        public void Recenter() => _following = true;

        /// <summary>Default view on the local player's ship.</summary>
        public void SnapToShip()
        {
            _following = true;
            _frameOffset = Vector3.zero;
            if (target != null)
            {
                _focus = new Vector3(target.position.x, 0f, target.position.z);
            }
        }

        public void SetZoom(int index)
        {
            zoomIndex = Mathf.Clamp(index, 0, zoomSteps.Length - 1);
            _distance = zoomSteps[zoomIndex];
        }

        public int ZoomSteps => zoomSteps.Length;

        private void LateUpdate()
        {
            // Until there is a target, pick up the local ship once it exists.
            if (target == null)
            {
                var ship = MapRuntime.LocalShip();
                if (ship != null) SetTarget(ship.transform);
            }
            // Keep the camera's field of view at ours.
            if (_cam != null && Mathf.Abs(_cam.fieldOfView - fieldOfView) > 0.01f) _cam.fieldOfView = fieldOfView;
            // Unscaled time keeps the camera responsive while the game is paused.
            float dt = Time.unscaledDeltaTime;
            var kb = Keyboard.current;
            var mouse = Mouse.current;
            Vector2 move = Vector2.zero;

            // No keyboard pan while typing into an input field.
            bool typingField = EventSystem.current != null
                && EventSystem.current.currentSelectedGameObject != null
                && EventSystem.current.currentSelectedGameObject.GetComponent<InputField>() != null;
            if (kb != null && !typingField)
            {
                if (KeyBindings.Held(Bind.PanUp) || kb.upArrowKey.isPressed) move.y += 1f;
                if (KeyBindings.Held(Bind.PanDown) || kb.downArrowKey.isPressed) move.y -= 1f;
                if (KeyBindings.Held(Bind.PanLeft) || kb.leftArrowKey.isPressed) move.x -= 1f;
                if (KeyBindings.Held(Bind.PanRight) || kb.rightArrowKey.isPressed) move.x += 1f;
                if (KeyBindings.Pressed(Bind.ToTheShip)) _following = true;
            }

            if (edgeScroll || GameSettings.EdgeScroll)
            {
                if (mouse != null && Application.isFocused)
                {
                    Vector2 mp = mouse.position.ReadValue();
                    if (mp.x >= 0f && mp.y >= 0f && mp.x <= Screen.width && mp.y <= Screen.height)
                    {
                        // 6-pixel bands at each edge; a pointer outside the window does not pan.
                        if (mp.x < 6f) move.x -= 1f; else if (mp.x > Screen.width - 6f) move.x += 1f;
                        if (mp.y < 6f) move.y -= 1f; else if (mp.y > Screen.height - 6f) move.y += 1f;
                    }
                }
            }

            bool overUi = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
            if (mouse != null && !overUi)
            {
                float scroll = mouse.scroll.ReadValue().y;
                // Scrolling up zooms in to a nearer step; each frame moves at most one step.
                if (scroll > 0.1f) zoomIndex = Mathf.Max(0, zoomIndex - 1);
                else if (scroll < -0.1f) zoomIndex = Mathf.Min(zoomSteps.Length - 1, zoomIndex + 1);
            }

            // Two-finger pinch zooms the chase view.
            var ts = Touchscreen.current;
            if (ts != null)
            {
                TouchControl a = null, b = null;
                foreach (var t in ts.touches)
                {
                    if (!t.press.isPressed) continue;
                    // Only the first two pressed touches count; a third is ignored.
                    if (a == null) a = t; else if (b == null) b = t;
                }
                if (a != null && b != null)
                {
                    float spread = Vector2.Distance(a.position.ReadValue(), b.position.ReadValue());
                    // After a step the reference resets to the current spread, so a further 18%
                    // change is needed for the next step; lifting a finger clears it.
                    if (_pinch <= 0f) _pinch = spread;
                    else if (spread > _pinch * 1.18f) { zoomIndex = Mathf.Max(0, zoomIndex - 1); _pinch = spread; }
                    else if (spread < _pinch / 1.18f) { zoomIndex = Mathf.Min(zoomSteps.Length - 1, zoomIndex + 1); _pinch = spread; }
                }
                else _pinch = 0f;
            }

            // Zoom always drifts to its step, whether or not the player is panning.
            _distance = Mathf.Lerp(_distance, zoomSteps[zoomIndex], 1f - Mathf.Exp(-8f * dt));

            // Manual pan detaches the camera from the ship.
            if (move.sqrMagnitude > 0.01f)
            {
                _following = false;
                var forward = Quaternion.Euler(0f, yaw, 0f);
                // Pan speed grows with distance: at 210 m it is panSpeed, at 105 m half of that.
                _focus += forward * new Vector3(move.x, 0f, move.y).normalized * (panSpeed * (_distance / 210f) * dt);
            }

            // Drop the spawn offset once the player pans or recentres, or the
            // ship has moved away from where it started.
            if (_frameOffset != Vector3.zero
                && (target == null || !_following
                    || KeyBindings.Pressed(Bind.ToTheShip)
                    || (target.position - _frameFrom).sqrMagnitude > 64f))
                _frameOffset = Vector3.zero;

            if (_following && target != null)
            {
                var shipXZ = new Vector3(target.position.x, 0f, target.position.z) + _frameOffset;
                // The first follow frame always jumps straight to the ship; later frames glide
                // only when smooth camera is on.
                _focus = _snapped && GameSettings.SmoothCamera ? Vector3.Lerp(_focus, shipXZ, 1f - Mathf.Exp(-followLag * dt)) : shipXZ;
                _snapped = true;
            }

            if (SeaWorld.Active)
            {
                var b = SeaWorld.Bounds;
                // The focus may go up to 120 m past the sea world's edge.
                _focus.x = Mathf.Clamp(_focus.x, b.xMin - 120f, b.xMax + 120f);
                _focus.z = Mathf.Clamp(_focus.z, b.yMin - 120f, b.yMax + 120f);
            }
            else
            {
                _focus.x = Mathf.Clamp(_focus.x, -mapHalfExtent, mapHalfExtent);
                _focus.z = Mathf.Clamp(_focus.z, -mapHalfExtent, mapHalfExtent);
            }

            // Near zoom looks flatter, far zoom steeper.
            float zoomT = Mathf.InverseLerp(zoomSteps[0], zoomSteps[zoomSteps.Length - 1], _distance);
            // Pitch runs from 46 at the nearest step to 58 at the farthest with the default 55.
            var rotation = Quaternion.Euler(Mathf.Lerp(pitch - 9f, pitch + 3f, zoomT), yaw, 0f);
            transform.SetPositionAndRotation(_focus - rotation * Vector3.forward * _distance, rotation);
        }
    }
}
