// CoopWorldUi: while the screen is split, the world UI of P2 (health bars with their icons, damage
// numbers), placed by the game through P1's camera, is moved into P2's view and onto that view's layer,
// after the game's own positioning.
using Example;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopWorldUiTests
    {
        [Fact]
        public void P2sHealthBarMovesIntoP2sViewOnThatViewsLayer()
        {
            Fixed(() =>
            {
                var (panel, main) = SplitMatch();
                var p2 = Host.Player(2);
                var bar = BarOf(panel, p2);
                var icon = Icon(bar);
                var p1Bar = BarOf(panel, Host.Player(1));

                Host.Frames(1);

                var want = View(1).WorldToScreenPoint(p2.transform.position + bar.Offset);
                var drawn = panel.WorldUICamera.WorldToScreenPoint(bar.transform.position);
                Assert.Equal(want.x, drawn.x, 1);
                Assert.Equal(want.y, drawn.y, 1);
                int layer = ViewLayer(1);
                Assert.Equal(layer, bar.gameObject.layer);
                Assert.Equal(layer, icon.gameObject.layer);
                // P1's bar stays where the game put it, as P1's camera shows P1.
                want = main.WorldToScreenPoint(Host.Player(1).transform.position + p1Bar.Offset);
                drawn = panel.WorldUICamera.WorldToScreenPoint(p1Bar.transform.position);
                Assert.Equal(want.x, drawn.x, 1);
                Assert.Equal(0, p1Bar.gameObject.layer);
            });
        }

        [Fact]
        public void WhenTheScreenJoinsTheBarsGoBackToTheirOwnLayer()
        {
            Fixed(() =>
            {
                var (panel, _) = SplitMatch();
                var p2 = Host.Player(2);
                var bar = BarOf(panel, p2);
                var icon = Icon(bar);
                Host.Frames(1);
                Assert.NotEqual(0, bar.gameObject.layer);

                p2.transform.position = new Vector3(3f, 0f, 0f);
                Host.Seconds(0.5f);

                Assert.Equal(0, bar.gameObject.layer);
                Assert.Equal(0, icon.gameObject.layer);
            });
        }

        [Fact]
        public void P2sDamageNumbersMoveIntoP2sView()
        {
            Fixed(() =>
            {
                SplitMatch();
                var p2 = Host.Player(2);
                var numbers = GameManagerUtil.GameplayUIManager.WorldSpaceOverheadCombatTextPanel;

                var number = StandInGame.HitWithNumber(Host.Player(1), p2, 10f, false).GetComponentInParent<WorldSpaceOverheadCombatTextItemReferences>();
                Host.Frames(1);

                var want = View(1).WorldToScreenPoint(number.TransformToFollowPosition);
                var drawn = numbers.WorldUICamera.WorldToScreenPoint(number.transform.position);
                Assert.Equal(want.x, drawn.x, 1);
                Assert.Equal(want.y, drawn.y, 1);
                Assert.Equal(ViewLayer(1), number.gameObject.layer);
            });
        }

        // A match with the game's interface, P2 60 m away: the screen splits and each hero has its
        // bar. Returns the bars' panel and P1's camera.
        private static (WorldSpaceOverheadHealthBarPanelManager, Camera) SplitMatch()
        {
            Host.Match(2);
            Host.Player(2).transform.position = new Vector3(60f, 0f, 0f);
            StandInGame.MatchInterface();
            var main = Host.GameUpdates();
            Host.Seconds(1.1f);
            Assert.True(Host.Logged("[Split] screen split: 2 players, Fixed."));
            return (GameManagerUtil.GameplayUIManager.WorldSpaceHealthBarPanel, main);
        }

        private static WorldSpaceOverheadHealthBarItemReferences BarOf(WorldSpaceOverheadHealthBarPanelManager panel, Entity hero)
        {
            foreach (var item in panel.ActiveItems)
                if (item.TransformToFollow == hero.transform) return item;
            return null;
        }

        // A status icon on the bar.
        private static AbnormalStatusItemReferences Icon(WorldSpaceOverheadHealthBarItemReferences bar)
        {
            var icon = new GameObject("Burn").AddComponent<AbnormalStatusItemReferences>();
            icon.transform.SetParent(bar.transform, false);
            bar.AbnormalStatusItems.Add(icon);
            return icon;
        }

        private static Camera View(int k) => GameObject.Find("CoopView" + k).GetComponent<Camera>();

        // The layer only view k's world UI camera draws.
        private static int ViewLayer(int k)
        {
            int mask = GameObject.Find("CoopViewUi" + k).GetComponent<Camera>().cullingMask;
            for (int l = 0; l < 32; l++) if (mask == 1 << l) return l;
            return -1;
        }

        private static void Fixed(System.Action test)
        {
            Host.Load();
            string was = Plugin.SplitStyle.Value;
            Plugin.SplitStyle.Value = "Fixed";
            try { test(); }
            finally { Plugin.SplitStyle.Value = was; }
        }
    }
}
