// CoopHitCheck: an extra player whose body the registry doesn't map back to it is registered again, so
// attacks can find it; a stuck invulnerability is cleared; the check runs every 5 s in the match.
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopHitCheckTests
    {
        [Fact]
        public void AnExtraAttacksCantFindIsRegisteredAgain()
        {
            Host.Match(2);
            var p2 = Host.Player(2);
            var body = Body(p2);
            Assert.False(EntityRegistry.TryGetEntityByRigidbody(body, out _));

            Host.Seconds(5.1f);

            Assert.True(EntityRegistry.TryGetEntityByRigidbody(body, out var found));
            Assert.Same(p2, found);
            Assert.Contains(p2, EntityRegistry.AllEntities);
            Assert.True(Host.Logged("[Damage] P2: attacks couldn't find the character; registering it again."));
        }

        [Fact]
        public void AnInvulnerabilityOverAMinuteAheadIsCleared()
        {
            Host.Match(3);
            var p2 = Host.Player(2);
            var p3 = Host.Player(3);
            Body(p2);
            Body(p3);
            p2._health.InvulnerabilityTime = Time.time + 120f;
            p3._health.InvulnerabilityTime = Time.time + 50f;
            float p3Lock = p3._health.InvulnerabilityTime;

            Host.Seconds(5.1f);

            Assert.Equal(0f, p2._health.InvulnerabilityTime);
            Assert.Equal(p3Lock, p3._health.InvulnerabilityTime);
        }

        [Fact]
        public void AKilledExtraIsNotRegisteredAgain()
        {
            Host.Match(2);
            var p2 = Host.Player(2);
            var body = Body(p2);
            p2._health.HasBeenKilled = true;

            Host.Seconds(5.1f);

            Assert.False(EntityRegistry.TryGetEntityByRigidbody(body, out _));
            Assert.False(Host.Logged("attacks couldn't find the character"));
        }

        /// <summary>The hero's physical body: a rigidbody with a collider that no registry entry points at.</summary>
        private static Rigidbody Body(Entity hero)
        {
            var body = hero.gameObject.AddComponent<Rigidbody>();
            var col = hero.gameObject.AddComponent<SphereCollider>();
            var physical = hero.gameObject.AddComponent<PhysicalComponent>();
            physical.Rigidbody = body;
            physical.Collider = col;
            hero._physical = physical;
            return body;
        }
    }
}
