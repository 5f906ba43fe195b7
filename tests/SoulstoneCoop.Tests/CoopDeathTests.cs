// CoopDeath, its offline part: a player who dies with others standing is downed and gets up on a
// timer (sooner with an ally in the zone), the extra lives are one pool held by P1, the body stays
// where it fell, enemies leave the downed alone, only the death's slow motion plays, and a surrender
// ends the match for everyone.
using System;
using Example;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Most tests move P2 to x 10 with AwayFromP1 so P1 is outside P2's revive zone and the timer
    /// runs at normal speed; Kill runs a frame after the hit so the downed state is in place before
    /// any assertion.
    /// </summary>
    public class CoopDeathTests
    {
        [Fact]
        public void AKilledPlayerIsDownedAndGetsUpWhenTheTimerRunsOut()
        {
            Host.Match(2);
            var p2 = AwayFromP1(Host.Player(2));

            Kill(p2);
            Assert.True(CoopDeath.IsDowned(p2));
            Assert.True(Host.Logged("[Death] P2 is down (death #1); gets up on their own in 20 s."));
            // With the default 20 s timer P2 is still killed at 19.5 s; 0.6 s more crosses 20 s
            // and P2 is up with 50 health.
            Host.Seconds(19.5f);
            Assert.True(p2._health.HasBeenKilled);

            Host.Seconds(0.6f);
            Assert.False(p2._health.HasBeenKilled);
            Assert.False(CoopDeath.IsDowned(p2));
            Assert.Equal(50f, p2._health.CurrentHealth);
            Assert.True(Host.Logged("[Death] P2 got up (timer, 20 s, nobody in the zone) with 50 health."));
        }

        [Fact]
        public void EachDeathTakesLongerToGetUpFromUpToTheLimit()
        {
            // Config's Undo puts the old timer values back when the using scope ends; with base 1,
            // increment 2 and limit 4, the deaths wait 1, 1+2 = 3, then 1+4 = 5 capped to 4
            // seconds.
            using var timer = Config(baseSeconds: 1f, increment: 2f, max: 4f);
            Host.Match(2);
            var p2 = AwayFromP1(Host.Player(2));
            foreach (var seconds in new[] { 1, 3, 4 })
            {
                Kill(p2);
                Assert.True(Host.Logged($"gets up on their own in {seconds} s."));
                // The extra 1.5 s covers the timer and the second of invulnerability after getting
                // up, so the next Kill is not absorbed.
                Host.Seconds(seconds + 1.5f);       // up, and past the invulnerability
                Assert.False(CoopDeath.IsDowned(p2));
            }
        }

        [Fact]
        public void AnAllyInTheZoneGetsTheDownedUpFaster()
        {
            using var timer = Config(baseSeconds: 8f, increment: 2f, max: 30f);
            var p1 = Host.Match(2);
            var p2 = AwayFromP1(Host.Player(2));
            Kill(p2);

            // P1 stands 2 m from P2, inside the zone; at four times the speed an 8 s timer ends
            // after 2 s, so 2.1 s is enough and the log names 2 s.
            p1.transform.position = p2.transform.position + new Vector3(2f, 0f, 0f);
            Host.Seconds(2.1f);                     // 8 s at 4 times the speed
            Assert.False(CoopDeath.IsDowned(p2));
            Assert.True(Host.Logged("an ally in the zone for 2 s"));
        }

        [Fact]
        public void ExtraLivesAreOnePoolHeldByP1()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            // The pool is P1's DeathGuards; one frame after setting it, P2's count has been copied
            // from it.
            var pool = p1._inventory.InventoryData;
            pool.DeathGuards = 2;
            Host.Frames(1);
            Assert.Equal(2, p2._inventory.InventoryData.DeathGuards);

            // P2's count going from 2 to 3 is read as one pick-up and added to the pool: 2 + 1 =
            // 3.
            p2._inventory.InventoryData.DeathGuards = 3;        // P2 picked up an extra life
            Host.Frames(1);
            Assert.Equal(3, pool.DeathGuards);
            Assert.True(Host.Logged("[Death] P2 got 1 extra life(s): shared pool now 3."));

            // With lives in the pool a death is not a down: P2 is never killed and the pool goes
            // from 3 to 2.
            Kill(p2);
            Assert.False(CoopDeath.IsDowned(p2));
            Assert.False(p2._health.HasBeenKilled);
            Assert.Equal(2, pool.DeathGuards);
            Assert.True(Host.Logged("[Death] P2 died and used a shared extra life (2 left)."));

            // The game spending one of P2's own lives also takes one from the pool, 2 to 1.
            p2._inventory.ProcDeathGuard();         // the game spends one of P2's lives
            Assert.Equal(1, pool.DeathGuards);
        }

        [Fact]
        public void ADownedBodyThrownFarIsPutBackAndFrozenWhereItFell()
        {
            Host.Match(2);
            var p2 = AwayFromP1(Host.Player(2));
            // A Rigidbody gives the body one physics part to freeze and later release.
            var part = p2.gameObject.AddComponent<Rigidbody>();
            Kill(p2);

            // P2 fell at x 10; moved to x 20, the body is 10 m away, so after 0.6 s it is put back
            // at 10 and made kinematic.
            p2.transform.position = new Vector3(20f, 0f, 0f);  // thrown by the death's physics
            Host.Seconds(0.6f);
            Assert.Equal(10f, p2.transform.position.x, 3);
            Assert.True(part.isKinematic);
            Assert.True(Host.Logged("[Death] Player2's body frozen in place (1 part(s), ragdoll False, put back 10 m"));

            // Past the 20 s timer P2 is up and the part is no longer kinematic.
            Host.Seconds(20f);
            Assert.False(part.isKinematic);
        }

        [Fact]
        public void WithKeepDownedBodyNearOffAThrownBodyStaysWhereItLanded()
        {
            Host.Match(2);
            var p2 = AwayFromP1(Host.Player(2));
            Plugin.KeepDownedBodyNear.Value = false;
            try
            {
                Kill(p2);
                p2.transform.position = new Vector3(20f, 0f, 0f);
                Host.Seconds(0.6f);
                Assert.Equal(20f, p2.transform.position.x, 3);
            }
            finally { Plugin.KeepDownedBodyNear.Value = true; }
        }

        [Fact]
        public void EnemiesLeaveADownedPlayerAlone()
        {
            var p1 = Host.Match(2);
            var p2 = AwayFromP1(Host.Player(2));
            var enemy = StandInGame.SpawnEnemy(Vector3.zero);
            // The enemy's AI is pointed at P2 by hand; Kill must clear it, and the distance search
            // within 50 must return P1 even though P2 is nearer.
            enemy.transform.position = p2.transform.position + new Vector3(0f, 0f, 2f);   // nearer P2 than P1
            var ai = enemy.gameObject.AddComponent<BasicAIComponent>();
            enemy.CacheReferences();
            ai._entityToFollow = p2;
            ai._hasEntityToFollow = true;

            Kill(p2);
            Assert.False(ai._hasEntityToFollow);
            Assert.True(AIUtil.TryGetEntityByDistanceCondition(enemy.transform.position, Team.Player, 50f, out var target));
            Assert.Same(p1, target);
            // A direct health change on downed P2 must report immunity and zero effective damage.
            UnitUtil.ChangeEntityHealth(enemy, p2, -10f, true, out float effective, out _, out bool immune);
            Assert.True(immune);
            Assert.Equal(0f, effective);
        }

        [Fact]
        public void AJustRevivedPlayerTakesNoDamageForASecond()
        {
            using var timer = Config(baseSeconds: 1f, increment: 2f, max: 30f);
            Host.Match(2);
            var p2 = AwayFromP1(Host.Player(2));
            Kill(p2);
            // With a 1 s timer P2 is up at 1.1 s; a 10-point hit then does nothing, and one second
            // later the same hit changes health by -10.
            Host.Seconds(1.1f);
            Assert.False(CoopDeath.IsDowned(p2));

            Assert.Equal(0f, StandInGame.Hit(null, p2, 10f));
            Host.Seconds(1f);
            Assert.Equal(-10f, StandInGame.Hit(null, p2, 10f));
        }

        [Fact]
        public void WhileSomeoneStandsADeathOnlyPlaysTheGamesSlowMotion()
        {
            var p1 = Host.Match(2);
            var p2 = AwayFromP1(Host.Player(2));
            var sequence = SlowSequence();
            try
            {
                Kill(p2);
                // The game's death routine is built by hand with its owner set; a state still at 0
                // after starting means it stopped before the game's end of the match, while -1
                // after P1 dies too means it ran through.
                var routine = new DeathSequenceManager._DeathSequenceRoutine_d__20(0) { __4__this = sequence };
                sequence.StartCoroutine(routine);
                Assert.Equal(0, routine.__1__state);        // the game's end of the match never ran
                Host.Seconds(0.5f);
                // The curve rises from 0.2 to 1 over 2 s, so at 0.5 s slow motion is below 0.5,
                // and after 2.5 s in all it is back at 1.
                Assert.True(TimeUtil.SlowMotionTime < 0.5f);
                Host.Seconds(2f);
                Assert.Equal(1f, TimeUtil.SlowMotionTime);

                Kill(p1);                           // nobody stands: the game ends the match
                routine = new DeathSequenceManager._DeathSequenceRoutine_d__20(0) { __4__this = sequence };
                sequence.StartCoroutine(routine);
                Assert.Equal(-1, routine.__1__state);
            }
            finally { Host.MainMenu(); }
        }

        [Fact]
        public void TheLastDeathDuringTheSlowMotionPutsThePhysicsStepBack()
        {
            var p1 = Host.Match(2);
            var sequence = SlowSequence();
            try
            {
                Kill(AwayFromP1(Host.Player(2)));
                sequence.StartCoroutine(new DeathSequenceManager._DeathSequenceRoutine_d__20(0) { __4__this = sequence });
                Host.Seconds(0.5f);
                // The physics step is shortened during slow motion; the last death must restore
                // 0.02 at once when the game's own sequence starts.
                Assert.True(Time.fixedDeltaTime < 0.02f);

                Kill(p1);
                sequence.StartCoroutine(new DeathSequenceManager._DeathSequenceRoutine_d__20(0) { __4__this = sequence });
                Assert.Equal(0.02f, Time.fixedDeltaTime);
            }
            finally { Host.MainMenu(); }
        }

        private static DeathSequenceManager SlowSequence()
        {
            // A fresh manager with a known curve and duration, so the timings asserted above do
            // not depend on scene data.
            var sequence = new GameObject("DeathSequenceManager").AddComponent<DeathSequenceManager>();
            sequence.SlowTimeCurve = new AnimationCurve(new Keyframe(0f, 0.2f), new Keyframe(1f, 1f));
            sequence.SlowTimeDuration = 2f;
            return sequence;
        }

        [Fact]
        public void ASurrenderEndsTheMatchForEveryone()
        {
            var p1 = Host.Match(2);
            var p2 = AwayFromP1(Host.Player(2));
            Kill(p2);

            // A surrender while P2 is downed kills P1 and clears P2's downed state; 21 s later,
            // past the 20 s timer, P2 is still killed, so the timer no longer runs.
            GameManagerUtil.Surrender();
            Host.Frames(1);
            Assert.True(p1._health.HasBeenKilled);
            Assert.False(CoopDeath.IsDowned(p2));
            Assert.True(Host.Logged("[Death] Surrender: the match ends for everyone."));
            Host.Seconds(21f);
            Assert.True(p2._health.HasBeenKilled);
        }

        [Fact]
        public void WithTheRulesOffADeadPlayerStaysDead()
        {
            Host.Match(2);
            var p2 = AwayFromP1(Host.Player(2));
            // With the rules off a death neither downs P2 nor logs it; the option is restored in
            // finally.
            Plugin.CoopDeathRules.Value = false;
            try
            {
                Kill(p2);
                Assert.False(CoopDeath.IsDowned(p2));
                Assert.False(Host.Logged("is down"));
            }
            finally { Plugin.CoopDeathRules.Value = true; }
        }

        // ---- helpers ----

        private static IDisposable Config(float baseSeconds, float increment, float max)
        {
            // The current values are kept before being overwritten, so the returned Undo can
            // restore them when disposed.
            float b = Plugin.ReviveBaseSeconds.Value, i = Plugin.ReviveIncrementSeconds.Value, m = Plugin.ReviveMaxSeconds.Value;
            Plugin.ReviveBaseSeconds.Value = baseSeconds;
            Plugin.ReviveIncrementSeconds.Value = increment;
            Plugin.ReviveMaxSeconds.Value = max;
            return new TestScene.Undo(() =>
            {
                Plugin.ReviveBaseSeconds.Value = b;
                Plugin.ReviveIncrementSeconds.Value = i;
                Plugin.ReviveMaxSeconds.Value = m;
            });
        }

        // The hero walks out of P1's revive zone.
        private static Entity AwayFromP1(Entity hero)
        {
            // At x 10 the hero is outside P1's revive zone, assuming P1 starts near the origin.
            hero.transform.position = new Vector3(10f, 0f, 0f);
            return hero;
        }

        // A lethal hit, and the frame that follows it.
        private static void Kill(Entity hero)
        {
            // The null source makes the hit come from no player; the frame after it lets the death
            // handling run before the caller checks.
            StandInGame.Hit(null, hero, 1000f);
            Host.Frames(1);
        }
    }
}
