// CoopSpawns: the waves grow with the team (extra copies, elites, budgets), spawn around every player,
// keep their pace to how many are alive, and the bodies and the far-away recycling follow the team.
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// StandInGame.Enemies() lists every enemy present, so each count includes the spawned enemy
    /// and its extra copies. Every option a test changes is restored in a finally.
    /// </summary>
    public class CoopSpawnsTests
    {
        // ---- The waves ---------------------------------------------------------------------------

        [Fact]
        public void EachWaveEnemyBringsItsShareOfExtraCopies()
        {
            Host.Match(2);
            // 1.5 extra per enemy with two players: one copy, then two.
            StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f));
            // The first enemy with a share of 1.5 brings one copy and carries 0.5, making 2 in
            // all.
            Assert.Equal(2, StandInGame.Enemies().Count);
            StandInGame.SpawnEnemy(new Vector3(0f, 0f, 12f));
            // The second enemy's 1.5 plus the carried 0.5 gives two copies, so the count is 2 + 3
            // = 5.
            Assert.Equal(5, StandInGame.Enemies().Count);
        }

        [Fact]
        public void ElitesBringCopiesByTheEliteFactorNeverAboveTheEnemyFactor()
        {
            Host.Match(2);
            // Elites 1.5x with two players: every second elite brings one more.
            Elite(); Elite();
            // The first elite's 0.5 brings no copy. The second elite's share reaches 1.0 and
            // brings one copy, so the count is 3.
            Assert.Equal(3, StandInGame.Enemies().Count);

            float elites = Plugin.EliteIncreasePerExtraPlayer.Value, enemies = Plugin.EnemyIncreasePerExtraPlayer.Value;
            Plugin.EliteIncreasePerExtraPlayer.Value = 3f;
            Plugin.EnemyIncreasePerExtraPlayer.Value = 0.5f;
            // The elite factor of 3 is capped by the enemy factor of 0.5, so the two elites earn
            // 0.5 each. Only the second brings a copy, and the count rises by 3, from 3 to 6.
            try { Elite(); Elite(); }
            finally
            {
                Plugin.EliteIncreasePerExtraPlayer.Value = elites;
                Plugin.EnemyIncreasePerExtraPlayer.Value = enemies;
            }
            Assert.Equal(6, StandInGame.Enemies().Count);
        }

        [Fact]
        public void AChestsGuardiansAreNeitherMultipliedNorToughened()
        {
            var p1 = Host.Match(2);
            var chest = new GameObject("GuardedChest").AddComponent<InteractableGuardedRewardObject>();
            chest.transform.position = new Vector3(0f, 0f, 10f);
            chest.Guardians.Add(new EntityByEnemyPrefabData { Prefab = StandInGame.EnemyPrefab, Tier = 1 });
            chest.Guardians.Add(new EntityByEnemyPrefabData { Prefab = StandInGame.EnemyPrefab, Tier = 1 });

            // The chest's two guardian entries give exactly two enemies, with no extra copies.
            chest.TrySpawnGuardians();

            var guardians = StandInGame.Enemies();
            Assert.Equal(2, guardians.Count);
            // Hit returns -21 for a 21-damage hit, so the guardian takes the full hit with no
            // added toughness.
            Assert.Equal(-21f, StandInGame.Hit(p1, guardians[0], 21f), 3);
        }

        [Fact]
        public void WaveEnemiesSpawnInTurnsAroundEachPlayer()
        {
            Host.Match(2);
            var p2 = Host.Player(2);
            p2.transform.position = new Vector3(100f, 0f, 0f);
            float enemies = Plugin.EnemyIncreasePerExtraPlayer.Value;
            bool debug = Plugin.Debug.Value;
            // A factor of 0 stops extra copies, so only the two spawned enemies exist. Debug on
            // lets the move be logged.
            Plugin.EnemyIncreasePerExtraPlayer.Value = 0f;
            Plugin.Debug.Value = true;
            try
            {
                StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f));
                StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f));
            }
            finally
            {
                Plugin.EnemyIncreasePerExtraPlayer.Value = enemies;
                Plugin.Debug.Value = debug;
            }
            var at = StandInGame.Enemies().Select(e => e.transform.position).ToList();
            Assert.Equal(2, at.Count);
            Assert.Contains(new Vector3(0f, 0f, 10f), at);
            // The first enemy stays where the game put it, near P1. The second is moved to P2, so
            // wave enemies go to the players in turn.
            Assert.Contains(new Vector3(100f, 0f, 0f), at);
            Assert.True(Host.Logged("[Spawn] moved a wave enemy so that Player2 fights alongside Player1 (distance from 10)."));
        }

        [Fact]
        public void WithSplitSpawnsOffTheyStayWhereTheGameSpawnsThem()
        {
            Host.Match(2);
            Host.Player(2).transform.position = new Vector3(100f, 0f, 0f);
            bool was = Plugin.SplitSpawns.Value;
            Plugin.SplitSpawns.Value = false;
            try
            {
                for (int i = 0; i < 3; i++) StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f));
            }
            finally { Plugin.SplitSpawns.Value = was; }
            // With SplitSpawns off, all three enemies stay at the game's spot even though P2 is
            // 100 units away.
            Assert.All(StandInGame.Enemies(), e => Assert.Equal(new Vector3(0f, 0f, 10f), e.transform.position));
        }

        // ---- The spawners' budgets and pace ------------------------------------------------------

        [Fact]
        public void ASpawnQueuesAliveLimitGrowsOnceByTheEnemyFactor()
        {
            Host.Match(2);
            var queue = new GameObject("SpawnQueues").AddComponent<GameManagerSpawnQueuesBaseComponent>();
            queue.AliveUnitLimit = 40;

            // The second OnUpdate must leave the limit alone, so the factor is applied only once
            // per spawn queue.
            queue.OnUpdate();
            queue.OnUpdate();

            // The limit is scaled by 1 + 1.5 for the one extra player: 40 × 2.5 = 100.
            Assert.Equal(100, queue.AliveUnitLimit);
            Assert.True(Host.Logged("[Spawn] GameManagerSpawnQueuesBaseComponent: alive limit 40 -> 100."));
        }

        [Fact]
        public void TheWavePaceQuickensWithFewAliveAndSlowsWithMany()
        {
            Host.Match(2);
            var spawner = Spawner(target: 2, delay: 10f);
            // The same factor applies to the spawner: a target of 2 × 2.5 gives 5.
            Assert.Equal(5, spawner.MaxTargetEnemiesAlive);
            Assert.True(Host.Logged("[Spawn] GameManagerRegularEnemyContinuousSpawnComponent: target enemies alive 2 -> 5"));

            Host.Seconds(3f);
            // After three seconds with few enemies alive, the delay drops below the game's 10
            // seconds.
            Assert.True(spawner.DelayBetweenWaves < 10f);
            // A quicker pace also brings more extra copies: two for this enemy instead of one.
            StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f));
            // The spawned enemy and its two copies make 3.
            Assert.Equal(3, StandInGame.Enemies().Count);

            // Twelve more enemies, with their copies, crowd the map. Five seconds later the delay
            // has risen above 10.
            for (int i = 0; i < 12; i++) StandInGame.SpawnEnemy(new Vector3(i, 0f, 10f));
            Host.Seconds(5f);
            Assert.True(spawner.DelayBetweenWaves > 10f);
        }

        [Fact]
        public void WithAdaptiveSpawnsOffTheGamesWaveDelayStays()
        {
            Host.Match(2);
            bool was = Plugin.AdaptiveSpawns.Value;
            Plugin.AdaptiveSpawns.Value = false;
            try
            {
                var spawner = Spawner(target: 2, delay: 10f);
                Host.Seconds(3f);
                // With AdaptiveSpawns off, the game's 10-second delay is left unchanged after
                // three seconds.
                Assert.Equal(10f, spawner.DelayBetweenWaves);
            }
            finally { Plugin.AdaptiveSpawns.Value = was; }
        }

        // ---- Bodies and recycling ----------------------------------------------------------------

        [Fact]
        public void BodiesDissolveSoonerWithMorePlayers()
        {
            var p1 = Host.Match(2);
            var enemy = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f));
            StandInGame.Hit(p1, enemy, 1000f);
            // Unregistering the dead enemy is the point where the body's timing is decided. The
            // next frame applies it to the dissolve values set just below.
            EntityRegistry.UnregisterEntity(enemy);
            var health = enemy._health;
            health.TriggeredDissolve = true;
            health.CurrentTimeToWaitUntilDissolve = 6f;

            Host.Frames(1);

            // With two players the 6-second wait is halved to 3 seconds and the dissolve speed
            // doubles from 1 to 2.
            Assert.Equal(3f, health.CurrentTimeToWaitUntilDissolve, 3);
            Assert.Equal(2f, health.DissolveSpeedMultiplier, 3);
            Assert.True(Host.Logged("[Bodies] a body waits 6 s before dissolving, dissolve speed 1; with 2 player(s): 3 s, speed 2."));
        }

        [Fact]
        public void WithFasterBodiesOffABodyKeepsTheGamesTime()
        {
            var p1 = Host.Match(2);
            var enemy = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f));
            StandInGame.Hit(p1, enemy, 1000f);
            bool was = Plugin.FasterBodies.Value;
            Plugin.FasterBodies.Value = false;
            // Turning the option off only around the unregister call is enough for the body to
            // keep its 6-second wait and speed 1.
            try { EntityRegistry.UnregisterEntity(enemy); }
            finally { Plugin.FasterBodies.Value = was; }
            enemy._health.TriggeredDissolve = true;
            enemy._health.CurrentTimeToWaitUntilDissolve = 6f;

            Host.Frames(1);

            Assert.Equal(6f, enemy._health.CurrentTimeToWaitUntilDissolve);
            Assert.Equal(1f, enemy._health.DissolveSpeedMultiplier);
        }

        [Fact]
        public void AnEnemyFarFromP1ButNearAnotherPlayerIsNotRecycled()
        {
            Host.Match(2);
            Host.Player(2).transform.position = new Vector3(80f, 0f, 0f);
            var near = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f));
            var far = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f));
            // The near enemy is 5 units from P2 at (80, 0, 0). The far one is 200 units from P1
            // and even farther from P2.
            near.transform.position = new Vector3(85f, 0f, 0f);
            far.transform.position = new Vector3(0f, 0f, 200f);

            EntityRegistry.FarFromPlayers.Add(near);
            EntityRegistry.FarFromPlayers.Add(far);
            // The recycler goes through FarFromPlayers and deactivates only the enemy that is far
            // from every player.
            EntityRegistry.DefaultContinuousRecycler();

            Assert.True(near.gameObject.activeSelf);
            Assert.False(far.gameObject.activeSelf);
            Assert.True(Host.Logged($"[Spawn] {near.name} is far from P1 but near P2: not recycled."));
        }

        // An elite of a wave, through the game's spawn.
        private static Entity Elite()
        {
            var data = new EntityByEnemyPrefabData { Prefab = StandInGame.EnemyPrefab, Tier = 1 };
            // The elite goes through the game's EnemyPrefabsUtil.SpawnEnemyEntity instead of
            // StandInGame.SpawnEnemy, and Setup is called on the entity it returns.
            var e = EnemyPrefabsUtil.SpawnEnemyEntity(data, 0f, true, new Vector3(0f, 0f, 10f));
            e.Setup();
            return e;
        }

        // The map's continuous spawner, as the game updates it once.
        private static GameManagerRegularEnemyContinuousSpawnComponent Spawner(int target, float delay)
        {
            var spawner = new GameObject("ContinuousSpawner").AddComponent<GameManagerRegularEnemyContinuousSpawnComponent>();
            spawner.MaxTargetEnemiesAlive = target;
            spawner.DelayBetweenWaves = delay;
            // A single OnUpdate applies the team's scaling to the target and the delay before the
            // test reads them.
            spawner.OnUpdate();
            return spawner;
        }
    }
}
