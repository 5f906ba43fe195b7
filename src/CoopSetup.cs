using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using SoulstoneCoop.Online;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SoulstoneCoop;

/// <summary>
/// The pre-match setup. The Fight screen opens the turns, and the players pick their heroes one after the
/// other, from the last slot down to P1. A banner shows whose turn it is (P1 blue, P2 red, P3 green, P4 pink).
/// Only the device of the player whose turn it is stays enabled. When P1 confirms, the heroes chosen by the
/// others are handed out.
///
/// Online, the host counts the other lobby members as guests. Each guest takes a drone's slot out of the
/// turns. When that count changes during the setup, the turns are rebuilt.
/// </summary>
internal static class CoopSetup
{
    /// <summary>
    /// Every turn list ends with slot 0, so P1 always picks last, and P1's confirm is what ends the
    /// setup.
    /// </summary>
    static readonly List<int> _order = new();          // slots (0-3) in turn order
    /// <summary>
    /// Maps a slot to the hero it confirmed. Slot 0 is never stored, because its confirm hands out
    /// the picks and ends the setup instead.
    /// </summary>
    static readonly Dictionary<int, CharactersType> _chosen = new();
    static readonly List<InputDevice> _disabled = new();
    static readonly Dictionary<IntPtr, string> _fightOriginalText = new();
    static readonly string[] Colors = { "#4DBFFF", "#FF5252", "#73F273", "#F273E6" }; // P1 blue, P2 red, P3 green, P4 pink
    static readonly Dictionary<CharactersType, int> _taken = new();
    static float _openHeroesAt = -1f;
    static void Info(string msg) => Plugin.Log.LogInfo($"[Setup] {msg}");
    /// <summary>
    /// -1 outside the setup or once the turn index runs past the list.
    /// </summary>
    private static int CurrentSlot => _active && _turn < _order.Count ? _order[_turn] : -1;

    internal static int TurnSlot => CurrentSlot;

    /// <summary>
    /// Heroes already taken, each mapped to the player holding it. Online, this includes the lobby's
    /// players. During the setup it also includes the picks already made, except the current turn's.
    /// Offline and outside the setup, it is null.
    /// </summary>
    internal static Dictionary<CharactersType, int> TakenHeroes
    {
        get
        {
            if (OnlineSession.InLobby)
            {
                // The host reads its own local players, a guest the host's.
                Dictionary<CharactersType, int> online = OnlineSession.TakenHeroes(OnlineSession.IsHost
                    ? CoopPlayers.RealLocals() : OnlineSession.HostRealLocals());

                // Outside the setup only the lobby's heroes count.
                if (!_active) return online;
                // _taken is reused on every read, so a returned dictionary is overwritten by the
                // next read.
                _taken.Clear();
                foreach (var kv in online) _taken[kv.Key] = kv.Value;
                // The current slot's own pick is left out, so that player can confirm the same
                // hero again. A pick overwrites a lobby entry for the same hero.
                foreach (var kv in _chosen)
                    if (kv.Key != CurrentSlot) _taken[kv.Value] = Shown(kv.Key);
                return _taken;
            }
            if (!_active) return null;
            _taken.Clear();
            foreach (var kv in _chosen)
                if (kv.Key != CurrentSlot) _taken[kv.Value] = kv.Key;
            return _taken;
        }
    }

    private static string ReadyText => Loc.T("Ready", "Pronto");

    private static int Shown(int slot) => CoopPlayers.ShownIndex(slot, _guests);

    private static bool _active;
    private static bool _done;
    private static int _turn;
    private static FightScreenPanel _fight;
    private static string _fightText;
    private static GameObject _bannerRoot;
    private static TextMeshProUGUI _banner;
    private static string _message;
    private static float _messageUntil;
    private static int _guests;

    /// <summary>
    /// The turns can start only when no setup is running yet, none has finished in this scene, co-op is on
    /// and the setup turns are switched on in the settings.
    /// </summary>
    private static bool CanStart =>
        !_active && !_done && CoopPlayers.CoopEnabled && Plugin.CoopSetupTurns.Value;

    [HarmonyPostfix, HarmonyPatch(typeof(FightScreenPanel), nameof(FightScreenPanel.Open))]
    private static void FightOpened(FightScreenPanel __instance)
    {
        _fight = __instance;
        StartTurns();
    }

