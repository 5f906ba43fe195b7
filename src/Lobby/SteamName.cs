using System.Runtime.InteropServices;

namespace SoulstoneCoop.Lobby;

internal static class SteamName
{
    private static string _cached;
    private static bool _failed;

    /// <summary>
    /// Bound by exact export names; these must exist in the loaded steam_api64 library.
    /// </summary>
    [DllImport("steam_api64", EntryPoint = "SteamAPI_SteamFriends_v017", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SteamAPI_SteamFriends_v017();

    /// <summary>
    /// Returns a native string pointer, not a managed string.
    /// </summary>
    [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamFriends_GetPersonaName", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SteamAPI_ISteamFriends_GetPersonaName(nint self);

    /// <summary>
    /// This user's Steam persona name, or null when Steam can't give one. A name once read is
    /// kept; after a failed call (no library, no export) Steam is not asked again.
    /// </summary>
    public static string TryGet()
    {
        if (_cached != null || _failed) return _cached;
        try
        {
            var friends = SteamAPI_SteamFriends_v017();
            if (friends == 0) return null;
            var p = SteamAPI_ISteamFriends_GetPersonaName(friends);
            var name = p == 0 ? null : Marshal.PtrToStringUTF8(p);
            // An empty name is not kept, so it is asked again once Steam has one.
            if (string.IsNullOrEmpty(name)) return null;
            _cached = name;
        }
        catch
        {
            _failed = true;
        }
        return _cached;
    }
}
