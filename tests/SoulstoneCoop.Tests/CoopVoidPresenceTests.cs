// CoopVoidPresence: the Void presence survive event sized for the team: a wider arena, a ghost pack per
// player inside it, and the ghosts chasing those players, through the task's own trigger, spawn and end.
using Example;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopVoidPresenceTests
    {
        [Fact]
        public void TheArenaGrowsForEachExtraPlayer()
        {
            Host.Match(3);
            // The helper builds the task's barrier with a radius of 10 around the origin.
            var task = Task(radius: 10f);

            task.DoOnTrigger();

            // With three players the barrier is scaled by 1.5 on x and z and kept at 1 on y,
            // taking the arena from 10 to 15 m as the log states.
            Assert.Equal(new Vector3(1.5f, 1f, 1.5f), task._playerBarrierInstance.transform.localScale);
            Assert.True(Host.Logged("[Void] event started with 3 player(s): arena radius 10.0 -> 15.0 m."));
        }

        [Fact]
        public void AloneOrWithNoGrowthTheArenaKeepsItsSize()
        {
            Host.Match(1);
            var solo = Task(radius: 10f);
            // Alone there is no extra player, so the scale stays one.
            solo.DoOnTrigger();
            Assert.Equal(Vector3.one, solo._playerBarrierInstance.transform.localScale);

            Host.Match(2);
            var task = Task(radius: 10f);
            float was = Plugin.ArenaGrowthPerExtraPlayer.Value;
            // A growth of 0 keeps the scale at one even with two players; the shared setting is
            // put back in finally.
            Plugin.ArenaGrowthPerExtraPlayer.Value = 0f;
            try { task.DoOnTrigger(); }
            finally { Plugin.ArenaGrowthPerExtraPlayer.Value = was; }
            Assert.Equal(Vector3.one, task._playerBarrierInstance.transform.localScale);
        }

        [Fact]
        public void OnePackComesForEachPlayerInsideTheArena()
        {
            Host.Match(3);
            // P3 stands 100 m away, outside even the grown 15 m arena, so only the other two count
            // as inside.
            Host.Player(3).transform.position = new Vector3(100f, 0f, 0f);
            var task = Task(radius: 10f);
            task.DoOnTrigger();

            // One ghost kind is asked for, and the pack is spawned once for each player in the
            // arena, two times here.
            task.SpawnSpecialEntities(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStringArray(new[] { "Ghost" }));

            Assert.Equal(2, task.SpecialSpawns);
            Assert.True(Host.Logged("[Void] ghost wave (1 kind(s)) x2 for 2 player(s) in the arena"));
        }

        [Fact]
        public void TheGhostsChaseThePlayersInsideInTurnUntilTheEventEnds()
        {
            var p1 = Host.Match(3);
            var p2 = Host.Player(2);
            Host.Player(3).transform.position = new Vector3(100f, 0f, 0f);
            // P2 is moved 3 m from the centre, inside the arena, while P3 stays outside.
            p2.transform.position = new Vector3(3f, 0f, 0f);
            var task = Task(radius: 10f);
            task.DoOnTrigger();
            var ghosts = new[] { Ghost(task), Ghost(task), Ghost(task) };

            // 0.3 s lets the mod give each ghost a target: the players inside are taken in turn,
            // P1, P2, then P1 again, and P3, outside, is skipped.
            Host.Seconds(0.3f);

            Assert.Same(p1, ghosts[0].GetComponent<BasicAIComponent>()._entityToFollow);
            Assert.Same(p2, ghosts[1].GetComponent<BasicAIComponent>()._entityToFollow);
            Assert.Same(p1, ghosts[2].GetComponent<BasicAIComponent>()._entityToFollow);
            Assert.True(ghosts[0].GetComponent<BasicAIComponent>()._hasTransformToFollow);

            // Once the task completes, a ghost added later gets no one to chase.
            task.DoOnCompleteTask();
            Assert.True(Host.Logged("[Void] event completed."));
            var late = Ghost(task);
            Host.Seconds(0.3f);
            Assert.Null(late.GetComponent<BasicAIComponent>()._entityToFollow);
        }

        // The survive task with its barrier: four wall colliders at this radius around the middle.
        private static MapSurviveForSecondsAgainstEnemiesTask Task(float radius)
        {
            var task = new GameObject("VoidPresence").AddComponent<MapSurviveForSecondsAgainstEnemiesTask>();
            task._playerBarrierInstance = StandInGame.PlayerBarrier(Vector3.zero, radius);
            return task;
        }

        // A ghost of the event's pack, with its own AI.
        private static Entity Ghost(MapSurviveForSecondsAgainstEnemiesTask task)
        {
            var ghost = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 5f));
            // The AI's entity is set to the ghost itself, and the ghost goes into the task's
            // special entities so it counts as part of the event's pack.
            ghost.gameObject.AddComponent<BasicAIComponent>()._entity = ghost;
            task._specialEntities.Add(ghost);
            return ghost;
        }
    }
}
