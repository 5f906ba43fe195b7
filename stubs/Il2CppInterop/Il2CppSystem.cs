// Stand-in for the Il2CppSystem interop types (the game's own copy of mscorlib as seen from managed
// code): thin managed types with the members the plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
        public Type GetIl2CppType() => Type.Get(GetType());
    }

    public class Type : Object
    {
        private static readonly Dictionary<System.Type, Type> _all = new();
        public System.Type Managed { get; }
        private Type(System.Type t) { Managed = t; }
        public static Type Get(System.Type t)
        {
            lock (_all)
            {
                if (!_all.TryGetValue(t, out var r)) _all[t] = r = new Type(t);
                return r;
            }
        }
        public string Name => Managed.Name;
        public string FullName => Managed.FullName;
        public override string ToString() => Managed.ToString();
    }

    public class Nullable<T> : Object where T : new()
    {
        public Nullable() { }
        public Nullable(T value) { this.value = value; hasValue = true; }
        // The fields as mscorlib names them.
        public T value;
        public bool hasValue;
        public bool HasValue => hasValue;
        public T Value => hasValue ? value : throw new InvalidOperationException("Nullable object must have a value.");
    }

    public class Func<TResult> : Object
    {
        private readonly System.Func<TResult> _f;
        public Func(System.Func<TResult> f) { _f = f; }
        public TResult Invoke() => _f();
        public static implicit operator Func<TResult>(System.Func<TResult> f) => f == null ? null : new Func<TResult>(f);
    }

    public class Func<T, TResult> : Object
    {
        private readonly System.Func<T, TResult> _f;
        public Func(System.Func<T, TResult> f) { _f = f; }
        public TResult Invoke(T arg) => _f(arg);
        public static implicit operator Func<T, TResult>(System.Func<T, TResult> f) => f == null ? null : new Func<T, TResult>(f);
    }

    public class Action : Object
    {
        private readonly System.Action _a;
        public Action(System.Action a) { _a = a; }
        public void Invoke() => _a();
        public static implicit operator Action(System.Action a) => a == null ? null : new Action(a);
    }
}

namespace Il2CppSystem.Collections
{
    public interface IEnumerator
    {
        bool MoveNext();
        Il2CppSystem.Object Current { get; }
        void Reset();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public List() { }

        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public bool Contains(T item) => _items.Contains(item);
        public void Clear() => _items.Clear();
        public T[] ToArray() => _items.ToArray();

        public Enumerator GetEnumerator() => new(this);
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();

        /// <summary>Walks the list as it is; Current is the item MoveNext reached.</summary>
        public class Enumerator : Il2CppSystem.Object
        {
            private readonly List<T> _list;
            private int _index = -1;
            public Enumerator(List<T> list) { _list = list; }
            public T Current => _index >= 0 && _index < _list.Count ? _list[_index] : default;
            /// <summary>
            /// There is no version check, so changing the list while walking it carries on quietly.
            /// The game's mscorlib List enumerator throws InvalidOperationException in that case.
            /// </summary>
            public bool MoveNext() => ++_index < _list.Count;
        }
    }

    public class KeyValuePair<TKey, TValue> : Il2CppSystem.Object
    {
        public KeyValuePair(TKey key, TValue value) { Key = key; Value = value; }
        public TKey Key { get; }
        public TValue Value { get; }
    }

    public class Dictionary<TKey, TValue> : Il2CppSystem.Object, IEnumerable<KeyValuePair<TKey, TValue>>
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();

        public TValue this[TKey key] { get => _items[key]; set => _items[key] = value; }
        public void Add(TKey key, TValue value) => _items.Add(key, value);
        public bool Remove(TKey key) => _items.Remove(key);
        public bool ContainsKey(TKey key) => _items.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);
        public void Clear() => _items.Clear();

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            foreach (var kv in _items) yield return new KeyValuePair<TKey, TValue>(kv.Key, kv.Value);
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
