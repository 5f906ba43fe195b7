// Stand-in for Il2CppInterop.Runtime (the IL2CPP interop layer BepInEx's loader brings). Here every
// "native" object is a managed object: its Pointer is a number handed out once per object, and the
// casts are plain managed casts.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer = 0x10000;
        private static readonly Dictionary<IntPtr, WeakReference<Il2CppObjectBase>> _live = new();

        public IntPtr Pointer { get; private set; }
        /// <summary>True once the native object is gone; a stand-in object lives as long as it is referenced.</summary>
        public bool WasCollected { get; protected set; }

        protected Il2CppObjectBase() : this(IntPtr.Zero) { }

        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer != IntPtr.Zero ? pointer : NewPointer();
            // A wrapper made for the pointer of an object that still lives leaves that object as
            // the one FromPointer gives, as IL2CPP's wrappers do.
            lock (_live)
                if (!(_live.TryGetValue(Pointer, out var w) && w.TryGetTarget(out _)))
                    _live[Pointer] = new WeakReference<Il2CppObjectBase>(this);
        }

        /// <summary>A copy made member by member (Instantiate) becomes an object of its own.</summary>
        protected void TakeNewPointer()
        {
            Pointer = NewPointer();
            lock (_live) _live[Pointer] = new WeakReference<Il2CppObjectBase>(this);
        }

        /// <summary>A fresh pointer, for a wrapper made before its object (ClassInjector, AddComponent).</summary>
        public static IntPtr NewPointer() => (IntPtr)System.Threading.Interlocked.Add(ref _nextPointer, 16);

        /// <summary>The object a pointer stands for, or null.</summary>
        public static Il2CppObjectBase FromPointer(IntPtr pointer)
        {
            lock (_live) return _live.TryGetValue(pointer, out var w) && w.TryGetTarget(out var o) ? o : null;
        }

        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"Can't cast {GetType().Name} to {typeof(T).Name}");

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> _registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            lock (_registered) _registered.Add(typeof(T));
        }

        public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class
        {
            lock (_registered) return _registered.Contains(typeof(T));
        }
    }
}
