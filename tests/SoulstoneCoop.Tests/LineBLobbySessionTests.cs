// Line B's session (src/Lobby/CoopSession.cs with PlayerInfo, RemotePlayer and SteamName): the
// players' hellos, their places, the leave notices and the late joiner's catch-up; and the partners
// shown in the main menu (LobbyPartners). The plug-in runs in this process; a raw LiteNetLib party
// (LineBWire) is the other PC.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Example;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using SoulstoneCoop.Steam;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Covers the session layer through real packets: hellos in both directions, relayed hellos and
    /// places for the other slots, place changes and their timeouts, leave notices, the catch-up
    /// sent to a latecomer, and the partner models shown in the main menu. Relayed packets are read
    /// by hand: byte 0 is Relayed, byte 1 the slot they describe, byte 2 the inner packet type, and
    /// the inner payload follows from byte 3. Expected names come from the Steam persona name, a
    /// --name launch argument or the peers' own hellos; a slot with no hello is shown by a
    /// localized numbered fallback.
    /// </summary>
    public class LineBLobbySessionTests : LineBLobbyWireTests
    {
        /// <summary>
        /// Reads the Steam persona name through the flat Steamworks calls, as the UTF-8 string the
        /// plug-in is expected to put in its hello when no --name is given.
        /// </summary>
        private static string SteamPersonaName() =>
            Marshal.PtrToStringUTF8(SteamNative.SteamAPI_ISteamFriends_GetPersonaName(SteamNative.SteamAPI_SteamFriends_v017()));

        // ---- Hellos -----------------------------------------------------------------------------

        [Fact]
        public void HostAndPartnerTradeHellos()
        {
            LineBSession.Menu();
            NetworkManager.StartHost();
            Wire = PartnerWire.Join();
            // A full hello: name, hero, weapon, skin and prestige, all of which the host must
            // store for slot 1.
            Wire.HelloAs("Mira", CharactersType.Elementalist, weapon: "Staff", skin: "ElementalistDefault", prestige: 3);
            // Waits for both directions: the guest's hello is known to the host, and the host's
            // hello has reached the peer.
            Assert.True(Wire.Until(() => CoopSession.Get(1)?.Info.Known == true && Wire.Of(PacketType.Hello).Count > 0));

            var mira = CoopSession.Get(1);
            Assert.Equal("Mira", mira.Name);
            Assert.Equal((byte)CharactersType.Elementalist, mira.Info.CharacterId);
            Assert.Equal("Staff", mira.Info.WeaponId);
            Assert.Equal(3, mira.Info.Prestige);
            Assert.True(Host.Logged("[session] Hello from slot 1: Mira Elementalist weapon=Staff skin=ElementalistDefault/"));
            // The notice names the partner as its name followed by the character in parentheses.
            Assert.True(Noticed("nt.connected", ("name", "Mira (Elementalist)")));

            // Ours: the Steam name (no --name given), the save's hero and its equipped loadout.
            var ours = PlayerInfo.Read(Wire.Of(PacketType.Hello).First());
            Assert.Equal(SteamPersonaName(), ours.Name);
            Assert.Equal((byte)CharactersType.Minotaur, ours.CharacterId);
            Assert.Equal("Axe", ours.WeaponId);
            Assert.Equal("MinotaurDefault", ours.SkinId);
            Assert.Equal(Plugin.HandshakeVersion, ours.ModVersion);
        }

        [Fact]
        public void ANameFromTheLaunchLineWinsOverTheSteamName()
        {
            // Two plug-ins: this PC hosts, the other PC's game was launched with "--name Bea".
            LineBSession.Menu();
            NetworkManager.StartHost();
            // A second plug-in launched with a --name argument, which must override its Steam
            // name.
            using var bea = new LineBPeer("--connect", LineBSession.Loopback, "--name", "Bea");
            Assert.True(LineBSession.Until(() => CoopSession.Get(1)?.Info.Known == true), "no hello from Bea");
            Assert.Equal("Bea", CoopSession.Get(1).Name);
            // In the partner's view the host sits at slot 0 under its Steam name, so its "remotes"
            // entry starts with "0:" and that name.
            var state = bea.StateWhen(s => LineBGame.Value(s, "remotes")?.StartsWith("0:" + SteamPersonaName()) == true);
            Assert.StartsWith("0:" + SteamPersonaName(), LineBGame.Value(state, "remotes"));
        }

        [Fact]
        public void ALaterHelloUpdatesThePartnerWithoutANewNotice()
        {
            HostAtMenu();
            // HostAtMenu has already traded one hello; this second one renames slot 1, and the
            // count of exactly one notice in the log shows that it raised none.
            Wire.HelloAs("Mira", CharactersType.Elementalist);
            Assert.True(Wire.Until(() => CoopSession.Get(1).Name == "Mira"));
            Assert.Equal(1, Host.Log.Count(l => l.Contains("[session] Notice: ")));
        }

        [Fact]
        public void AProfileChangeInTheMenuSendsANewHello()
        {
            var profile = Global.PlayerProfile;
            // The selected character is saved and restored in finally, since the test changes the
            // shared profile.
            var (id, idEnum) = (profile.SelectedCharacter.CharacterId, profile.SelectedCharacter.CharacterIdAsEnum);
            try
            {
                HostAtMenu();
                // The hello count before the change; any further hello must come from the profile
                // change.
                int hellos = Wire.Of(PacketType.Hello).Count;
                profile.SelectedCharacter.CharacterId = "Elementalist";
                profile.SelectedCharacter.CharacterIdAsEnum = CharactersType.Elementalist;
                Assert.True(Wire.Until(() => Wire.Of(PacketType.Hello).Count > hellos), "no new hello");
                Assert.Equal((byte)CharactersType.Elementalist, PlayerInfo.Read(Wire.Of(PacketType.Hello).Last()).CharacterId);
            }
            finally { (profile.SelectedCharacter.CharacterId, profile.SelectedCharacter.CharacterIdAsEnum) = (id, idEnum); }
        }

        [Fact]
        public void TheHostCatchesANewcomerUpOnThePlayersAlreadyThere()
        {
            HostAtMenu(LobbyPlace.InRun);
            // A second guest connects while slot 1 is already in its run.
            using var second = LineBWire.Guest();
            // Relayed to the newcomer on behalf of slot 1: its hello, then its place.
            Assert.True(second.Until(() => second.Received.Any(p => p[0] == (byte)PacketType.Relayed && p[1] == 1 && p[2] == (byte)PacketType.LobbyState)),
                "the newcomer never heard of slot 1");
            var relayed = second.Received.Where(p => p[0] == (byte)PacketType.Relayed && p[1] == 1).ToList();
            var hello = relayed.First(p => p[2] == (byte)PacketType.Hello);
            // The reader starts at offset 3, past the relay header, so the inner hello parses like
            // a direct one.
            Assert.Equal("Wire", PlayerInfo.Read(new NetDataReader(hello, 3, hello.Length)).Name);
            // The LobbyState payload is one byte, the place, right after the header at index 3.
            Assert.Equal((byte)LobbyPlace.InRun, relayed.First(p => p[2] == (byte)PacketType.LobbyState)[3]);
        }

        [Fact]
        public void AClientHearsOfAnotherPartnerJoiningTheGroup()
        {
            ClientAtMenu();
            // The host relays the third player's hello.
            var info = new PlayerInfo { Name = "Orin", CharacterId = (byte)CharactersType.Elementalist, CharacterName = "Elementalist", ModVersion = Plugin.HandshakeVersion };
            // A hello relayed for slot 2 registers a third player on the client and raises a
            // joined-group notice.
            Wire.Send(DeliveryMethod.ReliableOrdered, w => { w.Put((byte)PacketType.Relayed); w.Put((byte)2); w.Put((byte)PacketType.Hello); info.Write(w); });
            Assert.True(Wire.Until(() => CoopSession.Get(2)?.Info.Known == true));
            Assert.True(Players.IsPresent(2));
            Assert.True(Noticed("nt.joined_group", ("name", "Orin (Elementalist)")));
        }

        // ---- Places -----------------------------------------------------------------------------

        [Fact]
        public void OurRunStartAndEndAreAnnouncedToThePartner()
        {
            HostAtMenu();
            StandInGame.StartMatch();
            Assert.True(Wire.Until(() => Wire.Of(PacketType.LobbyState).Any(r => r.GetByte() == (byte)LobbyPlace.InRun)), "no InRun");
            // The run-start log line lists the role and each other slot with its place, here slot
            // 1 in Menu.
            Assert.True(Host.Logged("[session] Local run started (role=Host connected=True others=1:Menu)."));
            // Packets counted before the match ends, so the check waits for a new LobbyState
            // rather than an old one.
            int places = Wire.Of(PacketType.LobbyState).Count;
            StandInGame.EndMatch();
            Assert.True(Wire.Until(() => Wire.Of(PacketType.LobbyState).Count > places), "no place after the run");
            Assert.Equal((byte)LobbyPlace.Menu, Wire.Of(PacketType.LobbyState).Last().GetByte());
            Assert.True(Host.Logged("[session] Local run over (back to menu)."));
        }

        [Fact]
        public void APartnersPlaceIsKept()
        {
            HostAtMenu();
            Wire.Place(LobbyPlace.Loading);
            Assert.True(Wire.Until(() => CoopSession.Get(1).Place == LobbyPlace.Loading));
            // A slot whose place is Loading counts as changing scene.
            Assert.True(CoopSession.ChangingScene(1));
            Assert.True(Host.Logged("[session] Slot 1 (Wire): Menu -> Loading"));
        }

        [Fact]
        public void LoadingThatNeverReachesAMatchGivesUpAfter90Seconds()
        {
            HostAtMenu();
            // Local loading starts here with no match following; after 89 seconds it is still
            // Loading, and after 91 it falls back to Menu.
            CoopSession.BeginLoading();
            Assert.Equal(LobbyPlace.Loading, CoopSession.LocalPlace);
            Host.Seconds(89f);
            Assert.Equal(LobbyPlace.Loading, CoopSession.LocalPlace);
            Host.Seconds(2f);
            Assert.Equal(LobbyPlace.Menu, CoopSession.LocalPlace);
            Assert.True(Host.Logged("[session] Loading never reached StartMatch - back to menu state"));
        }

        // ---- Leaving ----------------------------------------------------------------------------

        [Fact]
        public void TheHostIsToldWhenAPartnerLeaves()
        {
            HostAtMenu();
            Wire.Dispose();
            Wire = null;
            // The wire is gone, so the wait runs through LineBSession instead.
            Assert.True(LineBSession.Until(() => !Players.IsPresent(1)));
            Assert.True(Noticed("nt.left", ("name", "Wire")));
        }

        [Fact]
        public void AHostLeftAloneInTheRunIsToldSo()
        {
            // HostWithGuest leaves the guest in the run, so its departure raises the left-alone
            // notice instead of the plain one.
            HostWithGuest();
            Wire.Dispose();
            Wire = null;
            Assert.True(LineBSession.Until(() => !Players.IsPresent(1)));
            Assert.True(Noticed("nt.left_alone", ("name", "Wire")));
        }

        [Fact]
        public void AClientIsToldWhenAnotherPartnerQuitsAndWhenTheHostLeaves()
        {
            ClientAtMenu();
            // A relayed place alone, with no hello, makes slot 2 present.
            Wire.Send(DeliveryMethod.ReliableOrdered, w => { w.Put((byte)PacketType.Relayed); w.Put((byte)2); w.Put((byte)PacketType.LobbyState); w.Put((byte)LobbyPlace.Menu); });
            Assert.True(Wire.Until(() => Players.IsPresent(2)));
            // PlayerLeft carries the slot that quit.
            Wire.Packet(PacketType.PlayerLeft, w => w.Put((byte)2));
            Assert.True(Wire.Until(() => !Players.IsPresent(2)));
            // With no hello, slot 2 is named by the "name.player" fallback numbered slot plus one,
            // so it reads as player 3.
            Assert.True(Noticed("nt.quit", ("name", Ui.Loc.T("name.player", ("n", 3)))));

            Wire.Dispose();
            Wire = null;
            Assert.True(LineBSession.Until(() => !NetworkManager.HasPeer));
            // Closing the peer drops the host; the notice uses the name from the host's hello in
            // ClientAtMenu.
            Assert.True(Noticed("nt.left", ("name", "Hoster")));
        }

        // ---- A latecomer in the host's run -----------------------------------------------------

        [Fact]
        public void APartnerWhoEntersTheHostsRunIsResentItsEnemiesAndXp()
        {
            // The guest starts outside the run, so its later InRun place is what triggers the
            // catch-up.
            var p1 = HostWithGuest(inRun: false);
            StandInGame.PickUpXp(p1, 6f);
            Host.Seconds(0.2f);                         // the gain reaches the run's pool (flushed every 0.1 s)
            // Entering the host's run makes the host resend the run's XP pool as an XpTotal
            // packet, along with its enemies.
            Wire.Place(LobbyPlace.InRun);
            Assert.True(Wire.Until(() => Wire.Of(PacketType.XpTotal).Count > 0), "no xp total");
            Assert.True(Host.Logged("player entered the run"));
        }

        // ---- Partners in the menu ---------------------------------------------------------------

        [Fact]
        public void PartnersStandBesideOurHeroInTheMenuUnderTheirNames()
        {
            // Keep returns an action that restores the hero models; it is called in finally.
            var heroes = HeroModels.Keep();
            try
            {
                // Hero data for the Elementalist, so the host can build the guest's model.
                StandInGame.AddHeroData(CharactersType.Elementalist);
                HostAtMenu();
                GameObject partner = null;
                Assert.True(Wire.Until(() => (partner = GameObject.Find("SoulstoneCoop_LobbyPartner1")) != null), "no partner model");
                // At our hero's own right (it faces the camera, down -z), a little towards the camera.
                Assert.Equal(new Vector3(-1.3f, 0f, -0.15f), partner.transform.position);
                Assert.NotNull(partner.GetComponentInChildren<SkinnedMeshRenderer>());
                // Name tags live under the LobbyNames object, one child per slot named Name plus
                // the slot number.
                var tag = GameObject.Find("SoulstoneCoop_LobbyNames").transform.Find("Name1");
                Assert.True(tag.gameObject.activeSelf);
                Assert.Equal("Wire", tag.GetComponent<TMPro.TextMeshProUGUI>().text);
                Assert.True(Host.Logged("[lobby] Wire's character stands in the menu: Elementalist skin 'ElementalistDefault'"));
            }
            finally { heroes(); }
        }

        [Fact]
        public void LobbyPartnersSwitchedOffShowsNoOne()
        {
            var heroes = HeroModels.Keep();
            bool before = LobbyPartners.Enabled.Value;
            try
            {
                // The shared switch is turned off here and restored in finally.
                LobbyPartners.Enabled.Value = false;
                StandInGame.AddHeroData(CharactersType.Elementalist);
                HostAtMenu();
                // The wait gives the model time to appear before checking that it did not.
                Wire.Run(0.3f);
                Assert.Null(GameObject.Find("SoulstoneCoop_LobbyPartner1"));
            }
            finally
            {
                LobbyPartners.Enabled.Value = before;
                heroes();
            }
        }

        [Fact]
        public void APartnerWhoLeavesTakesTheirMenuModelAlong()
        {
            var heroes = HeroModels.Keep();
            try
            {
                StandInGame.AddHeroData(CharactersType.Elementalist);
                HostAtMenu();
                Assert.True(Wire.Until(() => GameObject.Find("SoulstoneCoop_LobbyPartner1") != null), "no partner model");
                // Closing the guest's connection must remove its menu model as well as its slot.
                Wire.Dispose();
                Wire = null;
                Assert.True(LineBSession.Until(() => GameObject.Find("SoulstoneCoop_LobbyPartner1") == null), "the model stayed");
            }
            finally { heroes(); }
        }
    }
}
