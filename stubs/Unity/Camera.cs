// Stand-in for UnityEngine's Camera, Screen, Cursor, Ray and Plane (UnityEngine.CoreModule). The
// camera projects for real: a perspective (fieldOfView) or orthographic (orthographicSize) view
// from its transform's position and rotation, onto its rect of the screen (Screen.width/height,
// settable; 1920x1080 by default). Rendering does nothing.
using System;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        private float? _aspect;

        public Camera() { }
        public Camera(IntPtr pointer) : base(pointer) { }

        /// <summary>The first enabled camera tagged MainCamera, as Unity finds it.</summary>
        public static Camera main =>
            Object.Live.OfType<Camera>().FirstOrDefault(c => !c.Destroyed && c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera"));

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        /// <summary>Where the camera draws: a render texture, or the screen when null.</summary>
        public RenderTexture targetTexture { get; set; }

        /// <summary>Takes the other camera's settings and its transform's place, as Unity does.</summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; cullingMask = other.cullingMask;
            rect = other.rect; depth = other.depth; targetTexture = other.targetTexture;
            transform.position = other.transform.position; transform.rotation = other.transform.rotation;
            gameObject.layer = other.gameObject.layer;
        }

        /// <summary>The part of the screen the camera draws to, in 0..1 of the screen.</summary>
        public Rect rect { get; set; } = new(0, 0, 1, 1);
        public Rect pixelRect
        {
            get
            {
                var r = rect;
                float w = TargetWidth, h = TargetHeight;
                float x0 = Mathf.Clamp01(r.xMin) * w, x1 = Mathf.Clamp01(r.xMax) * w;
                float y0 = Mathf.Clamp01(r.yMin) * h, y1 = Mathf.Clamp01(r.yMax) * h;
                return new Rect(x0, y0, x1 - x0, y1 - y0);
            }
            set
            {
                float w = TargetWidth, h = TargetHeight;
                rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
        }

        /// <summary>Width over height of the camera's pixel rect, unless set.</summary>
        public float aspect
        {
            get { if (_aspect.HasValue) return _aspect.Value; var p = pixelRect; return p.height > 0 ? p.width / p.height : 1f; }
            set => _aspect = value;
        }

        private static float TargetWidth => Screen.width;
        private static float TargetHeight => Screen.height;

        // ---- projection: camera space has x right, y up, z forward (depth) ----

        private Vector3 ToCamera(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        private Vector3 FromCamera(Vector3 local) => transform.position + transform.rotation * local;

        // Half the view's height (and width) at depth 1 for a perspective camera, or in units for an
        // orthographic one.
        private float HalfHeight(float depth) => orthographic ? orthographicSize : MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * depth;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var c = ToCamera(position);
            // A perspective camera divides by depth: a point behind it comes out mirrored, with z < 0.
            float hh = HalfHeight(c.z), hw = hh * aspect;
            if (hh == 0f || hw == 0f) return new Vector3(float.NaN, float.NaN, c.z);
            return new Vector3(0.5f + 0.5f * c.x / hw, 0.5f + 0.5f * c.y / hh, c.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float hh = HalfHeight(position.z), hw = hh * aspect;
            return FromCamera(new Vector3((position.x * 2f - 1f) * hw, (position.y * 2f - 1f) * hh, position.z));
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            var p = pixelRect;
            return new Vector3(p.x + position.x * p.width, p.y + position.y * p.height, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            var p = pixelRect;
            return new Vector3(p.width != 0 ? (position.x - p.x) / p.width : 0f, p.height != 0 ? (position.y - p.y) / p.height : 0f, position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

        public Ray ViewportPointToRay(Vector3 position)
        {
            var origin = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            var dir = orthographic ? transform.forward : origin - transform.position;
            return new Ray(origin, dir);
        }

        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
        public Ray ScreenPointToRay(Vector2 position) => ScreenPointToRay((Vector3)position);
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public enum CursorMode { Auto = 0, ForceSoftware = 1 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
        /// <summary>The cursor image last set (null: the system cursor).</summary>
        public static Texture2D Texture { get; private set; }
        public static Vector2 Hotspot { get; private set; }
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { Texture = texture; Hotspot = hotspot; }
    }

    public struct Ray
    {
        private Vector3 _direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; _direction = direction.normalized; }
        public Vector3 origin { get; set; }
        public Vector3 direction { get => _direction; set => _direction = value.normalized; }
        public Vector3 GetPoint(float distance) => origin + _direction * distance;
        public override string ToString() => $"Origin: {origin}, Dir: {_direction}";
    }

    public struct Plane
    {
        private Vector3 _normal;
        private float _distance;
        public Plane(Vector3 inNormal, Vector3 inPoint) { _normal = inNormal.normalized; _distance = -Vector3.Dot(_normal, inPoint); }

        /// <summary>Where the ray meets the plane (enter = distance along the ray); false when parallel or behind.</summary>
        public bool Raycast(Ray ray, out float enter)
        {
            float vdot = Vector3.Dot(ray.direction, _normal);
            float ndot = -Vector3.Dot(ray.origin, _normal) - _distance;
            if (Mathf.Approximately(vdot, 0f)) { enter = 0f; return false; }
            enter = ndot / vdot;
            return enter > 0f;
        }
    }
}
