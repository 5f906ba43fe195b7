// Stand-in for the Input System's devices (com.unity.inputsystem: InputDevice, Keyboard, Gamepad,
// Mouse, Key): each device is a tree of controls, named and laid out as the Input System names
// them, so control paths ("/Keyboard/space", "<Gamepad>/buttonSouth") resolve the same way. What
// the controls read is what a caller set on them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    // The Input System's key codes, with its numbering (ranges such as F1..F12 are compared).
    public enum Key
    {
        None = 0, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End,
        Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        OEM1, OEM2, OEM3, OEM4, OEM5,
    }

    public class InputDevice : InputControl
    {
        private static int _nextId = 1;

        public InputDevice() { deviceId = _nextId++; }

        public int deviceId { get; }
        public bool enabled { get; internal set; } = true;
        public override string path => "/" + name;

        /// <summary>Makes this the current device of its kind (Unity does it when the device is used).</summary>
        public virtual void MakeCurrent() { }
        internal virtual void Build() { }
    }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> _keys = new();

        public static Keyboard current { get { InputSystem.Init(); return _current; } private set => _current = value; }
        private static Keyboard _current;

        public Keyboard() { layout = "Keyboard"; }

        internal override void Build()
        {
            anyKey = Add(new AnyKeyControl(), "anyKey", "Any Key");
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                if (k == Key.None) continue;
                _keys[k] = Add(new KeyControl { keyCode = k }, ControlName(k), DisplayName(k));
            }
            anyKey.Source = () => _keys.Values.Max(c => c.Raw);
            shiftKey = Add(new ButtonControl { Source = () => MathF.Max(_keys[Key.LeftShift].Raw, _keys[Key.RightShift].Raw) }, "shift", "Shift");
        }

        public override void MakeCurrent() => current = this;

        public KeyControl this[Key key] => _keys.TryGetValue(key, out var c) ? c : throw new ArgumentOutOfRangeException(nameof(key));
        public ReadOnlyArray<KeyControl> allKeys => new(_keys.Values.ToArray());
        public AnyKeyControl anyKey { get; private set; }
        public ButtonControl shiftKey { get; private set; }

        /// <summary>
        /// Unity's Keyboard has a property for every key; only these are declared here, and any
        /// other key is reached through the indexer.
        /// </summary>
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl insertKey => this[Key.Insert];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl pageDownKey => this[Key.PageDown];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl numpad1Key => this[Key.Numpad1];
        public KeyControl numpad2Key => this[Key.Numpad2];
        public KeyControl numpad3Key => this[Key.Numpad3];
        public KeyControl numpad4Key => this[Key.Numpad4];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl lKey => this[Key.L];
        public KeyControl oKey => this[Key.O];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl f4Key => this[Key.F4];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];

        // The Input System's control names: "space", "a", "1", "leftShift", "numpad1", "f5"...
        private static string ControlName(Key k)
        {
            string s = k.ToString();
            if (k >= Key.Digit1 && k <= Key.Digit0) return s.Substring(5);
            if (k >= Key.A && k <= Key.Z) return s.ToLowerInvariant();
            if (k >= Key.F1 && k <= Key.F12) return s.ToLowerInvariant();
            if (k >= Key.OEM1 && k <= Key.OEM5) return s;
            return char.ToLowerInvariant(s[0]) + s.Substring(1);
        }
        private static string DisplayName(Key k) => k >= Key.Digit1 && k <= Key.Digit0 ? k.ToString().Substring(5) : k.ToString();
    }

    /// <summary>
    /// Unity's Mouse also has scroll, middleButton, forwardButton, backButton and clickCount
    /// controls; this stub builds only position, delta and the left and right buttons, so paths to
    /// the others resolve to nothing.
    /// </summary>
    public class Mouse : InputDevice
    {
        public static Mouse current { get { InputSystem.Init(); return _current; } private set => _current = value; }
        private static Mouse _current;

        public Mouse() { layout = "Mouse"; }

        internal override void Build()
        {
            position = Add(new Vector2Control(), "position", "Position");
            position.Build();
            delta = Add(new Vector2Control(), "delta", "Delta");
            delta.Build();
            leftButton = Add(new ButtonControl(), "leftButton", "Left Button");
            rightButton = Add(new ButtonControl(), "rightButton", "Right Button");
        }

        public override void MakeCurrent() => current = this;

        public Vector2Control position { get; private set; }
        public Vector2Control delta { get; private set; }
        public ButtonControl leftButton { get; private set; }
        public ButtonControl rightButton { get; private set; }
    }

    public class Gamepad : InputDevice
    {
        private static readonly List<Gamepad> _all = new();
        private static Gamepad _current;

        public static Gamepad current { get { InputSystem.Init(); return _current; } }
        /// <summary>The gamepads added, in the order they were added.</summary>
        public static ReadOnlyArray<Gamepad> all => new(_all.ToArray());

        public Gamepad() { layout = "Gamepad"; }

        internal override void Build()
        {
            buttonSouth = Add(new ButtonControl(), "buttonSouth", "Button South");
            buttonNorth = Add(new ButtonControl(), "buttonNorth", "Button North");
            buttonEast = Add(new ButtonControl(), "buttonEast", "Button East");
            buttonWest = Add(new ButtonControl(), "buttonWest", "Button West");
            leftShoulder = Add(new ButtonControl(), "leftShoulder", "Left Shoulder");
            rightShoulder = Add(new ButtonControl(), "rightShoulder", "Right Shoulder");
            leftTrigger = Add(new ButtonControl(), "leftTrigger", "Left Trigger");
            rightTrigger = Add(new ButtonControl(), "rightTrigger", "Right Trigger");
            startButton = Add(new ButtonControl(), "start", "Start");
            selectButton = Add(new ButtonControl(), "select", "Select");
            dpad = Add(new DpadControl(), "dpad", "D-Pad");
            dpad.Build();
            leftStick = Add(new StickControl(), "leftStick", "Left Stick");
            leftStick.Build();
            rightStick = Add(new StickControl(), "rightStick", "Right Stick");
            rightStick.Build();
            _all.Add(this);
            if (_current == null) _current = this;
        }

        public override void MakeCurrent() => _current = this;

        public ButtonControl buttonSouth { get; private set; }
        public ButtonControl buttonNorth { get; private set; }
        public ButtonControl buttonEast { get; private set; }
        public ButtonControl buttonWest { get; private set; }
        public ButtonControl leftShoulder { get; private set; }
        public ButtonControl rightShoulder { get; private set; }
        public ButtonControl leftTrigger { get; private set; }
        public ButtonControl rightTrigger { get; private set; }
        public ButtonControl startButton { get; private set; }
        public ButtonControl selectButton { get; private set; }
        public DpadControl dpad { get; private set; }
        public StickControl leftStick { get; private set; }
        public StickControl rightStick { get; private set; }

        /// <summary>The rumble speeds last asked for (low-frequency, high-frequency motor).</summary>
        public Vector2 MotorSpeeds { get; private set; }
        /// <summary>
        /// This only stores the two speeds in MotorSpeeds, a property Unity's Gamepad lacks;
        /// Unity's SetMotorSpeeds sends a rumble command to the device instead.
        /// </summary>
        public void SetMotorSpeeds(float lowFrequency, float highFrequency) => MotorSpeeds = new Vector2(lowFrequency, highFrequency);
    }
}
