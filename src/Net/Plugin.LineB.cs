using BepInEx.Configuration;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using SoulstoneCoop.Ui;

namespace SoulstoneCoop
{
    public partial class Plugin
    {
        /// <summary>
        /// Called by Load with the plug-in's config: the line-B classes that bind their own entries.
        /// This part of Plugin sits with line B, so the line-A build, which leaves line B out, still
        /// compiles Load.
        /// </summary>
        partial void BindLineB(ConfigFile config)
        {
            // LevelUpPolicy also binds LevelUpOverlay's entries.
            LevelUpPolicy.Bind(config);
            LobbyPartners.Bind(config);
            CameraZoom.Bind(config);
            PartyHud.Bind(config);
        }
    }
}