    private static void StartTurns()
    {
        // _done blocks new turns after P1 has confirmed, until the match starts or the menu opens
        // again.
        if (!CanStart) return;
        _order.Clear();
        // The host counts the other lobby members as guests.
        int guests = 0;
        // If reading the lobby throws, the count keeps the members tallied so far, which is zero
        // if it fails up front.
        try
        {
            if (OnlineSession.InLobby && OnlineSession.IsHost)
                foreach (var member in OnlineSession.Members)
                    if (member.Id != OnlineSession.MyId) guests++;
        }
        catch { }
        _guests = guests;
        int lost = CoopPlayers.DronesLostToGuests(guests);
        // Guests take the highest drone slots out of the turns. Example: 4 slots and 1 lost gives
        // the order 2, 1, 0.
        for (int slot = CoopPlayers.Count - 1 - lost; slot >= 0; slot--) _order.Add(slot);
        _chosen.Clear();
        _turn = 0;
        _active = true;
        BeginTurn();
    }

    /// <summary>
    /// Called when the online room changes during the setup. The guests are counted again; if their number
    /// changed, the turns are rebuilt. Picks of slots that no longer take a turn are dropped, and the turn
    /// stays with the same slot where possible.
    /// </summary>
    internal static void RoomChanged()
    {
        if (!_active) return;
        try
        {
            int guests = 0;
            if (OnlineSession.InLobby && OnlineSession.IsHost)
                foreach (var member in OnlineSession.Members)
                    if (member.Id != OnlineSession.MyId) guests++;
            // Same guest count: the turns and picks are left untouched.
            if (guests == _guests) return;

            int showing = CurrentSlot;
            _guests = guests;
            int lost = CoopPlayers.DronesLostToGuests(guests);
            _order.Clear();
            for (int slot = CoopPlayers.Count - 1 - lost; slot >= 0; slot--) _order.Add(slot);
            // Picks of slots that left the turns are dropped.
            var returned = new List<int>();
            foreach (var kv in _chosen) if (!_order.Contains(kv.Key)) returned.Add(kv.Key);
            foreach (int slot in returned) _chosen.Remove(slot);
            // IndexOf gives -1 when the slot whose turn it was has left the turns.
            _turn = _order.IndexOf(showing);      // same slot's turn if it is still there
            if (_turn < 0)
            {
                _turn = 0;
                while (_turn < _order.Count - 1 && _chosen.ContainsKey(_order[_turn])) _turn++;
            }
            CoopHeroMarks.Tick();
            Info($"room changed: {_guests} guest(s), {lost} drone(s) out of the hero turns; "
                + $"{_order.Count} turn(s) now, P{Shown(CurrentSlot) + 1}'s turn (slot {CurrentSlot}).");
            BeginTurn();
        }
        catch (Exception ex) { Info($"room changed: {ex.Message}"); }
    }

    // ----- banner and hero select -----

    [HarmonyPostfix, HarmonyPatch(typeof(GameLoop), nameof(GameLoop.Update))]
    private static void Tick()
    {
        try
        {
            // Clearing _done here lets the next visit to the Fight screen start a fresh setup.
            if (CoopInput.InMatch())     // the match started: the setup is over
            {
                if (_active || _done) Finish();
                _done = false;
                return;
            }
            // Co-op was switched off in the middle of the setup: the gate and the banner are
            // removed.
            if (_active && !CoopPlayers.CoopEnabled) { Finish(); _done = false; return; }
            if (_active) UpdateBanner();
            CoopHeroMarks.Tick();
            // -1 means no hero screen is waiting to open. Any positive value is the unscaled time
            // it opens at.
            if (_active && _openHeroesAt > 0f && Time.unscaledTime >= _openHeroesAt)
            {
                _openHeroesAt = -1f;
                OpenHeroScreen();
            }
        }
        catch (Exception ex) { Plugin.Log.LogError($"[Setup] error: {ex}"); }
    }

    [HarmonyPostfix, HarmonyPatch(typeof(SplashScreenPanel), nameof(SplashScreenPanel.Open))]
    private static void SplashOpened()      // back to the menu: finish the setup
    {
        if (_active) Finish();
        // A return to the menu always allows a new setup, even after P1 has confirmed.
        _done = false;
    }

    /// <summary>
    /// Closing the hero screen before its model is ready throws a game exception; it is swallowed and
    /// logged once.
    /// </summary>
    private static int _weaponPanelErrors;

