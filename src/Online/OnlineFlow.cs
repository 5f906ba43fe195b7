using System;
using System.Collections.Generic;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SoulstoneCoop.Online;

internal static class OnlineFlow
{
    private static string _lastStart = "", _mapLabel, _publishedScene;

    /// <summary>
    /// After a Reset, the next GuestTick takes the start already in the room as seen and does not
    /// follow it.
    /// </summary>
    internal static void Reset() { _lastStart = ""; _seenStart = false; _pendingLive = null; }
    private static bool _changingForHost;
    private static string _heldText, _label;
    // The panel the fight label was last written to: a reopened panel gets the label again.
    private static nint _labelPanel;
    /// <summary>
    /// These are compared with Time.unscaledTime, so a paused or slowed game does not stretch them.
    /// </summary>
    private static float _nextToggle, _heldUntil, _joinAgainAt;
    private static bool _hostWaiting;
    /// <summary>
    /// Keyed by the text component's native pointer; holds the title seen before the first
    /// overwrite.
    /// </summary>
    private static readonly Dictionary<nint, string> _mapOriginal = new();
    private static bool _seenStart;
    private static float _pendingSince;
    private const string KeyStart = "start", KeyLive = "live";
    private static string _pendingLive;
    // _live is the host's record that a match has been published under KeyLive; it is cleared once the
    // host has been in that match and is back out of it.
    internal const string KeyRun = "run";
    private static bool _live;
    private static bool _liveSeenInMatch;

    // Each line goes both to the plugin's log and to the session log, so bug reports about Online mode
    // include where it went, and why.
    private static void Info(string msg)
    {
        Plugin.Log.LogInfo("[Online] " + msg);
        OnlineLog.Write(msg);
    }

    private static bool InMenu => !CoopInput.InMatch();

    // ---- FIGHT: refused when someone already has this hero ----
    [HarmonyPatch(typeof(FightScreenPanel), nameof(FightScreenPanel.OnFightPressed))]
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool FightPressed() => HandleFight();

    // The panel's own update also acts on a raised press, so a refused press is put back down here.
    [HarmonyPatch(typeof(FightScreenPanel), nameof(FightScreenPanel.OnUpdate))]
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void FightUpdate(FightScreenPanel __instance)
    {
        if (!__instance.FightPressed || !OnlineSession.InLobby) return;
        if (!HandleFight())
            __instance.FightPressed = false;
    }

