using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

namespace SoulstoneCoop;

// Co-op menu: a button on the title menu opens a screen where players join in order.
//
//   - A on a controller                     = that controller joins.
//   - Enter on the keyboard                 = the keyboard player joins.
//   - B or Escape                           = that player leaves (nobody joined: back to the title).
//   - START of P1 (Enter for a keyboard P1) = confirm and close.
internal static class CoopScreen
{
    /// <summary>
    /// Gamepads are identified by their index in Gamepad.all (0 and up), so -1 never collides with
    /// a pad.
    /// </summary>
    const int KeyboardDevice = -1;

    static void Info(string msg) => Plugin.Log.LogInfo("[Co-op menu] " + msg);

    // Menu: button right after "Options" (copy of it).
    static GameObject _menuButton;
    static float _nextButtonSearch;

    static GameObject _root;
    static TextMeshProUGUI _title, _hint, _message;
    static TMP_FontAsset _font;
    static bool _open;

    static readonly System.Collections.Generic.List<TextMeshProUGUI> _slotTexts = new();
    static readonly System.Collections.Generic.List<Image> _slotFrames = new();

    /// <summary>
    /// Indexed 0 to 3 by slot, so at least four colors are needed.
    /// </summary>
    static readonly Color[] SlotColors = CoopPlayers.Colors;

