// Stand-in for UnityEngine.Events (UnityEngine.CoreModule) as IL2CPP interop shows it: UnityAction is
// a delegate object made from a managed delegate; a UnityEvent keeps its persistent calls (a method
// of a target object, by name, as the editor sets them up) and its listeners, and Invoke calls the
// persistent ones, then the listeners, in order.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public class UnityAction : Il2CppSystem.Object
    {
        private readonly Action _a;
        public UnityAction(Action a) { _a = a; }
        public void Invoke() => _a?.Invoke();
        public static implicit operator UnityAction(Action a) => a == null ? null : new UnityAction(a);
    }

    public class UnityAction<T0> : Il2CppSystem.Object
    {
        private readonly Action<T0> _a;
        public UnityAction(Action<T0> a) { _a = a; }
        public void Invoke(T0 arg0) => _a?.Invoke(arg0);
        public static implicit operator UnityAction<T0>(Action<T0> a) => a == null ? null : new UnityAction<T0>(a);
    }

    public abstract class UnityEventBase : Il2CppSystem.Object
    {
        private readonly List<(Object target, string method)> _persistent = new();

        /// <summary>Adds a persistent call (the host's side: what the editor's event list holds).</summary>
        public void AddPersistentListener(Object target, string methodName) => _persistent.Add((target, methodName));
        public int GetPersistentEventCount() => _persistent.Count;
        public string GetPersistentMethodName(int index) => _persistent[index].method;

        /// <summary>Calls each persistent method (public or not, taking no arguments) on its live target.</summary>
        protected void InvokePersistent()
        {
            foreach (var (target, method) in _persistent.ToArray())
            {
                if (target == null) continue;
                var m = target.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                m?.Invoke(target, null);
            }
        }
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _listeners = new();
        public UnityEvent() { }
        public void AddListener(UnityAction call) { if (call != null) _listeners.Add(call); }
        public void Invoke() { InvokePersistent(); foreach (var l in _listeners.ToArray()) l.Invoke(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _listeners = new();
        public UnityEvent() { }
        public void AddListener(UnityAction<T0> call) { if (call != null) _listeners.Add(call); }
        public void Invoke(T0 arg0) { InvokePersistent(); foreach (var l in _listeners.ToArray()) l.Invoke(arg0); }
    }
}
