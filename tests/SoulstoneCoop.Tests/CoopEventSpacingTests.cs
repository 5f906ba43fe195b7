// CoopEventSpacing: a barrier event's start bar is held short of full next to a running barrier event,
// with a note over the player holding it.
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopEventSpacingTests
    {
        [Fact]
        public void AnEventTooCloseToARunningOneIsHeldAt85PercentWithANote()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            RunningEvent(Vector3.zero, 10f);
            var (task, trigger) = BarrierEvent(new Vector3(30f, 0f, 0f));
            try
            {
                trigger.InteractingEntity = p2;
                trigger.TimeInteracting = 0.95f * trigger.InteractionTime;
                trigger.OnUpdate();

                Assert.Equal(0.85f * trigger.InteractionTime, trigger.TimeInteracting, 4);
                Assert.True(Host.Logged("[Events] event start held: 30 m from an event already running (needs 55 m: its ring 10.0 m + 45.0 m)."));
                Host.Frames(1);
                var note = GameObject.Find("CoopEventSpacingNote");
                Assert.NotNull(note);
                Assert.Equal("Too close to another active event: finish it first", note.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);

                // The note goes half a second after the last hold.
                Host.Seconds(0.6f);
                Assert.Null(GameObject.Find("CoopEventSpacingNote"));
            }
            finally { MapTask.Instances.Remove(task); }
        }

        [Fact]
        public void AnEventFarEnoughAwayOrWithoutABarrierStartsFreely()
        {
            Host.Match(2);
            RunningEvent(Vector3.zero, 10f);
            var (far, farTrigger) = BarrierEvent(new Vector3(56f, 0f, 0f));
            var (plain, plainTrigger) = BarrierEvent(new Vector3(30f, 0f, 0f), usesBarrier: false);
            try
            {
                foreach (var trigger in new[] { farTrigger, plainTrigger })
                {
                    trigger.TimeInteracting = 0.99f * trigger.InteractionTime;
                    trigger.OnUpdate();
                    Assert.Equal(0.99f * trigger.InteractionTime, trigger.TimeInteracting, 4);
                }
                Assert.False(Host.Logged("[Events] event start held"));
            }
            finally { MapTask.Instances.Remove(far); MapTask.Instances.Remove(plain); }
        }

        /// <summary>A barrier event already running: its barrier up and measured by the game loop's fixed update.</summary>
        private static void RunningEvent(Vector3 at, float radius)
        {
            var barrier = Example.StandInGame.PlayerBarrier(at, radius);
            barrier.EnableBarrier();
            CoopGatherTests.FixedUpdate();
        }

        /// <summary>A kill-the-bosses event waiting at its start trigger, listed among the game's map tasks.</summary>
        private static (MapTask, InteractableOneTimeTrigger) BarrierEvent(Vector3 at, bool usesBarrier = true)
        {
            var go = new GameObject("KillBossesTask");
            var task = go.AddComponent<MapKillBossesInAreaTask>();
            task.UsePlayerBarrier = usesBarrier;
            task.StartTaskAtPosition(at, Quaternion.identity);
            var triggerGo = new GameObject("TaskTrigger");
            triggerGo.transform.position = at;
            var holder = triggerGo.AddComponent<InteractableTriggerObject>();
            holder.OneTimeTrigger = triggerGo.AddComponent<InteractableOneTimeTrigger>();
            holder.OneTimeTrigger.InteractionTime = 3f;
            task._taskTriggerObjectInstance = holder;
            MapTask.Instances.Add(task);
            // The trigger table is rebuilt at most once a second.
            Host.Seconds(1.1f);
            return (task, holder.OneTimeTrigger);
        }
    }
}
