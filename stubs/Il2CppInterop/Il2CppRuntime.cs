// Stand-in for Il2CppInterop.Runtime's type and class helpers: a class pointer is a number handed out
// once per managed type, and an object's class is its managed type.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.Get(typeof(T));
        public static Il2CppSystem.Type From(Type type) => Il2CppSystem.Type.Get(type);
    }

    public static class Il2CppClassPointerStore<T>
    {
        public static IntPtr NativeClassPtr => IL2CPP.ClassOf(typeof(T));
    }

    public static class IL2CPP
    {
        private static readonly Dictionary<Type, IntPtr> _classes = new();
        private static readonly Dictionary<IntPtr, Type> _types = new();
        private static readonly Dictionary<IntPtr, IntPtr> _boxes = new();

        internal static IntPtr ClassOf(Type t)
        {
            lock (_classes)
            {
                if (!_classes.TryGetValue(t, out var p))
                {
                    p = Il2CppObjectBase.NewPointer();
                    _classes[t] = p;
                    _types[p] = t;
                }
                return p;
            }
        }

        public static IntPtr il2cpp_object_get_class(IntPtr obj)
        {
            var o = Il2CppObjectBase.FromPointer(obj);
            return o == null ? IntPtr.Zero : ClassOf(o.GetType());
        }

        public static bool il2cpp_class_is_subclass_of(IntPtr klass, IntPtr klassc, bool check_interfaces)
        {
            Type a, b;
            lock (_classes) { _types.TryGetValue(klass, out a); _types.TryGetValue(klassc, out b); }
            return a != null && b != null && (b.IsAssignableFrom(a) && (check_interfaces || !b.IsInterface));
        }

        /// <summary>The data of a boxed value: one block of native memory per object, kept while the process runs.</summary>
        public static IntPtr il2cpp_object_unbox(IntPtr obj)
        {
            if (obj == IntPtr.Zero) return IntPtr.Zero;
            lock (_boxes)
            {
                if (!_boxes.TryGetValue(obj, out var data))
                {
                    // Unlike IL2CPP, whose unbox gives a pointer to the value inside the boxed
                    // object itself, this stub gives a separate 256-byte block that starts zeroed,
                    // so the boxed object's own value is never found there.
                    data = Marshal.AllocHGlobal(256);
                    unsafe { new Span<byte>((void*)data, 256).Clear(); }
                    _boxes[obj] = data;
                }
                return data;
            }
        }
    }
}