    [HarmonyFinalizer, HarmonyPatch(typeof(ModScreenWeaponPositionPanel), nameof(ModScreenWeaponPositionPanel.Close))]
    private static Exception WeaponPanelCloseFailed(Exception __exception)
    {
        if (__exception == null) return null;
        // The post-increment logs only the first failure. Later ones are counted silently.
        if (_weaponPanelErrors++ == 0)
            Info("hero screen closed while its model was not ready (game error ignored): "
                + __exception.Message.Split('\n')[0]);
        // Returning null swallows the exception, so the game carries on as if Close succeeded.
        return null;
    }

    /// <summary>Fight pressed: the setup decides whether the game goes ahead with it.</summary>
    [HarmonyPrefix, HarmonyPatch(typeof(FightScreenPanel), nameof(FightScreenPanel.OnFightPressed))]
    private static bool FightPressed() => HandleFight();

    /// <summary>
    /// A Fight press the panel registers in its update goes through the setup as well. If the setup keeps
    /// the press for itself, the panel's flag is cleared.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(FightScreenPanel), nameof(FightScreenPanel.OnUpdate))]
    private static void FightUpdate(FightScreenPanel __instance)
    {
        if (!__instance.FightPressed) return;
        // Not in a setup and none can start: the press is left to the game.
        if (!_active && !CanStart) return;
        if (_fight == null) _fight = __instance;
        // Clearing the flag stops the panel from acting on a press the setup kept for itself.
        if (!HandleFight()) __instance.FightPressed = false;
    }

    /// <summary>Handles the setup's part of a Fight press; false keeps the game from going ahead with it.</summary>
    private static bool HandleFight()
    {
        if (!_active)
        {
            // Returning true lets the game start the match as usual.
            if (!CanStart || _fight == null) return true;
            Info("Fight pressed with 2+ players but no turns yet (a player joined on the Fight screen): turns start now.");
            StartTurns();
            // This press only opens the turns. The match needs P1's later confirm.
            return false;
        }
        try
        {
            int slot = CurrentSlot;
            // The hero currently selected in the profile counts as this turn's pick.
            var me = Global.PlayerProfile.SelectedCharacter.CharacterIdAsEnum;

            // Another player already picked this hero: stay on the hero select.
            foreach (var kv in _chosen)
            {
                // Only another slot's pick blocks the hero. Picking the same hero again on your
                // own turn is allowed.
                if (kv.Value == me && kv.Key != slot)
                {
                    string heroName = CoopPlayers.HeroName(me);
                    Say(Loc.F("{0} was already picked by P{1}. Pick another hero.",
                              "{0} já foi escolhido pelo P{1}. Escolha outro herói.",
                              heroName, Shown(kv.Key) + 1));
                    return false;
                }
            }

            // Slot 0 is always last, so every other pick is already in _chosen here.
            if (slot == 0)
            {
                foreach (var kv in _chosen) CoopPlayers.SetHero(kv.Key, kv.Value);
                Info($"P1 plays {me}; extras: {string.Join(", ", Describe())}");
                Finish();
                _done = true;                // no new turns until the scene changes
                return true;
            }
            // A drone has no device: it gets the device this turn's pick was made with.
            if (CoopPlayers.IsTestDevice(CoopPlayers.DeviceOf(slot)))
            {
                // Returns a gamepad index, -1 for keyboard or mouse, or int.MinValue when nothing
                // usable was pressed.
                int device = PickedWith();
                if (device != int.MinValue && CoopPlayers.GiveDevice(slot, device))
                    Info($"P{Shown(slot) + 1} (drone) picked with {CoopPlayers.Describe(device)}: that device is theirs now.");
            }
            _chosen[slot] = me;
            string name = CoopPlayers.HeroName(me);
            Say(Loc.F("P{0} is ready with {1}!", "P{0} pronto com {1}!", Shown(slot) + 1, name));
            _turn++;
            BeginTurn();
            // The delay is 0.15 s of unscaled time, so a paused time scale does not hold it up.
            _openHeroesAt = Time.unscaledTime + 0.15f; // the next player's hero screen opens once this press is over
            return false;
        }
        catch (Exception ex) { Plugin.Log.LogError($"[Setup] Fight/Ready: {ex}"); return true; }
    }

