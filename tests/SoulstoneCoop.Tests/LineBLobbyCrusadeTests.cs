// Line B's Titan Hunt (Crusade) phase played together (src/Lobby/CrusadeSync.cs through the patches
// of CrusadeSyncPatches.cs): the host owns the portals, the map choice and the titan blood; clients ask,
// suggest and follow, and mirror the host's state. The plug-in plays one PC in a Crusade match; a raw
// LiteNetLib party (LineBWire) is the other.
using System.Linq;
using LiteNetLib.Utils;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class LineBLobbyCrusadeTests : LineBLobbyWireTests
    {
        /// <summary>
        /// The titan map id used across these tests; notices show it as Frost Titan.
        /// </summary>
        private const string Titan = "SurvivorsFrostTitan";
        /// <summary>
        /// Captured in a field initializer, which runs before the constructor body, so this holds
        /// the mode from before the constructor switches it.
        /// </summary>
        private readonly GameModes _mode = Global.SelectedGameMode;

        public LineBLobbyCrusadeTests()
        {
            // Every test here runs in CrusadeAugmentation mode; SelectedGameMode is global, so
            // Dispose puts the saved value back.
            Global.SelectedGameMode = GameModes.CrusadeAugmentation;
        }

        public override void Dispose()
        {
            // Runs the base cleanup first, then restores the game mode.
            base.Dispose();
            Global.SelectedGameMode = _mode;
        }

        /// <summary>
        /// Keeps packets whose first byte is the given event kind (PeekByte does not advance), then
        /// consumes that byte so callers read from the payload; ToList runs the Select once per
        /// call, so the kind byte is not skipped twice while the list is read.
        /// </summary>
        private System.Collections.Generic.List<NetDataReader> Crusade(byte kind) =>
            Wire.Of(PacketType.CrusadeEvent).Where(r => r.PeekByte() == kind).Select(r => { r.GetByte(); return r; }).ToList();

        /// <summary>
        /// Writes the event kind and then, if a writer is given, the payload; with no writer the
        /// packet is the kind alone, which is how the blood request is sent.
        /// </summary>
        private void SendCrusade(byte kind, System.Action<NetDataWriter> write = null) =>
            Wire.Packet(PacketType.CrusadeEvent, w => { w.Put(kind); write?.Invoke(w); });

        /// <summary>The crusade lobby's manager, its titan choice portal open.</summary>
        private static CrusadeLobbyGameManager CrusadeLobby()
        {
            var lobby = new GameObject("CrusadeLobbyGameManager").AddComponent<CrusadeLobbyGameManager>();
            // Run data with one titan blood, and a trigger object for the unstable portal.
            lobby._crusadeData = new CrusadeData { CurrentTitanBloodAmount = 1 };
            lobby.UnstablePortalTrigger = new GameObject("UnstablePortal");
            return lobby;
        }

        /// <summary>A crusade map's manager with its keys objective and run data.</summary>
        private static CrusadeGameManager CrusadeMap()
        {
            var map = new GameObject("CrusadeGameManager").AddComponent<CrusadeGameManager>();
            map._crusadeData = new CrusadeData { CurrentTitanBloodAmount = 1 };
            // Keys objective at 0 of 5 with titan blood 1; the host's state packet below sends
            // these as keys, total and vials.
            map.CollectKeyFragmentsObjective = new SimpleObjectiveWithProgression("Keys", 0, 5);
            return map;
        }

        /// <summary>The titan map panel with two options.</summary>
        private static CrusadeMapSelectionPanel TitanPanel(params string[] maps)
        {
            var panel = new GameObject("CrusadeMapSelection").AddComponent<CrusadeMapSelectionPanel>();
            // One item per id given, parented without keeping its world position and with MapId
            // set to the id; the tests pass one or two ids.
            foreach (var m in maps)
            {
                var item = new GameObject(m).AddComponent<CrusadeMapSelectionItem>();
                item.transform.SetParent(panel.transform, false);
                item.MapId = m;
                panel.Items.Add(item);
            }
            return panel;
        }

        // ---- Portals and the titan choice ------------------------------------------------------

        [Fact]
        public void AClientsTitanPortalAsksTheHost()
        {
            ClientOfWire();
            CrusadeLobby().OnPlayerEnterUnstablePortal();
            // Kind 7 is the titan choice request; its one-byte payload is 0 here.
            Assert.True(Wire.Until(() => Crusade(7).Count > 0), "the host was not asked");
            Assert.Equal(0, Crusade(7).Single().GetByte());
            Assert.True(Host.Logged("[crusade] Client: walked into the titan choice portal - asking the host."));
        }

        [Fact]
        public void TheHostOpensTheTitanChoiceAPartnerAskedFor()
        {
            HostWithGuest();
            CrusadeLobby();
            // The same kind 7 request with payload 0, now sent by the partner to a host that has a
            // crusade lobby.
            SendCrusade(7, w => w.Put((byte)0));
            Assert.True(Wire.Until(() => Host.Logged("[crusade] Host: Wire opened the titan choice.")));
            // Noticed looks for the notice key with its arguments; the partner is named Wire.
            Assert.True(Noticed("nt.titan_choice_by", ("name", "Wire")));
        }

        [Fact]
        public void TheHostsTitanLineupIsSentAndItsCloseToo()
        {
            HostWithGuest();
            var panel = TitanPanel(Titan, "SurvivorsStormTitan");
            // Filling the panel's options on the host sends kind 5: a count byte, then each map id
            // in panel order.
            panel.FillOptions();
            Assert.True(Wire.Until(() => Crusade(5).Count > 0), "no lineup");
            var r = Crusade(5).Single();
            Assert.Equal(2, r.GetByte());
            Assert.Equal(new[] { Titan, "SurvivorsStormTitan" }, new[] { r.GetString(), r.GetString() });
            panel.Close();
            Assert.True(Wire.Until(() => Crusade(5).Count > 1), "no close");
            // Closing the panel sends kind 5 again with a count of 0, the last kind 5 packet.
            Assert.Equal(0, Crusade(5).Last().GetByte());
        }

        [Fact]
        public void TheClientShowsTheHostsLineupOnItsPanel()
        {
            ClientOfWire();
            CrusadeMap();
            var panel = TitanPanel("SurvivorsAshTitan", "SurvivorsBoneTitan");
            // Kind 5 from the host with two ids; the client's panel, built with other titans, must
            // show the host's ids in the host's order.
            SendCrusade(5, w => { w.Put((byte)2); w.Put(Titan); w.Put("SurvivorsStormTitan"); });
            Assert.True(Wire.Until(() => panel.IsOpen && panel.Items[0].MapId == Titan), "our panel never showed the host's titans");
            Assert.Equal("SurvivorsStormTitan", panel.Items[1].MapId);
            Assert.True(Host.Logged($"[crusade] Client: the host's titans shown on our panel: {Titan}, SurvivorsStormTitan."));
        }

        [Fact]
        public void AClientsPickIsOnlyASuggestionToTheHost()
        {
            ClientOfWire();
            var panel = TitanPanel(Titan);
            // Pressing an item on a client sends kind 6 with the item's id instead of choosing
            // that titan.
            panel.Items[0].OnPressed();
            Assert.True(Wire.Until(() => Crusade(6).Count > 0), "no suggestion");
            Assert.Equal(Titan, Crusade(6).Single().GetString());
            // The notice gives the titan's display name, Frost Titan, rather than its id.
            Assert.True(Noticed("nt.titan_proposed", ("map", "Frost Titan")));
        }

        [Fact]
        public void TheHostHearsAPartnersSuggestion()
        {
            HostWithGuest();
            SendCrusade(6, w => w.Put(Titan));
            Assert.True(Wire.Until(() => Host.Logged($"[crusade] Host: Wire proposes {Titan}.")));
            Assert.True(Noticed("nt.titan_suggested", ("name", "Wire"), ("map", "Frost Titan")));
        }

        [Fact]
        public void OnlyTheHostRerolls()
        {
            ClientOfWire();
            TitanPanel(Titan).OnRerollPressed();
            // Reroll on a client raises a notice; nothing here checks what, if anything, is sent.
            Assert.True(Noticed("nt.titan_host_only"));
        }

        [Fact]
        public void TheHostsTitanChoiceTakesEveryoneThere()
        {
            HostWithGuest();
            CrusadeMap();
            // The titan scene is registered so LoadNextScene can load it.
            SceneManager.Register(Titan);
            var prepared = GameManagerUtil.InitialEndlessData;
            try
            {
                // The run data the game prepared for the next scene.
                GameManagerUtil.InitialEndlessData = new CrusadeData { CurrentTitanBloodAmount = 2 };
                GameManagerUtil.LoadNextScene(Titan, 0f, false);
            }
            finally { GameManagerUtil.InitialEndlessData = prepared; }
            Assert.True(Wire.Until(() => Crusade(0).Count > 0), "no go");
            // Kind 0 carries the map id, the final flag and the blood amount, in that order.
            var r = Crusade(0).Single();
            Assert.Equal(Titan, r.GetString());
            Assert.False(r.GetBool());
            Assert.Equal(2, r.GetInt());
            Assert.True(Host.Logged($"[crusade] Host: titan chosen - {Titan} (final False), clients follow."));
        }

        [Fact]
        public void TheClientFollowsTheHostsTitanFromTheMap()
        {
            ClientOfWire();
            CrusadeMap();
            SceneManager.Register(Titan);
            // Kind 0 as a client receives it: map id, final false, blood 3, then two more bools,
            // both false.
            SendCrusade(0, w => { w.Put(Titan); w.Put(false); w.Put(3); w.Put(false); w.Put(false); });
            // The client loads the host's titan scene itself.
            Assert.True(Wire.Until(() => SceneManager.GetActiveScene().name == Titan), "the client never followed");
            Assert.True(Host.Logged($"[crusade] Client: host chose {Titan} (final False) - following."));
            Assert.True(Host.Logged($"[crusade] Client: going to {Titan} from the map"));
        }

        [Fact]
        public void ClientsLeaveTheTitansToTheHost()
        {
            ClientOfWire();
            var map = CrusadeMap();
            map.SpawnMapBosses();
            // On a client the boss spawn returns null and SpawnMapBosses is blocked, and both are
            // logged.
            Assert.Null(map.SpawnCrusadeBoss("Titan", Vector3.zero, Quaternion.identity, 1, 1, 1));
            Assert.True(Host.Logged("[spawn] Client: blocked CrusadeGameManager.SpawnMapBosses()."));
            Assert.True(Host.Logged("[spawn] Client: blocked CrusadeGameManager.SpawnCrusadeBoss()."));
        }

        // ---- The host's state and the titan blood ----------------------------------------------

        [Fact]
        public void TheHostsCrusadeStateGoesToThePartner()
        {
            HostWithGuest();
            var map = CrusadeMap();
            map.CollectKeyFragmentsObjective.Current = 2;
            map.EnabledPortal = true;
            // Kind 2 is the state packet, led by the keys count; the test waits for one carrying 2
            // and reads the last such packet.
            Assert.True(Wire.Until(() => Crusade(2).Any(r => r.PeekInt() == 2)), "no state with the keys");
            var s = Crusade(2).Last(x => x.PeekInt() == 2);
            // Keys 2, total 5 and vials 1, the last being the map's titan blood.
            Assert.Equal((2, 5, 1), (s.GetInt(), s.GetInt(), s.GetInt()));
        }

        [Fact]
        public void TheClientMirrorsTheHostsKeysAndExitPortal()
        {
            ClientOfWire();
            var map = CrusadeMap();
            SendCrusade(2, w =>
            {
                w.Put(3); w.Put(5); w.Put(2);                       // keys, total, vials
                w.Put((byte)255); w.Put((byte)255); w.Put(false);   // door, boss room, blood taken
                w.Put((byte)0); w.Put(false); w.Put((byte)0);       // runes, primordial, sigils
                w.Put(true); w.Put(false); w.Put(false); w.Put(false); // portal, home, final killed, blood out
                w.Put(0f); w.Put(0f); w.Put(0f);
            });
            // The portal flag in the payload opens the client's exit portal.
            Assert.True(Wire.Until(() => map.EnabledPortal), "the exit portal stayed shut");
            Assert.Equal(3, map.CollectKeyFragmentsObjective.Current);
            // Vials 2 from the host overwrite the map's titan blood of 1.
            Assert.Equal(2, map._crusadeData.CurrentTitanBloodAmount);
            Assert.True(Host.Logged("[crusade] Client: the host's exit portal opened here too."));
        }

        [Fact]
        public void AClientTouchingTheBloodAsksTheHost()
        {
            ClientOfWire();
            var map = CrusadeMap();
            map.OnTitanBloodCollected();
            // A client touching the blood does not take it locally; it sends kind 4 to the host
            // instead.
            Assert.False(map._hasCollectedTitanBlood);
            Assert.True(Wire.Until(() => Crusade(4).Count > 0), "the host was not asked");
        }

        [Fact]
        public void TheHostGrantsTheBloodToEveryone()
        {
            HostWithGuest();
            var map = CrusadeMap();
            // The host's blood amount, which the grant must carry to the partner.
            map._crusadeData.CurrentTitanBloodAmount = 3;
            // Kind 4 with no payload is the partner's request for the blood.
            SendCrusade(4);
            Assert.True(Wire.Until(() => Crusade(3).Count > 0), "the blood never reached the partner");
            Assert.True(map._hasCollectedTitanBlood);
            // The host marks the blood as taken and sends kind 3 with its amount, 3.
            Assert.Equal(3, Crusade(3).Single().GetInt());
        }

        [Fact]
        public void TheClientTakesTheBloodTheHostGranted()
        {
            ClientOfWire();
            var map = CrusadeMap();
            // Kind 3 with amount 3, as the host grants it.
            SendCrusade(3, w => w.Put(3));
            Assert.True(Wire.Until(() => map._hasCollectedTitanBlood), "no blood");
            // The granted amount replaces the map's own 1.
            Assert.Equal(3, map._crusadeData.CurrentTitanBloodAmount);
            Assert.True(Host.Logged("[crusade] Client: titan blood collected (host)"));
        }
    }
}
