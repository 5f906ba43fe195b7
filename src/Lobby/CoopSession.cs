using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using LiteNetLib;
using LiteNetLib.Utils;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using SoulstoneCoop.Enemies;
using SoulstoneCoop.Loot;
using SoulstoneCoop.Net;
using SoulstoneCoop.Ui;
namespace SoulstoneCoop.Lobby;

// Connection lifecycle, the player table, each player's place and notices.
public static class CoopSession
{
    public static readonly PlayerInfo Local = new();
    public static IReadOnlyList<RemotePlayer> Remotes => RemoteList;
    /// <summary>
    /// BySlot has 8 entries, so any slot of 8 or more gives null instead of an index error.
    /// </summary>
    public static RemotePlayer? Get(byte slot) => slot < 8 ? BySlot[slot] : null;
    /// <summary>
    /// Slot 0 is the host's slot throughout this class.
    /// </summary>
    public static RemotePlayer? Host => BySlot[0];

    public static bool Connected => NetworkManager.HasPeer;
    public static bool LocalInRun { get; private set; }
    public static bool LocalLoading => _loadingSince >= 0f;
    public static float LocalRunStartTime { get; private set; }
    public static bool AnyRemoteInRun => Connected && RemoteList.Exists(r => r.InRun);
    public static bool InRun(byte slot) => Connected && (Get(slot)?.InRun ?? false);
    public static bool HostInRun => InRun(0);
    public static bool StageTransition { get; private set; }

    /// <summary>
    /// Not in a run: Loading while the loading clock runs, else Menu. In a run: Transition or
    /// InRun. A transition that has left the old scene is no longer in a run, so it reports
    /// Loading.
    /// </summary>
    public static LobbyPlace LocalPlace =>
        !LocalInRun ? (LocalLoading ? LobbyPlace.Loading : LobbyPlace.Menu)
        : StageTransition ? LobbyPlace.Transition : LobbyPlace.InRun;

    public static bool AnyRemoteChangingScene => Connected && RemoteList.Exists(r => r.ChangingScene);
    public static bool ChangingScene(byte slot) => Connected && (Get(slot)?.ChangingScene ?? false);
    public static string NameOf(byte slot) => Get(slot)?.Name ?? RemotePlayer.FallbackName(slot);

    // "Ana, Boris and 2 others"
    public static string NamesWhere(Func<RemotePlayer, bool> pick, int show = 2)
    {
        var names = new List<string>();
        foreach (var r in RemoteList)
            if (pick(r)) names.Add(r.Name);
        return JoinNames(names, show);
    }

    /// <summary>
    /// With show = 2, ["Ana", "Boris"] gives list.and with a = "Ana" and b = "Boris". ["Ana",
    /// "Boris", "Cleo"] gives list.more with a = "Ana, Boris" and n = 1. An empty list gives "".
    /// </summary>
    public static string JoinNames(List<string> names, int show = 2)
    {
        if (names.Count == 0) return "";
        if (names.Count == 1) return names[0];
        if (names.Count <= show)
            return Ui.Loc.T("list.and", ("a", string.Join(", ", names.Take(names.Count - 1))), ("b", names[^1]));
        return Ui.Loc.T("list.more", ("a", string.Join(", ", names.Take(show))), ("n", names.Count - show));
    }
    /// <summary>
    /// With no remotes, this returns a generic partner label rather than a name.
    /// </summary>
    public static string OthersLabel => RemoteList.Count switch
    {
        1 => RemoteList[0].Name,
        0 => Ui.Loc.Msg("name.partner"),
        _ => Ui.Loc.Msg("name.group"),
    };

    public static bool InMenuScene { get; private set; }

    public static void EnsureHooked()
    {
        // Runs its body only once, so the handlers below are never subscribed twice.
        if (_hooked) return;
        _hooked = true;

        Players.Appeared += slot =>
        {
            var rp = new RemotePlayer(slot);
            BySlot[slot] = rp;
            RemoteList.Add(rp);
            // Keeps RemoteList in slot order, so name lists and DescribeOthers always read slot by
            // slot.
            RemoteList.Sort((a, b) => a.Slot.CompareTo(b.Slot));
        };
        Players.Forgotten += slot =>
        {
            var rp = BySlot[slot];
            BySlot[slot] = null;
            // A slot that never appeared leaves nothing to remove.
            if (rp != null) RemoteList.Remove(rp);
        };
        Players.Left += OnPlayerLeft;

        NetworkManager.PeerConnected += slot =>
        {
            // Clearing these makes the next Tick send a hello and the next SendPlace send even if
            // our place is unchanged.
            _helloSent = false;
            _placeSent = false;   // re-announce our place on the new link
            RefreshLocalInfo();
            // Only the host catches up a newcomer on the players already present.
            if (NetworkManager.Role == NetRole.Host) SendOthersTo(slot);
            RunSync.OnPeerConnected(slot);
        };
    }

