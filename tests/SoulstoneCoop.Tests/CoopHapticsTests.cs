// CoopHaptics: a hit on an extra player rumbles that player's own pad instead of the game's (the host's),
// the burst stops after 0.18 s, and the host's pad stays the game's current one.
using Example;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopHapticsTests
    {
        [Fact]
        public void AHitOnP2RumblesP2sOwnPadForAShortBurst()
        {
            Host.Match(2);
            var p2 = Host.Player(2);
            var enemy = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f));
            HapticsManager.LastDamageRumble = -1f;

            StandInGame.Hit(enemy, p2, 10f);

            // 10% lost: 0.4 strength, the low motor at 60% of it.
            Assert.True(Host.Pads[1].MotorSpeeds == new Vector2(0.24f, 0.4f));
            Assert.Equal(-1f, HapticsManager.LastDamageRumble);   // the game's rumble (the host's pad) skipped
            Assert.Equal(Vector2.zero, Host.Pads[0].MotorSpeeds);

            HapticsManager.OnUpdate();
            Assert.True(Host.Pads[1].MotorSpeeds == new Vector2(0.24f, 0.4f));
            Host.Seconds(0.2f);
            HapticsManager.OnUpdate();
            Assert.Equal(Vector2.zero, Host.Pads[1].MotorSpeeds);

            // P3 hit within P2's burst: P2's pad stops then, P3's when its own burst has passed.
            Host.Match(3);
            enemy = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f));
            StandInGame.Hit(enemy, Host.Player(2), 10f);
            StandInGame.Hit(enemy, Host.Player(3), 10f);
            Assert.Equal(Vector2.zero, Host.Pads[1].MotorSpeeds);
            Host.Seconds(0.2f);
            HapticsManager.OnUpdate();
            Assert.Equal(Vector2.zero, Host.Pads[2].MotorSpeeds);
        }

        [Fact]
        public void HitsOnP1OrWithoutSplitGamepadsKeepTheGamesRumble()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            var enemy = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f));
            Host.Pads[1].SetMotorSpeeds(0f, 0f);

            HapticsManager.LastDamageRumble = -1f;
            StandInGame.Hit(enemy, p1, 10f);
            Assert.Equal(0.1f, HapticsManager.LastDamageRumble, 4);

            bool was = Plugin.SplitGamepads.Value;
            Plugin.SplitGamepads.Value = false;
            try
            {
                HapticsManager.LastDamageRumble = -1f;
                StandInGame.Hit(enemy, p2, 10f);
            }
            finally { Plugin.SplitGamepads.Value = was; }
            Assert.Equal(0.1f, HapticsManager.LastDamageRumble, 4);
            Assert.Equal(Vector2.zero, Host.Pads[1].MotorSpeeds);
        }

        [Fact]
        public void TheHostsPadIsMadeTheCurrentOneAgain()
        {
            Host.Match(2);
            Host.Pads[1].MakeCurrent();

            HapticsManager.OnUpdate();

            Assert.Same(Host.Pads[0], UnityEngine.InputSystem.Gamepad.current);
        }
    }
}