    /// <summary>
    /// Gamepads are checked first, so a pad press wins over a keyboard press in the same frame.
    /// Only the first unclaimed pad pressing counts.
    /// </summary>
    private static int PickedWith()
    {
        // Gamepad: South button (for PS that is X) or Start, keyboard: Enter or Space, mouse: left click.
        // A device that already belongs to a slot cannot be claimed.
        var pads = Gamepad.all;
        for (int i = 0; i < pads.Count; i++)
        {
            var pad = pads[i];
            if (pad.buttonSouth.wasPressedThisFrame || pad.startButton.wasPressedThisFrame)
                if (CoopPlayers.SlotOfDevice(i) < 0) return i;
        }
        var keyboard = Keyboard.current;
        if (keyboard != null && CoopPlayers.SlotOfDevice(-1) < 0 &&
            (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame || keyboard.spaceKey.wasPressedThisFrame)) return -1;
        var mouse = Mouse.current;
        if (mouse != null && mouse.leftButton.wasPressedThisFrame && CoopPlayers.SlotOfDevice(-1) < 0) return -1;
        return int.MinValue;
    }

    private static IEnumerable<string> Describe()
    {
        foreach (var kv in _chosen) yield return $"P{kv.Key + 1}={kv.Value}";
    }

    /// <summary>Whose turn it is: only that slot's device stays enabled, and the Fight label reads Ready for the others.</summary>
    private static void BeginTurn()
    {
        int slot = CurrentSlot;
        GateInput(slot);
        // P1 sees the game's own label (null restores it), the others see Ready.
        SetFightLabel(slot == 0 ? null : ReadyText);
    }

    private static void OpenHeroScreen()
    {
        try
        {
            var mainMenu = UnityEngine.Object.FindObjectOfType<MainMenuPanel>();
            if (mainMenu == null) { Info("hero screen: main menu not found."); return; }
            mainMenu.OnCharacterPressed();
            Info($"P{Shown(CurrentSlot) + 1}'s turn: hero screen opened (slot {CurrentSlot}).");
        }
        catch (Exception ex) { Info($"Could not open the hero screen: {ex.Message}"); }
    }

    private static void Finish()
    {
        _active = false;
        _openHeroesAt = -1f;
        UngateInput();
        SetFightLabel((string)null);
        if (_bannerRoot != null) _bannerRoot.SetActive(false);
    }

    private static void GateInput(int slot)
    {
        // Devices disabled for the previous turn are enabled again before the new gate is set.
        UngateInput();
        CoopInput.DisableAllBut(slot, false, _disabled);
    }

    private static void UngateInput() => CoopInput.EnableAgain(_disabled);

    private static void SetFightLabel(string text) => SetFightLabel(_fight, text);

