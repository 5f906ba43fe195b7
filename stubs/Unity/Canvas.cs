// Stand-in for UnityEngine's Canvas, CanvasGroup, CanvasRenderer and RectTransformUtility
// (UnityEngine.UIModule). A root canvas drawn on the screen drives its own transform as Unity does:
// it covers the screen (Overlay) or the camera's view at planeDistance (Camera mode), scaled by its
// CanvasScaler. Drawing does nothing.
using System;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        public Canvas() { }
        public Canvas(IntPtr pointer) : base(pointer) { }

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;

        /// <summary>Layout is worked out when read here, so there is nothing to bring up to date.</summary>
        public static void ForceUpdateCanvases() { }

        /// <summary>The canvas's scale on the screen: set by its CanvasScaler, else 1.</summary>
        public float scaleFactor
        {
            get
            {
                var scaler = gameObject != null ? gameObject.GetComponent<CanvasScaler>() : null;
                return scaler != null && scaler.enabled ? scaler.ScaleFactorFor(this) : _scaleFactor;
            }
            set => _scaleFactor = value;
        }
        private float _scaleFactor = 1f;

        public bool isRootCanvas
        {
            get
            {
                for (var t = transform?.parent; t != null; t = t.parent)
                    if (t.gameObject.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform?.parent; t != null; t = t.parent)
                {
                    var c = t.gameObject.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        // The camera a screen-space canvas is seen through (null: the screen itself).
        internal Camera ScreenCamera => renderMode == RenderMode.ScreenSpaceCamera ? worldCamera : null;

        /// <summary>Places a root screen-space canvas's transform over the screen (called before reading it).</summary>
        internal static void Drive(RectTransform rt)
        {
            if (rt.parentRef != null || rt.gameObject == null) return;
            var c = rt.gameObject.GetComponent<Canvas>();
            if (c == null || !c.enabled || c.renderMode == RenderMode.WorldSpace) return;
            float s = c.scaleFactor;
            if (s <= 0f) s = 1f;
            var size = new Vector2(Screen.width / s, Screen.height / s);
            var cam = c.ScreenCamera;
            if (cam == null)
            {
                rt.Drive(new Vector2(Screen.width * 0.5f, Screen.height * 0.5f), 0f, size);
                rt.localRotation = Quaternion.identity;
                rt.localScale = new Vector3(s, s, s);
                return;
            }
            // Camera mode: a plane facing the camera at planeDistance, filling its view.
            var ct = cam.transform;
            var center = cam.ViewportToWorldPoint(new Vector3(0.5f, 0.5f, c.planeDistance));
            var top = cam.ViewportToWorldPoint(new Vector3(0.5f, 1f, c.planeDistance));
            float worldHeight = (top - center).magnitude * 2f;
            float k = size.y > 0 ? worldHeight / size.y : 1f;
            rt.Drive(new Vector2(center.x, center.y), center.z, size);
            rt.localRotation = ct.rotation;
            rt.localScale = new Vector3(k, k, k);
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public CanvasGroup() { }
        public CanvasGroup(IntPtr pointer) : base(pointer) { }
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        public CanvasRenderer() { }
        public CanvasRenderer(IntPtr pointer) : base(pointer) { }
        private float _alpha = 1f;

        /// <summary>Its own alpha times the alphas of the canvas groups above it.</summary>
        public float GetInheritedAlpha()
        {
            float a = _alpha;
            for (var t = transform; t != null; t = t.parent)
            {
                var g = t.gameObject.GetComponent<CanvasGroup>();
                if (g == null || !g.enabled) continue;
                a *= g.alpha;
                if (g.ignoreParentGroups) break;
            }
            return a;
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>A world point on the screen: through the camera, or as is without one (overlay).</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);

        /// <summary>Where the screen point's ray meets the rect's plane, in world space.</summary>
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector2.zero;
            var ray = cam == null ? new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward) : cam.ScreenPointToRay(screenPoint);
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            if (!plane.Raycast(ray, out float enter)) return false;
            worldPoint = ray.GetPoint(enter);
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local)) return false;
            var r = rect.rect;
            return local.x >= r.xMin && local.x <= r.xMax && local.y >= r.yMin && local.y <= r.yMax;
        }
    }
}
