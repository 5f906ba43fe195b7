// Stand-in for UnityEngine.Transform and RectTransform: a real parent/child hierarchy with local
// position, rotation and scale; world values are worked out through the parents.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentRef;
        internal List<Transform> Children = new();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Transform() { }
        public Transform(IntPtr pointer) : base(pointer) { }

        internal void ResetChildren() => Children = new List<Transform>();

        public Transform parent { get => parentRef; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentRef != null) t = t.parentRef; return t; } }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        /// <summary>
        /// A transform with no parent always gives 0 here, whereas Unity gives its index among the
        /// scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentRef?.Children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int index)
        {
            // A root transform is left where it is here, whereas Unity moves it among the scene's
            // root objects.
            if (parentRef == null) return;
            var list = parentRef.Children;
            list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentRef) if (t == p) return true; return false; }
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        public Transform Find(string path)
        {
            Transform cur = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in cur.Children) if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            // Only a parent equal to this transform is refused here. Unity also refuses a parent
            // that is one of this transform's own descendants, but nothing here stops that cycle.
            if ((object)p == this) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            bool wasActive = gameObject != null && gameObject.activeInHierarchy;
            parentRef?.Children.Remove(this);
            parentRef = p;
            p?.Children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p?.lossyScale ?? Vector3.one;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (gameObject != null)
            {
                bool nowActive = gameObject.activeInHierarchy;
                if (!wasActive && nowActive) EngineLoop.Activated(gameObject);
                else if (wasActive && !nowActive) EngineLoop.Deactivated(gameObject);
            }
        }
        private static float Div(float a, float b) => b == 0 ? a : a / b;

        // RectTransform keeps its position as an anchored position; everything reads through here.
        internal virtual Vector3 LocalPos { get => _localPosition; set => _localPosition = value; }

        public Vector3 localPosition { get => LocalPos; set => LocalPos = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => _localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => parentRef == null ? LocalPos : parentRef.TransformPoint(LocalPos);
            set => LocalPos = parentRef == null ? value : parentRef.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentRef == null ? _localRotation : parentRef.rotation * _localRotation;
            set => _localRotation = parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentRef == null ? _localScale : Vector3.Scale(parentRef.lossyScale, _localScale);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Matrix4x4 localToWorldMatrix =>
            parentRef == null ? Matrix4x4.TRS(LocalPos, _localRotation, _localScale) : parentRef.localToWorldMatrix * Matrix4x4.TRS(LocalPos, _localRotation, _localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        /// <summary>
        /// The point is scaled by lossyScale before it is rotated, so the skew that Unity's full
        /// matrix gives a rotated child of a non-uniformly scaled parent is lost here. Everything
        /// built on this method shares that difference, including position, InverseTransformPoint
        /// and GetWorldCorners.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale;
            var l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(Div(l.x, s.x), Div(l.y, s.y), Div(l.z, s.z));
        }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public void Rotate(Vector3 euler) => _localRotation = _localRotation * Quaternion.Euler(euler);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));

        // Takes the place of another transform on the same object (AddComponent<RectTransform>).
        internal void TakeOver(Transform old)
        {
            parentRef = old.parentRef;
            if (parentRef != null) parentRef.Children[parentRef.Children.IndexOf(old)] = this;
            Children = old.Children;
            foreach (var c in Children) c.parentRef = this;
            LocalPos = old.LocalPos;
            _localRotation = old._localRotation;
            _localScale = old._localScale;
        }
    }

    /// <summary>
    /// A UI transform: anchors, pivot, anchored position and size as Unity keeps them. Its rect
    /// comes from the parent's rect and the anchors; the local position is the anchored position
    /// measured from the anchors' reference point. A root canvas drawn on the screen covers the
    /// screen (see Canvas).
    /// </summary>
    public class RectTransform : Transform
    {
        private Vector2 _anchorMin = new(0.5f, 0.5f), _anchorMax = new(0.5f, 0.5f), _pivot = new(0.5f, 0.5f);
        private Vector2 _anchoredPosition, _sizeDelta = new(100f, 100f);
        private float _z;

        public RectTransform() { }
        public RectTransform(IntPtr pointer) : base(pointer) { }

        public Vector2 anchorMin { get => _anchorMin; set { var p = LocalPos; _anchorMin = value; LocalPos = p; } }
        public Vector2 anchorMax { get => _anchorMax; set { var p = LocalPos; _anchorMax = value; LocalPos = p; } }
        public Vector2 pivot { get => _pivot; set { var p = LocalPos; _pivot = value; LocalPos = p; } }
        public Vector2 anchoredPosition { get => _anchoredPosition; set => _anchoredPosition = value; }
        public Vector2 sizeDelta { get => _sizeDelta; set => _sizeDelta = value; }

        /// <summary>The lower-left corner's offset from the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get => _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            set
            {
                var d = value - offsetMin;
                _sizeDelta -= d;
                _anchoredPosition += Vector2.Scale(d, Vector2.one - _pivot);
            }
        }

        /// <summary>The upper-right corner's offset from the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get => _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            set
            {
                var d = value - offsetMax;
                _sizeDelta += d;
                _anchoredPosition += Vector2.Scale(d, _pivot);
            }
        }

        private Rect ParentRect => parentRef is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);

        // Where the anchored position is measured from, in the parent's local space.
        private Vector2 AnchorReference
        {
            get
            {
                if (parentRef is not RectTransform) return Vector2.zero;
                var pr = ParentRect;
                var lo = pr.min + Vector2.Scale(pr.size, _anchorMin);
                var hi = pr.min + Vector2.Scale(pr.size, _anchorMax);
                return lo + Vector2.Scale(hi - lo, _pivot);
            }
        }

        internal override Vector3 LocalPos
        {
            get { Canvas.Drive(this); var a = AnchorReference + _anchoredPosition; return new Vector3(a.x, a.y, _z); }
            set { _anchoredPosition = (Vector2)value - AnchorReference; _z = value.z; }
        }

        /// <summary>The rectangle in the transform's own space (the pivot at the origin).</summary>
        public Rect rect
        {
            get
            {
                Canvas.Drive(this);
                var size = _sizeDelta;
                if (parentRef is RectTransform)
                    size += Vector2.Scale(ParentRect.size, _anchorMax - _anchorMin);
                return new Rect(-Vector2.Scale(size, _pivot), size);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            float parentSize = parentRef is RectTransform ? ParentRect.size[i] : 0f;
            var sd = _sizeDelta;
            sd[i] = size - parentSize * (_anchorMax[i] - _anchorMin[i]);
            _sizeDelta = sd;
        }


        /// <summary>The rect's corners in local space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0);
        }

        /// <summary>The rect's corners in world space, in the order of GetLocalCorners.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        /// <summary>The same, into the array as IL2CPP interop hands it over (filled in place).</summary>
        public void GetWorldCorners(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> fourCornersArray)
        {
            var corners = new Vector3[4];
            GetWorldCorners(corners);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = corners[i];
        }


        public enum Axis { Horizontal = 0, Vertical = 1 }

        // Set by the canvas that drives a root canvas's transform.
        internal void Drive(Vector2 anchoredPosition, float z, Vector2 size)
        {
            _anchoredPosition = anchoredPosition; _z = z; _sizeDelta = size;
            _anchorMin = _anchorMax = _pivot = new Vector2(0.5f, 0.5f);
        }
    }
}