    /// <summary>Sets the Fight button's label, or puts the original back when the text is null.</summary>
    internal static void SetFightLabel(FightScreenPanel fight, string text)
    {
        try
        {
            if (fight == null || fight.FightButtonSelectable == null) return;
            var obj = fight.FightButtonSelectable.gameObject;
            // The game localizes this label: we disable that component and write the text ourselves.
            foreach (var comp in obj.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true))
                if (comp.GetIl2CppType().Name.Contains("Localized")) comp.enabled = text == null;
            foreach (var tmp in obj.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                // Each text's original is stored the first time it is seen, keyed by its native
                // pointer, before anything is written to it.
                if (!_fightOriginalText.ContainsKey(tmp.Pointer)) _fightOriginalText[tmp.Pointer] = tmp.text;
                if (text == null || string.IsNullOrEmpty(_fightText))
                    _fightText = _fightOriginalText[tmp.Pointer];
                tmp.text = text ?? _fightOriginalText[tmp.Pointer];
            }
        }
        catch (Exception ex) { Info($"Could not change the Fight label: {ex.Message}"); }
    }

    /// <summary>
    /// The message shows for 4 s of unscaled time.
    /// </summary>
    private static void Say(string msg) { _message = msg; _messageUntil = Time.unscaledTime + 4f; }

    private static void UpdateBanner()
    {
        if (_bannerRoot == null) BuildBanner();
        _bannerRoot.SetActive(true);
        // Clamped so that a negative shown index still picks P1's colours rather than a negative
        // array index.
        int slot = Math.Max(0, Shown(CurrentSlot));
        var c = CoopPlayers.Colors[slot % CoopPlayers.Colors.Length];
        foreach (var e in _edges)
            if (e != null) e.color = new Color(c.r, c.g, c.b, 0.85f);
        if (_badgeBorder != null) _badgeBorder.color = c;
        _banner.text = $"<color={Colors[slot % Colors.Length]}>{Loc.F("P{0}'s turn", "Vez do P{0}", slot + 1)}</color>";
        bool msg = _message != null && Time.unscaledTime < _messageUntil;
        if (_noteBox.activeSelf != msg) _noteBox.SetActive(msg);
        if (msg) _note.text = _message;
    }

    /// <summary>Colored frame around the screen plus a "P1's turn" badge.</summary>
    private static readonly Image[] _edges = new Image[4];

    private static void BuildBanner()
    {
        _bannerRoot = new GameObject("SoulstoneCoopSetupBanner");
        // Built once and kept across scene loads. Finish only hides it.
        UnityEngine.Object.DontDestroyOnLoad(_bannerRoot);
        var canvas = _bannerRoot.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorting order 900 draws the banner above overlay canvases with a lower order.
        canvas.sortingOrder = 900;
        var scaler = _bannerRoot.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // A match value of 1 scales by screen height only, against 1080.
        scaler.matchWidthOrHeight = 1f;

        Transform root = _bannerRoot.transform;

        Image Box(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
                  Vector2 pivot, Vector2 pos, Vector2 size, Color color)
        {
            var go = new GameObject(name);
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.pivot = pivot;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            var img = go.AddComponent<Image>();
            img.color = color;
            // Not a raycast target, so the overlay never takes clicks meant for the menus.
            img.raycastTarget = false;
            return img;
        }

        TextMeshProUGUI Text(string name, Transform parent, float size)
        {
            var go = new GameObject(name);
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(8f, 2f);
            rt.offsetMax = new Vector2(-8f, -2f);
            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.fontSize = size;
            tmp.enableAutoSizing = true;
            tmp.fontSizeMin = 12f;
            tmp.fontSizeMax = size;
            tmp.fontStyle = FontStyles.Bold;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.raycastTarget = false;
            // Borrow the font of the Fight screen's own text.
            var sample = _fight != null ? _fight.GetComponentInChildren<TextMeshProUGUI>(true) : null;
            if (sample != null && sample.font != null) tmp.font = sample.font;
            Loc.ApplyGameFont(tmp);
            return tmp;
        }

        // Frame around the whole screen (one per border, tinted with the turn's colour).
        const float thick = 6f;
        // Each edge stretches along one axis (size 0 there) and is thick pixels across the other.
        _edges[0] = Box("Top", root, new Vector2(0, 1), Vector2.one, new Vector2(0.5f, 1), Vector2.zero, new Vector2(0, thick), Color.white);
        _edges[1] = Box("Bottom", root, Vector2.zero, new Vector2(1, 0), new Vector2(0.5f, 0), Vector2.zero, new Vector2(0, thick), Color.white);
        _edges[2] = Box("Left", root, Vector2.zero, new Vector2(0, 1), new Vector2(0, 0.5f), Vector2.zero, new Vector2(thick, 0), Color.white);
        _edges[3] = Box("Right", root, new Vector2(1, 0), Vector2.one, new Vector2(1, 0.5f), Vector2.zero, new Vector2(thick, 0), Color.white);

        // Badge with the player's colour, on the top-left of the screen.
        _badgeBorder = Box("Badge", root, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                           new Vector2(14, -32), new Vector2(180, 46), Color.white);
        // A size of -6 insets the plate by 3 px on each side, leaving a 3 px border in the badge
        // colour.
        var border = Box("Plate", _badgeBorder.transform, Vector2.zero, Vector2.one, new Vector2(.5f, .5f), Vector2.zero,
                         new Vector2(-6f, -6f), new Color(0, 0, 0, 0.85f));
        _banner = Text("Text", border.transform, 26f);

        // Turn notice: bottom centre of the screen.
        var note = Box("Note", root, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0.5f, 0),
                       new Vector2(0, 24), new Vector2(520, 34), new Color(0, 0, 0, 0.75f));
        _note = Text("NoteText", note.transform, 20f);
        _note.color = new Color(1f, 0.82f, 0.3f);
        _note.fontStyle = FontStyles.Normal;
        _noteBox = note.gameObject;
        _noteBox.SetActive(false);
    }

    private static Image _badgeBorder;
    private static TextMeshProUGUI _note;
    private const float EdgeThickness = 6f;   // width of the frame's edges

    private static GameObject _noteBox;
}
