// CoopUniquePickups: pickups and footprints made by one hero's components only answer to that hero,
// through the components' spawns, the game loop's scan and the pickups' own trigger messages.
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopUniquePickupsTests
    {
        [Fact]
        public void AnOrbAHeroSpawnsIsOnlyForThatHero()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            var (c1, c2) = (Body(p1), Body(p2));
            var orbs = p2.gameObject.AddComponent<ElementalOverloadComponent>();
            // DoSpawnOrb copies this prefab, which is why the spawned orb is logged as
            // 'ElementalOrb(Clone)'.
            orbs.OrbPrefab = new GameObject("ElementalOrb").AddComponent<CollectableSecretObject>();

            orbs.DoSpawnOrb();
            var orb = orbs._activeOrbs[0];

            // P1's body is turned away and Entered stays null; P2's body then gets through, and
            // the log names Player2 as the orb's hero.
            orb.OnTriggerEnter(c1);
            Assert.Null(orb.Entered);
            orb.OnTriggerEnter(c2);
            Assert.Same(c2, orb.Entered);
            Assert.True(Host.Logged("[Pickups] 'ElementalOrb(Clone)' only for its hero (Player2)."));
        }

        [Fact]
        public void WhatAHerosOwnListsHoldIsOnlyForThatHero()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            var (c1, c2) = (Body(p1), Body(p2));
            // The orb and the footprint are put straight into the hero's lists instead of being
            // spawned, so only the game loop's scan can tie them to P2.
            var inspiration = p2.gameObject.AddComponent<DivineInspirationComponent>();
            var orb = new GameObject("InspirationOrb").AddComponent<CollectableSecretObject>();
            inspiration._orbs = new Il2CppSystem.Collections.Generic.List<CollectableSecretObject>();
            inspiration._orbs.Add(orb);
            var wild = p2.gameObject.AddComponent<CallOfTheWildComponent>();
            var print = new GameObject("Footprint").AddComponent<CallOfTheWildFootprint>();
            wild.FootprintInstances = new Il2CppSystem.Collections.Generic.List<CallOfTheWildFootprint>();
            wild.FootprintInstances.Add(print);

            // 0.3 s of game time lets that scan run before the triggers are tried.
            Host.Seconds(0.3f);

            // Both kinds of pickup refuse P1 and accept P2, the hero whose components hold them.
            orb.OnTriggerEnter(c1);
            print.OnTriggerEnter(c1);
            Assert.Null(orb.Entered);
            Assert.Null(print.Entered);
            orb.OnTriggerEnter(c2);
            print.OnTriggerEnter(c2);
            Assert.Same(c2, orb.Entered);
            Assert.Same(c2, print.Entered);
        }

        [Fact]
        public void AnOrbOfNoHeroOrWithTheOptionOffIsOpenToAll()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            var c1 = Body(p1);
            Body(p2);
            var loose = new GameObject("LooseOrb").AddComponent<CollectableSecretObject>();
            // An orb set up on its own belongs to no hero, so P1 may enter it.
            loose.Setup();
            loose.OnTriggerEnter(c1);
            Assert.Same(c1, loose.Entered);

            var orbs = p2.gameObject.AddComponent<ElementalOverloadComponent>();
            orbs.OrbPrefab = new GameObject("OwnedOrb").AddComponent<CollectableSecretObject>();
            orbs.DoSpawnOrb();
            var orb = orbs._activeOrbs[0];
            bool was = Plugin.UniquePickupsOwnerOnly.Value;
            // With the option off even P2's own orb lets P1 in; the shared setting is put back in
            // finally.
            Plugin.UniquePickupsOwnerOnly.Value = false;
            try { orb.OnTriggerEnter(c1); }
            finally { Plugin.UniquePickupsOwnerOnly.Value = was; }
            Assert.Same(c1, orb.Entered);
        }

        // The hero's body: a rigidbody with its collider, as the pickups' triggers see it.
        private static Collider Body(Entity hero)
        {
            // The collider returned here is what each test hands to OnTriggerEnter in place of the
            // hero.
            hero.gameObject.AddComponent<Rigidbody>();
            return hero.gameObject.AddComponent<SphereCollider>();
        }
    }
}