    // A player left: the notice depends on whether we host, whether she was
    // the host, and whether we are now alone in a run.
    static void OnPlayerLeft(byte slot)
    {
        var gone = Get(slot);
        // A slot we never tracked gets no notice.
        if (gone == null) return;
        var goneName = gone.Name;
        if (NetworkManager.Role == NetRole.Host)
        {
            // nt.left_alone is used only if we are in a run, the leaver was past the menu, and no
            // one else is left.
            bool alone = Players.OtherCount == 0;
            Notice(Ui.Loc.Msg(LocalInRun && gone.Place != LobbyPlace.Menu && alone
                ? "nt.left_alone" : "nt.left", ("name", goneName)), 6f);
        }
        else if (slot == 0) Notice(Ui.Loc.Msg("nt.left", ("name", goneName)), 6f);
        else if (NetworkManager.HasPeer) Notice(Ui.Loc.Msg("nt.quit", ("name", goneName)), 5f);
    }

    // A newly connected client learns about every other player: her info and
    // her current place.
    static void SendOthersTo(byte newSlot)
    {
        foreach (var r in RemoteList)
        {
            if (r.Slot == newSlot) continue;   // her own info round-trips via her hello
            // Info goes only if that player's hello has arrived. The place is sent either way.
            if (r.Info.Known)
            {
                var w1 = new NetDataWriter();
                // Same layout as SendHello, tag 30 and then the info, sent on behalf of r's slot.
                w1.Put((byte)30);
                r.Info.Write(w1);
                NetworkManager.SendRelayedTo(newSlot, r.Slot, w1, DeliveryMethod.ReliableOrdered);
            }
            var w2 = new NetDataWriter();
            w2.Put((byte)31);
            w2.Put((byte)r.Place);        // always send: the host may be at the menu
            NetworkManager.SendRelayedTo(newSlot, r.Slot, w2, DeliveryMethod.ReliableOrdered);
        }
    }

