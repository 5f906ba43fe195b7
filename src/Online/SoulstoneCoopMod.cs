namespace SoulstoneCoop.Online;

// The mod as the Online files name it in their reports.
internal static class SoulstoneCoopMod
{
    // The plug-in's version, the one BepInEx shows (PluginInfo); OnlineLog's header carries it.
    internal const string ModVersion = PluginInfo.PLUGIN_VERSION;
}
