// Stand-in for UnityEngine.UI's graphics and canvas helpers (com.unity.ugui): Graphic, Image,
// CanvasScaler, GraphicRaycaster, the layout components and mesh effects. They store what they are
// given; drawing and automatic layout do nothing. CanvasScaler works out the canvas's scale as Unity
// does, and GraphicRaycaster finds the raycast targets under a screen point.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1 }

    public class RectOffset : Il2CppSystem.Object
    {
        public RectOffset() { }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        protected Graphic() { }
        protected Graphic(IntPtr pointer) : base(pointer) { }

        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>
        /// Unity's Graphic requires a CanvasRenderer, so one is already on the object. This stub
        /// adds one only the first time the property is read.
        /// </summary>
        public CanvasRenderer canvasRenderer => gameObject.GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();

        /// <summary>The nearest canvas above (or on) the graphic.</summary>
        public Canvas canvas
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    var c = t.gameObject.GetComponent<Canvas>();
                    if (c != null && c.enabled) return c;
                }
                return null;
            }
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        protected MaskableGraphic() { }
        protected MaskableGraphic(IntPtr pointer) : base(pointer) { }
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1 }

        public Image() { }
        public Image(IntPtr pointer) : base(pointer) { }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float fillAmount { get; set; } = 1f;
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        public CanvasScaler() { }
        public CanvasScaler(IntPtr pointer) : base(pointer) { }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;

        /// <summary>The scale Unity gives the canvas for the current screen size.</summary>
        internal float ScaleFactorFor(Canvas canvas)
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            var res = referenceResolution;
            if (res.x <= 0 || res.y <= 0) return 1f;
            float w = Screen.width, h = Screen.height;
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand: return Mathf.Min(w / res.x, h / res.y);
                case ScreenMatchMode.Shrink: return Mathf.Max(w / res.x, h / res.y);
                default:
                    float lw = MathF.Log2(w / res.x), lh = MathF.Log2(h / res.y);
                    return MathF.Pow(2f, Mathf.Lerp(lw, lh, matchWidthOrHeight));
            }
        }
    }

    /// <summary>Finds the canvas's raycast targets under a screen point.</summary>
    public class GraphicRaycaster : BaseRaycaster
    {
        public GraphicRaycaster() { }
        public GraphicRaycaster(IntPtr pointer) : base(pointer) { }

        private Canvas Canvas => gameObject.GetComponent<Canvas>();
        private Camera EventCamera => Canvas != null ? Canvas.ScreenCamera : null;

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var canvas = Canvas;
            if (canvas == null || !canvas.isActiveAndEnabled) return;
            var cam = EventCamera;
            var graphics = gameObject.GetComponentsInChildren<Graphic>(false).ToList();
            // Hits keep hierarchy order, with depth set to the loop index. Unity instead sorts its
            // hits so that the graphic drawn on top comes first.
            for (int i = 0; i < graphics.Count; i++)
            {
                var g = graphics[i];
                if (!g.isActiveAndEnabled || !g.raycastTarget || g.canvas == null || g.canvas.rootCanvas != canvas.rootCanvas) continue;
                if (!BlocksRaycasts(g.transform)) continue;
                var rt = g.rectTransform;
                if (rt == null || !RectTransformUtility.RectangleContainsScreenPoint(rt, eventData.position, cam)) continue;
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = g.gameObject,
                    module = this,
                    depth = i,
                    sortingOrder = canvas.sortingOrder,
                    index = resultAppendList.Count,
                });
            }
        }

        // A CanvasGroup above with blocksRaycasts off hides the graphic from raycasts.
        private static bool BlocksRaycasts(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                var group = t.gameObject.GetComponent<CanvasGroup>();
                if (group != null && group.enabled)
                {
                    if (!group.blocksRaycasts) return false;
                    if (group.ignoreParentGroups) return true;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Clips nothing and filters no raycast here. In Unity a point outside the mask's rect keeps
    /// the graphics beneath it from being hit; Mask behaves the same way in Unity.
    /// </summary>
    public class RectMask2D : UIBehaviour
    {
        public RectMask2D() { }
        public RectMask2D(IntPtr pointer) : base(pointer) { }
    }

    public class RawImage : MaskableGraphic
    {
        public RawImage() { }
        public RawImage(IntPtr pointer) : base(pointer) { }

        public Texture texture { get; set; }
    }

    public class Mask : UIBehaviour
    {
        public Mask() { }
        public Mask(IntPtr pointer) : base(pointer) { }

        public bool showMaskGraphic { get; set; } = true;
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        protected BaseMeshEffect() { }
        protected BaseMeshEffect(IntPtr pointer) : base(pointer) { }
    }

    public class Shadow : BaseMeshEffect
    {
        public Shadow() { }
        public Shadow(IntPtr pointer) : base(pointer) { }
        public Color effectColor { get; set; } = new(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new(1f, -1f);
    }

    public class Outline : Shadow
    {
        public Outline() { }
        public Outline(IntPtr pointer) : base(pointer) { }
    }

    public class LayoutElement : UIBehaviour
    {
        public LayoutElement() { }
        public LayoutElement(IntPtr pointer) : base(pointer) { }
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
    }

    /// <summary>
    /// Positions and sizes no children here; they keep whatever rects they were given. Unity's
    /// layout groups arrange their children.
    /// </summary>
    public abstract class LayoutGroup : UIBehaviour
    {
        protected LayoutGroup() { }
        protected LayoutGroup(IntPtr pointer) : base(pointer) { }
        public RectOffset padding { get; set; } = new();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        protected HorizontalOrVerticalLayoutGroup() { }
        protected HorizontalOrVerticalLayoutGroup(IntPtr pointer) : base(pointer) { }
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public HorizontalLayoutGroup() { }
        public HorizontalLayoutGroup(IntPtr pointer) : base(pointer) { }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public VerticalLayoutGroup() { }
        public VerticalLayoutGroup(IntPtr pointer) : base(pointer) { }
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, PreferredSize = 2 }
        public ContentSizeFitter() { }
        public ContentSizeFitter(IntPtr pointer) : base(pointer) { }
        public FitMode verticalFit { get; set; }
    }
}
