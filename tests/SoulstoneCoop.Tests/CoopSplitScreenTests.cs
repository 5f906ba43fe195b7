// CoopSplitScreen: with a split style the screen splits into one view per player when the group no longer
// fits the shared camera, joins again when they come back, projects through each player's own view, and
// shows one small minimap per view; driven by the game's camera update.
using ECM2.Characters;
using Example;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Host.GameUpdates returns the main camera, which shows P1 while the screen is split. The
    /// other players' views are found by name, with CoopView1 for P2 and CoopView2 for P3, so the
    /// name tells which player a view belongs to. Half a second of updates is enough for the split
    /// to settle in every test.
    /// </summary>
    public class CoopSplitScreenTests
    {
        [Fact]
        public void TheScreenSplitsWhenTheGroupNoLongerFits()
        {
            Style("Fixed", "Leash", () =>
            {
                Host.Match(2);
                // At 60 units apart the group no longer fits the shared camera.
                Host.Player(2).transform.position = new Vector3(60f, 0f, 0f);
                var main = Host.GameUpdates();

                Host.Seconds(0.5f);

                Assert.True(CoopSplitScreen.Split);
                // With the Fixed style and two players, the main camera takes the left half of the
                // screen and P2's view takes the right half.
                Assert.Equal(new Rect(0f, 0f, 0.5f, 1f), main.rect);
                Assert.Equal(new Rect(0.5f, 0f, 0.5f, 1f), View(1).rect);
                Assert.True(Host.Logged("[Split] screen split: 2 players, Fixed, world UI stays on P1's view."));
            });
        }

        [Fact]
        public void WorldToScreenProjectsThroughTheRightPlayersViewWhenTheScreenIsSplit()
        {
            Style("Fixed", "Leash", () =>
            {
                var p1 = Host.Match(2);
                var p2 = Host.Player(2);
                p2.transform.position = new Vector3(60f, 0f, 0f);
                var main = Host.GameUpdates();
                Host.Seconds(0.5f);

                // Each player in the middle of their own half.
                var at2 = CoopSplitScreen.WorldToScreen(p2, main, p2.transform.position);
                var at1 = CoopSplitScreen.WorldToScreen(p1, main, p1.transform.position);
                // 1440 × 540 is the centre of the right half, and 480 is the centre of the left
                // half, so the screen here is 1920 × 1080. A positive z means the point lies in
                // front of the view's camera.
                Assert.Equal(1440f, at2.x, 1);
                Assert.Equal(540f, at2.y, 1);
                Assert.True(at2.z > 0f);
                Assert.Equal(480f, at1.x, 1);

                // A ray cast from P2's screen centre through P2's view passes through P2. The
                // cross product of the ray's direction and the vector from its origin to P2 is
                // close to zero.
                var ray = CoopSplitScreen.ScreenRay(p2, main, new Vector2(1440f, 540f));
                Assert.True(Vector3.Cross(ray.direction, p2.transform.position - ray.origin).magnitude < 0.01f);
            });
        }

        [Fact]
        public void TheScreenJoinsAgainWhenTheyComeBackTogether()
        {
            Style("Fixed", "Leash", () =>
            {
                Host.Match(2);
                var p2 = Host.Player(2);
                p2.transform.position = new Vector3(60f, 0f, 0f);
                var main = Host.GameUpdates();
                Host.Seconds(0.5f);
                Assert.True(CoopSplitScreen.Split);

                // Moving P2 back to 3 units rejoins the screen. The main camera returns to full
                // size, CoopView1 is removed, and WorldToScreen gives the same result as the main
                // camera.
                p2.transform.position = new Vector3(3f, 0f, 0f);
                Host.Seconds(0.5f);

                Assert.False(CoopSplitScreen.Split);
                Assert.Equal(new Rect(0f, 0f, 1f, 1f), main.rect);
                Assert.Null(GameObject.Find("CoopView1"));
                Assert.Equal(main.WorldToScreenPoint(p2.transform.position), CoopSplitScreen.WorldToScreen(p2, main, p2.transform.position));
                Assert.True(Host.Logged("[Split] screen joined."));
            });
        }

        [Fact]
        public void TheDynamicSplitWithTwoDrawsP2sSideOfALineAtAnyAngle()
        {
            // There is no Style call here, so the default split style is used. The log shows that
            // it is Dynamic.
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            p2.transform.position = new Vector3(60f, 0f, 0f);
            var main = Host.GameUpdates();

            Host.Seconds(0.5f);

            Assert.True(Host.Logged("[Split] screen split: 2 players, Dynamic (line at any angle)"));
            // In the dynamic split, P2's view renders to a texture that the CoopSplitScreen object
            // shows. Screen x 960, the middle of the screen, divides P2's side from P1's.
            Assert.NotNull(View(1).targetTexture);
            Assert.True(GameObject.Find("CoopSplitScreen").activeSelf);
            Assert.True(CoopSplitScreen.WorldToScreen(p2, main, p2.transform.position).x > 960f);
            Assert.True(CoopSplitScreen.WorldToScreen(p1, main, p1.transform.position).x < 960f);
            // RemapToP2 confirms that P2's position falls on P2's side and reports view index 1.
            Assert.True(CoopSplitScreen.RemapToP2(p2.transform.position, out _, out int view));
            Assert.Equal(1, view);
        }

        [Fact]
        public void FixedPartsGoByPlayerNumberAndLowQualityOnlyWithThreeOrFour()
        {
            Style("Fixed", "Fixed", () =>
            {
                bool was = Plugin.LowQualityCameras.Value;
                // With low-quality cameras on, shadows are turned off only in a split of three or
                // four players.
                Plugin.LowQualityCameras.Value = true;
                try
                {
                    Host.Match(3);
                    Host.Player(2).transform.position = new Vector3(60f, 0f, 0f);
                    Host.Player(3).transform.position = new Vector3(0f, 0f, 60f);
                    var main = Host.GameUpdates();
                    Host.Seconds(0.5f);

                    Assert.Equal(new Rect(0f, 0f, 0.5f, 1f), main.rect);
                    // With the Fixed style and three players, P1 keeps the left half, P2 takes the
                    // top-right quarter and P3 the bottom-right quarter. Viewport rects start at
                    // the bottom left.
                    Assert.Equal(new Rect(0.5f, 0.5f, 0.5f, 0.5f), View(1).rect);
                    Assert.Equal(new Rect(0.5f, 0f, 0.5f, 0.5f), View(2).rect);
                    Assert.False(main.GetComponent<UniversalAdditionalCameraData>().renderShadows);
                    Assert.False(View(2).GetComponent<UniversalAdditionalCameraData>().renderShadows);

                    // A new two-player match with the option still on keeps shadows on both
                    // cameras.
                    Host.Match(2);
                    Host.Player(2).transform.position = new Vector3(60f, 0f, 0f);
                    main = Host.GameUpdates();
                    Host.Seconds(0.5f);
                    Assert.True(CoopSplitScreen.Split);
                    Assert.True(main.GetComponent<UniversalAdditionalCameraData>().renderShadows);
                    Assert.True(View(1).GetComponent<UniversalAdditionalCameraData>().renderShadows);
                }
                finally { Plugin.LowQualityCameras.Value = was; }
            });
        }

        [Fact]
        public void ADynamicSplitKeepsPlayersCloseTogetherInOneView()
        {
            Style("Fixed", "Dynamic", () =>
            {
                var p1 = Host.Match(3);
                var p2 = Host.Player(2);
                // P2 is 5 units from P1 and P3 is 80 units away. The dynamic grouping puts P1 and
                // P2 in one view, so only CoopView1 exists and P2 is projected through the main
                // camera.
                p2.transform.position = new Vector3(5f, 0f, 0f);
                Host.Player(3).transform.position = new Vector3(80f, 0f, 0f);
                var main = Host.GameUpdates();

                Host.Seconds(0.5f);

                Assert.True(Host.Logged("[Split] screen split: 3 players, Dynamic,"));
                Assert.Equal(new Rect(0f, 0f, 0.5f, 1f), main.rect);
                Assert.Equal(new Rect(0.5f, 0f, 0.5f, 1f), View(1).rect);
                Assert.Null(GameObject.Find("CoopView2"));
                Assert.Equal(main.WorldToScreenPoint(p2.transform.position), CoopSplitScreen.WorldToScreen(p2, main, p2.transform.position));
            });
        }

        [Fact]
        public void WithoutSplitInstantEachViewBlendsOverToItsPlayer()
        {
            Style("Fixed", "Leash", () =>
            {
                bool was = Plugin.SplitInstant.Value;
                Plugin.SplitInstant.Value = false;
                try
                {
                    Host.Match(2);
                    var p2 = Host.Player(2);
                    p2.transform.position = new Vector3(60f, 0f, 0f);
                    var main = Host.GameUpdates();

                    // After ten frames the screen is already split, but P2's view is still moving
                    // and is more than 20 pixels from 1440. After two more seconds it has settled
                    // on 1440.
                    Host.Frames(10);
                    Assert.True(CoopSplitScreen.Split);
                    Assert.True(System.Math.Abs(CoopSplitScreen.WorldToScreen(p2, main, p2.transform.position).x - 1440f) > 20f);

                    Host.Seconds(2f);
                    Assert.Equal(1440f, CoopSplitScreen.WorldToScreen(p2, main, p2.transform.position).x, 1);
                }
                finally { Plugin.SplitInstant.Value = was; }
            });
        }

        [Fact]
        public void EachViewGetsItsOwnMinimapWhileSplit()
        {
            Style("Fixed", "Leash", () =>
            {
                Host.Match(2);
                var p2 = Host.Player(2);
                p2.transform.position = new Vector3(60f, 0f, 0f);
                // MatchInterface sets up the match UI, so the game's minimap and its corner holder
                // exist.
                StandInGame.MatchInterface();
                var corner = MinimapManager._activeMinimap.CornerHolder;
                Host.Seconds(1.5f);
                // While split, the game's corner minimap is hidden by setting its alpha to 0, and
                // one window per view, Minimap_1 and Minimap_2, is shown.
                Assert.Equal(0f, corner.GetComponent<CanvasGroup>().alpha);
                Assert.True(GameObject.Find("Minimap_1").activeSelf);
                Assert.True(GameObject.Find("Minimap_2").activeSelf);
                Assert.True(Host.Logged("[Minimap] split minimaps: map 200x200 units"));
                // Each window shows the players' icons, copied from the game's player holder.
                var players = MinimapManager._activeMinimap.MinimapIconHolderPlayerPriority;
                Assert.Equal(2, players.childCount);
                // Each window holds a clone of every player icon. Instantiate names a clone after
                // its source with "(Clone)" added, which is how each icon is matched.
                foreach (var window in new[] { "Minimap_1", "Minimap_2" })
                    for (int i = 0; i < players.childCount; i++)
                        Assert.Contains(GameObject.Find(window).GetComponentsInChildren<MinimapItemReferences>(), c => c.name == players.GetChild(i).name + "(Clone)");

                p2.transform.position = new Vector3(3f, 0f, 0f);
                Host.Seconds(0.5f);
                // Once the screen rejoins, the corner minimap shows again at alpha 1 and the split
                // windows are gone.
                Assert.Equal(1f, corner.GetComponent<CanvasGroup>().alpha);
                Assert.Null(GameObject.Find("Minimap_1"));
            });
        }

        // The camera styles for the test (2 players, 3-4 players); the 2-player one splits.
        private static void Style(string two, string many, System.Action test)
        {
            // Host.Load runs before the options are changed. Both styles are saved and restored in
            // the finally, so the next test starts from the old values.
            Host.Load();
            string style = Plugin.SplitStyle.Value, more = Plugin.CameraManyPlayers.Value;
            Plugin.SplitStyle.Value = two;
            Plugin.CameraManyPlayers.Value = many;
            try { test(); }
            finally
            {
                Plugin.SplitStyle.Value = style;
                Plugin.CameraManyPlayers.Value = more;
            }
        }

        /// <summary>
        /// Find returns null when no view has this name, and GetComponent on null throws. Tests
        /// that expect a view to be absent therefore call GameObject.Find directly.
        /// </summary>
        private static Camera View(int k) => GameObject.Find("CoopView" + k).GetComponent<Camera>();

    }
}
