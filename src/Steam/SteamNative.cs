/*
 * Declares P/Invoke entry points into the Steam flat API. It also defines constants for callback
 * ids, lobby chat-state bits, lobby types, send flags, connection states and native struct
 * offsets. Interface accessors return pointers that are passed as self to the matching ISteam*
 * calls. Callbacks come through manual dispatch on the pipe into CallbackMsg. Received messages
 * and peer identities are read by pointer arithmetic with the Msg* and Identity* offsets, helped
 * by IdentitySteamId, MakeIdentity, Utf8 and FromUtf8.
 */
using System;
using System.Runtime.InteropServices;

namespace SoulstoneCoop.Steam;

/// <summary>
/// Hand P/Invoke into the bundled steam_api64.dll. Callbacks and
/// ISteamNetworkingMessages are handled as raw bytes and explicit offsets
/// against the HSteamPipe.
/// </summary>
internal static class SteamNative
{
    private const string Dll = "steam_api64";
    private const CallingConvention Cc = CallingConvention.Cdecl;

    // callback ids
    public const int GameLobbyJoinRequested = 333;       // isteamfriends.h
    public const int GameRichPresenceJoinRequested = 337;
    public const int LobbyEnter = 504;                    // LobbyEnter_t
    public const int LobbyDataUpdate = 505;               // LobbyDataUpdate_t
    public const int LobbyChatUpdate = 506;               // LobbyChatUpdate_t
    public const int LobbyKicked = 512;
    public const int LobbyCreated = 513;                  // LobbyCreated_t
    /// <summary>
    /// Arrives through manual dispatch when an async call such as CreateLobby finishes; its result
    /// struct is then fetched with SteamAPI_ManualDispatch_GetAPICallResult.
    /// </summary>
    public const int SteamAPICallCompleted = 703;         // SteamAPICallCompleted_t
    public const int SessionRequest = 1251;               // SteamNetworkingMessagesSessionRequest_t
    public const int SessionFailed = 1252;

    /// <summary>
    /// Bits of a lobby member's state change. Several can be set at once, so test them with &amp;
    /// rather than ==.
    /// </summary>
    public const uint ChatEntered = 0x0001;
    public const uint ChatLeft = 0x0002;
    public const uint ChatDisconnected = 0x0004;
    public const uint ChatKicked = 0x0008;
    public const uint ChatBanned = 0x0010;

    /// <summary>
    /// Lobby visibility values, passed as CreateLobby's type argument.
    /// </summary>
    public const int LobbyPrivate = 0;
    public const int LobbyFriendsOnly = 1;
    public const int LobbyPublic = 2;

    /// <summary>
    /// Send flags combine with OR. For example, SendReliable | SendAutoRestartBrokenSession gives
    /// 40.
    /// </summary>
    public const int SendUnreliableNoNagle = 1;
    public const int SendReliable = 8;
    public const int SendAutoRestartBrokenSession = 32;

    /// <summary>
    /// Connection state values, as returned by GetSessionConnectionInfo.
    /// </summary>
    public const int ConnNone = 0;
    public const int ConnConnecting = 1;
    public const int ConnFindingRoute = 2;
    public const int ConnConnected = 3;
    public const int ConnClosedByPeer = 4;
    public const int ConnProblemDetectedLocally = 5;

    // SteamNetworkingMessage_t field offsets (x64 layout)
    public const int MsgData = 0;      // void*
    /// <summary>
    /// MsgSize is the byte count of the buffer at MsgData; both are needed to copy a received
    /// payload. MsgPeer spans IdentitySize bytes (offsets 16 to 152), and IdentitySteamId can read
    /// it at message + MsgPeer.
    /// </summary>
    public const int MsgSize = 8;      // int
    public const int MsgPeer = 16;     // SteamNetworkingIdentity (136 bytes)
    public const int MsgChannel = 192; // int

    /// <summary>
    /// Identity buffers passed to the send, accept and close calls need this many bytes and are
    /// filled by MakeIdentity. IdentitySteamId accepts one only when the type int at offset 0
    /// equals IdentityTypeSteamId.
    /// </summary>
    public const int IdentitySize = 136;
    public const int IdentityTypeSteamId = 16; // k_ESteamNetworkingIdentityType_SteamID

