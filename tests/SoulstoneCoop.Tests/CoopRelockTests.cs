// CoopRelock: the hero named in the config's [Repair] RelockHero is taken out of the save's unlocked
// heroes once the main menu is up, the save is written, and the entry empties itself. It runs once per
// launch, so the game here is a process of its own, started with that entry in its config.
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopRelockTests
    {
        [Fact]
        public void TheHeroNamedInTheConfigIsTakenOutOfTheSaveOnceTheMenuIsUp()
        {
            Host.Load();
            string root = Path.Combine(OnlineGame.SteamDir, "relock", "BepInEx");
            string config = Path.Combine(root, "config", "SoulstoneCoop.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            File.WriteAllText(config, "[Repair]\nRelockHero = Minotaur\n");

            using var game = new OnlinePeer(0, env: new Dictionary<string, string> { ["SOULSTONECOOP_PEER_ROOT"] = root });

            Assert.NotNull(game.WaitFor("[Relock] Minotaur: taken out and saved. Unlocked now: ."));
            Assert.True(game.Saw("[Relock] unlocked before: Minotaur."));
            Assert.Contains("RelockHero = \n", File.ReadAllText(config).Replace("\r", ""));
        }
    }
}
