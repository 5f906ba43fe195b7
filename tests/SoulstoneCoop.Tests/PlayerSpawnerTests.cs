// PlayerSpawner: the extra players P2-P4 spawned after the match starts, each the hero their slot
// chose, built from the game's player prefab with the profile's weapon and skin, or else a copy of
// P1; SpawnMissingSoon for players who join during the match; the RunesComponent.UpdateAll guard.
// (P2 spawning as a copy of P1 in a plain 2-pad match is HostTests.TwoPadsJoinOnTheCoopScreenAndTheMatchSpawnsP2.)
using System;
using System.Collections.Generic;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class PlayerSpawnerTests
    {
        [Fact]
        public void P2sHeroIsBuiltFromThePrefabWithTheProfilesWeaponAndSkin()
        {
            Host.MainMenu();
            Host.JoinPlayers(2);
            CoopPlayers.SetHero(1, CharactersType.Minotaur);
            // Cleared so that the assertions below see only the setup recorded while this match
            // spawns its players; a value left over from an earlier test could make them pass or
            // fail for the wrong reason.
            AutomatedTestsUtils.LastSetup = default;

            var p1 = StandInGame.StartMatch();
            // The extra players spawn only after the match starts, so P2 can be read only once
            // this wait succeeds.
            Assert.True(StandInGame.WaitForPlayers(2));

            var p2 = Host.Player(2);
            Assert.NotNull(p2);
            // The log line names the chosen hero, which shows the prefab path ran rather than the
            // copy-of-P1 fallback.
            Assert.True(Host.Logged("[Players] P2 created as Minotaur."));
            var setup = AutomatedTestsUtils.LastSetup;
            Assert.Same(p2, setup.Player);
            Assert.Equal(CharactersType.Minotaur, setup.Hero);
            Assert.Equal("Axe", setup.WeaponId);
            Assert.Equal("MinotaurDefault", setup.Skin?.CharacterSkinID);
            Assert.Contains(p2, CoopPlayers.Extras);
            // P2 is placed three units along P1's right-hand axis. For example, P1 at the origin
            // with no rotation puts P2 at (3, 0, 0).
            Assert.Equal(p1.transform.position + p1.transform.right * 3f, p2.transform.position);
            // The spawned hero must be on the player team whatever team the prefab carries.
            Assert.Equal(Team.Player, p2._team.Team);
        }

        [Fact]
        public void AHeroWithoutAWeaponInTheProfileComesAsACopyOfP1()
        {
            Host.MainMenu();
            Host.JoinPlayers(2);
            CoopPlayers.SetHero(1, OtherHero);
            AutomatedTestsUtils.LastSetup = default;
            // The profile has no weapon saved for this hero.
            var weapons = Global.PlayerProfile.SelectedWeaponPerCharacter.WeaponPerCharacter;
            // The matches are first copied into their own list and only then removed, because
            // removing from the list while the foreach walks it would throw.
            var saved = new List<PlayerProfileSelectedWeaponPerCharacter.WeaponByCharacter>();
            foreach (var w in weapons) if (w.CharacterId == OtherHero) saved.Add(w);
            foreach (var w in saved) weapons.Remove(w);
            try
            {
                StandInGame.StartMatch();
                Assert.True(StandInGame.WaitForPlayers(2));
            }
            finally { foreach (var w in saved) weapons.Add(w); }

            var p2 = Host.Player(2);
            Assert.True(Host.Logged("[Players] Missing prefab/skin/weapon; using a copy of P1."));
            Assert.True(Host.Logged("[Players] P2 created as a copy of P1."));
            // No hero setup was recorded, so the prefab path never ran for this slot.
            Assert.Null(AutomatedTestsUtils.LastSetup.Player);
            Assert.Contains(p2, CoopPlayers.Extras);
            // Exactly one Player2 exists, so the fallback left no half-built hero next to the
            // copy.
            Assert.Single(UnityEngine.Object.FindObjectsOfType<Entity>(), e => e.name == "Player2");
        }

        [Fact]
        public void APlayerWhoJoinsInTheMatchSpawnsAfterATenthOfASecond()
        {
            // Starts a match that already has P1 and P2 spawned, so only a third player joining
            // later is missing.
            Host.Match(2);
            var p2 = Host.Player(2);
            try
            {
                CoopPlayers.JoinTestPlayer();
                PlayerSpawner.SpawnMissingSoon();

                Host.Frames(1);
                // One frame after the request nothing has spawned yet, which shows the spawn waits
                // for its delay.
                Assert.Equal(2, Host.Players().Count);
                Host.Seconds(0.1f);

                Assert.Equal(3, Host.Players().Count);
                Assert.Same(p2, Host.Player(2));   // only the missing slot is filled
                Assert.NotNull(Host.Player(3));
                Assert.True(Host.Logged("[Players] P3 created as a copy of P1."));
            }
            finally { CoopPlayers.LeaveLastTestPlayer(); }
        }

        [Fact]
        public void AHeroSetupThatFailsIsUndoneAndACopyOfP1TakesItsPlace()
        {
            Host.Match(2);
            var profile = Global.PlayerProfile;
            var selected = profile.SelectedCharacter;
            try
            {
                CoopPlayers.JoinTestPlayer();
                CoopPlayers.SetHero(2, CharactersType.Minotaur);
                profile.SelectedCharacter = null;   // the hero's setup throws
                PlayerSpawner.SpawnMissingSoon();
                // Two tenths of a second is past the spawn delay, so the failed attempt and its
                // fallback have both run.
                Host.Seconds(0.2f);

                Assert.True(Host.Logged("[Players] Failed to build P3's hero; using a copy of P1"));
                Assert.True(Host.Logged("[Players] P3 created as a copy of P1."));
                var p3 = Assert.Single(UnityEngine.Object.FindObjectsOfType<Entity>(), e => e.name == "Player3");
                Assert.Equal(3, Host.Players().Count);
                Assert.Same(p3, Host.Player(3));
                // Two extras are P2 and P3's copy. The failed hero was not added to the list.
                Assert.Equal(2, CoopPlayers.Extras.Count);
                // The undone hero must not stay registered, or it would still be counted among the
                // entities.
                Assert.DoesNotContain(EntityRegistry.AllEntities, e => e.name == "Player3" && e != p3);
            }
            finally
            {
                profile.SelectedCharacter = selected;
                CoopPlayers.LeaveLastTestPlayer();
            }
        }

        [Fact]
        public void AHeroFromAPrefabOutsideThePlayerTeamJoinsIt()
        {
            Host.Match(2);
            var prefabTeam = StandInGame.HeroPrefab.GetComponent<TeamComponent>();
            try
            {
                prefabTeam.Team = Team.Enemy;   // as the game's prefab: not on the player team
                CoopPlayers.JoinTestPlayer();
                CoopPlayers.SetHero(2, CharactersType.Minotaur);
                PlayerSpawner.SpawnMissingSoon();
                Host.Seconds(0.2f);

                var p3 = Host.Player(3);
                Assert.True(Host.Logged("[Players] P3 created as Minotaur."));
                // The spawner moves the hero onto the player team even though the prefab was set
                // to Enemy above.
                Assert.Equal(Team.Player, p3._team.Team);
                // The hero must also be registered, so that code walking all entities finds it.
                Assert.Contains(p3, EntityRegistry.AllEntities);
            }
            finally
            {
                prefabTeam.Team = Team.Player;
                CoopPlayers.LeaveLastTestPlayer();
            }
        }

        [Fact]
        public void ACopyOfP1WithoutSplitGamepadsHasItsMovementOff()
        {
            try
            {
                // Set before the match starts, because the copy of P1 is built with the value in
                // force at spawn time.
                Plugin.SplitGamepads.Value = false;
                Host.Match(2);
                Assert.False(Host.Player(2).GetComponent<ECM2.Characters.PlayerCharacter>().enabled);
            }
            finally { Plugin.SplitGamepads.Value = true; }
            // A second match with the option restored shows movement enabled, so the difference
            // comes from the setting alone.
            Host.Match(2);
            Assert.True(Host.Player(2).GetComponent<ECM2.Characters.PlayerCharacter>().enabled);
        }

        [Fact]
        public void RunesUpdateAllFailuresAreSwallowedAndLoggedAtMostEveryTenSeconds()
        {
            Host.Match(2);
            // A separate Harmony id lets the finally remove only this test's patch.
            var fault = new Harmony("tests.runesfault");
            try
            {
                // The prefix throws before the game's own UpdateAll body runs, which stands in for
                // an extra player whose runes were never set up.
                fault.Patch(AccessTools.Method(typeof(RunesComponent), nameof(RunesComponent.UpdateAll)),
                    prefix: new HarmonyMethod(typeof(PlayerSpawnerTests), nameof(RunesFail)));
                Host.Seconds(10f);   // past any earlier note

                // Called directly with no Assert.Throws, so the test fails unless the exception is
                // swallowed.
                RunesComponent.UpdateAll();
                Assert.True(Host.Logged("[Players] RunesComponent.UpdateAll failed (suppressed, next log in 10 s): runes not set up"));

                // Within the ten-second window, a second failure must add nothing to the log.
                Host.ClearLog();
                RunesComponent.UpdateAll();
                Assert.False(Host.Logged("RunesComponent.UpdateAll failed"));
            }
            finally { fault.UnpatchAll("tests.runesfault"); }
        }

        // ---- helpers -------------------------------------------------------------------------

        /// <summary>A second hero.</summary>
        private const CharactersType OtherHero = CharactersType.Elementalist;

        /// <summary>The game's UpdateAll failing on an extra player whose runes aren't set up.</summary>
        private static void RunesFail() => throw new NullReferenceException("runes not set up");
    }
}
