// CoopTriggers: any hero standing on an interaction circle fills it, through the trigger's own update.
using Example;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopTriggersTests
    {
        [Fact]
        public void AnotherHeroOnTheCircleFillsIt()
        {
            Host.Match(2);
            var p2 = Host.Player(2);
            // The circle sits at (20, 0, 0) and P2 stands about 1.4 m from its centre, close
            // enough to count as on it.
            var circle = StandInGame.Circle(new Vector3(20f, 0f, 0f));
            p2.transform.position = new Vector3(21f, 0f, 1f);

            // A single update of the trigger hands the circle to P2, sets P2's transform as the
            // one to follow and moves the circle to ASSIGNED, as the log line confirms.
            circle.OnUpdate();

            Assert.Same(p2, circle.InteractingEntity);
            Assert.Same(p2.transform, circle.InteractingEntityTargetTransform);
            Assert.Equal(InteractableTriggerState.ASSIGNED, circle.State);
            Assert.True(Host.Logged("[Triggers] P2 is filling 'Circle' (3.0 s)."));
        }

        [Fact]
        public void TheHeroLetsGoWhenSteppingOutOrGoingDown()
        {
            Host.Match(2);
            var p2 = Host.Player(2);
            var circle = StandInGame.Circle(new Vector3(20f, 0f, 0f));
            p2.transform.position = new Vector3(20f, 0f, 0f);
            circle.OnUpdate();
            // Forcing Working stands for a fill already under way, so the next update has a hold
            // to let go of.
            circle.State = InteractableTriggerState.Working;

            // At 10 m from the centre P2 is off the circle; the update clears the holder and puts
            // the circle back to IDLE.
            p2.transform.position = new Vector3(30f, 0f, 0f);
            circle.OnUpdate();
            Assert.Null(circle.InteractingEntity);
            Assert.Equal(InteractableTriggerState.IDLE, circle.State);

            p2.transform.position = new Vector3(20f, 0f, 0f);
            circle.OnUpdate();
            Assert.Same(p2, circle.InteractingEntity);
            var enemy = StandInGame.SpawnEnemy(new Vector3(20f, 0f, 10f));
            // A 1000-point hit from the enemy downs P2, and the two frames let the down take
            // effect before it is checked.
            StandInGame.Hit(enemy, p2, 1000f);
            Host.Frames(2);
            Assert.True(CoopDeath.IsDowned(p2));
            circle.OnUpdate();
            Assert.Null(circle.InteractingEntity);
            Assert.Equal(InteractableTriggerState.IDLE, circle.State);
        }

        [Fact]
        public void P1sOwnHoldAndTheOptionOffLeaveTheCircleToTheGame()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            p2.transform.position = new Vector3(20f, 0f, 0f);

            var held = StandInGame.Circle(new Vector3(20f, 0f, 0f));
            // A hold P1 already has is left to the game: after the update P1 is still the holder
            // although P2 stands on the circle too.
            held.InteractingEntity = p1;
            held.State = InteractableTriggerState.Working;
            held.OnUpdate();
            Assert.Same(p1, held.InteractingEntity);

            var free = StandInGame.Circle(new Vector3(20f, 0f, 0f));
            bool was = Plugin.AnyPlayerTriggers.Value;
            // With the option off the circle stays IDLE and unheld although P2 stands on it; the
            // shared setting is put back in finally.
            Plugin.AnyPlayerTriggers.Value = false;
            try { free.OnUpdate(); }
            finally { Plugin.AnyPlayerTriggers.Value = was; }
            Assert.Null(free.InteractingEntity);
            Assert.Equal(InteractableTriggerState.IDLE, free.State);
        }
    }
}
