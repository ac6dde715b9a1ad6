/*
 * Turns the owning player's input into orders for its own ship. A click, or a short single-finger
 * tap, targets the nearest visible ship close to the ray. If no ship is close enough, the ship
 * sails to where the ray meets the sea plane. Stop input halts the motor and turns auto-attack
 * off. A double click on the same ship also turns auto-attack on and follows that ship. Each
 * Update ends by drawing the marker: a ripple that grows for 0.6 s after a click, then a pulsing
 * ring over the sailing destination.
 */
using SeeFight3D.Combat;
using SeeFight3D.UI.Settings;
using SeeFight3D.World;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace SeeFight3D.Ships
{
    /// <summary>Left-click the sea to sail there, left-click a ship to target it; right-click stops.</summary>
    public sealed class ShipClickControl : MonoBehaviour
    {
        /// <summary>
        /// _motor and _battery may be null and each use checks for that. Start adds _targeting if
        /// it is missing, so Update calls it without a check.
        /// </summary>
        private ShipMotor _motor;
        private ShipTargeting _targeting;
        private ShipCannonBattery _battery;
        /// <summary>
        /// Together with _lastClicked, this spots a double click: the same ship clicked twice under
        /// 0.35 s apart in unscaled time.
        /// </summary>
        private float _lastTargetClick;
        private ShipHullHealth _lastClicked;
        private Transform _marker;
        private LineRenderer _ring;
        /// <summary>
        /// Starting past the 0.6 s ripple length means no ripple shows before the first click.
        /// </summary>
        private float _rippleT = 99f;
        private Vector3 _rippleAt;

        private bool IsLocal
        {
            get
            {
                var no = GetComponent<NetworkObject>();
                // Ships that are unnetworked or not yet spawned count as local, so offline play
                // still takes input.
                return no == null || !no.IsSpawned || no.IsOwner;
            }
        }

        private void Start()
        {
            // Disabling here also stops Update, so remote ships read no input.
            if (Application.isBatchMode || !IsLocal)
            {
                enabled = false;
                return;
            }

            _motor = GetComponent<ShipMotor>();
            _targeting = GetComponent<ShipTargeting>();
            if (_targeting == null) _targeting = gameObject.AddComponent<ShipTargeting>();
            _battery = GetComponent<ShipCannonBattery>();
            BuildMarker();
        }

        private void OnDestroy()
        {
            if (_marker != null) Destroy(_marker.gameObject);
        }

        private void Update()
        {
            var mouse = Mouse.current;
            var kb = Keyboard.current;
            var cam = Camera.main;

            // Escape clears a manual target so auto-pick can run again.
            if (kb != null && kb.escapeKey.wasPressedThisFrame)
            {
                _targeting.ClearManual();
            }

            if (KeyBindings.Pressed(Bind.CycleTarget))
            {
                _targeting.CycleHostile();
            }

            if (KeyBindings.Pressed(Bind.StopShip))
            {
                _motor?.Stop();
                if (_battery != null)
                {
                    _battery.AutoAttack = false;
                }
            }

            var touch = Touchscreen.current;
            if (touch != null && cam != null && touch.touches.Count > 0)
            {
                // A tap only counts with a single finger down; pinches must not issue
                // a sailing order.
                int fingers = 0;
                foreach (var t in touch.touches)
                {
                    if (t.press.isPressed) fingers++;
                }

                var tap = touch.primaryTouch;
                if (fingers <= 1 && tap.press.wasReleasedThisFrame)
                {
                    // A tap counts only if the finger moved under 30 pixels and was down under 0.4
                    // s. Drags and long presses are ignored here.
                    bool tapOK = (tap.position.ReadValue() - tap.startPosition.ReadValue()).sqrMagnitude < 30f * 30f
                                 && Time.realtimeSinceStartup - tap.startTime.ReadValue() < 0.4f;
                    // Passing the touch's own id makes the UI check look at that finger rather
                    // than the mouse pointer.
                    bool onUi = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject(tap.touchId.ReadValue());
                    if (tapOK && !onUi)
                    {
                        LeftClick(cam, tap.position.ReadValue());
                    }
                }
            }

            // The marker keeps animating without a mouse, so a tap's ripple still plays.
            if (mouse == null || cam == null)
            {
                DrawMarker();
                return;
            }

            bool overUi = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();

            // Left click = sail or pick target.
            if (!overUi && mouse.leftButton.wasPressedThisFrame)
            {
                LeftClick(cam, mouse.position.ReadValue());
            }

            // Right click = stop the ship and hold fire.
            if (!overUi && mouse.rightButton.wasPressedThisFrame)
            {
                _motor?.Stop();
                if (_battery != null)
                {
                    _battery.AutoAttack = false;
                }
            }

            DrawMarker();
        }

        private void LeftClick(Camera cam, Vector2 screen)
        {
            var ray = cam.ScreenPointToRay(screen);
            var ships = FindObjectsByType<ShipHullHealth>();
            ShipHullHealth best = null;
            // A ship is picked when the ray passes within 9 of a point 3 above its origin. The ray
            // direction has unit length, so the cross product's magnitude is that perpendicular
            // distance, and the closest ship wins.
            float bestCross = 9f;
            foreach (var s in ships)
            {
                if (s == null || s.IsSunk || s.transform == transform) continue;
                // A ship hidden by fog can't be picked, so the click falls through to a sail
                // order.
                if (!FogOfWar.CanSee(s)) continue;
                var aim = s.transform.position + Vector3.up * 3f;
                float cross = Vector3.Cross(ray.direction, aim - ray.origin).magnitude;
                if (cross < bestCross) { bestCross = cross; best = s; }
            }

            if (best != null)
            {
                // This reads _lastClicked before it is overwritten just below.
                bool dbl = GameSettings.DoubleClickAttack
                           && best == _lastClicked && Time.unscaledTime - _lastTargetClick < 0.35f;
                _lastClicked = best;
                _lastTargetClick = Time.unscaledTime;
                _targeting.SetManual(best);

                // Double-click is the "go attack this" gesture: auto-fire on and sail
                // into the sweet spot so the battery is in range. A single click keeps
                // the old exploring behaviour (aim, hold position, no gunnery).
                if (dbl && _battery != null)
                {
                    _battery.AutoAttack = true;
                    var no = best.GetComponent<NetworkObject>();
                    if (_motor != null && no != null)
                    {
                        // A range of 100 gives a follow distance of 85, which keeps the target
                        // inside gun range. Without a NetworkObject on the target, auto-attack
                        // turns on but the ship does not close in.
                        _motor.Follow(no, _battery.RangeMeters * 0.85f);
                    }
                }

                Ripple(best.transform.position, true);
                return;
            }

            // The sea itself: sail there.
            var plane = new Plane(Vector3.up, Vector3.zero);
            if (!plane.Raycast(ray, out float dist)) return;
            var world = ray.GetPoint(dist);

            _motor?.SailTo(world);
            Ripple(world, false);
        }

        private void BuildMarker()
        {
            var go = new GameObject("SailMarker");
            _marker = go.transform;
            _ring = go.AddComponent<LineRenderer>();
            _ring.loop = true;
            _ring.positionCount = 40;
            _ring.useWorldSpace = true;
            _ring.widthMultiplier = 0.6f;
            _ring.material = new Material(Shader.Find("Sprites/Default"));
            _ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _ring.enabled = false;
        }

        private void Ripple(Vector3 at, bool attack)
        {
            _rippleAt = new Vector3(at.x, 0.4f, at.z);
            _rippleT = 0f;
            // Only the alpha changes in DrawMarker, so the destination ring keeps the colour of
            // the last ripple.
            _ring.startColor = _ring.endColor = attack
                ? new Color(1f, 0.35f, 0.25f, 1f)
                : new Color(1f, 0.85f, 0.4f, 1f);
        }

        private void DrawMarker()
        {
            if (_ring == null) return;

            // Unscaled time lets the ripple fade even when the time scale is zero.
            _rippleT += Time.unscaledDeltaTime;

            Vector3 center;
            float radius;
            float color_opacity;
            if (_rippleT < 0.6f)
            {
                center = _rippleAt;
                // k runs from 0 to 1 over 0.6 s. At 0.3 s the radius is 5.5 and the opacity is
                // 0.5.
                float k = _rippleT / 0.6f;
                radius = Mathf.Lerp(2f, 9f, k);
                color_opacity = 1f - k;
            }
            else if (_motor != null && _motor.Sailing)
            {
                center = _motor.Destination;
                center.y = 0.4f;
                // The radius pulses between 2.8 and 3.6.
                radius = 3.2f + Mathf.Sin(Time.time * 3f) * 0.4f;
                color_opacity = 0.55f;
            }
            else
            {
                _ring.enabled = false;
                return;
            }

            _ring.enabled = true;
            var color = _ring.startColor;
            color.a = color_opacity;
            _ring.startColor = _ring.endColor = color;

            for (int i = 0; i < _ring.positionCount; i++)
            {
                float ang = (i / (float)_ring.positionCount) * Mathf.PI * 2f;
                _ring.SetPosition(i, center + new Vector3(Mathf.Cos(ang) * radius, 0f, Mathf.Sin(ang) * radius));
            }
        }
    }
}
