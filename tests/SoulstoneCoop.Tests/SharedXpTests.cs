// SharedXp: every living player takes the game's crystal pickup pass in turn (the pass collects for
// GameManagerUtil.PlayerEntities[0]), and the crystal cap pays what doesn't fit on the ground straight
// to P1's pool. (P2's XP going to P1 is HostTests.XpEarnedByP2GoesToP1.)
using System;
using System.Collections.Generic;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Each test starts its own match with Host.Match and puts back any plug-in option or crystal
    /// list it changes, since the next test reads the same static state.
    /// </summary>
    public class SharedXpTests
    {
        [Fact]
        public void EachPlayerTakesTheCrystalPickupInTurn()
        {
            var p1 = Host.Match(3);
            // A snapshot of the order with P1 first. After every frame the list must match it
            // again, which proves the pass's swap of index 0 is undone.
            var order = Host.Players();
            var picked = new HashSet<Entity>();
            // With three players, three frames give each player one turn, so the set collects all
            // three.
            for (int i = 0; i < 3; i++)
            {
                Host.Frames(1);
                picked.Add(XpDropper.LastPickupPlayer);
                Assert.Equal(order, Host.Players());   // swapped back after the pass
            }
            Assert.Equal(new HashSet<Entity> { p1, Host.Player(2), Host.Player(3) }, picked);
        }

        [Fact]
        public void ACrystalPickedUpOnP2sTurnGoesToP1()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            if (Time.frameCount % 2 == 0) Host.Frames(1);   // an odd frame is P2's turn
            float p1Before = p1._experience._experienceToAdd, p2Before = p2._experience._experienceToAdd;
            // One crystal worth 5 XP is put on the ground for this pass to collect.
            XpDropper._xpCpuState.Add(new XpDropper.XpCpuState { Experience = 5f });

            XpDropper.OnUpdate();

            // P2 collected the crystal on its turn, but the 5 XP goes to P1's pending experience
            // and P2's stays the same.
            Assert.Same(p2, XpDropper.LastPickupPlayer);
            Assert.Equal(p1Before + 5f, p1._experience._experienceToAdd);
            Assert.Equal(p2Before, p2._experience._experienceToAdd);
        }

        [Fact]
        public void ADownedPlayersTurnStaysWithP1()
        {
            var p1 = Host.Match(2);
            // A hit of 1000 downs P2. From then on every frame's turn stays with P1, including the
            // odd frames that would be P2's.
            StandInGame.Hit(null, Host.Player(2), 1000f);
            for (int i = 0; i < 4; i++)
            {
                Host.Frames(1);
                Assert.Same(p1, XpDropper.LastPickupPlayer);
            }
        }

        [Fact]
        public void SharedXpOffLeavesPickupAndXpToEachPlayer()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            try
            {
                // Turned off inside the try so that the finally restores it even if an assertion
                // fails.
                Plugin.SharedXp.Value = false;
                for (int i = 0; i < 2; i++)
                {
                    Host.Frames(1);
                    Assert.Same(p1, XpDropper.LastPickupPlayer);
                }
                float p1Before = p1._experience._experienceToAdd, p2Before = p2._experience._experienceToAdd;
                // With sharing off, XP picked up by P2 stays with P2.
                StandInGame.PickUpXp(p2, 5f);
                Assert.Equal(p2Before + 5f, p2._experience._experienceToAdd);
                Assert.Equal(p1Before, p1._experience._experienceToAdd);
            }
            finally { Plugin.SharedXp.Value = true; }
        }

        [Fact]
        public void APickupPassThatThrowsStillGetsP1BackFirst()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            var fault = new Harmony("tests.xpfault");
            try
            {
                if (Time.frameCount % 2 == 0) Host.Frames(1);   // an odd frame is P2's turn
                // Priority.Last makes this prefix run after the plug-in's own prefix, so the
                // turn's player is already at index 0 when it throws.
                fault.Patch(AccessTools.Method(typeof(XpDropper), nameof(XpDropper.OnUpdate)),
                    prefix: new HarmonyMethod(typeof(SharedXpTests), nameof(PassFails)) { priority = Priority.Last });

                // Reset so the assertion below sees only what this call recorded.
                _inside = null;
                // The exception still reaches the caller; it is not swallowed here.
                Assert.Throws<InvalidOperationException>(() => XpDropper.OnUpdate());

                // P2 was at index 0 while the pass ran, as its turn requires.
                Assert.Same(p2, _inside);
                // Even after the throw, P1 is back in first place.
                Assert.Equal(new List<Entity> { p1, p2 }, Host.Players());
            }
            finally { fault.UnpatchAll("tests.xpfault"); }
        }

        [Fact]
        public void CrystalsPastTheCapGoStraightToP1()
        {
            var p1 = Host.Match(2);
            try
            {
                // With the cap at 400, a ground of 399 crystals leaves room for exactly one.
                Ground(399);
                float before = p1._experience._experienceToAdd;
                // -1 marks "no drop", since a real drop amount would overwrite it.
                XpDropper.LastDropAmount = -1;

                // 25 XP in crystals of 10 wants 3 crystals; 1 fits: 10 XP drops, 15 go to P1.
                XpDropper.Drop(Vector3.zero, 25, 10);
                Assert.Equal(10, XpDropper.LastDropAmount);
                Assert.Equal(before + 15f, p1._experience._experienceToAdd);
                Assert.True(Host.Logged("[XP] crystal limit 400: 1 drop(s) went straight to the team (15 XP) since the last note; 399 crystals on the ground."));

                // The ground is full: nothing drops, all of it goes to P1, and no second note within 30 s.
                Ground(400);
                XpDropper.LastDropAmount = -1;
                Host.ClearLog();
                XpDropper.Drop(Vector3.zero, 25, 10);
                Assert.Equal(-1, XpDropper.LastDropAmount);
                // The 15 XP from the first drop plus the whole 25 from this one make 40.
                Assert.Equal(before + 40f, p1._experience._experienceToAdd);
                Assert.False(Host.Logged("[XP] crystal limit"));
            }
            finally { XpDropper._xpCpuState.Clear(); }
        }

        [Fact]
        public void CapZeroLeavesEveryDropAlone()
        {
            var p1 = Host.Match(2);
            try
            {
                // A cap of zero turns the limit off, so even 1000 crystals on the ground stop
                // nothing.
                Plugin.XpCrystalsMax.Value = 0;
                Ground(1000);
                float before = p1._experience._experienceToAdd;
                XpDropper.Drop(Vector3.zero, 25, 10);
                Assert.Equal(25, XpDropper.LastDropAmount);
                Assert.Equal(before, p1._experience._experienceToAdd);
            }
            finally
            {
                // Back to 400, the limit that the note in CrystalsPastTheCapGoStraightToP1
                // expects.
                Plugin.XpCrystalsMax.Value = 400;
                XpDropper._xpCpuState.Clear();
            }
        }

        // ---- helpers -------------------------------------------------------------------------

        private static Entity _inside;

        /// <summary>The game's pickup pass failing, after the plug-in's prefix has run.</summary>
        private static void PassFails()
        {
            // Records who is at index 0 while the pass runs, so the test can check whose turn it
            // was.
            _inside = GameManagerUtil.PlayerEntities[0];
            throw new InvalidOperationException("pickup pass failed");
        }

        /// <summary>This many crystals on the ground.</summary>
        private static void Ground(int count)
        {
            // Cleared first so that the ground holds exactly this many crystals, each with default
            // values.
            XpDropper._xpCpuState.Clear();
            for (int i = 0; i < count; i++) XpDropper._xpCpuState.Add(new XpDropper.XpCpuState());
        }
    }
}
