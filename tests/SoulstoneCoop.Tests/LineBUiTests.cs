// Line B's co-op panel on the main menu (src/Ui/CoopUi.cs): the Co-op tab, the Host, Join, Paste,
// Invite, Copy code and Disconnect buttons, the session options, the session banner, and the hold on
// the game's per-frame selection clear (GameLoopKeepSelectionPatch) while the panel is open.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Example;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using SoulstoneCoop.Steam;
using SoulstoneCoop.Ui;
using TMPro;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so the constructor and Dispose run around each
    /// one: every test starts with the host loaded and networking stopped, and ends with any
    /// session left and the main menu back.
    /// </summary>
    public class LineBUiTests : IDisposable
    {
        public LineBUiTests()
        {
            Host.Load();
            // Stopping here gives each test a role of None to start from, so the Host, Client and
            // None checks below see only what that test's own clicks did.
            NetworkManager.Stop();
        }

        public void Dispose()
        {
            // The session is left before the menu is reset, so the panel's session rows are torn
            // down while the panel still exists.
            LineBSession.Leave();
            Host.MainMenu();
        }

        /// <summary>
        /// The menu is returned for tests that then change its state or its fonts directly.
        /// </summary>
        private static MainMenuPanel OpenPanel()
        {
            var menu = CoopMenuScene.Open();
            CoopMenuScene.OpenPanel(menu);
            return menu;
        }

        /// <summary>
        /// Two frames let the button's handler and the panel's refresh run before the caller
        /// asserts on roles, texts or which rows are shown.
        /// </summary>
        private static void Click(string button)
        {
            StandInGame.Click(CoopMenuScene.PanelButton(button));
            Host.Frames(2);
        }

        /// <summary>Unfolds the panel's options with its Options button (they stay unfolded from an earlier menu).</summary>
        private static void OpenOptions()
        {
            // Clicking only when the box is hidden means a test gets the options shown whether or
            // not an earlier test left them open.
            if (!CoopMenuScene.Ui("CoopPanel/OptionsBox").activeSelf) Click("Options");
        }

        /// <summary>
        /// Passing true includes inactive children, so the field is found even while a session
        /// hides the address row; the first input field under the panel is the address box.
        /// </summary>
        private static TMP_InputField AddressBox() =>
            CoopMenuScene.Ui("CoopPanel").GetComponentInChildren<TMP_InputField>(true);

        [Fact]
        public void CoopTabOpensThePanel()
        {
            // Resetting the tab tries makes this menu add the tab again, so the "Co-op tab added"
            // line checked below comes from this test.
            CoopMenuScene.FreshTabTries();
            var menu = CoopMenuScene.Open();
            var tab = CoopMenuScene.CoopTab(menu);
            Assert.NotNull(tab);
            Assert.True(Host.Logged("[ui] Co-op tab added"));
            StandInGame.Click(tab);
            Host.Frames(2);
            Assert.True(CoopMenuScene.Ui("CoopPanel").activeSelf);
            Assert.True(Host.Logged("[ui] Panel opened"));
        }

        [Fact]
        public void CornerButtonIsTheWayInWhenTheTabCantBePlaced()
        {
            // This test works on the session's menu and its MainMenuPanel, not on a freshly opened
            // panel.
            var menu = LineBSession.Menu();
            // A menu bar without the History tab the Co-op tab copies: three tries, a second apart.
            var copy = CoopMenuScene.CoopTab(menu.MainMenuPanel);
            // A Co-op tab left from an earlier menu is removed first, or it would stand in for the
            // one this test expects never to be placed.
            if (copy != null) UnityEngine.Object.Destroy(copy);
            UnityEngine.Object.Destroy(menu.MainMenuPanel.HistoryButton.gameObject);
            // Unity's Destroy takes effect at the end of the frame, so the field is also set to
            // null to make the History tab missing right away.
            menu.MainMenuPanel.HistoryButton = null;
            CoopMenuScene.FreshTabTries();
            // Three and a half seconds let all three tries, a second apart, fail, so that the
            // corner button has been shown by the time it is checked.
            Host.Seconds(3.5f);
            var corner = CoopMenuScene.Ui("CoopButton");
            Assert.True(corner.activeSelf);
            StandInGame.Click(corner);
            Host.Frames(2);
            Assert.True(CoopMenuScene.Ui("CoopPanel").activeSelf);
        }

        [Fact]
        public void PanelClosesWhenTheMenuChangesState()
        {
            var menu = OpenPanel();
            // Any state other than the one the panel was opened in should close it within the two
            // frames that follow.
            menu.CurrentState = MainMenuState.CONTROLS;
            Host.Frames(2);
            Assert.False(CoopMenuScene.Ui("CoopPanel").activeSelf);
        }

        [Fact]
        public void WithoutTheGamesFrameTheStatusBoxIsDark()
        {
            OpenPanel();
            // No "Menu_Frame_NotTransparent" sprite in this game: the box is the dark fallback the
            // light status text reads on.
            Assert.Equal(new Color(0f, 0f, 0f, 0.4f), CoopMenuScene.Ui("CoopPanel/StatusBox").GetComponent<UnityEngine.UI.Image>().color);
        }

        [Fact]
        public void HostButtonHostsOnPort7777()
        {
            OpenPanel();
            Click("Host");
            Assert.True(Host.Logged("[ui] Host pressed."));
            Assert.Equal(NetRole.Host, NetworkManager.Role);
            Assert.Equal(NetStatus.Hosting, NetworkManager.Status);
            // The status text names the port the host listens on.
            Assert.Contains("7777", CoopMenuScene.Status());
            // In a session the address row gives way to the Disconnect row.
            Assert.False(CoopMenuScene.PanelButton("Join").activeInHierarchy);
            Assert.True(CoopMenuScene.PanelButton("Leave").activeInHierarchy);
        }

        [Fact]
        public void JoinButtonDialsTheAddressAndRemembersIt()
        {
            // Join writes the dialed address into the saved LastAddress setting, so the value is
            // saved here and put back in finally to keep it from leaking into later tests.
            string before = Plugin.LastAddress.Value;
            try
            {
                OpenPanel();
                AddressBox().text = " 127.0.0.7 ";
                Click("Join");
                Assert.True(Host.Logged("[ui] Join pressed: 127.0.0.7"));
                Assert.Equal(NetRole.Client, NetworkManager.Role);
                Assert.Equal("127.0.0.7", NetworkManager.TargetAddress);
                Assert.Equal("127.0.0.7", Plugin.LastAddress.Value);
            }
            finally { Plugin.LastAddress.Value = before; }
        }

        [Fact]
        public void JoinWithAnEmptyBoxDialsThisMachine()
        {
            string before = Plugin.LastAddress.Value;
            try
            {
                OpenPanel();
                // An empty box falls back to 127.0.0.1.
                AddressBox().text = "";
                Click("Join");
                Assert.Equal("127.0.0.1", NetworkManager.TargetAddress);
            }
            finally { Plugin.LastAddress.Value = before; }
        }

        [Fact]
        public void DisconnectButtonEndsTheSession()
        {
            OpenPanel();
            Click("Host");
            // Leave is the Disconnect button's name; once it is pressed the role is None and the
            // Join row is shown again.
            Click("Leave");
            Assert.True(Host.Logged("[ui] Disconnect pressed."));
            Assert.Equal(NetRole.None, NetworkManager.Role);
            Assert.True(CoopMenuScene.PanelButton("Join").activeInHierarchy);
        }

        [Fact]
        public void PastePutsTheClipboardsFirstWordInTheBox()
        {
            OpenPanel();
            NativeClipboard.Set("192.168.1.20 my host\r\nsecond line");
            Click("Paste");
            Assert.Equal("192.168.1.20", AddressBox().text);
            Assert.True(Host.Logged("[ui] Paste pressed: '192.168.1.20'"));
        }

        [Fact]
        public void PasteOfAnEmptyClipboardKeepsTheBoxAndSaysSo()
        {
            OpenPanel();
            AddressBox().text = "10.0.0.9";
            NativeClipboard.Set("   ");
            Click("Paste");
            Assert.Equal("10.0.0.9", AddressBox().text);
            Assert.True(Host.Logged("[session] Notice: "));
            Assert.True(CoopMenuScene.Ui("CoopBanner").activeSelf);
        }

        [Fact]
        public void PasteCutsALongWordTo64Characters()
        {
            OpenPanel();
            // 80 characters with no whitespace are cut to their first 64.
            NativeClipboard.Set(new string('7', 80));
            Click("Paste");
            Assert.Equal(new string('7', 64), AddressBox().text);
        }

        [Fact]
        public void InviteHostsASteamLobbyAndCopyCodeCopiesItsId()
        {
            OpenPanel();
            Click("Invite");
            Assert.True(Host.Logged("[ui] Invite pressed."));
            // The Steam lobby is made asynchronously, so Until polls for up to 10 s; the two
            // frames after it let the panel show the CopyCode row.
            Assert.True(LineBSession.Until(() => SteamLobby.State == SteamLobby.LobbyState.Hosting, 10f));
            Host.Frames(2);
            Assert.Equal(NetRole.Host, NetworkManager.Role);
            Assert.True(CoopMenuScene.PanelButton("CopyCode").activeInHierarchy);
            Click("CopyCode");
            // Copy code writes the lobby id in decimal, and the log says whether the clipboard
            // write worked.
            Assert.Equal(SteamLobby.LobbyId.ToString(), NativeClipboard.Get());
            Assert.True(Host.Logged($"[ui] Copy code pressed: {SteamLobby.LobbyId} (clipboard ok)"));
        }

        [Fact]
        public void JoinWithALobbyCodeJoinsThroughSteam()
        {
            string before = Plugin.LastAddress.Value;
            try
            {
                OpenPanel();
                // An all-digit code such as this 18-digit one is taken as a Steam lobby id rather
                // than an address, so no direct dial is made and the role does not become Client.
                AddressBox().text = "109775241234567890";
                Click("Join");
                Assert.True(Host.Logged("[steam] Joining lobby 109775241234567890"));
                Assert.NotEqual(NetRole.Client, NetworkManager.Role);
            }
            finally { Plugin.LastAddress.Value = before; }
        }

        [Fact]
        public void OptionButtonStepsItsSetting()
        {
            float before = Plugin.EnemyHealthBonus.Value;
            try
            {
                // Starting from 0, one press steps to 25, which the log shows as "+25%".
                Plugin.EnemyHealthBonus.Value = 0f;
                OpenPanel();
                OpenOptions();
                Click("opt.enemy_hp");
                Assert.Equal(25f, Plugin.EnemyHealthBonus.Value);
                Assert.True(Host.Logged("[ui] Option opt.enemy_hp -> +25%."));
            }
            finally { Plugin.EnemyHealthBonus.Value = before; }
        }

        [Fact]
        public void AValueOffTheStepsStartsOverAtTheFirstStep()
        {
            float before = Plugin.EnemyHealthBonus.Value;
            try
            {
                // 60 is not on the option's steps, so a press goes back to the first step, 0, and
                // does not go up to the next one.
                Plugin.EnemyHealthBonus.Value = 60f;
                OpenPanel();
                OpenOptions();
                Click("opt.enemy_hp");
                Assert.Equal(0f, Plugin.EnemyHealthBonus.Value);
            }
            finally { Plugin.EnemyHealthBonus.Value = before; }
        }

        [Fact]
        public void MaxPlayersStepsUpToEightThenWrapsToTwo()
        {
            int before = Plugin.MaxPlayers.Value;
            try
            {
                // 7 steps to 8, and a press at 8 wraps to 2.
                Plugin.MaxPlayers.Value = 7;
                OpenPanel();
                OpenOptions();
                Click("opt.max_players");
                Assert.Equal(8, Plugin.MaxPlayers.Value);
                Click("opt.max_players");
                Assert.Equal(2, Plugin.MaxPlayers.Value);
            }
            finally { Plugin.MaxPlayers.Value = before; }
        }

        [Fact]
        public void LobbyTypeCyclesPublicFriendsInvite()
        {
            var before = Plugin.LobbyType.Value;
            try
            {
                // Starting from Public, three presses go Public, FriendsOnly, InviteOnly and back
                // to Public.
                Plugin.LobbyType.Value = Plugin.SteamLobbyType.Public;
                OpenPanel();
                OpenOptions();
                Click("opt.lobby");
                Assert.Equal(Plugin.SteamLobbyType.FriendsOnly, Plugin.LobbyType.Value);
                Click("opt.lobby");
                Assert.Equal(Plugin.SteamLobbyType.InviteOnly, Plugin.LobbyType.Value);
                Click("opt.lobby");
                Assert.Equal(Plugin.SteamLobbyType.Public, Plugin.LobbyType.Value);
            }
            finally { Plugin.LobbyType.Value = before; }
        }

        [Fact]
        public void OwnOptionsStepTheirOwnSettings()
        {
            // These three settings belong to other parts of the mod, not to Plugin, so they are
            // saved and put back here one by one.
            bool pause = LevelUpPolicy.PauseOnLevelUp.Value, partners = LobbyPartners.Enabled.Value;
            float zoom = CameraZoom.ZoomOut.Value;
            try
            {
                LevelUpPolicy.PauseOnLevelUp.Value = true;
                // Pause starts on and zoom at 50, so one press each should give false and 0;
                // partners starts as it was left and is only checked for flipping.
                CameraZoom.ZoomOut.Value = 50f;
                OpenPanel();
                OpenOptions();
                Click("opt.levelup_pause");
                Click("opt.zoom_out");
                Click("opt.lobby_partners");
                Assert.False(LevelUpPolicy.PauseOnLevelUp.Value);
                Assert.Equal(0f, CameraZoom.ZoomOut.Value);
                Assert.Equal(!partners, LobbyPartners.Enabled.Value);
            }
            finally
            {
                LevelUpPolicy.PauseOnLevelUp.Value = pause;
                CameraZoom.ZoomOut.Value = zoom;
                LobbyPartners.Enabled.Value = partners;
            }
        }

        [Fact]
        public void ALanguageChangeGivesTheCoopTextsTheMenusNewFont()
        {
            string code = LocalizationManager.CurrentLanguageCode;
            try
            {
                var menu = OpenPanel();
                // The game's menu now draws its labels in another font (the new language's).
                var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
                font.name = "GameFontCyrillic";
                font.TryAddCharacters("АБВГДЕЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдежзийклмнопрстуфхцчшщъыьэюя");
                menu.FightButton.GetComponentInChildren<TextMeshProUGUI>().font = font;
                // Choosing "uk" when the language is already "ru" makes sure the code really
                // changes, which is what makes the panel pick up the font again.
                LocalizationManager.CurrentLanguageCode = code == "ru" ? "uk" : "ru";
                Host.Frames(2);
                Assert.True(Host.Logged("[ui] Font GameFontCyrillic for language en."));
                Assert.True(Host.Logged("[loc] Font GameFontCyrillic (co-op UI) can't draw"));   // the English texts
                // Passing true includes hidden rows, so every text in the panel has to have been
                // given the new font, not just the visible ones.
                Assert.All(CoopMenuScene.Ui("CoopPanel").GetComponentsInChildren<TextMeshProUGUI>(true), t => Assert.Same(font, t.font));
                Assert.Same(font, CoopMenuScene.Ui("CoopBanner").GetComponentInChildren<TextMeshProUGUI>(true).font);
            }
            finally
            {
                LocalizationManager.CurrentLanguageCode = code;
                // One frame after putting the language back lets the panel return to the old font
                // before the next test.
                Host.Frames(1);
            }
        }

        [Fact]
        public void PanelHoldsTheGamesSelectionClearWhileOpen()
        {
            bool before = Global.ForceCleanEventSystemSelectedObjectKeyboard;
            try
            {
                OpenPanel();
                // The game's update would clear the keyboard selection each frame while this flag
                // is set; the panel has to leave it set after two frames, which shows the clear
                // was held and not dropped.
                Global.ForceCleanEventSystemSelectedObjectKeyboard = true;
                Host.Frames(2);
                Assert.True(Host.Logged("[ui] Co-op panel open: holding the game's per-frame selection clear"));
                // Put back after the game's update.
                Assert.True(Global.ForceCleanEventSystemSelectedObjectKeyboard);
            }
            finally { Global.ForceCleanEventSystemSelectedObjectKeyboard = before; }
        }

        /// <summary>The clipboard of this process's window system (the stand-in's user32), as another program writes it.</summary>
        private static class NativeClipboard
        {
            /// <summary>
            /// Win32 clipboard and memory calls, declared here so tests can read and write the
            /// clipboard the way another program does, bypassing the mod's own code.
            /// </summary>
            [DllImport("user32.dll")] private static extern bool OpenClipboard(nint owner);
            [DllImport("user32.dll")] private static extern bool CloseClipboard();
            [DllImport("user32.dll")] private static extern bool EmptyClipboard();
            [DllImport("user32.dll")] private static extern nint SetClipboardData(uint format, nint mem);
            [DllImport("kernel32.dll")] private static extern nint GlobalAlloc(uint flags, UIntPtr bytes);

            [DllImport("user32.dll")] private static extern nint GetClipboardData(uint format);

            /// <summary>
            /// Get opens the clipboard with no owner window, reads the same text format Set writes,
            /// and reads it as a null-terminated UTF-16 string; it returns null when the clipboard
            /// has no data in that format.
            /// </summary>
            public static string Get()
            {
                OpenClipboard(0);
                var mem = GetClipboardData(13);
                var text = mem == 0 ? null : Marshal.PtrToStringUni(mem);
                CloseClipboard();
                return text;
            }

            /// <summary>
            /// Set empties the clipboard and then writes the text as UTF-16 with a terminator: "
            /// " becomes four chars and eight bytes. The memory is handed to SetClipboardData and
            /// not freed here.
            /// </summary>
            public static void Set(string text)
            {
                OpenClipboard(0);
                EmptyClipboard();
                var chars = (text + "\0").ToCharArray();
                var mem = GlobalAlloc(0x42, (UIntPtr)(chars.Length * 2));
                Marshal.Copy(chars, 0, mem, chars.Length);
                SetClipboardData(13, mem);
                CloseClipboard();
            }
        }
    }
}
