using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SoulstoneCoop.Net;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.UI;

namespace SoulstoneCoop.Ui;

/// <summary>
/// The co-op level-up popup: shown small, a step above the HUD, fully opaque on mouse hover,
/// restored as soon as it is no longer displayed.
/// </summary>
public static partial class LevelUpOverlay
{
    internal static ConfigEntry<float> Scale;
    internal static ConfigEntry<float> Opacity;
    internal static ConfigEntry<LevelUpOverlayPosition> Position;

    private static bool _visual;
    private static bool _input;
    private static bool _minimized;
    private static bool _treeLogged;
    private static bool _hovered;

    // Two panels reach down into the bottom-left HUD — the level-up menu and the skill swap that
    // hangs under it — so each is kept above the measured HUD on its own.
    private static readonly Target PopupTarget = new("popup");
    private static readonly Target ReplaceTarget = new("skill swap");
    private static readonly List<RectTransform> Content = new();
    private static readonly List<RectTransform> Cards = new();
    private static readonly List<RectTransform> ReplaceContent = new();

    private const float MarginFraction = 0.02f;
    private const float CharacterClearance = 0.08f;
    /// <summary>
    /// A shared corner buffer for Bounds and BoundsIn, reused instead of allocated on every call.
    /// Each caller reads it fully before the next call.
    /// </summary>
    private static readonly Il2CppStructArray<Vector3> Corners = new(4);

    // UI actions muted while the popup has its own keys; switched back on when it lets go.
    private static readonly List<InputAction> OffUi = new();
    // Gameplay actions on the popup's own keys (and on the select / pause keys), muted while the
    // popup holds the input.
    private static readonly List<InputAction> OffGameplay = new();
    // The mouse buttons of the map, muted while the cursor is on the panel (the click belongs
    // to the popup then) and back on the gameplay once it leaves.
    private static readonly List<InputAction> HoverActions = new();
    private static readonly List<InputAction> OffHover = new();
    // The popup's own actions, muted while the popup is tabbed away.
    private static readonly List<InputAction> OffMinimized = new();
    private static InputManager _im;
    private static bool _hudLogged;

    /// <summary>
    /// True while the overlay is up.
    /// </summary>
    public static bool Visible => _visual;

    /// <summary>
    /// The banner line while the overlay is up: the waiting level-ups while it is hidden, or the
    /// gamepad hint; null otherwise.
    /// </summary>
    public static string BannerText { get; private set; }

    /// <summary>
    /// The compact popup's vertical span on screen, in pixels (bottom, top), or null when
    /// it is not on screen. Kept up to date by ApplyVisuals.
    /// </summary>
    public static Vector2? PanelScreenSpan { get; private set; }

    // Scale of the card highlighted with a gamepad.
    private const float CardBump = 1.08f;
    private static Transform _bumped;
    private static Vector3 _bumpedBase;
    private static bool _gamepad;
    private static bool _padSelected;
    private static InputAction _padActConfirm, _padActReroll, _padActBanish, _padActLock, _padActSkip;
    private static readonly List<ButtonControl> PadConfirm = new();
    private static readonly List<ButtonControl> PadReroll = new();
    private static readonly List<ButtonControl> PadBanish = new();
    private static readonly List<ButtonControl> PadLock = new();
    private static readonly List<ButtonControl> PadSkip = new();
    private static readonly List<InputAction> PadGameplay = new();
    private static readonly List<InputAction> OffPad = new();
    /// <summary>
    /// NaN marks the HUD top as not yet measured.
    /// </summary>
    private static float _hudTop = float.NaN;
    private static float _hudMeasuredAt = -10f;
    private static string _hudFrom = "";
    // A pad reconnecting gets a new id — take the bindings again.
    private static int _padId = -1;

    // The keys the popup itself picks with.
    private static readonly string[] ReservedPaths =
    {
        "/Keyboard/1", "/Keyboard/2", "/Keyboard/3", "/Keyboard/4",
        "/Keyboard/numpad1", "/Keyboard/numpad2", "/Keyboard/numpad3", "/Keyboard/numpad4",
        "/Keyboard/tab",
    };
    /// <summary>
    /// -1 matches the fallback read in AfterUpdate, so a failing read never counts as a new deal.
    /// </summary>
    private static float _dealtAt = -1f;

    internal static void Bind(ConfigFile cfg)
    {
        Scale = cfg.Bind("Coop", "LevelUpOverlayScale", 0.6f,
            "Size of the compact level-up panel (1 = the game's size). It also shrinks to fit the screen width.");
        Opacity = cfg.Bind("Coop", "LevelUpOverlayOpacity", 0.8f,
            "Opacity of the compact level-up panel while the mouse is not over it (over it, it is fully opaque).");
        Position = cfg.Bind("Coop", "LevelUpPanelPosition", LevelUpOverlayPosition.Top,
            "Where the compact level-up panel sits: Top (upper middle, above your character), or Bottom / " +
            "BottomLeft / BottomRight (right above the health bar). It never goes under the HUD at the bottom " +
            "and shrinks to fit.");
    }

    /// <summary>
    /// A new run starts with the popup shown and no banner.
    /// </summary>
    internal static void ResetForRun()
    {
        _minimized = false;
        BannerText = null;
    }

    /// <summary>
    /// Before the game's own LevelUpPanelManager.Update of this frame: Tab (or D-pad down) hides or
    /// shows the popup, the number keys pick an option, and the gamepad moves the highlight and
    /// presses the panel's buttons.
    /// </summary>
    internal static void BeforeUpdate(LevelUpPanelManager panel, bool isPaused, bool endGame)
    {
        // Nothing is handled while the overlay is down, paused or at the end of the game.
        if (!_visual || isPaused || endGame) return;
        var kb = Keyboard.current;
        var pad = Gamepad.current;

        if ((kb != null && kb.tabKey.wasPressedThisFrame) ||
            (pad != null && pad.dpad.down.wasPressedThisFrame))
        {
            _minimized = !_minimized;
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][levelup] Overlay {(_minimized ? "hidden" : "shown")}.");
        }
        // While hidden only Tab / D-pad down is read; options cannot be picked blind.
        if (_minimized) return;

        if (kb != null)
        {
            // One option per frame; the lowest digit pressed wins.
            if (kb.digit1Key.wasPressedThisFrame || kb.numpad1Key.wasPressedThisFrame) Pick(panel, 0);
            else if (kb.digit2Key.wasPressedThisFrame || kb.numpad2Key.wasPressedThisFrame) Pick(panel, 1);
            else if (kb.digit3Key.wasPressedThisFrame || kb.numpad3Key.wasPressedThisFrame) Pick(panel, 2);
            else if (kb.digit4Key.wasPressedThisFrame || kb.numpad4Key.wasPressedThisFrame) Pick(panel, 3);
        }

