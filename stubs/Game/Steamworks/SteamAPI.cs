// Stand-in for SteamAPI of the game's Steamworks wrapper (Assembly-CSharp, namespace Steamworks): the
// per-frame callback pump the plug-in patches. Here there is nothing to pump.
namespace Steamworks
{
    public static class SteamAPI
    {
        public static void RunCallbacks() { }
    }
}
