using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using HarmonyLib;
using SoulstoneCoop.Steam;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SoulstoneCoop.Online;

// The online room: a friends-only Steam lobby plus SteamNetworkingMessages, all called
// through the flat C API (SteamNative).  Everything runs from a Harmony postfix on the
// game's frame.
internal static partial class OnlineSession
{
    internal static ulong Lobby { get; private set; }
    internal static bool InLobby => Lobby != 0;
    internal static bool IsHost => InLobby && _owner == MyId;
    /// <summary>
    /// While the owner is still 0 (before the first Refresh), the player is neither host nor guest.
    /// </summary>
    internal static bool IsGuest => InLobby && _owner != 0 && _owner != MyId;
    internal static ulong HostId => _owner;
    internal static void SendTo(ulong to, byte[] data, bool reliable) => Send(to, data, reliable);
    // To every guest, but during a match only to guests whose start is confirmed.
    internal static void SendGuests(byte[] data, bool reliable)
    {
        // Outside a match every guest gets it; in a match, a guest still starting is skipped so it
        // does not receive state for a world it has not built.
        var inMatch = CoopInput.InMatch();
        foreach (var m in Members)
            if (m.Id != MyId && (!inMatch || NetStart.IsUp(m.Id))) Send(m.Id, data, reliable);
    }
    internal static ulong MyId { get; private set; }

    static nint _mm, _friends, _user, _msgs, _netUtils;
    static bool _ready, _failed;
    static ulong _owner;
    static float _nextRefresh, _nextPing;
    static nint _identity;
    internal static bool VersionMismatch { get; private set; }
    internal static string ModVersion => "1.6.0";
    internal static readonly List<Member> Members = new();
    internal static string Status { get; private set; } = "";

    const string KeyApp = "soulstonecoop";
    const string KeyVersion = "ver", KeyName = "name", KeyHero = "hero", KeyReady = "ready";
    const string KeyWeapon = "wpn", KeySkin = "skn";
    const string KeyLocals = "locals";
    const byte MsgHello = 1, MsgPing = 2, MsgPong = 3, MsgInput = 4, MsgHeroes = 5;

    static bool _checkedCommandLine;
    static bool _handlers;
    static ulong _launchLobby;
    static bool _relayStarted;
    static bool _loggedSend, _loggedTick;
    static bool _tracedFirstFrame, _tracedSteam;
    static float _nextLog;

    static void Info(string msg)
    {
        Plugin.Log.LogInfo("[Online] " + msg);
        OnlineLog.Write(msg);
    }

    static void RegisterHandlers()
    {
        if (_handlers) return;
        _handlers = true;
        SteamCallbacks.On(333, (p, _) => OnJoinRequested(p));      // GameLobbyJoinRequested_t
        SteamCallbacks.On(504, (p, _) => OnLobbyEnter(p));         // LobbyEnter_t
        SteamCallbacks.On(506, (p, _) => OnLobbyChatUpdate(p));    // LobbyChatUpdate_t
        SteamCallbacks.On(1251, (p, _) => { if (_ready) OnSessionRequest(p); });   // session request
        SteamCallbacks.On(1252, (p, _) => Info("P2P session with " + Name(SteamNative.IdentitySteamId(p)) + " failed."));   // session failed
    }

