// Stand-in for UnityEngine.MonoBehaviour and coroutines: a coroutine is stepped once per frame by the
// loop.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        private readonly List<Coroutine> _coroutines = new();

        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }

        /// <summary>
        /// Here a null routine gives a coroutine that is already done, and a coroutine starts on an
        /// inactive game object too. Unity throws for a null routine and refuses, with a logged
        /// error, to start one on an inactive object.
        /// </summary>
        public Coroutine StartCoroutine(Il2CppSystem.Collections.IEnumerator routine)
        {
            var c = new Coroutine(routine);
            _coroutines.Add(c);
            // Unity runs a coroutine up to its first yield at once.
            c.Step();
            if (c.Done) _coroutines.Remove(c);
            return c;
        }

        public void StopAllCoroutines() { foreach (var c in _coroutines) c.Done = true; _coroutines.Clear(); }

        internal void StepCoroutines()
        {
            foreach (var c in _coroutines.ToArray())
            {
                if (c.Done || !c.Ready()) continue;
                c.Step();
                if (c.Done) _coroutines.Remove(c);
            }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<Il2CppSystem.Collections.IEnumerator> _stack = new();
        private YieldInstruction _wait;
        internal bool Done;

        internal Coroutine(Il2CppSystem.Collections.IEnumerator routine) { if (routine != null) _stack.Push(routine); else Done = true; }

        internal bool Ready() => _wait == null || _wait.KeepWaiting() == false;

        internal void Step()
        {
            _wait = null;
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Done = true; return; }
                if (!more) { _stack.Pop(); continue; }
                switch (top.Current)
                {
                    case Il2CppSystem.Collections.IEnumerator nested: _stack.Push(nested); continue;
                    case YieldInstruction y: _wait = y.Begin(); return;
                    default: return;
                }
            }
            Done = true;
        }

        internal override bool KeepWaiting() => !Done;
    }

    public class YieldInstruction : Il2CppSystem.Object
    {
        internal virtual YieldInstruction Begin() => this;
        internal virtual bool KeepWaiting() => false;
    }
}
