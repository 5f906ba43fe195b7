// CoopVoices: a voice line for a player is spoken by the next standing player of a shuffled round.
using System.Collections.Generic;
using Example;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopVoicesTests
    {
        private const CharactersType OtherHero = CharactersType.Elementalist;

        [Fact]
        public void EachPlayerSpeaksOnceARoundWithTheirOwnHerosVoice()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            // Slot 1 is P2 here; giving it another hero lets the test see that P2 speaks with its
            // own hero's voice and not with the Minotaur the line asked for.
            CoopPlayers.SetHero(1, OtherHero);

            var spoken = new List<(Entity, CharactersType)>();
            // Two lines make one round for two players; the order is shuffled, so the asserts
            // check who spoke and with which voice, not in which order.
            for (int i = 0; i < 2; i++)
            {
                VoiceOverManager.PlayLevelUpEnd(CharactersType.Minotaur, p1);
                spoken.Add((VoiceOverManager.LastEntity, VoiceOverManager.LastCharacterId));
            }

            Assert.Contains((p1, CharactersType.Minotaur), spoken);
            Assert.Contains((p2, OtherHero), spoken);
        }

        [Fact]
        public void ADownedPlayerLosesTheTurnAndAnEnemysLineIsLeftAlone()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            var enemy = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f));
            StandInGame.Hit(enemy, p2, 1000f);
            Host.Frames(2);
            Assert.True(CoopDeath.IsDowned(p2));

            // Four lines cover two rounds, so a shuffle can't hide a turn given to the downed P2;
            // P1 speaks every one.
            for (int i = 0; i < 4; i++)
            {
                VoiceOverManager.PlayLevelUpEnd(CharactersType.Minotaur, p2);
                Assert.Same(p1, VoiceOverManager.LastEntity);
            }
            // A line for an enemy passes through untouched, speaker and voice alike.
            VoiceOverManager.PlayLevelUpEnd(OtherHero, enemy);
            Assert.Same(enemy, VoiceOverManager.LastEntity);
            Assert.Equal(OtherHero, VoiceOverManager.LastCharacterId);
        }
    }
}
