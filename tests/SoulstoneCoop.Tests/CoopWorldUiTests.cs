// CoopWorldUi: while the screen is split, the world UI of P2 (health bars with their icons, damage
// numbers), placed by the game through P1's camera, is moved into P2's view and onto that view's layer,
// after the game's own positioning.
using ECM2.Characters;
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
                Host.Match(2);
                var p2 = Host.Player(2);
                p2.transform.position = new Vector3(60f, 0f, 0f);
                var (panel, ui) = BarPanel();
                var main = Host.GameUpdates();
                Host.Seconds(0.5f);
                Assert.True(Host.Logged("[Split] screen split: 2 players, Fixed."));
                var bar = Bar(panel, p2, main, ui);
                var icon = Icon(bar);
                var p1Bar = Bar(panel, Host.Player(1), main, ui);
                var p1At = p1Bar.transform.position;

                panel.OnUpdate();

                var target = p2.transform.position + bar.Offset;
                var want = View(1).WorldToScreenPoint(target);
                var drawn = ui.WorldToScreenPoint(bar.transform.position);
                Assert.Equal(want.x, drawn.x, 1);
                Assert.Equal(want.y, drawn.y, 1);
                int layer = ViewLayer(1);
                Assert.Equal(layer, bar.gameObject.layer);
                Assert.Equal(layer, icon.gameObject.layer);
                Assert.Equal(p1At, p1Bar.transform.position);
                Assert.Equal(0, p1Bar.gameObject.layer);
            });
        }

        [Fact]
        public void WhenTheScreenJoinsTheBarsGoBackToTheirOwnLayer()
        {
            Fixed(() =>
            {
                Host.Match(2);
                var p2 = Host.Player(2);
                p2.transform.position = new Vector3(60f, 0f, 0f);
                var (panel, ui) = BarPanel();
                var main = Host.GameUpdates();
                Host.Seconds(0.5f);
                var bar = Bar(panel, p2, main, ui);
                var icon = Icon(bar);
                panel.OnUpdate();
                Assert.NotEqual(0, bar.gameObject.layer);

                p2.transform.position = new Vector3(3f, 0f, 0f);
                Host.Seconds(0.5f);
                panel.OnUpdate();

                Assert.Equal(0, bar.gameObject.layer);
                Assert.Equal(0, icon.gameObject.layer);
            });
        }

        [Fact]
        public void P2sDamageNumbersMoveIntoP2sView()
        {
            Fixed(() =>
            {
                Host.Match(2);
                var p2 = Host.Player(2);
                p2.transform.position = new Vector3(60f, 0f, 0f);
                var (_, ui) = BarPanel();
                var numbers = new GameObject("CombatTexts").AddComponent<WorldSpaceOverheadCombatTextPanelManager>();
                numbers.WorldUICamera = ui;
                var main = Host.GameUpdates();
                Host.Seconds(0.5f);
                var number = new GameObject("Number").AddComponent<WorldSpaceOverheadCombatTextItemReferences>();
                number.transform.SetParent(numbers.transform, false);
                number.TransformToFollowPosition = p2.transform.position + Vector3.up;
                number.transform.position = AsTheGamePlaces(number.TransformToFollowPosition, main, ui);
                numbers.ActiveItems.Add(number);

                numbers.OnUpdate();

                var want = View(1).WorldToScreenPoint(number.TransformToFollowPosition);
                var drawn = ui.WorldToScreenPoint(number.transform.position);
                Assert.Equal(want.x, drawn.x, 1);
                Assert.Equal(want.y, drawn.y, 1);
                Assert.Equal(ViewLayer(1), number.gameObject.layer);
            });
        }

        // The match's world-space health bars and the orthographic camera that draws the world UI.
        private static (WorldSpaceOverheadHealthBarPanelManager, Camera) BarPanel()
        {
            var camGo = new GameObject("WorldUICamera");
            camGo.transform.position = new Vector3(0f, 0f, -100f);
            var ui = camGo.AddComponent<Camera>();
            ui.orthographic = true;
            ui.orthographicSize = 5.4f;
            var panel = new GameObject("HealthBars").AddComponent<WorldSpaceOverheadHealthBarPanelManager>();
            panel.WorldUICamera = ui;
            GameManagerUtil.GameplayUIManager.WorldSpaceHealthBarPanel = panel;
            return (panel, ui);
        }

        // A hero's bar, where the game puts it: over the hero as P1's camera shows it.
        private static WorldSpaceOverheadHealthBarItemReferences Bar(WorldSpaceOverheadHealthBarPanelManager panel, Entity hero, Camera main, Camera ui)
        {
            var bar = new GameObject("HealthBar").AddComponent<WorldSpaceOverheadHealthBarItemReferences>();
            bar.transform.SetParent(panel.transform, false);
            bar.TransformToFollow = hero.transform;
            bar.Offset = new Vector3(0f, 2f, 0f);
            bar.transform.position = AsTheGamePlaces(hero.transform.position + bar.Offset, main, ui);
            panel.ActiveItems.Add(bar);
            return bar;
        }

        // A status icon on the bar.
        private static AbnormalStatusItemReferences Icon(WorldSpaceOverheadHealthBarItemReferences bar)
        {
            var icon = new GameObject("Burn").AddComponent<AbnormalStatusItemReferences>();
            icon.transform.SetParent(bar.transform, false);
            bar.AbnormalStatusItems.Add(icon);
            return icon;
        }

        private static Vector3 AsTheGamePlaces(Vector3 world, Camera main, Camera ui)
        {
            var screen = main.WorldToScreenPoint(world);
            return ui.ScreenToWorldPoint(new Vector3(screen.x, screen.y, 100f));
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
