// CoopDamageColors: under co-op the game's damage numbers are drawn as text items, and the number of a
// player's hit is painted in that player's colour.
using Example;
using TMPro;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Each test makes numbers with a chosen hitter and then calls panel.OnUpdate once, so the
    /// painting pass runs over every number made so far.
    /// </summary>
    public class CoopDamageColorsTests
    {
        // The players' normal and critical number colours (P1, P2).
        private static readonly Color P1Normal = new(0.300f, 0.680f, 1.000f);
        private static readonly Color P2Normal = new(1.000f, 0.400f, 0.400f);
        private static readonly Color P2Critical = new(0.950f, 0.050f, 0.050f);

        [Fact]
        public void ACoopMatchHasTheGamesNumbersDrawnAsTextItems()
        {
            Host.Match(1);
            // The three matches in order check that the flag is set only with extra players and is
            // cleared again on return to one player.
            Assert.False(CombatTextUtil._disableIndirectArgs);

            Host.Match(2);
            Assert.True(CombatTextUtil._disableIndirectArgs);
            Assert.True(Host.Logged("[DamageColors] the game's numbers drawn as text items (co-op)"));

            Host.Match(1);
            Assert.False(CombatTextUtil._disableIndirectArgs);
        }

        [Fact]
        public void P2sDamageNumberIsPaintedInP2sColour()
        {
            Host.Match(2);
            var panel = NumbersPanel();
            var enemy = EnemyAt(new Vector3(0f, 0f, 8f));

            var number = StandInGame.HitWithNumber(Host.Player(2), enemy, 1f, false);
            panel.OnUpdate();

            // The player colour goes on the face colour of the number's font material, while the
            // vertex colour is white at 0.8 alpha; since the text multiplies vertex and face
            // colours, white leaves the face colour as painted.
            Assert.Equal(P2Normal, number.fontSharedMaterial.GetColor("_FaceColor"));
            Assert.Equal(new Color(1f, 1f, 1f, 0.8f), number.color);
        }

        [Fact]
        public void EachNumberTakesItsOwnHittersColourAndOthersKeepTheGames()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            var panel = NumbersPanel();
            var enemy = EnemyAt(new Vector3(0f, 0f, 8f));
            var other = EnemyAt(new Vector3(6f, 0f, 8f));

            // P2's critical hit and P1's normal hit land on two enemies 6 units apart, so each
            // number can only belong to its own hitter.
            var crit = StandInGame.HitWithNumber(p2, enemy, 1f, true);
            var byP1 = StandInGame.HitWithNumber(p1, other, 1f, false);
            panel.OnUpdate();
            Assert.Equal(P2Critical, crit.fontSharedMaterial.GetColor("_FaceColor"));
            Assert.Equal(P1Normal, byP1.fontSharedMaterial.GetColor("_FaceColor"));

            Host.Frames(1);
            // Here an enemy hits P2, which is no player's hit, so the number must keep the game's
            // own material object.
            var onP2 = StandInGame.HitWithNumber(enemy, p2, 1f, false);
            var game = onP2.fontSharedMaterial;
            panel.OnUpdate();
            // Assert.Same checks the very material object, not only equal values.
            Assert.Same(game, onP2.fontSharedMaterial);
        }

        [Fact]
        public void ANewNumberOnAnItemOfOursGetsTheGamesLookBackAndNoneArePaintedWithTheOptionOff()
        {
            Host.Match(2);
            var p2 = Host.Player(2);
            var panel = NumbersPanel();
            var enemy = EnemyAt(new Vector3(0f, 0f, 8f));
            var number = StandInGame.HitWithNumber(p2, enemy, 1f, false);
            var game = number.fontSharedMaterial;
            panel.OnUpdate();
            // Painting swaps in a different material object rather than editing the game's, which
            // leaves the game's material intact to be put back.
            Assert.NotSame(game, number.fontSharedMaterial);

            Plugin.DamageColors.Value = false;
            try
            {
                Host.Frames(1);
                StandInGame.Hit(p2, enemy, 1f);
                // The hit, the request and the reset TimeRemaining make the already painted item
                // carry a new number, the reuse case this test covers.
                panel.RequestCombatText(CombatTextType.Default, enemy.transform, false);
                number.GetComponentInParent<WorldSpaceOverheadCombatTextItemReferences>().TimeRemaining = 2f;  // the item shows a new number
                panel.OnUpdate();
                // With the option off the reused item gets the game's material back and its own
                // vertex colour instead of the white used while painted.
                Assert.Same(game, number.fontSharedMaterial);
                Assert.Equal(new Color(1f, 0.9f, 0.2f, 0.8f), number.color);
            }
            finally { Plugin.DamageColors.Value = true; }
        }

        [Fact]
        public void DamageOverTimeOnWhatAPlayerHitIsStripedInTheKindsColour()
        {
            Host.Match(2);
            var panel = NumbersPanel();
            var enemy = EnemyAt(new Vector3(0f, 0f, 8f));
            // P2's first hit ties the enemy to P2; the later damage-over-time number has no hitter
            // and must still be striped.
            StandInGame.HitWithNumber(Host.Player(2), enemy, 1f, false);
            panel.OnUpdate();

            Host.Frames(1);
            var burn = StandInGame.HitWithNumber(null, enemy, 1f, false, CombatTextType.DamageOverTime);
            panel.OnUpdate();
            // Only the material's name is checked, so the naming pattern "font (kind, striped)"
            // must be kept.
            Assert.Equal("NumberFont (DamageOverTime, striped)", burn.fontSharedMaterial.name);
        }

        // ---- helpers ----

        // A wave enemy, wherever the spawn put it, standing at this point.
        private static Entity EnemyAt(Vector3 position)
        {
            var enemy = StandInGame.SpawnEnemy(position);
            enemy.transform.position = position;
            return enemy;
        }

        // The match's interface; returns its panel of world-space combat numbers.
        private static WorldSpaceOverheadCombatTextPanelManager NumbersPanel()
        {
            StandInGame.MatchInterface();
            return GameManagerUtil.GameplayUIManager.WorldSpaceOverheadCombatTextPanel;
        }
    }
}
