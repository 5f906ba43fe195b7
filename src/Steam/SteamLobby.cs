using System;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx.Logging;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using SoulstoneCoop.Ui;
using UnityEngine;

namespace SoulstoneCoop.Steam;

/// <summary>Steam lobby strategy: host in your own lobby, or accept an invite to join one.</summary>
internal static partial class SteamLobby
{
    public enum LobbyState { None, Creating, Hosting, Joining, Joined }

    public static LobbyState State { get; private set; } = LobbyState.None;
    public static ulong LobbyId { get; private set; }
    public static ulong HostId { get; private set; }
    public static ulong SelfId { get; private set; }
    public static string? LastError { get; private set; }
    public static bool Available => _ready;
    public static bool OverlayEnabled
    {
        get
        {
            if (!_ready)
                return false;
            // Any failure of the native call is treated as overlay disabled.
            try { return SteamNative.SteamAPI_ISteamUtils_IsOverlayEnabled(_utils) != 0; }
            catch { return false; }
        }
    }
    public static bool InLobby => State is LobbyState.Hosting or LobbyState.Joined;

    private static bool _ready;
    private static bool _initTried;

    private static nint _mm, _friends, _utils, _netUtils;
    private static ulong _joining;
    private static ulong _pendingJoin;
    /// <summary>Last relay network availability reported by Steam.</summary>
    private static int _lastRelayStatus = int.MinValue;

    /// <summary>True once Steam's relay network is available.</summary>
    public static bool RelayReady => _lastRelayStatus == 100;
    private static float _relayTimer;
    private static bool _openOverlayWhenReady;
    private static bool _closedForRun;

    const string KeyVersion = "scoop_ver";   // must match HandshakeVersion or joining is refused
    const string KeyHost = "scoop_host";     // host's SteamID64
    const string KeyProto = "scoop_proto";   // transport protocol
    internal const string Proto = "2";

    // ---------------- init / per frame ----------------

