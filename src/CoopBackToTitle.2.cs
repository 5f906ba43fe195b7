/*
 * Harmony postfixes record the menu state last opened by MenuManager and the most recent options
 * and quit panels, and a postfix on GameLoop.LateUpdate does all the per-frame work. Every frame
 * it either advances a running exit or checks whether the back-to-title offer applies, then shows
 * the hint, the question or nothing. All state lives in static fields. The UI is built lazily,
 * once, on a canvas that persists across scene loads. Once an exit starts, `_leaving` bypasses the
 * menu checks until the fade-in has finished.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SoulstoneCoop;

/// <summary>
/// Offers a way back to the title screen on the pause menu and, during the co-op turn selection,
/// on the sub pause menu. Pressing B/Backspace there asks to confirm; on confirmation the screen
/// fades to black, the active scene is loaded again and the screen fades back in once the title shows.
/// </summary>
internal static class CoopBackToTitle
{
    /// <summary>
    /// Last state passed to OpenState. Only a CloseState for that same state clears it, and it is
    /// also cleared just before the scene reload.
    /// </summary>
    static MainMenuState? _state;
    /// <summary>
    /// Unscaled time of that open. Tick ignores presses for 0.30 s after it, so a press in the
    /// frames right after the menu opens is not acted on.
    /// </summary>
    static float _stateSince;
    /// <summary>
    /// A non-null `_canvas` means EnsureUi has already built all the UI.
    /// </summary>
    static GameObject _canvas, _hint, _dialog;
    static Image _black;
    /// <summary>
    /// EventSystem whose selection was cleared when the question opened. CloseDialog restores the
    /// selection on this one, not on whatever is current by then.
    /// </summary>
    static EventSystem _disabledEvents;
    static GameObject _previousSelected;

    /// <summary>
    /// `_asking` is true while the question shows. `_leaving` runs from confirmation until the
    /// fade-in ends.
    /// </summary>
    static bool _asking, _leaving;
    /// <summary>
    /// Alpha of the black overlay, kept between 0 and 1.
    /// </summary>
    static float _fade;
    /// <summary>
    /// Deadline for waiting on the title after the reload, and the next time the splash panel may
    /// be searched for.
    /// </summary>
    static float _waitTitleUntil, _nextTitleSearch;

    // B does not fire while the options/quit overlays are open
    static OptionsScreenPanel _options;
    static QuitScreenPanel _quit;

    /// <summary>
    /// 0 means fading out, 1 means waiting for the title after loading, and 2 means fading in. It
    /// returns to 0 when the exit finishes.
    /// </summary>
    static int _phase;

    static void Info(string msg) => Plugin.Log.LogInfo("[BackToTitle] " + msg);

    [HarmonyPatch(typeof(MenuManager), "OpenState")]
    [HarmonyPostfix]
    static void Opened(MainMenuState state)
    {
        _state = state;
        _stateSince = Time.unscaledTime;
    }

    [HarmonyPatch(typeof(MenuManager), "CloseState")]
    [HarmonyPostfix]
    static void Closed(MainMenuState state)
    {
        // Closing a different state leaves the recorded one in place.
        if (_state == state) _state = null;
    }

    [HarmonyPatch(typeof(OptionsScreenPanel), "Open")]
    [HarmonyPostfix]
    static void OptionsOpened(OptionsScreenPanel __instance) => _options = __instance;

    [HarmonyPatch(typeof(QuitScreenPanel), "Open")]
    [HarmonyPostfix]
    static void QuitOpened(QuitScreenPanel __instance) => _quit = __instance;

    /// <summary>
    /// A panel counts as open while its target visibility is above half. Any exception here is
    /// treated as no overlay.
    /// </summary>
    static bool OverlayOpen()
    {
        try
        {
            if (_options != null && !_options.WasCollected && _options.AnimationGroup != null && _options.AnimationGroup.TargetVisibility > 0.5f) return true;
            if (_quit != null && !_quit.WasCollected && _quit.AnimationGroup != null && _quit.AnimationGroup.TargetVisibility > 0.5f) return true;
        }
        catch { }
        return false;
    }

    [HarmonyPatch(typeof(GameLoop), "LateUpdate")]
    [HarmonyPostfix]
    static void Tick()
    {
        try
        {
            if (_leaving)
            {
                UpdateLeaving();
                return;
            }

            bool pauseMenu = _state == MainMenuState.PauseMenu;
            // The sub pause menu only qualifies while CoopSetup.TurnSlot is 0 or more.
            bool subPauseMenu = _state == MainMenuState.SubPauseMenu && CoopSetup.TurnSlot >= 0;
            bool here = !CoopInput.InMatch() && (pauseMenu || subPauseMenu) && !OverlayOpen() && Plugin.BackToTitleButton.Value;
            if (!here)
            {
                // Leaving the qualifying menu closes the question, which also restores the menu's
                // selection.
                if (_asking) CloseDialog();
                if (_hint != null && _hint.activeSelf) _hint.SetActive(false);
                return;
            }

            EnsureUi();
            // The hint shows exactly when the question does not. The comparison avoids calling
            // SetActive every frame.
            if (_hint.activeSelf == _asking) _hint.SetActive(!_asking);
            if (Time.unscaledTime - _stateSince < 0.30f) return;

            if (_asking)
            {
                // keep the keys away from the menu behind the question: clear the selection
                EventSystem es = EventSystem.current;
                if (es != null && es.currentSelectedGameObject != null) es.SetSelectedGameObject(null);

                // Confirm wins if both are pressed in one frame, because `no` is only read when
                // `yes` is false.
                bool yes = ConfirmPressed();
                bool no = !yes && BackPressed();
                if (yes) { CloseDialog(); StartLeaving(); }
                else if (no) { CloseDialog(); Info("cancelled."); }
            }
            else if (BackPressed())
            {
                // The opening press is not read again as a cancel: the question is only checked
                // from the next frame, and wasPressedThisFrame is false then.
                OpenDialog();
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[BackToTitle] " + ex.Message); }
    }

    static bool BackPressed()
    {
        // The property pattern also makes this false when no keyboard is connected. Any connected
        // gamepad's east button counts.
        if (Keyboard.current is { backspaceKey: { wasPressedThisFrame: true } }) return true;
        foreach (Gamepad pad in Gamepad.all)
            if (pad != null && pad.buttonEast.wasPressedThisFrame) return true;
        return false;
    }

    static bool ConfirmPressed()
    {
        // Enter, numpad Enter and Space confirm on the keyboard; on any gamepad, the south button
        // or Start does.
        if (Keyboard.current is { } kb)
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame) return true;
        foreach (Gamepad pad in Gamepad.all)
            if (pad != null && (pad.buttonSouth.wasPressedThisFrame || pad.startButton.wasPressedThisFrame)) return true;
        return false;
    }

    /// <summary>
    /// Because of the Conditional attribute, calls to this method are removed unless COOP_TESTING
    /// is defined.
    /// </summary>
    [System.Diagnostics.Conditional("COOP_TESTING")]
    static void LogPresses(bool confirm, bool back)
    {
        if (Keyboard.current is { } kb && kb.anyKey.wasPressedThisFrame)
            foreach (KeyControl k in kb.allKeys)
                if (k != null && k.wasPressedThisFrame) Info($"key {k.name} pressed (confirm {confirm}, cancel {back}).");
        foreach (Gamepad pad in Gamepad.all)
        {
            if (pad == null) continue;
            ButtonControl[] buttons = { pad.buttonSouth, pad.buttonEast, pad.buttonWest, pad.buttonNorth, pad.startButton, pad.selectButton };
            foreach (ButtonControl b in buttons)
                if (b != null && b.wasPressedThisFrame)
                    Info($"'{pad.displayName}' {b.name} pressed (confirm {confirm}, cancel {back}).");
        }
    }

    /// <summary>
    /// Remembers the current selection, then clears it so the menu underneath stops reacting while
    /// the question is up.
    /// </summary>
    static void OpenDialog()
    {
        _asking = true;
        _dialog.SetActive(true);
        EventSystem es = EventSystem.current;
        if (es != null)
        {
            _disabledEvents = es;
            _previousSelected = es.currentSelectedGameObject;
            es.SetSelectedGameObject(null);
        }
        Info("asked.");
    }

    static void CloseDialog()
    {
        _asking = false;
        // The null check lets this run safely from Tick before EnsureUi has ever built the dialog.
        if (_dialog != null) _dialog.SetActive(false);
        if (_disabledEvents != null)
        {
            try
            {
                if (_previousSelected != null) _disabledEvents.SetSelectedGameObject(_previousSelected);
            }
            catch { }
            _disabledEvents = null;
            _previousSelected = null;
        }
    }

    /// <summary>
    /// Only reached after EnsureUi has run in the same Tick, so `_black` exists.
    /// </summary>
    static void StartLeaving()
    {
        _leaving = true;
        _fade = 0f;
        if (_hint != null) _hint.SetActive(false);
        _black.gameObject.SetActive(true);
        Info("fading out.");
    }

    static void UpdateLeaving()
    {
        // Unscaled delta keeps the fade moving even if the paused game has stopped scaled time.
        float dt = Time.unscaledDeltaTime;
        if (_phase == 0)
        {
            // The fade-out takes 0.4 s. At 60 fps dt is about 0.0167, so each frame adds about
            // 0.042 and alpha reaches 1 after about 24 frames.
            _fade = Math.Min(1f, _fade + dt / 0.4f);
            SetBlack(_fade);
            if (_fade < 1f) return;

            _phase = 1;
            // Set before the load so it takes effect when the reloaded scene's MenuManager loads.
            Global.ClearPlayerProfileOnMenuManagerLoad = true;      // like quitting to the title
            string scene = SceneManager.GetActiveScene().name;
            // Clearing `_state` keeps the old pause state from qualifying after the reload.
            _state = null;
            // Gives the title up to 10 s to show before the fade-in starts anyway.
            _waitTitleUntil = Time.unscaledTime + 10f;
            Info("loading '" + scene + "' again (title screen).");
            SceneManager.LoadScene(scene);
            return;
        }

        if (_phase == 1)
        {
            if (Time.unscaledTime < _nextTitleSearch) return;
            // The splash panel is searched for at most every 0.25 s.
            _nextTitleSearch = Time.unscaledTime + 0.25f;
            SplashScreenPanel splash = UnityEngine.Object.FindObjectOfType<SplashScreenPanel>();
            // Moves on once an active, enabled splash panel is found, or once the deadline has
            // passed.
            if ((splash == null || !splash.isActiveAndEnabled) && Time.unscaledTime < _waitTitleUntil) return;
            _phase = 2;
            return;
        }

        // The fade-in takes 0.5 s, starting from the alpha of 1 left by phase 0.
        _fade = Math.Max(0f, _fade - dt / 0.5f);
        SetBlack(_fade);
        if (_fade > 0f) return;

        // Resetting `_phase` here lets a later exit start again from the fade-out.
        _black.gameObject.SetActive(false);
        _leaving = false;
        _phase = 0;
        Info("back on the title screen.");
    }

    static void SetBlack(float a)
    {
        if (_black != null) _black.color = new Color(0f, 0f, 0f, a);
    }

    static void EnsureUi()
    {
        if (_canvas != null) return;

        _canvas = new GameObject("CoopBackToTitle");
        // The canvas survives the reload, so the black overlay keeps covering the screen while the
        // scene loads.
        UnityEngine.Object.DontDestroyOnLoad(_canvas);
        Canvas canvas = _canvas.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // The high sorting order draws this overlay canvas above other screen-space canvases.
        canvas.sortingOrder = 32000;
        CanvasScaler scaler = _canvas.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // Scales by an even mix of width and height against a 1920x1080 reference.
        scaler.matchWidthOrHeight = 0.5f;

        _hint = new GameObject("Hint");
        RectTransform hint = _hint.AddComponent<RectTransform>();
        hint.SetParent(_canvas.transform, false);
        // Anchored bottom-left and offset 36 by 30 reference pixels.
        hint.pivot = hint.anchorMin = hint.anchorMax = new Vector2(0f, 0f);
        hint.anchoredPosition = new Vector2(36, 30);
        hint.sizeDelta = new Vector2(700, 48);
        float x = 0;
        // Each helper returns the right edge of what it placed. The B key spans 0 to 44 and the
        // slash starts at 52, then the Backspace key and the text follow the slash's measured
        // width plus the gaps.
        x = Key(hint, "B", x, 44, true) + 8;
        x = Text(hint, "/", x, 20, 26, new Color(1f, 1f, 1f, 0.8f)) + 8;
        x = Key(hint, "Backspace", x, 140, false) + 14;
        Text(hint, Loc.T("Back to the title screen", "Voltar ao menu inicial"), x, 400, 26, Color.white);
        _hint.SetActive(false);

        _dialog = new GameObject("Question");
        RectTransform dialog = _dialog.AddComponent<RectTransform>();
        dialog.SetParent(_canvas.transform, false);
        dialog.pivot = dialog.anchorMin = dialog.anchorMax = new Vector2(0.5f, 0.5f);
        dialog.sizeDelta = new Vector2(820, 260);
        Image bg = _dialog.AddComponent<Image>();
        bg.color = new Color(0.05f, 0.05f, 0.08f, 0.92f);
        // The three labels sit at y 70, 10 and -70 from the dialog's centre.
        Label(dialog, Loc.T("Back to the title screen?", "Voltar ao menu inicial?"), new Vector2(0, 70), 40, new Color(1f, 0.85f, 0.4f)).fontStyle = FontStyles.Bold;
        Label(dialog, Loc.T("You can redo who joins on the Co-op screen there.", "Lá você pode refazer a entrada dos jogadores no Co-op."), new Vector2(0, 10), 24, new Color(1f, 1f, 1f, 0.85f));
        Label(dialog, Loc.T("[A] / [Enter]  Confirm        [B] / [Backspace]  Cancel", "[A] / [Enter]  Confirmar        [B] / [Backspace]  Cancelar"), new Vector2(0, -70), 24, Color.white);
        _dialog.SetActive(false);

        GameObject fade = new GameObject("Black");
        RectTransform fr = fade.AddComponent<RectTransform>();
        fr.SetParent(_canvas.transform, false);
        // Stretches the overlay across the whole canvas with no margin.
        fr.anchorMin = Vector2.zero; fr.anchorMax = Vector2.one; fr.offsetMin = fr.offsetMax = Vector2.zero;
        _black = fade.AddComponent<Image>();
        // Turning off raycastTarget keeps the overlay from catching pointer input.
        _black.raycastTarget = false;
        SetBlack(0f);
        fade.SetActive(false);
    }

    /// <summary>
    /// Draws an outlined key box with its label centred inside. `round` selects a 28-point font
    /// instead of 22, and the method returns `x + width`.
    /// </summary>
    static float Key(RectTransform parent, string key, float x, float width, bool round)
    {
        GameObject go = new GameObject("Key_" + key);
        RectTransform t = go.AddComponent<RectTransform>();
        t.SetParent(parent, false);
        t.anchorMin = t.anchorMax = new Vector2(0f, 0.5f);
        t.pivot = new Vector2(0f, 0.5f);
        t.anchoredPosition = new Vector2(x, 0);
        t.sizeDelta = new Vector2(width, 40);
        Image img = go.AddComponent<Image>();
        img.color = new Color(0.12f, 0.12f, 0.14f, 0.95f);
        img.raycastTarget = false;
        Outline o = go.AddComponent<Outline>();
        o.effectColor = new Color(1f, 1f, 1f, 0.55f);
        o.effectDistance = new Vector2(2, -2);
        Text(t, key, 0, width, round ? 28 : 22, Color.white, center: true);
        return x + width;
    }

    static float Text(RectTransform parent, string text, float x, float width, float size, Color color, bool center = false)
    {
        GameObject go = new GameObject("Text");
        RectTransform t = go.AddComponent<RectTransform>();
        t.SetParent(parent, false);
        t.anchorMin = t.anchorMax = new Vector2(0f, 0.5f);
        t.pivot = new Vector2(0f, 0.5f);
        t.anchoredPosition = new Vector2(x, 0);
        t.sizeDelta = new Vector2(width, 44);
        TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
        Loc.ApplyGameFont(tmp);
        tmp.text = text;
        tmp.fontSize = size;
        tmp.fontStyle = FontStyles.Bold;
        tmp.color = color;
        tmp.alignment = center ? TextAlignmentOptions.Center : TextAlignmentOptions.Left;
        tmp.enableWordWrapping = false;
        tmp.raycastTarget = false;
        tmp.outlineWidth = 0.15f;
        tmp.outlineColor = new Color32(0, 0, 0, 220);
        // Centred text fills the whole slot, so the full width is returned.
        if (center) return x + width;
        // The mesh is updated first so that preferredWidth reflects the new text. The next item
        // then starts at the text's real end, capped at `width`.
        tmp.ForceMeshUpdate();
        return x + Math.Min(width, tmp.preferredWidth);
    }

    /// <summary>
    /// Places a centred 800x50 label relative to the parent's centre. The text component is
    /// returned so callers can style it further, as the dialog title does with bold.
    /// </summary>
    static TextMeshProUGUI Label(RectTransform parent, string text, Vector2 pos, float size, Color color)
    {
        GameObject go = new GameObject("Label");
        RectTransform t = go.AddComponent<RectTransform>();
        t.SetParent(parent, false);
        t.pivot = new Vector2(0.5f, 0.5f);
        t.anchorMin = t.anchorMax = new Vector2(0.5f, 0.5f);
        t.anchoredPosition = pos;
        t.sizeDelta = new Vector2(800, 50);
        TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
        Loc.ApplyGameFont(tmp);
        tmp.text = text;
        tmp.fontSize = size;
        tmp.color = color;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.enableWordWrapping = false;
        tmp.raycastTarget = false;
        return tmp;
    }
}