    public static void Notice(string text, float seconds = 4f)
    {
        _notice = text;
        // Unscaled time lets a notice expire even while the game's time scale is 0.
        _noticeUntil = Time.unscaledTime + seconds;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][session] Notice: {Ui.Loc.Plain(text)}");
    }

    /// <summary>
    /// One notice at a time. A newer Notice replaces the old one, and this returns null once it
    /// expires.
    /// </summary>
    internal static string? ActiveNotice =>
        _notice != null && Time.unscaledTime < _noticeUntil ? Ui.Loc.Show(_notice) : null;

    // We began loading a run's scene.
    internal static void BeginLoading()
    {
        _loadingSince = Time.unscaledTime;
        SendPlace(true);
    }

    // A stage transition began. Keep the run state until the next
    // StartMatch arrives.
    internal static void BeginStageTransition(string why)
    {
        if (!StageTransition)
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][session] Stage transition ({why}): next scene coming ({Players.OtherCount} other(s)).");
        StageTransition = true;
        // Restarting the clock also restarts the 90s loading timeout.
        _loadingSince = Time.unscaledTime;   // the transition has its own clock
        SendPlace(true);
    }

    // A transition that led somewhere else (the loading screen was declined).
    internal static void CancelStageTransition(string why)
    {
        // Does nothing unless a transition is under way inside a run.
        if (!StageTransition || !LocalInRun) return;
        StageTransition = false;
        _loadingSince = -1f;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][session] Stage transition cancelled ({why}).");
        SendPlace(true);
    }

    // GameManager.ClearGameManager - the run's managers are going away.
    internal static void OnGameManagerUnset()
    {
        if (LocalInRun) OnLocalRunLeft();
    }

    internal static void OnLocalMatchStarted()
    {
        StageTransition = false;
        LocalInRun = true;
        InMenuScene = false;            // also covers the instant-reload path
        _sceneTimer = 0f;
        LocalRunStartTime = Time.unscaledTime;
        _loadingSince = -1f;
        // A client's match simulation runs from StartMatch until Finish.
        ClientRunLatched = NetworkManager.Role == NetRole.Client;
        RunSync.OnLocalMatchStarted();
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][session] Local run started (role={NetworkManager.Role} connected={Connected} others={DescribeOthers()}).");
        SendPlace(true);
    }

    static void OnLocalRunLeft()
    {
        LocalInRun = false;
        ClientRunLatched = false;
        GameState.LocalPlayerEntity = null;
        RunSync.OnLocalRunLeft();
        // A stage transition keeps its run's gains; a plain return to the
        // menu starts a fresh one.
        if (!StageTransition) LootSync.ResetRunGain();
        Plugin.StaticLog.LogInfo(StageTransition
            ? $"[SoulstoneCoop][session] Left the run's scene (stage transition, loading the next). connected={Connected}"
            : $"[SoulstoneCoop][session] Local run over (back to menu). connected={Connected}");
        SendPlace(true);
    }

    internal static string DescribeOthers() =>
        RemoteList.Count == 0 ? "-" : string.Join(",", RemoteList.Select(r => $"{r.Slot}:{r.Place}"));

    public static void Tick(float dt)
    {
        _sceneTimer -= dt;
        // The active scene name is checked every 0.25s, not every frame.
        if (_sceneTimer <= 0f)
        {
            _sceneTimer = 0.25f;
            InMenuScene = SceneManager.GetActiveScene().name == MenuScene;
            // Logged once per session, not every 0.25s.
            if (InMenuScene && GameManagerUtil.HasGameManager && !_loggedStaleGameManager)
            {
                _loggedStaleGameManager = true;
                Plugin.StaticLog.LogWarning("[SoulstoneCoop][session] HasGameManager is still true in the menu scene.");
            }
        }

        // Catches a run ending without OnGameManagerUnset, such as when the manager vanishes or
        // the menu scene loads.
        if (LocalInRun && (!GameManagerUtil.HasGameManager || InMenuScene))
            OnLocalRunLeft();

        // For example, loading began at t = 100, so the state gives up at any Tick after t = 190.
        // LocalInRun is left as it is.
        if (LocalLoading && Time.unscaledTime - _loadingSince > LoadingTimeout)
        {
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][session] Loading never reached StartMatch - back to menu state (stageTransition={StageTransition}).");
            _loadingSince = -1f;
            StageTransition = false;          // a 90s-stuck transition is over
            RunSync.OnLocalRunLeft();
        }

        if (!Connected) return;

        // Runs every tick but only sends when the place has changed.
        SendPlace(false);

        _infoTimer += dt;
        // Profile is re-read about once per second, or at once while no hello has gone out on this
        // link.
        if (_infoTimer >= 1f || !_helloSent)
        {
            _infoTimer = 0f;
            // Also picks up "the game knows who we are a while AFTER the
            // handshake" (save or Steam name resolving late): without this the
            // hello keeps saying the client's placeholder and no change event
            // ever comes.
            if (!LocalInRun && RefreshLocalInfo() || !_helloSent)
                SendHello();
        }

        RunSync.HostRejoinTick();
    }

    // Our own place, announced the moment it changes.
    static void SendPlace(bool force)
    {
        if (!Connected) return;
        var place = LocalPlace;
        // Unforced calls are dropped when this place was already sent. A forced call always sends.
        if (!force && _placeSent && place == _lastSentPlace) return;
        var w = new NetDataWriter();
        w.Put((byte)31);
        w.Put((byte)place);
        NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
        _lastSentPlace = place;
        _placeSent = true;
    }

    // Reads the selected character and its equipped loadout; returns whether
    // anything changed.
    internal static bool RefreshLocalInfo()
    {
        var now = new PlayerInfo
        {
            Known = true,
            ModVersion = Plugin.HandshakeVersion,
        };
        // The name given on the command line wins, then the Steam name.
        now.Name = Plugin.NameArg ?? SteamName.TryGet() ?? "";
        try
        {
            var profile = Global.PlayerProfile;
            if (profile?.SelectedCharacter != null)
            {
                var characterId = profile.SelectedCharacter.CharacterIdAsEnum;
                now.CharacterId = (byte)characterId;
                now.CharacterName = characterId.ToString();
                // The EQUIPPED loadout.
                try { now.WeaponId = profile.SelectedWeaponPerCharacter?.GetWeaponIdByCharacterId(characterId) ?? ""; } catch { }
                try { now.SkinId = profile.SelectedSkinPerCharacter?.GetCharacterSkinIdByCharacterId(characterId) ?? ""; } catch { }
                try { now.WeaponSkinId = profile.SelectedSkinPerCharacter?.GetWeaponSkinIdByCharacterId(characterId) ?? ""; } catch { }
                try
                {
                    var progress = profile.CharacterProgression?.Progress;
                    if (progress != null)
                        foreach (var data in progress)
                            if (data != null && data.CharacterIdAsEnum == characterId) { now.Prestige = (short)data.CharacterPrestigeLevel; break; }
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][session] Reading the profile's character: {ex.Message}");
        }

        // The first call always reports a change, even if the values match.
        var changed = !Local.Known || !Local.SameAs(now);
        Local.Known = true;
        Local.Name = now.Name;
        Local.CharacterId = now.CharacterId;
        Local.CharacterName = now.CharacterName;
        Local.WeaponId = now.WeaponId;
        Local.SkinId = now.SkinId;
        Local.WeaponSkinId = now.WeaponSkinId;
        Local.ModVersion = now.ModVersion;
        Local.Prestige = now.Prestige;
        return changed;
    }

    private static void SendHello()
    {
        if (!Connected) return;
        if (!Local.Known) RefreshLocalInfo();
        var w = new NetDataWriter();
        w.Put((byte)30);
        Local.Write(w);
        NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
        _helloSent = true;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][session] Hello sent: {Local.Name} {Local.CharacterName} weapon={Local.WeaponId} skin={Local.SkinId}/{Local.WeaponSkinId}");
    }

    public static void OnHello(NetDataReader r)
    {
        var info = PlayerInfo.Read(r);
        var rp = Get(PacketRouter.From);
        if (rp == null) return;
        // Only a slot's first hello raises a notice. Later ones update its info silently.
        bool announce = !rp.Info.Known;
        rp.Info = info;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][session] Hello from slot {rp.Slot}: {info.Name} {info.CharacterName} weapon={info.WeaponId} skin={info.SkinId}/{info.WeaponSkinId} mod={info.ModVersion} prestige={info.Prestige}");
        if (!announce) return;
        // For example, "Ana (X)". Without a character name it is just the name.
        string who = info.CharacterName.Length > 0 ? rp.Name + " (" + info.CharacterName + ")" : rp.Name;
        Notice(Ui.Loc.Msg(
            NetworkManager.Role == NetRole.Client && !rp.IsHost
                ? "nt.joined_group" : "nt.connected", ("name", who)), 5f);
    }

    public static void OnLobbyState(NetDataReader r)
    {
        var place = (LobbyPlace)r.GetByte();
        var rp = Get(PacketRouter.From);
        if (rp == null) return;
        var was = rp.Place;
        rp.Place = place;
        // The place is stored either way. Only a real change goes on to the steps below.
        if (was == place) return;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][session] Slot {rp.Slot} ({rp.Name}): {was} -> {place} (local {LocalPlace}).");
        // Our match simulation may actually run BEFORE the local StartMatch
        // hook fires: the "in run" note goes straight to the run layer.
        if (place == LobbyPlace.InRun)
            RunSync.NoteInRun(rp.Slot);
        // Fresh client into THIS level: the host resends the level's enemies
        // and her xp total.
        if (place == LobbyPlace.InRun && LocalInRun && !StageTransition && NetworkManager.Role == NetRole.Host)
        {
            HostEnemySync.ResyncToPeer(rp.Slot, "player entered the run");
            LootSync.SendXpTotal(rp.Slot);
        }
        // Client side: the host left the run's scene for loading.
        if (rp.IsHost && place == LobbyPlace.Loading
            && (was == LobbyPlace.InRun || was == LobbyPlace.Transition)
            && NetworkManager.Role == NetRole.Client)
            PortalSync.OnHostLeftScene();
    }

    static readonly RemotePlayer?[] BySlot = new RemotePlayer?[8];
    static readonly List<RemotePlayer> RemoteList = new();
    static float _loadingSince = -1f;      // unscaled time the current StartLoading ran; -1 = none
    // Set on a client from StartMatch until the run is left.
    internal static bool ClientRunLatched;
    internal const string MenuScene = "Menu-Survivors";
    const float LoadingTimeout = 90f;
    const float InfoRefreshInterval = 1f;
    static float _sceneTimer;
    static bool _loggedStaleGameManager;
    static bool _hooked, _helloSent;
    static bool _placeSent;
    static LobbyPlace _lastSentPlace;
    static float _infoTimer;
    static string? _notice;
    static float _noticeUntil;
}