        if (pad != null)
        {
            // One pad action per frame, checked in this order.
            if (pad.dpad.left.wasPressedThisFrame) MoveCursor(panel, -1);
            else if (pad.dpad.right.wasPressedThisFrame) MoveCursor(panel, +1);
            else if (pad.dpad.up.wasPressedThisFrame || Pressed(PadConfirm, _padActConfirm))
                Pick(panel, CursorIndex(panel));
            else if (Pressed(PadReroll, _padActReroll)) PanelButton(panel, "reroll", 0);
            else if (Pressed(PadBanish, _padActBanish)) PanelButton(panel, "banish", 1);
            else if (Pressed(PadLock, _padActLock)) PanelButton(panel, "lock", 2);
            else if (Pressed(PadSkip, _padActSkip)) PanelButton(panel, "skip", 3);
        }
    }

    private static bool Pressed(List<ButtonControl> buttons, InputAction native)
    {
        var any = false;
        foreach (var b in buttons) if (b != null && b.wasPressedThisFrame) { any = true; break; }
        if (!any) return false;
        // A pad button counts only when the game's own action for it did not fire this frame as
        // well, so one press is never handled twice. If reading the action throws, the raw buttons
        // decide.
        try { if (native != null && native.enabled && native.WasPressedThisFrame()) return false; }
        catch { /* without it, count what the buttons say */ }
        return true;
    }

    private static void PanelButton(LevelUpPanelManager panel, string what, int which)
    {
        try
        {
            switch (which)
            {
                case 0: panel.OnRerollPressed(); break;
                case 1: panel.OnBanishPressed(); break;
                case 2: panel.OnLockPressed(); break;
                default: panel.OnSkipPressed(); break;
            }
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][levelup] Pad: {what}.");
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][levelup] Pad {what}: {e.Message}");
        }
    }

    /// <summary>
    /// After the game's own Update: shows the compact overlay and takes the input while this
    /// player owns the popup, and gives both back otherwise.
    /// </summary>
    internal static void AfterUpdate(LevelUpPanelManager panel, bool isPaused, bool endGame)
    {
        var anim = panel.PowerUpAnimation;
        if (anim == null)
        {
            StopAll(popupStillOpen: false, mayReturnToGameplay: false);
            return;
        }
        var targetVisibility = anim.TargetVisibility;
        // A time above 0 or a target above 0 covers fading in, being shown and fading out alike.
        var popupWantsScreen = anim.CurrentTime > 0f || targetVisibility > 0f;

        // The overlay takes the popup only while the co-op policy hands it to this player.
        var groupOwns = false;
        // Because of short-circuiting, the policy is consulted only while the popup wants the
        // screen and the game is not over; groupOwns stays false otherwise.
        var overlayOwns = popupWantsScreen && !endGame && LevelUpPolicy.Decide(out groupOwns, out _) && groupOwns;

        if (overlayOwns)
            ApplyVisuals(panel, Mathf.Clamp01(anim.CurrentTime));
        else if (_visual)
            RestoreVisuals();

        // Which device the game currently takes input from.
        var padInput = false;
        try
        {
            padInput = MainUIManager.Instance != null && MainUIManager.Instance.InputManager != null &&
                       MainUIManager.Instance.InputManager.ActiveInputType == ActiveInputType.Gamepad;
        }
        catch { /* no input manager while one is starting up */ }
        _gamepad = padInput;

        // Input is taken only once the popup is fully shown, never while paused.
        if (overlayOwns && targetVisibility >= 1f && !isPaused && TimeUtil.PauseTime >= 0.001f)
        {
            // A pad whose device id has changed makes the collected controls stale. Input is
            // dropped with the popup treated as still open, and BeginInput below takes everything
            // again in the same frame.
            if (_input && PadId() != _padId)
            {
                Plugin.StaticLog.LogInfo("[SoulstoneCoop][levelup] Gamepad changed: input sorted out again.");
                EndInput(popupStillOpen: true, mayReturnToGameplay: false);
            }
            // BeginInput fails while the input manager or its maps are missing; _input then stays
            // false and it is retried on the next frame.
            if (!_input) { _input = BeginInput(panel); _padSelected = false; }
            if (_input) ApplyInput();
            // A newly dealt set of options starts the pad highlight over.
            float setUpAt = -1f;
            try { setUpAt = panel.TimeOptionsWereSetUp; } catch { /* holds the default */ }
            // TimeOptionsWereSetUp is compared exactly; any change means a new deal and a new pad
            // highlight. If reading it throws, -1 matches the initial _dealtAt, so no reset is
            // triggered.
            if (setUpAt != _dealtAt) { _dealtAt = setUpAt; _padSelected = false; }
            if (_input && _gamepad && !_minimized && !_padSelected)
            {
                _padSelected = true;
                MoveCursor(panel, 0);
            }
            if (!_gamepad) _padSelected = false;
        }
        else if (_input)
        {
            // Ownership ending while the popup is still fully shown leaves the gameplay map off.
            // Only a closed popup, outside pause and end of game, may hand control back to
            // gameplay.
            EndInput(popupStillOpen: targetVisibility >= 1f, mayReturnToGameplay: !isPaused && !endGame);
        }

        // The banner: how many level-ups wait while the popup is hidden, or the gamepad hint.
        var queued = 1;
        // At least one level-up is always reported, even when the request list is missing, empty
        // or throws.
        try { if (panel.PowerUpRequests != null) queued = panel.PowerUpRequests.Count; } catch { /* one in mind */ }
        queued = Mathf.Max(1, queued);
        BannerText = !_visual
            ? null
            : _minimized
                ? (padInput ? Texts.HiddenGamepad(queued) : Texts.HiddenKeyboard(queued))
                : (padInput ? Texts.GamepadHint(ConfirmName()) : null);
    }

    // The confirm button's short display name, falling back to the long one.
    private static string ConfirmName()
    {
        foreach (var b in PadConfirm)
        {
            try
            {
                if (b == null) continue;
                var n = b.shortDisplayName;
                if (string.IsNullOrEmpty(n)) n = b.displayName;
                if (!string.IsNullOrEmpty(n)) return n;
            }
            catch { /* try the next button */ }
        }
        // Used when no confirm button was found or none has a name.
        return "A";
    }

    private static void StopAll(bool popupStillOpen, bool mayReturnToGameplay)
    {
        if (_visual) RestoreVisuals();
        if (_input) EndInput(popupStillOpen, mayReturnToGameplay);
        BannerText = null;
    }

    private static void ApplyVisuals(LevelUpPanelManager panel, float fade)
    {
        var rt = panel.PowerUpAnimation.transform.TryCast<RectTransform>();
        var canvas = panel.Canvas != null ? panel.Canvas.rootCanvas : null;
        var canvasRt = canvas != null ? canvas.transform.TryCast<RectTransform>() : null;
        // Without both transforms nothing is placed and _visual stays as it was.
        if (rt == null || canvasRt == null) return;

        var firstFrame = !_visual;
        _visual = true;
        if (firstFrame && !_treeLogged)
        {
            _treeLogged = true;
            LogTree(rt);
        }

        // Panel alpha is 0 while hidden, 1 under the mouse, otherwise the configured opacity,
        // always times the fade-in. For example, opacity 0.8 at fade 0.5 gives 0.4. _hovered still
        // holds last frame's value here, since it is refreshed only after placement.
        var target = (_minimized ? 0f : (_hovered ? 1f : Mathf.Clamp01(Opacity.Value))) * fade;
        // A setting of 0.1 becomes 0.2; anything above 1 becomes 1.
        var scale = Mathf.Clamp(Scale.Value, 0.2f, 1f);

        var replaceAnim = panel.ReplaceSkillsAnimation;
        var replaceRt = replaceAnim != null ? replaceAnim.transform.TryCast<RectTransform>() : null;
        var replaceUp = replaceAnim != null && (replaceAnim.CurrentTime > 0f || replaceAnim.TargetVisibility > 0f);
        // A swap panel nested inside the popup moves with it, so its content joins the popup's
        // bounds and it gets no placement of its own.
        var replaceInside = replaceRt != null && replaceRt.IsChildOf(rt);

        // The highlighted card is shrunk back before the bounds are gathered, so its bump does not
        // enlarge the measured content; it is bumped again further down, after placement.
        UnbumpCard();

        Content.Clear();
        Cards.Clear();
        var items = panel.Items;
        if (items != null)
            for (var i = 0; i < items.Count; i++)
                AddContent(Cards, items[i] != null ? items[i].transform : null, rt);
        Content.AddRange(Cards);
        if (items != null)
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item == null) continue;
                AddContent(Content, item.IconRarity != null ? item.IconRarity.transform : null, rt);
                AddContent(Content, item.Icon != null ? item.Icon.transform : null, rt);
            }
        AddContent(Content, panel.SkipButton != null ? panel.SkipButton.transform : null, rt);
        AddContent(Content, panel.LockButton != null ? panel.LockButton.transform : null, rt);
        AddContent(Content, panel.BanishButton != null ? panel.BanishButton.transform : null, rt);
        AddContent(Content, panel.IgnoreActiveSkillsToggle != null ? panel.IgnoreActiveSkillsToggle.transform : null, rt);
        AddContent(Content, panel.RerollCount != null ? panel.RerollCount.transform : null, rt);
        AddContent(Content, panel.BanishCount != null ? panel.BanishCount.transform : null, rt);
        AddContent(Content, panel.LocksCount != null ? panel.LocksCount.transform : null, rt);
        AddContent(Content, panel.PowerUpSkillPointsLabel != null ? panel.PowerUpSkillPointsLabel.transform : null, rt);

        ReplaceContent.Clear();
        if (replaceUp)
        {
            var swaps = panel.ReplaceableSkillItems;
            if (swaps != null)
                for (var i = 0; i < swaps.Count; i++)
                    AddContent(ReplaceContent,
                        swaps[i] != null ? swaps[i].transform : null, replaceRt);
            AddContent(ReplaceContent,
                panel.ReplacingSkillItem != null ? panel.ReplacingSkillItem.transform : null, replaceRt);
            if (replaceInside) Content.AddRange(ReplaceContent);
        }

        // A fresh appearance drops the cached HUD top. HudTop only ever raises it, so without this
        // reset a tall HUD from an earlier popup would push every later one up.
        if (firstFrame) { _hudTop = float.NaN; _hudLogged = false; }
        var hud = HudTop(canvasRt, canvas);

        PopupTarget.Apply(rt, Content, Cards, canvasRt, scale, target, _minimized, fade >= 0.99f, null,
            hud, firstFrame);
        // The swap panel is placed against the popup's rectangle from this frame. The last
        // argument is true on the first frame it is handled (the target is not yet active).
        if (replaceUp && !replaceInside && replaceRt != null)
            ReplaceTarget.Apply(replaceRt, ReplaceContent, null, canvasRt, scale, target, _minimized,
                replaceAnim.CurrentTime >= 0.99f, PopupTarget.Placed, hud, !ReplaceTarget.Active);
        else if (ReplaceTarget.Active) ReplaceTarget.Restore();

        // With a pad the card the game highlights bumps.
        if (_gamepad && _input && !_minimized && panel.SkillToEquip == null && items != null)
        {
            var index = CursorIndex(panel);
            if (index >= 0 && index < items.Count && items[index] != null)
                BumpCard(items[index].transform);
        }

        var over = !_minimized && PointerOver(canvas, canvasRt);
        _hovered = over;
        // Span of the compact popup on screen, in pixels.
        PanelScreenSpan = null;
        if (!_minimized && PopupTarget.Placed.HasValue)
        {
            var span = PopupTarget.Placed.Value;
            // Screen-space overlay canvases need a null camera for this conversion.
            var cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            float yMin = RectTransformUtility.WorldToScreenPoint(cam,
                canvasRt.TransformPoint(new Vector3(span.center.x, span.yMin, 0f))).y;
            float yMax = RectTransformUtility.WorldToScreenPoint(cam,
                canvasRt.TransformPoint(new Vector3(span.center.x, span.yMax, 0f))).y;
            PanelScreenSpan = new Vector2(yMin, yMax);
        }
    }

    private static void RestoreVisuals()
    {
        _visual = false;
        _hovered = false;
        PanelScreenSpan = null;
        // The card is shrunk back before the panel's scale is restored.
        UnbumpCard();
        PopupTarget.Restore();
        ReplaceTarget.Restore();
    }

    private static void UnbumpCard()
    {
        if (_bumped == null) return;
        // The card may be destroyed with the popup; the field is cleared either way, so a dead
        // card is never touched twice.
        try { if (_bumped != null) _bumped.localScale = _bumpedBase; }
        catch { /* the card is gone */ }
        _bumped = null;
    }

    // The gamepad's highlighted card a little larger; UnbumpCard puts it back at its own scale.
    private static void BumpCard(Transform card)
    {
        _bumped = card;
        _bumpedBase = card.localScale;
        card.localScale = _bumpedBase * CardBump;
    }

    private static void AddContent(List<RectTransform> list, Transform t, RectTransform under)
    {
        // Only active transforms under the given panel count. A card moved elsewhere or switched
        // off does not stretch the bounds.
        if (t == null || under == null || !t.gameObject.activeInHierarchy || !t.IsChildOf(under)) return;
        var r = t.TryCast<RectTransform>();
        if (r != null) list.Add(r);
    }

    // Whether the mouse is over the placed popup or the placed skill swap panel.
    private static bool PointerOver(Canvas canvas, RectTransform canvasRt)
    {
        var mouse = Mouse.current;
        if (mouse == null) return false;
        var cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvasRt, mouse.position.ReadValue(), cam, out var local))
            return false;
        // The hover counts over either placed panel.
        return PopupTarget.Contains(local) || ReplaceTarget.Contains(local);
    }

    private static bool Bounds(List<RectTransform> rts, RectTransform canvasRt, out Rect bounds)
    {
        bounds = new Rect();
        var first = false;
        float minX = 0, minY = 0, maxX = 0, maxY = 0;
        foreach (var rt in rts)
        {
            if (rt == null) continue;
            rt.GetWorldCorners(Corners);
            for (var c = 0; c < 4; c++)
            {
                var p = canvasRt.InverseTransformPoint(Corners[c]);
                if (!first) { minX = maxX = p.x; minY = maxY = p.y; first = true; }
                else
                {
                    minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                    minY = Mathf.Min(minY, p.y); maxY = Mathf.Max(maxY, p.y);
                }
            }
        }
        if (first) bounds = Rect.MinMaxRect(minX, minY, maxX, maxY);
        // An empty list, or a union at most one unit wide or high, yields false.
        return first && bounds.width > 1f && bounds.height > 1f;
    }

    // The top of the HUD at the bottom of the screen, in canvas units, measured at most twice a
    // second. It only ever goes up while the overlay stays on screen.
    private static float HudTop(RectTransform canvasRt, Canvas canvas)
    {
        // Cached for half a second. NaN means nothing has been measured yet and forces a
        // measurement.
        if (!float.IsNaN(_hudTop) && Time.unscaledTime - _hudMeasuredAt < 0.5f) return _hudTop;
        _hudMeasuredAt = Time.unscaledTime;
        var screen = canvasRt.rect;
        var top = float.NaN;
        var from = "";
        try
        {
            var ui = GameManagerUtil.HasGameManager ? GameManagerUtil.GameplayUIManager : null;
            var gameplayPanel = ui != null ? ui.GameplayPanel : null;
            if (gameplayPanel != null)
            {
                var roots = new List<Transform>();
                void AddRoot(Component c)
                {
                    if (c != null && c.gameObject.activeInHierarchy) roots.Add(c.transform);
                }
                AddRoot(gameplayPanel.BottomHolder);
                AddRoot(gameplayPanel.PlayerHealthBarPanel);
                AddRoot(gameplayPanel.SkillBarPanelSurvivors);
                AddRoot(gameplayPanel.SkillBarPanel);
                AddRoot(gameplayPanel.ArtifactPowerPanel);
                AddRoot(gameplayPanel.LevelPanel);
                AddRoot(gameplayPanel.ExperiencePanel);

                var seen = new HashSet<nint>();
                foreach (var root in roots)
                    foreach (var g in root.GetComponentsInChildren<Graphic>(false))
                    {
                        // Roots can nest (BottomHolder may hold the others), so graphics are
                        // deduplicated by pointer. Nearly invisible ones (alpha under 0.05, own or
                        // inherited) do not count.
                        if (g == null || !seen.Add(g.Pointer) || !g.enabled || g.color.a < 0.05f) continue;
                        var cr = g.canvasRenderer;
                        if (cr == null || cr.GetInheritedAlpha() < 0.05f) continue;
                        if (!BoundsIn(g.rectTransform, g.canvas, canvasRt, canvas, out var r)) continue;
                        // Screen-wide bands are backgrounds, not HUD.
                        if (r.width >= screen.width * 0.9f && r.height >= screen.height * 0.15f) continue;
                        // Only graphics in the lower half count. With a canvas 1080 high centred
                        // on 0, anything centred above 0 or reaching above 108 is skipped.
                        if (r.center.y > screen.center.y || r.yMax > screen.center.y + screen.height * 0.1f) continue;
                        if (float.IsNaN(top) || r.yMax > top)
                        {
                            top = r.yMax;
                            from = root.name + "/" + g.name;
                        }
                    }
            }
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][levelup] Measuring the HUD: {e.Message}");
        }
        if (float.IsNaN(top))
        {
            // With a canvas 1080 high and yMin -540, the fallback top is -270.
            top = screen.yMin + screen.height * 0.25f;
            from = "fallback (quarter of the screen)";
        }
        // The HUD top only moves up, so a bar that briefly fades does not let the panel drop onto
        // the HUD. After the first log, only rises are logged.
        if (float.IsNaN(_hudTop) || top > _hudTop)
        {
            _hudTop = top;
            _hudFrom = from;
            if (_hudLogged)
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][levelup] HUD top went up to {top:F0} ({from}).");
        }
        if (!_hudLogged)
        {
            _hudLogged = true;
            Plugin.StaticLog.LogInfo(
                $"[SoulstoneCoop][levelup] HUD top at {_hudTop:F0} in canvas {screen.width:F0}x{screen.height:F0} " +
                $"(yMin {screen.yMin:F0}), from {_hudFrom}.");
        }
        return _hudTop;
    }

    // A graphic's rectangle on another canvas, in that canvas' local units.
    private static bool BoundsIn(RectTransform r, Canvas from, RectTransform canvasRt, Canvas to, out Rect bounds)
    {
        bounds = new Rect();
        var fromRoot = from != null ? from.rootCanvas : null;
        var fromCam = fromRoot == null || fromRoot.renderMode == RenderMode.ScreenSpaceOverlay ? null : fromRoot.worldCamera;
        var toCam = to.renderMode == RenderMode.ScreenSpaceOverlay ? null : to.worldCamera;
        r.GetWorldCorners(Corners);
        float minX = 0, minY = 0, maxX = 0, maxY = 0;
        for (var c = 0; c < 4; c++)
        {
            // HUD graphics may sit on another canvas with another camera, so each corner goes
            // through screen space into the target canvas. If any corner misses, the graphic is
            // rejected.
            var onScreen = RectTransformUtility.WorldToScreenPoint(fromCam, Corners[c]);
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRt, onScreen, toCam, out var p))
                return false;
            if (c == 0) { minX = maxX = p.x; minY = maxY = p.y; }
            else
            {
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minY = Mathf.Min(minY, p.y); maxY = Mathf.Max(maxY, p.y);
            }
        }
        bounds = Rect.MinMaxRect(minX, minY, maxX, maxY);
        return bounds.width > 1f && bounds.height > 1f;
    }

    internal static ButtonControl DebugPadReroll => PadReroll.Count > 0 ? PadReroll[0] : null;

    internal static void DebugDescribe()
    {
        var span = PopupTarget.Placed;
        var selected = "-";
        try
        {
            var es = EventSystem.current;
            var sel = es != null ? es.currentSelectedGameObject : null;
            selected = sel != null ? sel.transform.parent?.name + "/" + sel.name : "none";
        }
        catch { /* not found */ }
        Plugin.StaticLog.LogInfo(
            $"[SoulstoneCoop][levelup] Overlay now: visible={_visual} input={_input} gamepad={_gamepad} " +
            $"minimized={_minimized} HUD top {_hudTop:F0} ({_hudFrom}), popup placed " +
            $"{(span.HasValue ? span.Value.ToString() : "-")}, " +
            $"selected {selected}, pad confirm {PadConfirm.Count} reroll {PadReroll.Count} " +
            $"banish {PadBanish.Count} lock {PadLock.Count} skip {PadSkip.Count}, gameplay off on " +
            $"the pad: {Names(PadGameplay)}.");
    }

    // ---------- input ownership ----------

    private static bool BeginInput(LevelUpPanelManager panel)
    {
        OffUi.Clear();
        OffGameplay.Clear();
        HoverActions.Clear();
        OffHover.Clear();
        OffMinimized.Clear();
        ClearPad();
        // The id is taken even if the maps turn out missing, so the change check in AfterUpdate
        // stays quiet.
        _padId = PadId();
        _im = MainUIManager.Instance != null ? MainUIManager.Instance.InputManager : null;
        var im = _im;
        // Lists are already cleared here, so a failure leaves nothing muted.
        if (im == null || im.GameplayMap == null || im.UIMap == null) return false;

        // Every gameplay action by the control path it is bound to right now; mouse buttons
        // are kept apart for the hover.
        var byPath = new Dictionary<string, List<InputAction>>();
        // Controls are read as they are bound at this moment. A rebinding made later is picked up
        // only when input is taken again.
        var gm = im.GameplayMap;
        var acts = gm.actions;
        for (var i = 0; i < acts.Count; i++)
        {
            var a = acts[i];
            if (a == null) continue;
            var ctrls = a.controls;
            var overModifier = IsModifierCombo(ctrls);
            for (var c = 0; c < ctrls.Count; c++)
            {
                var path = ctrls[c] != null ? ctrls[c].path : null;
                if (string.IsNullOrEmpty(path)) continue;
                // The keyboard keys of a modifier combo (ctrl+… / alt+… / shift+…) do not count.
                if (overModifier && path.StartsWith("/Keyboard")) continue;
                // Mouse bindings never enter byPath, so they never count as clashing keys. Buttons
                // are muted only while hovering; pointer position is ignored.
                if (path.StartsWith("/Mouse"))
                {
                    if (IsMouseButton(path) && !HoverActions.Contains(a)) HoverActions.Add(a);
                    continue;
                }
                if (!byPath.TryGetValue(path, out var list)) byPath[path] = list = new List<InputAction>();
                if (!list.Contains(a)) list.Add(a);
            }
        }

        // Gameplay actions on the popup's own keys and on the D-pad go off.
        var paths = new HashSet<string>(ReservedPaths);
        var pad = Gamepad.current;
        if (pad != null)
            foreach (ButtonControl b in new ButtonControl[] { pad.dpad.up, pad.dpad.down, pad.dpad.left, pad.dpad.right })
                if (b != null && !string.IsNullOrEmpty(b.path)) paths.Add(b.path);
        foreach (var p in paths)
            if (byPath.TryGetValue(p, out var owners))
                foreach (var a in owners) AddOnce(OffGameplay, a);

        // UI actions on the popup's keys or on keys gameplay uses go off as well. For the select,
        // pause menu and cancel actions it is the other way round: the gameplay actions sharing
        // their keys go off.
        var pauseMenu = new HashSet<nint>();
        foreach (var a in new[] { im.SelectPowerup1, im.SelectPowerup2, im.SelectPowerup3,
                                  im.SelectPowerup4, im.SelectPowerup5, im.SelectPowerup6,
                                  im.SelectPowerup7, im.PauseMenuInputAction, im.CancelAction })
            if (a != null) pauseMenu.Add(a.Pointer);
        var uiActions = im.UIMap.actions;
        for (var i = 0; i < uiActions.Count; i++)
        {
            var a = uiActions[i];
            if (a == null) continue;
            var isMenu = pauseMenu.Contains(a.Pointer);
            var usesReserved = false;
            var ctrlsU = a.controls;
            for (var c = 0; c < ctrlsU.Count; c++)
            {
                var path = ctrlsU[c] != null ? ctrlsU[c].path : null;
                if (string.IsNullOrEmpty(path) || path.StartsWith("/Mouse")) continue;
                // Other UI actions go off when they use a reserved key or any key a gameplay
                // action also uses. Gameplay keeps priority, so moving stays possible with the
                // popup open.
                if (!isMenu && paths.Contains(path)) usesReserved = true;
                if (byPath.TryGetValue(path, out var owners))
                    if (isMenu)
                        foreach (var g in owners) AddOnce(OffGameplay, g);
                    else usesReserved = true;
            }
            if (usesReserved) AddOnce(OffUi, a);
        }

        // The actions behind the pad's confirm, reroll, banish, lock and skip buttons.
        _padActConfirm = im.SubmitAction;
        _padActReroll = GlyphAction(panel, im, "Reroll", im.RerollKey);
        _padActBanish = GlyphAction(panel, im, "Banish", im.BanishKey);
        _padActLock = GlyphAction(panel, im, "Lock", im.LockSkillKey);
        _padActSkip = GlyphAction(panel, im, "Skip", im.SkipKey);
        PadButtons(_padActConfirm, PadConfirm, byPath);
        PadButtons(_padActReroll, PadReroll, byPath);
        PadButtons(_padActBanish, PadBanish, byPath);
        PadButtons(_padActLock, PadLock, byPath);
        PadButtons(_padActSkip, PadSkip, byPath);
        Plugin.StaticLog.LogInfo(
            $"[SoulstoneCoop][levelup] Overlay input: moving allowed. UI off (clash with gameplay): " +
            $"{Names(OffUi)}. Gameplay off (option / pause keys): {Names(OffGameplay)}. Off while the mouse is over " +
            $"the panel: {Names(HoverActions)}. Pad buttons: confirm {Paths(PadConfirm)}, reroll {Name(_padActReroll)} " +
            $"{Paths(PadReroll)}, banish {Name(_padActBanish)} {Paths(PadBanish)}, " +
            $"lock {Name(_padActLock)} {Paths(PadLock)}, " +
            $"skip {Name(_padActSkip)} {Paths(PadSkip)}; gameplay off on them while the pad " +
            $"is in use: {Names(PadGameplay)}.");
        return true;
    }

    private static void PadButtons(InputAction action, List<ButtonControl> into,
        Dictionary<string, List<InputAction>> gameplayByPath)
    {
        if (action == null) return;
        var ctrls = action.controls;
        for (var c = 0; c < ctrls.Count; c++)
        {
            var ctrl = ctrls[c];
            if (ctrl == null || ctrl.device == null) continue;
            // Only gamepad controls count; keyboard bindings of these actions are left to the
            // game.
            if (ctrl.device.TryCast<Gamepad>() == null) continue;
            var button = ctrl.TryCast<ButtonControl>();
            if (button == null) continue;
            var path = button.path;
            // Stick directions can surface as button controls; they are left out so tilting a
            // stick never confirms or rerolls.
            if (path.Contains("Stick")) continue;
            into.Add(button);
            // Gameplay actions on the same pad button are collected so they can be muted while the
            // pad drives the popup.
            if (gameplayByPath.TryGetValue(path, out var owners))
                foreach (var a in owners) AddOnce(PadGameplay, a);
        }
    }

    // The action named by the panel's gamepad glyph for a button ("Reroll-Controller", …),
    // looked up in the UI map, then in the player actions; otherwise the fallback.
    private static InputAction GlyphAction(LevelUpPanelManager panel, InputManager im, string what, InputAction fallback)
    {
        try
        {
            foreach (var s in panel.GetComponentsInChildren<GamepadSpriteAdjuster>(true))
            {
                // Glyph objects are named like "Reroll-Controller"; their action names the button
                // the game shows.
                if (s == null || !s.gameObject.name.StartsWith(what + "-Controller")) continue;
                var name = s.Action;
                if (string.IsNullOrEmpty(name)) continue;
                var a = im.UIMap != null ? im.UIMap.FindAction(name, false) : null;
                if (a == null && im.PlayerActions != null) a = im.PlayerActions.FindAction(name, false);
                if (a != null) return a;
            }
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][levelup] Pad glyph for {what}: {e.Message}");
        }
        return fallback;
    }

    private static int PadId()
    {
        try { var p = Gamepad.current; return p != null ? p.deviceId : -1; }
        catch { return -1; }
    }

    private static void ClearPad()
    {
        PadConfirm.Clear();
        PadReroll.Clear();
        PadBanish.Clear();
        PadLock.Clear();
        PadSkip.Clear();
        PadGameplay.Clear();
        OffPad.Clear();
    }

    private static string Paths(List<ButtonControl> list)
    {
        if (list.Count == 0) return "none";
        var names = new List<string>(list.Count);
        foreach (var b in list)
            try { names.Add(b.path); } catch { /* gone */ }
        return string.Join(" ", names);
    }

    // Each frame: the gameplay map on, with the popup's keys and the clashing UI actions muted.
    private static void ApplyInput()
    {
        var im = _im;
        if (im == null) return;
        try
        {
            var gm = im.GameplayMap;
            // Re-applied every frame rather than once, so the gameplay map and any muted action
            // switched back on in between are set right again.
            if (gm != null && !gm.enabled) gm.Enable();
            foreach (var a in OffGameplay) if (a != null && a.enabled) a.Disable();
            foreach (var a in OffUi) if (a != null && a.enabled) a.Disable();

            // Mouse bindings are the popup's while the cursor is on it, the map's back
            // once it leaves.
            if (_hovered)
            {
                foreach (var a in HoverActions)
                    if (a != null && a.enabled) { a.Disable(); AddOnce(OffHover, a); }
            }
            else if (OffHover.Count > 0)
            {
                foreach (var a in OffHover)
                    if (a != null && !a.enabled && !OffGameplay.Contains(a)) a.Enable();
                OffHover.Clear();
            }

            // While the popup is tabbed away, its own actions are muted too.
            if (_minimized)
            {
                InputAction[] popupKeys =
                {
                    im.SelectPowerup1, im.SelectPowerup2, im.SelectPowerup3, im.SelectPowerup4, im.SelectPowerup5,
                    im.SelectPowerup6, im.SelectPowerup7, im.RerollKey, im.BanishKey, im.LockSkillKey,
                    im.SkipKey, im.FilterKey, im.SubmitAction, im.NavigationAction,
                };
                foreach (var a in popupKeys)
                    if (a != null && a.enabled) { a.Disable(); AddOnce(OffMinimized, a); }
            }
            else if (OffMinimized.Count > 0)
            {
                foreach (var a in OffMinimized)
                    if (a != null && !a.enabled && !OffUi.Contains(a)) a.Enable();
                OffMinimized.Clear();
            }

            // With a gamepad, gameplay actions on the popup's pad buttons go off; they come
            // back afterwards unless something else muted them.
            if (_gamepad && !_minimized)
            {
                foreach (var a in PadGameplay)
                    if (a != null && a.enabled) { a.Disable(); AddOnce(OffPad, a); }
            }
            else if (OffPad.Count > 0)
            {
                foreach (var a in OffPad)
                    if (a != null && !a.enabled && !OffGameplay.Contains(a) && !OffHover.Contains(a)) a.Enable();
                OffPad.Clear();
            }
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][levelup] Overlay input: {e.Message}");
        }
    }

    private static void EndInput(bool popupStillOpen, bool mayReturnToGameplay)
    {
        // State is cleared before anything can throw, and the lists are emptied in finally, so a
        // failed restore never leaves the overlay thinking it still owns input.
        _input = false;
        var im = _im;
        _im = null;
        try
        {
            if (im == null) return;
            // Switch back on what the overlay muted, in the maps that are on.
            var gm = im.GameplayMap;
            var um = im.UIMap;
            var gmOn = gm != null && gm.enabled;
            var umOn = um != null && um.enabled;
            // Actions are re-enabled only in maps that are on. In the Input System, enabling a
            // single action in a disabled map switches that action on by itself.
            foreach (var a in OffUi) if (a != null && umOn && !a.enabled) a.Enable();
            foreach (var a in OffMinimized) if (a != null && umOn && !a.enabled) a.Enable();
            foreach (var a in OffGameplay) if (a != null && gmOn && !a.enabled) a.Enable();
            foreach (var a in OffHover) if (a != null && gmOn && !a.enabled) a.Enable();
            foreach (var a in OffPad) if (a != null && gmOn && !a.enabled) a.Enable();
            // With the popup still open the gameplay map goes off again; otherwise the game
            // may be handed back to gameplay.
            if (popupStillOpen)
            {
                // ApplyInput forced the gameplay map on; the open popup gets it off again.
                if (umOn && gmOn) gm.Disable();
            }
            else if (mayReturnToGameplay && umOn)
                im.SwitchToGameplayMap();
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][levelup] Overlay input restore: {e.Message}");
        }
        finally
        {
            OffUi.Clear();
            OffGameplay.Clear();
            HoverActions.Clear();
            OffHover.Clear();
            OffMinimized.Clear();
            ClearPad();
        }
    }

    // ---------- keys ----------

    internal static void Pick(LevelUpPanelManager panel, int n)
    {
        try
        {
            var im = MainUIManager.Instance != null ? MainUIManager.Instance.InputManager : null;
            InputAction powerUp = im == null ? null : n switch
            {
                0 => im.SelectPowerup1,
                1 => im.SelectPowerup2,
                2 => im.SelectPowerup3,
                3 => im.SelectPowerup4,
                _ => null,
            };
            // The game handles its own select key this frame already.
            if (powerUp != null && powerUp.enabled && powerUp.WasPressedThisFrame()) return;

            // Replacing a skill: the keys pick one of the replaceable slots.
            if (panel.SkillToEquip != null)
            {
                var swaps = panel.ReplaceableSkillItems;
                // Keys beyond the visible slots, or on a hidden slot, do nothing.
                if (swaps == null || n >= swaps.Count || swaps[n] == null || !swaps[n].gameObject.activeInHierarchy) return;
                swaps[n].Selected = true;
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][levelup] Key {n + 1}: skill swap slot {n + 1}.");
                return;
            }

            var list = panel.Items;
            var rewards = panel.PowerUpList;
            // The key must fall inside both the card list and the offered rewards.
            if (list == null || rewards == null || n >= list.Count || n >= rewards.Count) return;
            var item = list[n];
            if (item == null || !item.gameObject.activeInHierarchy) return;
            item.Selected = true;
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][levelup] Key {n + 1}: option {n + 1}.");
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][levelup] Key {n + 1}: {e.Message}");
        }
    }

    // The cursor's place under a pad: the highlighted card, or on the replace leg the chosen slot.
    private static int CursorIndex(LevelUpPanelManager panel)
    {
        try
        {
            return panel.SkillToEquip != null ? panel.SelectedLevelUpSkillReplaceableIndex
                                             : panel.SelectedLevelUpPanelItemIndex;
        }
        catch { return 0; }
    }

    // The D-pad's highlight: one card or one replaceable slot, clamped to what is shown.
    private static void MoveCursor(LevelUpPanelManager panel, int dir)
    {
        try
        {
            var replace = panel.SkillToEquip != null;
            var shown = 0;
            if (replace)
            {
                var swaps = panel.ReplaceableSkillItems;
                if (swaps != null)
                    for (var i = 0; i < swaps.Count; i++)
                        if (swaps[i] != null && swaps[i].gameObject.activeInHierarchy) shown = i + 1;
            }
            else
            {
                var items = panel.Items;
                var rewards = panel.PowerUpList != null ? panel.PowerUpList.Count : 0;
                if (items != null)
                    for (var i = 0; i < items.Count && i < rewards; i++)
                        if (items[i] != null && items[i].gameObject.activeInHierarchy) shown = i + 1;
            }
            // Nothing shown means nothing to highlight.
            if (shown == 0) return;
            // shown is one past the last active entry. With entries 0-2 active and 3 inactive,
            // shown is 3 and the index clamps to 0..2. A dir of 0 only re-applies the current
            // highlight.
            var index = Mathf.Clamp(CursorIndex(panel) + dir, 0, shown - 1);
            GameObject go;
            if (replace)
            {
                panel.SetSelectedReplaceableItemIndex(index);
                var b = panel.ReplaceableSkillItems[index].Button;
                go = b != null ? b.gameObject : null;
            }
            else
            {
                panel.SetSelectedLevelUpPanelItemIndex(index);
                var b = panel.Items[index].Button;
                go = b != null ? b.gameObject : null;
            }
            var es = EventSystem.current;
            // The EventSystem selection follows, so the game's own confirm acts on the same card.
            if (es != null && go != null) es.SetSelectedGameObject(go);
            Plugin.StaticLog.LogInfo(
                $"[SoulstoneCoop][levelup] Pad: highlight {index + 1} of {shown}.");
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][levelup] D-pad: {e.Message}");
        }
    }

    // ---------- shared helpers ----------

    // A binding that includes ctrl / alt / shift: its keyboard keys do not count as the popup's.
    private static bool IsModifierCombo(ReadOnlyArray<InputControl> ctrls)
    {
        // A single control cannot be a combo.
        if (ctrls.Count < 2) return false;
        for (var c = 0; c < ctrls.Count; c++)
        {
            var path = ctrls[c] != null ? ctrls[c].path : null;
            if (path == null) continue;
            if (path.EndsWith("/ctrl") || path.EndsWith("Ctrl") || path.EndsWith("/alt") ||
                path.EndsWith("Alt") || path.EndsWith("/shift") || path.EndsWith("Shift")) return true;
        }
        return false;
    }

    // Mouse binding that is actually a button (the cursor's position is not one).
    private static bool IsMouseButton(string path)
    {
        return path.EndsWith("Button") || path.EndsWith("/press") || path.Contains("/leftButton") ||
               path.Contains("/rightButton") || path.Contains("/middleButton") || path.Contains("/forwardButton") ||
               path.Contains("/backButton");
    }

    private static void AddOnce(List<InputAction> list, InputAction a)
    {
        // Compared by native pointer, since two wrappers can stand for the same action.
        foreach (var x in list)
            if (x.Pointer == a.Pointer) return;
        list.Add(a);
    }

    private static string Name(InputAction a)
    {
        try { return a != null ? a.name : "none"; }
        catch { return "?"; }
    }

    private static string Names(List<InputAction> list)
    {
        if (list.Count == 0) return "none";
        var names = new List<string>(list.Count);
        foreach (var a in list)
            names.Add(Name(a));
        return string.Join(", ", names);
    }

    // ---------- diagnostics ----------

    private static void LogTree(Transform root)
    {
        var sb = new StringBuilder("[SoulstoneCoop][levelup] Popup hierarchy:");
        var lines = 0;
        void Walk(Transform t, int depth)
        {
            // At most 60 lines and depth 4 keep the log readable.
            if (lines >= 60 || depth > 4) return;
            lines++;
            var r = t.TryCast<RectTransform>();
            var geo = r != null ? $"{r.rect.width:F0}x{r.rect.height:F0} a({r.anchorMin.x:F1},{r.anchorMin.y:F1})-({r.anchorMax.x:F1},{r.anchorMax.y:F1})" : "";
            var comps = new List<string>();
            foreach (var c in t.GetComponents<Component>())
            {
                if (c == null) continue;
                var n = c.GetIl2CppType().Name;
                if (n != "RectTransform" && n != "CanvasRenderer") comps.Add(n);
            }
            sb.Append($"\n  {new string(' ', depth * 2)}{t.name}{(t.gameObject.activeSelf ? "" : " (off)")} {geo} " +
                      $"[{string.Join(",", comps)}]");
            for (var i = 0; i < t.childCount; i++) Walk(t.GetChild(i), depth + 1);
        }
        try { Walk(root, 0); Plugin.StaticLog.LogInfo(sb.ToString()); }
        catch (Exception e) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][levelup] Hierarchy dump: {e.Message}"); }
    }

    // ---------- texts ----------

    private static class Texts
    {
        /// <summary>
        /// The number of queued level-ups is passed as "n".
        /// </summary>
        internal static string HiddenKeyboard(int queued) =>
            Loc.T("bn.levelup", new (string, object)[] { ("n", queued) });

        internal static string HiddenGamepad(int queued) =>
            Loc.T("bn.levelup_pad", new (string, object)[] { ("n", queued) });

        internal static string GamepadHint(string confirm) =>
            Loc.T("bn.levelup_pad_hint", new (string, object)[] { ("ok", confirm) });
    }

    // ---------- placement targets ----------

    // One panel the overlay moves, scales and fades; keeps what it changed so it can be put back.
    private sealed partial class Target
    {
        private readonly string _name;
        private RectTransform _rt;
        private Vector3 _baseScale;
        private Vector3 _basePos;
        private Vector3 _lastScale;
        private Vector3 _lastPos;
        private bool _haveBase;
        private CanvasGroup _cg;
        private bool _cgAdded;
        private bool _cgBlocks;
        private bool _cgInteractable;
        private float _cgAlpha;
        private Rect _placed;
        private bool _hasPlaced;
        private bool _scannedOpen;
        private readonly List<Image> _backdrops = new();

        public Target(string name)
        {
            _name = name;
        }

        public bool Active => _rt != null;

        public Rect? Placed => _hasPlaced && _rt != null ? (Rect?)_placed : null;

        public bool Contains(Vector2 p)
        {
            // The 4-unit margin keeps the hover from flickering at the panel's edge.
            return _hasPlaced && _rt != null &&
                   p.x >= _placed.xMin - 4f && p.x <= _placed.xMax + 4f &&
                   p.y >= _placed.yMin - 4f && p.y <= _placed.yMax + 4f;
        }

        private void Begin(RectTransform rt)
        {
            _rt = rt;
            _haveBase = false;
            _hasPlaced = false;
            _scannedOpen = false;
            _backdrops.Clear();
            _cg = rt.GetComponent<CanvasGroup>();
            // A CanvasGroup added here is remembered, so Restore can set it to defaults instead of
            // to values that never existed.
            _cgAdded = _cg == null;
            if (_cg == null) _cg = rt.gameObject.AddComponent<CanvasGroup>();
            _cgAlpha = _cg.alpha;
            _cgBlocks = _cg.blocksRaycasts;
            _cgInteractable = _cg.interactable;
        }

        /// <summary>
        /// Places the panel for this frame, in canvas units: its content scaled by
        /// <paramref name="scale"/>, shrunk further to fit the screen, above the HUD top and, at
        /// the Top position, above the character; a panel with <paramref name="avoid"/> (the skill
        /// swap) goes under that rectangle, or over it where the HUD leaves no room. Fades it to
        /// <paramref name="alpha"/> and switches off its full-screen backdrops.
        /// </summary>
        public void Apply(RectTransform rt, List<RectTransform> content, List<RectTransform> cards,
            RectTransform canvasRt, float scale, float alpha, bool minimized, bool settled, Rect? avoid,
            float hudTop, bool first)
        {
            var began = first || _rt != rt;
            if (began)
            {
                if (_rt != null) Restore();
                Begin(rt);
            }
            // A scale or position that is not our last write came from the game (its own
            // animation), so it becomes the base the panel is scaled from.
            if (!_haveBase || rt.localScale != _lastScale || rt.localPosition != _lastPos)
            {
                _baseScale = rt.localScale;
                _basePos = rt.localPosition;
                _haveBase = true;
            }
            // Measured at the game's own size and place.
            rt.localScale = _baseScale;
            rt.localPosition = _basePos;
            if (began) ScanBackdrops(rt, canvasRt);
            // Once fully shown the panel is scanned again, for backdrops switched on late.
            var justSettled = settled && !_scannedOpen;
            if (justSettled)
            {
                _scannedOpen = true;
                ScanBackdrops(rt, canvasRt);
            }

            if (!Bounds(content, canvasRt, out var b))
            {
                var self = new List<RectTransform> { rt };
                if (!Bounds(self, canvasRt, out b)) return;
            }
            var screen = canvasRt.rect;
            var mx = screen.width * MarginFraction;
            var my = screen.height * MarginFraction;
            var floor = Mathf.Max(hudTop, screen.yMin) + my;
            var ceiling = screen.yMax - my;
            // At the top the panel stays clear of the character in the middle of the screen.
            if (!avoid.HasValue && Position.Value == LevelUpOverlayPosition.Top)
                floor = Mathf.Max(floor, screen.center.y + screen.height * CharacterClearance);

            // The widest the cards get is with one bumped, so that is what has to fit.
            var width = b.width;
            if (cards != null && Bounds(cards, canvasRt, out var cb)) width = Mathf.Max(width, cb.width * CardBump);
            var k = scale;
            if (width * k > screen.width - 2f * mx) k = (screen.width - 2f * mx) / width;
            if (ceiling > floor && b.height * k > ceiling - floor) k = (ceiling - floor) / b.height;

            var w = b.width * k;
            var h = b.height * k;
            float x;
            if (avoid.HasValue) x = avoid.Value.center.x - w * 0.5f;
            else if (Position.Value == LevelUpOverlayPosition.BottomLeft) x = screen.xMin + mx;
            else if (Position.Value == LevelUpOverlayPosition.BottomRight) x = screen.xMax - mx - w;
            else x = screen.center.x - w * 0.5f;
            x = Mathf.Clamp(x, screen.xMin + mx, Mathf.Max(screen.xMin + mx, screen.xMax - mx - w));
            var y = floor;
            if (avoid.HasValue)
            {
                var a = avoid.Value;
                // Under the popup, as the game hangs it; over it when that would reach the HUD.
                y = a.yMin - my - h;
                if (y < floor) y = a.yMax + my;
            }
            y = Mathf.Min(y, Mathf.Max(floor, ceiling - h));
            var placed = new Rect(x, y, w, h);

            // Scaling by k about the pivot takes the content from b to the scaled rectangle below;
            // the pivot then moves by what is left to reach the placed one.
            var pivot = canvasRt.InverseTransformPoint(rt.position);
            var scaledMin = new Vector2(pivot.x + (b.xMin - pivot.x) * k, pivot.y + (b.yMin - pivot.y) * k);
            var to = new Vector3(pivot.x + placed.xMin - scaledMin.x, pivot.y + placed.yMin - scaledMin.y, pivot.z);
            rt.localScale = _baseScale * k;
            rt.position = canvasRt.TransformPoint(to);
            _lastScale = rt.localScale;
            _lastPos = rt.localPosition;
            _placed = placed;
            _hasPlaced = true;

            // Hidden (tabbed away) the panel takes no clicks.
            _cg.alpha = alpha;
            _cg.blocksRaycasts = !minimized;
            _cg.interactable = !minimized;
            foreach (var backdrop in _backdrops)
                if (backdrop != null && backdrop.enabled) backdrop.enabled = false;

            if (justSettled)
                Plugin.StaticLog.LogInfo(
                    $"[SoulstoneCoop][levelup] Overlay {_name} placed at {placed} (scale {k:0.00}, " +
                    $"{(avoid.HasValue ? "clear of the popup" : Position.Value.ToString())}, HUD top {hudTop:F0}).");
        }

        // Images under the panel that cover most of the screen.
        private void ScanBackdrops(RectTransform rt, RectTransform canvasRt)
        {
            var screen = canvasRt.rect;
            var one = new List<RectTransform>(1);
            var before = _backdrops.Count;
            foreach (var image in rt.GetComponentsInChildren<Image>(true))
            {
                if (image == null || !image.enabled) continue;
                one.Clear();
                one.Add(image.rectTransform);
                // Only images covering at least three quarters of the canvas in both directions
                // count. Inactive children are scanned too, so backdrops that appear later are
                // known.
                if (!Bounds(one, canvasRt, out var r) || r.width < screen.width * 0.75f || r.height < screen.height * 0.75f)
                    continue;
                var known = false;
                // Images are matched by pointer so each is recorded once across scans.
                foreach (var b in _backdrops)
                    if (b.Pointer == image.Pointer) { known = true; break; }
                if (!known) _backdrops.Add(image);
            }
            if (_backdrops.Count > before)
                Plugin.StaticLog.LogInfo(
                    $"[SoulstoneCoop][levelup] Overlay {_name}: {_backdrops.Count - before} full-screen image(s) switched off.");
        }

        public void Restore()
        {
            if (_rt == null) return;
            try
            {
                if (_rt != null && _haveBase)
                {
                    _rt.localScale = _baseScale;
                    _rt.localPosition = _basePos;
                }
                if (_cg != null)
                {
                    // An added group goes back to full alpha, blocking and interactable; an
                    // existing one gets its saved values back.
                    _cg.alpha = _cgAdded ? 1f : _cgAlpha;
                    _cg.blocksRaycasts = _cgAdded || _cgBlocks;
                    _cg.interactable = _cgAdded || _cgInteractable;
                }
                foreach (var b in _backdrops)
                    if (b != null) b.enabled = true;
            }
            catch (Exception e)
            {
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop][levelup] Restoring the {_name}: {e.Message}");
            }
            // _rt cleared means Active is false, so the next Apply starts over from fresh base
            // values.
            _rt = null;
            _cg = null;
            _backdrops.Clear();
            _haveBase = false;
            _hasPlaced = false;
        }
    }
}
