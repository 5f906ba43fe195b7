// CoopDashPips: each player's dash charges as pips beside their overhead health bar, and the game's
// own dash panel hidden.
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopDashPipsTests
    {
        [Fact]
        public void EachPlayersBarShowsTheirDashChargesAsPips()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            var dashPanel = Hud();
            Charges(p1, max: 2, ready: 2);
            Charges(p2, max: 2, ready: 1);
            Host.Seconds(1f);

            var p2Pips = Pips(p2, "CoopDashRow_P2");
            Assert.Equal(new[] { 1f, 0.25f }, p2Pips);
            Assert.Equal(new[] { 1f, 1f }, Pips(p1, "CoopDashRow_P1"));
            Assert.Equal(0f, dashPanel.CanvasGroup.alpha);
            Assert.True(Host.Logged("[Dash] P2: 2 dash pip(s) on the bar."));
        }

        [Fact]
        public void TheRowFollowsTheHerosChargesAsTheyChange()
        {
            Host.Match(2);
            var p2 = Host.Player(2);
            Hud();
            Charges(p2, max: 2, ready: 2);
            Host.Seconds(1f);

            Charges(p2, max: 3, ready: 0);
            Host.Seconds(1f);
            Assert.Equal(new[] { 0.25f, 0.25f, 0.25f }, Pips(p2, "CoopDashRow_P2"));

            Charges(p2, max: 1, ready: 1);
            Host.Seconds(1f);
            Assert.Equal(new[] { 1f }, Pips(p2, "CoopDashRow_P2"));
        }

        // ---- helpers ----

        // The match interface; returns the game's dash panel (one pip).
        private static DashChargePanelReferences Hud()
        {
            StandInGame.MatchInterface();
            return GameManagerUtil.GameplayUIManager.GameplayPanel.DashChargePanel;
        }

        private static void Charges(Entity hero, int max, int ready)
        {
            hero._character.MaxDashCharges = max;
            hero._character.CurrentDashCharges = ready;
        }

        // The alpha of each pip of the hero's row, on the bar that follows them.
        private static float[] Pips(Entity hero, string row)
        {
            var bar = GameManagerUtil.GameplayUIManager.WorldSpaceHealthBarPanel.ActiveItems.ToArray()
                .Single(b => b.TransformToFollow == hero.transform);
            return bar.SpriteRenderer.transform.Find(row).GetComponentsInChildren<DashChargeItem>()
                .Select(p => p.GetComponent<CanvasGroup>().alpha).ToArray();
        }
    }
}
