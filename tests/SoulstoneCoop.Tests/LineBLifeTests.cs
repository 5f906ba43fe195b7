// Line B's life rules on the host (src/Life): downed instead of dead, revives, defeat, the agreed run
// end, the partner's ghost lying down, heal orbs and the partner's health and status. The plug-in
// hosts in this process; a raw LiteNetLib guest (LineBWire) stands for the other PC.
using System.Linq;
using Example;
using LiteNetLib;
using SoulstoneCoop.Enemies;
using SoulstoneCoop.Life;
using SoulstoneCoop.Net;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class LineBLifeTests : LineBWireTests
    {
        /// <summary>The guest in the run at this point (its stand-in built), alive or down.</summary>
        private void GuestStands(Vector3 at, byte life = 0)
        {
            // Adds creeps and places the guest at the given position; the tests below use that
            // distance (1.5 and 2 units near the host, 10, 20 and 30 units away).
            StandInGame.AddCreeps();
            GuestAt(at);
            Wire.Send(DeliveryMethod.ReliableOrdered, w =>
            {
                // ClientState as a guest sends it: the life byte first (0 up, anything else down),
                // then hp 100 when up and 0 when down, max 100, and three more floats left at 0.
                w.Put((byte)PacketType.ClientState); w.Put(life);
                w.Put(life == 0 ? 100f : 0f); w.Put(100f); w.Put(0f); w.Put(0f); w.Put(0f);
            });
            // Waits until the host has a proxy and state for slot 1 and its down flag matches:
            // life 0 must read as up, any other value as down.
            Assert.True(Wire.Until(() => RemoteProxy.ProxyOf(1) != null && RemoteProxy.HasState(1) && RemoteProxy.IsDownOrDead(1) == (life != 0)),
                "the guest's state never reached the host");
        }

        /// <summary>
        /// True once any RunEnd packet sent to the guest carries the given kind; nothing after the
        /// kind is read.
        /// </summary>
        private static bool RunEnd(LineBWire wire, CoopLife.EndKind kind) =>
            wire.Of(PacketType.RunEnd).Any(r => r.GetByte() == (byte)kind);

        // ---- downed, revive and defeat ------------------------------------------------------

        [Fact]
        public void TheHostGoesDownInsteadOfDyingCannotMoveAndGetsUpWithTheGuestStandingBy()
        {
            var p1 = HostWithGuest();
            GuestStands(new Vector3(1.5f, 0f, 0f));

            // A 500-point hit with the guest up and nearby downs the host instead of killing it,
            // so HasBeenKilled stays false.
            StandInGame.Hit(null, p1, 500f);
            Assert.True(Wire.Until(() => Host.Logged("[SoulstoneCoop][life] Local player DOWNED")), "the host never went down");
            Assert.False(p1._health.HasBeenKilled);
            // Reads three fields in order from each CoopLife packet: a byte equal to 2, a byte
            // equal to 0 and a true bool; && stops at the first field that does not match.
            Assert.True(Wire.Until(() => Wire.Of(PacketType.CoopLife).Any(r => r.GetByte() == 2 && r.GetByte() == 0 && r.GetBool())),
                "the guest never heard that the host is down");
            // UpdateAllRuns counts how often the character update ran; with the host down,
            // UpdateAll must not run it, so the count stays the same and the host cannot move.
            int runs = ECM2.Characters.PlayerCharacter.UpdateAllRuns;
            ECM2.Characters.PlayerCharacter.UpdateAll();
            Assert.Equal(runs, ECM2.Characters.PlayerCharacter.UpdateAllRuns);

            // With the guest standing 1.5 units away, the host comes back at hp=50.
            Assert.True(Wire.Until(() => Host.Logged("[SoulstoneCoop][life] Local player REVIVED (an ally stood by): hp=50.")), "the host never got up");
            // After getting up, the host has 2 seconds of invulnerability.
            Assert.Equal(2f, p1._health.InvulnerabilityTime);
            ECM2.Characters.PlayerCharacter.UpdateAll();
            // Once the host is up, the character update runs again and the count rises by one.
            Assert.Equal(runs + 1, ECM2.Characters.PlayerCharacter.UpdateAllRuns);
        }

        [Fact]
        public void ADownedGuestGetsUpWhenTheHostStandsByForThreeSeconds()
        {
            HostWithGuest();
            GuestStands(new Vector3(2f, 0f, 0f), life: 1);

            // Revive names slot 1, the downed guest standing 2 units from the host; the host logs
            // that it sent it.
            Assert.True(Wire.Until(() => Wire.Of(PacketType.Revive).Any(r => r.GetByte() == 1)), "the guest was never revived");
            Assert.True(Host.Logged("[SoulstoneCoop][life] Host: slot 1 revived (Revive sent)."));
        }

        [Fact]
        public void ADownedGuestFarFromTheHostIsNotRevived()
        {
            HostWithGuest();
            GuestStands(new Vector3(10f, 0f, 0f), life: 1);
            Wire.Run(1f);
            // At 10 units, a second later, slot 1 has no revive progress at all and no Revive
            // packet was sent.
            Assert.True(CoopLife.ProgressOf(1) == 0f);
            Assert.Empty(Wire.Of(PacketType.Revive));
        }

        [Fact]
        public void EveryoneDownIsADefeatForTheWholeRun()
        {
            var p1 = HostWithGuest();
            // The guest is down and 30 units away, so when the host goes down nobody in the run is
            // up.
            GuestStands(new Vector3(30f, 0f, 0f), life: 1);

            StandInGame.Hit(null, p1, 500f);
            Assert.True(Wire.Until(() => RunEnd(Wire, CoopLife.EndKind.Defeat)), "no defeat");
            // Unlike the downed case above, the host is really killed here and a Defeat RunEnd
            // reaches the guest.
            Assert.True(p1._health.HasBeenKilled);
            Assert.True(Host.Logged("[SoulstoneCoop][life] Run end: Defeat (host)."));
        }

        // ---- the run's end, agreed -----------------------------------------------------------

        [Fact]
        public void TheHostsVictoryPortalAndSurrenderEndTheRunForTheGuestToo()
        {
            HostWithGuest();
            // Opening the portal and objective with a 0 argument is enough for the host to send a
            // Victory end.
            GameManagerUtil.OpenPortalAndObjective(0f);
            Assert.True(Wire.Until(() => RunEnd(Wire, CoopLife.EndKind.Victory)), "no victory sent");

            // A fresh manager is installed before the home portal is entered; Victory, PortalHome
            // and Surrender are each looked for among all RunEnd packets sent so far.
            GameManagerUtil.GameData.SurvivorsGameManager = new GameObject("SurvivorsGameManager").AddComponent<SurvivorsGameManager>();
            GameManagerUtil.GameData.SurvivorsGameManager.OnPlayerEnterPortal();
            Assert.True(Wire.Until(() => RunEnd(Wire, CoopLife.EndKind.PortalHome)), "no home portal sent");

            GameManagerUtil.Surrender();
            Assert.True(Wire.Until(() => RunEnd(Wire, CoopLife.EndKind.Surrender)), "no surrender sent");
            // Surrender also puts the host's own run into the ending state.
            Assert.True(CoopLife.RunEnding);
        }

        // ---- the partner's ghost lies down while they are down -------------------------------

        [Fact]
        public void TheGuestsGhostLiesDownWhileTheGuestIsDownAndGetsUpAfter()
        {
            // Starts outside the run and sets the guest's place to InRun before the guest is
            // placed and its state sent.
            HostWithGuest(inRun: false);
            Wire.Place(Lobby.LobbyPlace.InRun);
            GuestStands(new Vector3(20f, 0f, 0f));
            // The ghost's model (the hero's model, its rig holding the animator).
            var animator = Lobby.CoopSession.Get(1).ModelAnimator;
            var ghostModel = animator.transform.parent;
            // The standing rotation is saved so it can be compared once the ghost gets up again.
            var standing = ghostModel.localRotation;

            GuestStands(new Vector3(20f, 0f, 0f), life: 1);
            Assert.True(Wire.Until(() => Host.Logged("[SoulstoneCoop][life] Ghost of slot 1 (Wire) lies down.")), "the ghost never lay down");
            // localEulerAngles gives angles from 0 to 360, so lying down reads as 270; DeltaAngle
            // from 0 turns that into -90, checked to one decimal place.
            Assert.Equal(-90f, Mathf.DeltaAngle(0f, ghostModel.localEulerAngles.x), 1);
            // The animator is frozen while the ghost lies down and set back to speed 1 when it
            // gets up.
            Assert.Equal(0f, animator.speed);

            GuestStands(new Vector3(20f, 0f, 0f));
            Assert.True(Wire.Until(() => Host.Logged("[SoulstoneCoop][life] Ghost of slot 1 gets up.")), "the ghost never got up");
            // Getting up restores exactly the rotation saved before, not just a close angle.
            Assert.Equal(standing, ghostModel.localRotation);
            Assert.Equal(1f, animator.speed);
        }

        // ---- heal orbs -----------------------------------------------------------------------

        [Fact]
        public void TheHostsHealOrbsGoToTheGuest()
        {
            HostWithGuest();
            HealthProjectile.FireProjectileToAllEnemies(new Vector3(1f, 0f, 2f), 25f);

            Assert.True(Wire.Until(() => Wire.Of(PacketType.HealOrb).Count > 0), "the orbs never reached the guest");
            // One fire call gives exactly one HealOrb packet, laid out as position x, y, z and
            // then the amount.
            var r = Wire.Of(PacketType.HealOrb).Single();
            Assert.Equal(new Vector3(1f, 0f, 2f), new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat()));
            Assert.Equal(25f, r.GetFloat());
        }

        [Fact]
        public void TheHealOrbCountsCoverOneWindowEach()
        {
            HostWithGuest();
            HealthProjectile.FireProjectileToAllEnemies(Vector3.zero, 25f);
            // Any healorbs log line will do here; its counts are not read, only that a window with
            // orbs reports.
            Assert.True(Wire.Until(() => Host.Logged("[SoulstoneCoop][healorbs] sent=")), "no heal orb telemetry");
            Host.ClearLog();
            // A window with no orbs has nothing to tell.
            Wire.Run(3f);
            Assert.False(Host.Logged("[SoulstoneCoop][healorbs]"));
        }

        // ---- the partner's health and party status ------------------------------------------

        [Fact]
        public void TheHostsHealthAndStatusGoToTheGuest()
        {
            var p1 = HostWithGuest();
            // A 40-point hit leaves the host at 60 of 100, which the PartnerHealth packet carries
            // along with a down byte of 0.
            StandInGame.Hit(null, p1, 40f);
            Assert.True(Wire.Until(() => Wire.Of(PacketType.PartnerHealth).Any(r => r.GetFloat() == 60f && r.GetFloat() == 100f && r.GetByte() == 0)),
                "the host's health never reached the guest");
            // PartyStatus starts with the level as a ushort; the host is at level 1.
            Assert.True(Wire.Until(() => Wire.Of(PacketType.PartyStatus).Any(r => r.GetUShort() == 1)), "the host's status never reached the guest");
        }

        [Fact]
        public void TheGuestsHealthAndStatusAreKeptForItsSlot()
        {
            HostWithGuest();
            // PartnerHealth from the guest: hp 30, max 120, down byte 1.
            Wire.Send(DeliveryMethod.ReliableOrdered, w => { w.Put((byte)PacketType.PartnerHealth); w.Put(30f); w.Put(120f); w.Put((byte)1); });
            // PartyStatus from the guest: level 5, xp byte 51, revives 2.
            Wire.Send(DeliveryMethod.ReliableOrdered, w => { w.Put((byte)PacketType.PartyStatus); w.Put((ushort)5); w.Put((byte)51); w.Put((byte)2); });

            Assert.True(Wire.Until(() => PartnerHealth.Of(1).Known && PartyStatus.Of(1).Known), "the guest's health or status never arrived");
            // Fraction is hp over max: 30 / 120 = 0.25.
            Assert.Equal(0.25f, PartnerHealth.Of(1).Fraction);
            Assert.True(PartnerHealth.Of(1).Down);
            Assert.Equal(5, PartyStatus.Of(1).Level);
            // The xp byte counts out of 255: 51 / 255 = 0.2, compared to three decimals.
            Assert.Equal(0.2f, PartyStatus.Of(1).Xp, 3);
            Assert.Equal(2, PartyStatus.Of(1).Revives);
        }

        // ---- the life debug keys ------------------------------------------------------------

        [Fact]
        public void F9DownsTheHostF11RevivesEveryoneAndF10CompletesTheObjective()
        {
            var p1 = HostWithGuest();
            GuestStands(new Vector3(30f, 0f, 0f));
            // A manager with a 0-of-10 objective is installed so F10 has an objective to complete.
            var gm = new GameObject("SurvivorsGameManager").AddComponent<SurvivorsGameManager>();
            gm.MainObjective = new SimpleObjectiveWithProgression("Survive", 0, 10);
            GameManagerUtil.GameData.SurvivorsGameManager = gm;

            StandInGame.Press(Keyboard.current.f9Key);
            Assert.True(Wire.Until(() => CoopLife.LocalDowned), "F9 never downed the host");
            StandInGame.Press(Keyboard.current.f11Key);
            Assert.True(Wire.Until(() => Host.Logged("[SoulstoneCoop][life] Local player REVIVED (F11)")), "F11 never revived the host");
            StandInGame.Press(Keyboard.current.f10Key);
            // F10 sets the objective's Current to its Total, 10.
            Assert.Equal(10, gm.MainObjective.Current);
        }
    }
}