    // A game started from an invite carries "+connect_lobby <id>" on its command line.
    static void CheckCommandLine()
    {
        if (!_checkedCommandLine)
        {
            _checkedCommandLine = true;
            var args = Environment.GetCommandLineArgs();
            // i + 1 < Length keeps the value after the flag inside the array; if the flag repeats,
            // the last valid id wins.
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "+connect_lobby" && ulong.TryParse(args[i + 1], out var id) && id != 0)
                    _launchLobby = id;
        }
        // The arguments are parsed once, but the join waits for Ensure to succeed, and the id is
        // cleared first so it is tried only once.
        if (_launchLobby == 0 || !Ensure()) return;
        var lobby = _launchLobby;
        _launchLobby = 0;
        Info($"started from a Steam invite: lobby {lobby}.");
        JoinWhenMenuUp(lobby);
    }

    static void StartRelay()
    {
        // Relay access is started at most once, and only after the networking utils interface is
        // known.
        if (_relayStarted || _netUtils == IntPtr.Zero) return;
        _relayStarted = true;
        SteamNative.SteamAPI_ISteamNetworkingUtils_InitRelayNetworkAccess(_netUtils);
    }

    // Steam's interfaces, this user's id and the identity buffer, taken once Steam is up.
    // Until then every call waits (false); a failure to reach Steam at all is final.
    static bool Ensure()
    {
        if (_ready) return true;
        if (_failed || !SteamManager.Initialized) return false;
        try
        {
            _mm = SteamNative.SteamAPI_SteamMatchmaking_v009();
            _friends = SteamNative.SteamAPI_SteamFriends_v017();
            _user = SteamNative.SteamAPI_SteamUser_v021();
            _msgs = SteamNative.SteamAPI_SteamNetworkingMessages_SteamAPI_v002();
            _netUtils = SteamNative.SteamAPI_SteamNetworkingUtils_SteamAPI_v004();
            if (_mm == IntPtr.Zero || _friends == IntPtr.Zero || _user == IntPtr.Zero || _msgs == IntPtr.Zero)
            {
                _failed = true;
                Info("Steam's online interfaces are missing: online play is off.");
                return false;
            }
            MyId = SteamNative.SteamAPI_ISteamUser_GetSteamID(_user);
            // One identity buffer for every send and close (see Send).
            _identity = Marshal.AllocHGlobal(SteamNative.IdentitySize);
            _ready = true;
            Info($"Steam ready: I am {Name(MyId)} ({MyId}).");
        }
        catch (Exception e)
        {
            _failed = true;
            Info("Steam's online functions can't be reached: " + e.Message);
        }
        return _ready;
    }

    // The room is left before Steam shuts down with the game.
    [HarmonyPatch(typeof(SteamManager), "OnApplicationQuit")]
    [HarmonyPrefix]
    static void Quitting()
    {
        // Exceptions are swallowed so that SteamCallbacks.Stop always runs.
        try { if (InLobby) { Info("game closing: leaving the room first."); Leave(); } }
        catch { }
        SteamCallbacks.Stop();
    }

    // ------------------------------------------------------------------ lobby

    internal static void Host()
    {
        if (!Ensure() || InLobby) return;
        StartRelay();
        ulong call = SteamNative.SteamAPI_ISteamMatchmaking_CreateLobby(_mm, 1, 4);   // friends only, 4 members
        Status = "creating";
        SteamCallbacks.Expect(call, 513, OnLobbyCreated);   // LobbyCreated_t
        Info("creating a friends-only lobby...");
    }

    // LobbyCreated_t: EResult (int, offset 0) and the lobby id (offset 8).
    static void OnLobbyCreated(nint p, bool failed)
    {
        int result = Marshal.ReadInt32(p, 0);
        ulong lobby = (ulong)Marshal.ReadInt64(p, 8);
        if (failed || result != 1 || lobby == 0)
        {
            Status = "failed";
            Info($"lobby not created (result {result}, io failure {failed}).");
            return;
        }
        // Lobby is not set here; it is set when LobbyEnter_t arrives for our own lobby, which also
        // opens the screen and the pending invite.
        SteamNative.SteamAPI_ISteamMatchmaking_SetLobbyData(_mm, lobby, KeyApp, ModVersion);
        Info($"lobby {lobby} created.");
    }

    internal static void Join(ulong lobby)
    {
        if (!Ensure() || lobby == 0) return;
        if (InLobby)
        {
            if (lobby == Lobby) return;  // the invite arrives while we are still asking
            Leave();                     // accepting another one changes room
        }
        StartRelay();
        SteamNative.SteamAPI_ISteamMatchmaking_JoinLobby(_mm, lobby);
        Status = "joining";
        Info($"joining lobby {lobby}...");
    }

    static bool _inviteWhenIn;

    // The Invite button: host a room and open Steam's picker in one click.  The picker
    // can only go out once the lobby exists, so the request waits for OnLobbyEnter.
    internal static void HostAndInvite()
    {
        if (InLobby) { Invite(); return; }
        _inviteWhenIn = true;
        Host();
    }

    internal static void Invite()
    {
        if (!Ensure() || !InLobby) return;
        SteamNative.SteamAPI_ISteamFriends_ActivateGameOverlayInviteDialog(_friends, Lobby);
        Info("Steam's invite window opened.");
    }

    internal static void Leave()
    {
        if (!InLobby) return;
        // BeforeLeave may itself end up leaving the room, hence the second check below.
        NetDrop.BeforeLeave();
        if (!InLobby) return;   // leaving was already done there
        // Sessions are closed while Members still lists the peers; after Clear there is no one
        // left to close.
        foreach (var m in Members)
            if (m.Id != MyId) Close(m.Id);
        SteamNative.SteamAPI_ISteamMatchmaking_LeaveLobby(_mm, Lobby);
        Info($"left lobby {Lobby}.");
        Lobby = 0;
        _owner = 0;
        Members.Clear();
        Status = "";
        VersionMismatch = false;
        _meReady = false;
        _myHero = null;
        OnlineFlow.Reset();
        NetInput.Clear();
        NetSync.Clear();
        NetEnemies.Clear();
        NetCopies.Clear();
        NetPicks.Clear();
        NetPause.Clear();
        NetJoin.Clear();
        NetLife.Clear();
        CoopPlayers.ClearNetworkPlayers();
        CoopPlayers.UnmapRoom();
    }

    // An invitation can arrive while the game is still starting, so outside a match
    // the join waits for the title screen.
    static ulong _pendingJoin;
    static float _nextMenuCheck;

    static void OnJoinRequested(nint p)
    {
        ulong lobby = (ulong)Marshal.ReadInt64(p, 0);
        ulong who = (ulong)Marshal.ReadInt64(p, 8);
        Info($"invite from {Name(who)} accepted: lobby {lobby}.");
        JoinWhenMenuUp(lobby);
    }

    static void JoinWhenMenuUp(ulong lobby)
    {
        if (CoopInput.InMatch() || MenuUp()) { Join(lobby); return; }
        _pendingJoin = lobby;
        Info($"the game is still starting: joining lobby {lobby} once the title screen is up.");
    }

    // The title screen counts as up only once a MainMenuPanel has been enabled a full
    // second on the unscaled clock.  The panel is looked for twice a second.
    static float _menuSince = -1;
    static bool MenuUp()
    {
        float now = Time.unscaledTime;
        // Between checks the last result stands: a panel first seen at 3.0 s counts as up from 4.0
        // s, even though the next scan is not until 4.5 s.
        if (now < _nextMenuCheck) return _menuSince >= 0 && now - _menuSince >= 1;
        _nextMenuCheck = now + 0.5f;
        bool up = false;
        try
        {
            var panel = UnityEngine.Object.FindObjectOfType<MainMenuPanel>();
            up = panel != null && panel.isActiveAndEnabled;
        }
        catch { }
        if (!up) { _menuSince = -1; return false; }
        if (_menuSince < 0) _menuSince = now;
        return now - _menuSince >= 1;
    }

    // A pending join goes ahead once the title screen is up, or 40 seconds after start.
    static void PendingJoin()
    {
        // After 40 seconds of real time the join goes ahead even with no title screen found.
        if (_pendingJoin == 0 || (!MenuUp() && Time.realtimeSinceStartup < 40)) return;
        var lobby = _pendingJoin;
        _pendingJoin = 0;
        Info("title screen is up: joining now.");
        Join(lobby);
    }

    static void OnLobbyEnter(nint p)
    {
        ulong lobby = (ulong)Marshal.ReadInt64(p, 0);
        int response = Marshal.ReadInt32(p, 16);
        // Line B's Steam lobby enters through this callback too: a lobby this session neither
        // creates nor joins, or a joined one without this mode's app key, is left to line B.
        if (Status != "creating" && Status != "joining") return;
        if (Status == "joining" && response == 1 && string.IsNullOrEmpty(SteamNative.FromUtf8(SteamNative.SteamAPI_ISteamMatchmaking_GetLobbyData(_mm, lobby, KeyApp))))
        {
            Status = "";
            Info($"lobby {lobby} is not a room of this mode: left to the mod's other lobby.");
            return;
        }
        // 1 is the success response; anything else leaves Lobby at 0.
        if (response != 1)   // chat room enter success
        {
            Status = "failed";
            Info($"could not enter lobby {lobby} (response {response}).");
            return;
        }
        Lobby = lobby;
        Status = "in lobby";
        _myHero = null;
        _myWeapon = _mySkin = null;
        SetMine(KeyVersion, ModVersion);
        SetMine(KeyName, Name(MyId));
        SetMine(KeyReady, "0");
        Refresh();
        Info($"in lobby {lobby} as {(IsHost ? "host" : "guest")}; {Members.Count} member(s). Lobby's mod version '{LobbyData(KeyApp)}'.");
        // Right after creation the host is the only member, so only a joining guest sends hellos
        // here.
        foreach (var m in Members)
            if (m.Id != MyId) Send(m.Id, Hello(), true);
        // Entering mid-match skips the co-op screen; a host then hands over to NetJoin instead.
        if (!CoopInput.InMatch()) CoopScreen.Open();
        else if (IsHost) NetJoin.HostOpenedDuringMatch();
        if (_inviteWhenIn && IsHost) { _inviteWhenIn = false; Invite(); }
    }

    // ------------------------------------------------------------------ events

    static void OnLobbyChatUpdate(nint p)
    {
        ulong lobby = (ulong)Marshal.ReadInt64(p, 0);
        if (lobby != Lobby) { Info($"event from another room ({lobby}, ours {Lobby}) ignored."); return; }
        ulong who = (ulong)Marshal.ReadInt64(p, 8);
        int change = Marshal.ReadInt32(p, 24);
        var what = (change & 1) != 0 ? "joined"
            : (change & 2) != 0 ? "left"
            : (change & 4) != 0 ? "disconnected"
            : (change & 8) != 0 ? "was kicked"
            : (change & 16) != 0 ? "was banned"
            : "changed";
        Info($"{Name(who)} {what}.");
        // The connection to a gone member is closed.
        ulong hostBefore = _owner;
        // Any flag other than "entered" (1) means the member is gone. Their session is closed
        // before NetDrop hears of it.
        if ((change & ~1) != 0)
        {
            Close(who);
            NetDrop.MemberGone(who, hostBefore);
        }
        // Refresh and RoomChanged must not run on a room we no longer hold.
        if (!InLobby) return;   // the drop may have walked us out of the lobby here
        Refresh();
        CoopSetup.RoomChanged();
    }

    // Sessions are accepted only from members of this lobby; an unknown id refreshes
    // the member list once before the check.
    static void OnSessionRequest(nint p)
    {
        ulong who = SteamNative.IdentitySteamId(p);
        // A member who just joined may not be in the list yet; without this refresh, their first
        // request would be ignored.
        if (who != 0 && !Members.Exists(m => m.Id == who)) Refresh();
        bool known = who != 0 && Members.Exists(m => m.Id == who);
        if (known) SteamNative.SteamAPI_ISteamNetworkingMessages_AcceptSessionWithUser(_msgs, p);
        Info($"P2P session request from {Name(who)}: {(known ? "accepted" : "ignored (not in our lobby)")}.");
    }

    static readonly Dictionary<CharactersType, int> _taken = new();

    static void Refresh()
    {
        if (!InLobby) return;
        _owner = SteamNative.SteamAPI_ISteamMatchmaking_GetLobbyOwner(_mm, Lobby);
        int count = SteamNative.SteamAPI_ISteamMatchmaking_GetNumLobbyMembers(_mm, Lobby);
        // Liveness survives the refresh: a member's timestamp is only ever raised
        // when something of theirs arrives, so rebuilding the list from scratch
        // every half second (and again on every event) would wipe it continuously.
        var old = new Dictionary<ulong, Member>();
        foreach (var m in Members) old[m.Id] = m;
        Members.Clear();
        for (int i = 0; i < count; i++)
        {
            ulong id = SteamNative.SteamAPI_ISteamMatchmaking_GetLobbyMemberByIndex(_mm, Lobby, i);
            if (id == 0) continue;   // empty index
            if (!old.TryGetValue(id, out var m)) m = new Member { Id = id };
            m.Name = Name(id);
            m.Version = MemberData(id, KeyVersion);
            m.Hero = MemberData(id, KeyHero);
            m.Ready = MemberData(id, KeyReady) == "1";
            if (id == MyId) m.PingMs = 0;  // no ping to oneself
            Members.Add(m);
        }
        // Puts the owner first; TakenHeroes relies on that index 0 being the host.
        Members.Sort((a, b) => (a.Id == _owner ? 0 : 1).CompareTo(b.Id == _owner ? 0 : 1));
        // A member who has not published a version yet (empty) does not count as a mismatch.
        VersionMismatch = Members.Exists(m => m.Version.Length > 0 && m.Version != ModVersion);
    }

    // ------- room options (host-authoritative lobby settings) -------

    internal static bool MeReady => _meReady;
    internal static void SetLobby(string key, string value)
    {
        if (!IsHost) return;   // only the host controls the room settings
        SteamNative.SteamAPI_ISteamMatchmaking_SetLobbyData(_mm, Lobby, key, value);
    }
    internal static string GetLobby(string key) => !InLobby ? "" : LobbyData(key);
    internal static void SetReady(bool ready)
    {
        if (!InLobby) return;
        _meReady = ready;
        SetMine(KeyReady, ready ? "1" : "0");
        Info("me " + (ready ? KeyReady : "not ready") + ".");
    }

    static bool _meReady;
    static string _myHero;
    static string _myWeapon, _mySkin;   // the hero's gear as last published
    internal static void SetHero(string hero)
    {
        if (!InLobby) return;
        // Compared before "" replaces null, so the hero key is written only when the published
        // value really changes.
        if (hero != _myHero)
        {
            _myHero = hero ?? "";
            SetMine(KeyHero, _myHero);   // one write per change
            NetHeroBuild.SendAll();      // and the whole build, so ready says the same thing the run will
        }
        // The hero's weapon and skin are re-read on every call: a pick in the weapon
        // collection or the skins moves them with no hero change at all.
        try
        {
            // An empty or unknown hero name leaves the published gear as it was.
            if (!Enum.TryParse<CharactersType>(hero, out var hero2)) return;
            var profile = Global.PlayerProfile;
            string wpn = profile?.SelectedWeaponPerCharacter?.GetWeaponIdByCharacterId(hero2) ?? "";
            string skn = profile?.SelectedSkinPerCharacter?.GetCharacterSkinIdByCharacterId(hero2) ?? "";
            if (wpn != _myWeapon) { _myWeapon = wpn; SetMine(KeyWeapon, wpn); }
            if (skn != _mySkin) { _mySkin = skn; SetMine(KeySkin, skn); }
        }
        catch { }
    }
    internal static string MyHero => _myHero;

    // Another member's weapon and skin, "" where their mod does not report it.
    internal static (string weapon, string skin) GearOf(ulong id)
    {
        if (!InLobby || id == 0) return ("", "");
        return (MemberData(id, KeyWeapon), MemberData(id, KeySkin));
    }

    // Hero -> 0 for the host, otherwise the member's index plus the host's number
    // of local players.
    internal static Dictionary<CharactersType, int> TakenHeroes(int hostLocals = 0)
    {
        // The same dictionary is cleared and returned on every call, so a caller must not keep it
        // across calls.
        _taken.Clear();
        for (int i = 0; i < Members.Count; i++)
        {
            var m = Members[i];
            if (m.Id != MyId && m.Hero.Length > 0 && Enum.TryParse<CharactersType>(m.Hero, out var h))
                _taken[h] = i == 0 ? 0 : i + hostLocals;
        }
        return _taken;
    }

    // The host's local players, published in the lobby value 'locals'.
    internal static void PublishLocals(string value)
    {
        if (!IsHost) return;
        // Only a changed value is written, so calling this every frame costs no lobby writes.
        if (GetLobby(KeyLocals) != value) SetLobby(KeyLocals, value);
    }

    internal static string HostLocals() => InLobby ? GetLobby(KeyLocals) ?? "" : "";

    // How many 'L' entries the host's published locals hold.
    internal static int HostRealLocals()
    {
        int n = 0;
        // Every character of the published string is scanned; only 'L' counts, and an empty or
        // absent value gives 0.
        foreach (var c in HostLocals())
            if (c == 'L') n++;
        return n;
    }

    internal static bool HeroTaken(CharactersType hero, out string by)
    {
        foreach (var m in Members)
            if (m.Id != MyId && m.Hero == hero.ToString()) { by = m.Name; return true; }
        by = null;
        return false;
    }

    // At least two members, matching mod versions, and every guest ready.
    internal static bool AllReady => InLobby && Members.Count >= 2 && !VersionMismatch &&
        Members.TrueForAll(m => m.Id == _owner || m.Ready);
    internal static bool SameHeroes
    {
        get
        {
            var seen = new HashSet<string>();
            foreach (var m in Members)
                if (m.Hero.Length > 0 && !seen.Add(m.Hero)) return true;
            return false;
        }
    }

    static void SetMine(string key, string value) =>
        SteamNative.SteamAPI_ISteamMatchmaking_SetLobbyMemberData(_mm, Lobby, key, value);

    // --------------------------------------------------------------- names

    // A missing value reads as "", never null.
    static string MemberData(ulong id, string key) =>
        SteamNative.FromUtf8(SteamNative.SteamAPI_ISteamMatchmaking_GetLobbyMemberData(_mm, Lobby, id, key)) ?? "";

    static string LobbyData(string key) =>
        SteamNative.FromUtf8(SteamNative.SteamAPI_ISteamMatchmaking_GetLobbyData(_mm, Lobby, key)) ?? "";

    internal static string Name(ulong id)
    {
        if (id == 0 || _friends == IntPtr.Zero) return "?";
        // The fake Steam ids that stand for P2–P4 carry their own label, because
        // the game never gave them a persona.
        ulong universe = id >> 56;
        // Top bytes 160 to 163 mark a local player's id, and the label number is that byte minus
        // 159 (a top byte of 161 gives "P2"). The owner's name comes from the low 56 bits under
        // the host's top byte, since & binds tighter than |.
        if (universe >= 160 && universe <= 163)
            return Loc.F("{0}'s P{1}", "P{1} de {0}", Name(id & 0x00FFFFFF_FFFFFFFF | HostId & 0xFF00000000000000), (int)(universe - 160) + 1);
        try
        {
            return id == MyId
                ? SteamNative.FromUtf8(SteamNative.SteamAPI_ISteamFriends_GetPersonaName(_friends)) ?? ""
                : SteamNative.FromUtf8(SteamNative.SteamAPI_ISteamFriends_GetFriendPersonaName(_friends, id)) ?? "";
        }
        catch { return id.ToString(); }
    }

    internal sealed class Member
    {
        internal ulong Id;
        internal string Name = "", Version = "", Hero = "";
        internal bool Ready;
        /// <summary>
        /// -1 until the first pong arrives; LogRoom shows it as "no answer".
        /// </summary>
        internal int PingMs = -1;
        // When something of theirs last arrived (unscaled time); kept across refreshes.
        internal float LastHeard;
    }

    /// <summary>
    /// Byte 0 is MsgHello; the rest is the mod version in UTF-8 with no length prefix.
    /// </summary>
    static byte[] Hello()
    {
        var mod = Encoding.UTF8.GetBytes(ModVersion);
        var b = new byte[1 + mod.Length];
        b[0] = 1;
        Buffer.BlockCopy(mod, 0, b, 1, mod.Length);
        return b;
    }

    static void Send(ulong to, byte[] data, bool reliable)
    {
        // One shared identity buffer is reused for every send and close; it is rewritten before
        // each call.
        SteamNative.SteamAPI_SteamNetworkingIdentity_SetSteamID64(_identity, to);
        // The array is pinned so the garbage collector cannot move it while Steam reads from its
        // address.
        var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            // 8 = reliable, 0 = unreliable; 32 = restart a broken session
            int r = SteamNative.SteamAPI_ISteamNetworkingMessages_SendMessageToUser(_msgs, _identity,
                pin.AddrOfPinnedObject(), (uint)data.Length,
                (reliable ? 8 : 0) | 32, 0);
            // Only the first failed send is logged, so a dead peer cannot flood the log every
            // frame; 1 is the OK result.
            if (r != 1 && !_loggedSend) { _loggedSend = true; Info($"send to {Name(to)} failed (result {r})."); }
        }
        finally { pin.Free(); }
    }

    static void Close(ulong who)
    {
        if (_identity == IntPtr.Zero || who == 0) return;
        SteamNative.SteamAPI_SteamNetworkingIdentity_SetSteamID64(_identity, who);
        SteamNative.SteamAPI_ISteamNetworkingMessages_CloseSessionWithUser(_msgs, _identity);
    }

    static void Handle(ulong from, byte[] b)
    {
        var member = Members.Find(m => m.Id == from);
        // Messages from outside the room are dropped before they can refresh anyone's liveness.
        if (member == null) return;        // from someone not in the room
        // Any message, of any type, counts as a sign of life.
        member.LastHeard = Time.unscaledTime;
        switch (b[0])
        {
            case 1:
                var mod = System.Text.Encoding.UTF8.GetString(b, 1, b.Length - 1);
                Info($"hello from {member.Name}: mod {mod}{(mod != ModVersion ? " (DIFFERENT from mine, " + ModVersion + ")" : "")}.");
                NetHeroBuild.SendTo(from);
                break;
            case 33:  // that player's hero build
                NetHeroBuild.Receive(from, b);
                break;
            case 2:  // ping: bounce it back unchanged
                // The same buffer goes back with only the type byte changed, so the sender's own
                // tick count returns to it.
                b[0] = 3;
                Send(from, b, false);
                break;
            case MsgInput:
                if (IsHost) NetInput.Receive(from, b);
                break;
            case 6: case 7: case 8: case 14: case 31: case 40:  // the host's state
                // Host state is accepted only from the lobby owner, so another guest cannot inject
                // world data.
                if (IsGuest && from == _owner) NetEnemies.Receive(b);
                break;
            case 11:  // a guest's projectile hit an enemy
                if (IsHost) NetEnemies.HostDamage(from, b);
                break;
            case 13:  // what the host's player lost, for this guest's sound and screen
                if (IsGuest && from == _owner) NetHurt.Receive(b);
                break;
            case 29:  // a level turn happened, here too
                if (IsGuest && from == _owner) CoopLevelTurns.ReceiveTurn(b);
                break;
            case 30:  // the chosen level type
                if (IsGuest && from == _owner) CoopLevelTurns.ReceiveState(b);
                break;
            case 32:  // any player's values, over their own slot
                NetAscension.Receive(from, b);
                break;
            case 35:  // a chest just opened for everyone
                if (IsGuest && from == _owner) NetChest.Receive(from, b);
                break;
            case 36:  // a crusade chapter's actors and untargetable flag
                if (IsGuest && from == _owner) NetCrusade.Receive(b);
                break;
            case 37:  // tasks/Run with Friends marks
                if (IsGuest && from == _owner) NetTasks.Receive(b);
                break;
            case 39:  // a member's cutscene state, to everyone else
                NetCutscene.Receive(from, b);
                break;
            case 28:  // the host's run-end move
                if (IsGuest && from == _owner && CoopInput.InMatch()) CoopBossTransitions.Receive(b);
                break;
            case 17:  // joining a player into the match
            case 18:
            case 20:
                if (IsGuest) NetJoin.Receive(from, b);
                break;
            case 19:  // the host's join state
                NetJoin.HostState(from, b);
                break;
            case 21:  // another player's pick
                if (IsGuest) NetPicks.ReceiveOwn(from, b);
                break;
            case 23:  // another player's earnings
                if (IsGuest && from == _owner) NetXp.ReceiveLoot(b);
                break;
            case 22:  // a player's life state
                NetLife.Receive(from, b);
                break;
            case 16:  // a player's pause state
                if (CoopInput.InMatch()) NetPause.Receive(from, b);
                break;
            case 26:  // difficulty: the petition, then host-only
                NetDifficulty.Receive(from, b);
                break;
            case 27:  // portal payment: a claim, or the host's open arriving
                NetObjectives.ReceivePortal(from, b);
                break;
            case 25:  // objective done: any player's claim, then everyone's result
                NetObjectives.Receive(from, b);
                break;
            case 24:  // that player's skills
                NetPicks.ReceiveSkills(from, b);
                break;
            case 15:  // a player's skill assignment (inventory)
                NetPicks.Receive(from, b);
                break;
            case 12:  // the accumulated earnings from the host
                if (IsGuest && from == _owner) NetXp.Receive(b);
                break;
            case 9: case 10:  // the match start and its confirmation
                NetStart.Receive(from, b);
                break;
            case 5:  // the host's world: where everything and everyone stands
                // World snapshots are taken only during a match; outside one they would have
                // nothing to land on.
                if (!IsHost && from == _owner && CoopInput.InMatch()) NetSync.Receive(b);
                break;
            case 3: // pong
                // A pong is the type byte plus an 8-byte Stopwatch tick count, so 9 bytes at
                // least.
                if (b.Length >= 9)
                {
                    long sent = BitConverter.ToInt64(b, 1);
                    // Round trip on our own clock, including a frame of delay on each side: at
                    // 10,000,000 ticks per second, a gap of 500,000 ticks gives 50 ms.
                    member.PingMs = (int)Math.Round((_clock.ElapsedTicks - sent) * 1000.0 / Stopwatch.Frequency);
                }
                break;
        }
    }

    // --------------------------------------------------------------- frame

    static readonly nint[] _inbox = new nint[32];
    static readonly Stopwatch _clock = Stopwatch.StartNew();

    // Everything waiting on channel 0, in arrival order.  Each message is copied out and
    // released before it is handled, so a handler that throws leaks nothing.
    static unsafe void Receive()
    {
        int n;
        do
        {
            fixed (nint* inbox = _inbox)
                n = SteamNative.SteamAPI_ISteamNetworkingMessages_ReceiveMessagesOnChannel(_msgs, 0, inbox, _inbox.Length);
            if (n <= 0) return;
            var got = new (ulong from, byte[] data)[n];
            for (int i = 0; i < n; i++)
            {
                nint msg = _inbox[i];
                // SteamNetworkingMessage_t: data pointer, size and the sender's identity.
                nint data = Marshal.ReadIntPtr(msg, SteamNative.MsgData);
                int size = Marshal.ReadInt32(msg, SteamNative.MsgSize);
                ulong from = SteamNative.IdentitySteamId(msg + SteamNative.MsgPeer);
                byte[] b = null;
                if (size > 0 && data != IntPtr.Zero)
                {
                    b = new byte[size];
                    Marshal.Copy(data, b, 0, size);
                }
                SteamNative.SteamAPI_SteamNetworkingMessage_t_Release(msg);
                got[i] = (from, b);
            }
            // Empty messages carry no type byte and are skipped.
            foreach (var (from, b) in got)
                if (b != null) Handle(from, b);
        }
        while (n == _inbox.Length);   // a full batch: there may be more
    }
    [HarmonyPatch(typeof(GameLoop), "Update")]
    [HarmonyPostfix]
    static void Tick()
    {
        if (!Plugin.OnlineEnabled.Value) return;
        try
        {
            if (!_tracedFirstFrame) { _tracedFirstFrame = true; OnlineLog.Write($"first game frame (Steam ready {SteamManager.Initialized})."); }
            if (!_tracedSteam && SteamManager.Initialized) { _tracedSteam = true; OnlineLog.Write($"Steam ready at frame {Time.frameCount}."); }
            // Handlers are registered once the frame loop runs.
            RegisterHandlers();
            CheckCommandLine();
            PendingJoin();
            if (!InLobby || !_ready) return;
            // Messages are drained before NetDrop.Tick, so a drop decision sees this frame's
            // arrivals.
            Receive();
            NetDrop.Tick();
            if (!InLobby) return;  // the drop may have walked us out of the lobby here
            // F5 is the Invite button for the host during a match.
            if (IsHost && CoopInput.InMatch() && Keyboard.current != null && Keyboard.current.f5Key.wasPressedThisFrame)
                Invite();
            OnlineFlow.GuestTick();
            OnlineFlow.HostTick();
            // A guest streams its player's input to the host.
            if (!IsHost && _owner != 0 && CoopInput.InMatch() && NetSync.Placed && NetInput.Due(out bool moved))
                Send(_owner, NetInput.Build(MsgInput), false);
            // The host streams its world to the guests during a match.
            if (IsHost && Members.Count > 1 && CoopInput.InMatch())
            {
                var state = NetSync.HostSnapshot(5);
                if (state != null) SendGuests(state, false);
            }

            float now = UnityEngine.Time.unscaledTime;
            if (now >= _nextRefresh)
            {
                // The room is re-read twice a second, on top of the re-reads that room events
                // trigger.
                _nextRefresh = now + 0.5f;
                // Outside a match the published hero follows P1's.
                if (!CoopInput.InMatch()) SetHero(CoopPlayers.P1Hero().ToString());
                Refresh();
            }
            if (now >= _nextPing)
            {
                _nextPing = now + 1f;
                // The ping carries our clock's tick count, which comes back unchanged in the pong.
                _ping[0] = MsgPing;
                BitConverter.TryWriteBytes(_ping.AsSpan(1), _clock.ElapsedTicks);
                foreach (var m in Members) if (m.Id != MyId) Send(m.Id, _ping, false);
                // The room log runs inside the one-second ping block, so its 10-second period has
                // one-second granularity.
                if (now >= _nextLog) { _nextLog = now + 10f; LogRoom(); }
            }
        }
        catch (Exception e)
        {
            // Only the first exception is logged; later ones skip the rest of that frame's tick
            // without a message.
            if (!_loggedTick) { _loggedTick = true; Info("tick: " + e); }
        }
    }

    /// <summary>
    /// 1 type byte plus an 8-byte tick count; the buffer is shared by all pings.
    /// </summary>
    static readonly byte[] _ping = new byte[9];

    static void LogRoom()
    {
        var sb = new StringBuilder($"room {Lobby} ({(IsHost ? "host" : "guest")}):");
        foreach (var m in Members)
            sb.Append($" {m.Name}{(m.Id == _owner ? " [host]" : "")} mod {(m.Version.Length > 0 ? m.Version : "?")}, hero {(m.Hero.Length > 0 ? m.Hero : "-")}, {(m.Ready ? "ready" : "not ready")}, ping {(m.Id == MyId ? "-" : m.PingMs < 0 ? "no answer" : m.PingMs + " ms")};");
        if (VersionMismatch) sb.Append(" VERSIONS DIFFER.");
        Info(sb.ToString());
    }
}
