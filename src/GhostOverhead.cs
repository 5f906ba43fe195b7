using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Life;
using SoulstoneCoop.Net;
using SoulstoneCoop.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoulstoneCoop
{
    /// <summary>
    /// A name tag and health bar over each remote player's ghost, plus a minimap marker in the
    /// player's colour. One panel per slot, built under a root canvas of our own.
    /// </summary>
    public static partial class GhostOverhead
    {
        /// <summary>The local player's colour: a calm bright green.</summary>
        internal static readonly Color AllyColor = new Color(0.35f, 1f, 0.5f, 1f);
        private static readonly Color DownColor = new Color(0.95f, 0.35f, 0.3f, 1f);

        /// <summary>A colour per player slot. Local is the ally green, remotes each their own.</summary>
        private static readonly Color[] SlotColors = {
            AllyColor,                          // Local
            new Color(0.35f, 0.8f, 1f, 1f),    // Skyblue
            new Color(1f, 0.85f, 0.3f, 1f),    // Gold
            new Color(1f, 0.5f, 0.85f, 1f),    // Pink
            new Color(1f, 0.6f, 0.25f, 1f),    // Orange
            new Color(0.72f, 0.55f, 1f, 1f),   // Lavender
            new Color(0.6f, 1f, 0.95f, 1f),    // Aqua
            new Color(0.92f, 0.92f, 0.92f, 1f) // White
        };
        /// <summary>
        /// Slot 0 is the local player; any slot past the end of the table falls back to the ally
        /// green instead of throwing.
        /// </summary>
        internal static Color ColorFor(byte slot) =>
            slot < SlotColors.Length ? SlotColors[slot] : AllyColor;

        private const int MaxChars = 24;
        private const float NameSize = 26f;
        private const float BarWidth = 130f;
        private const float BarHeight = 14f;

        private sealed class View
        {
            public byte Slot;
            public RectTransform Panel;
            public TextMeshProUGUI Name;
            public GameObject Bar;
            public RectTransform Fill;
            public Image FillImage;
            public IntPtr GhostPtr;
            public bool Visible;
            public string ShownName = "";
            public float Height = 2.6f;
            /// <summary>The marker's id in the MinimapManager, removed when the player leaves.</summary>
            public int IconId = -1;
            /// <summary>The ghost the icon was added for.</summary>
            public IntPtr IconGhostPtr;
            /// <summary>The run the icon was added in; it is only removed from the manager while
            /// that run is still the current one.</summary>
            public float IconRunStart;
            /// <summary>The marker's tinted images, restored to white when the icon is removed.</summary>
            public List<Image> TintedImages;
            public float TintTimer;
        }

        private static GameObject _root;
        private static bool _buildFailed;
        private static TMP_FontAsset _font;
        private static Sprite _allySprite;
        private static readonly Dictionary<byte, View> Views = new Dictionary<byte, View>();
        private static bool _hooked;
        private static float _telemetryTimer;

        private static void EnsureHooked()
        {
            if (_hooked)
            {
                return;
            }
            _hooked = true;
            // The handler is added only once because of _hooked. The view leaves the dictionary
            // first, then loses its minimap icon, then its panel object.
            Players.Left += slot =>
            {
                if (!Views.TryGetValue(slot, out var v))
                {
                    return;
                }
                Views.Remove(slot);
                RemoveIcon(v);
                if (v.Panel != null)
                {
                    UnityEngine.Object.Destroy(v.Panel.gameObject);
                }
            };
        }

        private static View ViewOf(byte slot)
        {
            if (Views.TryGetValue(slot, out var v))
            {
                return v;
            }
            // The view is stored before its panel is built, so a build that fails is not retried
            // on every later ViewOf call for that slot.
            v = new View { Slot = slot };
            Views[slot] = v;
            BuildPanel(v);
            return v;
        }

        /// <summary>Binds the overhead of a slot to its ghost, drawn the given height above the
        /// ghost's root.</summary>
        public static void Attach(byte slot, GameObject ghost, float height)
        {
            EnsureHooked();
            EnsureRoot();
            var v = ViewOf(slot);
            v.GhostPtr = ghost.Pointer;
            v.Height = height;
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][hpbar] Overhead follows ghost {slot} {height:0.0} above its root " +
                                     $"(name '{CoopSession.NameOf(slot)}', ui={v.Panel != null}).");
        }

        /// <summary>Keeps the overheads following and their values current; called from the tick.</summary>
        public static void Tick(float unscaledDeltaTime)
        {
            EnsureHooked();
            if (_locVersion != Ui.Loc.Version)
            {
                ApplyLanguage();
            }
            foreach (var remote in CoopSession.Remotes)
            {
                var ghost = remote.Ghost;
                // A remote with no ghost gets a view only if it already had one. A view that
                // exists keeps being updated with a null ghost.
                if (ghost == null && !Views.ContainsKey(remote.Slot))
                {
                    continue;
                }
                var v = ViewOf(remote.Slot);
                // The icon and the overhead each have their own try, so a failing minimap icon
                // never hides the name tag, and the reverse.
                try { UpdateMinimapIcon(v, ghost); } catch (Exception e)
                {
                    _iconFailed = true;
                    Plugin.StaticLog.LogWarning($"[SoulstoneCoop][hpbar] Minimap icon disabled: {e.Message}");
                }
                try { UpdateOverhead(v, ghost); } catch (Exception e)
                {
                    Plugin.StaticLog.LogWarning($"[SoulstoneCoop][hpbar] Overhead tick ({remote.Slot}): {e.Message}");
                    // Hides the panel after a failed update so a stale bar is not left on screen.
                    SetVisible(v, false);
                }
            }
            _telemetryTimer += unscaledDeltaTime;
            // Counts unscaled seconds, so it keeps going while the game is paused. Any time past 5
            // s is dropped on reset, and nothing is logged while there are no views.
            if (_telemetryTimer >= 5f)
            {
                _telemetryTimer = 0f;
                if (Views.Count > 0)
                {
                    var lines = new List<string>();
                    foreach (var v in Views.Values)
                    {
                        var health = PartnerHealth.Of(v.Slot);
                        lines.Add($"{v.Slot}: hp={health.Health:F0}/{health.MaxHealth:F0} known={health.Known} down={health.Down} shown={v.Visible} icon={v.IconId}");
                    }
                    Plugin.StaticLog.LogInfo($"[SoulstoneCoop][hpbar] {string.Join(" | ", lines)} {PartnerHealth.TakeStats()}");
                }
            }
        }

        /// <summary>
        /// Starts at -1, so the first Tick applies the language unless Ui.Loc.Version is itself -1.
        /// </summary>
        private static int _locVersion = -1;

        private static void ApplyLanguage()
        {
            // The version is recorded even without a root. A root built later picks its font in
            // EnsureRoot instead.
            _locVersion = Ui.Loc.Version;
            if (_root == null)
            {
                return;
            }
            var asset = FindFont();
            // Fonts are compared by native pointer. A missing font or the same font leaves every
            // panel as it is.
            if (asset == null || (_font != null && asset.Pointer == _font.Pointer))
            {
                return;
            }
            _font = asset;
            // Whole panels are rebuilt so the outline and underlay on each text's material are set
            // up again for the new font.
            foreach (var v in Views.Values)
            {
                if (v.Panel != null)
                {
                    UnityEngine.Object.Destroy(v.Panel.gameObject);
                }
                v.Panel = null;
                v.Name = null;
                // Cleared because the rebuilt text starts empty.
                v.ShownName = "";
                BuildPanel(v);
            }
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][hpbar] Name tags rebuilt with font {asset.name}.");
            Ui.Loc.CheckGlyphs(asset, "name tag");
        }

        /// <summary>Places the panel above the ghost's head and shows its name and health; hidden
        /// while there is no ghost, no camera, or the head is behind the camera.</summary>
        private static void UpdateOverhead(View v, GameObject ghost)
        {
            // Only the ghost the view was attached to is followed, since the height was measured
            // on that body.
            if (v.Panel == null || ghost == null || ghost.Pointer != v.GhostPtr)
            {
                SetVisible(v, false);
                return;
            }
            var cam = FindCamera();
            if (cam == null)
            {
                SetVisible(v, false);
                return;
            }
            Vector3 sp = cam.WorldToScreenPoint(ghost.transform.position + Vector3.up * v.Height);
            // A head behind the camera would project to a mirrored point.
            if (sp.z <= 0f)
            {
                SetVisible(v, false);
                return;
            }
            // Rounded to whole pixels so the text doesn't land between pixels.
            v.Panel.position = new Vector3(Mathf.Round(sp.x), Mathf.Round(sp.y), 0f);

            string name = CoopSession.NameOf(v.Slot);
            // For example, a 30-character name becomes its first 21 characters plus "...".
            if (name.Length > MaxChars)
            {
                name = name.Substring(0, MaxChars - 3) + "...";
            }
            // Assigned only on a change, so the text isn't rebuilt every frame.
            if (v.ShownName != name)
            {
                v.Name.text = name;
                v.ShownName = name;
            }

            // The bar waits for the partner's first health report.
            var health = PartnerHealth.Of(v.Slot);
            if (v.Bar.activeSelf != health.Known)
            {
                v.Bar.SetActive(health.Known);
            }
            if (health.Known)
            {
                // The fill keeps its left edge: 126 wide at full health, 0 at none.
                v.Fill.sizeDelta = new Vector2((BarWidth - 4f) * health.Fraction, BarHeight - 4f);
                v.FillImage.color = health.Down ? DownColor : _allySprite != null ? Color.white : ColorFor(v.Slot);
            }
            SetVisible(v, true);
        }

        private static void SetVisible(View v, bool on)
        {
            v.Visible = on;
            // SetActive is called only on a change. Visible is recorded even when there is no
            // panel.
            if (v.Panel != null && v.Panel.gameObject.activeSelf != on)
            {
                v.Panel.gameObject.SetActive(on);
            }
        }

        private static void EnsureRoot()
        {
            // A failed build is final for the session; it is not retried each tick.
            if (_root != null || _buildFailed)
            {
                return;
            }
            try
            {
                _root = new GameObject("SoulstoneCoop_Overhead");
                // The root outlives scene loads, and the panels stay parented under it.
                UnityEngine.Object.DontDestroyOnLoad(_root);
                var canvas = _root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A negative order draws the tags beneath overlay canvases that have a higher
                // sorting order.
                canvas.sortingOrder = -100;
                var scaler = _root.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                // Half width, half height matching against 1920x1080: at 3840x2160 the scale is 2,
                // so the 130-unit bar shows 260 pixels wide.
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.matchWidthOrHeight = 0.5f;
                // The font and ally sprite are looked up only here. Later, only the font is
                // refreshed, through ApplyLanguage.
                _font = FindFont();
                _allySprite = FindAllyBarSprite();
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][hpbar] Overhead UI built (font={(_font != null ? _font.name : "TMP default")}, " +
                    $"ally sprite={(_allySprite != null ? _allySprite.name : "none, flat color")}).");
            }
            catch (Exception e)
            {
                _buildFailed = true;
                Plugin.StaticLog.LogError($"[SoulstoneCoop][hpbar] Overhead UI could not be built (the ghosts go without name/bar): {e}");
                // Destroys a partly built root so that no half-set-up canvas is left behind.
                if (_root != null)
                {
                    UnityEngine.Object.Destroy(_root);
                }
                _root = null;
            }
        }

        private static void BuildPanel(View v)
        {
            EnsureRoot();
            // With no root the view keeps a null Panel, and the other code checks for that.
            if (_root == null)
            {
                return;
            }
            try
            {
                var panelRect = MakeRect(_root.transform, $"Panel{v.Slot}");
                panelRect.sizeDelta = new Vector2(320f, 60f);
                panelRect.pivot = new Vector2(0.5f, 0f);

                var nameRect = MakeRect(panelRect, "Name");
                nameRect.anchorMin = nameRect.anchorMax = new Vector2(0.5f, 0f);
                nameRect.pivot = new Vector2(0.5f, 0f);
                // The pivot is at the bottom: the bar spans 0 to 14 and the name spans 18 to 52
                // inside the 60-high panel, leaving a 4-unit gap.
                nameRect.anchoredPosition = new Vector2(0f, 18f);
                nameRect.sizeDelta = new Vector2(320f, 34f);
                var text = nameRect.gameObject.AddComponent<TextMeshProUGUI>();
                if (_font != null)
                {
                    text.font = _font;
                }
                text.fontSize = NameSize;
                text.fontStyle = FontStyles.Bold;
                text.alignment = TextAlignmentOptions.Bottom;
                text.enableWordWrapping = false;
                // Off so that angle brackets in a player's name show as typed instead of acting as
                // markup.
                text.richText = false;
                text.raycastTarget = false;
                text.color = ColorFor(v.Slot);
                // An outline plus a soft drop shadow, so the tag reads at a glance against bright
                // decorations and in the White player colour too.
                try
                {
                    text.outlineWidth = 0.3f;
                    text.outlineColor = new Color32(0, 0, 0, 255);
                    // In TextMeshPro, reading fontMaterial gives this text its own material
                    // instance, so the underlay touches only this tag.
                    var mat = text.fontMaterial;
                    mat.EnableKeyword("UNDERLAY_ON");
                    mat.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, 0.8f));
                    mat.SetFloat("_UnderlayOffsetX", 0.6f);
                    mat.SetFloat("_UnderlayOffsetY", -0.6f);
                    mat.SetFloat("_UnderlaySoftness", 0.3f);
                }
                catch (Exception e)
                {
                    Plugin.StaticLog.LogWarning($"[SoulstoneCoop][hpbar] Name outline/shadow: {e.Message}");
                }
                v.Name = text;

                var barRect = MakeRect(panelRect, "HealthBar");
                barRect.anchorMin = barRect.anchorMax = new Vector2(0.5f, 0f);
                barRect.pivot = new Vector2(0.5f, 0f);
                barRect.anchoredPosition = Vector2.zero;
                barRect.sizeDelta = new Vector2(BarWidth, BarHeight);
                var back = barRect.gameObject.AddComponent<Image>();
                back.color = new Color(0f, 0f, 0f, 0.8f);
                back.raycastTarget = false;

                var fillRect = MakeRect(barRect, "Fill");
                fillRect.anchorMin = fillRect.anchorMax = new Vector2(0f, 0.5f);
                // Anchored and pivoted on the left, so a narrower width keeps the left edge fixed.
                fillRect.pivot = new Vector2(0f, 0.5f);
                fillRect.anchoredPosition = new Vector2(2f, 0f);
                // The fill is inset 2 on every side: 126x10 inside the 130x14 back.
                fillRect.sizeDelta = new Vector2(BarWidth - 4f, BarHeight - 4f);
                var fill = fillRect.gameObject.AddComponent<Image>();
                fill.raycastTarget = false;
                if (_allySprite != null)
                {
                    fill.sprite = _allySprite;
                    // Sliced only when the sprite has borders, so its corners keep their shape.
                    fill.type = _allySprite.border.sqrMagnitude > 0f ? Image.Type.Sliced : Image.Type.Simple;
                }
                // White leaves the game sprite's own colours; without a sprite the fill is the
                // flat slot colour.
                fill.color = _allySprite != null ? Color.white : ColorFor(v.Slot);
                v.Fill = fillRect;
                v.FillImage = fill;
                v.Bar = barRect.gameObject;
                // Both the bar and the panel start hidden until an update shows them.
                v.Bar.SetActive(false);

                panelRect.gameObject.SetActive(false);
                // Panel is set only once the build has finished, so a view whose build threw keeps
                // a null Panel.
                v.Panel = panelRect;
            }
            catch (Exception e)
            {
                Plugin.StaticLog.LogError($"[SoulstoneCoop][hpbar] Overhead panel for slot {v.Slot} could not be built: {e}");
            }
        }

        private static RectTransform MakeRect(Transform parent, string name)
        {
            var go = new GameObject(name);
            var rect = go.AddComponent<RectTransform>();
            // False keeps the local layout values instead of carrying over a world position.
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>The game's font for the tags: the UI's own pick first, else any live text's
        /// font, else TMP's default.</summary>
        private static TMP_FontAsset FindFont()
        {
            var picked = CoopUi.GameFont;
            if (picked != null)
            {
                return picked;
            }
            try
            {
                // Includes inactive objects. The first text with a font wins, and any failure
                // falls through to TMP's default.
                foreach (var t in UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>(true))
                {
                    if (t != null && t.font != null)
                    {
                        return t.font;
                    }
                }
            }
            catch
            {
            }
            return TMP_Settings.defaultFontAsset;
        }

        private static float _camSearchTimer;

        private static bool _iconFailed;


        private static Camera _gameCam;
        private static Camera FindCamera()
        {
            if (_gameCam != null && _gameCam.isActiveAndEnabled)
            {
                return _gameCam;
            }
            // Searches are throttled to once every 2 s of unscaled time. Between searches, or when
            // one finds nothing, Camera.main is used.
            _camSearchTimer -= Time.unscaledDeltaTime;
            if (_camSearchTimer <= 0f)
            {
                _camSearchTimer = 2f;
                try
                {
                    var mgr = UnityEngine.Object.FindObjectOfType<OverheadHealthBarPanelManager>();
                    _gameCam = mgr != null ? mgr.GameplayCamera : null;
                }
                catch
                {
                    _gameCam = null;
                }
                if (_gameCam != null)
                {
                    return _gameCam;
                }
            }
            // Fall back to whatever marks itself main.
            return Camera.main;
        }

        /// <summary>The game's own ally health bar sprite, so the overheads look like the game's.</summary>
        private static Sprite FindAllyBarSprite()
        {
            try
            {
                var mgr = UnityEngine.Object.FindObjectOfType<OverheadHealthBarPanelManager>(true);
                return mgr != null ? mgr.AllyHealthBarSprite : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Keeps one minimap marker on the ghost: added for a new ghost in the current
        /// run, removed when the ghost is gone or replaced, then tinted.</summary>
        private static void UpdateMinimapIcon(View v, GameObject ghost)
        {
            // After one failure the markers stay off for the session; the name tags go on.
            if (_iconFailed)
            {
                return;
            }
            // A marker of a ghost that is gone, was rebuilt, or belongs to an earlier run goes
            // first. RemoveIcon itself skips the manager when the run is over.
            if (v.IconId >= 0 && (ghost == null || ghost.Pointer != v.IconGhostPtr
                                  || !Mathf.Approximately(v.IconRunStart, CoopSession.LocalRunStartTime)))
            {
                RemoveIcon(v);
            }
            if (ghost == null || !GameManagerUtil.HasGameManager)
            {
                return;
            }
            if (v.IconId < 0)
            {
                v.IconId = MinimapManager.RequestIcon(MinimapIconType.Enemy, ghost.transform, ghost.transform.position);
                v.IconGhostPtr = ghost.Pointer;
                v.IconRunStart = CoopSession.LocalRunStartTime;
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][hpbar] Minimap icon {v.IconId} added for slot {v.Slot}.");
            }
            TintIcon(v);
        }

        private static void RemoveIcon(View v)
        {
            if (v.IconId < 0)
            {
                return;
            }
            UntintIcon(v);
            // Only while the run the icon was added in is live.
            var sameRun = Mathf.Approximately(v.IconRunStart, CoopSession.LocalRunStartTime);
            try
            {
                if (sameRun && GameManagerUtil.HasGameManager)
                {
                    MinimapManager.RequestRemoveIcon(v.IconId);
                }
            }
            catch (Exception e)
            {
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop][hpbar] Removing minimap icon {v.IconId}: {e.Message}");
            }
            // The id is cleared even when removal was skipped or threw, so it is never removed
            // twice.
            v.IconId = -1;
            v.IconGhostPtr = IntPtr.Zero;
        }

        /// <summary>Recolours the marker in the player's colour once the manager lists it as
        /// enabled; retried every half second until it is found.</summary>
        private static void TintIcon(View v)
        {
            if (v.TintedImages != null)
            {
                return;
            }
            // TintTimer starts at 0, so the first search runs at once and later ones are 0.5 s
            // apart.
            v.TintTimer -= Time.unscaledDeltaTime;
            if (v.TintTimer > 0f)
            {
                return;
            }
            v.TintTimer = 0.5f;
            var items = MinimapManager._items;
            if (items == null)
            {
                return;
            }
            var arr = items._elements;
            // Count limits the loop to live entries of the list's backing array. The Min guards
            // against an array shorter than Count.
            int n = Mathf.Min(items.Count, arr != null ? arr.Length : 0);
            for (int i = 0; i < n; i++)
            {
                var item = arr[i];
                if (item == null || item.ItemId != v.IconId || item.State != MinimapItemState.Enabled || item.References == null)
                {
                    continue;
                }
                var color = ColorFor(v.Slot);
                // A non-null list marks the icon as tinted, even with zero images, which stops
                // further searches.
                v.TintedImages = new List<Image>();
                foreach (var image in item.References.GetComponentsInChildren<Image>(true))
                {
                    image.color = color;
                    v.TintedImages.Add(image);
                }
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][hpbar] Minimap icon {v.IconId} of slot {v.Slot} tinted ({v.TintedImages.Count} images).");
                return;
            }
        }

        /// <summary>Puts a marker's images back to stock white.</summary>
        private static void UntintIcon(View v)
        {
            if (v.TintedImages != null)
            {
                foreach (var image in v.TintedImages)
                {
                    if (image != null)
                    {
                        image.color = Color.white;
                    }
                }
            }
            // Nulling the list and zeroing the timer let a new icon be tinted on the next call.
            v.TintedImages = null;
            v.TintTimer = 0f;
        }

        /// <summary>Test hook: the overhead per slot (icon id, tint count).</summary>
        internal static string TestInfo(string[] args) => string.Join(" ",
            Views.Values.Select(v => $"slot{v.Slot}:icon={v.IconId}:tinted={(v.TintedImages != null ? v.TintedImages.Count : -1)}"));
    }
}
