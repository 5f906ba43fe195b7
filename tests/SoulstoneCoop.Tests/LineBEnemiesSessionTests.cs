// Line B's enemies, life, loot and casts end to end (src/Enemies, Life, Loot, Skills): this process
// hosts over IP and the other PC (LineBPeer, a child process with the plug-in loaded) joins with
// "--connect"; both start their run. The host's half and the guest's half meet here.
using System;
using System.Globalization;
using System.Linq;
using Example;
using SoulstoneCoop.Enemies;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using SoulstoneCoop.Skills;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>The child's side of the area tests' "b.h.*" commands (called from LineBChild.Run).</summary>
    internal static class LineBAreaChild
    {
        public static string Run(string[] parts)
        {
            string verb = parts.Length > 1 ? parts[1] : "";
            var me = GameManagerUtil.PlayerEntity;
            switch (verb)
            {
                case "b.h.content":
                    // The game's content both PCs have: the map's enemy list and the creeps.
                    OnlineGame.MapData();
                    StandInGame.AddCreeps();
                    return "done";
                case "b.h.puppets":
                    // The puppets of the host's enemies: how many alive, and where the first one stands.
                    var first = UnityEngine.Object.FindObjectsOfType<Entity>().FirstOrDefault(e => ClientPuppets.TryGetNetId(e, out _));
                    return $"alive={ClientPuppets.AliveCount} at={(first != null ? LineBGame.V(first.transform.position) : "-")}";
                case "b.h.hero":
                    // The local hero's health, down state and experience.
                    return $"hp={me._health.CurrentHealth.ToString(CultureInfo.InvariantCulture)} downed={Life.CoopLife.LocalDowned} " +
                           $"xp={(me._experience._experience + me._experience._experienceToAdd).ToString(CultureInfo.InvariantCulture)}";
                case "b.h.cast":
                    // What the host's stand-in caster here last cast.
                    var caster = RemoteCaster.CasterOf(0);
                    return $"caster={caster != null} cast={(caster != null && caster._skillCaster.LastCastSkill != null ? caster._skillCaster.LastCastSkill.name : "-")}";
                default:
                    return null;
            }
        }
    }

    public class LineBEnemiesSessionTests : IDisposable
    {
        private LineBPeer _peer;
        private readonly Action _restore;

        public LineBEnemiesSessionTests()
        {
            Host.Load();
            _restore = OnlineGame.Keep();
        }

        public void Dispose()
        {
            _peer?.Dispose();
            Host.MainMenu();
            LineBSession.Leave();
            Host.MainMenu();
            _restore();
        }

        /// <summary>This PC hosts (Insert), the other joins, both have the game's content and start their run; returns P1.</summary>
        private Entity RunTogether()
        {
            LineBSession.Menu();
            OnlineGame.MapData();
            StandInGame.AddCreeps();
            LineBGame.Press(Key.Insert);
            _peer = new LineBPeer("--connect", LineBSession.Loopback);
            Assert.True(LineBSession.Until(() => Players.Count == 2), "nobody joined");
            _peer.Do("b.h.content");
            _peer.Do("b.match");
            var p1 = StandInGame.StartMatch();
            Assert.True(LineBSession.Until(() => CoopSession.InRun(1) && RemoteProxy.ProxyOf(1) != null), "the partner never stood in the run");
            return p1;
        }

        private string Ask(string command, Func<string, bool> until, float seconds = 15f)
        {
            var limit = System.Diagnostics.Stopwatch.StartNew();
            string said;
            while (!until(said = _peer.Do(command)))
            {
                if (limit.Elapsed.TotalSeconds > seconds) return said;
                LineBSession.Run(0.2f);
            }
            return said;
        }

        [Fact]
        public void TheHostsEnemyIsThePartnersPuppetWhichTheirHitsHurtAndWhichDiesWithIt()
        {
            RunTogether();
            var enemy = StandInGame.SpawnEnemy(new Vector3(5f, 0f, 5f));

            string seen = Ask("b.h.puppets", s => s.Contains("alive=1"));
            Assert.Contains("alive=1 at=5,0,5", seen);
            _peer.Do("hitenemy 30");
            Assert.True(LineBSession.Until(() => enemy._health.CurrentHealth == 70f), $"the partner's hit never landed: {enemy._health.CurrentHealth}");

            StandInGame.Hit(null, enemy, 500f);
            Assert.Contains("alive=0", Ask("b.h.puppets", s => s.Contains("alive=0")));
        }

        [Fact]
        public void AHitOnThePartnersStandInLandsOnThePartnersHero()
        {
            RunTogether();
            var enemy = StandInGame.SpawnEnemy(new Vector3(3f, 0f, 0f));
            StandInGame.Hit(enemy, RemoteProxy.ProxyOf(1), 20f);
            Assert.Contains("hp=80", Ask("b.h.hero", s => s.Contains("hp=80")));
        }

        [Fact]
        public void ThePartnerGoesDownAndTheHostStandingByRaisesThem()
        {
            RunTogether();
            _peer.Do("hurt 500");
            Assert.True(LineBSession.Until(() => Life.CoopLife.IsRemoteDown(1)), "the host never saw the partner down");
            Assert.NotNull(_peer.WaitFor("Local player REVIVED (host says so)", 20f));
            Assert.True(LineBSession.Until(() => !Life.CoopLife.IsRemoteDown(1)), "the partner stayed down on the host");
        }

        [Fact]
        public void ThePartnersXpPickupFeedsThePoolOfBoth()
        {
            var p1 = RunTogether();
            _peer.Do("xp 2");
            Assert.True(LineBSession.Until(() => p1._experience._experience == 2f), "the partner's pickup never reached the host");
            Assert.Contains("xp=2", Ask("b.h.hero", s => s.Contains("xp=2")));
        }

        [Fact]
        public void TheHostsCastIsReplayedOnThePartnersScreen()
        {
            var p1 = RunTogether();
            p1.gameObject.AddComponent<SkillCasterComponent>().Entity = p1;
            p1.CacheReferences();
            var fireball = LineBAssets.Skill(p1, "Fireball");
            Assert.Contains("caster=True cast=-", Ask("b.h.cast", s => s.Contains("caster=True")));

            p1._skillCaster.CastSkill(fireball, new SkillActivationParameters(), default);
            Assert.Contains("cast=Fireball", Ask("b.h.cast", s => s.Contains("cast=Fireball")));
        }
    }
}
