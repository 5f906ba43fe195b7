/*
 * Builds and drives a co-op overlay on the game's main menu. It creates a screen-space canvas once
 * the menu scene is active and keeps it across scene loads, adds a tab cloned from the menu's
 * history button, and falls back to a corner button after three failed tries. It also adds a
 * banner and a panel for Steam invites, direct join/host, session status and option buttons that
 * cycle values. Tick is the per-frame entry: it samples the scene, builds pieces lazily,
 * re-applies language and refreshes status and banner from NetworkManager, SteamLobby, CoopSession
 * and PauseSync. All state lives in static fields shared by the builders and refreshers, and any
 * exception in Tick sets _failed, which stops all later Ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameSmithing;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using SoulstoneCoop.Steam;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SoulstoneCoop.Ui;

// One "Co-op" tab on the main menu's top bar: [Invite] [Copy code] for Steam,
// an address box with [Paste], [Join] and [Host] for direct connections, a
// status box that tells you where you stand, a button to leave and the
// session options.
//
// Host/Join are terse - one word each. Everything that has to teach
// something - the port, what you copied, who reached the group - is written
// in STATUS instead, in the same words the log uses.
//
//   SoulstoneCoop_UI (canvas)
//     ├─ CoopButton      ── corner button, used only if the tab cannot be placed
//     ├─ CoopBanner      ── one line about the session, near the top
//     └─ CoopPanel       ── floats on the left, below the top bar
public static partial class CoopUi
{
    /// <summary>
    /// Compared with the active scene's name in Tick; only while it matches is the UI built, the
    /// tab tracked and the panel shown.
    /// </summary>
    private const string MenuScene = "Menu-Survivors";
    /// <summary>
    /// Used when the address box is empty on Join and when no saved address can be read while the
    /// panel is built.
    /// </summary>
    private const string DefaultAddress = "127.0.0.1";
    /// <summary>
    /// Sizes in canvas units of the 1920x1080 reference. PanelLeft is also passed as the title's
    /// font size, and PanelPad as the font size of section and input text, so changing them also
    /// changes those sizes.
    /// </summary>
    private const float PanelWidth = 500f;
    private const float PanelLeft = 36f;
    private const float PanelTop = 228f;
    private const float PanelPad = 28f;
    private const float RowHeight = 58f;
    private const float RowGap = 12f;
    /// <summary>
    /// Font size for the main row buttons; MakeButton also uses it as the label's left inset.
    /// </summary>
    private const float ButtonFont = 30f;

    /// <summary>
    /// The canvas; it stays null until Build succeeds, and Tick retries Build on every menu frame
    /// while it is null.
    /// </summary>
    private static GameObject _root;
    /// <summary>
    /// Chosen by FindGameLook. Build stops early without it, and ApplyLanguage swaps it on every
    /// co-op text when a new language brings a different font.
    /// </summary>
    private static TMP_FontAsset _font;

    // Look taken from the game's own UI once the menu is up.
    private static Sprite _tabSprite, _tabSelectedSprite;               // top-bar tab, as a button
    /// <summary>
    /// Looked up by sprite name in FindGameLook. Any of them may stay null, and every builder then
    /// falls back to a flat color or plain text.
    /// </summary>
    private static Sprite _frameSprite, _titleSprite, _glowSprite, _sectionSprite;
    private static Sprite _closeSprite;
    private static Sprite _buttonSprite, _buttonHotSprite, _inputSprite;
    private static GameObject _fallbackButton;   // shown if we could not copy a top-bar tab
    /// <summary>
    /// Built lazily by BuildPanel the first time it is needed, and shown only in the menu while
    /// _panelOpen is set.
    /// </summary>
    private static GameObject _panel;

    // Texts tracked with their localization key, so a language switch can
    // re-label them.
    private static readonly List<(TextMeshProUGUI Text, string Key)> _labels = new();
    /// <summary>
    /// Section objects that RefreshPanel switches on and off: Steam rows while idle or in a Steam
    /// lobby, direct rows only while idle, and group/leave rows only while not idle.
    /// </summary>
    private static GameObject _steamHeader, _steamRow;
    private static GameObject _directHeader, _directRow, _directButtons;
    private static GameObject _groupHeader, _leaveRow;
    /// <summary>
    /// Status text, written only when the composed string differs from _lastStatus.
    /// </summary>
    private static TextMeshProUGUI _status;
    private static TMP_InputField _ipField;
    private static Button _hostButton, _joinButton, _leaveButton, _pasteButton;
    private static Button _inviteButton, _copyCodeButton;
    private static TextMeshProUGUI _inviteLabel;
    /// <summary>
    /// Starts at -1. While it differs from Loc.Version, Tick calls ApplyLanguage, which copies the
    /// current version in.
    /// </summary>
    private static int _locVersion = -1;
    /// <summary>
    /// Build sets this to the current version, so the first ApplyLanguage relabels without
    /// re-reading the font; a later version triggers FindGameLook again.
    /// </summary>
    private static int _fontVersion = -1;
    // The tab button on the menu's top bar, cloned from a sibling tab and
    // deliberately not carrying the game's translation component (which would
    // replace its text the moment a label refresh ran). The clone mirrors its
    // source's visibility.
    private static GameObject _tab, _tabSource;
    /// <summary>
    /// The clone's Image; its sprite flips between the regular and selected tab sprite as the panel
    /// opens and closes.
    /// </summary>
    private static Image _tabImage;
    /// <summary>
    /// The clone's and the source's CanvasGroup; either can be null, and their alpha and input
    /// flags are mirrored only when both exist.
    /// </summary>
    private static CanvasGroup _tabGroup, _tabSourceGroup;
    /// <summary>
    /// Makes the "tab visible" diagnostic log once per created tab; TryCreateMenuTab resets it.
    /// </summary>
    private static bool _tabLogged;
    private static TextMeshProUGUI _tabText;
    /// <summary>
    /// The menu panel and its state when the co-op panel opened; a later state change closes the
    /// panel in UpdateMenuTab.
    /// </summary>
    private static MainMenuPanel _menuPanel;
    private static MainMenuState _menuStateWhenOpened;
    /// <summary>
    /// Cache of the last status text, so the TMP text is not rebuilt every frame; BuildPanel resets
    /// it to "".
    /// </summary>
    private static string _lastStatus = "";
    private static RectTransform _bannerRt;
    private static TextMeshProUGUI _bannerText;
    /// <summary>
    /// Counts down in unscaled time between tab creation tries, which are one second apart.
    /// </summary>
    private static float _tabRetryTimer;
    /// <summary>
    /// Failed TryCreateMenuTab calls. At 3 no more tries are made and Tick shows the corner button
    /// instead.
    /// </summary>
    private static int _tabFailures;
    /// <summary>
    /// Read from the Fight button's LabelReferences and shown only in Build's log line.
    /// </summary>
    private static FontType _fontType = FontType.GameDefaultFont;
    /// <summary>
    /// _panelOpen is the single open/closed flag for the panel; _loggedFocus makes the focus log
    /// one-shot; _failed, once set, stops Tick.
    /// </summary>
    private static bool _panelOpen, _loggedFocus, _failed;
    /// <summary>
    /// Seconds until the next scene-name check.
    /// </summary>
    private static float _sceneCheckTimer;
    /// <summary>
    /// Cached result of that check, so it can be up to half a second stale after a scene change.
    /// </summary>
    private static bool _inMenu;
    /// <summary>
    /// When not null, RefreshPanel passes its value to FakeState, which replaces the live session
    /// values with a sample state.
    /// </summary>
    internal static string TestState;
    private static Button _optionsButton;

    /// <summary>
    /// Looked up afresh on each read; UpdateMenuTab compares it with the tab text every frame so a
    /// language switch relabels the tab.
    /// </summary>
    private static string TabLabel => Loc.T("ui.tab");

    // ---- options the host picks (and everyone sees) --------------------------
    //
    // Each is a button that cycles through values: no text boxes to type numbers
    // into, and one button per decision.

    private sealed class Opt
    {
        /// <summary>
        /// Key is both the localization key of the option's name and the button's object name.
        /// HostOnly picks the section, Value renders the current setting and Next advances it by
        /// one step.
        /// </summary>
        public string Key = "";
        public bool HostOnly;
        public Func<string> Value = () => "";
        public Action Next = () => { };
    }

    /// <summary>
    /// Enemy health bonus in percent. Cycle steps through these and wraps from 300 back to 0.
    /// </summary>
    private static readonly float[] HealthSteps = { 0f, 25f, 50f, 75f, 100f, 150f, 200f, 300f };
    /// <summary>
    /// Extra enemies per player as a fraction, shown times 100: 0.25 reads "+25%", and 0 reads as
    /// off.
    /// </summary>
    private static readonly float[] CrowdSteps = { 0f, 0.25f, 0.5f, 1f };

    /// <summary>
    /// Host options come first in button order, then personal ones. Max players steps 2..8 and
    /// wraps 8 to 2; a stored 1 steps to 2. Lobby type goes FriendsOnly to InviteOnly, Public to
    /// FriendsOnly, and any other value to Public. Float options go through Cycle, so a stored
    /// value that is not in the step list restarts at the list's first entry.
    /// </summary>
    private static readonly Opt[] Options =
    {
        new() { Key = "opt.enemy_hp", HostOnly = true, Value = () => $"+{Plugin.EnemyHealthBonus.Value:0}%",
                Next = () => Plugin.EnemyHealthBonus.Value = Cycle(HealthSteps, Plugin.EnemyHealthBonus.Value) },
        new() { Key = "opt.enemy_count", HostOnly = true,
                Value = () => Plugin.EnemyScalePerPlayer.Value <= 0f ? Loc.T("opt.off") : $"+{Plugin.EnemyScalePerPlayer.Value * 100f:0}%",
                Next = () => Plugin.EnemyScalePerPlayer.Value = Cycle(CrowdSteps, Plugin.EnemyScalePerPlayer.Value) },
        new() { Key = "opt.rejoin", HostOnly = true, Value = () => OnOff(Plugin.AllowRejoin.Value),
                Next = () => Plugin.AllowRejoin.Value = !Plugin.AllowRejoin.Value },
        new() { Key = "opt.max_players", HostOnly = true, Value = () => Plugin.MaxPlayers.Value.ToString(),
                Next = () => Plugin.MaxPlayers.Value = Plugin.MaxPlayers.Value >= 8 ? 2 : Plugin.MaxPlayers.Value + 1 },
        new() { Key = "opt.lobby", HostOnly = true, Value = () => Loc.T("opt.lobby_" + Plugin.LobbyType.Value.ToString().ToLowerInvariant()),
                Next = () => Plugin.LobbyType.Value = Plugin.LobbyType.Value == Plugin.SteamLobbyType.FriendsOnly ? Plugin.SteamLobbyType.InviteOnly
                    : Plugin.LobbyType.Value == Plugin.SteamLobbyType.Public ? Plugin.SteamLobbyType.FriendsOnly : Plugin.SteamLobbyType.Public },
        new() { Key = "opt.levelup_pause", HostOnly = false,
                Value = () => OnOff(LevelUpPolicy.PauseOnLevelUp.Value),
                Next = () => LevelUpPolicy.PauseOnLevelUp.Value = !LevelUpPolicy.PauseOnLevelUp.Value },
        new() { Key = "opt.dash_dodge", HostOnly = false, Value = () => OnOff(Plugin.DashDodge.Value),
                Next = () => Plugin.DashDodge.Value = !Plugin.DashDodge.Value },
        new() { Key = "opt.zoom_out", HostOnly = false,
                Value = () => CameraZoom.ZoomOut.Value <= 0f ? Loc.T("opt.off") : $"+{CameraZoom.ZoomOut.Value:0}%",
                Next = () => CameraZoom.ZoomOut.Value = Cycle(CameraZoom.Steps, CameraZoom.ZoomOut.Value) },
        new() { Key = "opt.end_host_left", HostOnly = false, Value = () => OnOff(Plugin.EndRunWhenHostLeaves.Value),
                Next = () => Plugin.EndRunWhenHostLeaves.Value = !Plugin.EndRunWhenHostLeaves.Value },
        new() { Key = "opt.lobby_partners", HostOnly = false, Value = () => OnOff(LobbyPartners.Enabled.Value),
                Next = () => LobbyPartners.Enabled.Value = !LobbyPartners.Enabled.Value },
    };

    /// <summary>
    /// Option labels in build order: indices 0-4 are the five host options and 5-9 the five
    /// personal ones. TestOptions addresses options by this index.
    /// </summary>
    private static readonly List<(TextMeshProUGUI Text, Opt Option)> _optButtons = new();
    /// <summary>
    /// Folded box holding the option rows; OnToggleOptions shows and hides it.
    /// </summary>
    private static GameObject _optionsBox;

    // Runtime Sliced() copies of the menu sprites, cached by name so each
    // sprite is copied only once.
    private static readonly Dictionary<string, Sprite> _sliced = new();

    /// <summary>
    /// Exposes the chosen font so other co-op UI can match the panel.
    /// </summary>
    internal static TMP_FontAsset GameFont => _font;

    // True while the address box owns the keyboard.
    public static bool IsTyping => _ipField != null && _ipField.isFocused;

    // ---- main ----------------------------------------------------------------

    public static void Tick()
    {
        // After an exception the whole co-op UI stays inert, since _failed is only ever set here.
        if (_failed)
            return;
        // A single try covers all per-frame work, so one failure anywhere disables the UI instead
        // of throwing every frame.
        try
        {
            // A string compare every frame for a fact that flips twice a run:
            // checked on a 2 Hz clock.
            _sceneCheckTimer -= Time.unscaledDeltaTime;
            if (_sceneCheckTimer <= 0f)
            {
                // Unscaled time, so the check keeps running while the game is paused.
                _sceneCheckTimer = 0.5f;
                _inMenu = SceneManager.GetActiveScene().name == MenuScene;
            }

            // The canvas is only built in the menu. If Build finds no font it leaves _root null,
            // and the next menu frame tries again.
            if (_root == null)
            {
                if (!_inMenu)
                    return;
                Build();
                if (_root == null)
                    return;
            }

            // Runs on the first frame after Build and after every language switch.
            if (_locVersion != Loc.Version)
                ApplyLanguage();

            // Outside the menu the panel is forced closed, so returning to the menu shows it
            // closed.
            if (_inMenu)
                UpdateMenuTab();
            else
                _panelOpen = false;

            // No tab after the last try: our own corner button is the way in.
            bool tabOnScreen = _tab != null;
            // tabOnScreen only means a clone exists, not that it is visible; the corner button
            // appears only after the third failed tab try.
            _fallbackButton.SetActive(_inMenu && !tabOnScreen && _tabFailures >= 3);

            // The panel is built once the tab is there, or as soon as it is
            // opened from the corner button.
            if (_panel == null && _inMenu && (tabOnScreen || _panelOpen))
                BuildPanel();

            // Active only in the menu while open; otherwise it is hidden but kept for the next
            // opening.
            if (_panel != null)
                _panel.SetActive(_inMenu && _panelOpen);

            // Status and row visibility are recomputed only while the panel can be seen.
            if (_inMenu && _panelOpen && _panel != null)
                RefreshPanel();

            // Logs the first time the address box takes keyboard focus, then never again.
            if (!_loggedFocus && _ipField != null && _ipField.isFocused)
            {
                _loggedFocus = true;
                Plugin.StaticLog.LogInfo("[SoulstoneCoop][ui] IP field got keyboard focus.");
            }

            // Runs in runs as well as in the menu, because the canvas survives scene loads and the
            // banner matters mostly during play.
            RefreshBanner();
            UiProbe.Tick(_inMenu, _root != null);
        }
        catch (Exception e)
        {
            // Tick returns at once from now on.
            _failed = true;
            Plugin.StaticLog.LogError($"[SoulstoneCoop][ui] Co-op UI disabled: {e}");
        }
    }

    // Puts a copy of one of the menu's top-bar tabs at the end of the bar and
    // keeps it in step with its source. Tried once a second, three times at
    // most - the corner button is the way in after that.
    private static void UpdateMenuTab()
    {
        // Retry path: the first try happens at once, then one try per second. Three failures end
        // the tries about two seconds after the first one.
        if (_tab == null)
        {
            _tabRetryTimer -= Time.unscaledDeltaTime;
            if (_tabRetryTimer > 0f || _tabFailures >= 3)
                return;
            _tabRetryTimer = 1f;
            if (!TryCreateMenuTab())
                _tabFailures++;
            // A new tab is synced from the next frame on.
            return;
        }

        // Follow the source tab's visibility; the panel closes with it.
        bool barShown = _tabSource != null && _tabSource.activeSelf;
        // The clone follows its source's own active flag, so it disappears whenever the game hides
        // that tab bar.
        if (_tab.activeSelf != barShown)
            _tab.SetActive(barShown);
        if (!barShown)
            _panelOpen = false;

        // The game holds the source button translucent a moment after swapping
        // menu groups; let the copy follow that instead of flashing at 1.0.
        if (_tabGroup != null && _tabSourceGroup != null)
        {
            // Only a changed alpha is written; the interactable and raycast flags are copied every
            // frame.
            if (_tabGroup.alpha != _tabSourceGroup.alpha)
                _tabGroup.alpha = _tabSourceGroup.alpha;
            _tabGroup.interactable = _tabSourceGroup.interactable;
            _tabGroup.blocksRaycasts = _tabSourceGroup.blocksRaycasts;
        }

        // Keep the copy pinned right after its source - the bar can be laid
        // out again at any time.
        if (barShown)
            PlaceTabAfterSource();

        // Waits until the copy is fully opaque, so the logged position is the settled one after
        // the fade.
        if (barShown && !_tabLogged && (_tabGroup == null || _tabGroup.alpha > 0.99f))
        {
            _tabLogged = true;
            var rt = _tab.GetComponent<RectTransform>();
            var src = _tabSource.GetComponent<RectTransform>();
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][ui] Co-op tab visible: pos={rt.position} size={rt.rect.size} alpha={_tabGroup?.alpha ?? -1f} " +
                                      $"(Profile tab pos={src.position} size={src.rect.size}) siblings={_tab.transform.parent.childCount}");
        }
        // The clone has no translation component, so this compare is what relabels it after a
        // language switch.
        if (_tabText != null && _tabText.text != TabLabel)
            _tabText.text = TabLabel;
        // Shows the selected sprite while the panel is open, like the game's own tabs.
        if (_tabImage != null)
        {
            var want = _panelOpen ? _tabSelectedSprite : _tabSprite;
            if (want != null && _tabImage.sprite != want)
                _tabImage.sprite = want;
        }

        // The panel closes when the menu changes state.
        if (_panelOpen && _menuPanel != null && _menuPanel.CurrentState != _menuStateWhenOpened)
            _panelOpen = false;
    }

    // One step to the right of the source: the spacing between the source and
    // the tab before it, or the source's width plus a small gap.
    private static void PlaceTabAfterSource()
    {
        var our = _tab.GetComponent<RectTransform>();
        var src = _tabSource.GetComponent<RectTransform>();
        if (our == null || src == null)
            return;

        // The fallback step is the source width plus 8. Example: source at x=400 with its previous
        // sibling at x=250 gives a step of 150, so the tab goes to x=550. If the source is first
        // in the bar, or the step is 1 or less, the width plus 8 is used.
        var gap = src.rect.width + 8f;
        var bar = src.parent;
        var srcIndex = src.GetSiblingIndex();
        if (bar != null && srcIndex > 0)
        {
            var prev = bar.GetChild(srcIndex - 1).GetComponent<RectTransform>();
            // Our clone is skipped as a "previous" tab, since measuring against itself would give
            // a wrong step.
            if (prev != null && prev.gameObject != _tab)
            {
                var step = src.anchoredPosition.x - prev.anchoredPosition.x;
                if (step > 1f)
                    gap = step;
            }
        }

        var want = src.anchoredPosition + new Vector2(gap, 0f);
        // Moves only when off by more than 0.1 units (0.01 squared), so a settled tab is not
        // rewritten every frame.
        if ((our.anchoredPosition - want).sqrMagnitude > 0.01f)
            our.anchoredPosition = want;
    }

    // Shrinks the bar so the extra tab fits beside it. Only while the bar is at
    // full scale, so it is done once.
    private static void FitTabBar(RectTransform srcTab)
    {
        // A bar already below 0.99 scale is left alone, which keeps this from shrinking the bar
        // again on later calls.
        var bar = srcTab != null && srcTab.parent != null ? srcTab.parent.GetComponent<RectTransform>() : null;
        if (bar == null || bar.localScale.x < 0.99f)
            return;

        // Room taken by the new tab: the source width less 5 units.
        var our = srcTab.rect.width - 5f;
        var barWidth = bar.rect.width;
        if (barWidth < 1f)
            return;

        // Example: a 1000-wide bar with 200-wide tabs gives our=195, so scale = 1000/1235 ≈ 0.810.
        // The Min keeps it at most 1.
        var scale = Mathf.Min(1f, barWidth / (barWidth + our + 40f));
        bar.localScale = new Vector3(scale, scale, 1f);
        // Shifts the bar left by half the new tab's scaled width: 195 × 0.5 × 0.81 ≈ 79 units in
        // that example.
        bar.anchoredPosition += new Vector2(-our * 0.5f * scale, 0f);
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][ui] Top bar scaled to {scale:0.000} for the Co-op tab.");
    }

    // Copies the history tab to the end of the bar, without its translation,
    // trigger and animation components, and wires its click to the panel.
    private static bool TryCreateMenuTab()
    {
        try
        {
            // Returns false, which counts as a failed try, when the menu manager, its main panel
            // or the history button cannot be found.
            var manager = UnityEngine.Object.FindObjectOfType<MenuManager>();
            var panel = manager != null ? manager.MainMenuPanel : null;
            var source = panel != null && panel.HistoryButton != null ? panel.HistoryButton.gameObject : null;
            if (source == null)
                return false;

            // The clone sits under the same parent as the source, then moves to the end of the
            // sibling list.
            var tab = UnityEngine.Object.Instantiate(source, source.transform.parent);
            tab.name = "Coop-Button";
            tab.transform.SetAsLastSibling();

            // DestroyImmediate removes these before anything else touches the clone. The
            // translation label would overwrite our text, and cloned triggers and animations would
            // keep acting as the history button.
            foreach (var loc in tab.GetComponentsInChildren<LocalizedLabel>(true))
                UnityEngine.Object.DestroyImmediate(loc);
            foreach (var trigger in tab.GetComponentsInChildren<EventTrigger>(true))
                UnityEngine.Object.DestroyImmediate(trigger);
            foreach (var anim in tab.GetComponentsInChildren<UIAnimation>(true))
                UnityEngine.Object.DestroyImmediate(anim);

            // Outside the bar's layout: placed by PlaceTabAfterSource.
            var layout = tab.GetComponent<LayoutElement>() ?? tab.AddComponent<LayoutElement>();
            // ignoreLayout keeps the bar's layout group from placing the clone;
            // PlaceTabAfterSource positions it by hand instead.
            layout.ignoreLayout = true;

            // The clone's group can be null; UpdateMenuTab only mirrors alpha when both groups
            // exist.
            _tabGroup = tab.GetComponent<CanvasGroup>();
            _tabSourceGroup = source.GetComponent<CanvasGroup>();
            _tabLogged = false;

            var button = tab.GetComponent<Button>();
            // A clone without a Button is discarded, and the try counts as a failure.
            if (button == null)
            {
                UnityEngine.Object.Destroy(tab);
                return false;
            }

            // A fresh event drops the listeners copied from the history button, so clicking the
            // clone only toggles the co-op panel.
            button.onClick = new Button.ButtonClickedEvent();
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            AddClick(button, OnToggle, "tab");

            // First TMP text in the clone, inactive ones included; if none is found the tab keeps
            // the cloned text.
            _tabText = tab.GetComponentInChildren<TextMeshProUGUI>(true);
            if (_tabText != null)
                _tabText.text = TabLabel;
            _tabImage = tab.GetComponent<Image>();
            _tabSprite = panel.ButtonRegularSprite;
            _tabSelectedSprite = panel.ButtonSelectedSprite;
            // Stored for UpdateMenuTab, which closes the panel when this panel's state changes.
            _menuPanel = panel;

            _tabSource = source;
            // _tab is assigned only at the end, so any earlier exit leaves it null and the next
            // retry starts over.
            _tab = tab;
            tab.SetActive(source.activeSelf);
            // Shrinks the bar once so the extra tab fits beside it.
            FitTabBar(source.GetComponent<RectTransform>());
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][ui] Co-op tab added to the main menu ({tab.transform.parent.name}).");
            return true;
        }
        catch (Exception e)
        {
            // An exception also counts as a failed try in UpdateMenuTab.
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][ui] Could not add the Co-op tab: {e.Message}");
            return false;
        }
    }

    // ---- state refresh -------------------------------------------------------

    private static void RefreshPanel()
    {
        // Snapshot of the network and Steam lobby state; the rest of the method composes status
        // text and row visibility from it.
        var role = NetworkManager.Role;
        var status = NetworkManager.Status;
        var steam = NetworkManager.Kind == "Steam";
        var link = SoulstoneCoop.Steam.SteamLobby.State;

        string text;
        // With no role, the Steam lobby phase is shown first, then any error, then the idle hint,
        // which depends on whether Steam is available.
        if (role == NetRole.None)
        {
            // A NetworkManager error takes precedence over a Steam lobby error.
            var err = NetworkManager.LastError ?? SoulstoneCoop.Steam.SteamLobby.LastError;
            // Each phase of a Steam connect says what it is doing.
            if (link == SoulstoneCoop.Steam.SteamLobby.LobbyState.Creating)
                text = Loc.T("st.creating_lobby");
            else if (link == SoulstoneCoop.Steam.SteamLobby.LobbyState.Joining)
                text = Loc.T("st.joining_lobby");
            else if (err != null)
                text = $"<color=#ff8080>{Loc.Show(err)}</color>";
            else
                text = Loc.T(SoulstoneCoop.Steam.SteamLobby.Available
                    ? "st.idle" : "st.idle_no_steam");
        }
        else if (status == NetStatus.Hosting)
            text = steam
                ? Loc.T("st.lobby_open", ("max", NetworkManager.MaxPlayers))
                : Loc.T("st.hosting_port", ("port", 7777), ("max", NetworkManager.MaxPlayers));
        else if (status == NetStatus.Connecting)
            text = steam
                ? Loc.T("st.connecting_steam",
                    ("name", SoulstoneCoop.Steam.SteamLobby.FriendName(SoulstoneCoop.Steam.SteamLobby.HostId)))
                : Loc.T("st.connecting_ip", ("addr", $"{NetworkManager.TargetAddress}:{7777}"));
        else if (status == NetStatus.Connected)
        {
            // The client sees the host's name, the link kind with ping (left out while the ping is
            // negative), an unstable warning, the other members and whether the host is still in
            // the menu.
            if (role == NetRole.Client)
            {
                var host = CoopSession.Host;
                var ping = NetworkManager.PingMs;
                var how = NetworkManager.Kind + (ping >= 0 ? $", {ping} ms" : "");
                text = Loc.T("st.connected", ("name", $"<color=#f2cc73>{Who(host)}</color>"), ("link", how));
                if (NetworkManager.Unstable)
                    text += " <color=#ff8080>" + Loc.T("st.unstable", ("s", NetworkManager.SilenceSeconds.ToString("0"))) + "</color>";

                // Remotes other than the host; the group line appears only if there is at least
                // one.
                var others = new List<string>();
                foreach (var r in CoopSession.Remotes)
                    if (!r.IsHost)
                        others.Add(Who(r));
                if (others.Count > 0)
                    text += "\n" + Loc.T("st.group",
                        ("n", Players.Count), ("max", Players.SessionMax), ("names", string.Join(", ", others)));
                // A host not yet known counts as being in the menu.
                text += "\n" + Loc.T(host == null || host.Place == LobbyPlace.Menu ? "st.wait_host" : "st.host_in_run");
            }
            else
            {
                // The host sees one line per remote, for example "Name (Class)  38 ms  Menu" with
                // an unstable tag when needed.
                text = Loc.T("st.hosting", ("kind", NetworkManager.Kind),
                             ("n", Players.Count), ("max", NetworkManager.MaxPlayers));
                var allMenu = true;
                foreach (var r in CoopSession.Remotes)
                {
                    var ping = NetworkManager.PingOf(r.Slot);
                    var flag = NetworkManager.IsUnstable(r.Slot) ? " <color=#ff8080>" + Loc.T("st.unstable_tag") + "</color>" : "";
                    text += $"\n<color=#f2cc73>{Who(r)}</color>  {(ping >= 0 ? $"{ping} ms" : "-")}  {PlaceLabel(r.Place)}{flag}";
                    // Any remote outside the menu switches the footer to the waiting text. With no
                    // remotes, allMenu stays true.
                    allMenu &= r.Place == LobbyPlace.Menu;
                }
                text += "\n" + Loc.T(allMenu ? "st.all_in_menu" : "st.wait_all_menu");
            }
        }
        else
            text = "...";

        // Errors while hosting are shown with the server state.
        if (role == NetRole.Host && NetworkManager.LastError != null && status == NetStatus.Hosting)
            text += "\n<color=#ff8080>" + Loc.Show(NetworkManager.LastError) + "</color>";
        // Steam lobby errors are shown to a Steam host whatever the network status is.
        if (role == NetRole.Host && steam && SoulstoneCoop.Steam.SteamLobby.LastError != null)
            text += "\n<color=#ff8080>" + Loc.Show(SoulstoneCoop.Steam.SteamLobby.LastError) + "</color>";

        // Adds a warning line while network simulation is enabled.
        if (NetSim.Enabled)
            text += "\n<color=#ffb060>" + Loc.T("st.netsim", ("desc", NetSim.Describe(true))) + "</color>";

        // A lobby being created or joined counts as busy, so no controls for a new connection are
        // offered meanwhile.
        var busy = link == SoulstoneCoop.Steam.SteamLobby.LobbyState.Creating ||
                   link == SoulstoneCoop.Steam.SteamLobby.LobbyState.Joining;
        // Idle means no role and no lobby phase in progress: only then can a new session be
        // started.
        var idle = role == NetRole.None && !busy;
        // Member means a Steam host, or a Steam client whose lobby state is Joined; only members
        // get the invite count and the copy-code button.
        var member = (role == NetRole.Host && steam) ||
                     (role == NetRole.Client && steam && SoulstoneCoop.Steam.SteamLobby.State == SoulstoneCoop.Steam.SteamLobby.LobbyState.Joined);
        var steamUi = SoulstoneCoop.Steam.SteamLobby.Available;
        // A lobby id of 0 means there is no code to copy.
        var hasCode = SoulstoneCoop.Steam.SteamLobby.LobbyId != 0;
        var count = Players.Count;
        var max = Players.SessionMax;

        // Test states overwrite the live values computed above before anything is written to the
        // screen.
        if (TestState != null)
            FakeState(TestState, ref text, ref idle, ref member, ref steamUi, ref hasCode, ref count, ref max);

        if (text != _lastStatus)
        {
            _lastStatus = text;
            _status.text = text;
        }

        // Example: count 8 with max 8 is full, and the invite button is greyed unless idle.
        var full = count >= max;
        // The Steam rows hide during a direct-IP session, where neither inviting nor a lobby code
        // applies.
        var showSteam = steamUi && (idle || member);
        SetActive(_steamHeader, showSteam);
        SetActive(_steamRow, showSteam);
        SetActive(_copyCodeButton.gameObject, member && hasCode);
        SetInteractable(_inviteButton, idle || !full);
        // Members see "n/max" on the invite button, for example 3 of 8; otherwise the plain label.
        var inviteText = member ? Loc.T("ui.invite_count", ("n", count), ("max", max)) : Loc.T("ui.invite");
        if (_inviteLabel != null && _inviteLabel.text != inviteText)
            _inviteLabel.text = inviteText;
        // Copy code stays enabled; its visibility alone decides whether it can be used.
        SetInteractable(_copyCodeButton, true);

        // The direct-connect rows and the group/leave rows are each other's inverse around idle.
        SetActive(_directHeader, idle);
        SetActive(_directRow, idle);
        SetActive(_directButtons, idle);
        SetActive(_groupHeader, !idle);
        SetActive(_leaveRow, !idle);
        // The address box is locked during any session or lobby phase.
        _ipField.interactable = idle;
    }

    private static void SetActive(GameObject go, bool on)
    {
        // Skips SetActive when nothing changes.
        if (go != null && go.activeSelf != on)
            go.SetActive(on);
    }

    /// <summary>
    /// Sets Steam as available and max to 8, then applies a sample state. "error" and unknown names
    /// change only the text, so idle, member, hasCode and count keep their live values.
    /// </summary>
    private static void FakeState(string state, ref string text, ref bool idle, ref bool member,
                                  ref bool steamAvailable, ref bool hasCode, ref int count, ref int max)
    {
        steamAvailable = true;
        max = 8;
        switch (state)
        {
            case "hosting":
                idle = false;
                member = true;
                hasCode = true;
                count = 3;
                text = Loc.T("st.hosting", ("kind", "Steam"), ("n", 3), ("max", 8))
                     + Remote("Mira", "Pyromancer", 38, LobbyPlace.Menu)
                     + Remote("Orin_XX", "Sentinel", 112, LobbyPlace.Loading)
                     + "\n" + Loc.T("st.wait_all_menu");
                break;
            case "connected":
                idle = false;
                member = true;
                hasCode = true;
                count = 2;
                text = Loc.T("st.connected", ("name", "<color=#f2cc73>Lev (Barbarian)</color>"), ("link", "Steam, 41 ms"))
                     + "\n" + Loc.T("st.wait_host");
                break;
            case "full":
                idle = false;
                member = true;
                hasCode = true;
                count = 8;
                text = Loc.T("st.hosting", ("kind", "Steam"), ("n", 8), ("max", 8)) + "\n" + Loc.T("st.all_in_menu");
                break;
            case "error":
                text = "<color=#ff8080>" + Loc.T("st.idle") + " Connection timed out.</color>";
                break;
            default:
                text = Loc.T("st.idle");
                break;
        }

        // Builds one sample remote line in the same format the host branch above uses.
        static string Remote(string name, string character, int ping, LobbyPlace place) =>
            $"\n<color=#f2cc73>{name} ({character})</color>  {ping} ms  {PlaceLabel(place)}";
    }

    // "Name (Class)" once the character is known; until then the name is all
    // there is to show.
    private static string Who(RemotePlayer r) =>
        r == null || !r.Info.Known ? (r?.Name ?? Loc.T("name.partner_lc"))
        : r.Info.CharacterName.Length > 0 ? $"{r.Name} ({r.Info.CharacterName})" : r.Name;

    /// <summary>
    /// Values not listed show "?".
    /// </summary>
    private static string PlaceLabel(LobbyPlace p) => p switch
    {
        LobbyPlace.Menu => Loc.T("place.menu"),
        LobbyPlace.Loading => Loc.T("place.loading"),
        LobbyPlace.InRun => Loc.T("place.in_run"),
        LobbyPlace.Transition => Loc.T("place.transition"),
        _ => "?",
    };

    // One line about the session, in order of importance: a dropping
    // connection, a partner still loading, someone pausing, a cutscene, a
    // level-up, someone choosing, the level-up screen's own text, a notice,
    // and last a lone pause menu.
    private static void RefreshBanner()
    {
        string text;
        // The unstable warning wins unless a scene change is underway locally or remotely, so
        // loading silence is not shown as a dropping connection.
        if (NetworkManager.Unstable && !CoopSession.LocalLoading && !CoopSession.AnyRemoteChangingScene)
        {
            // The host names who is dropping; a client names the host.
            var who = NetworkManager.Role == NetRole.Host
                ? CoopSession.NamesWhere(r => NetworkManager.IsUnstable(r.Slot), 2)
                : CoopSession.NameOf(0);
            // SilenceSeconds is shown rounded to whole seconds.
            text = Loc.T("bn.unstable", ("names", who), ("s", NetworkManager.SilenceSeconds.ToString("0")));
        }
        else if (RunSync.HoldForPartner)
            text = Loc.T("bn.loading", ("names", CoopSession.NamesWhere(r => r.ChangingScene, 2)));
        else
        {
            // The pause reasons are tried in a fixed order and the first non-empty name list wins;
            // paused is reused by assignment inside each condition.
            var paused = CoopSession.NamesWhere(r => PauseSync.Freezes(r.Slot) && PauseSync.ReasonOf(r.Slot) == PauseReason.Pause, 2);
            if (paused.Length > 0)
                text = Loc.T(NetworkManager.Role == NetRole.Host ? "bn.paused_host" : "bn.paused", ("names", paused));
            else if ((paused = CoopSession.NamesWhere(r => PauseSync.Freezes(r.Slot) && PauseSync.ReasonOf(r.Slot) == PauseReason.Cutscene, 2)).Length > 0)
                text = Loc.T("bn.cutscene", ("names", paused));
            else if ((paused = CoopSession.NamesWhere(r => PauseSync.Freezes(r.Slot) && PauseSync.ReasonOf(r.Slot) == PauseReason.LevelUp, 2)).Length > 0)
                text = Loc.T("bn.levelup_wait", ("names", paused));
            else if ((paused = CoopSession.NamesWhere(r => PauseSync.IsChoosing(r.Slot), 2)).Length > 0)
                text = Loc.T("bn.choosing", ("names", paused));
            else if (LevelUpOverlay.BannerText is { } banner)
                text = banner;
            else if (CoopSession.ActiveNotice is { } notice)
                text = notice;
            else if ((paused = CoopSession.NamesWhere(r => PauseSync.IsPausedAlone(r.Slot), 2)).Length > 0)
                text = Loc.T("bn.pause_menu", ("names", paused));
            else
                text = null;
        }
        // A null text hides the banner; nothing else is updated in that case.
        var show = text != null;
        var go = _bannerRt.gameObject;
        if (go.activeSelf != show)
            go.SetActive(show);
        if (!show)
            return;
        if (_bannerText.text != text)
            _bannerText.text = text;

        // Low on the menu, near the top in a run.
        var y = _inMenu ? -860f : -140f;
        var width = _inMenu ? 820f : 1000f;
        // Above the level-up panel when the banner would overlap it.
        if (!_inMenu && LevelUpOverlay.PanelScreenSpan is { } span && Screen.height > 0)
        {
            // The canvas matches height at 1080 units, so screen pixels convert to canvas units by
            // 1080/Screen.height.
            var pxToUnit = 1080f / Screen.height;
            var gapBottom = (Screen.height - span.y) * pxToUnit;
            var gapTop = (Screen.height - span.x) * pxToUnit;
            // Example at 1080 px high with span (300, 900): gapBottom=180 and gapTop=780. With
            // y=-140 and a 72-tall banner, 180 < 212 and 780 > 140, so y becomes -788.
            if (gapBottom < -y + _bannerRt.rect.height && gapTop > -y)
                y = -(gapTop + 8f);
        }
        // Position and width are written only when off by more than half a unit, which avoids
        // rebuilding the layout every frame.
        if (Mathf.Abs(_bannerRt.anchoredPosition.y - y) > 0.5f)
            _bannerRt.anchoredPosition = new Vector2(0f, y);
        if (Mathf.Abs(_bannerRt.sizeDelta.x - width) > 0.5f)
            _bannerRt.sizeDelta = new Vector2(width, _bannerRt.sizeDelta.y);
    }

    private static void SetInteractable(Button b, bool on)
    {
        // Colors are applied only when the state changes; MakeButton sets the starting colors.
        if (b.interactable == on)
            return;
        b.interactable = on;
        var graphic = b.targetGraphic;
        if (graphic != null)
            graphic.color = on ? (_buttonSprite != null ? Color.white : ButtonFallbackColor) : DisabledTint;
        var label = b.GetComponentInChildren<TextMeshProUGUI>(true);
        if (label != null)
            label.color = on ? Color.white : DisabledTextColor;
    }

    // ---- buttons --------------------------------------------------------------

    private static void OnToggle()
    {
        // Both the tab and the corner button call this, so they share a single open flag.
        _panelOpen = !_panelOpen;
        // Records the menu state at opening; UpdateMenuTab closes the panel once it changes.
        if (_panelOpen && _menuPanel != null)
            _menuStateWhenOpened = _menuPanel.CurrentState;
        if (_panelOpen)
        {
            var washed = false;
            // Reads a game flag for the log only; any exception from it is ignored.
            try { washed = Global.ForceCleanEventSystemSelectedObjectKeyboard; } catch { }
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][ui] Panel opened (ForceCleanEventSystemSelectedObjectKeyboard={washed}).");
        }
    }
    private static void OnHost()
    {
        Plugin.StaticLog.LogInfo("[SoulstoneCoop][ui] Host pressed.");
        // Starts a direct host; the status box reports the port and the player limit.
        NetworkManager.StartHost();
    }

    private static void OnJoin()
    {
        // Whitespace is trimmed; an empty box joins 127.0.0.1.
        var text = _ipField != null ? _ipField.text.Trim() : "";
        if (text.Length == 0)
            text = DefaultAddress;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][ui] Join pressed: {text}");
        // Saved so the next panel build pre-fills the box; a failing config write is ignored.
        try { Plugin.LastAddress.Value = text; } catch { }

        // One box, two ways: a lobby code joins through Steam, anything else is
        // dialled directly.
        if (SteamLobby.TryParseCode(text, out var lobby))
            SoulstoneCoop.Steam.SteamLobby.Join(lobby);
        else
            NetworkManager.StartClient(text);
    }

    private static void OnInvite()
    {
        Plugin.StaticLog.LogInfo("[SoulstoneCoop][ui] Invite pressed.");
        SoulstoneCoop.Steam.SteamLobby.HostAndInvite();
    }

    private static void OnCopyCode()
    {
        // Id 0 means there is no lobby, so nothing is copied and no notice is shown.
        var code = SoulstoneCoop.Steam.SteamLobby.LobbyId;
        if (code == 0)
            return;
        var copied = WindowsClipboard.TrySetText(code.ToString());
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][ui] Copy code pressed: {code} (clipboard {(copied ? "ok" : "failed")}).");
        // Shows a notice for 5 seconds saying whether the copy worked.
        CoopSession.Notice(Loc.Msg(copied ? "nt.code_copied" : "nt.copy_failed"), 5f);
    }

    private static void OnPaste()
    {
        // A null clipboard read becomes "", which leads to the empty-clipboard notice.
        var raw = WindowsClipboard.TryGetText();
        var text = raw?.Trim() ?? "";
        // Keep the first word only.
        var cut = text.IndexOfAny(new[] { '\r', '\n', ' ', '\t' });
        // After Trim the first character is never whitespace, so cut is either -1 or above 0.
        // Example: "  123456 extra\n" becomes "123456".
        if (cut > 0)
            text = text[..cut];
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][ui] Paste pressed: '{text}' (clipboard {(raw == null ? "unavailable" : $"{raw.Length} chars")}).");
        if (text.Length == 0)
        {
            CoopSession.Notice(Loc.Msg("nt.clipboard_empty"), 4f);
            return;
        }
        // 64 matches the address box's character limit.
        if (text.Length > 64)
            text = text[..64];
        _ipField.text = text;
    }

    // True while the panel is open on the menu - the game's event system resets
    // its keyboard selection every few seconds, which would undo what the
    // address box just asked for.
    internal static bool KeepSelection => _inMenu && _panelOpen && _ipField != null && _panel != null && _panel.activeSelf;

    /// <summary>
    /// The reconnect attempt is cancelled before the network stops and the Steam lobby is left.
    /// </summary>
    private static void OnLeave()
    {
        Plugin.StaticLog.LogInfo("[SoulstoneCoop][ui] Disconnect pressed.");
        Reconnect.Cancel("Disconnect pressed");
        NetworkManager.Stop();
        SoulstoneCoop.Steam.SteamLobby.Leave();
    }

    /// <summary>
    /// Used by the close button.
    /// </summary>
    private static void OnClose() => _panelOpen = false;

    // ---- test hooks ------------------------------------------------------------

    internal static string TestFieldText => _ipField != null ? _ipField.text : "";
    /// <summary>
    /// Counts as visible only when active in the hierarchy and fully opaque, the same test as the
    /// tab's visibility log.
    /// </summary>
    internal static bool TestTabVisible => _tab != null && _tab.activeInHierarchy && (_tabGroup == null || _tabGroup.alpha > 0.99f);

    /// <summary>
    /// Simulates the pointer entering the invite button and shows a notice for 10 seconds, for
    /// checking hover and banner by hand.
    /// </summary>
    internal static void TestHoverAndNotice()
    {
        if (_inviteButton != null)
            ExecuteEvents.Execute(_inviteButton.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerEnterHandler);
        CoopSession.Notice(Loc.Msg("nt.code_copied"), 10f);
    }
    /// <summary>
    /// Opens or closes the panel like OnToggle, but without its log line and game-flag read.
    /// </summary>
    internal static void TestOpen(bool open)
    {
        _panelOpen = open;
        if (open && _menuPanel != null)
            _menuStateWhenOpened = _menuPanel.CurrentState;
    }

    // ---- construction ---------------------------------------------------------

    private static void Build()
    {
        // Reads the font and sprites first; without a font it returns with _root still null, and
        // Tick calls it again next menu frame.
        FindGameLook();
        if (_font == null)
        {
            Plugin.StaticLog.LogWarning("[SoulstoneCoop][ui] No TMP font found yet - retrying.");
            return;
        }

        var canvasGo = new GameObject("SoulstoneCoop_UI");
        // The canvas survives scene loads, which keeps the banner and party HUD up during runs.
        UnityEngine.Object.DontDestroyOnLoad(canvasGo);

        var canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sort order 5000 draws this overlay above overlay canvases with a lower order.
        canvas.sortingOrder = 5000;
        var scaler = canvasGo.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // Scaling by height against 1080 is the assumption RefreshBanner's pixel conversion relies
        // on.
        scaler.matchWidthOrHeight = 1f;
        canvasGo.AddComponent<GraphicRaycaster>();

        var rootRt = canvasGo.GetComponent<RectTransform>();
        // Labels restart empty, and the font is marked current for this language so ApplyLanguage
        // does not re-read it at once.
        _labels.Clear();
        _fontVersion = Loc.Version;

        // The corner button, shown only when the tab could not be placed.
        _fallbackButton = Track(MakeButton(rootRt, "CoopButton", TabLabel, OnToggle, 34f), "ui.tab").gameObject;
        Place(_fallbackButton.GetComponent<RectTransform>(), new Vector2(1f, 1f), new Vector2(-24f, -24f), new Vector2(260f, RowHeight));
        _fallbackButton.SetActive(false);

        BuildBanner(rootRt);
        // Gives the party HUD the chosen font before it is built under the same canvas.
        GameLook.Font = _font;
        PartyHud.Build(rootRt);
        // Set last; an exception before this line reaches Tick's catch, which disables the UI.
        _root = canvasGo;

        // Logs the font and the current language's code.
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][ui] Co-op UI built (font {_font.name} [{_fontType}], language {Loc.Codes[(int)Loc.Current]}).");
        Loc.CheckGlyphs(_font, "co-op UI");
    }

    // Puts every tracked text in the current language. When the language has
    // changed since the font was picked, the menu's font is read again (a
    // language with other letters brings its own) and given to every text of
    // the co-op UI.
    private static void ApplyLanguage()
    {
        // Copied first, so this runs once per language version.
        _locVersion = Loc.Version;
        if (_fontVersion != Loc.Version)
        {
            _fontVersion = Loc.Version;
            var before = _font;
            FindGameLook();
            // Fonts are compared by native pointer; the texts are only touched when a different
            // font was found.
            if (_font != null && (before == null || _font.Pointer != before.Pointer))
            {
                // Covers every text under the canvas, panel and party HUD included, active or not.
                foreach (var t in _root.GetComponentsInChildren<TextMeshProUGUI>(true))
                    t.font = _font;
                if (_ipField != null)
                    _ipField.fontAsset = _font;
                if (_tabText != null)
                    _tabText.font = _font;
                // PartyHud builds its later rows with this one.
                GameLook.Font = _font;
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][ui] Font {_font.name} for language {Loc.Codes[(int)Loc.Current]}.");
            }
            // Runs on every language switch, even when the font stayed the same.
            Loc.CheckGlyphs(_font, "co-op UI");
        }

        // Entries whose text was destroyed are skipped.
        foreach (var (text, key) in _labels)
            if (text != null)
                text.text = Loc.T(key);
        // Option labels are kept in _optButtons, not _labels, so they are relabeled here.
        RefreshOptions();
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][ui] Labels set in {Loc.Codes[(int)Loc.Current]} ({_labels.Count} texts).");
    }

    // ---- the banner ------------------------------------------------------------
    //
    // A box across the top of the screen whenever the mod has something to say
    // about the session - most importantly while one player is still loading
    // and everyone else is waiting on them.
    private static void BuildBanner(RectTransform rootRt)
    {
        // Placed by RefreshBanner's anchoredPosition every frame.
        _bannerRt = MakeRect(rootRt, "CoopBanner");
        // Starts top-centered, 140 down and 1000 by 72; RefreshBanner moves and resizes it.
        Place(_bannerRt, new Vector2(0.5f, 1f), new Vector2(0f, -140f), new Vector2(1000f, 72f));

        var img = _bannerRt.gameObject.AddComponent<Image>();
        img.raycastTarget = false;
        // Sliced title art at height 72, or a translucent black box without it.
        if (!Dress(img, _titleSprite, 72f))
            img.color = BannerColor;

        _bannerText = MakeText(_bannerRt, "Text", "", 32f, TextAlignmentOptions.Center);
        _bannerText.raycastTarget = false;
        // Shrinks down to 18 (32 × 0.55 = 17.6, rounded) before the text overflows.
        AutoSize(_bannerText, 32f);
        Stretch(_bannerText.rectTransform, 0f);
        // Insets of 90 on each side keep text off the frame's decorated ends.
        _bannerText.rectTransform.offsetMin = new Vector2(90f, 6f);   // room for the frame's ends
        _bannerText.rectTransform.offsetMax = new Vector2(-90f, -6f);
        // Hidden until RefreshBanner has text to show.
        _bannerRt.gameObject.SetActive(false);
    }

    private static void BuildPanel()
    {
        // Looked up again here because sprites not loaded at Build time may be available by now.
        FindGameLook();
        var rootRt = _root.GetComponent<RectTransform>();

        // The title art may have loaded only after the banner was built.
        if (_titleSprite != null && _bannerRt != null)
            Dress(_bannerRt.GetComponent<Image>(), _titleSprite, 72f);

        // Anchored to the canvas' top-left, as tall as its content.
        var panelRt = MakeRect(rootRt, "CoopPanel");
        panelRt.anchorMin = panelRt.anchorMax = new Vector2(0f, 1f);
        panelRt.pivot = new Vector2(0f, 1f);
        panelRt.anchoredPosition = new Vector2(PanelLeft, -PanelTop);
        // The 400 height is only a start; the ContentSizeFitter below replaces it with the
        // content's preferred height.
        panelRt.sizeDelta = new Vector2(PanelWidth, 400f);

        var panel = panelRt.gameObject.AddComponent<Image>();
        // The frame is not sliced (height 0), so the sprite keeps its own borders.
        if (!Dress(panel, _frameSprite, 0f))
            panel.color = PanelFallbackColor;

        var layout = panelRt.gameObject.AddComponent<VerticalLayoutGroup>();
        // The 54-unit top padding leaves room for the title strip that sits on the top edge.
        layout.padding = new RectOffset { left = 28, right = 28, top = 54, bottom = 18 };
        layout.spacing = RowGap;
        layout.childAlignment = TextAnchor.UpperCenter;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        // Children take the full inner width but keep their own preferred heights.
        layout.childForceExpandHeight = false;

        var fitter = panelRt.gameObject.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        _panel = panelRt.gameObject;

        // The game's own golden glow behind the top of the box.
        if (_glowSprite != null)
        {
            var glow = MakeRect(panelRt, "Glow");
            // The glow is outside the layout. Its center sits 150 below the top edge and it is 300
            // tall, so it covers the top 300 units.
            Ignore(glow);
            PlaceTopCenter(glow, 0f, 150f, PanelWidth - 8f, 300f);
            var glowImg = glow.gameObject.AddComponent<Image>();
            glowImg.sprite = _glowSprite;
            glowImg.raycastTarget = false;
        }

        // The title strip, centered on the box's top edge.
        var titleRt = MakeRect(panelRt, "Title");
        Ignore(titleRt);
        // Centered on the top edge, so half of the 65-unit strip sits above the panel.
        PlaceTopCenter(titleRt, 0f, 0f, 367f, 65f);
        var title = titleRt.gameObject.AddComponent<Image>();
        if (_titleSprite != null)
            title.sprite = _titleSprite;
        else
            title.color = Color.clear;
        title.raycastTarget = false;

        // Font size 36 (PanelLeft), auto-sized down to 20.
        var titleText = MakeText(titleRt, "Label", TabLabel, PanelLeft, TextAlignmentOptions.Center);
        AutoSize(titleText, PanelLeft);
        Stretch(titleText.rectTransform, 0f);
        titleText.rectTransform.offsetMin = new Vector2(70f, 4f);    // room for the wings
        titleText.rectTransform.offsetMax = new Vector2(-70f, -2f);
        // Tracked so a language switch carries it along.
        _labels.Add((titleText, "ui.tab"));

        // Pivot and anchor at top-right with offset (14, 14), so the button overhangs the corner
        // by 14 units.
        var close = MakeCloseButton(panelRt);
        Ignore(close.GetComponent<RectTransform>());
        Place(close.GetComponent<RectTransform>(), new Vector2(1f, 1f), new Vector2(14f, 14f), new Vector2(46f, 46f));

        _steamHeader = MakeSection(panelRt, "ui.sec_steam");

        // Invite | Copy code - one row, so both names stay readable at this
        // panel's width.
        var steamRow = MakeRow(panelRt, "SteamRow");
        _steamRow = steamRow.gameObject;
        // The invite label is not tracked, because RefreshPanel sets its text on every refresh.
        _inviteButton = MakeButton(steamRow, "Invite", Loc.T("ui.invite"), OnInvite, ButtonFont);
        _inviteLabel = _inviteButton.GetComponentInChildren<TextMeshProUGUI>(true);
        _copyCodeButton = Track(MakeButton(steamRow, "CopyCode", Loc.T("ui.copy_code"), OnCopyCode, ButtonFont), "ui.copy_code");

        _directHeader = MakeSection(panelRt, "ui.sec_direct");

        var addressRow = MakeRow(panelRt, "AddressRow");
        _directRow = addressRow.gameObject;
        // Saved address first; a config read that throws leaves 127.0.0.1.
        var lastAddress = DefaultAddress;
        try
        {
            if (!string.IsNullOrWhiteSpace(Plugin.LastAddress.Value))
                lastAddress = Plugin.LastAddress.Value.Trim();
        }
        catch { }
        _ipField = MakeInputField(addressRow, "Address", lastAddress);
        // The address box takes all spare row width; Paste keeps a fixed 140.
        Flex(_ipField.gameObject, 1f, -1f);

        // Pasting is one native clipboard read into the box.
        _pasteButton = Track(MakeButton(addressRow, "Paste", Loc.T("ui.paste"), OnPaste, 26f), "ui.paste");
        Flex(_pasteButton.gameObject, 0f, 140f);

        var directRow = MakeRow(panelRt, "DirectButtons");
        _directButtons = directRow.gameObject;
        _joinButton = Track(MakeButton(directRow, "Join", Loc.T("ui.join"), OnJoin, ButtonFont), "ui.join");
        _hostButton = Track(MakeButton(directRow, "Host", Loc.T("ui.host_ip"), OnHost, ButtonFont), "ui.host_ip");

        _groupHeader = MakeSection(panelRt, "ui.sec_group");

        // The status box stretches to the panel's inner width.
        var statusRt = MakeRect(panelRt, "StatusBox");
        var statusBox = statusRt.gameObject.AddComponent<Image>();
        // Over the frame sprite the box is tinted to 55% opacity; without it, a 40% black box.
        if (!Dress(statusBox, _frameSprite, 0f))
            statusBox.color = new Color(0f, 0f, 0f, 0.4f);
        else
            statusBox.color = new Color(1f, 1f, 1f, 0.55f);
        statusBox.raycastTarget = false;

        var statusLayout = statusRt.gameObject.AddComponent<VerticalLayoutGroup>();
        statusLayout.padding = new RectOffset { left = 18, right = 18, top = 12, bottom = 12 };
        statusLayout.childControlWidth = true;
        statusLayout.childControlHeight = true;
        statusLayout.childForceExpandWidth = true;
        var statusElement = statusRt.gameObject.AddComponent<LayoutElement>();
        // Keeps the box at least one line tall even with empty text.
        statusElement.minHeight = 56f;

        _status = MakeText(statusRt, "Status", "", 26f, TextAlignmentOptions.Center);
        // Wrapping, so a full lobby's rows grow the box instead of shrinking the text.
        _status.enableWordWrapping = true;
        // Extra spacing separates the per-player rows.
        _status.lineSpacing = 8f;
        _status.color = new Color(0.92f, 0.92f, 0.92f, 1f);

        _leaveRow = MakeRow(panelRt, "LeaveRow").gameObject;
        _leaveButton = Track(MakeButton(_leaveRow.transform, "Leave", Loc.T("ui.disconnect"), OnLeave, ButtonFont), "ui.disconnect");

        var optToggle = MakeButton(MakeRow(panelRt, "OptionsToggleRow"), "Options", Loc.T("ui.options"), OnToggleOptions, ButtonFont);
        _optionsButton = optToggle;

        // The options box, folded away until asked for.
        var optTransform = MakeRect(panelRt, "OptionsBox");
        var box = optTransform.gameObject;
        var boxLayout = optTransform.gameObject.AddComponent<VerticalLayoutGroup>();
        boxLayout.spacing = 8f;
        boxLayout.childControlWidth = true;
        boxLayout.childControlHeight = true;
        boxLayout.childForceExpandWidth = true;
        boxLayout.childForceExpandHeight = false;

        // Cleared before filling, so the indices are 0-4 for host options and 5-9 for personal
        // ones.
        _optButtons.Clear();
        MakeSection(optTransform, "ui.sec_host_opts");
        AddOptions(optTransform, Options.Where(o => o.HostOnly).ToList());
        MakeSection(optTransform, "ui.sec_my_opts");
        AddOptions(optTransform, Options.Where(o => !o.HostOnly).ToList());
        // Folded away; RefreshOptions still fills the labels now, so they are ready when it opens.
        box.SetActive(false);
        RefreshOptions();
        _optionsBox = box;

        // Shows the handshake version, small and faint, bottom-right.
        var version = MakeText(panelRt, "Version", "mod " + Plugin.HandshakeVersion, 18f, TextAlignmentOptions.Right);
        version.color = new Color(1f, 1f, 1f, 0.35f);
        var versionElement = version.gameObject.AddComponent<LayoutElement>();
        versionElement.preferredHeight = 20f;

        // Hidden on creation; Tick shows it when _panelOpen is set.
        _panel.SetActive(false);
        // Forces the first RefreshPanel to write the status text.
        _lastStatus = "";

        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][ui] Co-op panel built (frame={_frameSprite?.name ?? "-"}, title={_titleSprite?.name ?? "-"}, " +
                                 $"button={_buttonSprite?.name ?? "-"}/{_buttonHotSprite?.name ?? "-"}, input={_inputSprite?.name ?? "-"}, section={_sectionSprite?.name ?? "-"}).");
    }

    private static string OnOff(bool v) => Loc.T(v ? "opt.on" : "opt.off");

    /// <summary>
    /// The array must not be empty. A missing value gives index -1, which steps to element 0.
    /// Example: 30 in HealthSteps goes to 0, and 300 wraps to 0.
    /// </summary>
    private static T Cycle<T>(T[] values, T current) where T : IEquatable<T>
    {
        var i = Array.FindIndex(values, v => v.Equals(current));
        return values[(i + 1) % values.Length];
    }

    private static void AddOptions(RectTransform box, List<Opt> opts)
    {
        // Two options per row; with an odd count the last row holds one button at full width.
        for (var i = 0; i < opts.Count; i += 2)
        {
            var row = MakeRow(box, "Opts-" + i);
            // MakeRow always adds a LayoutElement; option rows are set to 46 high instead of 58.
            var le = row.GetComponent<LayoutElement>();
            if (le != null)
                le.preferredHeight = 46f;
            AddOption(row, opts[i]);
            if (i + 1 < opts.Count)
                AddOption(row, opts[i + 1]);
        }
    }

    private static void AddOption(RectTransform row, Opt o)
    {
        TextMeshProUGUI label = null;
        // On click the option is stepped, and an exception there is logged with the key. The new
        // value is logged and every option label is refreshed, not just this one.
        var button = MakeButton(row, o.Key, "", () =>
        {
            try { o.Next(); }
            catch (Exception e) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][ui] Option {o.Key}: {e.Message}"); }
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][ui] Option {o.Key} -> {o.Value()}.");
            RefreshOptions();
        }, 20f);
        label = button.GetComponentInChildren<TextMeshProUGUI>(true);
        if (label != null)
        {
            label.enableWordWrapping = true;
            // Overrides MakeButton's auto-size minimum of 11, so the text wraps onto two lines
            // before it gets that small.
            label.fontSizeMin = 14f;
            label.enableAutoSizing = true;
            label.fontSizeMax = 20f;
        }
        if (label != null)
            _optButtons.Add((label, o));
    }

    private static void RefreshOptions()
    {
        // Each label shows the option's name, then its value in gold on a second line.
        foreach (var (label, o) in _optButtons)
            if (label != null)
                label.text = $"{Loc.T(o.Key)}\n<color=#f2cc73>{o.Value()}</color>";
    }

    private static void OnToggleOptions()
    {
        // Does nothing before the panel is built.
        if (_optionsBox == null)
            return;
        _optionsBox.SetActive(!_optionsBox.activeSelf);
        RefreshOptions();
    }

    // Opens the options box, optionally steps the option at the given index,
    // and returns every option's current value.
    internal static string TestOptions(string[] args)
    {
        // Returns "no panel" before the panel exists. A valid index steps that option directly,
        // without the click handler's exception guard or log.
        if (_optionsBox == null)
            return "no panel";
        if (!_optionsBox.activeSelf)
            OnToggleOptions();
        if (args.Length > 0 && int.TryParse(args[0], out var i) && i >= 0 && i < _optButtons.Count)
        {
            _optButtons[i].Option.Next();
            RefreshOptions();
        }
        // Returns "key=value" pairs joined by " | " in button order.
        return string.Join(" | ", _optButtons.Select(o => o.Option.Key + "=" + o.Option.Value()));
    }

    // ---- small builders -------------------------------------------------------

    private static readonly Color PanelFallbackColor = new(0.06f, 0.05f, 0.08f, 0.94f);
    private static readonly Color ButtonFallbackColor = new(0.30f, 0.12f, 0.12f, 1f);
    private static readonly Color DisabledTint = new(0.45f, 0.45f, 0.45f, 0.8f);
    private static readonly Color DisabledTextColor = new(1f, 1f, 1f, 0.45f);
    /// <summary>
    /// Used for the address box caret.
    /// </summary>
    private static readonly Color AccentColor = new(0.95f, 0.8f, 0.45f, 1f);
    private static readonly Color BannerColor = new(0f, 0f, 0f, 0.7f);

    // Section titles: the game's own "SkillList_Title_Frame" sprite behind the
    // headline, so the section reads as the game's.
    private static GameObject MakeSection(Transform parent, string key)
    {
        // A 38-unit row with the section sprite if it was found, and a label at size 28 that
        // auto-sizes down to 15 and is tracked for relabeling.
        var rt = MakeRect(parent, "Section-" + key);
        rt.gameObject.AddComponent<LayoutElement>().preferredHeight = 38f;
        if (_sectionSprite != null)
        {
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = _sectionSprite;
            img.raycastTarget = false;
        }

        var label = MakeText(rt, "Label", Loc.T(key), PanelPad, TextAlignmentOptions.Center);
        AutoSize(label, PanelPad);
        label.raycastTarget = false;
        Stretch(label.rectTransform, 2f);
        _labels.Add((label, key));
        return rt.gameObject;
    }

    /// <summary>
    /// Children share the row width equally unless Flex says otherwise; the row asks for 58 units
    /// of height.
    /// </summary>
    private static RectTransform MakeRow(Transform parent, string name)
    {
        var rt = MakeRect(parent, name);
        var layout = rt.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.spacing = RowGap;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = true;
        var element = rt.gameObject.AddComponent<LayoutElement>();
        element.preferredHeight = RowHeight;
        return rt;
    }

    // flexible: share of the row's spare width. A width > 0 also fixes the
    // element's preferred and minimum width; -1 leaves them alone.
    private static void Flex(GameObject go, float flexible, float width = -1f)
    {
        // Reuses an existing LayoutElement so settings from elsewhere stay in place.
        var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
        le.flexibleWidth = flexible;
        if (width > 0f)
        {
            le.preferredWidth = width;
            le.minWidth = width;
        }
    }

    // Keeps an element out of its parent's layout.
    private static void Ignore(RectTransform rt)
    {
        // The element keeps its own placement, as the glow, title and close button do.
        var l = rt.GetComponent<LayoutElement>() ?? rt.gameObject.AddComponent<LayoutElement>();
        l.ignoreLayout = true;
    }

    // The game's close button sprite with our handler; a plain X without it.
    private static Button MakeCloseButton(Transform parent)
    {
        // Without the game's close sprite, the button is a plain text "X".
        if (_closeSprite == null)
            return MakeTextButton(parent, "Close", "X", OnClose, 34f);
        var go = MakeRect(parent, "Close").gameObject;
        var img = go.AddComponent<Image>();
        img.sprite = _closeSprite;
        img.preserveAspect = true;
        var button = go.AddComponent<Button>();
        button.targetGraphic = img;
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        // The default color-tint transition gets a reddish highlight and a darker pressed color.
        var colors = button.colors;
        colors.highlightedColor = new Color(1f, 0.85f, 0.85f, 1f);
        colors.pressedColor = new Color(0.7f, 0.7f, 0.7f, 1f);
        button.colors = colors;
        AddClick(button, OnClose, "Close");
        return button;
    }

    // Dresses an Image in one of the game's sprites. With a height, the sprite
    // is sliced and drawn at a density that fits that height.
    private static bool Dress(Image img, Sprite sprite, float height)
    {
        // Returns false when the sprite is missing, and callers then use a flat color.
        if (sprite == null)
            return false;
        var s = height > 0f ? Sliced(sprite) : sprite;
        img.sprite = s;
        // Drawn sliced only when the sprite has borders; otherwise it is stretched whole.
        img.type = s.border.sqrMagnitude > 0f ? Image.Type.Sliced : Image.Type.Simple;
        // Example: a 144-px-tall sprite in a 58-unit row gives a multiplier of about 2.48, so a
        // 108-px border draws about 43.5 units wide.
        if (height > 0f)
            img.pixelsPerUnitMultiplier = sprite.rect.height / height;
        img.color = Color.white;
        return true;
    }

    private static Sprite Sliced(Sprite src)
    {
        // Sprites with left or right borders already are used as they are.
        if (src.border.x > 0f || src.border.z > 0f)
            return src;
        // Cached by source name, so each sprite is copied only once; a destroyed cached copy is
        // created again.
        if (_sliced.TryGetValue(src.name, out var cached) && cached != null)
            return cached;
        // Borders are cut on the left and right only. Example: a 400x144 sprite gets min(108, 120)
        // = 108 px ends, and only the middle stretches.
        var cap = Mathf.Min(src.rect.height * 0.75f, src.rect.width * 0.3f);
        // FullRect mesh with the cap as left/right border, so the copy can be drawn sliced.
        var copy = Sprite.Create(src.texture, src.textureRect, new Vector2(0.5f, 0.5f),
            src.pixelsPerUnit, 0, SpriteMeshType.FullRect, new Vector4(cap, 0f, cap, 0f));
        copy.name = src.name + "_Sliced";
        _sliced[src.name] = copy;
        return copy;
    }

    private static Button Track(Button b, string key)
    {
        // A button without a TMP label is returned but never relabeled.
        var label = b.GetComponentInChildren<TextMeshProUGUI>(true);
        if (label != null)
            _labels.Add((label, key));
        return b;
    }

    private static void AutoSize(TextMeshProUGUI t, float size)
    {
        t.enableAutoSizing = true;
        t.fontSizeMax = size;
        // The minimum is 55% of the size, rounded. Mathf.Round rounds halves to even, so 30 gives
        // 16 (16.5) and 26 gives 14.
        t.fontSizeMin = Mathf.Round(size * 0.55f);
    }

    // ---- look ----------------------------------------------------------------

    private static void FindGameLook()
    {
        try
        {
            // Tab sprites, font and font type come from the main menu panel when it exists; each
            // step leaves earlier values if it finds nothing.
            var menu = UnityEngine.Object.FindObjectOfType<MenuManager>();
            var panel = menu != null ? menu.MainMenuPanel : null;
            if (panel != null)
            {
                _tabSprite = panel.ButtonRegularSprite;
                _tabSelectedSprite = panel.ButtonSelectedSprite;
                // The font comes from the Fight button's text, inactive children included.
                var sample = panel.FightButton != null ? panel.FightButton.GetComponentInChildren<TextMeshProUGUI>(true) : null;
                if (sample != null && sample.font != null)
                    _font = sample.font;

                var refs = panel.FightButton != null ? panel.FightButton.GetComponentInChildren<LabelReferences>(true) : null;
                if (refs != null)
                    _fontType = refs.Type;
            }

            // Maps each sprite name to the first sprite with a texture found; later sprites of the
            // same name are ignored.
            var real = new Dictionary<string, Sprite>();
            foreach (var sprites in Resources.FindObjectsOfTypeAll<Sprite>())
                if (sprites != null && sprites.texture != null && !real.ContainsKey(sprites.name))
                    real[sprites.name] = sprites;

            Sprite Find(string name) => real.TryGetValue(name, out var found) ? found : null;

            // A sprite not found now keeps the value from an earlier call.
            _frameSprite = Find("Menu_Frame_NotTransparent") ?? _frameSprite;
            _titleSprite = Find("Title_Frame") ?? _titleSprite;
            _glowSprite = Find("Yellow_Glow_01") ?? _glowSprite;
            _sectionSprite = Find("SkillList_Title_Frame") ?? _sectionSprite;
            _closeSprite = Find("Close_Button") ?? _closeSprite;
            _buttonSprite = Find("Button") ?? _buttonSprite;
            _buttonHotSprite = Find("Button_Selected") ?? _buttonHotSprite;
            _inputSprite = Find("Craft_Background_List_Frame") ?? _inputSprite;
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][ui] Reading the game's UI look: {e.Message}");
        }

        // Without a menu font, counts the fonts of all TMP texts, inactive ones included, and
        // takes the most used. On a tie the first one reached wins.
        if (_font == null)
        {
            // No font from the menu: take the one most texts on screen use.
            var counts = new Dictionary<IntPtr, (TMP_FontAsset font, int n)>();
            foreach (var t in UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>(true))
            {
                var f = t != null ? t.font : null;
                if (f == null)
                    continue;
                counts[f.Pointer] = counts.TryGetValue(f.Pointer, out var c) ? (f, c.n + 1) : (f, 1);
            }

            var best = 0;
            foreach (var (f, n) in counts.Values)
                if (n > best)
                {
                    _font = f;
                    best = n;
                }
        }

        // The TMP default font is the last fallback, which can also be null.
        _font ??= TMP_Settings.defaultFontAsset;
    }

    private static void AddClick(Button b, Action onClick, string name)
    {
        // Each click handler runs inside its own try, so an exception is logged with the button's
        // name and goes no further.
        b.onClick.AddListener(new Action(() =>
        {
            try { onClick(); }
            catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop][ui] {name}: {e}"); }
        }));
    }

    private static RectTransform MakeRect(Transform parent, string name)
    {
        var go = new GameObject(name);
        var rt = go.AddComponent<RectTransform>();
        // worldPositionStays=false keeps local position and scale as set, relative to the parent.
        rt.SetParent(parent, false);
        return rt;
    }

    private static TextMeshProUGUI MakeText(Transform parent, string name, string text, float size, TextAlignmentOptions align)
    {
        var rt = MakeRect(parent, name);
        var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
        // Uses the font chosen at creation time; ApplyLanguage swaps it later.
        t.font = _font;
        t.fontSize = size;
        t.alignment = align;
        t.color = Color.white;
        // No wrapping by default, so labels auto-size instead. Rich text is on, since status and
        // option texts use color tags.
        t.enableWordWrapping = false;
        t.richText = true;
        t.text = text;
        return t;
    }

    private static Button MakeButton(Transform parent, string name, string label, Action onClick, float size)
    {
        var rt = MakeRect(parent, name);
        var img = rt.gameObject.AddComponent<Image>();
        var button = rt.gameObject.AddComponent<Button>();
        button.targetGraphic = img;
        // Mouse only: kept out of the game's keyboard/gamepad navigation.
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        // Always sliced to the 58-unit row height, whatever the label size.
        if (Dress(img, _buttonSprite, RowHeight))
        {
            // A separate sprite for the pointer-over state, as the game's buttons
            // do.
            if (_buttonHotSprite != null)
            {
                // With the hot sprite, the button swaps sprites on highlight, press and select.
                // Without a button sprite it keeps a flat color with the default tint transition.
                var hot = Sliced(_buttonHotSprite);
                button.transition = Selectable.Transition.SpriteSwap;
                button.spriteState = new SpriteState
                {
                    m_HighlightedSprite = hot,
                    m_PressedSprite = hot,
                    m_SelectedSprite = hot,
                };
            }
        }
        else
            img.color = ButtonFallbackColor;
        AddClick(button, onClick, name);

        var text = MakeText(rt, "Label", label, size, TextAlignmentOptions.Center);
        AutoSize(text, size);
        text.raycastTarget = false;
        Stretch(text.rectTransform, 0f);
        // 30 units of padding on the left and right keep the label off the sprite's ends.
        text.rectTransform.offsetMin = new Vector2(ButtonFont, 4f);
        text.rectTransform.offsetMax = new Vector2(-30f, -2f);
        return button;
    }

    private static Button MakeTextButton(Transform parent, string name, string label, Action onClick, float size)
    {
        var text = MakeText(parent, name, label, size, TextAlignmentOptions.Center);
        var button = text.gameObject.AddComponent<Button>();
        // The text itself is the click target and the tinted graphic.
        button.targetGraphic = text;
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        AddClick(button, onClick, name);
        return button;
    }

    private static TMP_InputField MakeInputField(Transform parent, string name, string initial)
    {
        var rt = MakeRect(parent, name);

        // Kept inactive while it is put together; activated before the text is set.
        rt.gameObject.SetActive(false);
        var box = rt.gameObject.AddComponent<Image>();
        if (!Dress(box, _inputSprite, RowHeight))
            box.color = new Color(0f, 0f, 0f, 0.65f);

        var area = MakeRect(rt, "TextArea");
        Stretch(area, 0f);
        // 36-unit side insets keep the text inside the frame's ends.
        area.offsetMin = new Vector2(PanelLeft, 6f);
        area.offsetMax = new Vector2(-36f, -6f);
        // Clips text that grows past the box.
        area.gameObject.AddComponent<RectMask2D>();

        var placeholder = MakeText(area, "Placeholder", Loc.T("ui.ip_hint"), PanelPad, TextAlignmentOptions.Left);
        // The hint is tracked, so it follows language switches.
        _labels.Add((placeholder, "ui.ip_hint"));
        placeholder.color = new Color(1f, 1f, 1f, 0.35f);
        placeholder.fontStyle = FontStyles.Italic;
        Stretch(placeholder.rectTransform, 0f);

        var text = MakeText(area, "Text", "", PanelPad, TextAlignmentOptions.Left);
        Stretch(text.rectTransform, 0f);

        var field = rt.gameObject.AddComponent<TMP_InputField>();
        field.targetGraphic = box;
        field.textViewport = area;
        field.textComponent = text;
        field.placeholder = placeholder;
        field.fontAsset = _font;
        field.pointSize = PanelPad;
        // 64 characters, the same cap OnPaste applies.
        field.characterLimit = 64;
        field.contentType = TMP_InputField.ContentType.Standard;
        field.lineType = TMP_InputField.LineType.SingleLine;
        field.navigation = new Navigation { mode = Navigation.Mode.None };
        field.caretColor = AccentColor;
        field.customCaretColor = true;
        field.selectionColor = new Color(0.95f, 0.8f, 0.45f, 0.35f);

        rt.gameObject.SetActive(true);
        // The starting text is set after activation.
        field.text = initial;
        return field;
    }

    // ---- layout helpers -------------------------------------------------------

    private static void Place(RectTransform rt, Vector2 anchor, Vector2 pos, Vector2 size)
    {
        // Anchor and pivot are the same point, so pos is an offset from that point of the parent.
        rt.anchorMin = anchor;
        rt.anchorMax = anchor;
        rt.pivot = anchor;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
    }

    private static void PlaceTopLeft(RectTransform rt, float x, float y, float w, float h)
    {
        // Pins the top-left corner; y is measured downward from the parent's top edge.
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
    }

    private static void PlaceTopCenter(RectTransform rt, float x, float y, float w, float h)
    {
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
        // The pivot is centered, so y places the element's middle that far below the parent's top
        // edge.
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
    }

    private static void Stretch(RectTransform rt, float inset)
    {
        // Fills the parent with the same inset on every side.
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.offsetMin = new Vector2(inset, inset);
        rt.offsetMax = new Vector2(-inset, -inset);
    }
}
