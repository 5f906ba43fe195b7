using HarmonyLib;

namespace SoulstoneCoop.Steam;

/// <summary>
/// Prefix for <c>SteamAPI.RunCallbacks</c> so the callback queue is pumped by us.
///
/// Returning <c>false</c> skips the original when <see cref="SteamCallbacks.RunFrame"/> drained
/// the queue; otherwise the original runs. It is the one pump for both lines of the mod: the
/// Online rooms (Plugin.Load applies it as "online.dispatch") and the Steam lobby and transport
/// register their handlers with <see cref="SteamCallbacks"/>.
/// </summary>
[HarmonyPatch(typeof(Steamworks.SteamAPI), nameof(Steamworks.SteamAPI.RunCallbacks))]
internal static class SteamRunCallbacksPatch
{
    /// <summary>Pumps the queue; on an unexpected error the original is skipped as well.</summary>
    public static bool Prefix()
    {
        try
        {
            // True from RunFrame means the queue was drained, so returning false skips the game's
            // RunCallbacks; otherwise the original pumps it.
            return !SteamCallbacks.RunFrame();
        }
        catch (System.Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][steam] RunCallbacks prefix: {e}");
            return false;
        }
    }
}
