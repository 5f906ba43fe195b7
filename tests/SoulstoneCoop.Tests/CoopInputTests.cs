// CoopInput: each player's own devices in a co-op match. P1 is paired with P1's pads and reads move and
// look off them; presses from other players' devices don't reach P1's character; the extra players'
// characters move, dash and aim from their own pad or the keyboard and mouse, and their aim feeds their
// crosshair; the prompts follow whoever is picking; cutscenes are known.
using System;
using System.Linq;
using ECM2.Characters;
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Most tests run inside WithPlayerInput, which loads the game and always returns to the main
    /// menu, so device pairing made for a match is undone between tests.
    /// </summary>
    public class CoopInputTests
    {
        // ---- P1's devices ----------------------------------------------------------------------

        [Fact]
        public void P1IsPairedWithP1sPadsForTheMatchAndGetsTheKeyboardBackAfter()
        {
            WithPlayerInput(pi =>
            {
                Host.Match(2);
                // The assertions expect pairing to be in place once 1.1 seconds have run.
                Host.Seconds(1.1f);

                // P1's own pad and the two pads nobody else holds; never P2's.
                Assert.Equal(new InputDevice[] { Host.Pads[0], Host.Pads[2], Host.Pads[3] }, pi.devices.ToArray());
                // The PlayerInput is told not to switch control schemes by itself, so a press on
                // another device can't move P1 onto that device.
                Assert.True(pi.neverAutoSwitchControlSchemes);
                Assert.True(Host.Logged("[Input] P1's controllers: #1 Gamepad (id "));

                // Back in the main menu, P1 is paired with the keyboard and mouse again and
                // automatic switching is back on.
                Host.MainMenu();
                Assert.Equal(new InputDevice[] { Keyboard.current, Mouse.current }, pi.devices.ToArray());
                Assert.False(pi.neverAutoSwitchControlSchemes);
            });
        }

        [Fact]
        public void P1MovesAndLooksWithP1sPadsOnly()
        {
            WithPlayerInput(_ =>
            {
                Host.Match(2);
                Host.Seconds(1.1f);
                var im = InputManagerOf();
                try
                {
                    // Pad 1 belongs to P2, so pushing its stick must leave P1's movement at zero.
                    Host.Pads[1].leftStick.Set(new Vector2(1f, 0f));      // P2's pad
                    Assert.Equal(Vector2.zero, im.GetMovementValue());

                    Host.Pads[2].leftStick.Set(new Vector2(0f, 0.8f));    // a free pad: P1's too
                    Host.Pads[0].leftStick.Set(new Vector2(0f, 0.3f));    // the strongest stick wins
                    // Pad 2's 0.8 beats pad 0's 0.3, so the larger input among P1's pads is the
                    // one read.
                    Assert.Equal(new Vector2(0f, 0.8f), im.GetMovementValue());

                    Host.Pads[1].rightStick.Set(new Vector2(0f, 1f));
                    Host.Pads[0].rightStick.Set(new Vector2(-1f, 0f));
                    // P2's right stick is ignored, and P1's own pad sets the look value to (−1,
                    // 0).
                    Assert.Equal(new Vector2(-1f, 0f), im.GetLookValue());
                }
                finally { Release(); }
            });
        }

        [Fact]
        public void WithOverrideP1MovementOffP1MovesAsTheGameReadsIt()
        {
            WithPlayerInput(_ =>
            {
                Host.Match(2);
                Host.Seconds(1.1f);
                bool was = Plugin.OverrideP1Movement.Value;
                // With the switch off, the mod does not read P1's pads for movement. Pad 0's stick
                // then does not show up in GetMovementValue here.
                Plugin.OverrideP1Movement.Value = false;
                try
                {
                    Host.Pads[0].leftStick.Set(new Vector2(0f, 1f));
                    Assert.Equal(Vector2.zero, InputManagerOf().GetMovementValue());
                }
                finally { Plugin.OverrideP1Movement.Value = was; Release(); }
            });
        }

        [Fact]
        public void PressesOnAnotherPlayersPadDontReachP1AndExtrasNeverDashFromTheGamesCallbacks()
        {
            WithPlayerInput(_ =>
            {
                var p1 = Host.Match(2);
                Host.Seconds(1.1f);
                var p1Char = p1.GetComponent<PlayerCharacter>();
                var p2Char = Host.Player(2).GetComponent<PlayerCharacter>();
                // A skill input component is added to P1 so the test can count main-skill starts
                // that come through the game's callbacks.
                var skills = p1.gameObject.AddComponent<PlayerSkillInputComponent>();
                var dash = new InputAction("Dash", InputActionType.Button, "<Gamepad>/buttonEast");

                // All three callbacks receive a press whose control is on pad 1, P2's pad.
                p1Char.OnDash(Press(dash, Host.Pads[1]));
                skills.OnMainSkillStarted(Press(dash, Host.Pads[1]));
                // Even P2's own press doesn't dash P2 through the game's OnDash callback. Extra
                // players' dashes come from their own polling.
                p2Char.OnDash(Press(dash, Host.Pads[1]));
                Assert.Equal(0, p1Char.DashCount);
                Assert.Equal(0, skills.MainSkillStarts);
                Assert.Equal(0, p2Char.DashCount);

                // The same press from pad 0 is P1's, so it goes through once for each callback.
                p1Char.OnDash(Press(dash, Host.Pads[0]));
                skills.OnMainSkillStarted(Press(dash, Host.Pads[0]));
                Assert.Equal(1, p1Char.DashCount);
                Assert.Equal(1, skills.MainSkillStarts);
            });
        }

        [Fact]
        public void WhileP2HoldsTheKeyboardP1sMouseActionsAreOff()
        {
            Host.Load();
            var im = InputManagerOf();
            // The game's three mouse actions are saved and replaced with enabled ones the test can
            // watch. The originals are put back in the finally block.
            var was = (im.GameplayCursorInputAction, im.MouseClickMovement, im.MouseDashInputAction);
            var actions = new[] { new InputAction("Cursor"), new InputAction("ClickMove"), new InputAction("MouseDash") };
            foreach (var a in actions) a.Enable();
            (im.GameplayCursorInputAction, im.MouseClickMovement, im.MouseDashInputAction) = (actions[0], actions[1], actions[2]);
            try
            {
                WithPlayerInput(_ =>
                {
                    MatchWithKeyboardP2();
                    Host.Seconds(1.1f);
                    // While P2 holds the keyboard and mouse, all three mouse actions are disabled,
                    // so P2's mouse can't act for P1.
                    Assert.All(actions, a => Assert.False(a.enabled));

                    Host.MainMenu();
                    // Leaving the match enables the three actions again.
                    Assert.All(actions, a => Assert.True(a.enabled));
                });
            }
            finally { (im.GameplayCursorInputAction, im.MouseClickMovement, im.MouseDashInputAction) = was; }
        }

        // ---- The extra players' characters -----------------------------------------------------

        [Fact]
        public void P2sPadMovesAndDashesP2sCharacter()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            var p2Char = p2.GetComponent<PlayerCharacter>();
            // The dash action is installed for the test and restored afterwards. It binds the
            // pad's east button and the keyboard's space bar.
            WithDashAction(() =>
            {
                try
                {
                    Host.Pads[1].leftStick.Set(new Vector2(1f, 0f));
                    Host.Pads[1].buttonEast.SetPressed(true);
                    // UpdateAll lets each character poll its own devices, so P2's stick and button
                    // are read here.
                    PlayerCharacter.UpdateAll();

                    // The camera looks north: right on the stick is east.
                    Assert.Equal(Vector3.right, p2Char.MovementDirection);
                    Assert.Equal(1, p2Char.DashCount);
                    // P1 must not move from P2's pad.
                    Assert.Equal(Vector3.zero, p1.GetComponent<PlayerCharacter>().MovementDirection);
                }
                finally { Release(); }
            });
        }

        [Fact]
        public void P2sRightStickAimsP2AndPlacesP2sCrosshairThere()
        {
            Host.Match(2);
            var p2 = Host.Player(2);
            var p2Char = p2.GetComponent<PlayerCharacter>();
            try
            {
                // The right stick pushed up aims P2 five metres north of where he stands, as the
                // assertions below expect.
                Host.Pads[1].rightStick.Set(new Vector2(0f, 1f));
                PlayerCharacter.UpdateAll();

                var aimAt = p2.transform.position + new Vector3(0f, 0f, 5f);
                Assert.Equal(RotationMode.OrientToTarget, p2Char._rotationMode);
                Assert.Equal(aimAt, p2Char.LookAtTarget.position);
                var cross = GameObject.Find("CoopCrosshair_P2");
                Assert.NotNull(cross);
                // Only the ground position (x and z) of the crosshair is compared. Its height is
                // left out.
                Assert.Equal(new Vector2(aimAt.x, aimAt.z), new Vector2(cross.transform.position.x, cross.transform.position.z));
            }
            finally { Release(); }
        }

        [Fact]
        public void ManualAimHoldsForItsSecondsThenTheNearestEnemyThenTheWalk()
        {
            Host.Match(2);
            var p2 = Host.Player(2);
            var p2Char = p2.GetComponent<PlayerCharacter>();
            try
            {
                Host.Pads[1].rightStick.Set(new Vector2(0f, 1f));
                PlayerCharacter.UpdateAll();
                // The stick is let go at once. The manual aim point set by this one push must
                // still hold afterwards.
                Host.Pads[1].rightStick.Set(Vector2.zero);
                // An enemy is placed eight metres east so that it can take over the aim once the
                // manual hold has run out.
                var enemy = StandInGame.SpawnEnemy(p2.transform.position + new Vector3(8f, 0f, 0f));
                var manual = p2.transform.position + new Vector3(0f, 0f, 5f);

                Host.Seconds(2.5f);
                PlayerCharacter.UpdateAll();
                // After 2.5 seconds the manual aim still holds.
                Assert.Equal(manual, p2Char.LookAtTarget.position);

                Host.Seconds(1f);
                PlayerCharacter.UpdateAll();
                var at = enemy.transform.position;
                Assert.Equal(RotationMode.OrientToTarget, p2Char._rotationMode);
                // After 3.5 seconds in total, the aim has moved to the nearest enemy. Only its
                // ground position is compared.
                Assert.Equal(new Vector2(at.x, at.z), new Vector2(p2Char.LookAtTarget.position.x, p2Char.LookAtTarget.position.z));

                // The enemy is moved twenty metres away and P2 walks west. The aim then follows
                // the walk, and the crosshair sits five metres west.
                enemy.transform.position = p2.transform.position + new Vector3(20f, 0f, 0f);
                Host.Pads[1].leftStick.Set(new Vector2(-1f, 0f));
                PlayerCharacter.UpdateAll();
                Assert.Equal(RotationMode.OrientToMovement, p2Char._rotationMode);
                var walkAt = p2.transform.position + new Vector3(-5f, 0f, 0f);
                var cross = GameObject.Find("CoopCrosshair_P2").transform.position;
                Assert.Equal(new Vector2(walkAt.x, walkAt.z), new Vector2(cross.x, cross.z));
            }
            finally { Release(); }
        }

        [Fact]
        public void AKeyboardP2WalksWithWasdAndAimsWithTheMouseNoFurtherThanItsReach()
        {
            MatchWithKeyboardP2();
            var p2 = Host.Player(2);
            var p2Char = p2.GetComponent<PlayerCharacter>();
            var keyboard = Keyboard.current;
            var mouse = Mouse.current;
            try
            {
                keyboard.wKey.SetPressed(true);
                var cam = GameManagerUtil.PlayerCamera.Camera;
                // The mouse points at a spot nine metres east, beyond the aim's reach.
                var far = p2.transform.position + new Vector3(9f, 0f, 0f);
                mouse.position.Set((Vector2)cam.WorldToScreenPoint(far));
                // The mouse is also given a non-zero delta for this frame, alongside its position.
                mouse.delta.Set(new Vector2(10f, 0f));
                PlayerCharacter.UpdateAll();

                Assert.Equal(Vector3.forward, p2Char.MovementDirection);
                // Input.MouseAimMaxDistance (5 m) holds the aim in.
                var aimAt = p2.transform.position + new Vector3(5f, 0f, 0f);
                Assert.Equal(RotationMode.OrientToTarget, p2Char._rotationMode);
                // The position goes through a world-to-screen conversion and back, so x and z are
                // compared to three decimal places.
                Assert.Equal(aimAt.x, p2Char.LookAtTarget.position.x, 3);
                Assert.Equal(aimAt.z, p2Char.LookAtTarget.position.z, 3);
            }
            finally
            {
                // The key, the mouse delta and the pads are all reset, so the next test starts
                // from idle input.
                keyboard.wKey.SetPressed(false);
                mouse.delta.Set(Vector2.zero);
                Release();
            }
        }

        // ---- Prompts and cutscenes -------------------------------------------------------------

        [Fact]
        public void ThePromptsFollowThePlayerWhosePickItIs()
        {
            WithPlayerInput(_ =>
            {
                MatchWithKeyboardP2();
                Host.Seconds(1.1f);
                var im = InputManagerOf();
                var panel = GameManagerUtil.GameplayUIManager.LevelUpPanel;
                StandInGame.PickUpXp(Host.Player(2), 40f);         // two levels: P1's pick, then P2's
                Host.Seconds(0.5f);
                im.ActiveInputType = ActiveInputType.KeyboardAndMouse;   // the mouse moved last

                panel.SetupPopup(panel.IgnoreActiveSkills, false, false);
                Host.Frames(1);
                // On P1's turn the input type is switched to Gamepad, because P1 plays on pad 0.
                Assert.Equal(ActiveInputType.Gamepad, im.ActiveInputType);
                var prompt = panel.PowerUpAnimation.GetComponentInChildren<GamepadSpriteAdjuster>();
                Assert.Equal("gamepad_Skip", prompt.Image.sprite?.name);     // redrawn with the pad's icon

                // The selection and the removal of the spent request are done by hand, then the
                // popup is set up again for P2's turn.
                panel.OnOptionSelected(ScriptableObject.CreateInstance<PowerUpData>());
                panel.PowerUpRequests.RemoveAt(0);
                panel.SetupPopup(panel.IgnoreActiveSkills, false, false);
                Host.Frames(1);
                // P2 is on the keyboard, so on his turn the input type goes back to
                // KeyboardAndMouse.
                Assert.Equal(ActiveInputType.KeyboardAndMouse, im.ActiveInputType);
            });
        }

        [Fact]
        public void ABossNameCardCountsAsACutsceneFor12SecondsAtMost()
        {
            Host.Match(2);
            var ui = GameManagerUtil.GameplayUIManager;
            var card = new GameObject("BossPresentation").AddComponent<BossPresentationPanelReferences>();
            card.Animation = card.gameObject.AddComponent<GameSmithing.UIDeltaTimeAnimationGroup>();
            ui.BossPresentationPanel = card;
            // Raising the card's visibility stands for the game showing the boss name card. Two
            // frames let the mod log both the card and the start of the cutscene.
            card.Animation.TargetVisibility = 1f;
            Host.Frames(2);
            Assert.True(Host.Logged("[Cutscene] boss name card shown."));
            Assert.True(Host.Logged("[Cutscene] started."));

            // At 12.5 seconds the cutscene is over even though the card is still showing. Its
            // hidden line has not been logged.
            Host.Seconds(12.5f);
            Assert.True(Host.Logged("[Cutscene] ended."));
            Assert.False(Host.Logged("[Cutscene] boss name card hidden."));
            // The card is hidden at the end so it doesn't carry over into later tests.
            card.Animation.TargetVisibility = 0f;
            Host.Frames(2);
        }

        // ---- The host's and the game's part ----------------------------------------------------

        private static InputManager InputManagerOf() => MainUIManager.Instance.InputManager;

        /// <summary>The game's input manager's PlayerInput; the main menu again after.</summary>
        private static void WithPlayerInput(Action<PlayerInput> test)
        {
            // The main menu is entered in the finally block, so the next test starts unpaired even
            // after a failure here.
            Host.Load();
            try { test(InputManagerOf().PlayerInput); }
            finally { Host.MainMenu(); }
        }

        /// <summary>The game's dash action (B on a pad, Space on the keyboard).</summary>
        private static void WithDashAction(Action test)
        {
            var im = InputManagerOf();
            var was = im.DashInputAction;
            // The new action is enabled so the characters' polling can see it. The game's own
            // action is put back in the finally block.
            im.DashInputAction = new InputAction("Dash", InputActionType.Button, "<Gamepad>/buttonEast");
            im.DashInputAction.AddBinding("<Keyboard>/space");
            im.DashInputAction.Enable();
            try { test(); }
            finally { im.DashInputAction = was; }
        }

        /// <summary>
        /// The context carries pad's east button as its control. The pad it belongs to is what
        /// decides whose press it is.
        /// </summary>
        private static InputAction.CallbackContext Press(InputAction action, Gamepad pad) => new(action, pad.buttonEast);

        /// <summary>Every stick and button of the pads let go.</summary>
        private static void Release()
        {
            foreach (var pad in Host.Pads)
            {
                pad.leftStick.Set(Vector2.zero);
                pad.rightStick.Set(Vector2.zero);
                pad.buttonEast.SetPressed(false);
            }
            // One frame lets the released sticks and buttons reach the game before the next test.
            Host.Frames(1);
        }

        /// <summary>A match with P1 on pad 0 and P2 on the keyboard (Enter joins on the Co-op screen).</summary>
        private static void MatchWithKeyboardP2()
        {
            // Joining happens on the Co-op screen, so the test goes back to the main menu first.
            Host.MainMenu();
            StandInGame.OpenCoopScreen();
            // Pad 0 joins first as P1, Enter joins the keyboard as P2, and P1's start button
            // starts the match.
            StandInGame.Press(Host.Pads[0].buttonSouth);
            StandInGame.Press(Keyboard.current.enterKey);
            StandInGame.Press(Host.Pads[0].startButton);
            // DeviceOf is zero-based, so index 1 is P2, who must be on the keyboard.
            Assert.Equal(CoopPlayers.Keyboard, CoopPlayers.DeviceOf(1));
            StandInGame.StartMatch();
            Assert.True(StandInGame.WaitForPlayers(2));
        }
    }
}
