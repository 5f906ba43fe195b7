// CoopAscensions: P1's unique skill mirrored onto the extra players, the skill back on after getting
// up or spawning, and the extras' unique-skill model setup retried and checked.
using System;
using Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Checks that the extra players' unique skill follows P1's starts and pauses, comes back on
    /// when an extra gets up, and has its model setup run again on spawn and checked later. Each
    /// test builds a match through Host, drives players with StartAscension and PauseAscension and
    /// advances time, then asserts on entity state and on the log lines the co-op code writes. The
    /// helpers change shared things: the hero prefab, the job runner and the revive time. Each
    /// returns an IDisposable that puts them back, and a using around it keeps later tests
    /// unaffected even when an assertion fails.
    /// </summary>
    public class CoopAscensionsTests
    {
        [Fact]
        public void P1sUniqueSkillIsStartedAndPausedOnTheExtrasToo()
        {
            // Host.Match returns P1, and the extras are fetched by player number. Pausing the
            // extras first means a later true result can only come from P1's start being copied to
            // them, not from how they spawned.
            var p1 = Host.Match(3);
            Entity p2 = Host.Player(2), p3 = Host.Player(3);
            p2.PauseAscension();
            p3.PauseAscension();

            p1.StartAscension();
            Assert.True(p2.AscensionStarted && p3.AscensionStarted);
            Assert.True(Host.Logged("[Ascension] P1's unique skill started: extras too."));

            // P1's own pause is copied as well, so both extras end paused.
            p1.PauseAscension();
            Assert.False(p2.AscensionStarted || p3.AscensionStarted);
        }

        [Fact]
        public void OnlyP1sOwnStartsAndPausesAreCopied()
        {
            var p1 = Host.Match(3);
            Entity p2 = Host.Player(2), p3 = Host.Player(3);
            p1.StartAscension();

            // An extra's own pause must stay its own: P1 and the other extra keep their skill
            // started.
            p2.PauseAscension();                    // an extra's own pause
            Assert.True(p1.AscensionStarted && p3.AscensionStarted);

            // HasBeenKilled is set before the pause so the pause counts as caused by death. Such a
            // pause stays with P1, which is why P3 is still started afterwards.
            p1._health.HasBeenKilled = true;        // P1's death pauses their skill
            p1.PauseAscension();
            Assert.True(p3.AscensionStarted);
            Assert.True(Host.Logged("paused by their death: not copied to the extras"));
        }

        [Fact]
        public void AnExtraSpawnsWithTheUniqueSkillStartedWhateverP1DidLastMatch()
        {
            var p1 = Host.Match(2);
            p1.StartAscension();
            p1.PauseAscension();

            // A new match is built after P1 started and then paused. The extra still spawns with
            // the skill started, and the log gives P1's state as Unknown.
            Host.Match(2);
            Assert.True(Host.Player(2).AscensionStarted);
            Assert.True(Host.Logged("[Ascension] P2's unique skill started (P1's: Unknown)."));
        }

        [Fact]
        public void AnExtraWhoGetsUpHasTheUniqueSkillStartedAgain()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            p1.StartAscension();
            // FastRevive makes 1.5 seconds enough to get up. The using block puts the old revive
            // time back even if an assertion inside it fails.
            using (FastRevive())
            {
                // Down pauses the skill the way the game does on death, so a started skill at the
                // end can only come from the get-up path.
                Down(p2);
                Host.Seconds(1.5f);
            }
            Assert.True(p2.AscensionStarted);
            Assert.True(Host.Logged("[Ascension] P2 got up: unique skill started again."));
        }

        [Fact]
        public void AnExtraWhoGetsUpWhileP1sSkillIsPausedStaysPaused()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            p1.StartAscension();
            p1.PauseAscension();
            using (FastRevive())
            {
                Down(p2);
                Host.Seconds(1.5f);
            }
            // P2 did get up, since they are no longer marked killed, yet stays paused because P1's
            // skill was paused at that moment.
            Assert.False(p2._health.HasBeenKilled);
            Assert.False(p2.AscensionStarted);
        }

        [Fact]
        public void APanthersModelSetupIsRunAgainWhenTheExtraSpawnsAndCheckedFiveSecondsLater()
        {
            // The three undos run in reverse order when the test ends. The job runner is kept
            // across scene loads so it survives the match scene's load.
            using var hero = HeroWith<NaturesGuardianComponent>();
            using var jobs = JobRunnerAcrossScenes();
            MatchWithP2sOwnHero();
            var p2 = Host.Player(2);
            var panther = p2.GetComponent<NaturesGuardianComponent>();

            // Right after spawn the panther is set up, and its original model is the
            // PlayerPrefabReferences under P2. The profile's selected character still reads
            // Minotaur.
            Assert.True(panther._setUp);
            Assert.Same(p2.GetComponentInChildren<PlayerPrefabReferences>(), panther._originalModel);
            Assert.Equal(CharactersType.Minotaur, Global.PlayerProfile.SelectedCharacter.CharacterIdAsEnum);
            Assert.True(Host.Logged("[Ascension] P2's panther wasn't set up; set up again (model was missing"));

            // 5.1 seconds passes the check that runs five seconds after spawn, which then reports
            // the panther set up and not paused.
            Host.Seconds(5.1f);
            Assert.True(Host.Logged("[Ascension] P2's panther is set up (paused False)."));
        }

        [Fact]
        public void AtTheCheckASkillLeftUnsetIsSetUpAgainOnceAndAPausedOneIsLeft()
        {
            // Two unique-skill components go on the prefab: the Mechatron left unset, and the
            // Siege Expert marked paused through the setup callback before any spawn.
            using var hero = HeroWith<MechatronComponent>();
            using var paused = HeroWith<SiegeExpertComponent>(c => c._isPaused = true);
            using var jobs = JobRunnerAcrossScenes();
            MatchWithP2sOwnHero();
            var p2 = Host.Player(2);

            // At the check the unset Mechatron is set up again. The paused Siege Expert is left
            // alone: it stays unset and is never logged as set up again.
            Host.Seconds(5.1f);
            Assert.True(Host.Logged("[Ascension] P2's Mechatron is NOT set up (paused False)."));
            Assert.True(Host.Logged("[Ascension] P2's Mechatron set up again."));
            Assert.True(p2.GetComponent<MechatronComponent>()._setUp);
            Assert.False(p2.GetComponent<SiegeExpertComponent>()._isSetup);
            Assert.False(Host.Logged("P2's Siege Expert set up again"));

            // A second check, five seconds later, finds the Mechatron set up and notes that this
            // came after a second setup.
            Host.Seconds(5.1f);
            Assert.True(Host.Logged("[Ascension] P2's Mechatron is set up (paused False, after a second setup)."));
        }

        // ---- helpers ----

        // A match in which P2 plays a hero of their own, as the pre-match setup hands it out, so the
        // spawner builds P2 from the hero prefab.
        private static void MatchWithP2sOwnHero()
        {
            Host.MainMenu();
            Host.JoinPlayers(2);
            // Slot 1 is P2 here, as the log line checked below shows.
            CoopPlayers.SetHero(1, CharactersType.Minotaur);
            StandInGame.StartMatch();
            Assert.True(StandInGame.WaitForPlayers(2));
            Assert.True(Host.Logged("[Players] P2 created as Minotaur."));
        }

        // The hero prefab with this unique skill's component (not set up) and a model under it.
        private static IDisposable HeroWith<T>(Action<T> setup = null) where T : Component
        {
            Host.Load();
            var prefab = StandInGame.HeroPrefab.gameObject;
            // The component goes on the shared prefab, so every hero spawned while the undo is
            // live carries it. The optional callback can change it before any spawn.
            var component = prefab.AddComponent<T>();
            setup?.Invoke(component);
            // Passing true includes inactive children. A model is only made when none exists, and
            // the undo destroys only a model made here, never one that was already there.
            var model = prefab.GetComponentInChildren<PlayerPrefabReferences>(true);
            GameObject modelGo = null;
            if (model == null)
            {
                modelGo = new GameObject("Model");
                modelGo.transform.SetParent(prefab.transform, false);
                modelGo.AddComponent<PlayerPrefabReferences>();
            }
            return new TestScene.Undo(() =>
            {
                Object.DestroyImmediate(component);
                if (modelGo != null) Object.DestroyImmediate(modelGo);
            });
        }

        // The game's job runner, which lives across scenes.
        private static IDisposable JobRunnerAcrossScenes()
        {
            // The undo destroys the new runner and restores whatever JobRunner.Instance held
            // before it was made.
            var before = JobRunner.Instance;
            var go = new GameObject("JobRunner");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<JobRunner>();
            return new TestScene.Undo(() => { Object.DestroyImmediate(go); JobRunner.Instance = before; });
        }

        private static IDisposable FastRevive()
        {
            float before = Plugin.ReviveBaseSeconds.Value;
            // Cuts the base revive time to one second, so the 1.5-second waits in the get-up tests
            // are long enough.
            Plugin.ReviveBaseSeconds.Value = 1f;
            return new TestScene.Undo(() => Plugin.ReviveBaseSeconds.Value = before);
        }

        // A lethal hit; the game pauses a dead hero's unique skill.
        private static void Down(Entity hero)
        {
            // A 1000-point hit with no source. One frame later the co-op code must count the hero
            // as downed.
            StandInGame.Hit(null, hero, 1000f);
            hero.PauseAscension();
            Host.Frames(1);
            Assert.True(CoopDeath.IsDowned(hero));
        }
    }
}
