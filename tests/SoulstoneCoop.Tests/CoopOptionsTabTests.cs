// CoopOptionsTab: the Co-op tab on the game's Options screen and its page, built from the General page's
// own rows (the camera styles from the Interface page's dropdown row), through the screen's open, its
// tabs, its per-frame update and clicks on the rows.
using System.Linq;
using Example;
using GameSmithing;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Each test builds a fresh OptionsScreen laid out like the game's; tests that change settings
    /// run inside Keep so the plugin's config entries are restored afterwards.
    /// </summary>
    public class CoopOptionsTabTests
    {
        [Fact]
        public void OpeningTheOptionsAddsACoopTabAfterTheLastOne()
        {
            var screen = new OptionsScreen();

            // Opening the panel is what adds the Co-op tab; until then Tabs holds only the game's
            // four.
            screen.Panel.Open();

            var tab = screen.Tabs.Find("CoopOptionsTab");
            Assert.NotNull(tab);
            // The game's tabs take sibling indices 0 to 3, so ours is at 4; its y of -240
            // continues their 60-unit spacing, one step below Camera at -180.
            Assert.Equal(4, tab.GetSiblingIndex());
            Assert.Equal(new Vector3(0f, -240f, 0f), tab.localPosition);
            Assert.Equal("Co-op", tab.GetComponentInChildren<TextMeshProUGUI>().text);
            Assert.True(Host.Logged("[Options] Co-op tab added (vertical tabs)."));
        }

        [Fact]
        public void TheTabOpensThePageWithTheGeneralPagesRows()
        {
            var screen = new OptionsScreen();
            screen.Panel.Open();

            var page = screen.OpenOurs();

            Assert.True(page.activeSelf);
            // The page holds 8 rows: two dropdowns for the camera style with 2 and with 3-4
            // players, and three sliders, of which other tests read index 0 as the zoom and index
            // 2 as the toughness.
            Assert.Equal(8, page.GetComponentsInChildren<Transform>(true).Count(t => t.name == "CoopOptionRow"));
            Assert.Equal(2, page.GetComponentsInChildren<TMP_Dropdown>(true).Length);
            Assert.Equal(3, page.GetComponentsInChildren<Slider>(true).Length);
            // The style dropdowns end where the checkboxes of the rows below do.
            float right = RightEdge(Row(page, "Shared buffs").Find("Checkbox"));
            // GetWorldCorners index 2 is the top-right corner, so both dropdowns share their right
            // edge with the copied checkbox, to 2 decimals.
            foreach (var dd in page.GetComponentsInChildren<TMP_Dropdown>(true)) Assert.Equal(right, RightEdge(dd.transform), 2);
            Assert.True(Host.Logged("[Options] Co-op page: 8 row(s) in the General page's style."));
        }

        [Fact]
        public void ThePagesRowsAreCentredOnTheTabColumn()
        {
            var screen = new OptionsScreen();
            screen.Panel.Open();
            var page = screen.OpenOurs();

            // The centring happens in the screen's per-frame update, not when the page opens.
            screen.Panel.OnUpdate();

            float lo = float.MaxValue, hi = float.MinValue;
            // GetWorldCorners here takes an Il2Cpp struct array, so one array of 4 is reused for
            // every tab.
            var corners = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(4);
            // Enumerating Tabs visits every child, including the Co-op tab added on open; corner 0
            // is bottom-left and corner 1 top-left, so lo and hi span the whole column.
            foreach (RectTransform tab in screen.Tabs)
            {
                tab.GetWorldCorners(corners);
                lo = Mathf.Min(lo, corners[0].y);
                hi = Mathf.Max(hi, corners[1].y);
            }
            // The page's origin must sit halfway up that span in world space.
            Assert.Equal((lo + hi) * 0.5f, page.transform.TransformPoint(Vector3.zero).y, 2);
        }

        [Fact]
        public void TheStyleDropdownsSetTheCameraForTwoAndForMorePlayers()
        {
            Keep(() =>
            {
                var screen = new OptionsScreen();
                screen.Panel.Open();
                var dds = screen.OpenOurs().GetComponentsInChildren<TMP_Dropdown>(true);
                // With the settings Keep leaves, the 2-player dropdown starts on Dynamic and the
                // 3-4 player one on Leash, and option 1 of the first list reads "Fixed split".
                Assert.Equal((int)CoopSplitScreen.CameraStyle.Dynamic, dds[0].value);
                Assert.Equal((int)CoopSplitScreen.CameraStyle.Leash, dds[1].value);
                Assert.Equal("Fixed split", dds[0].options[1].text);

                // Setting the dropdown's value writes the config at once, with no OnUpdate: Fixed
                // turns split screen on and stores the style as the text "Fixed".
                dds[0].value = (int)CoopSplitScreen.CameraStyle.Fixed;
                Assert.True(Plugin.SplitScreen.Value);
                Assert.Equal("Fixed", Plugin.SplitStyle.Value);
                Assert.True(Host.Logged("[Options] camera style with 2 players: Fixed."));

                // Leash with two players turns split screen off rather than storing a split style.
                dds[0].value = (int)CoopSplitScreen.CameraStyle.Leash;
                Assert.False(Plugin.SplitScreen.Value);

                // The second dropdown writes only CameraManyPlayers, again as the style's name.
                dds[1].value = (int)CoopSplitScreen.CameraStyle.Dynamic;
                Assert.Equal("Dynamic", Plugin.CameraManyPlayers.Value);
                Assert.True(Host.Logged("[Options] camera style with 3-4 players: Dynamic."));
            });
        }

        [Fact]
        public void ASliderWritesItsSettingInStepsOnTheScreensUpdate()
        {
            Keep(() =>
            {
                var screen = new OptionsScreen();
                screen.Panel.Open();
                var zoom = screen.OpenOurs().GetComponentsInChildren<Slider>(true)[0];

                // Moving the slider writes nothing yet; OnUpdate then snaps 1.53 to the nearest
                // 0.05 step (1.53 / 0.05 = 30.6, rounded to 31, giving 1.55), moves the slider to
                // that value, writes it and logs it as 155%.
                zoom.value = 1.53f;
                screen.Panel.OnUpdate();

                Assert.Equal(1.55f, Plugin.SplitViewZoom.Value, 3);
                Assert.Equal(1.55f, zoom.value, 3);
                Assert.True(Host.Logged("[Options] camera zoom: 155%."));
            });
        }

        [Fact]
        public void TheZoomIsLockedWhileNoStyleCanSplit()
        {
            Keep(() =>
            {
                // With split screen off for two players and Leash for more, no style can split.
                Plugin.SplitScreen.Value = false;
                Plugin.CameraManyPlayers.Value = "Leash";
                var screen = new OptionsScreen();
                screen.Panel.Open();
                var page = screen.OpenOurs();
                var zoom = page.GetComponentsInChildren<Slider>(true)[0];
                float before = Plugin.SplitViewZoom.Value;

                // The slider is moved anyway, but OnUpdate leaves the stored zoom as it was, keeps
                // the slider non-interactable and dims its row's CanvasGroup to 0.4.
                zoom.value = 1.9f;
                screen.Panel.OnUpdate();

                Assert.Equal(before, Plugin.SplitViewZoom.Value);
                Assert.False(zoom.interactable);
                Assert.Equal(0.4f, zoom.GetComponentInParent<CanvasGroup>().alpha);
            });
        }

        [Fact]
        public void ACheckboxRowFlipsItsSettingWhenClicked()
        {
            Keep(() =>
            {
                var screen = new OptionsScreen();
                screen.Panel.Open();
                var row = Row(screen.OpenOurs(), "Shared buffs");
                var box = row.Find("Checkbox");

                // Shared buffs start on, so one click turns them off, and the checkbox takes the
                // screen's Off sprite, the General page's unselected sprite, compared by identity.
                StandInGame.Click(box.gameObject);

                Assert.False(Plugin.SharedBuffs.Value);
                Assert.Same(screen.Off, box.GetComponent<Image>().sprite);
                Assert.True(Host.Logged("[Options] shared buffs: off."));
            });
        }

        [Fact]
        public void WithAPadTheRowsAreWalkedSteppedAndToggled()
        {
            Keep(() =>
            {
                var screen = new OptionsScreen();
                var input = MainUIManager.Instance.InputManager;
                var was = input.ActiveInputType;
                // The input type and current pad are set before the panel opens; the finally
                // restores the input type, and Keep restores the settings the pad changes.
                input.ActiveInputType = ActiveInputType.Gamepad;      // as the game sets it while a pad is in use
                var pad = Host.Pads[0];
                pad.MakeCurrent();
                try
                {
                    screen.Panel.Open();
                    screen.OpenOurs();
                    float zoom = Plugin.SplitViewZoom.Value;

                    // Down twice to the camera zoom, one step right.
                    Press(pad.dpad.down, screen);
                    Press(pad.dpad.down, screen);
                    Press(pad.dpad.right, screen);
                    screen.Panel.OnUpdate();
                    // A right press on the zoom row moves it one step of 0.05, the same step the
                    // slider snaps to, and it is written on the next OnUpdate.
                    Assert.Equal(zoom + 0.05f, Plugin.SplitViewZoom.Value, 3);

                    // Down twice more to the shared buffs, South flips them.
                    Press(pad.dpad.down, screen);
                    Press(pad.dpad.down, screen);
                    Press(pad.buttonSouth, screen);
                    // South on a checkbox row flips its setting right away, with no further
                    // update.
                    Assert.False(Plugin.SharedBuffs.Value);
                }
                finally { input.ActiveInputType = was; }
            });
        }

        [Fact]
        public void ARowsTooltipShowsWhatItDoesUntilThePageCloses()
        {
            var screen = new OptionsScreen();
            screen.Panel.Open();
            var tip = Row(screen.OpenOurs(), "Shared buffs").GetComponentInChildren<TooltipReferences>();

            // The tooltip's text is set on the first OnUpdate after the page opens.
            screen.Panel.OnUpdate();
            Assert.StartsWith("On: with everyone on screen, the buffs of your skills count for the whole group", UIUtil.ShownText(tip));

            // Leaving for another tab closes the page and clears the text, so ShownText returns
            // null.
            StandInGame.Click(screen.Tabs.Find("General").gameObject);
            Assert.Null(UIUtil.ShownText(tip));
        }

        [Fact]
        public void TheRowsFollowTheGamesLanguage()
        {
            var screen = new OptionsScreen();
            screen.Panel.Open();
            var label = Row(screen.OpenOurs(), "Shared buffs").GetComponentInChildren<TextMeshProUGUI>();
            string was = LocalizationManager.CurrentLanguageCode;
            // The language code is shared state, so the old value is restored in finally even when
            // the label check fails.
            LocalizationManager.CurrentLanguageCode = "pt";
            try
            {
                // One frame and one OnUpdate are enough for the label to be redrawn in Portuguese.
                Host.Frames(1);
                screen.Panel.OnUpdate();
                Assert.Equal("Buffs compartilhados", label.text);
            }
            finally { LocalizationManager.CurrentLanguageCode = was; }
        }

        [Fact]
        public void RestoreRecommendedPutsThePagesSettingsBack()
        {
            Keep(() =>
            {
                var screen = new OptionsScreen();
                screen.Panel.Open();
                var page = screen.OpenOurs();
                // The settings are changed behind the page's back, so the sliders still show their
                // old values until the restore.
                Plugin.SplitScreen.Value = false;
                Plugin.SharedBuffs.Value = false;
                Plugin.Toughness.Value = 1.4f;
                Plugin.SpawnFillTarget.Value = 0.5f;

                // Restore puts split screen and shared buffs back on, toughness at 1.05 and the
                // spawn fill target at 0.9, and the toughness slider at index 2 is moved to match.
                StandInGame.Click(page.GetComponentsInChildren<Transform>(true).First(t => t.name == "CoopRestoreButton").gameObject);

                Assert.True(Plugin.SplitScreen.Value);
                Assert.True(Plugin.SharedBuffs.Value);
                Assert.Equal(1.05f, Plugin.Toughness.Value);
                Assert.Equal(0.9f, Plugin.SpawnFillTarget.Value);
                Assert.Equal(1.05f, page.GetComponentsInChildren<Slider>(true)[2].value);
                Assert.True(Host.Logged("[Options] Co-op options restored to the recommended values."));
            });
        }

        [Fact]
        public void AnotherTabClosesThePageAndOpensItsOwn()
        {
            var screen = new OptionsScreen();
            screen.Panel.Open();
            var page = screen.OpenOurs();

            // Clicking a game tab runs its persistent listener, which hides our page and makes
            // General the screen's current type again.
            StandInGame.Click(screen.Tabs.Find("General").gameObject);

            Assert.False(page.activeSelf);
            Assert.Equal(OptionsType.General, screen.Panel.CurrentOptionsType);
        }

        [Fact]
        public void TheShouldersMoveBetweenTheLastPageAndOurs()
        {
            var screen = new OptionsScreen();
            screen.Panel.Open();
            // The Camera tab is the last of the game's, so the right shoulder from there goes to
            // the Co-op page.
            StandInGame.Click(screen.Tabs.Find("Camera").gameObject);
            var pad = Host.Pads[0];
            pad.MakeCurrent();

            Shoulder(pad.rightShoulder, screen);
            var page = screen.Panel.GeneralPanel.transform.parent.Find("CoopOptionsPage").gameObject;
            Assert.True(page.activeSelf);

            // The left shoulder returns to the page that was open before, Camera, and hides ours.
            Shoulder(pad.leftShoulder, screen);
            Assert.False(page.activeSelf);
            Assert.Equal(OptionsType.Camera, screen.Panel.CurrentOptionsType);
        }

        [Fact]
        public void WithoutTheGeneralRowsThePageHasBigButtons()
        {
            Keep(() =>
            {
                var screen = new OptionsScreen();
                // Without AutoLevelUpItem the page has no General row to copy, so it falls back to
                // named buttons placed straight under the page.
                screen.Panel.GeneralPanel.AutoLevelUpItem = null;
                screen.Panel.Open();
                var page = screen.OpenOurs();

                Assert.True(Host.Logged("[Options] General rows not found: big buttons instead."));
                StandInGame.Click(page.transform.Find("CoopOptionBuffsOff").gameObject);
                Assert.False(Plugin.SharedBuffs.Value);
                StandInGame.Click(page.transform.Find("CoopOptionLeash").gameObject);
                Assert.False(Plugin.SplitScreen.Value);
                // The fill is expected to start at 0.9, the recommended value, and drop one step
                // of 0.05 to 0.85.
                StandInGame.Click(page.transform.Find("CoopOptionFillLess").gameObject);
                Assert.Equal(0.85f, Plugin.SpawnFillTarget.Value, 3);
            });
        }

        private static float RightEdge(Transform t)
        {
            // GetWorldCorners fills the corners clockwise from bottom-left, so index 2 is
            // top-right and its x is the right edge.
            var corners = new Vector3[4];
            ((RectTransform)t).GetWorldCorners(corners);
            return corners[2].x;
        }

        /// <summary>
        /// Finds the label whose text is exactly the name and returns its parent, the row; First
        /// throws if no label matches.
        /// </summary>
        private static Transform Row(GameObject page, string name) =>
            page.GetComponentsInChildren<TextMeshProUGUI>(true).First(t => t.text == name).transform.parent;

        // A pad button pressed for one frame, read by the screen's update.
        private static void Press(UnityEngine.InputSystem.Controls.ButtonControl button, OptionsScreen screen) => Shoulder(button, screen);

        // A shoulder pressed this frame, read by the screen's update.
        private static void Shoulder(UnityEngine.InputSystem.Controls.ButtonControl button, OptionsScreen screen)
        {
            // The press is held only for this OnUpdate, which sees it as new; after the release a
            // frame passes so the next press on the same button also counts as new.
            button.SetPressed(true);
            screen.Panel.OnUpdate();
            button.SetPressed(false);
            Host.Frames(1);
        }

        // Runs the test and puts the page's settings back as they were.
        private static void Keep(System.Action test)
        {
            // Host.Load runs before the snapshot, so the values taken are the loaded ones.
            Host.Load();
            var entries = new BepInEx.Configuration.ConfigEntryBase[] { Plugin.SplitScreen, Plugin.SplitStyle, Plugin.SplitViewZoom,
                Plugin.CameraManyPlayers, Plugin.LowQualityCameras, Plugin.SharedBuffs, Plugin.SpawnFillTarget, Plugin.Toughness };
            // BoxedValue lets entries of bool, string and float type be saved and restored through
            // one array; the finally restores them even when an assertion throws.
            var values = entries.Select(e => e.BoxedValue).ToArray();
            try { test(); }
            finally { for (int i = 0; i < entries.Length; i++) entries[i].BoxedValue = values[i]; }
        }

        /// <summary>
        /// The game's Options screen on the main menu, as the game lays it out: four tabs in a column (their
        /// clicks call the screen's On...Selected), the General page with three checkbox rows and the
        /// cooldown slider row, the Interface page with the minimap position dropdown row, and the Camera
        /// page with its keyboard button.
        /// </summary>
        private sealed class OptionsScreen
        {
            public readonly OptionsScreenPanel Panel;
            public readonly Transform Tabs;
            /// <summary>
            /// Two 1x1 sprites without a texture, told apart only by reference, which is how the
            /// checkbox test checks which one is shown.
            /// </summary>
            public readonly Sprite On = Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero), Off = Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero);

            public OptionsScreen()
            {
                // Host.MainMenu runs first, so the screen opens from the main menu.
                Host.MainMenu();
                var root = StandInGame.Rect("OptionsScreen", null, Vector2.zero, new Vector2(1600f, 900f));
                Panel = root.gameObject.AddComponent<OptionsScreenPanel>();
                Panel.AnimationGroup = root.gameObject.AddComponent<UIDeltaTimeAnimationGroup>();
                // The panel's animation group is set fully visible from the start.
                Panel.AnimationGroup.TargetVisibility = 1f;
                Panel.Pointer = StandInGame.Rect("Pointer", root, Vector2.zero, new Vector2(10f, 10f));
                // General is the current page at the start, the page the shoulder and tab tests
                // return to.
                Panel.CurrentOptionsType = OptionsType.General;

                Tabs = StandInGame.Rect("Tabs", root, new Vector2(-600f, 200f), new Vector2(200f, 300f));
                string[] names = { "General", "Interface", "StatusEffects", "Camera" };
                for (int i = 0; i < names.Length; i++)
                {
                    // The tabs step down by 60 units, to y 0, -60, -120 and -180, which is the
                    // spacing the Co-op tab's -240 continues.
                    var tab = Button(names[i], Tabs, new Vector2(0f, -60f * i), names[i]);
                    // Each click is bound by method name, such as OnCameraSelected, to the
                    // screen's handler for that tab.
                    tab.onClick.AddPersistentListener(Panel, "On" + names[i] + "Selected");
                }

                var pages = StandInGame.Rect("Pages", root, new Vector2(200f, 0f), new Vector2(1000f, 800f));
                var general = StandInGame.Rect("GeneralPage", pages, Vector2.zero, new Vector2(1000f, 800f)).gameObject.AddComponent<GeneralOptionsScreenPanel>();
                general.CheckboxSelectedSprite = On;
                general.CheckboxUnselectedSprite = Off;
                // The first checkbox row is held as AutoLevelUpItem, the row the Co-op page
                // copies; the tests that set it to null check the fallback.
                general.AutoLevelUpItem = CheckboxRow(general.transform, "Auto level up", 200f);
                CheckboxRow(general.transform, "Damage numbers", 140f);
                CheckboxRow(general.transform, "Screen shake", 80f);
                // The cooldown row gives the page its slider pattern: a label on the left, then
                // the slider, then a value text.
                var cooldown = StandInGame.Rect("CooldownRow", general.transform, new Vector2(0f, 20f), new Vector2(900f, 50f));
                Text("Label", cooldown, new Vector2(-300f, 0f), "Skill cooldown");
                general.CooldownSlider = StandInGame.Rect("Slider", cooldown, new Vector2(200f, 0f), new Vector2(300f, 30f)).gameObject.AddComponent<Slider>();
                general.CooldownLabel = Text("Value", cooldown, new Vector2(400f, 0f), "100%");
                Panel.GeneralPanel = general;

                var iface = StandInGame.Rect("InterfacePage", pages, Vector2.zero, new Vector2(1000f, 800f)).gameObject.AddComponent<InterfaceOptionsScreenPanel>();
                var mapRow = StandInGame.Rect("MinimapPositionRow", iface.transform, new Vector2(0f, 200f), new Vector2(900f, 50f));
                Text("Label", mapRow, new Vector2(-300f, 0f), "Minimap position");
                // The minimap row's dropdown, with its caption and tooltip, is the pattern for the
                // camera style rows.
                iface.MinimapScreenPositionDropdown = StandInGame.Rect("Dropdown", mapRow, new Vector2(250f, 0f), new Vector2(250f, 40f)).gameObject.AddComponent<TMP_Dropdown>();
                Text("Caption", iface.MinimapScreenPositionDropdown.transform, Vector2.zero, "Corner");
                iface.MinimapScreenPositionTooltip = StandInGame.Rect("Tooltip", mapRow, new Vector2(100f, 0f), new Vector2(30f, 30f)).gameObject.AddComponent<TooltipReferences>();
                // The Interface and Camera pages start hidden, as only General is open.
                iface.gameObject.SetActive(false);
                Panel.InterfacePanel = iface;

                var camera = StandInGame.Rect("CameraPage", pages, Vector2.zero, new Vector2(1000f, 800f)).gameObject.AddComponent<CameraOptionsScreenPanel>();
                // The Camera page holds only a keyboard button, whose Image the panel keeps.
                camera.KeyboardButtonImage = Button("KeyboardButton", camera.transform, new Vector2(0f, 100f), "Keyboard").GetComponent<Image>();
                camera.gameObject.SetActive(false);
                Panel.CameraPanel = camera;
            }

            /// <summary>Clicks the Co-op tab; returns the page it opened.</summary>
            public GameObject OpenOurs()
            {
                StandInGame.Click(Tabs.Find("CoopOptionsTab").gameObject);
                // Our page is looked up as a sibling of the General page under Pages, by its name.
                return Panel.GeneralPanel.transform.parent.Find("CoopOptionsPage").gameObject;
            }

            private OptionsCheckboxItem CheckboxRow(Transform page, string name, float y)
            {
                // Each row is 900 wide with the label at x -300, the tooltip at 340 and the
                // checkbox at 400; the checkbox is the right edge the dropdowns are compared
                // against.
                var row = StandInGame.Rect(name + "Row", page, new Vector2(0f, y), new Vector2(900f, 50f));
                Text("Label", row, new Vector2(-300f, 0f), name);
                var item = row.gameObject.AddComponent<OptionsCheckboxItem>();
                var box = StandInGame.Rect("Checkbox", row, new Vector2(400f, 0f), new Vector2(40f, 40f));
                item.Checkbox = box.gameObject.AddComponent<Image>();
                // Every checkbox starts on the On sprite, and a Button on it makes it clickable.
                item.Checkbox.sprite = On;
                box.gameObject.AddComponent<Button>();
                item.Tooltip = StandInGame.Rect("Tooltip", row, new Vector2(340f, 0f), new Vector2(30f, 30f)).gameObject.AddComponent<TooltipReferences>();
                return item;
            }

            private static Button Button(string name, Transform parent, Vector2 at, string label)
            {
                // Each button is 180 by 50, with an Image and a centred text child that holds its
                // label.
                var rt = StandInGame.Rect(name, parent, at, new Vector2(180f, 50f));
                rt.gameObject.AddComponent<Image>();
                Text("Text", rt, Vector2.zero, label);
                return rt.gameObject.AddComponent<Button>();
            }

            private static TextMeshProUGUI Text(string name, Transform parent, Vector2 at, string text)
            {
                // Texts are 200 by 40, with the text set at once so Row can find a row by its
                // label.
                var t = StandInGame.Rect(name, parent, at, new Vector2(200f, 40f)).gameObject.AddComponent<TextMeshProUGUI>();
                t.text = text;
                return t;
            }
        }
    }
}
