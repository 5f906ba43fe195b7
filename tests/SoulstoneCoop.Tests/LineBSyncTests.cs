// Line B in a run together (CoopBehaviour's ghosts, Net/PlayerSync, PauseSync, LevelUpPolicy): this
// process hosts over IP and the other PC (LineBPeer) joins; the host starts the run, the other follows.
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Runs this process as host and a LineBPeer as the joining PC through a real run. The tests
    /// check the partner's ghost, its movement and teleports, the relaying of positions to a third
    /// client, and dash afterimages. They also cover shared pausing and the level-up policy, the
    /// skipped focus pause, ghost rebuilds, the remote clock mapping and the F6 debug key. Most
    /// tests begin with RunTogether, and Dispose puts the shared static state back so that each
    /// test starts from the main menu with normal time.
    /// </summary>
    public class LineBSyncTests : IDisposable
    {
        /// <summary>
        /// Set by RunTogether or by a test itself. Dispose ends it before the session is left.
        /// </summary>
        private LineBPeer _peer;

        public LineBSyncTests() => Host.Load();

        /// <summary>
        /// The peer is stopped first, then the session is left. After that the time factors, the
        /// level-up pause setting and the menu are reset, because they are statics that outlive the
        /// test.
        /// </summary>
        public void Dispose()
        {
            _peer?.Dispose();
            LineBSession.Leave();
            TimeUtil.PauseTime = TimeUtil.LevelUpTime = 1f;
            TimeUtil.SetTime();
            LevelUpPolicy.PauseOnLevelUp.Value = true;
            Host.MainMenu();
        }

        /// <summary>This PC hosts (Insert), the other joins, the host starts the run and the other follows; returns the partner's ghost.</summary>
        private GameObject RunTogether()
        {
            LineBSession.Menu();
            // Insert starts hosting from the menu. The peer then connects over loopback, and the
            // wait lasts until two players are listed.
            LineBGame.Press(Key.Insert);
            _peer = new LineBPeer("--connect", LineBSession.Loopback);
            Assert.True(LineBSession.Until(() => Players.Count == 2), "nobody joined");
            LineBSession.StartRun();
            // A ghost for slot 1 appears only once the peer follows into the started run, so this
            // also waits for that.
            Assert.True(LineBSession.Until(() => CoopSession.Get(1)?.Ghost != null), "no ghost of the partner");
            return CoopSession.Get(1).Ghost;
        }

        [Fact]
        public void APartnerInTheRunShowsAsAGhostUntilTheyLeaveIt()
        {
            var ghost = RunTogether();

            Assert.Equal("SoulstoneCoop_RemoteGhost1", ghost.name);
            Assert.True(Host.Logged($"Slot 1 ({_peer.Name}) is in the run with us - ghost created."));
            Assert.Null(ghost.GetComponent<Entity>());
            // Waits for a peer status whose remotes field no longer ends in ":-", then checks that
            // its last part is a real value on the peer's side as well.
            Assert.NotEqual("-", LineBGame.Value(_peer.StateWhen(s => !LineBGame.Value(s, "remotes").EndsWith(":-")), "remotes").Split(':').Last());

            // The partner goes back to the menu.
            _peer.Do("b.menu");

            // Going back to the menu must clear the slot's ghost and then destroy the object. The
            // short run lets the destruction finish before the null check.
            Assert.True(LineBSession.Until(() => CoopSession.Get(1)?.Ghost == null), "the ghost stayed");
            Assert.True(Host.Logged("Ghost of slot 1 removed."));
            LineBSession.Run(0.1f);
            Assert.True(ghost == null, "the ghost was not destroyed");
        }

        [Fact]
        public void TheGhostFollowsThePartnersWalkAndSnapsAcrossATeleport()
        {
            var ghost = RunTogether();

            // Walking to 4 0 brings the ghost to (4, 0, 0), so the second number lands on z.
            _peer.Do("walk 4 0");
            Assert.True(LineBSession.Until(() => Vector3.Distance(ghost.transform.position, new Vector3(4f, 0f, 0f)) < 0.05f, 15f),
                $"the ghost is at {ghost.transform.position}");
            Assert.True(PlayerSync.ReceivedCount > 0 && PlayerSync.SentCount > 0);

            // A jump of more than 8 m is not glided across.
            var seen = new List<float>();
            // A jump from x 4 to x 24 covers 20 m, well over the 8 m limit.
            _peer.Tell("b.moveto 24 0");
            // Records every x the ghost passes through. No sample between 4.5 and 23.5 means the
            // ghost snapped across rather than gliding.
            LineBSession.Until(() => { seen.Add(ghost.transform.position.x); return ghost.transform.position.x > 23.9f; }, 15f);
            Assert.Equal(24f, ghost.transform.position.x, 1);
            Assert.DoesNotContain(seen, x => x > 4.5f && x < 23.5f);
        }

        [Fact]
        public void TheHostPassesEachClientsPositionOnToTheOthers()
        {
            RunTogether();
            // A third raw LiteNetLib client. Its events arrive only through PollEvents, which the
            // wait below calls on every check.
            var listener = new EventBasedNetListener();
            var third = new NetManager(listener);
            var states = new List<byte[]>();
            // The bytes are copied out before Recycle hands the reader back.
            listener.NetworkReceiveEvent += (_, r, _, _) => { states.Add(r.GetRemainingBytes()); r.Recycle(); };
            try
            {
                third.Start();
                var w = new NetDataWriter();
                // The connection data carries the handshake string and the plug-in's handshake
                // version, the same pair a joining player sends.
                w.Put("soulstonecoop-v2");
                w.Put(Plugin.HandshakeVersion);
                third.Connect(LineBSession.Loopback, NetworkManager.Port, w);
                _peer.Do("b.moveto 3 7");

                // PlayersState: count, then slot and x, y, z, yaw, sent ms per player.
                bool HasSlot1At37() => states.Any(p =>
                {
                    // Byte 0 is the packet type and byte 1 the player count, so the entries are
                    // read from offset 2 onwards.
                    if (p[0] != (byte)PacketType.PlayersState) return false;
                    var r = new NetDataReader(p.Skip(2).ToArray());
                    for (int i = 0; i < p[1]; i++)
                    {
                        byte slot = r.GetByte();
                        float x = r.GetFloat(), y = r.GetFloat(), z = r.GetFloat();
                        r.GetFloat(); r.GetUInt();
                        // b.moveto 3 7 sets x 3 and z 7, matching the walk test where the second
                        // number went to z.
                        if (slot == 1 && x == 3f && z == 7f) return true;
                    }
                    return false;
                });
                Assert.True(LineBSession.Until(() => { third.PollEvents(); return HasSlot1At37(); }, 5f), "the third player never heard where slot 1 is");
            }
            finally { third.Stop(); }
        }

        [Fact]
        public void APartnersDashIsSentAndDrawnAsAfterimagesOnTheGhost()
        {
            RunTogether();
            // Both counters are static and carry over between tests, so only a rise above these
            // baselines counts.
            int shown = GhostDashTrail.ImagesShown, received = PlayerSync.DashesReceived;

            _peer.Do("b.dash 1");
            _peer.Do("walk 6 0");

            Assert.True(LineBSession.Until(() => PlayerSync.DashesReceived > received, 5f), "no dash came");
            Assert.True(LineBSession.Until(() => GhostDashTrail.ImagesShown > shown, 5f), "no afterimage");
            Assert.NotNull(GameObject.Find("SoulstoneCoop_DashTrail1"));
            Assert.NotNull(_peer.WaitFor("dashes=1/"));
        }

        [Fact]
        public void APartnersPauseStopsThisClockUntilTheHostLiftsItWithF4()
        {
            RunTogether();

            _peer.Do("pause 1");

            Assert.True(LineBSession.Until(() => PauseSync.ReasonOf(1) == PauseReason.Pause));
            Assert.True(Host.Logged("[pause] Slot 1 state None -> Pause."));
            LineBSession.Run(0.1f);
            // After a tenth of a second the host's own clock is stopped by the partner's pause.
            Assert.Equal(0f, Time.timeScale);

            LineBGame.Press(Key.F4);

            // F4 lifts only the paused slot 1. This clock runs again, while the peer is told that
            // it stays paused alone.
            Assert.True(Host.Logged("[pause] Host lifted the others' pause (F4): mask=02."));
            Assert.Equal(1f, Time.timeScale);
            Assert.NotNull(_peer.WaitFor("[pause] Host lifted pauses: mask=02."));
            Assert.NotNull(_peer.WaitFor("The host unpaused the game for the others - you stay paused alone."));

            // The partner's next pause is not covered by the earlier lift.
            _peer.Do("pause 0");
            // Leaving the pause and pausing again makes a new pause, and the earlier lift does not
            // cover it, so the clock must stop again.
            _peer.Do("pause 1");
            Assert.True(LineBSession.Until(() => Time.timeScale == 0f, 5f), "the new pause didn't stop the clock");
        }

        [Fact]
        public void LosingTheWindowFocusDoesNotPauseAGameInASession()
        {
            LineBSession.Menu();
            StandInGame.StartMatch();
            var ui = GameManagerUtil.GameplayUIManager;
            // OnApplicationFocus is non-public, so it is called through reflection on the game's
            // UI manager.
            var focus = typeof(GameplayUIManager).GetMethod("OnApplicationFocus", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

            focus.Invoke(ui, new object[] { false });
            // Outside a session, a focus loss does not take the co-op path, so that log line is
            // absent.
            Assert.False(Host.Logged("Focus lost"));

            LineBGame.Press(Key.Insert);
            try
            {
                // Once hosting, the same focus loss skips the game's pause and logs that it did.
                focus.Invoke(ui, new object[] { false });
                Assert.True(Host.Logged("[pause] Focus lost - skipped the game's pause-on-focus (co-op)."));
            }
            finally
            {
                // The window comes back. Line A's cursor handling (CoopCursor) freed the cursor when
                // the game's focus pause was skipped; it puts it back only on a return the game
                // doesn't handle itself, so the return is made one with KeepRunningUnfocused.
                bool keep = Plugin.KeepRunningUnfocused.Value;
                Plugin.KeepRunningUnfocused.Value = true;
                focus.Invoke(ui, new object[] { true });
                Plugin.KeepRunningUnfocused.Value = keep;
            }
        }

        [Fact]
        public void ALevelUpPausesEveryoneUntilItsTimeoutOrWithPauseOnLevelUpOffShowsTheSmallPanel()
        {
            RunTogether();

            // A LevelUpTime of 0 is what the next log line reports as an opened popup. In co-op it
            // pauses everyone, and the peer sees slot 0 change to LevelUp.
            TimeUtil.LevelUpTime = 0f;
            LineBSession.Run(0.2f);
            Assert.True(Host.Logged("[levelup] Popup opened: coop=True -> PAUSE FOR EVERYONE"));
            Assert.Equal(0f, Time.timeScale);
            Assert.NotNull(_peer.WaitFor("[pause] Slot 0 state None -> LevelUp."));

            // A pick slower than 30 s stops pausing the others.
            StandInGame.Seconds(30.5f);
            // Past 30 s, 30.5 here, the open popup switches to the overlay and the clock runs at 1
            // again.
            Assert.True(Host.Logged("[levelup] Policy changed with the popup open: coop=True -> NO PAUSE (overlay)."));
            Assert.Equal(1f, Time.timeScale);
            // Setting LevelUpTime back to 1 closes the popup. The tally is matched only up to
            // "(3", so the exact seconds spent without pause can vary.
            TimeUtil.LevelUpTime = 1f;
            LineBSession.Run(0.2f);
            Assert.True(Host.Logged("Run so far: 1 popups, 0 paused (0 s), 1 without pause (3"));

            // With PauseOnLevelUp off, a new popup goes straight to the overlay and the clock
            // keeps running.
            LevelUpPolicy.PauseOnLevelUp.Value = false;
            TimeUtil.LevelUpTime = 0f;
            LineBSession.Run(0.2f);
            Assert.True(Host.Logged("[levelup] Popup opened: coop=True -> NO PAUSE (overlay)"));
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void ALevelUpOpenWhenThePartnerEntersTheRunBecomesAPauseForEveryone()
        {
            LineBSession.Menu();
            LineBGame.Press(Key.Insert);
            _peer = new LineBPeer("--connect", LineBSession.Loopback);
            Assert.True(LineBSession.Until(() => Players.Count == 2), "nobody joined");
            // The match starts while the peer is still at the menu, so the first popup is judged
            // as solo.
            StandInGame.StartMatch();
            StandInGame.ClockUpdates();

            TimeUtil.LevelUpTime = 0f;
            LineBSession.Run(0.2f);
            Assert.True(Host.Logged("[levelup] Popup opened: coop=False -> pause (solo)"));

            // Once the peer enters the match, the popup that is still open is judged again as a
            // co-op one.
            _peer.Do("b.match");
            Assert.True(LineBSession.Until(() => CoopSession.AnyRemoteInRun), "the partner never entered the run");
            LineBSession.Run(0.2f);

            Assert.True(Host.Logged("[levelup] Policy changed with the popup open: coop=True -> PAUSE FOR EVERYONE."));
        }

        [Fact]
        public void TheHostClosingItsPauseMenuLiftsThePartnersPauseButNotTheirLevelUp()
        {
            RunTogether();
            _peer.Do("pause 1");
            Assert.True(LineBSession.Until(() => PauseSync.ReasonOf(1) == PauseReason.Pause));

            // PauseTime going to 0 and then back to 1 is the host opening and closing its own
            // pause menu. Closing it lifts slot 1's Pause.
            TimeUtil.PauseTime = 0f;
            LineBSession.Run(0.1f);
            TimeUtil.PauseTime = 1f;
            LineBSession.Run(0.1f);

            Assert.True(Host.Logged("[pause] Host lifted the others' pause (host closed its pause menu): mask=02."));
            Assert.Equal(1f, Time.timeScale);

            // The same open and close does not lift a LevelUp reason, so the clock stays at 0.
            _peer.Do("pause 0");
            _peer.Do("levelup 1");
            Assert.True(LineBSession.Until(() => PauseSync.ReasonOf(1) == PauseReason.LevelUp));
            TimeUtil.PauseTime = 0f;
            LineBSession.Run(0.1f);
            TimeUtil.PauseTime = 1f;
            LineBSession.Run(0.1f);
            Assert.Equal(0f, Time.timeScale);
        }

        [Fact]
        public void ATutorialHintDoesNotStopACoopRun()
        {
            RunTogether();
            var ui = GameManagerUtil.GameplayUIManager;
            ui.TutorialHintPanel = new GameObject("TutorialHintPanel").AddComponent<TutorialHintPanelReferences>();
            ui.PausePanel = new GameObject("PausePanel").AddComponent<PausePanelManager>();

            // The game pauses for the hint it shows.
            ui.TutorialHintPanel.IsOpen = true;
            // With the hint panel open, frozen time is not taken as a pause: the clock keeps
            // running and the local reason stays None.
            TimeUtil.PauseTime = 0f;
            LineBSession.Run(0.2f);
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(PauseReason.None, PauseSync.LocalReason);

            // The Esc pause over it is a pause.
            ui.PausePanel.IsPaused = true;
            // PauseTime is still 0. With the pause panel now open, the same frozen time counts as
            // a Pause and the peer hears about it.
            LineBSession.Run(0.2f);
            Assert.Equal(0f, Time.timeScale);
            Assert.Equal(PauseReason.Pause, PauseSync.LocalReason);
            Assert.NotNull(_peer.WaitFor("[pause] Slot 0 state None -> Pause."));
        }

        [Fact]
        public void AGhostWhoseModelWasClonedInactiveIsRebuiltAtMostThreeTimes()
        {
            RunTogether();
            // Four times in a row, the object of the ghost's first Animator is switched off, and
            // each loop waits up to 1.5 s for a new ghost.
            for (int i = 0; i < 4; i++)
            {
                var ghost = CoopSession.Get(1).Ghost;
                ghost.GetComponentsInChildren<Animator>(true)[0].gameObject.SetActive(false);
                LineBSession.Until(() => CoopSession.Get(1).Ghost != ghost, 1.5f);
            }

            // Only three rebuilds happen. The fourth wait times out, and a ghost still exists
            // afterwards.
            Assert.Equal(3, Host.Log.Count(l => l.Contains("was cloned inactive - rebuilding the ghost (#")));
            Assert.True(Host.Logged("[SoulstoneCoop] Ghost 1 model 'Rig' was cloned inactive - rebuilding the ghost (#3)."));
            Assert.NotNull(CoopSession.Get(1).Ghost);
        }

        [Fact]
        public void ThePartnersClockIsMappedOntoOursByItsFastestArrival()
        {
            // The first sample sets the offset to 20.05 - 9.0 = 11.05 s. Then 9100 ms arriving at
            // 20.12 gives 11.02, which is lower, so it is taken and the result equals the arrival
            // time.
            var clock = new RemoteClock();

            // Sent at 9.0 s of theirs and arriving at 20.05 s of ours.
            Assert.Equal(20.05, clock.ToLocal(9000, 20.05), 3);
            // A quicker arrival lowers the offset; a slower one raises it only a little.
            Assert.Equal(20.12, clock.ToLocal(9100, 20.12), 3);
            // 20.30 - 9.2 = 11.10 is a slower arrival. The offset only creeps from 11.02 to
            // 11.0216, a fiftieth of the 0.08 gap, giving 20.2216. Then 50 ms, far below 9200,
            // starts afresh: an offset of 29.95 gives 30.0.
            Assert.Equal(20.2216, clock.ToLocal(9200, 20.30), 3);
            // Their clock starting again near zero (a new link) starts the offset afresh.
            Assert.Equal(30.0, clock.ToLocal(50, 30.0), 3);
        }

        [Fact]
        public void F6GivesALevelInASessionAndShiftF6Five()
        {
            LineBSession.Menu();
            var p1 = StandInGame.StartMatch();
            StandInGame.ClockUpdates();
            int level = p1._experience.Level;

            // Outside a session F6 leaves the level unchanged.
            LineBGame.Press(Key.F6);
            Assert.Equal(level, p1._experience.Level);

            LineBGame.Press(Key.Insert);
            // Once hosting, F6 gives one level. Shift+F6 then gives five more, for level + 6 in
            // all.
            LineBGame.Press(Key.F6);
            Assert.Equal(level + 1, p1._experience.Level);
            Assert.True(Host.Logged($"[levelup] F6 (debug): +1 level(s), {level} -> {level + 1}."));
            LineBGame.Press(Key.F6, shift: true);
            Assert.Equal(level + 6, p1._experience.Level);
        }
    }
}
