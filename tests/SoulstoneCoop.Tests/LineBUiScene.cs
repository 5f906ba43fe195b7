// The game's part for line B's interface tests: the line-B main menu (LineBSession), the objects the
// co-op canvas builds, the match's level-up popup, and the partner's hello and packets sent through
// the raw LiteNetLib party (LineBWire).
using System;
using System.Linq;
using Example;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoulstoneCoop.Tests
{
    /// <summary>The game's main menu with its menu manager and top bar, and the co-op canvas on it.</summary>
    internal static class CoopMenuScene
    {
        /// <summary>
        /// A fresh line-B main menu (LineBSession.Menu: the menu scene with its top bar, MenuManager
        /// and Steam up). Frames run until the co-op interface has put its way in there: the Co-op
        /// tab, or the corner button once the tab could not be placed (at most 3 s; the tab is
        /// tried again once a second after the last menu's went with its scene).
        /// </summary>
        public static MainMenuPanel Open()
        {
            var panel = LineBSession.Menu().MainMenuPanel;
            for (int i = 0; i < 180 && WayIn(panel) == null; i++) Host.Frames(1);
            Host.Frames(1);
            return panel;
        }

        /// <summary>
        /// Gives the co-op interface its three tries at the tab again, as at the game's start: each
        /// second it spent earlier in this process on a menu whose bar had no History tab to copy
        /// counted as a failed try, and after three it stops trying for good.
        /// </summary>
        public static void FreshTabTries()
        {
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
            typeof(SoulstoneCoop.Ui.CoopUi).GetField("_tabFailures", flags).SetValue(null, 0);
            typeof(SoulstoneCoop.Ui.CoopUi).GetField("_tabRetryTimer", flags).SetValue(null, 0f);
        }

        private static GameObject WayIn(MainMenuPanel panel) =>
            CoopTab(panel) ?? (Ui("CoopButton") is { activeSelf: true } corner ? corner : null);

        /// <summary>The plug-in's Co-op tab on the bar, once it is there.</summary>
        public static GameObject CoopTab(MainMenuPanel panel) =>
            panel.HistoryButton.transform.parent.Find("Coop-Button")?.gameObject;

        /// <summary>An object of the co-op canvas by its name (a path under the canvas), or null.</summary>
        public static GameObject Ui(string path)
        {
            var root = GameObject.Find("SoulstoneCoop_UI");
            return root != null ? root.transform.Find(path)?.gameObject : null;
        }

        /// <summary>A button of the open co-op panel by its object name, anywhere in the panel.</summary>
        public static GameObject PanelButton(string name)
        {
            var panel = Ui("CoopPanel");
            return panel?.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.gameObject.name == name)?.gameObject;
        }

        /// <summary>The text of the co-op panel's status box.</summary>
        public static string Status() =>
            Ui("CoopPanel")?.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault(t => t.gameObject.name == "Status")?.text;

        /// <summary>
        /// Clicks the Co-op tab (or the corner button) once it is there and runs a frame, so the
        /// panel is open (a panel left open by a menu of a moment ago is open already).
        /// </summary>
        public static void OpenPanel(MainMenuPanel panel)
        {
            if (Ui("CoopPanel") is { activeSelf: true }) return;
            for (int i = 0; i < 180 && WayIn(panel) == null; i++) Host.Frames(1);
            StandInGame.Click(WayIn(panel));
            Host.Frames(2);
        }
    }

    /// <summary>
    /// What the partner's PC (LineBWire, a raw LiteNetLib party of this process) sends in these
    /// tests besides its own packets: a hello naming its hero, and waiting for the plug-in's
    /// welcome.
    /// </summary>
    internal static class PartnerWire
    {
        /// <summary>A guest that joined the plug-in's IP host: its welcome has arrived.</summary>
        public static LineBWire Join()
        {
            var w = LineBWire.Guest();
            if (!w.Until(() => w.Of(PacketType.Welcome).Count > 0, 10f))
                throw new InvalidOperationException("The plug-in's host never welcomed the partner.");
            return w;
        }

        /// <summary>The partner's hello: its name and its hero, as a PC sends it on connecting.</summary>
        public static void HelloAs(this LineBWire w, string name, CharactersType hero, string weapon = "", string skin = "", short prestige = -1)
        {
            var info = new PlayerInfo
            {
                Known = true, Name = name, CharacterId = (byte)hero, CharacterName = hero.ToString(),
                WeaponId = weapon, SkinId = skin, ModVersion = Plugin.HandshakeVersion, Prestige = prestige,
            };
            w.Send(DeliveryMethod.ReliableOrdered, x => { x.Put((byte)PacketType.Hello); info.Write(x); });
        }

        /// <summary>Sends a packet: its type, then whatever the writer puts.</summary>
        public static void Packet(this LineBWire w, PacketType type, Action<NetDataWriter> write = null) =>
            w.Send(DeliveryMethod.ReliableOrdered, x => { x.Put((byte)type); write?.Invoke(x); });
    }

    /// <summary>
    /// The match's level-up popup (the game's, on its own canvas) dealing three option cards with
    /// their rewards, and the game's per-frame update of the panel.
    /// </summary>
    internal static class LevelUpPopup
    {
        public static LevelUpPanelManager Build()
        {
            var panel = GameManagerUtil.GameplayUIManager.LevelUpPanel;
            var popup = panel.PowerUpAnimation.transform;
            panel.Items.Clear();
            panel.PowerUpList.Clear();
            for (int i = 0; i < 3; i++)
            {
                var card = StandInGame.Rect("Card" + (i + 1), popup, new Vector2(-500f + 500f * i, 0f), new Vector2(400f, 500f));
                var item = card.gameObject.AddComponent<LevelUpPanelItem>();
                item.Button = card.gameObject.AddComponent<Button>();
                panel.Items.Add(item);
                var reward = ScriptableObject.CreateInstance<PowerUpData>();
                reward.Id = "Reward" + (i + 1);
                panel.PowerUpList.Add(reward);
            }
            StandInGame.LevelUpUpdates();
            return panel;
        }

        /// <summary>The game closes the popup, and it has faded out: its animation group is back at nothing.</summary>
        public static void Hide(LevelUpPanelManager panel)
        {
            panel.ForceClosePopUp();
            panel.PowerUpAnimation.CurrentTime = 0f;
        }

        /// <summary>The game opens the popup, and it has faded in: its animation group reached full visibility.</summary>
        public static void Show(LevelUpPanelManager panel)
        {
            panel.OpenPopup();
            panel.PowerUpAnimation.CurrentTime = 1f;
        }
    }
}
