// Stand-in for the Input System's controls (com.unity.inputsystem: InputControl and
// UnityEngine.InputSystem.Controls): a tree of controls per device whose values a caller sets.
// A control remembers the value it had at the end of the previous frame (the loop records it), so
// wasPressedThisFrame compares the value now against the previous frame's.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl : Il2CppSystem.Object
    {
        internal readonly List<InputControl> Children = new();
        private string _displayName;

        protected InputControl() { }

        public string name { get; internal set; } = "";
        public string displayName { get => _displayName ?? name; internal set => _displayName = value; }
        public string shortDisplayName { get; internal set; }
        public InputDevice device { get; internal set; }
        public InputControl parent { get; internal set; }
        public virtual string path => parent == null ? "/" + name : parent.path + "/" + name;
        public string layout { get; internal set; } = "";

        /// <summary>How far the control is moved (0 = at rest), now or at the end of the previous frame.</summary>
        internal virtual float Actuation(bool previous) => 0f;

        /// <summary>Records the value as the previous frame's (the loop calls it at the end of each frame).</summary>
        internal virtual void EndFrame() { foreach (var c in Children) c.EndFrame(); }

        internal T Add<T>(T control, string controlName, string display = null) where T : InputControl
        {
            control.name = controlName;
            control.displayName = display;
            control.parent = this;
            control.device = this as InputDevice ?? device;
            Children.Add(control);
            return control;
        }

        // A disabled device reads as at rest.
        internal bool Live => device == null || device.enabled;

        public override string ToString() => $"{layout}:{path}";
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        /// <summary>Sets the control's value (the host's side: what the device reports).</summary>
        public abstract void Set(TValue value);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        private float _value;
        private float _previous;
        // A control whose value follows others (stick directions); null for a control set directly.
        internal Func<float> Source;

        public AxisControl() { layout = "Axis"; }

        public override float ReadValue() => Live ? Raw : 0f;
        public override void Set(float value) => _value = value;
        internal float Raw => Source != null ? Source() : _value;
        internal float Previous => _previous;

        internal override float Actuation(bool previous) => MathF.Abs(previous ? _previous : ReadValue());
        internal override void EndFrame() { _previous = ReadValue(); base.EndFrame(); }
    }

    public class ButtonControl : AxisControl
    {
        public ButtonControl() { layout = "Button"; }

        public float pressPoint { get; set; } = 0.5f;
        public bool isPressed => ReadValue() >= pressPoint;
        public bool wasPressedThisFrame => isPressed && !(Previous >= pressPoint);

        /// <summary>Presses (1) or releases (0) the button.</summary>
        public void SetPressed(bool pressed) => Set(pressed ? 1f : 0f);
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl() { layout = "Key"; }
        public Key keyCode { get; internal set; }
    }

    /// <summary>Any of its keys held (Keyboard.anyKey, shiftKey).</summary>
    public class AnyKeyControl : ButtonControl
    {
        public AnyKeyControl() { layout = "AnyKey"; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public Vector2Control() { layout = "Vector2"; }
        internal void Build()
        {
            x = Add(new AxisControl(), "x", "X");
            y = Add(new AxisControl(), "y", "Y");
        }

        public AxisControl x { get; internal set; }
        public AxisControl y { get; internal set; }

        public override Vector2 ReadValue() => new(x.ReadValue(), y.ReadValue());
        public override void Set(Vector2 value) { x.Set(value.x); y.Set(value.y); }
        internal override float Actuation(bool previous) =>
            previous ? new Vector2(x.Previous, y.Previous).magnitude : ReadValue().magnitude;
    }

    public class StickControl : Vector2Control
    {
        public StickControl() { layout = "Stick"; }
        internal new void Build()
        {
            base.Build();
            up = Add(new ButtonControl { Source = () => MathF.Max(y.Raw, 0f) }, "up", "Up");
            down = Add(new ButtonControl { Source = () => MathF.Max(-y.Raw, 0f) }, "down", "Down");
            left = Add(new ButtonControl { Source = () => MathF.Max(-x.Raw, 0f) }, "left", "Left");
            right = Add(new ButtonControl { Source = () => MathF.Max(x.Raw, 0f) }, "right", "Right");
        }

        public ButtonControl up { get; private set; }
        public ButtonControl down { get; private set; }
        public ButtonControl left { get; private set; }
        public ButtonControl right { get; private set; }
    }

    /// <summary>A D-pad: four buttons; its value is the direction they give.</summary>
    public class DpadControl : Vector2Control
    {
        public DpadControl() { layout = "Dpad"; }
        internal new void Build()
        {
            up = Add(new ButtonControl(), "up", "Up");
            down = Add(new ButtonControl(), "down", "Down");
            left = Add(new ButtonControl(), "left", "Left");
            right = Add(new ButtonControl(), "right", "Right");
            x = Add(new AxisControl { Source = () => right.Raw - left.Raw }, "x", "X");
            y = Add(new AxisControl { Source = () => up.Raw - down.Raw }, "y", "Y");
        }

        public ButtonControl up { get; private set; }
        public ButtonControl down { get; private set; }
        public ButtonControl left { get; private set; }
        public ButtonControl right { get; private set; }

        public override void Set(Vector2 value)
        {
            right.Set(MathF.Max(value.x, 0f)); left.Set(MathF.Max(-value.x, 0f));
            up.Set(MathF.Max(value.y, 0f)); down.Set(MathF.Max(-value.y, 0f));
        }
    }
}