    /// <summary>
    /// Every manual-dispatch call takes the pipe number returned here. RunFrame comes first, then
    /// GetNextCallback in a loop until it returns 0, with FreeLastCallback after each message
    /// before the next one is fetched.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cc)] public static extern int SteamAPI_GetHSteamPipe();
    [DllImport(Dll, CallingConvention = Cc)] public static extern void SteamAPI_ManualDispatch_RunFrame(int pipe);
    [DllImport(Dll, CallingConvention = Cc)] public static extern unsafe byte SteamAPI_ManualDispatch_GetNextCallback(int pipe, CallbackMsg* msg);
    [DllImport(Dll, CallingConvention = Cc)] public static extern void SteamAPI_ManualDispatch_FreeLastCallback(int pipe);
    /// <summary>
    /// Copies a finished async call's result into buffer (size bytes). expectedCallback must match
    /// the result type, such as LobbyCreated for CreateLobby or LobbyEnter for JoinLobby. *failed
    /// is set nonzero when the call failed.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cc)] public static extern unsafe byte SteamAPI_ManualDispatch_GetAPICallResult(int pipe, ulong call, nint buffer, int size, int expectedCallback, byte* failed);

    // interface accessors
    [DllImport(Dll, CallingConvention = Cc)] public static extern nint SteamAPI_SteamUser_v021();
    /// <summary>
    /// Each accessor returns an interface pointer, which is zero when Steam is unavailable, for use
    /// as self.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cc)] public static extern nint SteamAPI_SteamFriends_v017();
    [DllImport(Dll, CallingConvention = Cc)] public static extern nint SteamAPI_SteamUtils_v010();
    [DllImport(Dll, CallingConvention = Cc)] public static extern nint SteamAPI_SteamMatchmaking_v009();
    [DllImport(Dll, CallingConvention = Cc)] public static extern nint SteamAPI_SteamNetworkingUtils_SteamAPI_v004();
    [DllImport(Dll, CallingConvention = Cc)] public static extern nint SteamAPI_SteamNetworkingMessages_SteamAPI_v002();
    [DllImport(Dll, CallingConvention = Cc)] public static extern nint SteamAPI_SteamNetworkingSockets_SteamAPI_v012();

    // ISteamUser
    [DllImport(Dll, CallingConvention = Cc)] public static extern ulong SteamAPI_ISteamUser_GetSteamID(nint self);

    // ISteamFriends
    [DllImport(Dll, CallingConvention = Cc)] public static extern nint SteamAPI_ISteamFriends_GetPersonaName(nint self);
    /// <summary>
    /// Returns a pointer to native UTF-8 text; FromUtf8 turns it into a managed string.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cc)] public static extern nint SteamAPI_ISteamFriends_GetFriendPersonaName(nint self, ulong friend);
    [DllImport(Dll, CallingConvention = Cc)] public static extern void SteamAPI_ISteamFriends_ActivateGameOverlayInviteDialog(nint self, ulong lobby);
    /// <summary>
    /// The byte* key and value are expected NUL-terminated, as produced by Utf8.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cc)] public static extern unsafe byte SteamAPI_ISteamFriends_SetRichPresence(nint self, byte* key, byte* value);
    [DllImport(Dll, CallingConvention = Cc)] public static extern void SteamAPI_ISteamFriends_ClearRichPresence(nint self);

    // ISteamUtils
    [DllImport(Dll, CallingConvention = Cc)] public static extern byte SteamAPI_ISteamUtils_IsOverlayEnabled(nint self);

