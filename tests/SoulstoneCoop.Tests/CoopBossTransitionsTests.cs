// CoopBossTransitions, its offline part: the steps of a boss's scripted cast hold the extra players'
// dash (scene steps) and count as a cutscene while the boss has the camera. (Message 28 and the
// guest's final phase are online.)
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopBossTransitionsTests
    {
        [Fact]
        public void ASceneStepOfACastHoldsTheExtrasDashUntilTwoSecondsAfterIt()
        {
            Host.Match(2);
            StandInGame.CharacterUpdates();
            var p2 = Host.Player(2).GetComponent<ECM2.Characters.PlayerCharacter>();
            var input = Object.FindObjectOfType<InputManager>();
            input.DashInputAction = new InputAction("Dash", InputActionType.Button, "<Gamepad>/rightShoulder");
            try
            {
                Step<ChangeSceneAction>(a => a.DoExecute());
                int dashes = p2.DashCount;
                StandInGame.Press(Host.Pads[1].rightShoulder);
                Assert.Equal(dashes, p2.DashCount);

                Host.Seconds(2f);
                StandInGame.Press(Host.Pads[1].rightShoulder);
                Assert.Equal(dashes + 1, p2.DashCount);
            }
            finally { input.DashInputAction = null; }
        }

        [Fact]
        public void TheBossHasTheCameraUntilTheResetStepEnds()
        {
            Host.Match(2);
            Step<SetEntityCameraTargetAction>(a => a.DoExecute());
            Assert.True(Host.Logged("[BossPhase] the boss takes the camera."));
            Assert.True(CoopInput.InCutscene());

            Step<ResetCameraAction>(a => a.DoExecute());
            Assert.True(Host.Logged("[BossPhase] camera back to the players."));
            Host.Frames(1);
            Assert.False(CoopInput.InCutscene());
        }

        [Fact]
        public void TheCameraHoldAlsoEndsWithTheReleaseStepOrTwentySecondsOn()
        {
            Host.Match(2);
            Step<SetEntityCameraTargetAction>(a => a.DoExecute());
            Step<ReleaseEntityCameraTargetAction>(a => a.DoExecute());
            Host.Frames(1);
            Assert.False(CoopInput.InCutscene());

            Step<SetEntityCameraTargetAction>(a => a.DoExecute());
            Host.Seconds(19.5f);
            Assert.True(CoopInput.InCutscene());
            Host.Seconds(0.6f);
            Assert.False(CoopInput.InCutscene());
        }

        // A cast runs its step as the action's coroutine; the stand-in's steps end on their first
        // resume.
        private static void Step<T>(System.Func<T, Il2CppSystem.Collections.IEnumerator> execute) where T : MonoBehaviour
        {
            var action = new GameObject(typeof(T).Name).AddComponent<T>();
            action.StartCoroutine(execute(action));
            Host.Frames(1);
        }
    }
}