    // Returns whether the page may act on the press itself. _hostWaiting marks a host's press that is
    // held until every guest is ready; FightLabel presses Fight again once they are.
    private static bool HandleFight()
    {
        if (!OnlineSession.InLobby) return true;
        try
        {
            var h = CoopPlayers.P1Hero();
            // The pick is published before any check, so the others see it even when the press is
            // refused.
            OnlineSession.SetHero(h.ToString());
            if (!OnlineSession.IsHost)
            {
                // FightUpdate calls this on every frame a press is raised, and the 0.4 s gap makes
                // a press act only once.
                if (Time.unscaledTime < _nextToggle) return false;
                _nextToggle = Time.unscaledTime + 0.4f;
                var live = OnlineSession.GetLobby(KeyLive);
                if (live.Length > 0)
                {
                    // A guest who left the running match has to come back with the hero they left as.
                    var left = OnlineSession.GetLobby(NetDrop.LockKey(OnlineSession.MyId));
                    if (left.Length > 0 && left != h.ToString())
                    {
                        _heldUntil = Time.unscaledTime + 4f;
                        // A stored value that is not a hero name is shown as it is.
                        var lw = Enum.TryParse<CharactersType>(left, out var lc) ? CoopPlayers.HeroName(lc) : left;
                        _heldText = Loc.F("Come back with {0}", "Volte com {0}", lw);
                        Info($"Fight refused: I left this match as {left}, picked {h}.");
                        return false;
                    }
                    if (OnlineSession.HeroTaken(h, out var waiterLive))
                    {
                        _heldUntil = Time.unscaledTime + 3f;
                        _heldText = Loc.F("{0} already has this hero", "{0} já está com esse herói", waiterLive);
                        return false;
                    }
                    // At most one join attempt every 30 s; GuestTick does the loading.
                    if (Time.unscaledTime < _joinAgainAt) return false;
                    _joinAgainAt = Time.unscaledTime + 30f;
                    Info($"Fight: joining the host's match ('{live}') as {h}.");
                    _pendingLive = live;
                    _pendingSince = Time.unscaledTime;
                    // The page never acts on this press; GuestTick does the loading from
                    // _pendingLive.
                    return false;
                }
                // With no live match, a guest whose hero is free goes on to the map page, where
                // Fight becomes Ready.
                if (OnlineSession.HeroTaken(h, out var waiterHost))
                {
                    Info($"Hero refused: {h} is already {waiterHost}'s.");
                    _heldUntil = Time.unscaledTime + 3f;
                    _heldText = Loc.F("{0} already has this hero", "{0} já está com esse herói", waiterHost);
                    return false;
                }
                return true;
            }
            if (OnlineSession.VersionMismatch)
            {
                Info("Fight held: the players' mod versions differ.");
                return false;
            }
            if (OnlineSession.HeroTaken(h, out var holder))
            {
                Info($"Fight held: {h} is already {holder}'s.");
                _heldUntil = Time.unscaledTime + 3f;
                _heldText = Loc.F("{0} already has this hero", "{0} já está com esse herói", holder);
                return false;
            }
            // A host alone in the room starts at once.
            if (OnlineSession.Members.Count < 2)
            {
                _hostWaiting = false;
                Info("alone in the room: the match starts, friends can still come in.");
                return true;
            }
            // The match waits until every guest in the room is ready; another press takes the wait back.
            if (!OnlineSession.AllReady)
            {
                if (Time.unscaledTime >= _nextToggle)
                {
                    _nextToggle = Time.unscaledTime + 0.4f;
                    // Debounced like the guest's press, so one press held across frames flips the
                    // wait only once.
                    _hostWaiting = !_hostWaiting;
                    Info(_hostWaiting ? "Fight held: waiting for every guest to be ready (goes on by itself)."
                                      : "Fight taken back.");
                }
                return false;
            }
            _hostWaiting = false;
            Info("everyone is ready: the host picks the map.");
            return true;
        }
        catch (Exception ex) { Info("Fight: " + ex.Message); return true; }
    }

    [HarmonyPatch(typeof(FightScreenPanel), nameof(FightScreenPanel.Open))]
    [HarmonyPrefix]
    private static void FightOpening()
    {
        _toldByMenu = false;
        // A fresh choice starts a fresh room: networked players from the last match are removed.
        if (CoopPlayers.NetPeer.Count > 0) CoopPlayers.ClearNetworkPlayers();
        CoopPlayers.UnmapRoom();
    }

    [HarmonyPatch(typeof(FightScreenPanel), nameof(FightScreenPanel.Close))]
    [HarmonyPostfix]
    private static void FightClosed()
    {
        _hostWaiting = false;
        // Closing the hero page in the menu takes back a ready state.
        if (OnlineSession.InLobby && OnlineSession.MeReady && InMenu)
            OnlineSession.SetReady(false);
    }

    // Back at the title, a ready state is taken back.
    [HarmonyPatch(typeof(SplashScreenPanel), nameof(SplashScreenPanel.Open))]
    [HarmonyPostfix]
    private static void TitleOpened()
    {
        CoopPlayers.UnmapRoom();
        if (OnlineSession.InLobby && OnlineSession.MeReady) OnlineSession.SetReady(false);
    }

    [HarmonyPatch(typeof(FightScreenPanel), nameof(FightScreenPanel.OnUpdate))]
    [HarmonyPostfix]
    private static void FightLabel(FightScreenPanel __instance)
    {
        try
        {
            // A host's held press goes on by itself once every guest is ready.
            if (_hostWaiting && OnlineSession.IsHost && OnlineSession.AllReady && !__instance.FightPressed)
            {
                Info("everyone is ready now: the host's Fight goes on.");
                __instance.FightPressed = true;
            }
            // On the host the label names the first guest the room is waiting for.
            string text = null;
            if (OnlineSession.InLobby && Time.unscaledTime < _heldUntil) text = _heldText;
            else if (OnlineSession.InLobby)
            {
                if (!OnlineSession.IsHost)
                    text = OnlineSession.GetLobby(KeyLive).Length > 0 ? Loc.T("Join the match", "Entrar na partida")
                        : Loc.T("Map options", "Opções do mapa");
                else if (OnlineSession.VersionMismatch) text = Loc.T("Different versions", "Versões diferentes");
                else if (!OnlineSession.AllReady)
                {
                    var members = OnlineSession.Members;
                    var waiting = members.FindIndex(m => !m.Ready && m.Id != OnlineSession.MyId);
                    // FindIndex is zero-based and players count from 1. With the host, a ready
                    // guest and an unready guest, this reads "Waiting for P3". When no one is
                    // found, it falls back to P2.
                    text = members.Count < 2 ? null : Loc.F("Waiting for P{0}", "Aguardando P{0}", waiting < 0 ? 2 : waiting + 1);
                }
            }
            // The label is written only when its text or the panel changes, not on every frame.
            if (text == _label && __instance.Pointer == _labelPanel) return;
            // Nothing to write or clear, but the panel is remembered so a later label lands on the
            // right one.
            if (text == null && _label == null) { _labelPanel = __instance.Pointer; return; }
            _label = text;
            _labelPanel = __instance.Pointer;
            CoopSetup.SetFightLabel(__instance, text);
        }
        catch { }
    }