    // Frame at which "Start game" is re-selected (the splash's own sequence:
    // deselect for a moment + OnSelect).
    static int _reselectStartAt;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameLoop), "Update")]
    static void Tick() // runs after GameLoop.Update (title, menus and the match)
    {
        try
        {
            CoopGameDefaults.TryApply();

            // Player-1 detection runs on every screen while the co-op screen is closed.
            if (!CoopPlayers.HasP1 && !_open) DetectP1();

            // The co-op screen never stays open in a match, and the menu button is not searched
            // for there.
            if (CoopInput.InMatch())
            {
                if (_open) Close();
                return;
            }

            EnsureMenuButton();

            if (_open) UpdateScreen();
            else if (_reselectStartAt > 0 && Time.frameCount >= _reselectStartAt)
            {
                // Cleared before selecting, so an exception below doesn't retry every frame.
                _reselectStartAt = 0;
                var startGo = _splash != null && _splash.StartGameButton != null
                    ? _splash.StartGameButton.gameObject : null;
                if (startGo != null && EventSystem.current != null)
                    EventSystem.current.SetSelectedGameObject(startGo);
                ForceIndicatorOnStart();
                try
                {
                    var ev = new BaseEventData(EventSystem.current);
                    startGo?.GetComponent<Selectable>()?.OnSelect(ev);
                    // OnSelect is sent both to the GameObject's Selectable and to the splash's
                    // StartGameButton state so that both show Start as chosen.
                    _splash?.StartGameButton?.OnSelect(ev);
                }
                catch (Exception ex) { Info("Start game select: " + ex.Message); }
            }
        }
        catch (Exception ex) { Plugin.Log.LogError("[Co-op menu] error: " + ex); }
    }

    // ---- Player 1 detection -----------------------------------------------------------------

    static void DetectP1()
    {
        var kb = Keyboard.current;
        // anyKey is a cheap check before scanning every key.
        if (kb != null && kb.anyKey.wasPressedThisFrame && RealKeyPressed(kb))
        {
            CoopPlayers.SetP1(KeyboardDevice);
            return;
        }

        // The keyboard is checked first, and among pads the lowest index in Gamepad.all wins when
        // several press in the same frame.
        var pads = Gamepad.all;
        for (int i = 0; i < pads.Count; i++)
            if (AnyButtonPressed(pads[i])) { CoopPlayers.SetP1(i); return; }
    }

    // Tab, modifier keys, PrintScreen and F1–F12 don't count: alt-tab, screenshots and
    // overlay hotkeys would otherwise pick player 1 by accident.
    static bool RealKeyPressed(Keyboard kb)
    {
        foreach (var k in kb.allKeys)
        {
            if (k == null || !k.wasPressedThisFrame) continue;
            var key = k.keyCode;
            // Relies on the Input System Key enum order, where LeftShift to ContextMenu spans the
            // Shift, Alt, Ctrl and Meta keys plus ContextMenu.
            bool ignored = key == Key.Tab || (key >= Key.LeftShift && key <= Key.ContextMenu)
                           || key == Key.PrintScreen;
            if (!(ignored || (key >= Key.F1 && key <= Key.F12)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The stick is read by level, not by edge: it counts past about 0.71 deflection (squared
    /// magnitude 0.5) for as long as it is held.
    /// </summary>
    static bool AnyButtonPressed(Gamepad p)
    {
        // Face buttons, start/select, shoulders, triggers and d-pad count as a press.
        // The stick only counts if it's clearly moved.
        return p.buttonSouth.wasPressedThisFrame || p.buttonEast.wasPressedThisFrame
            || p.buttonWest.wasPressedThisFrame || p.buttonNorth.wasPressedThisFrame
            || p.startButton.wasPressedThisFrame || p.selectButton.wasPressedThisFrame
            || p.leftShoulder.wasPressedThisFrame || p.rightShoulder.wasPressedThisFrame
            || p.leftTrigger.wasPressedThisFrame || p.rightTrigger.wasPressedThisFrame
            || p.dpad.up.wasPressedThisFrame || p.dpad.down.wasPressedThisFrame
            || p.dpad.left.wasPressedThisFrame || p.dpad.right.wasPressedThisFrame
            || p.leftStick.ReadValue().sqrMagnitude > 0.5f;
    }

    // ---- Button on the menu ----
    // Clones the options button into the options' place and moves the buttons below it
    // down by one step (same spacing as the column), cursor targets included.

    static void EnsureMenuButton()
    {
        // Already created: follows the options' fade, lights Start once it ends and
        // positions the indicator.
        if (_menuButton != null)
        {
            if (_menuButtonGroup != null && _optionsGroup != null) _menuButtonGroup.alpha = _optionsGroup.alpha;
            // With no options CanvasGroup there is no fade to wait for, so Start is lit at once.
            if (_lightStartAfterFade && (_optionsGroup == null || _optionsGroup.alpha >= 0.99f))
            {
                _lightStartAfterFade = false;
                var cur = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                var startSel = _splash != null && _splash.StartGameButton != null
                    ? _splash.StartGameButton.gameObject : null;
                // Only when nothing else took the selection in the meantime.
                if (EventSystem.current != null
                    && (cur == null || (startSel != null && cur.Pointer == startSel.Pointer)))
                {
                    EventSystem.current.SetSelectedGameObject(null);
                    // Deselect now and reselect Start next frame, the same two-step sequence Close
                    // uses.
                    _reselectStartAt = Time.frameCount + 1;
                }
            }
            MoveIndicatorToCoop();
            return;
        }
        if (Time.unscaledTime < _nextButtonSearch) return;
        // FindObjectOfType runs at most every 0.1 s while the button is missing.
        _nextButtonSearch = Time.unscaledTime + 0.1f;

        var splash = UnityEngine.Object.FindObjectOfType<SplashScreenPanel>();
        if (splash == null || !splash.isActiveAndEnabled || splash.OptionsButton == null) return;
        var optionsGo = splash.OptionsButton.gameObject;
        var parent = optionsGo.transform.parent;
        if (parent == null) return;

        var existing = parent.Find("CoopButton");
        // A clone already under the parent is adopted as it is. Positions and cursor targets are
        // not shifted a second time.
        if (existing != null)
        {
            _menuButton = existing.gameObject;
            _menuButtonGroup = _menuButton.GetComponent<CanvasGroup>();
            _optionsGroup = optionsGo.GetComponent<CanvasGroup>();
            _splash = splash;
            return;
        }

        var optGroup = optionsGo.GetComponent<CanvasGroup>();
        // Reset so that while options is still invisible the search repeats on the very next frame
        // instead of waiting 0.1 s.
        _nextButtonSearch = 0;
        if (optGroup != null && optGroup.alpha < 0.01f) return; // options still invisible

        GameObject startGo = splash.StartGameButton != null ? splash.StartGameButton.gameObject : null;
        GameObject quitGo = splash.QuitButton != null ? splash.QuitButton.gameObject : null;

        var coop = UnityEngine.Object.Instantiate(optionsGo, parent);
        coop.name = "CoopButton";
        _lightStartAfterFade = true;          // light Start once the fade ends
        // The options' sibling index puts the clone right before options, its place in a
        // LayoutGroup column.
        coop.transform.SetSiblingIndex(optionsGo.transform.GetSiblingIndex());
        _menuButton = coop;
        _menuButtonGroup = coop.GetComponent<CanvasGroup>();
        _optionsGroup = optGroup;

        // The copy follows the options' alpha (above) instead of running its own fade.
        foreach (var mb in coop.GetComponents<MonoBehaviour>())
            if (mb.GetIl2CppType().Name == "CanvasAlphaAnimation") mb.enabled = false;

        // Without a LayoutGroup: takes the options' place and pushes options (and quit)
        // one step down.
        if (parent.GetComponent<LayoutGroup>() == null && startGo != null)
        {
            // Step between neighbouring buttons. Example: options at y = -100 and quit at y = -180
            // gives gap (0, -80). Co-op takes -100, options move to -180 and quit to -260. Without
            // quit, the start-to-options step is used.
            var gap = quitGo != null
                ? quitGo.transform.localPosition - optionsGo.transform.localPosition
                : optionsGo.transform.localPosition - startGo.transform.localPosition;
            coop.transform.localPosition = optionsGo.transform.localPosition;
            optionsGo.transform.localPosition += gap;
            if (quitGo != null) quitGo.transform.localPosition += gap;

            // Never taller than one step of the column.
            var rt = coop.GetComponent<RectTransform>();
            // A gap of 1 unit or less (side-by-side or overlapping buttons) leaves the height
            // alone. Otherwise a 100-tall button in an 80-unit column shrinks to 80.
            if (rt != null && global::System.Math.Abs(gap.y) > 1f)
                if (rt.rect.height > global::System.Math.Abs(gap.y))
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, global::System.Math.Abs(gap.y));
            // Cursor targets move the same way (by quit's distance, or the position gap).
            var i0 = optionsGo.GetComponent<SplashMenuSelectionState>();
            var i1 = quitGo != null ? quitGo.GetComponent<SplashMenuSelectionState>() : null;
            var i2 = coop.GetComponent<SplashMenuSelectionState>();
            if (i0 != null && i2 != null)
            {
                // Example: quit's target 40 units below options' gives gap2 (0, -40). Co-op's
                // target becomes options' old one, and options and quit each move down 40.
                var gap2 = i1 != null
                    ? i1.CursorTargetPosition - i0.CursorTargetPosition
                    : new Vector2(gap.x, gap.y);
                // i0's old target is read before it is shifted, so the clone lands where options
                // pointed.
                i2.CursorTargetPosition = i0.CursorTargetPosition;
                i0.CursorTargetPosition = i0.CursorTargetPosition + gap2;
                if (i1 != null) i1.CursorTargetPosition = i1.CursorTargetPosition + gap2;
            }
        }
        _splash = splash;

        // Disables the copied "Localized" components (they would overwrite the text).
        foreach (var mb in coop.GetComponentsInChildren<MonoBehaviour>(true))
            if (mb.GetIl2CppType().Name.Contains("Localized")) mb.enabled = false;

        foreach (var text in coop.GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            Loc.Live(text, () => Loc.CoopName);
            // The first clone text's font is kept for the screen. If Build ran before this, its
            // texts keep the default font.
            if (_font == null) _font = text.font;
        }

        var btn = coop.GetComponent<Button>();
        if (btn != null)
        {
            // The copy carried over the options' listeners: replaced by Open only.
            btn.onClick = new Button.ButtonClickedEvent();
            // The cast turns the managed Action into the UnityAction the listener list takes.
            btn.onClick.AddListener((UnityEngine.Events.UnityAction)new Action(Open));

            // Order on the screen: Start first, then co-op, then options.
            FixNavigation(startGo, coop, optionsGo);
        }
        else Info("The copied button has no UnityEngine.UI.Button; the click was not wired.");
    }

    // Lights "Start game": every button's highlight is cleared and only Start stays
    // selected, with the indicator moved onto it.
    static void ForceIndicatorOnStart()
    {
        try
        {
            if (_splash == null) return;
            var start = _splash.StartGameButton;
            foreach (var b in new[] { _splash.StartGameButton, _splash.OptionsButton,
                                       _splash.QuitButton, _menuButton != null ? _menuButton.GetComponent<SplashMenuSelectionState>() : null })
            {
                if (b == null) continue;
                b.IsHighlighted = false;
                b.IsSelected = start != null && b.Pointer == start.Pointer;
            }
            var indicator = _splash.SelectedItemIndicator;
            if (indicator != null && start != null)
            {
                indicator.gameObject.SetActive(true);
                indicator.anchoredPosition = start.CursorTargetPosition;
            }
        }
        catch (Exception ex) { Info("Start game light: " + ex.Message); }
    }

    // Moves the splash's indicator onto the co-op button while it is selected or hovered
    // and no other menu button is lit.
    static void MoveIndicatorToCoop()
    {
        try
        {
            var state = _menuButton.GetComponent<SplashMenuSelectionState>();
            var indicator = _splash != null ? _splash.SelectedItemIndicator : null;
            if (state == null || indicator == null || !_menuButton.activeInHierarchy) return;
            // Releases the button's "selected" state once the selection has left it.
            var cur = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            bool isCurrent = cur != null && cur.Pointer == _menuButton.Pointer;
            if (state.IsSelected && !isCurrent) state.IsSelected = false;
            // Hover ends once the mouse is off the button.
            if (state.IsHighlighted && !MouseOver(_menuButton)) state.IsHighlighted = false;

            // Another button highlighted (or selected while ours isn't hovered) keeps the indicator.
            foreach (var other in new[] { _splash.StartGameButton, _splash.OptionsButton, _splash.CreditsButton, _splash.QuitButton })
            {
                // Another button that is hovered, or selected while ours is not hovered, keeps the
                // indicator. Mouse hover thus beats keyboard or pad selection.
                if (other != null && (other.IsHighlighted || (other.IsSelected && !state.IsHighlighted)))
                    return;
            }

            if (!state.IsSelected && !state.IsHighlighted) return; // nobody lit the button
            if (!indicator.gameObject.activeSelf) indicator.gameObject.SetActive(true);
            indicator.anchoredPosition = state.CursorTargetPosition;
        }
        catch { }
    }

    static bool MouseOver(GameObject go)
    {
        var mouse = Mouse.current;
        var rt = go.GetComponent<RectTransform>();
        if (mouse == null || rt == null) return false;
        // SCREEN-space canvas: the hit-test wants NO camera (worldCamera is only for
        // WorldSpace/Camera-space canvases).
        Canvas canvas = null;
        // The loop keeps overwriting canvas, so the outermost (root) Canvas is the one that
        // decides the camera.
        for (var t = go.transform; t != null; t = t.parent)
        {
            var c = t.GetComponent<Canvas>();
            if (c != null) canvas = c;              // the outermost (root) canvas wins
        }
        var cam = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        return RectTransformUtility.RectangleContainsScreenPoint(rt, mouse.position.ReadValue(), cam);
    }

    static void FixNavigation(GameObject start, GameObject coop, GameObject options)
    {
        var s = start?.GetComponent<Selectable>();
        var c = coop.GetComponent<Selectable>();
        var o = options.GetComponent<Selectable>();
        if (c == null) return;
        // Only explicit navigation is rewired. With automatic navigation, Unity finds neighbours
        // by position, which already includes the clone.
        if (o != null && o.navigation.mode != Navigation.Mode.Explicit) return; // don't mess if there's no need

        var nav = c.navigation;
        nav.mode = Navigation.Mode.Explicit;
        nav.selectOnUp = s;
        nav.selectOnDown = o;
        c.navigation = nav;

        if (s != null)
        {
            var sn = s.navigation;
            sn.selectOnDown = c;
            s.navigation = sn;
        }
        if (o != null)
        {
            var on = o.navigation;
            on.selectOnUp = c;
            o.navigation = on;
        }
    }

    // ---- Screen ----

    static bool _lightStartAfterFade;   // waiting for options to reach full opacity
    static float _ignoreInputUntil;    // ignores the opening press's A/B/Enter/Esc
    static BaseInputModule _disabledModule;
    static CanvasGroup _menuButtonGroup, _optionsGroup;
    static InputActionMap _disabledUiMap;
    static string _lastMessage;
    static float _messageUntil;
    static SplashScreenPanel _splash;

    internal static void Open()
    {
        if (_open) return;
        if (_root == null) Build();
        _root.SetActive(true);
        _open = true;
        // 0.25 s of unscaled time. The press that clicked the button is still "this frame" and
        // would otherwise join or leave a player.
        _ignoreInputUntil = Time.unscaledTime + 0.25f;

        // While the co-op screen is open: disables the EventSystem's UI input so that
        // pressing A doesn't also press a focused menu button (Options, Quit...) underneath.
        var es = EventSystem.current;
        var module = es != null ? es.currentInputModule : null;
        // Only a module that was enabled is remembered, so Close never turns on one that was
        // already off.
        if (module != null && module.enabled)
        {
            module.enabled = false;
            _disabledModule = module;
        }
        // The game's own UIMap (global UI actions) is disabled too, so the menus behind
        // don't react to the presses the co-op screen reads.
        try
        {
            var map = MainUIManager.Instance?.InputManager?.UIMap;
            if (map != null && map.enabled) { map.Disable(); _disabledUiMap = map; }
        }
        catch (Exception ex) { Info("Could not disable the UIMap: " + ex.Message); }
    }

    static void Close()
    {
        // Restores input only for what Open disabled, then clears the references so a second Close
        // does nothing to them.
        _open = false;
        if (_root != null) _root.SetActive(false);
        if (_disabledModule != null)
        {
            _disabledModule.enabled = true;
            _disabledModule = null;
        }
        if (_disabledUiMap != null)
        {
            try { _disabledUiMap.Enable(); } catch { }
            _disabledUiMap = null;
        }
        // Deselects for one frame, then (in Tick) SetSelectedGameObject + OnSelect on
        // "Start game", the splash's own sequence.
        if (EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(null);
        _reselectStartAt = Time.frameCount + 1;
        CoopPlayers.DroneJoin();
        Info("Players: " + string.Join(", ", Describe()));
    }

    static System.Collections.Generic.IEnumerable<string> Describe()
    {
        for (int i = 0; i < CoopPlayers.Count; i++)
            yield return $"P{i + 1}={CoopPlayers.Describe(CoopPlayers.DeviceOf(i))}";
    }

    /// <summary>
    /// Messages show for 3 seconds of unscaled time.
    /// </summary>
    static void Say(string msg) { _lastMessage = msg; _messageUntil = Time.unscaledTime + 3f; }

    // ---- Online lobby (only when enabled in the config) ----

    // Y (North) or O: creates the lobby (outside one) or invites a friend (inside one).
    // X (West) or L: leaves the room.
    static bool OnlinePressed(out bool leave)
    {
        leave = false;
        if (!Plugin.OnlineEnabled.Value) return false;
        bool go = false;
        foreach (var pad in Gamepad.all)
        {
            if (pad.buttonNorth.wasPressedThisFrame) go = true;
            if (pad.buttonWest.wasPressedThisFrame) leave = true;
        }
        var kb = Keyboard.current;
        if (kb != null)
        {
            if (kb.oKey.wasPressedThisFrame) go = true;
            if (kb.lKey.wasPressedThisFrame) leave = true;
        }
        return go;
    }

    static void UpdateOnline(bool create, bool leave)
    {
        if (leave && SoulstoneCoop.Online.OnlineSession.InLobby)
        {
            SoulstoneCoop.Online.OnlineSession.Leave();
            Say(Loc.T("You left the online match", "Você saiu da partida online"));
            return;
        }
        if (!create) return;

        // Outside a lobby: creates the room. Inside one: invites a friend (unless it is full).
        if (!SoulstoneCoop.Online.OnlineSession.InLobby)
        {
            SoulstoneCoop.Online.OnlineSession.Host();
            Say(Loc.T("Creating the online match...", "Criando a partida online..."));
            return;
        }

        // Only the host checks for a full room. A guest's invite always goes through.
        if (SoulstoneCoop.Online.OnlineSession.IsHost && RoomFull(false))
        {
            Say(FullText());
            return;
        }
        SoulstoneCoop.Online.OnlineSession.Invite();
    }

    // Rows: the host, the host's local players, the other online members, then the drones.
    // The host publishes its local list ('L' local player, 'D' drone); guests read it back.
    static void RenderOnline()
    {
        var members = SoulstoneCoop.Online.OnlineSession.Members;
        var rows = new System.Collections.Generic.List<(int online, char kind, int deviceSlot)>();
        // members[0] is treated as the host. An empty member list adds no host row.
        if (members.Count > 0) rows.Add((0, ' ', -1));                 // the host

        bool isHost = SoulstoneCoop.Online.OnlineSession.IsHost;
        var fromHost = new System.Text.StringBuilder();
        if (isHost)
        {
            // Starts at 1 because slot 0 is the host's own player, already shown as the members[0]
            // row. Network players are skipped because they already appear as room members.
            for (int i = 1; i < CoopPlayers.Count; i++)
                if (!CoopPlayers.IsNetDevice(CoopPlayers.DeviceOf(i)))
                    fromHost.Append(CoopPlayers.IsDroneSlot(i) ? 'D' : 'L');
            SoulstoneCoop.Online.OnlineSession.PublishLocals(fromHost.ToString());
        }
        string locals = isHost ? fromHost.ToString() : SoulstoneCoop.Online.OnlineSession.HostLocals();
        // Walks the host's list, skipping the players that came over the network.
        int li = 0;
        // The host walks its own slots and the guest walks the published string. li only advances
        // for non-network slots, so locals[li] stays aligned with the host's slot order. The loop
        // runs twice so that all 'L' rows come before the other members and all 'D' rows after
        // them.
        for (int i = 1; isHost ? i < CoopPlayers.Count : li < locals.Length; i++)
        {
            if (isHost && CoopPlayers.IsNetDevice(CoopPlayers.DeviceOf(i))) continue;
            char k = li < locals.Length ? locals[li] : ' ';
            li++;
            if (k == 'L') rows.Add((-1, 'L', isHost ? i : -1));
        }
        for (int i = 1; i < members.Count; i++)
            rows.Add((i, ' ', -1));                                   // other players in this room
        li = 0;
        for (int i = 1; isHost ? i < CoopPlayers.Count : li < locals.Length; i++)
        {
            if (isHost && CoopPlayers.IsNetDevice(CoopPlayers.DeviceOf(i))) continue;
            char k = li < locals.Length ? locals[li] : ' ';
            li++;
            if (k == 'D') rows.Add((-1, 'D', isHost ? i : -1));
        }

        string hostName = members.Count > 0 ? Esc(members[0].Name) : "";
        // Only four rows are drawn. Any rows past the fourth are not shown.
        for (int i = 0; i < 4; i++)
        {
            var col = SlotColors[i];
            if (i < rows.Count && rows[i].online < 0)
            {
                string who = rows[i].deviceSlot >= 0
                    ? CoopPlayers.Describe(CoopPlayers.DeviceOf(rows[i].deviceSlot))
                    : rows[i].kind == 'D' ? Loc.F("Drone of {0}", "Drone de {0}", hostName)
                    : Loc.F("Local player of {0}", "Jogador local de {0}", hostName);
                _slotTexts[i].text = $"<size=130%><b>P{i + 1}</b></size> <size=80%>{Loc.T("local", "local")}</size>\n{who}";
                _slotFrames[i].color = new Color(col.r, col.g, col.b, 0.55f);
            }
            else if (i < rows.Count)
            {
                // online indexes members; row 0 is treated as the host, so members[0] is taken to
                // be the host.
                var m = members[rows[i].online];
                bool mine = m.Id == SoulstoneCoop.Online.OnlineSession.MyId;
                bool host = rows[i].online == 0;
                string role = host ? Loc.T("host", "host") : "";
                string state = host ? "" : (m.Ready ? "<color=#7CFF8A>" + Loc.T("ready", "pronto") + "</color>" : "<color=#DDDDDD>" + Loc.T("choosing", "escolhendo") + "</color>");
                string ping = mine ? Loc.T("you", "você") : (m.PingMs < 0 ? "..." : $"{m.PingMs} ms");
                // The version line shows only when a member reported a non-empty version that
                // differs from ours.
                string lastLobby = m.Version.Length > 0 && m.Version != SoulstoneCoop.Online.OnlineSession.ModVersion ? "\n<color=#FF7070>" + Loc.F("mod {0}", "mod {0}", m.Version) + "</color>" : "";
                // A hero string that doesn't parse as CharactersType just shows no hero line.
                string hero = System.Enum.TryParse<CharactersType>(m.Hero, out var hv)
                    ? "\n<color=#FFFFFF>" + CoopPlayers.HeroName(hv) + "</color>" : "";
                _slotTexts[i].text = $"<size=130%><b>P{i + 1}</b></size> <size=80%>{role}</size>\n{Esc(m.Name)}{hero}\n<size=80%>{ping}</size>\n{state}{lastLobby}";
                _slotFrames[i].color = new Color(col.r, col.g, col.b, 0.55f);
            }
            else
            {
                _slotTexts[i].text = $"<size=130%><b>P{i + 1}</b></size>\n<color=#666666>—</color>";
                _slotFrames[i].color = new Color(1f, 1f, 1f, 0.08f);
            }
        }

        string invite = Loc.T("Y (or O): invite a friend", "Y (ou O): convidar amigo"), leave = Loc.T("X (or L): leave the room", "X (ou L): sair da sala"), back = Loc.T("B (or Esc): back", "B (ou Esc): voltar");
        _hint.text = $"{invite}      {leave}      {back}";
        if (isHost) _hint.text += "\n" + Loc.T("A (or Enter): add a local player", "A (ou Enter): adicionar jogador local");
        string mismatch = SoulstoneCoop.Online.OnlineSession.VersionMismatch ? Loc.T("The players have different mod versions: everyone needs the same one", "Os jogadores têm versões diferentes do mod: todos precisam da mesma") : null;
        // The mismatch warning takes priority over the 3-second message and the default hint.
        _message.text = mismatch
            ?? (_lastMessage != null && Time.unscaledTime < _messageUntil ? _lastMessage
                : (SoulstoneCoop.Online.OnlineSession.IsHost ? Loc.T("Set up your hero; Fight waits until everyone is ready", "Monte seu herói; o Lutar espera todos ficarem prontos") : Loc.T("Set up your hero and press Fight to be ready", "Monte seu herói e aperte Lutar para ficar pronto")));
        _title.text = Loc.T("ONLINE", "ONLINE") + "  <size=60%><color=#7CFF8A>" + Loc.F("{0} players", "{0} jogadores", members.Count) + "</color></size>";
    }

    // Names come from other players' accounts: rich-text tags in them are neutralised.
    static string Esc(string s) => (s ?? "").Replace("<", "‹").Replace(">", "›");

    static void UpdateScreen()
    {
        // Online keys: create/invite or leave the room.
        bool create = false, leave = false;
        // Online keys are read before local input. When a leave is pressed inside a lobby, it wins
        // over create in UpdateOnline.
        if (Time.unscaledTime >= _ignoreInputUntil) create = OnlinePressed(out leave);
        if (create || leave) UpdateOnline(create, leave);

        // In a lobby: the host keeps the local join input; a guest only goes back
        // (Esc on the keyboard, B or START on a pad).
        if (SoulstoneCoop.Online.OnlineSession.InLobby)
        {
            if (Time.unscaledTime >= _ignoreInputUntil)
            {
                if (SoulstoneCoop.Online.OnlineSession.IsHost)
                {
                    // When the host closes the screen, the lobby rows are not redrawn onto the
                    // hidden screen.
                    if (LocalInput(true)) return;   // the screen was closed
                }
                else
                {
                    // A guest's START also goes back, because a guest has nothing to confirm.
                    bool back = Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame;
                    foreach (var pad in Gamepad.all)
                        if (pad.buttonEast.wasPressedThisFrame || pad.startButton.wasPressedThisFrame)
                            back = true;
                    if (back) { Close(); return; }
                }
            }
            RenderOnline();
            return;
        }

        if (Time.unscaledTime >= _ignoreInputUntil && LocalInput(inRoom: false)) return;
        Render();
    }

    /// <summary>
    /// Members includes the host, so guests are Count - 1. Max keeps an empty member list at 0.
    /// </summary>
    static int RoomGuests() => SoulstoneCoop.Online.OnlineSession.InLobby
        ? Math.Max(0, SoulstoneCoop.Online.OnlineSession.Members.Count - 1) : 0;
    /// <summary>
    /// Drones only count when joining a drone. Example: 3 local players with 1 drone and 2 room
    /// members gives 3 - 1 + 1 = 3, so a person may still join, but 3 + 1 = 4 refuses a drone.
    /// </summary>
    static bool RoomFull(bool drone) =>
        drone ? CoopPlayers.Count + RoomGuests() >= 4
              : CoopPlayers.Count - CoopPlayers.DroneCount() + RoomGuests() >= 4;

    // Returns true if the press closed the screen (no further processing: it would re-read the
    // same gamepads). inRoom: the online lobby runs on the same screen; there a full room
    // refuses joins and the host doesn't leave its own slot.
    static bool LocalInput(bool inRoom)
    {
        var pads = Gamepad.all;
        // Only one pad may join per frame. Leave and START are still read for every pad.
        bool claimed = false;   // ONE pad per frame
        for (int p = 0; p < pads.Count; p++)
        {
            var pad = pads[p];
            bool joined = Joined(p);

            bool a = pad.buttonSouth.wasPressedThisFrame;
            bool b = pad.buttonEast.wasPressedThisFrame;

            if (a && !joined)
            {
                if (claimed)
                    // Two pads pressed A in the same frame: most likely one device reporting
                    // as two (mirrored/virtual controller).
                    Info($"pad {p} ('{pad.displayName}') pressed A in the same frame as another controller: ignored (mirrored/virtual controller?).");
                else
                {
                    claimed = true;
                    if (inRoom && RoomFull(drone: false)) Say(FullText());
                    else { Say(CoopPlayers.Join(p)); Info($"pad {p} joined: '{pad.displayName}'{(inRoom ? " (online room)" : "")}."); }
                }
            }
            else if (b)
            {
                // A joined pad's B leaves, except the room host's own pad. For that pad, or any B
                // outside a room with nobody joined, it falls through to close the screen. A pad
                // that hasn't joined does nothing on B once players are joined outside a room.
                if (joined && !(inRoom && CoopPlayers.DeviceOf(0) == p)) Say(CoopPlayers.Leave(p));   // the host keeps its slot in a room
                else if (inRoom || CoopPlayers.Count == 0) { Close(); return true; }   // back to the title
            }
            else if (pad.startButton.wasPressedThisFrame)
            {
                // Inside a room, START on any pad closes the screen. Outside one, only P1's pad
                // can confirm.
                if (inRoom || CoopPlayers.DeviceOf(0) == p) { Close(); return true; }   // P1 confirms
            }
        }

        var kb = Keyboard.current;
        if (kb != null)
        {
            // The keyboard is handled even if a pad joined this frame, because claimed only limits
            // pads.
            bool joined = Joined(KeyboardDevice);
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
            {
                if (!joined && inRoom && RoomFull(drone: false)) Say(FullText());
                else if (!joined) Say(CoopPlayers.Join(KeyboardDevice));
                else if (CoopPlayers.DeviceOf(0) == KeyboardDevice) { Close(); return true; }   // keyboard P1 confirms
            }
            else if (kb.escapeKey.wasPressedThisFrame)
            {
                if (joined && !(inRoom && CoopPlayers.DeviceOf(0) == KeyboardDevice)) Say(CoopPlayers.Leave(KeyboardDevice));
                else if (inRoom || CoopPlayers.Count == 0) { Close(); return true; }
            }
        }
        return false;
    }

    static string FullText() => Loc.F("The room is full ({0} players)", "A sala está cheia ({0} jogadores)", 4);

    static bool Joined(int device)
    {
        for (int i = 0; i < CoopPlayers.Count; i++)
            if (CoopPlayers.DeviceOf(i) == device) return true;
        return false;
    }

    // ---- Layout ----

    static string JoinText() => CoopPlayers.KeyboardSlot >= 0
        ? Loc.T("Press A to join", "Aperte A para entrar")
        : Loc.T("Press A or Enter to join", "Aperte A ou Enter para entrar");

    static void Render()
    {
        for (int i = 0; i < 4; i++)
        {
            bool filled = i < CoopPlayers.Count;
            string who = $"<size=130%><b>P{i + 1}</b></size>";
            // Players join in order, so the slot at index Count is the next free one and shows the
            // join prompt.
            string body = filled ? CoopPlayers.Describe(CoopPlayers.DeviceOf(i))
                        : i == CoopPlayers.Count ? "<color=#DDDDDD>" + JoinText() + "</color>"
                        : "<color=#666666>—</color>";
            _slotTexts[i].text = who + "\n" + body;
            var col = SlotColors[i];
            _slotFrames[i].color = filled ? new Color(col.r, col.g, col.b, 0.55f) : new Color(1f, 1f, 1f, 0.08f);
        }

        string start = CoopPlayers.DeviceOf(0) == KeyboardDevice ? "Enter" : "START";
        var kbFree = CoopPlayers.KeyboardSlot < 0;
        string joinHint = kbFree ? Loc.T("A (or Enter): join", "A (ou Enter): entrar") : Loc.T("A: join", "A: entrar");
        string quit = kbFree ? Loc.T("B (or Esc)", "B (ou Esc)") : Loc.T("B (or Esc on the keyboard)", "B (ou Esc no teclado)");
        _hint.text = CoopPlayers.Count == 0
            ? joinHint + "      " + Loc.T("B (or Esc): back", "B (ou Esc): voltar")
            : $"{joinHint}      {quit}: {Loc.T("leave", "sair")}      {Loc.F("P1's {0}: confirm", "{0} do P1: confirmar", start)}";
        // The create-online hint only appears with 0 or 1 local players.
        if (Plugin.OnlineEnabled.Value && CoopPlayers.Count <= 1)
            _hint.text += "\n" + Loc.T("Y (or O): create an online match", "Y (ou O): criar partida online");
        _message.text = _lastMessage != null && Time.unscaledTime < _messageUntil ? _lastMessage : "";
        _title.text = CoopPlayers.CoopEnabled
            ? Loc.CoopName.ToUpperInvariant() + "  <size=60%><color=#7CFF8A>" + Loc.F("{0} players", "{0} jogadores", CoopPlayers.Count) + "</color></size>"
            : Loc.CoopName.ToUpperInvariant() + "  <size=60%><color=#BBBBBB>" + Loc.T("join with 2 or more to play together", "entre com 2 ou mais para jogar junto") + "</color></size>";
    }

    // ---- Building the screen ----

    static void Build()
    {
        _root = new GameObject("SoulstoneCoopScreen");
        // Built once and kept across scene loads; later Opens reuse _root.
        UnityEngine.Object.DontDestroyOnLoad(_root);

        var canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorts above the game's own canvases so the screen covers the title menu.
        canvas.sortingOrder = 1000;
        var scaler = _root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);

        // Background covering the whole screen
        var bg = Rect("Background", _root.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(4000, 3000)).gameObject;
        // 4000x3000 is larger than the 1920x1080 reference, so the dim background covers any
        // aspect ratio.
        bg.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.86f);

        _title = Text("Title", _root.transform, new Vector2(0f, 330f), new Vector2(1400f, 90f), 64f);

        for (int i = 0; i < 4; i++)
        {
            // Example: slot centers at -555, -185, 185 and 555, each 330 wide, leave a 40-unit gap
            // and are symmetric around the middle.
            float x = -555f + i * 370f;
            var slot = Rect($"Slot{i}", _root.transform, new Vector2(0.5f, 0.5f), new Vector2(x, 30f), new Vector2(330f, 300f));
            var frame = slot.gameObject.AddComponent<Image>();
            _slotFrames.Add(frame);
            // 6 units smaller than the slot, so a 6-unit border of the frame color shows around
            // it.
            var inner = Rect("Inner", slot, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(318f, 288f)).gameObject;
            inner.AddComponent<Image>().color = new Color(0.06f, 0.05f, 0.10f, 0.95f);
            var label = Text("Label", slot, Vector2.zero, new Vector2(300f, 260f), 34f);
            label.color = SlotColors[i];
            _slotTexts.Add(label);
        }

        _message = Text("Message", _root.transform, new Vector2(0f, -200f), new Vector2(1400f, 50f), 30f);
        _message.color = new Color(1f, 0.82f, 0.3f);

        _hint = Text("Hint", _root.transform, new Vector2(0f, -315f), new Vector2(1600f, 90f), 30f);
        _hint.color = new Color(0.85f, 0.85f, 0.85f);

        _root.SetActive(false);
    }

    static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size)
    {
        var go = new GameObject(name);
        var rt = go.AddComponent<RectTransform>();
        // false keeps the local values set below instead of converting from world space.
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = anchor;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return rt;
    }

    static TextMeshProUGUI Text(string name, Transform parent, Vector2 pos, Vector2 size, float fontSize)
    {
        var go = Rect(name, parent, new Vector2(0.5f, 0.5f), pos, size).gameObject;
        var t = go.AddComponent<TextMeshProUGUI>();
        if (_font != null) t.font = _font;
        Loc.ApplyGameFont(t);
        t.fontSize = fontSize;
        t.alignment = TextAlignmentOptions.Center;
        t.enableWordWrapping = true;
        // Labels don't catch raycasts, so they never block the mouse.
        t.raycastTarget = false;
        t.color = Color.white;
        return t;
    }
}
