// Line B's driver (CoopBehaviour, EntryPatch, Perf, WorldTelemetry) and the guest's spawn block
// (ClientSpawnBlock): this process at the line-B menu or in a run, with the other PC (LineBPeer)
// where a session is needed.
using System;
using System.Linq;
using Example;
using SoulstoneCoop.Net;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class LineBBehaviourTests : IDisposable
    {
        /// <summary>
        /// Started only by the tests that need the other PC; Dispose stops it if it was made.
        /// </summary>
        private LineBPeer _peer;

        /// <summary>
        /// xUnit builds a new instance for each test, so the plug-in is loaded before every test.
        /// </summary>
        public LineBBehaviourTests() => Host.Load();

        /// <summary>
        /// Stops the peer, leaves any session and returns to the main menu so that the next test
        /// starts from there.
        /// </summary>
        public void Dispose()
        {
            _peer?.Dispose();
            LineBSession.Leave();
            Host.MainMenu();
        }

        /// <summary>This process joins a host on the other PC (Delete) and starts its run.</summary>
        private Entity ClientInRun()
        {
            LineBSession.Menu();
            // The other process is started as the host; pressing Delete here joins it, and slot 1
            // is the guest's place, the host being slot 0.
            _peer = new LineBPeer("--host");
            LineBGame.Press(Key.Delete);
            Assert.True(LineBSession.Until(() => Players.MySlot == 1), "never joined");
            // Only once joined does the run start on this, the guest's, side; its hero is
            // returned.
            return StandInGame.StartMatch();
        }

        [Fact]
        public void TheMainMenuMakesTheCoopBehaviourOnceAndItTicks()
        {
            // A peer started with no arguments is a game at the menu; its log shows the behaviour
            // being made and ticking.
            _peer = new LineBPeer();
            Assert.True(_peer.Saw("[SoulstoneCoop] CoopBehaviour created and attached."));
            Assert.NotNull(_peer.WaitFor("[SoulstoneCoop] First Update() tick received."));

            // Going through the menus again here still leaves a single CoopBehaviour, on the
            // object named SoulstoneCoop, and logs no new creation.
            LineBSession.Menu();
            LineBGame.Menu();
            var behaviours = UnityEngine.Object.FindObjectsOfType<CoopBehaviour>();
            var coop = Assert.Single(behaviours);
            Assert.Equal("SoulstoneCoop", coop.gameObject.name);
            Assert.False(Host.Logged("CoopBehaviour created"));
            // It keeps the game running in the background, whatever set it off.
            UnityEngine.Application.runInBackground = false;
            // One frame is enough for the behaviour to turn runInBackground back on.
            Host.Frames(1);
            Assert.True(UnityEngine.Application.runInBackground);
        }

        [Fact]
        public void TheGameplayInterfaceSetupHandsOverTheLocalHero()
        {
            LineBSession.Menu();
            var p1 = StandInGame.StartMatch();

            // Starting the match runs the gameplay interface setup, which records the hero as the
            // local player and logs its name and position.
            Assert.Same(p1, GameState.LocalPlayerEntity);
            Assert.True(Host.Logged("[SoulstoneCoop] playerEntity found: name=Hero id="));
            Assert.True(Host.Logged("gameObject=Player1 pos=(0.00, 0.00, 0.00) isPlayer=True"));

            // A setup without a hero keeps the one there was.
            GameManagerUtil.GameplayUIManager.Setup(null, null);
            Assert.True(Host.Logged("GameplayUIManager.Setup fired with null playerEntity"));
            Assert.Same(p1, GameState.LocalPlayerEntity);
        }

        [Fact]
        public void ASessionLogsItsSyncStatsEveryTwoSeconds()
        {
            LineBSession.Menu();
            // 2.2 s without a session pass the two-second mark yet log no sync line, so the stats
            // need a session.
            LineBSession.Run(2.2f);
            Assert.False(Host.Logged("[SoulstoneCoop][sync]"));

            // Insert makes this process the host; the peer then connects over loopback, and within
            // 3 s a line reports this side as host in slot 0 with one peer, and slot 1 still at
            // its menu with a ping.
            LineBGame.Press(Key.Insert);
            _peer = new LineBPeer("--connect", LineBSession.Loopback);
            Assert.True(LineBSession.Until(() => Players.Count == 2));
            Assert.True(LineBSession.Until(() => Host.Logged("[SoulstoneCoop][sync] role=Host slot=0 peers=1 "), 3f));
            Assert.True(Host.Logged("others=[1:Menu/ping="));
        }

        [Fact]
        public void PageDownPutsOneDebugGhostBesideTheHero()
        {
            LineBSession.Menu();
            LineBGame.Press(Key.PageDown);
            // Before a match there is no local hero, so PageDown only logs that.
            Assert.True(Host.Logged("PageDown: no local player entity captured yet."));

            var p1 = StandInGame.StartMatch();
            p1.transform.position = new Vector3(1f, 0f, 1f);
            // Two presses still leave a single ghost, 2 m along x from the hero, so (1, 0, 1)
            // becomes (3, 0, 1); it carries no Entity component.
            LineBGame.Press(Key.PageDown);
            LineBGame.Press(Key.PageDown);

            var ghost = Assert.Single(UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == "SoulstoneCoop_DebugGhost"));
            Assert.Equal(new Vector3(3f, 0f, 1f), ghost.position);
            Assert.Null(ghost.GetComponent<Entity>());
        }

        [Fact]
        public void PerfReportsTheModsShareOfTheFrameEveryTenSecondsInAMatch()
        {
            LineBSession.Menu();
            StandInGame.StartMatch();

            // Just over ten seconds in a match reach the first report: frame rate and frame time,
            // the worst frame and the mod's share, its top costs with a peak, ending with the text
            // kept in Perf.LastReport.
            StandInGame.Seconds(10.1f);

            var line = Host.Log.LastOrDefault(l => l.Contains("[SoulstoneCoop][perf] "));
            Assert.NotNull(line);
            Assert.Contains("fps=60 frame=16.7ms worst=17ms mod=", line);
            Assert.Contains(" top: ", line);
            Assert.Contains("(peak ", line);
            Assert.EndsWith(Perf.LastReport, line);
        }

        [Fact]
        public void TheHostCountsTheWorldsEntitiesEveryFiveSeconds()
        {
            LineBSession.Menu();
            StandInGame.StartMatch();
            StandInGame.SpawnEnemy(new Vector3(5f, 0f, 0f));
            StandInGame.SpawnEnemy(new Vector3(-5f, 0f, 0f));
            // Without a session nothing is counted, even past five seconds.
            StandInGame.Seconds(5.1f);
            Assert.False(Host.Logged("[SoulstoneCoop][volume]"));

            // Once hosting, the next five seconds bring a count: the hero and the two enemies make
            // 3 entities, 2 enemies and 1 ally.
            LineBGame.Press(Key.Insert);
            StandInGame.Seconds(5.1f);

            var line = Host.Log.LastOrDefault(l => l.Contains("[SoulstoneCoop][volume] "));
            Assert.NotNull(line);
            Assert.Contains("allEntities=3 activeCount=3 enemies=2 allies=1 peakEnemies=", line);
        }

        [Fact]
        public void AClientsGameSpawnsNothingOfItsOwn()
        {
            // Joining as a guest and starting the run logs that spawning was stopped for the map.
            ClientInRun();
            Assert.True(Host.Logged("[spawn] Client: StartMatch(StandInMap) -> StopSpawning() applied."));

            // Each of these calls spawns or queues something on a host; on the guest each one is
            // blocked and logged, and no boss is queued.
            GameManagerUtil.ResumeSpawning();
            var bosses = new BossSpawnProcessor();
            bosses.SpawnBosses(2);
            bosses.MasterySpawnBosses();
            bosses.SpawnEtherealEntity("Warden");
            var quests = new GameObject("Quests").AddComponent<QuestManager>();
            quests.Setup();
            // The quest manager is destroyed right after its setup so it doesn't stay in the scene
            // for later tests.
            UnityEngine.Object.Destroy(quests.gameObject);

            Assert.True(Host.Logged("[spawn] Client: blocked ResumeSpawning()."));
            Assert.Equal(0, bosses._pendingBosses);
            Assert.True(Host.Logged("[spawn] Client: blocked BossSpawnProcessor.SpawnBosses()."));
            Assert.True(Host.Logged("[spawn] Client: blocked BossSpawnProcessor.MasterySpawnBosses()."));
            Assert.True(Host.Logged("[spawn] Client: blocked BossSpawnProcessor.SpawnEtherealEntity(Warden)."));
            Assert.True(Host.Logged("[spawn] Client: blocked QuestManager.Setup()"));
        }

        [Fact]
        public void AnEnemyTheClientSetsUpOutsideTheNetworkSpawnIsReportedAsALeak()
        {
            ClientInRun();

            // This enemy is set up directly instead of arriving from the host, so it is reported
            // as the first leak with its name, team and position.
            var enemy = StandInGame.SpawnEnemy(new Vector3(2f, 0f, 3f));

            var leak = Host.Log.FirstOrDefault(l => l.Contains("[spawn] Client LEAK #1: enemy 'Skeleton'"));
            Assert.NotNull(leak);
            Assert.Contains($"({enemy.gameObject.name}) team=", leak);
            Assert.EndsWith("pos=(2.00, 0.00, 3.00) set up outside the network.", leak);
        }

        [Fact]
        public void TheHostsGameSpawnsAsUsual()
        {
            LineBSession.Menu();
            // As host, with Insert pressed, nothing is blocked: bosses are queued and no spawn
            // line is logged at all.
            LineBGame.Press(Key.Insert);
            StandInGame.StartMatch();
            var bosses = new BossSpawnProcessor();

            bosses.SpawnBosses(2);
            StandInGame.SpawnEnemy(Vector3.zero);

            Assert.Equal(3, bosses._pendingBosses);
            Assert.False(Host.Logged("[spawn]"));
        }
    }
}