    // ISteamMatchmaking
    [DllImport(Dll, CallingConvention = Cc)] public static extern ulong SteamAPI_ISteamMatchmaking_CreateLobby(nint self, int type, int maxMembers);
    /// <summary>
    /// CreateLobby and JoinLobby return an API call handle, not a lobby id. The lobby id comes back
    /// in the LobbyCreated or LobbyEnter result.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cc)] public static extern ulong SteamAPI_ISteamMatchmaking_JoinLobby(nint self, ulong lobby);
    [DllImport(Dll, CallingConvention = Cc)] public static extern void SteamAPI_ISteamMatchmaking_LeaveLobby(nint self, ulong lobby);
    [DllImport(Dll, CallingConvention = Cc)] public static extern unsafe byte SteamAPI_ISteamMatchmaking_SetLobbyData(nint self, ulong lobby, byte* key, byte* value);
    /// <summary>
    /// Pointer overloads for callers that already hold NUL-terminated byte buffers from Utf8.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cc)] public static extern unsafe nint SteamAPI_ISteamMatchmaking_GetLobbyData(nint self, ulong lobby, byte* key);
    /// <summary>
    /// String forms of the lobby calls: key and value go out as NUL-terminated UTF-8, and the
    /// returned pointer is read with FromUtf8.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cc)] public static extern byte SteamAPI_ISteamMatchmaking_SetLobbyData(nint self, ulong lobby, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    [DllImport(Dll, CallingConvention = Cc)] public static extern nint SteamAPI_ISteamMatchmaking_GetLobbyData(nint self, ulong lobby, [MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    /// <summary>
    /// Member data is always this user's own; any member reads it with GetLobbyMemberData.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cc)] public static extern void SteamAPI_ISteamMatchmaking_SetLobbyMemberData(nint self, ulong lobby, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    [DllImport(Dll, CallingConvention = Cc)] public static extern nint SteamAPI_ISteamMatchmaking_GetLobbyMemberData(nint self, ulong lobby, ulong user, [MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    [DllImport(Dll, CallingConvention = Cc)] public static extern ulong SteamAPI_ISteamMatchmaking_GetLobbyOwner(nint self, ulong lobby);
    /// <summary>
    /// Members are listed with GetLobbyMemberByIndex for indexes 0 to GetNumLobbyMembers - 1.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cc)] public static extern int SteamAPI_ISteamMatchmaking_GetNumLobbyMembers(nint self, ulong lobby);
    [DllImport(Dll, CallingConvention = Cc)] public static extern ulong SteamAPI_ISteamMatchmaking_GetLobbyMemberByIndex(nint self, ulong lobby, int index);
    /// <summary>
    /// Byte returns across this API are booleans: nonzero means success.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cc)] public static extern byte SteamAPI_ISteamMatchmaking_SetLobbyJoinable(nint self, ulong lobby, byte joinable);
    [DllImport(Dll, CallingConvention = Cc)] public static extern byte SteamAPI_ISteamMatchmaking_SetLobbyMemberLimit(nint self, ulong lobby, int max);

    // ISteamNetworkingUtils
    [DllImport(Dll, CallingConvention = Cc)] public static extern void SteamAPI_ISteamNetworkingUtils_InitRelayNetworkAccess(nint self);
    [DllImport(Dll, CallingConvention = Cc)] public static extern int SteamAPI_ISteamNetworkingUtils_GetRelayNetworkStatus(nint self, nint details);

    // SteamNetworkingIdentity
    [DllImport(Dll, CallingConvention = Cc)] public static extern unsafe void SteamAPI_SteamNetworkingIdentity_Clear(byte* identity);
    [DllImport(Dll, CallingConvention = Cc)] public static extern unsafe void SteamAPI_SteamNetworkingIdentity_SetSteamID64(byte* identity, ulong steamId);
    /// <summary>
    /// The same, for an identity buffer held as a native pointer (IdentitySize bytes).
    /// </summary>
    [DllImport(Dll, CallingConvention = Cc)] public static extern void SteamAPI_SteamNetworkingIdentity_SetSteamID64(nint identity, ulong steamId);

