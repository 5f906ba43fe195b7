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
}
