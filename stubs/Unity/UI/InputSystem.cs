// Stand-in for the Unity engine: the Input System package (devices, controls, Key). Devices hold this frame's state, which the player's script sets.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected,
    }

    public abstract class InputControl
    {
        public string name { get; internal set; }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public abstract class InputDevice : InputControl
    {
        // Moves every control's "this frame" state one frame on.
        internal abstract void NextFrame();
    }

    /// <summary>The mouse is the pointer of this desktop.</summary>
    public class Pointer : InputDevice
    {
        /// <summary>
        /// Always the mouse in this stub. Unity's Pointer.current is the pointer device that was
        /// used or added most recently.
        /// </summary>
        public static Pointer current => InputSystem.mouse;
        public Vector2Control position { get; } = new Vector2Control { name = "position" };
        public ButtonControl press { get; } = new ButtonControl { name = "press" };
        internal override void NextFrame() => press.NextFrame();
    }

    public class Mouse : Pointer
    {
        public static new Mouse current => InputSystem.mouse;
        public ButtonControl leftButton { get; } = new ButtonControl { name = "leftButton" };
        public ButtonControl rightButton { get; } = new ButtonControl { name = "rightButton" };
        public Vector2Control scroll { get; } = new Vector2Control { name = "scroll" };
        internal override void NextFrame() { base.NextFrame(); leftButton.NextFrame(); rightButton.NextFrame(); scroll.value = Vector2.zero; }
        internal void MoveTo(Vector2 p) => position.value = p;
        internal void SetLeft(bool down) { leftButton.Set(down); press.Set(down); }
    }

    /// <summary>A desktop has no touchscreen: current is null. The device type holds ten touches as Unity's does.</summary>
    public class Touchscreen : Pointer
    {
        public static new Touchscreen current { get; internal set; }
        readonly TouchControl[] _touches = new TouchControl[10];
        public Touchscreen() { for (int i = 0; i < _touches.Length; i++) _touches[i] = new TouchControl { name = "touch" + i }; }
        public IReadOnlyList<TouchControl> touches => _touches;
        public TouchControl primaryTouch => _touches[0];
        internal override void NextFrame() { base.NextFrame(); foreach (var t in _touches) t.press.NextFrame(); }
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current => InputSystem.keyboard;
        readonly KeyControl[] _keys;
        public Keyboard()
        {
            var list = new List<KeyControl>();
            foreach (Key k in Enum.GetValues(typeof(Key))) if (k != Key.None) list.Add(new KeyControl { keyCode = k, name = k.ToString() });
            _keys = list.ToArray();
            anyKey = new AnyKeyControl(_keys) { name = "anyKey" };
        }
        public IReadOnlyList<KeyControl> allKeys => _keys;
        /// <summary>
        /// Key.None gives null in this stub, where Unity's indexer throws for a key outside its
        /// range. The lookup relies on the order of Key, with None first.
        /// </summary>
        public KeyControl this[Key key] => key == Key.None ? null : _keys[(int)key - 1];
        public AnyKeyControl anyKey { get; }
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl f12Key => this[Key.F12];
        /// <summary>
        /// Each read makes a new control over the two shift keys, so two reads give different
        /// objects. In Unity, shiftKey is one control that belongs to the device.
        /// </summary>
        public ButtonControl shiftKey => new AnyKeyControl(new[] { this[Key.LeftShift], this[Key.RightShift] }) { name = "shift" };
        internal override void NextFrame() { foreach (var k in _keys) k.NextFrame(); }
    }

    /// <summary>No gamepad on this desktop: current is null.</summary>
    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; internal set; }
        public ButtonControl buttonSouth { get; } = new ButtonControl { name = "buttonSouth" };
        public ButtonControl startButton { get; } = new ButtonControl { name = "start" };
        internal override void NextFrame() { buttonSouth.NextFrame(); startButton.NextFrame(); }
    }

    /// <summary>The devices of this desktop: a keyboard and a mouse.</summary>
    public static class InputSystem
    {
        internal static readonly Keyboard keyboard = new Keyboard { name = "Keyboard" };
        internal static readonly Mouse mouse = new Mouse { name = "Mouse" };
        // The player's script calls this before each frame's Update pass.
        internal static void NextFrame() { keyboard.NextFrame(); mouse.NextFrame(); Touchscreen.current?.NextFrame(); Gamepad.current?.NextFrame(); }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        bool _now, _before;
        internal void Set(bool down) => _now = down;
        internal void NextFrame() => _before = _now;
        internal virtual bool Now => _now;
        internal virtual bool Before => _before;
        public bool isPressed => Now;
        public bool wasPressedThisFrame => Now && !Before;
        public bool wasReleasedThisFrame => !Now && Before;
        public override float ReadValue() => Now ? 1 : 0;
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    // anyKey and shiftKey: pressed while any of their keys is.
    public class AnyKeyControl : ButtonControl
    {
        readonly IReadOnlyList<KeyControl> _keys;
        internal AnyKeyControl(IReadOnlyList<KeyControl> keys) { _keys = keys; }
        internal override bool Now { get { foreach (var k in _keys) if (k.Now) return true; return false; } }
        internal override bool Before { get { foreach (var k in _keys) if (k.Before) return true; return false; } }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 value;
        public override Vector2 ReadValue() => value;
    }

    public class IntegerControl : InputControl<int>
    {
        internal int value;
        public override int ReadValue() => value;
    }

    public class DoubleControl : InputControl<double>
    {
        internal double value;
        public override double ReadValue() => value;
    }

    public class TouchControl : InputControl
    {
        public ButtonControl press { get; } = new ButtonControl { name = "press" };
        public Vector2Control position { get; } = new Vector2Control { name = "position" };
        public Vector2Control startPosition { get; } = new Vector2Control { name = "startPosition" };
        public DoubleControl startTime { get; } = new DoubleControl { name = "startTime" };
        public IntegerControl touchId { get; } = new IntegerControl { name = "touchId" };
    }
}
