// Line B's cast replication (src/Skills): the local player's casts go to the partner, the partner's
// casts are replayed on a harmless stand-in. The plug-in hosts in this process; a raw LiteNetLib
// guest (LineBWire) stands for the other PC.
using System.Linq;
using Example;
using LiteNetLib;
using SoulstoneCoop.Enemies;
using SoulstoneCoop.Net;
using SoulstoneCoop.Skills;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Each test starts from HostWithGuest, so the plug-in is hosting and Wire is connected as the
    /// guest. The guest's casts go out through Wire.Send, and whatever the host sends back is read
    /// with Wire.Of.
    /// </summary>
    public class LineBSkillsTests : LineBWireTests
    {
        /// <summary>The guest in the run at this point, with the stand-in its casts are replayed on.</summary>
        private Entity GuestsCaster(Vector3 at)
        {
            // The run's units are set up before the guest is placed. The replay caster for slot 1
            // appears only after a delay, which is why the next line polls for it.
            StandInGame.AddCreeps();
            GuestAt(at);
            // Slot 1 is the guest. If no caster was built, the test fails here rather than on a
            // null caster later.
            Assert.True(Wire.Until(() => RemoteCaster.CasterOf(1) != null), "no stand-in caster was built");
            return RemoteCaster.CasterOf(1);
        }

        /// <summary>A cast of the guest's, as its plug-in sends it (CastMessage).</summary>
        private void GuestCasts(string key, Vector3 front)
        {
            // Level 3 and the FFront flag with Front describe a cast aimed at a point. The replay
            // test later checks that level 3 and this Front arrive unchanged.
            var m = new CastMessage { Key = key, Level = 3, Flags = CastMessage.FFront, Front = front, Yaw = 90f };
            // The packet is the SkillCast type byte followed by the message body, sent reliable
            // and ordered.
            Wire.Send(DeliveryMethod.ReliableOrdered, w => { w.Put((byte)PacketType.SkillCast); m.Write(w); });
        }

        // ---- player cast replication ---------------------------------------------------------

        [Fact]
        public void TheLocalPlayersCastGoesToThePartnerWithItsAim()
        {
            var p1 = HostWithGuest();
            // The caster component must point back at p1, and CacheReferences must run after it is
            // added, so that p1._skillCaster is set before CastSkill is called below.
            p1.gameObject.AddComponent<SkillCasterComponent>().Entity = p1;
            p1.CacheReferences();
            var skill = LineBAssets.Skill(p1, "Fireball");
            skill.SkillLevel = 4;
            // A tenth of a second of wire time lets the setup settle before the cast is made.
            Wire.Run(0.1f);

            var p = new SkillActivationParameters();
            // Only the target front position is set, so the sent message should carry exactly the
            // FFront flag and this vector.
            ActivationParamsRaw.SetVector(p, ActivationParamsRaw.TargetFrontPosition, new Vector3(0f, 0f, 6f));
            p1._skillCaster.CastSkill(skill, p, default);

            // Until polls the wire so the packet has time to arrive. Single below also fails if
            // the one cast was sent twice.
            Assert.True(Wire.Until(() => Wire.Of(PacketType.SkillCast).Count > 0), "the cast never reached the partner");
            var m = CastMessage.Read(Wire.Of(PacketType.SkillCast).Single());
            Assert.Equal("Fireball", m.Key);
            Assert.Equal(4, m.Level);
            Assert.Equal(CastMessage.FFront, m.Flags);
            Assert.Equal(new Vector3(0f, 0f, 6f), m.Front);
        }

        [Fact]
        public void TheLocalPlayersSummonSkillIsNotMirrored()
        {
            var p1 = HostWithGuest();
            p1.gameObject.AddComponent<SkillCasterComponent>().Entity = p1;
            p1.CacheReferences();
            var summon = LineBAssets.Skill(p1, "RaiseDead");
            // Marking this skill as SummonEntity is what keeps it from being sent.
            summon.SkillType = SkillType.SummonEntity;
            var fireball = LineBAssets.Skill(p1, "Fireball");
            Wire.Run(0.1f);

            p1._skillCaster.CastSkill(summon, new SkillActivationParameters(), default);
            p1._skillCaster.CastSkill(fireball, new SkillActivationParameters(), default);
            Assert.True(Wire.Until(() => Wire.Of(PacketType.SkillCast).Count > 0), "no cast reached the partner");
            // Waiting 0.3 s past the first packet gives any late summon packet time to arrive.
            // Single then proves that only the Fireball went out, even though the summon was cast
            // first.
            Wire.Run(0.3f);
            Assert.Equal("Fireball", CastMessage.Read(Wire.Of(PacketType.SkillCast).Single()).Key);
        }

        [Fact]
        public void ThePartnersCastIsReplayedWithTheGamesSkillOnItsStandIn()
        {
            HostWithGuest();
            var caster = GuestsCaster(new Vector3(3f, 0f, 0f));

            GuestCasts("Fireball", new Vector3(3f, 0f, 8f));
            var casts = caster._skillCaster;
            Assert.True(Wire.Until(() => casts.LastCastSkill != null), "the cast was never replayed");
            // The replayed skill is an instantiated copy, which is why its name ends in "(Clone)".
            Assert.Equal("Fireball(Clone)", casts.LastCastSkill.name);
            Assert.Same(caster, casts.LastCastSkill.CasterEntity);
            Assert.Equal(3, casts.LastCastSkill.SkillLevel);
            Assert.True(ActivationParamsRaw.TryGetVector(casts.LastCastParameters, ActivationParamsRaw.TargetFrontPosition, out var front));
            Assert.Equal(new Vector3(3f, 0f, 8f), front);
            // The counts in this line mean the host sent nothing, received one cast and played
            // one.
            Assert.True(Wire.Until(() => Host.Logged("[SoulstoneCoop][casts] Host: sent=0 (0 B) recv=1 played=1")), "no cast telemetry");
        }

        [Fact]
        public void APartnerFartherThanReplicaCastRadiusIsNotReplayed()
        {
            HostWithGuest();
            var caster = GuestsCaster(new Vector3(30f, 0f, 0f));
            // The radius is a shared plug-in setting. Its value is saved here and restored in
            // finally so other tests see the usual value.
            float was = Plugin.ReplicaCastRadius.Value;
            try
            {
                // With the radius at 10, the guest placed 30 units along x is expected to count as
                // far.
                Plugin.ReplicaCastRadius.Value = 10f;
                GuestCasts("Fireball", Vector3.zero);
                Assert.True(Wire.Until(() => Host.Logged("culledFar=1")), "the far cast was not culled");
                // Once the cull is logged, no skill may have been replayed on the caster.
                Assert.Null(caster._skillCaster.LastCastSkill);
            }
            finally { Plugin.ReplicaCastRadius.Value = was; }
        }

        // ---- the stand-in is harmless --------------------------------------------------------

        [Fact]
        public void TheCastersHitsStatusesAndPushesAreBlockedAndItsNumbersHidden()
        {
            HostWithGuest();
            var caster = GuestsCaster(new Vector3(3f, 0f, 0f));
            // A 100-health enemy at x = 4 stands next to the caster at x = 3.
            var enemy = EnemyPrefabsUtil.SpawnEnemyEntity(new EntityByEnemyPrefabData { Prefab = LineBAssets.Unit("Brute", Team.Enemy, 100f), Tier = 1 }, 0f, false, new Vector3(4f, 0f, 0f));
            var data = new AbnormalStatusApplyData();
            data.SlowApplyData.StacksToApply = 2;

            // Hits must deal 0 damage in both directions. These two hits are what the log below
            // counts as blockedDamage=2.
            Assert.Equal(0f, StandInGame.Hit(caster, enemy, 10f));
            // This number request over the enemy is the one expected to be counted as
            // numbersHidden=1.
            OverheadCombatTextPanelManager.RequestCombatText(CombatTextType.Number, enemy.transform);
            Assert.Equal(0f, StandInGame.Hit(enemy, caster, 10f));
            // The slow application and the pushback check are the two interactions expected under
            // blockedEffects=2.
            enemy._abnormalStatus.ApplyEffects(caster, new SkillModifiers(), 0f, 0f, 0, 0, 0, data, false, false, false);
            Assert.Equal(0f, UnitUtil.CalculatePushbackForceMultiplier(caster._stats, enemy._stats));

            // Health still at 100 on both sides and no slow stacks confirm that nothing got
            // through.
            Assert.Equal(100f, enemy._health.CurrentHealth);
            Assert.Equal(100f, caster._health.CurrentHealth);
            Assert.Equal(0, enemy._abnormalStatus.Slow.Count);
            Assert.True(Wire.Until(() => Host.Logged("blockedEffects=2 blockedDamage=2 numbersHidden=1")), "no block counts");
        }
    }
}
