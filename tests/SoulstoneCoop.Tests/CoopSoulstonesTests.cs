// CoopSoulstones: blue soulstones credited straight to the hero, and the timed A/B switch for testing.
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// The tests read MinorSoulstoneProjectile.Fired before and after each call. An unchanged count
    /// means the soulstones were credited directly, and a count one higher means the game's
    /// projectile flew.
    /// </summary>
    public class CoopSoulstonesTests
    {
        [Fact]
        public void BlueSoulstonesGoStraightIntoTheHerosSoulstones()
        {
            Host.Match(2);
            var p2 = Host.Player(2);
            var data = OwnInventory(p2);
            int fired = MinorSoulstoneProjectile.Fired;

            // Crediting directly puts all 3 into this hero's MinorSoulstones and fires nothing.
            MinorSoulstoneProjectile.FireProjectile(Vector3.zero, p2, 3f);

            Assert.Equal(3f, data.MinorSoulstones);
            Assert.Equal(fired, MinorSoulstoneProjectile.Fired);
        }

        [Fact]
        public void WithTheOptionOffOrNoInventoryTheGamesProjectileFlies()
        {
            Host.Match(2);
            var p2 = Host.Player(2);
            var data = OwnInventory(p2);
            int fired = MinorSoulstoneProjectile.Fired;
            bool was = Plugin.DirectSoulstones.Value;
            Plugin.DirectSoulstones.Value = false;
            // The option is off only around this call, and the finally restores it for the rest of
            // the test.
            try { MinorSoulstoneProjectile.FireProjectile(Vector3.zero, p2, 3f); }
            finally { Plugin.DirectSoulstones.Value = was; }
            Assert.Equal(0f, data.MinorSoulstones);
            Assert.Equal(fired + 1, MinorSoulstoneProjectile.Fired);

            // With InventoryData null there is nowhere to credit the soulstones, so the projectile
            // flies even though the option is back on.
            p2.GetComponent<InventoryComponent>().InventoryData = null;
            MinorSoulstoneProjectile.FireProjectile(Vector3.zero, p2, 3f);
            Assert.Equal(fired + 2, MinorSoulstoneProjectile.Fired);
        }

        [Fact]
        public void TheTestSwitchAlternatesTheTwoWaysAndStopsWhenOff()
        {
            Host.Match(2);
            var p2 = Host.Player(2);
            var data = OwnInventory(p2);
            int was = Plugin.TestSoulstoneSwitchSeconds.Value;
            // Below the 10-20 s range: taken as 10.
            Plugin.TestSoulstoneSwitchSeconds.Value = 5;
            try
            {
                // One frame lets the switch start and log the way it chose. Either way is
                // accepted. Direct means 2 credited with Fired unchanged, and the game's own way
                // means 0 credited with Fired one higher.
                Host.Frames(1);
                bool direct = Host.Logged("[SoulstoneAB] every 10 s: now direct");
                Assert.True(direct || Host.Logged("[SoulstoneAB] every 10 s: now the game's own"));
                int fired = MinorSoulstoneProjectile.Fired;
                MinorSoulstoneProjectile.FireProjectile(Vector3.zero, p2, 2f);
                Assert.Equal(direct ? 2f : 0f, data.MinorSoulstones);
                Assert.Equal(direct ? fired : fired + 1, MinorSoulstoneProjectile.Fired);
            }
            finally { Plugin.TestSoulstoneSwitchSeconds.Value = was; }
            // After the setting is restored, one more frame lets the switch see the change and log
            // that it stopped.
            Host.Frames(1);
            Assert.True(Host.Logged("[SoulstoneAB] stopped: DirectSoulstones decides again."));
        }

        // The hero's own inventory data (the heroes' copies of the prefab share the prefab's).
        private static InventoryData OwnInventory(Entity hero)
        {
            var data = new InventoryData();
            hero.GetComponent<InventoryComponent>().InventoryData = data;
            return data;
        }
    }
}
