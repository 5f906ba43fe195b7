/*
 * Adds a co-op entry to the start menu and runs the join screen it opens, all driven from a
 * postfix on the game loop's per-frame update. Each frame Tick tries to pick P1 from the first
 * real key or pad press, then either keeps the cloned button in step with OPTIONS (alpha,
 * selection light) or, while the screen is open, reads pad and keyboard presses to join, leave or
 * close and redraws the four slot cards. Open and Close bracket the screen: Open turns off the
 * splash's input module and the game's UI action map, and Close turns back on only what Open
 * turned off. Closing schedules Start to be reselected on the following frame, which Tick carries
 * out. All state lives in static fields shared by these methods.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.UI;

namespace SoulstoneCoop
{
    /// <summary>Co-op menu: a CO-OP button cloned from OPTIONS on the start screen opens a
    /// screen where up to 4 players join (A, or Enter on the keyboard) and leave (B, or Esc).
    /// P1's START (or Enter when P1 is the keyboard) closes the screen and hands the players
    /// to the game.</summary>
    internal static class CoopScreen
    {
        /// <summary>
        /// The cloned CO-OP button; once set, EnsureMenuButton stops searching and only syncs it
        /// each frame.
        /// </summary>
        private static GameObject _menuButton;
        /// <summary>
        /// Unscaled time before which EnsureMenuButton won't search the scene again; 0 lets the
        /// next frame search.
        /// </summary>
        private static float _nextButtonSearch;

        // The screen itself.
        private static GameObject _root;
        /// <summary>
        /// One label per slot, indexed by slot number 0..3; filled once by Build and read by
        /// Render.
        /// </summary>
        private static readonly List<TextMeshProUGUI> _slotTexts = new();
        /// <summary>
        /// Frame image behind each slot card, same indexing as _slotTexts; Render recolours it by
        /// whether the slot is taken.
        /// </summary>
        private static readonly List<Image> _slotFrames = new();
        /// <summary>
        /// Title, hint and message lines of the screen, created by Build and rewritten by Render
        /// every open frame.
        /// </summary>
        private static TextMeshProUGUI _title, _hint, _message;
        /// <summary>
        /// Font taken from the cloned button's texts, so the screen's labels match the menu when
        /// Build runs later.
        /// </summary>
        private static TMP_FontAsset _font;

        // P1/P2/P3/P4 card colours.
        private static readonly Color[] SlotColors = CoopPlayers.Colors;

        /// <summary>
        /// True between Open and Close; gates UpdateScreen and suppresses P1 detection.
        /// </summary>
        private static bool _open;

        // Frame at which Start is selected again after the screen closes (0 = off).
        private static int _reselectStartAt;

        // Set when CO-OP is created: once OPTIONS has faded in, the selection goes back to Start.
        private static bool _lightStartAfterFade;

        // After opening, input is ignored for a moment so the press that opened the screen doesn't act on it.
        private static float _ignoreInputUntil;

        // The splash's input module, disabled while the screen is open and re-enabled on close.
        private static BaseInputModule _disabledModule;

        // CO-OP's alpha follows OPTIONS's alpha.
        private static CanvasGroup _menuButtonGroup;
        /// <summary>
        /// Alpha source for the CO-OP button; null when OPTIONS has no CanvasGroup, in which case
        /// the fade wait is skipped.
        /// </summary>
        private static CanvasGroup _optionsGroup;

        // The game's UI action map, disabled while the screen is open and re-enabled on close.
        private static InputActionMap _disabledUiMap;

        // Confirmation/error message: empty while not needed.
        private static string _lastMessage;
        /// <summary>
        /// Unscaled time until which Render still shows _lastMessage; Say sets it 3 seconds ahead.
        /// </summary>
        private static float _messageUntil;

        // The splash the button lives in; null while the button isn't there.
        private static SplashScreenPanel _splash;

        /// <summary>
        /// Tags every log line from this class so they can be told apart in the plugin log.
        /// </summary>
        private static void Info(string msg) => Plugin.Log.LogInfo($"[Co-op menu] {msg}");

        /// <summary>
        /// Runs after every GameLoop.Update, so all of this class's per-frame work happens here
        /// rather than in a MonoBehaviour of its own.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(GameLoop), nameof(GameLoop.Update))]
        private static void Tick()
        {
            // Any exception is logged here, so a failure in the menu code doesn't escape into the
            // patched game update.
            try
            {
                // Called every frame, before any menu logic and even during a match.
                CoopGameDefaults.TryApply();
                // P1 is only picked while nobody holds the slot and the screen is closed, so
                // presses on the join screen go through the join rules instead.
                if (!CoopPlayers.HasP1 && !_open)
                {
                    // Called every frame until a press is seen; the first device pressed becomes
                    // P1.
                    DetectP1();
                }

                // In a match: no menu.
                if (CoopInput.InMatch())
                {
                    // A match starting while the screen is open closes it, which also restores the
                    // input module and UI map Open disabled.
                    if (_open)
                    {
                        Close();
                    }
                    // Returns before EnsureMenuButton, so the button isn't searched for or synced
                    // during a match.
                    return;
                }

                // Runs whether or not the screen is open, keeping CO-OP's alpha and light in step
                // with OPTIONS underneath.
                EnsureMenuButton();
                // While open, the reselect branch below waits; it fires on the first closed frame
                // at or after its target.
                if (_open)
                {
                    // Handles join, leave and close input, then redraws the cards.
                    UpdateScreen();
                }
                else if (_reselectStartAt > 0 && Time.frameCount >= _reselectStartAt)
                {
                    // Back after the screen closed: select Start again and put the light on it.
                    _reselectStartAt = 0;
                    // Start may be missing if the splash was never found or has gone; the steps
                    // below then only touch what exists.
                    GameObject start = _splash != null && _splash.StartGameButton != null ? _splash.StartGameButton.gameObject : null;
                    // Selecting through the EventSystem lets keyboard and pad navigation continue
                    // from Start.
                    if (start != null && EventSystem.current != null)
                    {
                        // Selection was cleared one frame earlier, so this counts as a fresh
                        // selection of Start.
                        EventSystem.current.SetSelectedGameObject(start);
                    }
                    // Sets the poses and the indicator directly, in case the OnSelect calls below
                    // don't move them.
                    ForceIndicatorOnStart();
                    // The OnSelect failures are caught separately, so they only log and don't
                    // reach the outer error handler.
                    try
                    {
                        // Both the Selectable and the menu's pose component get the select event,
                        // so each runs its own selected state.
                        var data = new BaseEventData(EventSystem.current);
                        // Only the first Selectable on Start receives the event.
                        start?.GetComponent<Selectable>()?.OnSelect(data);
                        _splash?.StartGameButton?.OnSelect(data);
                    }
                    catch (Exception e) { Info("Start game select: " + e.Message); }
                }
            }
            catch (Exception e) { Plugin.Log.LogError("[Co-op menu] error: " + e); }
        }

        // ----- P1 detection on the launcher -------------------------------

        private static void DetectP1()
        {
            Keyboard kb = Keyboard.current;
            if (kb != null && kb.anyKey.wasPressedThisFrame
                && RealKeyPressed(kb))
            {
                // -1 is the device id this class uses for the keyboard everywhere; 0 and up index
                // Gamepad.all.
                CoopPlayers.SetP1(-1);
                return;
            }
            // Pads are numbered by their position in Gamepad.all, and that index is what
            // CoopPlayers stores as the device.
            ReadOnlyArray<Gamepad> pads = Gamepad.all;
            for (int i = 0; i < pads.Count; i++)
            {
                // The first pad in list order with a press wins; later pads are not looked at that
                // frame.
                if (AnyButtonPressed(pads[i]))
                {
                    CoopPlayers.SetP1(i);
                    return;
                }
            }
        }

        // Tab, modifiers, Windows/context-menu keys, PrintScreen and the F-keys don't count as a
        // keyboard player pressing a key.
        private static bool RealKeyPressed(Keyboard kb)
        {
            // Scans every key, because anyKey alone doesn't say which key was pressed.
            foreach (KeyControl key in kb.allKeys)
            {
                if (key == null || !key.wasPressedThisFrame) continue;
                // Any pressed key that isn't excluded is enough; excluded keys are skipped rather
                // than ending the scan.
                Key code = key.keyCode;
                // The LeftShift..ContextMenu range covers the shift, alt, ctrl and meta keys plus
                // the context-menu key in the Input System's Key order.
                bool ignored = code == Key.Tab
                                || (code >= Key.LeftShift && code <= Key.ContextMenu)
                                || code == Key.PrintScreen;
                // F1..F12 is a contiguous range in the Key enum, so one comparison excludes all
                // twelve.
                if (!(ignored || (code >= Key.F1 && code <= Key.F12)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Every check is a press edge except the left stick, which counts while held past a
        /// squared magnitude of 0.5 (a length of about 0.71), e.g. full right (1,0) gives 1.0 and
        /// counts, half right (0.5,0) gives 0.25 and doesn't.
        /// </summary>
        private static bool AnyButtonPressed(Gamepad p) =>
            p.buttonSouth.wasPressedThisFrame || p.buttonEast.wasPressedThisFrame
         || p.buttonWest.wasPressedThisFrame || p.buttonNorth.wasPressedThisFrame
         || p.startButton.wasPressedThisFrame || p.selectButton.wasPressedThisFrame
         || p.leftShoulder.wasPressedThisFrame || p.rightShoulder.wasPressedThisFrame
         || p.leftTrigger.wasPressedThisFrame || p.rightTrigger.wasPressedThisFrame
         || p.dpad.up.wasPressedThisFrame || p.dpad.down.wasPressedThisFrame
         || p.dpad.left.wasPressedThisFrame || p.dpad.right.wasPressedThisFrame
         || p.leftStick.ReadValue().sqrMagnitude > 0.5f;

        // ----- the CO-OP button on the START screen --------------------------

        // Find the OPTIONS button in the SplashScreenPanel (about ten times a second),
        // clone it into a new button and wire it to the screen.
        private static void EnsureMenuButton()
        {
            // Once the button exists, this branch runs every frame and the search below is
            // skipped.
            if (_menuButton != null)
            {
                // CO-OP fades together with OPTIONS.
                if (_menuButtonGroup != null && _optionsGroup != null)
                {
                    // Copied every frame, because the CanvasAlphaAnimation on the clone is
                    // disabled and nothing else fades it.
                    _menuButtonGroup.alpha = _optionsGroup.alpha;
                }
                // Once OPTIONS has faded in, the selection goes back to Start.
                if (_lightStartAfterFade)
                {
                    // Waits until OPTIONS is fully faded in; with no OPTIONS group there is
                    // nothing to wait for.
                    if (_optionsGroup == null || _optionsGroup.alpha >= 0.99f)
                    {
                        // Cleared first so this hand-back happens only once per created button.
                        _lightStartAfterFade = false;
                        // The selection is only taken back when nothing is selected or Start
                        // already is, so a choice the player made during the fade stays.
                        GameObject cur = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                        GameObject start = _splash != null && _splash.StartGameButton != null ? _splash.StartGameButton.gameObject : null;
                        // Il2Cpp objects are compared by Pointer, the native object, because two
                        // managed wrappers can stand for the same object.
                        if (EventSystem.current != null && (cur == null || (start != null && cur.Pointer == start.Pointer)))
                        {
                            // Selection is cleared now and restored next frame by Tick, the same
                            // two-step hand-back Close uses.
                            EventSystem.current.SetSelectedGameObject(null);
                            _reselectStartAt = Time.frameCount + 1;
                        }
                    }
                }
                // Runs every frame, so CO-OP takes the indicator whenever its pose is selected or
                // hovered.
                MoveIndicatorToCoop();
                return;
            }
            // Limits the scene-wide FindObjectOfType search to about ten times a second.
            if (Time.unscaledTime < _nextButtonSearch)
            {
                return;
            }
            // Uses unscaled time, so the throttle still works while the game's time scale is
            // paused.
            _nextButtonSearch = Time.unscaledTime + 0.1f;

            // Only an active, enabled splash with an OPTIONS button is used; otherwise the search
            // repeats after the throttle.
            SplashScreenPanel panel = UnityEngine.Object.FindObjectOfType<SplashScreenPanel>();
            if (panel == null || !panel.isActiveAndEnabled || panel.OptionsButton == null)
            {
                return;
            }
            GameObject options = panel.OptionsButton.gameObject;
            Transform parent = options.transform.parent;
            if (parent == null)
            {
                return;
            }

            // A CoopButton already under the same parent is adopted instead of cloned again.
            Transform found = parent.Find("CoopButton");
            if (found != null)
            {
                _menuButton = found.gameObject;
                _menuButtonGroup = found.GetComponent<CanvasGroup>();
                _optionsGroup = options.GetComponent<CanvasGroup>();
                _splash = panel;
                // An adopted button doesn't get the layout shift, navigation or click wiring
                // below, nor the return of selection to Start.
                return;
            }
            CanvasGroup optionsGroup = options.GetComponent<CanvasGroup>();
            // From here on the throttle is cleared, so a still-hidden OPTIONS is checked again on
            // the very next frame.
            _nextButtonSearch = 0f;
            // Cloning waits until OPTIONS has started to fade in, so the clone copies a visible
            // state.
            if (optionsGroup != null && optionsGroup.alpha < 0.01f)
            {
                return; // still hidden: try again in a few frames
            }

            GameObject start = panel.StartGameButton != null ? panel.StartGameButton.gameObject : null;
            GameObject exit = panel.QuitButton != null ? panel.QuitButton.gameObject : null;

            // The clone copies OPTIONS's components, including its click handlers, animation and
            // localizers, which the steps below replace or turn off.
            GameObject clone = UnityEngine.Object.Instantiate(options, parent);
            clone.name = "CoopButton";

            // Set on creation, so EnsureMenuButton hands the light back to Start once OPTIONS has
            // faded in.
            _lightStartAfterFade = true;
            // Just before OPTIONS in the hierarchy.
            clone.transform.SetSiblingIndex(options.transform.GetSiblingIndex());
            _menuButton = clone;
            _menuButtonGroup = clone.GetComponent<CanvasGroup>();
            _optionsGroup = options.GetComponent<CanvasGroup>();
            foreach (MonoBehaviour mb in clone.GetComponents<MonoBehaviour>())
            {
                // The CanvasAlphaAnimation copied from OPTIONS is turned off: the clone's alpha follows OPTIONS.
                if (mb.GetIl2CppType().Name == "CanvasAlphaAnimation")
                {
                    // Without this, the copied animation would drive the clone's alpha against the
                    // copy made every frame.
                    mb.enabled = false;
                }
            }

            // Without a layout group, CO-OP takes OPTIONS's place and OPTIONS and EXIT move down one row.
            if (parent.GetComponent<LayoutGroup>() == null && start != null)
            {
                // The row step is EXIT minus OPTIONS, or OPTIONS minus Start when there is no
                // EXIT; e.g. OPTIONS at y=-100 and EXIT at y=-200 give a gap of (0,-100).
                Vector3 gap = exit != null ? exit.transform.localPosition - options.transform.localPosition
                                           : options.transform.localPosition - start.transform.localPosition;
                // With that example, CO-OP sits at -100, OPTIONS moves to -200 and EXIT to -300.
                clone.transform.localPosition = options.transform.localPosition;
                options.transform.localPosition += gap;
                if (exit != null) { exit.transform.localPosition += gap; }
                // No taller than one row.
                RectTransform rt = clone.GetComponent<RectTransform>();
                // Only shrinks, and only when the row step is more than 1 unit, e.g. a 120-high
                // clone with a 100 step becomes 100 high.
                if (rt != null && Math.Abs(gap.y) > 1f && rt.rect.height > Math.Abs(gap.y))
                {
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Math.Abs(gap.y));
                }
                // The pip's targets follow the same shift.
                SplashMenuSelectionState srcPose = options.GetComponent<SplashMenuSelectionState>();
                SplashMenuSelectionState exitPose = exit != null ? exit.GetComponent<SplashMenuSelectionState>() : null;
                SplashMenuSelectionState pose = clone.GetComponent<SplashMenuSelectionState>();
                if (srcPose != null && pose != null)
                {
                    // The cursor step is taken from the existing cursor targets when EXIT has one,
                    // otherwise from the position gap.
                    Vector2 step = exitPose != null ? exitPose.CursorTargetPosition - srcPose.CursorTargetPosition
                                                    : new Vector2(gap.x, gap.y);
                    // CO-OP takes OPTIONS's old cursor target, and OPTIONS and EXIT move down one
                    // step, mirroring the position shift.
                    pose.CursorTargetPosition = srcPose.CursorTargetPosition;
                    srcPose.CursorTargetPosition += step;
                    if (exitPose != null) { exitPose.CursorTargetPosition += step; }
                }
            }

            // Set only after cloning, so MoveIndicatorToCoop and ForceIndicatorOnStart can reach
            // the splash's buttons and indicator.
            _splash = panel;

            // Localizers copied from OPTIONS would overwrite the text.
            foreach (MonoBehaviour mb in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Matched by Il2Cpp type name, with inactive children included, so hidden
                // localizers are turned off as well.
                if (mb.GetIl2CppType().Name.Contains("Localized"))
                {
                    mb.enabled = false;
                }
            }
            foreach (var t in clone.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                // Live: the text stays on the co-op name.
                Loc.Live(t, () => Loc.CoopName);
                if (_font == null)
                {
                    // The first label's font is kept for the screen built later.
                    _font = t.font;
                }
            }
            Button button = clone.GetComponent<Button>();
            if (button != null)
            {
                // A new event replaces the copied one, so clicking CO-OP no longer runs OPTIONS's
                // handlers.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(new Action(Open));
                // Navigation: Start <-> CO-OP <-> OPTIONS.
                FixNavigation(start, clone, options);
            }
            else
            {
                // The clone still shows and syncs, but clicking it opens nothing.
                Info("The copied button has no UnityEngine.UI.Button; the click was not wired.");
            }
        }

        /// <summary>Puts the light on Start: no pose highlighted, Start selected, and the
        /// selection indicator at Start's cursor target.</summary>
        private static void ForceIndicatorOnStart()
        {
            try
            {
                // Without the splash there are no poses or indicator to set.
                if (_splash == null)
                {
                    return;
                }
                {
                    SplashMenuSelectionState start = _splash.StartGameButton;
                    // Covers Start, OPTIONS, EXIT and CO-OP; null entries are skipped below.
                    SplashMenuSelectionState[] poses =
                    {
                        _splash.StartGameButton, _splash.OptionsButton, _splash.QuitButton,
                        _menuButton != null ? _menuButton.GetComponent<SplashMenuSelectionState>() : null,
                    };
                    foreach (SplashMenuSelectionState pose in poses)
                    {
                        if (pose == null) continue;
                        pose.IsHighlighted = false;
                        // Only Start keeps IsSelected; every other pose in the list is cleared, so
                        // exactly one light remains.
                        pose.IsSelected = start != null && pose.Pointer == start.Pointer;
                    }
                    RectTransform ind = _splash.SelectedItemIndicator;
                    // The indicator is shown and put on Start's cursor target without waiting for
                    // the menu's own movement.
                    if (ind != null && start != null)
                    {
                        ind.gameObject.SetActive(true);
                        ind.anchoredPosition = start.CursorTargetPosition;
                    }
                }
            }
            catch (Exception e) { Info($"Start game light: {e.Message}"); }
        }

        private static void MoveIndicatorToCoop()
        {
            try
            {
                // Looked up each frame from the button, so a button adopted by name works the same
                // as a cloned one.
                SplashMenuSelectionState pose = _menuButton.GetComponent<SplashMenuSelectionState>();
                RectTransform ind = _splash != null ? _splash.SelectedItemIndicator : null;
                // Does nothing while CO-OP is hidden, so a hidden button never takes the
                // indicator.
                if (pose == null || ind == null || !_menuButton.activeInHierarchy) return;
                // CO-OP's pose stays selected only while the system selection is CO-OP,
                // and highlighted only while the mouse is over it.
                {
                    GameObject cur = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                    // Pointer comparison again, since the EventSystem may hand back a different
                    // wrapper for the same object.
                    bool notUs = cur == null || cur.Pointer != _menuButton.Pointer;

                    // Clears stale flags first; only flags that still hold afterwards move the
                    // indicator.
                    if (pose.IsSelected && notUs) { pose.IsSelected = false; }
                    if (pose.IsHighlighted && !MouseOver(_menuButton)) { pose.IsHighlighted = false; }
                }
                // Another button holding the light keeps it.
                foreach (SplashMenuSelectionState other in new[]
                {
                    _splash.StartGameButton, _splash.OptionsButton, _splash.CreditsButton, _splash.QuitButton
                })
                {
                    // Another button's hover always wins, and its selection wins unless the mouse
                    // is over CO-OP, so hover on CO-OP beats keyboard selection elsewhere.
                    if (other != null && (other.IsHighlighted || (other.IsSelected && !pose.IsHighlighted))) return;
                }
                // Neither selected nor hovered, so the indicator stays wherever the menu put it.
                if (!pose.IsSelected && !pose.IsHighlighted) return;
                if (!ind.gameObject.activeSelf) ind.gameObject.SetActive(true);
                // Uses CO-OP's own cursor target, the one set during the layout shift.
                ind.anchoredPosition = pose.CursorTargetPosition;
            }
            catch { }
        }

        /// <summary>Mouse inside a button's rect.</summary>
        private static bool MouseOver(GameObject go)
        {
            // Reports false when there is no mouse or the object has no RectTransform.
            Mouse m = Mouse.current;
            RectTransform rt = go.GetComponent<RectTransform>();
            if (m == null || rt == null) return false;
            Canvas canvas = null;
            // The walk goes all the way up, so the outermost Canvas found is the one whose render
            // mode is used.
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                Canvas c = t.GetComponent<Canvas>();
                if (c != null) canvas = c;
            }
            // Screen-space overlay takes a null camera; other modes use the canvas's world camera.
            Camera cam = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            return RectTransformUtility.RectangleContainsScreenPoint(rt, m.position.ReadValue(), cam);
        }

        /// <summary>
        /// The indices 0, 1 and 2 hold Start, CO-OP and OPTIONS; Start may be null.
        /// </summary>
        private static void FixNavigation(GameObject start, GameObject coop, GameObject options)
        {
            Selectable[] sel =
            {
                start?.GetComponent<Selectable>(),
                coop.GetComponent<Selectable>(),
                options.GetComponent<Selectable>(),
            };
            Selectable cloneSel = sel[1];
            // Nothing is changed when CO-OP has no Selectable.
            if (cloneSel == null) return;
            // Only when OPTIONS already uses explicit navigation.
            Selectable optionsSel = sel[2];
            // When OPTIONS exists but uses automatic navigation, nothing is changed; the clone, a
            // copy of OPTIONS, keeps the same mode.
            if (optionsSel != null && optionsSel.navigation.mode != Navigation.Mode.Explicit) return;
            // Navigation is a struct, so each change is made on a copy that is then assigned back.
            Navigation nav = cloneSel.navigation;
            nav.mode = Navigation.Mode.Explicit;
            // Down from Start goes to CO-OP and up from OPTIONS goes to CO-OP; the other
            // directions keep what was copied or already set.
            nav.selectOnUp = sel[0];
            nav.selectOnDown = optionsSel;
            cloneSel.navigation = nav;
            if (sel[0] != null)
            {
                Navigation b = sel[0].navigation;
                b.selectOnDown = cloneSel;
                sel[0].navigation = b;
            }
            if (optionsSel != null)
            {
                Navigation b = optionsSel.navigation;
                b.selectOnUp = cloneSel;
                optionsSel.navigation = b;
            }
        }

        // ----- open/close ----------------------------------------------------

        internal static void Open()
        {
            // A second click while open is ignored, so modules already disabled aren't recorded
            // again.
            if (_open) return;
            // Built lazily on the first open and kept afterwards, since Build marks it
            // DontDestroyOnLoad.
            if (_root == null) Build();
            _root.SetActive(true);
            _open = true;
            // The 0.25 s window keeps the A or Enter that clicked CO-OP from also joining a
            // player.
            _ignoreInputUntil = Time.unscaledTime + 0.25f;
            // The splash's input module is off while the screen is open.
            EventSystem system = EventSystem.current;
            BaseInputModule module = system != null ? system.currentInputModule : null;
            // Only a module this call actually disabled is remembered, so Close never enables one
            // that was already off.
            if (module != null && module.enabled)
            {
                module.enabled = false;
                _disabledModule = module;
            }
            // The game's UI map is off while the screen is open, so the same presses don't
            // also reach the game's menu.
            try
            {
                // Any link in the chain being null leaves the map untouched.
                InputActionMap map = MainUIManager.Instance?.InputManager?.UIMap;
                // Only an enabled map is disabled and remembered.
                if (map is { enabled: true })
                {
                    map.Disable();
                    _disabledUiMap = map;
                }
            }
            catch (Exception e) { Info("Could not disable the UIMap: " + e.Message); }
        }

        /// <summary>
        /// Also called from Tick when a match starts; safe to call when the screen was never built.
        /// </summary>
        private static void Close()
        {
            _open = false;
            if (_root != null) _root.SetActive(false);
            if (_disabledModule != null)
            {
                _disabledModule.enabled = true;
                _disabledModule = null;
            }
            if (_disabledUiMap != null)
            {
                // Enable errors are swallowed; the reference is dropped either way.
                try { _disabledUiMap.Enable(); } catch { }
                _disabledUiMap = null;
            }
            // Nothing selected now; Start is selected again on the next frame.
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
            // Tick reselects Start once this frame is over, after the EventSystem has processed
            // the cleared selection.
            _reselectStartAt = Time.frameCount + 1;
            // The joined players are handed to the game.
            SoulstoneCoop.CoopPlayers.DroneJoin();
            // Describe is a lazy iterator; string.Join walks it here, after DroneJoin.
            Info("Players: " + string.Join(", ", Describe()));
        }

        /// <summary>Description of the players: "P1=..., P2=..." (slot = index).</summary>
        private static IEnumerable<string> Describe()
        {
            // Yields one entry per joined slot in slot order, with an empty result when nobody has
            // joined.
            for (int i = 0; i < CoopPlayers.Count; i++)
            {
                yield return $"P{i + 1}={CoopPlayers.Describe(CoopPlayers.DeviceOf(i))}";
            }
        }

        /// <summary>
        /// Join and Leave results are shown through this; a new message replaces the old one and
        /// restarts the 3 s.
        /// </summary>
        private static void Say(string msg)
        {
            _lastMessage = msg;
            _messageUntil = Time.unscaledTime + 3f;
        }

        /// <summary>
        /// Input is read first, then Render runs, unless a press closed the screen this frame.
        /// </summary>
        private static void UpdateScreen()
        {
            // Input is ignored for a moment after opening.
            if (Time.unscaledTime >= _ignoreInputUntil)
            {
                // Shared across the pad loop, so only one new pad can join per frame.
                bool claimed = false;
                ReadOnlyArray<Gamepad> pads = Gamepad.all;
                for (int i = 0; i < pads.Count; i++)
                {
                    Gamepad p = pads[i];
                    // A pad is joined when any slot holds its Gamepad.all index.
                    bool isMine = Joined(i);
                    bool confirmDown = p.buttonSouth.wasPressedThisFrame; // A / X
                    bool cancelDown = p.buttonEast.wasPressedThisFrame;   // B / Circle

                    // A joined pad pressing A does nothing here; its press falls through to the B
                    // and START checks.
                    if (confirmDown && !isMine)
                    {
                        // One join per frame: a mirrored/virtual controller would otherwise take a second slot.
                        if (claimed)
                        {
                            Info($"pad {i} ('{p.displayName}') pressed A in the same frame as another controller: " +
                                 "ignored (mirrored/virtual controller?).");
                        }
                        else
                        {
                            claimed = true;
                            Say(SoulstoneCoop.CoopPlayers.Join(i));
                            Info($"pad {i} joined: '{p.displayName}'.");
                        }
                    }
                    else if (cancelDown)
                    {
                        // B leaves for a joined pad; from an unjoined pad it only closes the
                        // screen while no slot is taken.
                        if (isMine)
                        {
                            Say(SoulstoneCoop.CoopPlayers.Leave(i));
                        }
                        else if (SoulstoneCoop.CoopPlayers.Count == 0)
                        {
                            // Back only while nobody has joined.
                            Close();
                            // Returning skips later pads and Render, since the screen is now
                            // hidden.
                            return;
                        }
                    }
                    else if (p.startButton.wasPressedThisFrame && CoopPlayers.DeviceOf(0) == i)
                    {
                        // P1 pressed START: close the screen.
                        Close();
                        return;
                    }
                }

                Keyboard kb = Keyboard.current;
                if (kb != null)
                {
                    // The keyboard is handled after every pad, so a pad's join on the same frame
                    // takes its slot first.
                    bool isMine = Joined(-1);
                    if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
                    {
                        // Enter joins an unjoined keyboard; a joined keyboard closes only when it
                        // is P1, otherwise Enter does nothing.
                        if (!isMine)
                        {
                            Say(SoulstoneCoop.CoopPlayers.Join(-1));
                        }
                        else if (CoopPlayers.DeviceOf(0) == -1)
                        {
                            // The keyboard is P1: Enter confirms.
                            Close();
                            return;
                        }
                    }
                    else if (kb.escapeKey.wasPressedThisFrame)
                    {
                        // Unlike a pad's B, Esc from an unjoined keyboard closes the screen even
                        // when pads have joined.
                        if (isMine)
                        {
                            Say(SoulstoneCoop.CoopPlayers.Leave(-1));
                        }
                        else
                        {
                            Close();
                            return;
                        }
                    }
                }
            }

            // Still runs during the ignore window, so the cards show at once after opening.
            Render();
        }

        private static bool Joined(int device)
        {
            // A linear search over the joined slots; -1 asks about the keyboard.
            for (int i = 0; i < CoopPlayers.Count; i++)
            {
                if (CoopPlayers.DeviceOf(i) == device) return true;
            }
            return false;
        }

        /// <summary>
        /// KeyboardSlot &gt;= 0 means the keyboard already has a slot, so Enter is left out of the
        /// prompt.
        /// </summary>
        private static string JoinText() => CoopPlayers.KeyboardSlot >= 0
            ? Loc.T("Press A to join", "Aperte A para entrar")
            : Loc.T("Press A or Enter to join", "Aperte A ou Enter para entrar");

        private static void Render()
        {
            // Slots fill in order, so slot i is taken exactly when i < Count; e.g. with Count 2,
            // P1 and P2 show devices, P3 the join prompt and P4 a dash.
            for (int i = 0; i < 4; i++)
            {
                bool on = i < CoopPlayers.Count;
                string number = $"<size=130%><b>P{i + 1}</b></size>";
                string line = on
                    ? CoopPlayers.Describe(CoopPlayers.DeviceOf(i))
                    : (i == CoopPlayers.Count ? "<color=#DDDDDD>" + JoinText() + "</color>"
                                              : "<color=#666666>—</color>");
                _slotTexts[i].text = number + "\n" + line;
                Color c = SlotColors[i];
                // Taken slots get their player colour at 0.55 alpha; free ones get a faint white
                // frame.
                _slotFrames[i].color = on ? new Color(c.r, c.g, c.b, 0.55f) : new Color(1f, 1f, 1f, 0.08f);
            }

            // Names the confirm key by P1's device: Enter for the keyboard, START for a pad.
            string startKey = CoopPlayers.DeviceOf(0) == -1 ? "Enter" : "START";
            // True while the keyboard has no slot, so Esc still means back for it, not leave.
            bool escActive = CoopPlayers.KeyboardSlot < 0;
            string keys = escActive ? Loc.T("A (or Enter): join", "A (ou Enter): entrar") : Loc.T("A: join", "A: entrar");
            string backKey = escActive ? Loc.T("B (or Esc)", "B (ou Esc)") : Loc.T("B (or Esc on the keyboard)", "B (ou Esc no teclado)");
            // With nobody joined only join and back are offered; otherwise leave and P1's confirm
            // are shown as well.
            _hint.text = CoopPlayers.Count == 0
                ? $"{keys}      {Loc.T("B (or Esc): back", "B (ou Esc): voltar")}"
                : $"{keys}      {backKey}: {Loc.T("leave", "sair")}      {Loc.F("P1's {0}: confirm", "{0} do P1: confirmar", startKey)}";
            // Cleared once the 3 s from Say have passed.
            _message.text = _lastMessage != null && Time.unscaledTime < _messageUntil ? _lastMessage : "";
            // CoopEnabled picks between a green player count and a grey prompt asking for two or
            // more players.
            _title.text = CoopPlayers.CoopEnabled
                ? $"{Loc.CoopName.ToUpperInvariant()}  <size=60%><color=#7CFF8A>{Loc.F("{0} players", "{0} jogadores", CoopPlayers.Count)}</color></size>"
                : $"{Loc.CoopName.ToUpperInvariant()}  <size=60%><color=#BBBBBB>{Loc.T("join with 2 or more to play together", "entre com 2 ou mais para jogar junto")}</color></size>";
        }

        private static void Build()
        {
            _root = new GameObject("SoulstoneCoopScreen");
            // Kept across scene loads, so the screen survives leaving and re-entering the start
            // menu.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The high sorting order puts this overlay above canvases with a lower order.
            canvas.sortingOrder = 1000;
            CanvasScaler cs = _root.AddComponent<CanvasScaler>();
            cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Laid out for 1920x1080 and scaled with the screen, so the fixed coordinates below
            // are in reference units.
            cs.referenceResolution = new Vector2(1920, 1080);

            // Background.
            GameObject bgGo = Rect("Background", _root.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(4000f, 3000f)).gameObject;
            bgGo.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.86f);

            // Top title + row of four slots (P1..P4) + bottom texts.
            _title = Text("Title", _root.transform, new Vector2(0f, 330f), new Vector2(1400f, 90f), 64f);
            for (int i = 0; i < 4; i++)
            {
                // Centres are 370 apart: -555, -185, 185 and 555, which leaves 40 units between
                // 330-wide cards.
                float x = -555f + i * 370f;
                RectTransform box = Rect("Slot" + i, _root.transform, new Vector2(0.5f, 0.5f), new Vector2(x, 30f), new Vector2(330f, 300f));
                _slotFrames.Add(box.gameObject.AddComponent<Image>());
                // The inner panel is 12 units smaller each way, leaving a 6-unit border where the
                // frame colour shows.
                GameObject inner = Rect("Inner", box, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(318f, 288f)).gameObject;
                inner.AddComponent<Image>().color = new Color(0.06f, 0.05f, 0.10f, 0.95f);
                // The label is parented to the card, so its position is relative to the card's
                // centre.
                TextMeshProUGUI t = Text("Label", box, Vector2.zero, new Vector2(300f, 260f), 34f);
                t.color = SlotColors[i];
                _slotTexts.Add(t);
            }
            _message = Text("Message", _root.transform, new Vector2(0f, -200f), new Vector2(1400f, 50f), 30f);
            _message.color = new Color(1f, 0.82f, 0.30f);
            _hint = Text("Hint", _root.transform, new Vector2(0f, -300f), new Vector2(1600f, 50f), 30f);
            _hint.color = new Color(0.85f, 0.85f, 0.85f);

            // Built hidden; Open shows it.
            _root.SetActive(false);
        }

        /// <summary>
        /// Both anchors sit on one point, so sizeDelta is the rect's actual size and pos is its
        /// offset from that point.
        /// </summary>
        private static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            GameObject go = new GameObject(name);
            RectTransform rt = go.AddComponent<RectTransform>();
            // Parented with worldPositionStays false, so the local values set next are used as
            // they are.
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        private static TextMeshProUGUI Text(string name, Transform parent, Vector2 pos, Vector2 size, float fontSize)
        {
            TextMeshProUGUI t = Rect(name, parent, new Vector2(0.5f, 0.5f), pos, size).gameObject.AddComponent<TextMeshProUGUI>();
            // Uses the captured menu font when there is one; otherwise the component keeps its
            // default.
            if (_font != null) t.font = _font;
            Loc.ApplyGameFont(t);
            t.fontSize = fontSize;
            t.alignment = TextAlignmentOptions.Center;
            t.enableWordWrapping = true;
            // Labels don't block pointer raycasts.
            t.raycastTarget = false;
            t.color = Color.white;
            return t;
        }
    }
}
