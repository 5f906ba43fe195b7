// CoopGather: the boss-room gather and the one-way barriers, through the game loop's update and fixed
// update, in a match with extra players.
using ECM2.Components;
using Example;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopGatherTests
    {
        /// <summary>
        /// A let-through player's mask is every layer but this one: from -1 (all bits set), ~(1
        /// &lt;&lt; 12) clears only bit 12.
        /// </summary>
        private const int WallLayer = 12;

        // ---- The boss-room gate ----------------------------------------------------------------

        [Fact]
        public void TheOthersAreBroughtNextToWhoeverOpensTheBossRoom()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            p1.transform.position = new Vector3(10f, 0f, 0f);
            p2.transform.position = new Vector3(30f, 0f, 5f);
            // The gate sits 2 m from P2, and P1 is far away at x 10.
            var gate = StandInGame.CrusadeGate(new Vector3(32f, 0f, 5f)).BossRoomTrigger;
            // The gate is seen closed for a frame first; a gate already open when first seen
            // brings nobody in.
            Host.Frames(1);

            gate.InteractingEntity = p2;
            gate.State = InteractableTriggerState.Opened;
            Host.Frames(1);

            // P1 is placed 1.2 m from P2, and P2 itself is not moved.
            Assert.Equal(1.2f, Vector3.Distance(p1.transform.position, p2.transform.position), 3);
            Assert.Equal(new Vector3(30f, 0f, 5f), p2.transform.position);
            Assert.True(Host.Logged("[Gather] boss room gate: P2 went in; 1 other player(s) brought in."));
        }

        [Fact]
        public void WithNoOpenerTheNearestStandingPlayerIsTheGatheringPoint()
        {
            var p1 = Host.Match(3);
            var p2 = Host.Player(2);
            var p3 = Host.Player(3);
            p1.transform.position = new Vector3(-20f, 0f, 0f);
            p2.transform.position = new Vector3(8f, 0f, 0f);
            p3.transform.position = new Vector3(2f, 0f, 0f);
            var enemy = StandInGame.SpawnEnemy(new Vector3(50f, 0f, 50f));
            // P3 is downed, so although it is nearest the gate at the origin (2 m against P2's 8
            // m), P2 becomes the gathering point.
            StandInGame.Hit(enemy, p3, 1000f);
            Host.Frames(2);
            Assert.True(CoopDeath.IsDowned(p3));
            var gate = StandInGame.CrusadeGate(Vector3.zero).BossRoomTrigger;
            Host.Frames(1);

            gate.State = InteractableTriggerState.Opened;
            Host.Frames(1);

            Assert.Equal(new Vector3(8f, 0f, 0f), p2.transform.position);
            Assert.Equal(1.2f, Vector3.Distance(p1.transform.position, p2.transform.position), 3);
            // The count of 2 includes downed P3 as well as P1.
            Assert.True(Host.Logged("[Gather] boss room gate: P2 went in; 2 other player(s) brought in."));
        }

        [Fact]
        public void NobodyIsBroughtInWhenTheGateWasOpenAlreadyOrTheOptionIsOff()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            p1.transform.position = new Vector3(10f, 0f, 0f);
            p2.transform.position = new Vector3(30f, 0f, 5f);

            // A gate already open when first seen.
            var open = StandInGame.CrusadeGate(new Vector3(30f, 0f, 5f)).BossRoomTrigger;
            open.InteractingEntity = p2;
            open.State = InteractableTriggerState.Opened;
            Host.Frames(2);
            Assert.Equal(new Vector3(10f, 0f, 0f), p1.transform.position);

            // A gate that opens with GatherForBossRoom off.
            var gate = StandInGame.CrusadeGate(new Vector3(30f, 0f, 5f)).BossRoomTrigger;
            // This gate is seen closed for a frame, so the option alone is what keeps P1 in place.
            Host.Frames(1);
            bool was = Plugin.GatherForBossRoom.Value;
            Plugin.GatherForBossRoom.Value = false;
            try
            {
                gate.InteractingEntity = p2;
                gate.State = InteractableTriggerState.Opened;
                Host.Frames(2);
            }
            finally { Plugin.GatherForBossRoom.Value = was; }
            Assert.Equal(new Vector3(10f, 0f, 0f), p1.transform.position);
            Assert.False(Host.Logged("[Gather] boss room gate"));
        }

        // ---- One-way barriers ------------------------------------------------------------------

        [Fact]
        public void APlayerOutsideARisingBarrierWalksInAndIsHeldOnceWellInside()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            var (p1Body, p1Move) = Body(p1);
            var (p2Body, p2Move) = Body(p2);
            p1.transform.position = new Vector3(2f, 0f, 0f);
            p2.transform.position = new Vector3(20f, 0f, 0f);
            var barrier = StandInGame.PlayerBarrier(Vector3.zero, 10f);
            var wall = barrier._colliderHolder.GetComponentInChildren<Collider>(true);

            barrier.EnableBarrier();
            FixedUpdate();

            Assert.True(Host.Logged("[Gather] barrier up: 4 wall collider(s), radius 10.0 m"));
            Assert.True(Host.Logged("[Gather] P2 is outside a barrier (20.0 m from its center): may walk in."));
            // P2 at 20 m is outside radius 10, so its collider ignores the wall and its mask drops
            // the wall layer; P1 at 2 m is inside and keeps both.
            Assert.True(Physics.GetIgnoreCollision(p2Body, wall));
            Assert.Equal(~(1 << WallLayer), p2Move._collisionMask.value);
            Assert.False(Physics.GetIgnoreCollision(p1Body, wall));
            Assert.Equal(-1, p1Move._collisionMask.value);

            // Inside, but within 1.5 m of the ring: still let through.
            p2.transform.position = new Vector3(9f, 0f, 0f);
            FixedUpdate();
            Assert.True(Physics.GetIgnoreCollision(p2Body, wall));

            p2.transform.position = new Vector3(8f, 0f, 0f);
            FixedUpdate();
            Assert.False(Physics.GetIgnoreCollision(p2Body, wall));
            Assert.Equal(-1, p2Move._collisionMask.value);
            Assert.True(Host.Logged("[Gather] P2 is inside the barrier now (held from here on)."));

            // Walking out again later: the walls hold.
            p2.transform.position = new Vector3(20f, 0f, 0f);
            // Once inside, P2 stays held even when outside again.
            FixedUpdate();
            Assert.False(Physics.GetIgnoreCollision(p2Body, wall));
        }

        [Fact]
        public void ABarrierThatDropsHoldsEveryoneAgainAndIsMeasuredAnewWhenItRises()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            Body(p1);
            var (p2Body, p2Move) = Body(p2);
            p1.transform.position = Vector3.zero;
            p2.transform.position = new Vector3(20f, 0f, 0f);
            var barrier = StandInGame.PlayerBarrier(Vector3.zero, 10f);
            var wall = barrier._colliderHolder.GetComponentInChildren<Collider>(true);
            barrier.EnableBarrier();
            FixedUpdate();
            Assert.True(Physics.GetIgnoreCollision(p2Body, wall));

            // When the barrier drops, P2's ignore flag and mask are put back to hold everyone.
            barrier.DissipateBarrier();
            FixedUpdate();
            Assert.False(Physics.GetIgnoreCollision(p2Body, wall));
            Assert.Equal(-1, p2Move._collisionMask.value);

            Host.ClearLog();
            // The rising barrier measures again: P2, still at 20 m, is let through anew.
            barrier.EnableBarrier();
            FixedUpdate();
            Assert.True(Host.Logged("[Gather] barrier up: 4 wall collider(s)"));
            Assert.True(Physics.GetIgnoreCollision(p2Body, wall));

            // A barrier destroyed while P2 is let through: P2's mask is put back all the same.
            Object.DestroyImmediate(barrier.gameObject);
            FixedUpdate();
            Assert.Equal(-1, p2Move._collisionMask.value);
        }

        [Fact]
        public void WithOneWayBarriersOffTheWallsHoldEveryone()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            Body(p1);
            var (p2Body, p2Move) = Body(p2);
            p2.transform.position = new Vector3(20f, 0f, 0f);
            var barrier = StandInGame.PlayerBarrier(Vector3.zero, 10f);
            var wall = barrier._colliderHolder.GetComponentInChildren<Collider>(true);
            bool was = Plugin.OneWayBarriers.Value;
            Plugin.OneWayBarriers.Value = false;
            try
            {
                barrier.EnableBarrier();
                // The option is off only for enabling and the step; the checks after finally still
                // hold because nothing was let through.
                FixedUpdate();
            }
            finally { Plugin.OneWayBarriers.Value = was; }
            Assert.False(Physics.GetIgnoreCollision(p2Body, wall));
            Assert.Equal(-1, p2Move._collisionMask.value);
            Assert.False(Host.Logged("[Gather] barrier up"));
        }

        // ---- The scene's part ------------------------------------------------------------------

        /// <summary>The hero's body: a solid collider and a character movement with every layer in its mask.</summary>
        private static (Collider, CharacterMovement) Body(Entity hero)
        {
            var col = hero.gameObject.GetComponent<SphereCollider>() ?? hero.gameObject.AddComponent<SphereCollider>();
            var move = hero.gameObject.GetComponent<CharacterMovement>() ?? hero.gameObject.AddComponent<CharacterMovement>();
            // A mask of -1 takes in every layer, the value the tests compare with and the one
            // restored after a barrier.
            move._collisionMask = new LayerMask { value = -1 };
            return (col, move);
        }

        /// <summary>One physics step of the game loop.</summary>
        internal static void FixedUpdate() => Object.FindObjectOfType<GameLoop>().FixedUpdate();
    }
}