    // ---- guest: ready is a message now ----
    private static void GuestReady()
    {
        if (Time.unscaledTime < _nextToggle) return;
        _nextToggle = Time.unscaledTime + 0.4f;
        OnlineSession.SetReady(!OnlineSession.MeReady);
    }

    [HarmonyPatch(typeof(MapSelectionScreenPanel), nameof(MapSelectionScreenPanel.OnFightPressed))]
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool MapFight() { if (!OnlineSession.IsGuest) return true; GuestReady(); return false; }

    [HarmonyPatch(typeof(MapSelectionScreenPanel), nameof(MapSelectionScreenPanel.OnUpdate))]
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void MapUpdate(MapSelectionScreenPanel __instance)
    {
        if (!OnlineSession.IsGuest || !__instance.FightPressed) return;
        // Lowered before the game's update can act on it.
        __instance.FightPressed = false;
        GuestReady();
    }

    [HarmonyPatch(typeof(MapSelectionScreenPanel), nameof(MapSelectionScreenPanel.OnUpdate))]
    [HarmonyPostfix]
    private static void MapLabel(MapSelectionScreenPanel __instance)
    {
        try
        {
            // A null text on a host or a player not in a room puts the stored titles back.
            var text = !OnlineSession.IsGuest ? null : OnlineSession.MeReady ? Loc.T("Waiting for the host", "Aguardando o host") : Loc.T("Ready", "Pronto");
            if (text == _mapLabel || __instance.FightAvailableHolder == null) return;
            _mapLabel = text;
            var btn = __instance.FightAvailableHolder;
            // Localized components hold the button's title and would put "FIGHT!" back the next frame.
            foreach (var c in btn.GetComponentsInChildren<MonoBehaviour>(true))
                if (c.GetIl2CppType().Name.Contains("Localized") && c.enabled != (text == null))
                    c.enabled = text == null;
            foreach (var t in btn.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true))
            {
                // The first text seen on each component is stored before anything overwrites it.
                if (!_mapOriginal.ContainsKey(t.Pointer)) _mapOriginal[t.Pointer] = t.text;
                t.text = text ?? _mapOriginal[t.Pointer];
            }
        }
        catch { }
    }

    // Leaving the map page unready: a dead Ready the host would then think began a match. Guarded by
    // InMenu so a guest arriving FROM a match (which closes the map page) does not get cancelled.
    [HarmonyPatch(typeof(MapSelectionScreenPanel), nameof(MapSelectionScreenPanel.Close))]
    [HarmonyPostfix]
    private static void MapClosed()
    {
        if (OnlineSession.IsGuest && OnlineSession.MeReady && InMenu) OnlineSession.SetReady(false);
    }

    // ---- host: pick a map, everyone goes ----
    private static bool _toldByMenu;

    // A scene change the host makes from the menu is published to the guests (guests do not follow
    // scene changes themselves; they wait for this).
    [HarmonyPatch(typeof(MainUIManager), nameof(MainUIManager.ChangeScene))]
    [HarmonyPostfix]
    private static void SceneChanged(string sceneName)
    {
        try
        {
            // A scene change made by Load on a guest is not published.
            if (_changingForHost) return;
            if (!OnlineSession.InLobby || !OnlineSession.IsHost) return;
            if (!InMenu) return;
            if (string.IsNullOrEmpty(sceneName)) return;
            var heroes = new List<(ulong, CharactersType?)>();
            foreach (var m in OnlineSession.Members)
                if (m.Id != OnlineSession.MyId)
                    heroes.Add((m.Id, Enum.TryParse<CharactersType>(m.Hero, out var ct) ? ct : null));
            CoopPlayers.SetNetworkPlayers(heroes);
            // RUN goes out first, then the start and the live scene.
            OnlineSession.SetLobby(KeyRun, DateTime.UtcNow.Ticks.ToString());
            // The ticks make every start differ, so guests follow it even when the scene is the
            // same as last time.
            OnlineSession.SetLobby(KeyStart, $"{DateTime.UtcNow.Ticks}|{sceneName}");
            OnlineSession.SetLobby(KeyLive, sceneName);
            _publishedScene = sceneName;
            // Lets HostStartFromMatch skip publishing this start a second time.
            _toldByMenu = true;
            _live = true;
            // HostTick takes the match down only after the host has been in it.
            _liveSeenInMatch = false;
            Info("match starts on '" + sceneName + "': sent to the guests.");
        }
        catch (Exception ex) { Info("start: " + ex.Message); }
    }

    // In a room, selecting a hero that is still locked would buy it; the press is put back instead.
    [HarmonyPatch(typeof(CharacterScreenPanel), nameof(CharacterScreenPanel.OnUpdate))]
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void NoBuyingInRoom(CharacterScreenPanel __instance)
    {
        try
        {
            if (!__instance.SelectPressed || !OnlineSession.InLobby) return;
            var hero = __instance.CurrentlyInspectedCharacterId;
            // The unlocked list is read once per press.
            var unlocked = Global.PlayerProfile?.UnlockedCharacters?.GetAllUnlockedCharacters();
            // When the list cannot be read, the press goes ahead.
            if (unlocked == null || unlocked.Contains(hero)) return;
            __instance.SelectPressed = false;
            Info($"select pressed on the locked hero {hero} in a room: not unlocked.");
            NetNotice.Toast(Loc.T("Heroes can't be unlocked in an online room", "Não dá para liberar heróis em sala online"));
        }
        catch (Exception ex) { Info("hero select: " + ex.Message); }
    }

    // Guests do not pick the map; the host's choice is what they follow.
    [HarmonyPatch(typeof(CrusadeMapSelectionPanel), nameof(CrusadeMapSelectionPanel.Open))]
    [HarmonyPrefix]
    private static bool NoMapChoiceOnGuest() => !OnlineSession.IsGuest;

    // A match the host started without going through the menu's scene change is published here.
    internal static void HostStartFromMatch()
    {
        if (!OnlineSession.IsHost) return;
        Scene sceneInfo = SceneManager.GetActiveScene();
        string scene = sceneInfo.name;
        if (string.IsNullOrEmpty(scene)) return;
        // With no guest in the room only an already published live scene is kept up to date.
        if (OnlineSession.Members.Count < 2)
        {
            // Alone, the host only updates a live scene already published; no new start goes out.
            if (OnlineSession.InLobby && OnlineSession.GetLobby(KeyLive).Length > 0)
            {
                OnlineSession.SetLobby(KeyLive, scene);
                _publishedScene = scene;
            }
            return;
        }
        // A start the menu already announced is not published again.
        if (CoopPlayers.NetPeer.Count > 0 && _toldByMenu) { _toldByMenu = false; return; }
        _toldByMenu = false;
        _publishedScene = scene;
        NetStart.ForgetAll();
        var heroes = new List<(ulong, CharactersType?)>();
        foreach (var m in OnlineSession.Members)
            if (m.Id != OnlineSession.MyId)
                heroes.Add((m.Id, Enum.TryParse<CharactersType>(m.Hero, out var ct) ? ct : null));
        CoopPlayers.SetNetworkPlayers(heroes);
        int kind = (int)EndlessType.None;
        // kind stays None when the game data is missing or reading it throws.
        try { var d = GameManagerUtil.BaseGameData; if (d != null) kind = (int)d.EndlessType; } catch { }
        // Format "ticks|scene|kind"; the menu's start has no kind, and GuestTick reads that as
        // None.
        OnlineSession.SetLobby(KeyStart, $"{DateTime.UtcNow.Ticks}|{scene}|{kind}");
        OnlineSession.SetLobby(KeyLive, scene);
        _live = true;
        _liveSeenInMatch = false;
        Info("match started outside the usual path, on '" + scene + "': sent to the guests.");
    }

    internal static void TakeOverLive(string scene)
    {
        if (string.IsNullOrEmpty(scene)) return;
        OnlineSession.SetLobby(KeyLive, scene);
        _live = true;
        // Marked as seen, so leaving this match takes it down at the next HostTick.
        _liveSeenInMatch = true;
    }

    // Once the host has been in the published match and is back out of it, the match is taken down.
    internal static void HostTick()
    {
        if (!_live || !OnlineSession.IsHost) return;
        if (CoopInput.InMatch()) { _liveSeenInMatch = true; return; }
        if (!_liveSeenInMatch) return;
        _live = false;
        OnlineSession.SetLobby(KeyLive, "");
        // The left-as hero locks go with the match.
        NetDrop.ClearLocks();
    }

    // ---- guest: start, or join the match already running ----
    internal static void GuestTick()
    {
        if (!OnlineSession.InLobby || OnlineSession.IsHost) return;
        var start = OnlineSession.GetLobby(KeyStart);
        if (!_seenStart)
        {
            // The start already in the room when joining is not followed; a running match is joined
            // through Fight.
            _seenStart = true;
            _lastStart = start;
            var live = OnlineSession.GetLobby(KeyLive);
            if (live.Length > 0 && InMenu)
                Info("the host's match is on ('" + live + "'): pick a hero and press Fight to join it.");
            return;
        }
        // A join asked for by Fight is loaded from the menu, given up after three minutes.
        if (_pendingLive != null)
        {
            if (!InMenu || Time.unscaledTime - _pendingSince > 180f)
            {
                Info("could not load the host's match.");
                _pendingLive = null;
                return;
            }
            // Load fails while the menu is missing, so the join is tried again on later ticks
            // until given up.
            if (Load(_pendingLive)) _pendingLive = null;
            return;
        }
        // An empty start or the one already followed does nothing.
        if (start.Length == 0 || start == _lastStart) return;
        _lastStart = start;
        var cut = start.IndexOf('|');
        var rest = cut >= 0 ? start.Substring(cut + 1) : "";
        var cut2 = rest.IndexOf('|');
        int kindNum = (int)EndlessType.None;
        // For "123|Arena|3", scene is "Arena" and kindNum is 3. Without a second '|', the kind
        // stays None.
        if (cut2 >= 0) { int.TryParse(rest.Substring(cut2 + 1), out kindNum); rest = rest.Substring(0, cut2); }
        var scene = rest;
        // A start with no '|' leaves no scene and is ignored.
        if (scene.Length == 0) return;
        // Travelling out of a match, the guest's own run goes along.
        if (!InMenu) CarryMyRun((EndlessType)kindNum);
        Load(scene);
    }

    // Ships one of the guest's own runs with them ahead of a travel the host starts. Best-effort.
    private static void CarryMyRun(EndlessType kind)
    {
        try
        {
            if (kind == EndlessType.Neverending || kind == EndlessType.Daily)
                GameManagerUtil.SetEndlessData(kind);
            else if (kind == EndlessType.CrusadeEndless)
                GameManagerUtil.SetCrusadeEndlessData(GameManagerUtil.PowerUpData, GameManagerUtil.PlayerEntity);
            else return;
            Info($"following the host through a portal ({kind}): my run goes with me.");
        }
        catch (Exception ex)
        {
            Info("keeping my run for the next stage: " + ex.Message);
        }
    }

    private static bool Load(string scene)
    {
        var mm = MainUIManager.Instance;
        if (mm == null)
        {
            // Not logged during a pending join, which retries on every tick.
            if (_pendingLive == null) Info("host started '" + scene + "' but the menu was not found.");
            return false;
        }
        Info("host started the match on '" + scene + "': loading it.");
        var heroes = new List<(ulong, CharactersType?)>();
        foreach (var m in OnlineSession.Members)
            if (m.Id != OnlineSession.MyId)
                heroes.Add((m.Id, Enum.TryParse<CharactersType>(m.Hero, out var ct) ? ct : null));
        CoopPlayers.SetNetworkPlayers(heroes);
        NetSync.Clear();
        // Cleared so a ready state from this start cannot carry over to the next one.
        OnlineSession.SetReady(false);
        // The guest's own scene change is not published back to the room.
        _changingForHost = true;
        try { mm.ChangeScene(scene, 0.5f, LoadingScreenManager.LoadingScreenMode.Basic); }
        finally { _changingForHost = false; }
        return true;
    }
}
