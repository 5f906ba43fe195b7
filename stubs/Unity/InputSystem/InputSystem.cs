// Stand-in for the Input System's device list and control paths (com.unity.inputsystem:
// InputSystem, InputControlPath, ReadOnlyArray). A keyboard and a mouse are there from the start, as
// on a desktop; gamepads are added by the host with AddDevice<Gamepad>(). The player loop calls
// EndFrame after each frame so controls know their previous frame's values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        private static readonly List<InputDevice> _devices = new();
        private static bool _init;

        internal static void Init()
        {
            if (_init) return;
            _init = true;
            AddDevice<Keyboard>();
            AddDevice<Mouse>();
        }

        public static ReadOnlyArray<InputDevice> devices { get { Init(); return new(_devices.ToArray()); } }

        public static T AddDevice<T>(string name = null) where T : InputDevice, new()
        {
            Init();
            var d = new T();
            string baseName = name ?? d.layout;
            string n = baseName;
            for (int i = 1; _devices.Any(x => x.name == n); i++) n = baseName + i;
            d.name = n;
            d.device = d;
            d.Build();
            _devices.Add(d);
            d.MakeCurrent();
            return d;
        }

        public static void DisableDevice(InputDevice device, bool keepSendingEvents = false) { if (device != null) device.enabled = false; }
        public static void EnableDevice(InputDevice device) { if (device != null) device.enabled = true; }

        /// <summary>End of a frame: each control keeps its value as the previous frame's.</summary>
        internal static void EndFrame()
        {
            foreach (var d in _devices.ToArray()) d.EndFrame();
        }
    }

    public static class InputControlPath
    {
        /// <summary>
        /// The control under (or at) the given control that the path names: "&lt;Layout&gt;/a/b",
        /// "/DeviceName/a/b" or "*/a/b"; the first part is matched against the device.
        /// </summary>
        public static InputControl TryFindControl(InputControl control, string path, int indexInPath = 0)
        {
            if (control == null || string.IsNullOrEmpty(path)) return null;
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return null;
            var dev = control.device ?? control as InputDevice;
            if (dev == null || !MatchesDevice(dev, parts[0])) return null;
            InputControl cur = dev;
            for (int i = 1; i < parts.Length && cur != null; i++)
                cur = cur.Children.FirstOrDefault(c => string.Equals(c.name, parts[i], StringComparison.OrdinalIgnoreCase));
            if (cur == null) return null;
            // Found under the device; it counts only if it lies at or under the control asked about.
            for (var p = cur; p != null; p = p.parent) if (p == control) return cur;
            return null;
        }

        /// <summary>Every control of the live devices that the path names.</summary>
        internal static List<InputControl> FindAll(string path)
        {
            var found = new List<InputControl>();
            if (string.IsNullOrEmpty(path)) return found;
            foreach (var d in InputSystem.devices)
            {
                var c = TryFindControl(d, path);
                if (c != null) found.Add(c);
            }
            return found;
        }

        private static bool MatchesDevice(InputDevice d, string part)
        {
            if (part == "*") return true;
            if (part.StartsWith("<") && part.EndsWith(">"))
            {
                string layout = part.Substring(1, part.Length - 2);
                for (var t = d.GetType(); t != null && t != typeof(InputControl); t = t.BaseType)
                    if (string.Equals(t.Name, layout, StringComparison.OrdinalIgnoreCase)) return true;
                return string.Equals(d.layout, layout, StringComparison.OrdinalIgnoreCase);
            }
            return string.Equals(d.name, part, StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] _items;
        public ReadOnlyArray(TValue[] array) { _items = array ?? Array.Empty<TValue>(); }
        public int Count => _items?.Length ?? 0;
        public TValue this[int index] => _items[index];
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(_items ?? Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