    /// <summary>
    /// Takes Steam's interfaces and this user's id, starts relay access and registers the lobby,
    /// invite and session callbacks. Waits (returns) until the game's Steam is up, then tries once:
    /// a Steam that can't be reached leaves the lobby unavailable, and IP play works as before.
    /// </summary>
    public static void EnsureInit()
    {
        if (_initTried || !SteamManager.Initialized)
            return;
        _initTried = true;
        try
        {
            _mm = SteamNative.SteamAPI_SteamMatchmaking_v009();
            _friends = SteamNative.SteamAPI_SteamFriends_v017();
            _utils = SteamNative.SteamAPI_SteamUtils_v010();
            _netUtils = SteamNative.SteamAPI_SteamNetworkingUtils_SteamAPI_v004();
            nint user = SteamNative.SteamAPI_SteamUser_v021();
            if (_mm == 0 || _friends == 0 || _utils == 0 || _netUtils == 0 || user == 0)
            {
                Plugin.StaticLog.LogWarning("[SoulstoneCoop][steam] Steam's interfaces are missing: the Steam lobby is off.");
                return;
            }
            SelfId = SteamNative.SteamAPI_ISteamUser_GetSteamID(user);
            // Relay access takes a few seconds to come up; Tick logs when it does.
            SteamNative.SteamAPI_ISteamNetworkingUtils_InitRelayNetworkAccess(_netUtils);

            SteamCallbacks.On(SteamNative.GameLobbyJoinRequested, OnGameLobbyJoinRequested);
            SteamCallbacks.On(SteamNative.GameRichPresenceJoinRequested, OnRichPresenceJoinRequested);
            // The LobbyEnter callback and the JoinLobby call result both end in OnLobbyEnter; the
            // one that comes second is ignored there.
            SteamCallbacks.On(SteamNative.LobbyEnter, (p, size) => OnLobbyEnter(p, fromCallResult: false));
            SteamCallbacks.On(SteamNative.LobbyChatUpdate, OnLobbyChatUpdate);
            SteamCallbacks.On(SteamNative.LobbyKicked, OnLobbyKicked);
            SteamCallbacks.On(SteamNative.SessionRequest, SteamTransport.OnSessionRequest);
            SteamCallbacks.On(SteamNative.SessionFailed, SteamTransport.OnSessionFailed);

            ReadLaunchArgs();
            _ready = true;
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] Steam ready: {FriendName(SelfId)} ({SelfId}).");
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][steam] Steam can't be reached, the Steam lobby is off: {e.Message}");
        }
    }

    /// <summary>
    /// Once a second logs a change of the relay network's state; joins a lobby parked by an invite
    /// or the launch line once this player is back in the menu; and while hosting a run with
    /// rejoining off, keeps the lobby closed to new joins.
    /// </summary>
    public static void Tick(float dt)
    {
        // Steam may come up after the behaviour was created, so init is retried until it is tried.
        if (!_ready)
        {
            EnsureInit();
            if (!_ready)
                return;
        }

        _relayTimer += dt;
        if (_relayTimer >= 1f)
        {
            _relayTimer = 0f;
            int status = SteamNative.SteamAPI_ISteamNetworkingUtils_GetRelayNetworkStatus(_netUtils, 0);
            if (status != _lastRelayStatus)
            {
                _lastRelayStatus = status;
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] Relay network: {RelayName(status)} ({status}).");
            }
        }

        // Join waits in the menu scene, out of any run or load; it parks the lobby again if not.
        if (_pendingJoin != 0 && CoopSession.InMenuScene && !CoopSession.LocalInRun && !CoopSession.LocalLoading)
        {
            ulong lobby = _pendingJoin;
            _pendingJoin = 0;
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] Back in the menu: joining lobby {lobby}.");
            Join(lobby);
        }

        bool close = State == LobbyState.Hosting && CoopSession.LocalInRun && !Plugin.AllowRejoin.Value;
        if (close != _closedForRun)
        {
            _closedForRun = close;
            SetJoinable(!close);
            // Leaving the lobby also ends the closure, with nothing left to reopen.
            if (State == LobbyState.Hosting)
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] Lobby {LobbyId} {(close ? "closed to new players for the run (rejoin off)" : "open again")}.");
        }
    }

    // ---------------- launch / rich presence ----------------

    private static void ReadLaunchArgs()
    {
        // Joining via a friend's "Join Game" passes "+connect_lobby <id>" on the command line.
        string[] args = Environment.GetCommandLineArgs();
        // The bound guarantees args[i + 1] exists. If the flag appears twice, the last id wins.
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "+connect_lobby" && ulong.TryParse(args[i + 1], out ulong id) && id != 0)
            {
                _pendingJoin = id;
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] Launched to join lobby {id}.");
            }
        }
    }

    /// <summary>
    /// Used for log text only. Unlisted status codes show as "?".
    /// </summary>
    private static string RelayName(int s) => s switch
    {
        100 => "ready",
        3 => "connecting",
        2 => "waiting",
        1 => "not started",
        -10 => "retrying",
        -100 => "failed before",
        -101 => "failed",
        -102 => "cannot try",
        _ => "?"
    };

    // ---------------- host ----------------

    public static void HostAndInvite()
    {
        if (!_ready)
        {
            LastError = Ui.Loc.Msg("steam.unavailable");
            return;
        }
        LastError = null;

        if (State is LobbyState.Hosting or LobbyState.Joined)
        {
            OpenInviteOverlay();   // reuse the lobby
            return;
        }
        // A create is already in flight; starting another would leave two lobbies racing for
        // OnLobbyCreated.
        if (State == LobbyState.Creating)
            return;

        // The old lobby and the transport are torn down first, so the new host never shares a
        // session with the previous one.
        LeaveSilently();
        NetworkManager.Stop();

        ulong handle = SteamNative.SteamAPI_ISteamMatchmaking_CreateLobby(
            _mm, LobbyTypeValue(), NetworkManager.MaxPlayers);
        if (handle == 0)
        {
            LastError = Ui.Loc.Msg("steam.create_failed");
            return;
        }

        State = LobbyState.Creating;
        _openOverlayWhenReady = true;
        SteamCallbacks.Expect(handle, 513, OnLobbyCreated);
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] Creating lobby ({Plugin.LobbyType.Value}, {NetworkManager.MaxPlayers} players)...");
    }

    private static unsafe void OnLobbyCreated(nint p, bool ioFailure)
    {
        // Callback 513 layout as read here: a result code at offset 0, where 1 means success, and
        // the 64-bit lobby id at offset 8.
        int result = *(int*)p;
        ulong lobby = (ulong)Marshal.ReadInt64(p + 8);

        // The create was abandoned (left, or a join started) before Steam answered; a lobby that
        // was made anyway is left rather than taken over.
        if (State != LobbyState.Creating)
        {
            if (!ioFailure && result == 1 && lobby != 0)
                SteamNative.SteamAPI_ISteamMatchmaking_LeaveLobby(_mm, lobby);
            return;
        }

        if (ioFailure || result != 1 || lobby == 0)
        {
            State = LobbyState.None;
            LastError = Ui.Loc.Msg("steam.create_failed_code", ("code", result));
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][steam] CreateLobby failed: result={result} ioFailure={ioFailure}.");
            return;
        }

        LobbyId = lobby;
        HostId = SelfId;
        State = LobbyState.Hosting;

        SetData(KeyVersion, Plugin.HandshakeVersion);
        SetData(KeyHost, SelfId.ToString());
        SetData(KeyProto, Proto);
        SteamNative.SteamAPI_ISteamMatchmaking_SetLobbyMemberLimit(_mm, lobby, NetworkManager.MaxPlayers);

        // Friends' "Join Game" relaunches or signals with this string. ReadLaunchArgs and
        // OnRichPresenceJoinRequested parse it back.
        SetRichPresence("connect", $"+connect_lobby {lobby}");

        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] Lobby {lobby} created (ver={GetData(lobby, KeyVersion)} host={GetData(lobby, KeyHost)}).");

        NetworkManager.StartSteamHost(lobby);

        // The flag is cleared after use so a later lobby does not reopen the dialog by itself.
        if (_openOverlayWhenReady)
            OpenInviteOverlay();
        _openOverlayWhenReady = false;
    }

    /// <summary>
    /// Any setting other than Public or Private falls back to type 1.
    /// </summary>
    private static int LobbyTypeValue() => Plugin.LobbyType.Value switch
    {
        Plugin.SteamLobbyType.Public => 2,
        Plugin.SteamLobbyType.Private => 0,
        _ => 1,
    };

    // ---------------- invites ----------------

    public static void OpenInviteOverlay()
    {
        if (State is not (LobbyState.Hosting or LobbyState.Joined))
            return;

        // Overlay state is read before the request. The dialog is still requested when it is off,
        // but the user gets an error explaining why nothing appeared.
        bool overlay = OverlayEnabled;
        SteamNative.SteamAPI_ISteamFriends_ActivateGameOverlayInviteDialog(_friends, LobbyId);
        LastError = overlay ? null : Ui.Loc.Msg("steam.overlay");
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] Invite overlay requested (IsOverlayEnabled={overlay}).");
    }

    public static void SetJoinable(bool joinable)
    {
        if (State is not (LobbyState.Hosting or LobbyState.Joined))
            return;
        SteamNative.SteamAPI_ISteamMatchmaking_SetLobbyJoinable(_mm, LobbyId, (byte)(joinable ? 1 : 0));
    }

    // ---------------- join ----------------

    /// <summary>Join a specific lobby (invite accepted, friend's Join Game, pasted code).</summary>
    public static void Join(ulong lobby)
    {
        if (!_ready)
        {
            LastError = Ui.Loc.Msg("steam.unavailable");
            return;
        }
        if (lobby == 0)
            return;
        // Re-accepting an invite to the lobby we're already in is a no-op, not a rejoin.
        if (InLobby && LobbyId == lobby)
            return;

        // Accepting mid-run would drop the local game. The lobby is parked in _pendingJoin and
        // tried again from the menu.
        if (CoopSession.LocalInRun || CoopSession.LocalLoading)
        {
            // Don't tear your own game down; join once you're back in the menu.
            _pendingJoin = lobby;
            CoopSession.Notice(Ui.Loc.Msg("steam.invite_saved"), 6f);
            return;
        }

        LastError = null;
        LeaveSilently();
        NetworkManager.Stop();

        ulong handle = SteamNative.SteamAPI_ISteamMatchmaking_JoinLobby(_mm, lobby);
        if (handle == 0)
        {
            LastError = Ui.Loc.Msg("steam.join_denied");
            return;
        }

        _joining = lobby;
        State = LobbyState.Joining;
        SteamCallbacks.Expect(handle, 504,
            (p, ioFailure) =>
            {
                if (ioFailure)
                    FailJoin(Ui.Loc.Msg("steam.join_noreply"));
                else
                    OnLobbyEnter(p, fromCallResult: true);
            });
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] Joining lobby {lobby}...");
    }

    private static unsafe void OnLobbyEnter(nint p, bool fromCallResult)
    {
        // The lobby id is at offset 0 and the enter response at offset 16. A response of 1 is
        // success; 2 to 4 get specific messages.
        ulong lobby = (ulong)Marshal.ReadInt64(p);
        uint response = *(uint*)(p + 16);
        // Both the JoinLobby call result and the LobbyEnter callback route here. Clearing _joining
        // right after the match makes whichever arrives second return early, and entries for a
        // lobby we've since abandoned are ignored too.
        if (State != LobbyState.Joining || lobby != _joining)
            return;
        _joining = 0;

        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] LobbyEnter lobby={lobby} response={response} ({(fromCallResult ? "call result" : "callback")}).");

        if (response != 1)
        {
            string reason = response switch
            {
                2 => Ui.Loc.Msg("steam.lobby_gone"),
                3 => Ui.Loc.Msg("steam.no_permission"),
                4 => Ui.Loc.Msg("steam.lobby_full"),
                _ => Ui.Loc.Msg("steam.join_failed", ("code", response))
            };
            FailJoin(reason, lobby);
            return;
        }

        string ver = GetData(lobby, KeyVersion);
        ulong owner = SteamNative.SteamAPI_ISteamMatchmaking_GetLobbyOwner(_mm, lobby);
        // A lobby without the version key was not created by this mod, so it is refused before the
        // version comparison.
        if (string.IsNullOrEmpty(ver))
        {
            FailJoin(Ui.Loc.Msg("steam.not_coop"), lobby);
            return;
        }
        if (ver != Plugin.HandshakeVersion)
        {
            FailJoin(Ui.Loc.Msg("net.version", ("host", ver), ("you", Plugin.HandshakeVersion)), lobby);
            return;
        }
        // An owner of 0 means Steam reported no owner. Owning it ourselves means the code pointed
        // at our own lobby.
        if (owner == 0 || owner == SelfId)
        {
            FailJoin(Ui.Loc.Msg("steam.own_lobby"), lobby);
            return;
        }

        LobbyId = lobby;
        HostId = owner;
        State = LobbyState.Joined;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] In lobby {lobby}, host {owner} ({FriendName(owner)}).");

        NetworkManager.StartSteamClient(lobby, owner);
    }

    private static void FailJoin(string error, ulong lobby = 0)
    {
        // error may carry markup; the log line gets the plain form
        Plugin.StaticLog.LogWarning($"[SoulstoneCoop][steam] Join failed: {Ui.Loc.Plain(error)}");
        // Failures before Steam reported an entry pass 0, as there is no membership to leave.
        if (lobby != 0)
            SteamNative.SteamAPI_ISteamMatchmaking_LeaveLobby(_mm, lobby);
        State = LobbyState.None;
        LobbyId = 0;
        HostId = 0;
        _joining = 0;
        LastError = error;
    }

    // ---------------- callbacks ----------------

    private static void OnGameLobbyJoinRequested(nint p, int size)
    {
        ulong lobby = (ulong)Marshal.ReadInt64(p);
        ulong friend = (ulong)Marshal.ReadInt64(p + 8);
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] Join requested: lobby {lobby} from {friend} ({FriendName(friend)}).");
        Join(lobby);
    }

    private static unsafe void OnRichPresenceJoinRequested(nint p, int size)
    {
        ulong friend = (ulong)Marshal.ReadInt64(p);
        string connect = Marshal.PtrToStringUTF8(p + 8) ?? "";
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] Rich presence join from {friend}: '{connect}'.");

        string[] args = connect.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i + 1 < args.Length; i++)
        {
            // An id of 0 reaches Join, which ignores it. Only the first +connect_lobby pair is
            // used.
            if (args[i] == "+connect_lobby" && ulong.TryParse(args[i + 1], out ulong id))
            {
                Join(id);
                return;
            }
        }
    }

    private static unsafe void OnLobbyChatUpdate(nint p, int size)
    {
        ulong lobby = (ulong)Marshal.ReadInt64(p);
        ulong change = (ulong)Marshal.ReadInt64(p + 8);
        uint change2 = *(uint*)(p + 24);
        if (lobby != LobbyId || !InLobby)
            return;

        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] Lobby member {change} ({FriendName(change)}) change=0x{change2:X}.");

        // Left | Disconnected | Kicked | Banned
        if ((change2 & (0x10 | 0x08 | 0x02 | 0x04)) != 0)
        {
            if (NetworkManager.Transport is not SteamTransport t)
                return;
            t.OnMemberLeft(change);
        }
    }

    private static unsafe void OnLobbyKicked(nint p, int size)
    {
        ulong lobby = (ulong)Marshal.ReadInt64(p);
        if (lobby != LobbyId)
            return;
        // This runs regardless of state when the ids match, since a kicked client has LobbyId set.
        Plugin.StaticLog.LogWarning($"[SoulstoneCoop][steam] Removed from lobby {lobby}.");
        if (NetworkManager.Transport is SteamTransport t)
            t.OnMemberLeft(HostId);
    }

    /// <summary>True while the given SteamID is in our lobby; false once it is gone.</summary>
    public static bool IsMember(ulong id)
    {
        if (!InLobby)
            return false;
        // If the count is 0 or negative, the loop never runs and the id counts as not present.
        int n = SteamNative.SteamAPI_ISteamMatchmaking_GetNumLobbyMembers(_mm, LobbyId);
        for (int i = 0; i < n; i++)
            if (SteamNative.SteamAPI_ISteamMatchmaking_GetLobbyMemberByIndex(_mm, LobbyId, i) == id)
                return true;
        return false;
    }

    // ---------------- leave ----------------

    public static void Leave()
    {
        if (State == LobbyState.None)
            return;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] Leaving lobby {LobbyId} ({State}).");
        LeaveSilently();
    }

    private static void LeaveSilently()
    {
        if (!_ready)
            return;
        if (LobbyId != 0)
            SteamNative.SteamAPI_ISteamMatchmaking_LeaveLobby(_mm, LobbyId);
        if (_joining != 0)
            SteamNative.SteamAPI_ISteamMatchmaking_LeaveLobby(_mm, _joining);
        // Only the host sets the connect rich presence, so only a host or pending host clears it.
        if (State is LobbyState.Hosting or LobbyState.Creating)
            SteamNative.SteamAPI_ISteamFriends_ClearRichPresence(_friends);
        State = LobbyState.None;
        LobbyId = 0;
        HostId = 0;
        _joining = 0;
        _openOverlayWhenReady = false;
    }

    // ---------------- helpers ----------------

    public static string FriendName(ulong id)
    {
        if (!_ready || id == 0)
            return "?";
        try { return SteamNative.FromUtf8(SteamNative.SteamAPI_ISteamFriends_GetFriendPersonaName(_friends, id)) ?? "?"; }
        catch { return "?"; }
    }

    private static unsafe string? GetData(ulong lobby, string key)
    {
        fixed (byte* k = SteamNative.Utf8(key))
            return SteamNative.FromUtf8(SteamNative.SteamAPI_ISteamMatchmaking_GetLobbyData(_mm, lobby, k));
    }

    /// <summary>A key of our lobby's data; only the owner's writes stick.</summary>
    private static unsafe void SetData(string key, string value)
    {
        fixed (byte* k = SteamNative.Utf8(key), v = SteamNative.Utf8(value))
            SteamNative.SteamAPI_ISteamMatchmaking_SetLobbyData(_mm, LobbyId, k, v);
    }

    /// <summary>This user's rich presence, seen by friends ("connect" makes their Join Game work).</summary>
    private static unsafe void SetRichPresence(string key, string value)
    {
        fixed (byte* k = SteamNative.Utf8(key), v = SteamNative.Utf8(value))
            SteamNative.SteamAPI_ISteamFriends_SetRichPresence(_friends, k, v);
    }

    /// <summary>Accepts a numeric lobby id (decimal).</summary>
    public static bool TryParseCode(string text, out ulong lobby)
    {
        lobby = 0;
        text = text.Trim();
        // SteamID64s are 17 digits and numeric lobby ids are comparably long, so require 15+.
        if (text.Length >= 15 && text.All(char.IsDigit) && ulong.TryParse(text, out lobby))
            return lobby != 0;
        return false;
    }
}
