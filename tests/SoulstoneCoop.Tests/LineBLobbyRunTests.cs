// Line B's runs started together (src/Lobby/RunSync.cs through the Fight and Restart patches of
// TransitionState.cs): the host's Fight sends the run, the client follows it (with the host's
// affixes for the run), the refusals, the mid-run rejoin, the shared end-screen restart and the
// hold for a partner still loading. The plug-in runs in this process; a raw LiteNetLib party
// (LineBWire) is the other PC.
using System.Linq;
using Example;
using LiteNetLib.Utils;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Drives run starts through the game's own Fight and Restart handlers and through RunStart,
    /// RunStartRefused and PortalTransition packets the wire peer sends. It then checks what the
    /// peer captured, the active scene, CoopSession.LocalPlace, the profile's affix lists, notices
    /// and log lines. The guard tests expect OnFightPressed to return true when the game may go on
    /// and false when the plug-in holds it back, and an end screen's RequestedGoToMenu to stay
    /// false when a restart is refused. Tests that touch the game mode, map collection or config
    /// flags put the old values back afterwards.
    /// </summary>
    public class LineBLobbyRunTests : LineBLobbyWireTests
    {
        /// <summary>
        /// Captured when xUnit builds the per-test object, and put back in Dispose after the base
        /// teardown.
        /// </summary>
        private readonly GameModes _mode = Global.SelectedGameMode;

        public override void Dispose()
        {
            base.Dispose();
            Global.SelectedGameMode = _mode;
        }

        /// <summary>The save's progress: this map, with the affixes chosen there (the save's own comes back after the test).</summary>
        private static PlayerProfileMapProgressionData Progress(string map, params string[] affixes)
        {
            // A single progress entry for the given map, holding the given affixes in order.
            var data = new PlayerProfileMapProgressionData { MapId = map };
            foreach (var a in affixes) data.SelectedAffixes.Add(a);
            // Replaces the profile's whole progression, so this entry is the only one the plug-in
            // can find for any map.
            Global.PlayerProfile.MapProgression = new PlayerProfileMapProgression();
            Global.PlayerProfile.MapProgression.MapProgression.Add(data);
            // Returned so that tests can watch SelectedAffixes and AffixesDisabled change as the
            // run loads and the match starts.
            return data;
        }

        // ---- The host's Fight ------------------------------------------------------------------

        [Fact]
        public void TheHostsFightSendsTheRunToThePartner()
        {
            // Set before the Fight so the RunStart is expected to carry Survivors as its mode.
            Global.SelectedGameMode = GameModes.Survivors;
            HostAtMenu();
            // True means the game's own Fight goes on; the plug-in sends RunStart as it does.
            Assert.True(MapPage().OnFightPressed());
            Assert.True(Wire.Until(() => Wire.Of(PacketType.RunStart).Count > 0), "no run start");
            var run = LastRunStart();
            Assert.Equal(StandInGame.MapId, run.Scene);
            Assert.Equal(GameModes.Survivors, run.Mode);
            // The host marks itself as Loading as soon as it sends the run.
            Assert.Equal(LobbyPlace.Loading, CoopSession.LocalPlace);
            Assert.True(Host.Logged($"[run] Host: RunStart sent: scene={StandInGame.MapId} mode=Survivors"));
        }

        [Fact]
        public void AMasteryRunCarriesTheHostsAffixes()
        {
            Global.SelectedGameMode = GameModes.Mastery;
            // The entry's affixes, "Haste" then "Plague", are the host's choice for the mastery
            // map.
            Progress("MasteryMap", "Haste", "Plague");
            HostAtMenu();
            // The mastery page is built by hand: available, and pointing at the same map as the
            // progress entry, so that its Fight reads those affixes.
            var page = new GameObject("MapSelectionMastery").AddComponent<MapSelectionMasteryScreenPanel>();
            page.IsAvailable = true;
            page._masteryConfig = ScriptableObject.CreateInstance<MasteryConfigSO>();
            page._masteryConfig.MasteryMapId = "MasteryMap";
            Assert.True(page.OnFightPressed());
            Assert.True(Wire.Until(() => Wire.Of(PacketType.RunStart).Count > 0), "no run start");
            var run = LastRunStart();
            Assert.Equal(("MasteryMap", GameModes.Mastery), (run.Scene, run.Mode));
            // The affixes arrive in the order they were chosen.
            Assert.Equal(new[] { "Haste", "Plague" }, run.Affixes);
        }

        [Fact]
        public void TheHostsFightTakesThePartnersGameIntoTheSameRun()
        {
            // Two plug-ins: this PC hosts, the other PC joined it from its menu.
            Global.SelectedGameMode = GameModes.Survivors;
            LineBSession.Menu();
            NetworkManager.StartHost();
            // A second real plug-in process is launched and connects over loopback to this host.
            using var partner = new LineBPeer("--connect", LineBSession.Loopback);
            // The Fight is pressed only once the partner's hello is known and it reports Menu,
            // since a partner outside the menu blocks it, as the next test shows.
            Assert.True(LineBSession.Until(() => CoopSession.Get(1)?.Info.Known == true && CoopSession.Get(1).Place == LobbyPlace.Menu), "the partner never arrived");
            Assert.True(MapPage().OnFightPressed());
            // Starting the local match is what the partner's "inrun" state is then checked
            // against.
            StandInGame.StartMatch();
            var state = partner.StateWhen(s => LineBGame.Value(s, "inrun") == "True");
            Assert.Equal("True", LineBGame.Value(state, "inrun"));
            Assert.NotNull(partner.WaitFor($"[run] Client: ChangeScene({StandInGame.MapId}) mode=Survivors."));
        }

        [Fact]
        public void TheHostWaitsForAPartnerWhoIsNotBackInTheMenu()
        {
            // The guest reports InRun, so the host must refuse the Fight.
            HostAtMenu(LobbyPlace.InRun);
            Assert.False(MapPage().OnFightPressed());
            // The 0.1-second wait gives any RunStart time to arrive before checking that none did.
            Wire.Run(0.1f);
            Assert.Empty(Wire.Of(PacketType.RunStart));
            // The notice lists the partners not yet back, here the peer's name.
            Assert.True(Noticed("nt.not_back", ("names", "Wire")));
        }

        [Fact]
        public void AClientsOwnFightIsRefused()
        {
            ClientAtMenu();
            // A client may not start a run; its Fight is refused and the menu scene stays active.
            Assert.False(MapPage().OnFightPressed());
            Assert.True(Noticed("st.wait_host"));
            Assert.Equal(CoopSession.MenuScene, SceneManager.GetActiveScene().name);
        }

        // ---- The client follows ----------------------------------------------------------------

        [Fact]
        public void TheClientFollowsTheHostsRunStart()
        {
            ClientAtMenu();
            SendRunStart(StandInGame.MapId, GameModes.Survivors);
            Assert.True(Wire.Until(() => SceneManager.GetActiveScene().name == StandInGame.MapId), "the client stayed in the menu");
            Assert.Equal(GameModes.Survivors, Global.SelectedGameMode);
            Assert.Equal(LobbyPlace.Loading, CoopSession.LocalPlace);
            Assert.True(Host.Logged($"[run] Client: ChangeScene({StandInGame.MapId}) mode=Survivors."));
            // The client reports its Loading place to the host as a LobbyState packet.
            Assert.True(Wire.Until(() => Wire.Of(PacketType.LobbyState).Any(r => r.GetByte() == (byte)LobbyPlace.Loading)), "the host never heard we are loading");
        }

        [Fact]
        public void TheClientPlaysTheHostsAffixesAndGetsItsOwnBackWhenTheMatchStarts()
        {
            // The map collection is saved and restored in finally, since the test replaces it.
            var maps = Global.MapCollection;
            try
            {
                Global.MapCollection = ScriptableObject.CreateInstance<MapCollectionSO>();
                Global.MapCollection.Maps.Add(new MapDefinition { MapId = StandInGame.MapId });
                // "Gloom" is the client's own affix for this map, which the host's run must hide
                // for the run and give back afterwards.
                var own = Progress(StandInGame.MapId, "Gloom");
                ClientAtMenu();
                // The host's run carries two affixes; while loading, the client's entry holds the
                // host's pair in place of its own.
                SendRunStart(StandInGame.MapId, GameModes.Mastery, "Haste", "Plague");
                Assert.True(Wire.Until(() => SceneManager.GetActiveScene().name == StandInGame.MapId), "the client stayed in the menu");
                Assert.Equal(new[] { "Haste", "Plague" }, own.SelectedAffixes.ToArray());
                // The host sent affixes, so affixes stay switched on.
                Assert.False(own.AffixesDisabled);

                // At match start the client's own single affix comes back, which the log reports
                // as a count of 1.
                StandInGame.StartMatch();
                Assert.Equal(new[] { "Gloom" }, own.SelectedAffixes.ToArray());
                Assert.True(Host.Logged("[run] Client: own affixes restored (1)."));
            }
            finally { Global.MapCollection = maps; }
        }

        [Fact]
        public void AHostWithoutAffixesSwitchesTheClientsOffForTheRun()
        {
            var maps = Global.MapCollection;
            try
            {
                // The collection is set to null for this run; the client still loads the scene.
                Global.MapCollection = null;
                var own = Progress(StandInGame.MapId, "Gloom");
                ClientAtMenu();
                // A Mastery run with no affixes switches the client's affixes off and empties its
                // list until the match starts, when both are restored.
                SendRunStart(StandInGame.MapId, GameModes.Mastery);
                Assert.True(Wire.Until(() => SceneManager.GetActiveScene().name == StandInGame.MapId), "the client stayed in the menu");
                Assert.True(own.AffixesDisabled);
                Assert.Empty(own.SelectedAffixes);
                StandInGame.StartMatch();
                Assert.False(own.AffixesDisabled);
                Assert.Equal(new[] { "Gloom" }, own.SelectedAffixes.ToArray());
            }
            finally { Global.MapCollection = maps; }
        }

        [Fact]
        public void AClientThatCantLoadTheRunTellsTheHostWhy()
        {
            ClientAtMenu();
            SendRunStart("NoSuchMap", GameModes.Survivors);
            Assert.True(Wire.Until(() => Wire.Of(PacketType.RunStartRefused).Count > 0), "no refusal");
            // The refusal packet carries one string: the client's localized reason.
            string why = Wire.Of(PacketType.RunStartRefused).Single().GetString();
            // Both sides are reduced with Ui.Loc.Plain, so only the text is compared and not its
            // formatting.
            Assert.Equal(Ui.Loc.Plain(Ui.Loc.Msg("why.no_scene", ("map", "NoSuchMap"))), Ui.Loc.Plain(why));
            Assert.True(Noticed("nt.cant_join_run", ("reason", why)));
            // A failed load leaves the client in the menu scene.
            Assert.Equal(CoopSession.MenuScene, SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void TheHostHearsWhyAPartnerRefusedTheRun()
        {
            HostAtMenu();
            // The guest in slot 1 refuses with a free-text reason, which the host logs and shows
            // together with the guest's name.
            Wire.Packet(PacketType.RunStartRefused, w => w.Put("no map here"));
            Assert.True(Wire.Until(() => Host.Logged("[run] Host: slot 1 refused the run: no map here")));
            Assert.True(Noticed("nt.refused_run", ("name", "Wire"), ("reason", "no map here")));
        }

        // ---- Rejoining mid-run -----------------------------------------------------------------

        /// <summary>The plug-in hosts alone, starts a run from the map page and is in its match.</summary>
        private void HostStartsAloneThenAPartnerComes()
        {
            Global.SelectedGameMode = GameModes.Survivors;
            // The host starts and enters its match with no one connected, so the run exists before
            // any guest does.
            LineBSession.Menu();
            NetworkManager.StartHost();
            Assert.True(MapPage().OnFightPressed());
            StandInGame.StartMatch();
            // Slot 1 is the first guest to connect.
            Wire = LineBWire.Guest();
            Assert.True(Wire.Until(() => Wire.Connected && Players.IsPresent(1)), "the guest never connected");
            Wire.Hello();
            // The latecomer says hello and reports Menu, like a player who has just launched the
            // game.
            Wire.Place(LobbyPlace.Menu);
        }

        [Fact]
        public void APartnerWhoConnectsMidRunIsSentIntoIt()
        {
            HostStartsAloneThenAPartnerComes();
            // The host resends the current run to a guest that joins while the host is in a match.
            Assert.True(Wire.Until(() => Wire.Of(PacketType.RunStart).Count > 0), "no run start for the latecomer");
            Assert.Equal(StandInGame.MapId, LastRunStart().Scene);
            Assert.True(Noticed("nt.arrived", ("name", "Wire")));
            Assert.True(Host.Logged("[run] Host: slot 1 connected mid-run - RunStart resent"));
            // Once only.
            Wire.Run(0.3f);
            Assert.Single(Wire.Of(PacketType.RunStart));
        }

        [Fact]
        public void WithRejoinOffAPartnerWhoConnectsMidRunWaitsForTheNextRun()
        {
            // AllowRejoin is a shared config entry, so it is saved here and restored in finally.
            bool before = Plugin.AllowRejoin.Value;
            try
            {
                Plugin.AllowRejoin.Value = false;
                HostStartsAloneThenAPartnerComes();
                // Waiting for the hello gives the host its chance to resend before the check that
                // it did not.
                Assert.True(Wire.Until(() => CoopSession.Get(1)?.Info.Known == true));
                Wire.Run(0.3f);
                Assert.Empty(Wire.Of(PacketType.RunStart));
            }
            finally { Plugin.AllowRejoin.Value = before; }
        }

        // ---- The end screen's restart ----------------------------------------------------------

        private static EndGamePanelManager EndScreen()
        {
            // The match stats name the map that a restart replays.
            GameManagerUtil.MatchStats = new MatchStats { MapId = StandInGame.MapId };
            return new GameObject("EndGamePanel").AddComponent<EndGamePanelManager>();
        }

        [Fact]
        public void TheHostsRestartTakesThePartnerAtItsEndScreenAlong()
        {
            Global.SelectedGameMode = GameModes.Survivors;
            HostWithGuest();
            // With the guest still in its run, a restart goes out as a Restart portal packet
            // instead of a RunStart.
            EndScreen().OnRestartPressed();
            Assert.True(Wire.Until(() => Wire.Of(PacketType.PortalTransition).Count > 0), "no restart");
            var r = Wire.Of(PacketType.PortalTransition).Single();
            Assert.Equal((byte)PortalKind.Restart, r.GetByte());
            Assert.Equal(StandInGame.MapId, r.GetString());
            // The second string is the first field of the run appended after the map, in the
            // layout the client-side test writes with WriteRun.
            Assert.Equal(StandInGame.MapId, r.GetString());
            Assert.True(CoopSession.StageTransition);
            Assert.True(Host.Logged("[run] Host: restart sent to the partner's end screen"));
        }

        [Fact]
        public void ARestartWithThePartnerBackInTheMenuStartsTheRunAfresh()
        {
            Global.SelectedGameMode = GameModes.Survivors;
            // A guest already back in the menu gets a fresh RunStart and no portal packet.
            HostWithGuest(inRun: false);
            EndScreen().OnRestartPressed();
            Assert.True(Wire.Until(() => Wire.Of(PacketType.RunStart).Count > 0), "no run start");
            Assert.Equal(StandInGame.MapId, LastRunStart().Scene);
            Assert.Empty(Wire.Of(PacketType.PortalTransition));
            Assert.True(CoopSession.StageTransition);
        }

        [Fact]
        public void OnlyTheHostRestartsASharedRun()
        {
            ClientOfWire();
            var panel = EndScreen();
            panel.OnRestartPressed();
            // RequestedGoToMenu staying false shows that the game's restart was held back.
            Assert.False(panel.RequestedGoToMenu);
            Assert.True(Noticed("nt.restart_host_only"));
        }

        [Fact]
        public void ACrusadeRestartsFromTheMenuOnly()
        {
            HostWithGuest();
            // Set after HostWithGuest, so only the mode differs from a restart that is allowed.
            Global.SelectedGameMode = GameModes.Crusade;
            var panel = EndScreen();
            panel.OnRestartPressed();
            Assert.False(panel.RequestedGoToMenu);
            Assert.True(Noticed("nt.crusade_menu"));
        }

        [Fact]
        public void NoRestartWhileAPartnerIsStillLoading()
        {
            Global.SelectedGameMode = GameModes.Survivors;
            HostWithGuest();
            Wire.Place(LobbyPlace.Loading);
            // The host must have recorded the guest's Loading place before the restart is pressed.
            Assert.True(Wire.Until(() => CoopSession.Get(1).Place == LobbyPlace.Loading));
            var panel = EndScreen();
            panel.OnRestartPressed();
            Assert.False(panel.RequestedGoToMenu);
            Assert.True(Noticed("nt.still_loading", ("names", "Wire")));
        }

        [Fact]
        public void AClientAtItsEndScreenFollowsTheHostsRestart()
        {
            ClientOfWire();
            // Restart packet: kind, map, then the full run, so a client at its end screen can load
            // the same run.
            Wire.Packet(PacketType.PortalTransition, w =>
            {
                w.Put((byte)PortalKind.Restart);
                w.Put(StandInGame.MapId);
                WriteRun(w, StandInGame.MapId, GameModes.Survivors);
            });
            Assert.True(Wire.Until(() => Host.Logged($"[run] Client: LoadNextScene({StandInGame.MapId}) from the end screen.")), "no restart");
            Assert.True(CoopSession.StageTransition);
        }

        // ---- Holding the match for a partner still loading -------------------------------------

        [Fact]
        public void TheMatchHoldsForALoadingPartnerAtMost45Seconds()
        {
            HostWithGuest();
            Wire.Place(LobbyPlace.Loading);
            // The hold starts as soon as a partner reports Loading; 46 seconds is one past the
            // 45-second cap, after which it is released.
            Assert.True(Wire.Until(() => RunSync.HoldForPartner), "no hold");
            Host.Seconds(46f);
            Assert.False(RunSync.HoldForPartner);
            Assert.True(Host.Logged("[run] Hold released after"));
        }
    }
}