    // ISteamNetworkingMessages
    [DllImport(Dll, CallingConvention = Cc)] public static extern unsafe int SteamAPI_ISteamNetworkingMessages_SendMessageToUser(nint self, byte* identity, byte* data, uint size, int flags, int channel);
    /// <summary>
    /// Fills messages with up to max pointers and returns how many were filled. Each one is read
    /// through the Msg* offsets and then passed to SteamAPI_SteamNetworkingMessage_t_Release.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cc)] public static extern unsafe int SteamAPI_ISteamNetworkingMessages_ReceiveMessagesOnChannel(nint self, int channel, nint* messages, int max);
    [DllImport(Dll, CallingConvention = Cc)] public static extern unsafe byte SteamAPI_ISteamNetworkingMessages_AcceptSessionWithUser(nint self, byte* identity);
    [DllImport(Dll, CallingConvention = Cc)] public static extern unsafe byte SteamAPI_ISteamNetworkingMessages_CloseSessionWithUser(nint self, byte* identity);
    /// <summary>
    /// Pointer forms of the send and session calls, for an identity and data already in native or
    /// pinned memory.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cc)] public static extern int SteamAPI_ISteamNetworkingMessages_SendMessageToUser(nint self, nint identity, nint data, uint size, int flags, int channel);
    [DllImport(Dll, CallingConvention = Cc)] public static extern byte SteamAPI_ISteamNetworkingMessages_AcceptSessionWithUser(nint self, nint identity);
    [DllImport(Dll, CallingConvention = Cc)] public static extern byte SteamAPI_ISteamNetworkingMessages_CloseSessionWithUser(nint self, nint identity);
    /// <summary>
    /// info and quickStatus point to native output buffers, and the return value is one of the
    /// Conn* states.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cc)] public static extern unsafe int SteamAPI_ISteamNetworkingMessages_GetSessionConnectionInfo(nint self, byte* identity, nint info, nint quickStatus);

    // SteamNetworkingMessage_t
    [DllImport(Dll, CallingConvention = Cc)] public static extern void SteamAPI_SteamNetworkingMessage_t_Release(nint message);

    // ISteamNetworkingSockets
    [DllImport(Dll, CallingConvention = Cc)] public static extern unsafe byte SteamAPI_ISteamNetworkingSockets_CreateSocketPair(nint self, uint* conn1, uint* conn2, byte useNetworkLoopback, byte* identity1, byte* identity2);
    /// <summary>
    /// A pair's two handles are connected to each other, so a message sent on conn1 is received on
    /// conn2.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cc)] public static extern unsafe int SteamAPI_ISteamNetworkingSockets_SendMessageToConnection(nint self, uint conn, byte* data, uint size, int flags, long* messageNumber);
    [DllImport(Dll, CallingConvention = Cc)] public static extern unsafe int SteamAPI_ISteamNetworkingSockets_ReceiveMessagesOnConnection(nint self, uint conn, nint* messages, int max);
    [DllImport(Dll, CallingConvention = Cc)] public static extern unsafe byte SteamAPI_ISteamNetworkingSockets_CloseConnection(nint self, uint conn, int reason, byte* debug, byte linger);

    /// <summary>
    /// Sequential layout matches the native struct. On x64, Param sits at offset 8 after the two
    /// ints, and ParamSize at 16. Callback holds one of the ids above, and Param points to
    /// ParamSize bytes of that callback's struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CallbackMsg
    {
        public int SteamUser;
        public int Callback;
        public nint Param;
        public int ParamSize;
    }

    /// <summary>
    /// Example: an identity whose first int is 16 returns the ulong at offset 8. Any other type
    /// returns 0, which doubles as "no SteamID".
    /// </summary>
    public static unsafe ulong IdentitySteamId(byte* identity)
    {
        // first int is the type
        if (*(int*)identity != IdentityTypeSteamId)
            return 0;
        return *(ulong*)(identity + 8);
    }

    /// <summary>
    /// The same, for an identity given as a native pointer, such as a callback's.
    /// </summary>
    public static unsafe ulong IdentitySteamId(nint identity) => IdentitySteamId((byte*)identity);

    public static unsafe void MakeIdentity(byte* buffer, ulong steamId)
    {
        // Clear runs before the SteamID is set, so no bytes from an earlier identity in the same
        // buffer remain.
        SteamAPI_SteamNetworkingIdentity_Clear(buffer);
        SteamAPI_SteamNetworkingIdentity_SetSteamID64(buffer, steamId);
    }

    public static byte[] Utf8(string s)
    {
        // The extra byte is never written and stays zero, which gives the NUL terminator the byte*
        // overloads expect. For example, "ab" becomes three bytes, the last one zero.
        var bytes = new byte[System.Text.Encoding.UTF8.GetByteCount(s) + 1];
        System.Text.Encoding.UTF8.GetBytes(s, 0, s.Length, bytes, 0);
        return bytes;
    }

    public static string FromUtf8(nint p)
    {
        // A zero pointer maps to null, not an empty string, so an absent value can be told apart
        // from an empty one.
        return p == nint.Zero ? null : Marshal.PtrToStringUTF8(p);
    }
}
