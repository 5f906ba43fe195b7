// CoopMachineSpirit: with extra players a machine-spirit mineral reacts only to its own hero, and the
// skill's modifier calls wait until the skill is set up.
using Example;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopMachineSpiritTests
    {
        [Fact]
        public void AMineralReactsOnlyToItsOwnHero()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            // The mineral is bound to p1 by writing _targetEntity directly, before any trigger
            // event reaches it.
            var mineral = new GameObject("Mineral").AddComponent<MachineSpiritMineral>();
            mineral._targetEntity = p1;
            var p2Body = Body(p2);

            // All three trigger events with p2's body leave TriggerCalls at 0, so a hero other
            // than _targetEntity is ignored on enter, stay and exit alike.
            mineral.OnTriggerEnter(p2Body);
            mineral.OnTriggerStay(p2Body);
            mineral.OnTriggerExit(p2Body);
            Assert.Equal(0, mineral.TriggerCalls);

            var p1Body = Body(p1);
            var enemyBody = Body(StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f)));
            mineral.OnTriggerEnter(p1Body);
            mineral.OnTriggerStay(p1Body);
            // The exit uses an enemy's body, and the count of 3 shows that a body belonging to no
            // player still reaches the mineral; only another player's hero is filtered out.
            mineral.OnTriggerExit(enemyBody);
            Assert.Equal(3, mineral.TriggerCalls);
        }

        [Fact]
        public void TheSkillModifiersWaitUntilTheSkillIsSetUp()
        {
            var p1 = Host.Match(2);
            var spirit = p1.gameObject.AddComponent<MachineSpiritComponent>();
            spirit.IsAscensionActive = true;

            // Without _hasCompletedSetup and _skill, all three calls are skipped: ModifierCalls
            // stays 0, and the flag set above survives FinishOrClearAscension.
            spirit.AddSkillModifiers();
            spirit.RemoveSkillModifiers();
            spirit.FinishOrClearAscension();
            Assert.Equal(0, spirit.ModifierCalls);
            Assert.True(spirit.IsAscensionActive);

            // Once both are set, the three calls together count 2 modifier calls, and
            // FinishOrClearAscension clears IsAscensionActive.
            spirit._hasCompletedSetup = true;
            spirit._skill = new GameObject("MachineSpirit").AddComponent<Skill>();
            spirit.AddSkillModifiers();
            spirit.RemoveSkillModifiers();
            spirit.FinishOrClearAscension();
            Assert.Equal(2, spirit.ModifierCalls);
            Assert.False(spirit.IsAscensionActive);
        }

        /// <summary>The unit's body: a rigidbody with a collider, as a trigger sees it.</summary>
        private static Collider Body(Entity unit)
        {
            // Unity raises trigger events only when a rigidbody takes part, so one is added before
            // the collider that goes to the mineral's handlers.
            unit.gameObject.AddComponent<Rigidbody>();
            return unit.gameObject.AddComponent<SphereCollider>();
        }
    }
}
