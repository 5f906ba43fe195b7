// The sessions of the line-B lobby tests: the plug-in in this process at the line-B main menu (the
// game's menu scene) or in a match, as host or client, with a raw LiteNetLib party (LineBWire) as
// the other PC; and what that party sends as a host (the host's run start, its portal).
using System.Linq;
using Example;
using LiteNetLib.Utils;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public abstract class LineBLobbyWireTests : LineBWireTests
    {
        public override void Dispose()
        {
            // A load the test left going ends as the game ends it: in the next match.
            if (CoopSession.LocalLoading) StandInGame.StartMatch();
            LineBSession.Leave();
            base.Dispose();
        }

        /// <summary>The plug-in hosts at the line-B menu; the wire joined it, said hello ("Wire") and its place.</summary>
        protected void HostAtMenu(LobbyPlace place = LobbyPlace.Menu)
        {
            LineBSession.Menu();
            NetworkManager.StartHost();
            Wire = LineBWire.Guest();
            Assert.True(Wire.Until(() => Wire.Connected && Players.IsPresent(1)), "the guest never connected");
            Wire.Hello();
            Wire.Place(place);
            Assert.True(Wire.Until(() => CoopSession.Get(1)?.Info.Known == true && CoopSession.Get(1).Place == place), "the host never heard the guest");
        }

        /// <summary>The wire hosts; the plug-in, at the line-B menu, joined it as slot 1 and heard its hello ("Hoster") and place.</summary>
        protected void ClientAtMenu(LobbyPlace hostPlace = LobbyPlace.Menu)
        {
            LineBSession.Menu();
            Wire = LineBWire.Hosting();
            NetworkManager.StartClient(LineBSession.Loopback);
            Assert.True(Wire.Until(() => Wire.Connected && NetworkManager.HasPeer && Players.MySlot == 1), "the client never got in");
            Wire.Hello("Hoster");
            Wire.Place(hostPlace);
            Assert.True(Wire.Until(() => CoopSession.Host?.Info.Known == true && CoopSession.Host.Place == hostPlace), "the client never heard the host");
        }

        /// <summary>The menu's map page of the normal mode with a map chosen.</summary>
        protected static MapSelectionSurvivorsScreenPanel MapPage(string map = StandInGame.MapId)
        {
            var page = new GameObject("MapSelectionSurvivors").AddComponent<MapSelectionSurvivorsScreenPanel>();
            page.IsAvailable = true;
            page.LevelSelectionModule = page.gameObject.AddComponent<LevelSelectionModule>();
            var item = new GameObject(map).AddComponent<LevelSelectionMapItem>();
            item.transform.SetParent(page.transform, false);
            item.MapId = map;
            item.OnSelectPressed();
            return page;
        }

        /// <summary>
        /// A co-op run started the game's way: the plug-in hosts at the menu with the wire in it,
        /// presses Fight on the map page, its match starts, and the wire comes into the run too.
        /// </summary>
        protected Entity HostRunFromFight()
        {
            HostAtMenu();
            Assert.True(MapPage().OnFightPressed());
            var p1 = StandInGame.StartMatch();
            Wire.Place(LobbyPlace.InRun);
            Assert.True(Wire.Until(() => CoopSession.InRun(1)), "the guest never came into the run");
            return p1;
        }

        /// <summary>The host's run start as RunSync writes it (scene, mode, mastery, affixes, crusade).</summary>
        protected void SendRunStart(string scene, GameModes mode, params string[] affixes) =>
            Wire.Packet(PacketType.RunStart, w => WriteRun(w, scene, mode, affixes));

        protected static void WriteRun(NetDataWriter w, string scene, GameModes mode, params string[] affixes)
        {
            w.Put(scene);
            w.Put((byte)mode);
            w.Put(0);
            w.Put(0);
            w.Put(mode == GameModes.Mastery);
            w.Put((ushort)affixes.Length);
            foreach (var a in affixes) w.Put(a);
            w.Put(0);
            w.Put(0);
            w.Put(false);
        }

        /// <summary>The scene of the last run start the wire got, and its mode and affixes.</summary>
        protected (string Scene, GameModes Mode, string[] Affixes) LastRunStart()
        {
            var r = Wire.Of(PacketType.RunStart).Last();
            string scene = r.GetString();
            var mode = (GameModes)r.GetByte();
            r.GetInt(); r.GetInt(); r.GetBool();
            var affixes = Enumerable.Range(0, r.GetUShort()).Select(_ => r.GetString()).ToArray();
            return (scene, mode, affixes);
        }

        /// <summary>A notice of the session was written to the log with this text (its English form).</summary>
        protected static bool Noticed(string key, params (string, object)[] args) =>
            Host.Logged("[session] Notice: " + Ui.Loc.Plain(Ui.Loc.Msg(key, args)));
    }
}
