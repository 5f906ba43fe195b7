// Stand-in for UnityEngine's object model (UnityEngine.CoreModule): objects, game objects with a real
// hierarchy of transforms and components, active state, destroy and find.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{

    public class Object : Il2CppSystem.Object
    {
        // Every object not yet destroyed, in creation order: what the Find functions search.
        internal static readonly List<Object> Live = new();
        private static readonly List<Object> _pendingDestroy = new();
        private static int _nextId = 1;

        private string _name = "";
        private readonly int _id;
        internal bool Destroyed;
        internal bool Persistent;

        public Object() : this(IntPtr.Zero) { }
        public Object(IntPtr pointer) : base(pointer)
        {
            // A wrapper made for the pointer of a live object is that object, not one more: it
            // keeps its id and isn't listed again.
            var same = FromPointer(Pointer) as Object;
            _id = same != null && !ReferenceEquals(same, this) ? same._id : _nextId++;
            if (ReferenceEquals(same, this)) Live.Add(this);
        }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => _id;
        /// <summary>
        /// This gives the type's short name, as in "Cube (GameObject)". Unity gives the full type
        /// name, as in "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => $"{name} ({GetType().Name})";

        // Unity's null: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.Destroyed, bn = b is null || b.Destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object other ? this == other : o is null && Destroyed;
        public override int GetHashCode() => _id;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.Destroyed) return;
            if (t > 0f) { EngineLoop.After(t, () => DestroyImmediate(obj)); return; }
            if (!_pendingDestroy.Contains(obj)) _pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj is null || obj.Destroyed) return;
            obj.OnDestroyed();
        }

        /// <summary>Ends what Destroy asked for in this frame (the loop calls it after LateUpdate).</summary>
        internal static void FlushDestroyed()
        {
            while (_pendingDestroy.Count > 0)
            {
                var o = _pendingDestroy[0];
                _pendingDestroy.RemoveAt(0);
                if (!o.Destroyed) o.OnDestroyed();
            }
        }

        internal virtual void OnDestroyed()
        {
            Destroyed = true;
            Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.Persistent = true;
            else if (target != null) target.Persistent = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var c = (T)Clone(original, null);
            var tr = (c as GameObject)?.transform ?? (c as Component)?.transform;
            if (tr != null) { tr.position = position; tr.rotation = rotation; }
            return c;
        }

        private static Object Clone(Object original, Transform parent, bool worldPositionStays = false)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return GameObject.CloneTree(go, parent, worldPositionStays);
            if (original is Component c)
            {
                var copy = GameObject.CloneTree(c.gameObject, parent, worldPositionStays);
                int i = c.gameObject.Components.IndexOf(c);
                return copy.Components[i];
            }
            // Any other object, such as a scriptable object, gets a memberwise copy here, so its
            // lists and other reference fields stay shared with the original. Unity copies the
            // serialized data, so its clone owns its own lists.
            var o = (Object)original.MemberwiseCloneObject();
            o.name = original.name + "(Clone)";
            return o;
        }

        internal object MemberwiseCloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy.Register();
            return copy;
        }

        // A memberwise copy shares the original's pointer and id; it gets its own here.
        internal virtual void Register()
        {
            TakeNewPointer();
            typeof(Object).GetField("_id", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, _nextId++);
            Destroyed = false;
            Live.Add(this);
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static Il2CppReferenceArray<T> FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static Il2CppReferenceArray<T> FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            new(Live.OfType<T>().Where(o => !o.Destroyed && (includeInactive || IsActiveObject(o))).ToArray());

        // Scene objects count only when active (and enabled, for behaviours); assets always count.
        internal static bool IsActiveObject(Object o) => o switch
        {
            GameObject g => g.activeInHierarchy,
            Behaviour b => b.gameObject.activeInHierarchy && b.enabled,
            Component c => c.gameObject.activeInHierarchy,
            _ => true,
        };
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            Components.Add(new Transform { gameObjectRef = this });
        }
        public GameObject(IntPtr pointer) : base(pointer) { Components.Add(new Transform { gameObjectRef = this }); }

        public Transform transform => (Transform)Components[0];
        /// <summary>
        /// Any number is accepted here, and a value of 32 or more later gives a wrapped shift in
        /// the physics layer mask test. Unity accepts only layers 0 to 31 and logs an error
        /// otherwise.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored here, including one that is not a defined tag. Unity throws when a
        /// tag is set that is not defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public SceneManagement.Scene scene => SceneManagement.SceneManager.SceneOf(this);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            if (!before && activeInHierarchy) EngineLoop.Activated(this);
            else if (before && !activeInHierarchy) EngineLoop.Deactivated(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return null;
            if (type == typeof(RectTransform) || type.IsSubclassOf(typeof(RectTransform)))
            {
                if (transform is RectTransform existing) return existing;
                var rt = (RectTransform)EngineLoop.Create(type);
                rt.gameObjectRef = this;
                rt.TakeOver(transform);
                Components[0] = rt;
                return rt;
            }
            // A UI graphic lives on a RectTransform: Unity's RequireComponent on Graphic adds one.
            if (typeof(UI.Graphic).IsAssignableFrom(type) && transform is not RectTransform) AddComponent(typeof(RectTransform));
            // So does a Canvas (RequireComponent(typeof(RectTransform)) on Canvas).
            if (type == typeof(Canvas) && transform is not RectTransform) AddComponent(typeof(RectTransform));
            // The two cases above are the only required components added here; other
            // RequireComponent attributes on the added type are not read. Unity adds every
            // component the type requires.
            var c = (Component)EngineLoop.Create(type);
            c.gameObjectRef = this;
            c.name = name;
            Components.Add(c);
            EngineLoop.Added(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)Components.FirstOrDefault(c => c is T && !c.Destroyed);
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.Destroyed);
        public Component GetComponent(Il2CppSystem.Type type) => GetComponent(type.Managed);
        public Il2CppArrayBase<T> GetComponents<T>() => new ComponentArray<T>(Components.OfType<T>().Where(c => !((Object)(object)c).Destroyed).ToArray());
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return new ComponentArray<T>(found.ToArray());
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.Components.OfType<T>().Where(c => !((Object)(object)c).Destroyed));
            foreach (var child in go.transform.Children) Collect(child.gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject Find(string name) =>
            Live.OfType<GameObject>().FirstOrDefault(g => !g.Destroyed && g.activeInHierarchy && (g.name == name || PathOf(g) == name.TrimStart('/')));
        private static string PathOf(GameObject g) => g.transform.parent == null ? g.name : PathOf(g.transform.parent.gameObject) + "/" + g.name;

        internal override void OnDestroyed()
        {
            foreach (var child in transform.Children.ToArray()) child.gameObject.OnDestroyed();
            foreach (var c in Components.ToArray()) if (!c.Destroyed) c.OnDestroyed();
            transform.SetParent(null);
            base.OnDestroyed();
        }

        // Instantiate: copies the tree, then points references inside the copy at the copied objects.
        internal static GameObject CloneTree(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var copy = CopyNode(original, map);
            copy.name = original.name + "(Clone)";
            foreach (var c in map.Values.OfType<Component>()) Remap(c, map);
            copy.transform.SetParent(parent, worldPositionStays);
            if (parent == null) { copy.transform.localPosition = original.transform.position; copy.transform.localRotation = original.transform.rotation; }
            foreach (var c in map.Values.OfType<Component>()) EngineLoop.Added(c);
            return copy;
        }

        private static GameObject CopyNode(GameObject src, Dictionary<Object, Object> map)
        {
            var go = (GameObject)src.MemberwiseCloneObject();
            typeof(GameObject).GetField(nameof(Components), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(go, new List<Component>());
            map[src] = go;
            foreach (var c in src.Components)
            {
                var cc = (Component)c.MemberwiseCloneObject();
                cc.gameObjectRef = go;
                go.Components.Add(cc);
                map[c] = cc;
            }
            var tr = go.transform;
            tr.ResetChildren();
            foreach (var child in src.transform.Children)
            {
                var cg = CopyNode(child.gameObject, map);
                cg.transform.parentRef = tr;
                tr.Children.Add(cg.transform);
            }
            return go;
        }

        /// <summary>
        /// The clone's other fields keep the original's values from the memberwise copy,
        /// non-serialized ones included; those are fields that are not object references, not
        /// serializable data and not generic collections. Unity's clone carries over serialized
        /// fields only and leaves the rest at their initial values.
        /// </summary>
        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out var n))
                        f.SetValue(c, n);
                    else if (IsData(f.GetValue(c)))
                        f.SetValue(c, CopyData(f.GetValue(c)));
                    else if (c is not Transform && f.GetValue(c) is System.Collections.ICollection own && own.GetType().Namespace == "System.Collections.Generic")
                        f.SetValue(c, Activator.CreateInstance(own.GetType()));   // runtime state (an animator's, coroutines) starts anew
        }

        // Serialized data: a plain class marked serializable, or a list; Unity copies it with the object.
        private static bool IsData(object v) =>
            v is Il2CppSystem.Object and not Object && (v.GetType().IsDefined(typeof(SerializableAttribute), false) ||
                v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(Il2CppSystem.Collections.Generic.List<>));

        // The copy's data is its own, down to its lists and the data in them.
        private static object CopyData(object data)
        {
            var type = data.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Il2CppSystem.Collections.Generic.List<>))
            {
                var list = Activator.CreateInstance(type);
                var add = type.GetMethod("Add");
                foreach (var item in (System.Collections.IEnumerable)data) add.Invoke(list, new[] { IsData(item) ? CopyData(item) : item });
                return list;
            }
            var copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(data, null);
            typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)
                .GetMethod("TakeNewPointer", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(copy, null);
            for (var t = type; t != null && t != typeof(Il2CppSystem.Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsData(f.GetValue(copy))) f.SetValue(copy, CopyData(f.GetValue(copy)));
            return copy;
        }

        private sealed class ComponentArray<T> : Il2CppArrayBase<T> { public ComponentArray(T[] items) : base(items) { } }
    }

    public class Component : Object
    {
        internal GameObject gameObjectRef;
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject => gameObjectRef;
        public Transform transform => gameObjectRef?.transform;
        public override string name { get => gameObjectRef?.name ?? base.name; set { if (gameObjectRef != null) gameObjectRef.name = value; else base.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Il2CppSystem.Type type) => gameObject.GetComponent(type);
        public Il2CppArrayBase<T> GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);

        /// <summary>
        /// Destroying a Transform on its own goes through here: it is marked destroyed but stays
        /// first in the component list. Unity refuses to destroy a Transform component and logs an
        /// error instead.
        /// </summary>
        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            EngineLoop.Removed(this);
            if (gameObjectRef != null && !(this is Transform)) gameObjectRef.Components.RemoveAll(c => ReferenceEquals(c, this));
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && gameObject != null && gameObject.activeInHierarchy)
                    EngineLoop.Call(mb, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public ScriptableObject(IntPtr pointer) : base(pointer) { }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)EngineLoop.Create(typeof(T));
    }
}
