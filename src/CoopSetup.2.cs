using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SoulstoneCoop
{
    /// <summary>
    /// Optional turn order before a co-op match: each player, in turn, picks a hero (P1 last)
    /// and presses the Fight button (labelled Ready for the others). A banner shows whose turn it is,
    /// and while it's their turn only that player's input is enabled. A hero already picked by
    /// another player is refused with a note asking for another pick. When P1 confirms, the party
    /// plays the chosen heroes.
    /// </summary>
    internal static class CoopSetup
    {
        private static void Info(string msg) => Plugin.Log.LogInfo("[Setup] " + msg);

        /// <summary>
        /// Turn order of player slots: highest slot first, slot 0 (P1) last, so P1's confirm is the
        /// one that starts the match.
        /// </summary>
        static readonly List<int> _order = new();                          // slots in turn order
        /// <summary>
        /// Slot to hero for players who already confirmed; P1 never gets an entry because its
        /// confirm ends the setup.
        /// </summary>
        static readonly Dictionary<int, CharactersType> _chosen = new();   // picks so far
        /// <summary>
        /// Devices switched off by the turn gate; UngateInput hands this same list back so exactly
        /// those get re-enabled.
        /// </summary>
        static readonly List<InputDevice> _disabled = new();

        /// <summary>
        /// _active is true while turns run; _done keeps a finished setup from restarting until a
        /// match begins or the splash screen opens.
        /// </summary>
        static bool _active, _done;
        static int _turn;
        static FightScreenPanel _fight;
        static string _fightText;

        // banner
        static GameObject _bannerRoot;
        static TextMeshProUGUI _banner;
        static readonly string[] Colors = { "#4DBFFF", "#FF5252", "#73F273", "#F273E6" };
        static string _message;            // status note shown under the banner
        static float _messageUntil;
        /// <summary>
        /// Counts swallowed weapon-panel close errors so only the first one is logged.
        /// </summary>
        static int _weaponPanelErrors;     // the game's error at closing the hero screen is harmless

        /// <summary>Called when the Fight screen opens.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(FightScreenPanel), nameof(FightScreenPanel.Open))]
        static void FightOpened(FightScreenPanel __instance)
        {
            _fight = __instance;
            StartTurns();
        }

        /// <summary>
        /// -1 outside the setup or once _turn runs past the order; callers that index colors with
        /// it must only run while a turn is live.
        /// </summary>
        static int CurrentSlot => _active && _turn < _order.Count ? _order[_turn] : -1;

        /// <summary>Slot whose turn it is right now (-1 outside the setup); used by HeroPreview.</summary>
        internal static int TurnSlot => CurrentSlot;

        /// <summary>Picks taken by players that are NOT in their turn; null once the setup is over.</summary>
        static readonly Dictionary<CharactersType, int> _taken = new();
        /// <summary>
        /// Rebuilt on every read from _chosen, leaving out the current player's own earlier pick so
        /// they can keep or re-pick it. The same dictionary is returned each time, so a caller must
        /// not hold it across reads.
        /// </summary>
        internal static Dictionary<CharactersType, int> TakenHeroes
        {
            get
            {
                if (!_active) return null;
                _taken.Clear();
                int mine = CurrentSlot;
                foreach (var pick in _chosen)
                    if (pick.Key != mine) _taken[pick.Value] = pick.Key;
                return _taken;
            }
        }

        static string ReadyText => Loc.T("Ready", "Pronto");
        /// <summary>
        /// Only one setup at a time, none after one has finished, and only with co-op on and the
        /// turn option enabled.
        /// </summary>
        static bool CanStart => !_active && !_done && CoopPlayers.CoopEnabled && Plugin.CoopSetupTurns.Value;

        static void StartTurns()
        {
            if (!CanStart) return;
            _order.Clear();
            // With 3 players the order is 2, 1, 0: P3, then P2, then P1.
            for (int i = CoopPlayers.Count - 1; i >= 0; i--) _order.Add(i);   // P1 (slot 0) last
            _chosen.Clear();
            _turn = 0;
            _active = true;
            // _turn and _active must be set before BeginTurn, which reads CurrentSlot to choose
            // whose input to keep.
            BeginTurn();
        }

        /// <summary>Each frame: keeps the banner visible and opens the hero screen on behalf of the
        /// player whose turn it is.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(GameLoop), "Update")]
        static void Tick()
        {
            try
            {
                // Once a match is running, any setup state is torn down and _done cleared, so the
                // next visit to the Fight screen can run turns again.
                if (CoopInput.InMatch()) { if (_active || _done) Finish(); _done = false; return; }
                // If co-op is switched off mid-setup, the gated devices must be released or the
                // remaining players would stay locked out.
                if (_active && !CoopPlayers.CoopEnabled) { Finish(); _done = false; return; }   // pool unplugged mid-setup
                if (_active) UpdateBanner();
                CoopHeroMarks.Tick();
                // _openHeroesAt is -1 when nothing is pending; it is reset before the open so that
                // a throwing open is not retried every frame.
                if (_active && _openHeroesAt > 0 && Time.unscaledTime >= _openHeroesAt)
                {
                    _openHeroesAt = -1f;
                    OpenHeroScreen();
                }
            }
            catch (Exception e) { Plugin.Log.LogError("[Setup] error: " + e); }
        }

        /// <summary>Back at the splash screen the setup starts over.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(SplashScreenPanel), nameof(SplashScreenPanel.Open))]
        static void SplashOpened()
        {
            // Finish only while active; _done is still cleared so the next Fight screen runs turns
            // again.
            if (_active) Finish();
            _done = false;
        }

        // ---------- banner ----------

        static float _openHeroesAt = -1f;  // Unscaled time at which to open the hero screen for the next turn
                                            // (deferred so the main menu's state settles after the Fight press)

        static void Say(string msg) { _message = msg; _messageUntil = Time.unscaledTime + 4f; }

        /// <summary>Whose turn it is, plus "P2 pronto com Lexi!" when a pick was just made; and the
        /// player's color framing the screen edges and badging the tag.</summary>
        static void UpdateBanner()
        {
            // Built lazily on the first turn so the Fight screen font is available to copy.
            if (_bannerRoot == null) BuildBanner();
            _bannerRoot.SetActive(true);
            int slot = CurrentSlot;
            // Modulo keeps a fifth or later slot from indexing past the color arrays by wrapping
            // onto the first colors.
            Color color = CoopPlayers.Colors[slot % CoopPlayers.Colors.Length];
            foreach (var strip in _edges)
                if (strip != null) strip.color = new Color(color.r, color.g, color.b, 0.85f);
            if (_badgeBorder != null) _badgeBorder.color = color;
            // Colors is a separate hex table for rich text; it runs parallel to CoopPlayers.Colors
            // only by slot order.
            _banner.text = $"<color={Colors[slot % Colors.Length]}>{Loc.F("P{0}'s turn", "Vez do P{0}", slot + 1)}</color>";
            bool noting = _message != null && Time.unscaledTime < _messageUntil;
            // SetActive is only called when visibility changes, not every frame.
            if (_noteBox.activeSelf != noting) _noteBox.SetActive(noting);
            if (noting) _note.text = _message;
        }

        const float EdgeThickness = 6f;   // border strips / badge outline width in canvas pixels
        static readonly Image[] _edges = new Image[4];   // top, bottom, left, right
        static Image _badgeBorder;                        // colored outline around the tag
        static TextMeshProUGUI _note;
        static GameObject _noteBox;

        static void BuildBanner()
        {
            // A shared overlay in the color of the player whose turn it is.
            Image Box(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot,
                      Vector2 pos, Vector2 size, Color color)
            {
                var go = new GameObject(name);
                var rect = go.AddComponent<RectTransform>();
                rect.SetParent(parent, false);
                rect.anchorMin = anchorMin;
                rect.anchorMax = anchorMax;
                rect.pivot = pivot;
                rect.anchoredPosition = pos;
                rect.sizeDelta = size;
                var img = go.AddComponent<Image>();
                img.color = color;
                img.raycastTarget = false;
                return img;
            }
            TextMeshProUGUI Text(string name, Transform parent, float size)
            {
                var go = new GameObject(name);
                var rect = go.AddComponent<RectTransform>();
                rect.SetParent(parent, false);
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = new Vector2(8f, 2f);
                rect.offsetMax = new Vector2(-8f, -2f);
                var text = go.AddComponent<TextMeshProUGUI>();
                text.fontSize = size;
                text.enableAutoSizing = true;
                text.fontSizeMin = 12f;
                text.fontSizeMax = size;
                text.fontStyle = FontStyles.Bold;
                text.alignment = TextAlignmentOptions.Center;
                text.raycastTarget = false;
                // Uses the font of the Fight button's text, if there is one, so the overlay
                // matches the game's lettering.
                var fight = _fight != null ? _fight.GetComponentInChildren<TextMeshProUGUI>(true) : null;
                if (fight != null && fight.font != null) text.font = fight.font;
                Loc.ApplyGameFont(text);
                return text;
            }

            _bannerRoot = new GameObject("SoulstoneCoopSetupBanner");
            // DontDestroyOnLoad keeps the banner alive across scene loads, so it is built once and
            // only toggled after that.
            UnityEngine.Object.DontDestroyOnLoad(_bannerRoot);
            var canvas = _bannerRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // High sorting order draws the overlay above the game's menus.
            canvas.sortingOrder = 900;
            var scaler = _bannerRoot.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Matching height fully: the 6-pixel edges and the badge scale with screen height, not
            // width.
            scaler.matchWidthOrHeight = 1f;
            var root = _bannerRoot.transform;

            // Frame of the player's color: four strips hugging the screen edges, swapped at each turn.
            _edges[0] = Box("Top", root, new Vector2(0, 1), Vector2.one, new Vector2(.5f, 1), Vector2.zero, new Vector2(0, EdgeThickness), Color.white);
            _edges[1] = Box("Bottom", root, Vector2.zero, new Vector2(1, 0), new Vector2(.5f, 0), Vector2.zero, new Vector2(0, EdgeThickness), Color.white);
            _edges[2] = Box("Left", root, Vector2.zero, new Vector2(0, 1), new Vector2(0, .5f), Vector2.zero, new Vector2(EdgeThickness, 0), Color.white);
            _edges[3] = Box("Right", root, new Vector2(1, 0), Vector2.one, new Vector2(1, .5f), Vector2.zero, new Vector2(EdgeThickness, 0), Color.white);

            // Top-left badge: a color-bordered tag stating whose turn it is.
            _badgeBorder = Box("Badge", root, new Vector2(0, 1), new Vector2(0, 1), Vector2.up, new Vector2(14f, -32f), new Vector2(180f, 46f), Color.white);
            // Inset by EdgeThickness on the sized axes: 180x46 minus 6 gives a 174x40 black plate,
            // leaving a 3-pixel colored rim on each side.
            var plate = Box("Plate", _badgeBorder.transform, Vector2.zero, Vector2.one, new Vector2(.5f, .5f), Vector2.zero,
                            new Vector2(-EdgeThickness, -EdgeThickness), new Color(0f, 0f, 0f, .85f));
            _banner = Text("Text", plate.transform, 26f);

            // "P2 is ready with Lexi!" note at the bottom of the screen, visible for a few seconds after a pick.
            var note = Box("Note", root, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0f, 24f), new Vector2(520f, 34f), new Color(0f, 0f, 0f, .75f));
            _note = Text("NoteText", note.transform, 20f);
            _note.color = new Color(1f, .82f, .3f);
            _note.fontStyle = FontStyles.Normal;
            _noteBox = note.gameObject;
            _noteBox.SetActive(false);
        }

        // ---------- turns ----------

        static void BeginTurn()
        {
            int slot = CurrentSlot;
            GateInput(slot);
            // null restores the game's own label, so P1 sees the usual Fight text.
            SetFightLabel(slot == 0 ? null : ReadyText);   // P1 gets the normal Fight button; the rest get Ready
        }

        static void OpenHeroScreen()
        {
            try
            {
                var menu = UnityEngine.Object.FindObjectOfType<MainMenuPanel>();
                if (menu == null) { Info("hero screen: main menu not found."); return; }
                // Simulates the main menu's Character button, so the hero screen opens just as a
                // player click would open it.
                menu.OnCharacterPressed();   // opens the character-selection panel
                Info($"P{CurrentSlot + 1}'s turn: hero screen opened.");
            }
            catch (Exception e) { Info("Could not open the hero screen: " + e.Message); }
        }

        static void Finish()
        {
            _active = false;
            _openHeroesAt = -1f;
            // Input is released before the banner hides; this runs on every exit path, including
            // co-op being switched off mid-setup.
            UngateInput();
            SetFightLabel(null);
            if (_bannerRoot != null) _bannerRoot.SetActive(false);
        }

        /// <summary>The game's localization watchers keep writing the text, so the setup disables
        /// those components and drives the text directly (the original is restored afterwards).</summary>
        static readonly Dictionary<nint, string> _fightOriginalText = new();
        /// <summary>
        /// Original texts are keyed by the native pointer of each text component, so a restore
        /// finds the right string even after several relabels.
        /// </summary>
        static void SetFightLabel(string text)
        {
            try
            {
                if (_fight == null || _fight.FightButtonSelectable == null) return;
                var go = _fight.FightButtonSelectable.gameObject;
                foreach (var comp in go.GetComponentsInChildren<MonoBehaviour>(true))
                    if (comp.GetIl2CppType().Name.Contains("Localized"))
                        comp.enabled = text == null;
                foreach (var t in go.GetComponentsInChildren<TextMeshProUGUI>(true))
                {
                    if (!_fightOriginalText.ContainsKey(t.Pointer)) _fightOriginalText[t.Pointer] = t.text;
                    // _fightText is refreshed from the saved original on a restore or while it is
                    // still empty.
                    if (text == null || string.IsNullOrEmpty(_fightText)) _fightText = _fightOriginalText[t.Pointer];   // restore on a turn change
                    t.text = text ?? _fightOriginalText[t.Pointer];
                }
            }
            catch (Exception e) { Info("Could not change the Fight label: " + e.Message); }
        }

        /// <summary>The game throws at ModScreenWeaponPositionPanel.Close when the hero screen closes
        /// before its model is ready. Harmless; swallowed and logged only once.</summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(ModScreenWeaponPositionPanel), nameof(ModScreenWeaponPositionPanel.Close))]
        static Exception WeaponPanelCloseFailed(Exception __exception)
        {
            if (__exception == null) return null;
            // Post-increment: only the first error is logged; every one is still swallowed by
            // returning null.
            if (_weaponPanelErrors++ == 0)
                Info("hero screen closed while its model was not ready (game error ignored): " + __exception.Message.Split('\n')[0]);
            return null;
        }

        /// <summary>Turn gate: while it's a player's turn they're the only one the game can drive.</summary>
        static void GateInput(int slot)
        {
            // Releases the previous player's gate first, so devices never pile up disabled across
            // turns.
            UngateInput();
            CoopInput.DisableAllBut(slot, false, _disabled);
        }

        static void UngateInput() => CoopInput.EnableAgain(_disabled);

        /// <summary>The Fight button: during the setup it confirms the current player's pick
        /// instead of starting the match.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(FightScreenPanel), nameof(FightScreenPanel.OnFightPressed))]
        static bool FightPressed() => HandleFight();

        /// <summary>Fight can also come through the "pressed this frame" flag read in OnUpdate; the
        /// flag is handled the same way and cleared when the setup keeps the screen open.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(FightScreenPanel), nameof(FightScreenPanel.OnUpdate))]
        static void FightUpdate(FightScreenPanel __instance)
        {
            // Ignores frames without a press, and presses when no setup is running or could start.
            if (!__instance.FightPressed || !_active && !CanStart) return;
            if (_fight is null) _fight = __instance;
            // Clearing the flag stops the game from acting on a press the setup has already used.
            if (!HandleFight()) __instance.FightPressed = false;
        }

        static bool HandleFight()
        {
            if (!_active)
            {
                // Returning true lets the game's Fight go through untouched.
                if (!CanStart || _fight == null) return true;
                // Co-op became possible only after the screen opened, so the first press starts
                // the turns instead of the match.
                Info("Fight pressed with 2+ players but no turns yet (a player joined on the Fight screen): turns start now.");
                StartTurns();
                return false;
            }
            try
            {
                int slot = CurrentSlot;
                var character = Global.PlayerProfile.SelectedCharacter;
                var type = character.CharacterIdAsEnum;

                // Validate the pick against the picks of the other players (each has a different hero).
                foreach (var pick in _chosen)
                    if (pick.Value == type && pick.Key != slot)
                    {
                        string name = CoopPlayers.HeroName(type);
                        Say(Loc.F("{0} was already picked by P{1}. Pick another hero.",
                                  "{0} já foi escolhido pelo P{1}. Escolha outro herói.", name, pick.Key + 1));
                        return false;   // keep the game's screen open for another pick
                    }

                if (slot == 0)
                {
                    // P1 plays the hero selected in the game; every other player gets the hero they chose.
                    foreach (var pick in _chosen) CoopPlayers.SetHero(pick.Key, pick.Value);
                    Info($"P1 plays {type}; extras: {string.Join(", ", Describe())}");
                    Finish();
                    // _done is set after Finish, which leaves it alone, so turns don't restart
                    // before the match begins.
                    _done = true;
                    return true;   // the game's own Fight happens now: the party starts
                }

                _chosen[slot] = type;
                string heroName = CoopPlayers.HeroName(type);
                Say(Loc.F("P{0} is ready with {1}!", "P{0} pronto com {1}!", slot + 1, heroName));
                _turn++;
                BeginTurn();
                // Delayed 0.15 s so the main menu settles after the press before the hero screen
                // is reopened.
                _openHeroesAt = Time.unscaledTime + 0.15f;   // reopen the hero screen for the next player
                return false;   // the game's flow stays at the Fight button, re-armed for the next player (Ready)
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[Setup] Fight/Ready: " + e);
                // On an error the game's Fight is let through, so a broken setup never blocks
                // starting the match.
                return true;
            }
        }

        static IEnumerable<string> Describe()
        {
            foreach (var pick in _chosen) yield return $"P{pick.Key + 1}={pick.Value}";
        }
    }
}
