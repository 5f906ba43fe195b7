// Stand-in for the Input System's actions (com.unity.inputsystem: InputAction, InputActionMap,
// InputBinding, PlayerInput). An action holds binding paths; its controls are the live devices'
// controls those paths name, looked up when asked. An enabled action was pressed this frame when one
// of its controls went past the press point since the previous frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value = 0, Button = 1, PassThrough = 2 }

    public struct InputBinding
    {
        public InputBinding(string path) { this.path = path; }
        public string path { get; set; }
        /// <summary>The path in use; no overrides are made here, so the binding's own.</summary>
        public string effectivePath => path;
    }

    public class InputAction : Il2CppSystem.Object
    {
        private readonly List<InputBinding> _bindings = new();

        public InputAction() : this(null) { }
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name ?? "";
            if (!string.IsNullOrEmpty(binding)) AddBinding(binding);
        }

        public string name { get; }
        public bool enabled { get; private set; }
        public ReadOnlyArray<InputBinding> bindings => new(_bindings.ToArray());

        /// <summary>The controls of the live devices that the bindings name.</summary>
        public ReadOnlyArray<InputControl> controls =>
            new(_bindings.SelectMany(b => InputControlPath.FindAll(b.effectivePath)).Distinct().ToArray());

        /// <summary>Adds a binding to a control path such as "&lt;Keyboard&gt;/space".</summary>
        public void AddBinding(string path) => _bindings.Add(new InputBinding(path));

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;

        public bool WasPressedThisFrame() => enabled && controls.Any(c => c.Live && Pressed(c, false) && !Pressed(c, true));
        /// <summary>As WasPressedThisFrame: here an action is performed when a control of it is pressed.</summary>
        public bool WasPerformedThisFrame() => WasPressedThisFrame();

        private static float PressPoint(InputControl c) => c is ButtonControl b ? b.pressPoint : 0.5f;
        private static bool Pressed(InputControl c, bool previous) => c.Actuation(previous) >= PressPoint(c);

        /// <summary>What an action callback is handed: the control that set it off.</summary>
        public struct CallbackContext
        {
            public CallbackContext(InputAction action, InputControl control) { this.control = control; }
            public InputControl control { get; }
        }
    }

    public class InputActionMap : Il2CppSystem.Object
    {
        private readonly List<InputAction> _actions = new();

        public InputActionMap() : this(null) { }
        public InputActionMap(string name) { this.name = name ?? ""; }

        public string name { get; }
        public ReadOnlyArray<InputAction> actions => new(_actions.ToArray());
        /// <summary>True while any of its actions is enabled.</summary>
        public bool enabled => _actions.Any(a => a.enabled);

        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            var a = new InputAction(name, type, binding);
            _actions.Add(a);
            return a;
        }

        public void Enable() { foreach (var a in _actions) a.Enable(); }
        public void Disable() { foreach (var a in _actions) a.Disable(); }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            var a = _actions.FirstOrDefault(x => string.Equals(x.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (a == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in map '{name}'");
            return a;
        }
    }

    /// <summary>A player's input component: the devices it is paired with.</summary>
    public class PlayerInput : MonoBehaviour
    {
        private InputDevice[] _devices = Array.Empty<InputDevice>();

        public PlayerInput() { }
        public PlayerInput(IntPtr pointer) : base(pointer) { }

        public bool neverAutoSwitchControlSchemes { get; set; }
        public ReadOnlyArray<InputDevice> devices => new(_devices);

        public bool SwitchCurrentControlScheme(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<InputDevice> devices)
        {
            _devices = devices == null ? Array.Empty<InputDevice>() : (InputDevice[])devices;
            return true;
        }
    }
}
