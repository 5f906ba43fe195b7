// Line B's enemies on a client (src/Enemies): a raw LiteNetLib host (LineBWire) sends what a host's
// plug-in would, and the plug-in in this process plays the guest: puppets of the host's enemies,
// their casts, looks and effects, the hits on the local player, and what it reports back.
using System.Linq;
using Example;
using LiteNetLib;
using SoulstoneCoop.Enemies;
using SoulstoneCoop.Net;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Makes this process a client of a raw LiteNetLib host (Wire) and feeds it packets laid out
    /// byte by byte as a host's plug-in would send them. It then polls with Wire.Until for the
    /// effect on puppets or on the local player, or for the packets the client sends back, which
    /// Wire.Of returns as readers positioned after the packet-type byte. Puppet announces an enemy
    /// and waits for the puppet to be built. Listed puts a prefab into the map's tier-1 list so a
    /// spawn key can find it. Snapshot sends a one-entry state update. ClientOfWire must run before
    /// any of them, and a puppet must exist before the snapshots, casts or hits that name its
    /// netId.
    /// </summary>
    public class LineBEnemiesClientTests : LineBWireTests
    {
        /// <summary>The host announces an enemy (its key in the map's lists); the client builds its puppet.</summary>
        private Entity Puppet(ushort netId, string key, Vector3 at, float maxHealth = 100f, bool boss = false)
        {
            // Spawns go reliable and ordered. HealthPercent 1 means full health, and the boss
            // tiers of -1 are sent as they are.
            Wire.Send(DeliveryMethod.ReliableOrdered, w => new EnemySpawnMsg
            {
                NetId = netId, Key = key, Tier = 1, Position = at, MaxHealth = maxHealth, HealthPercent = 1f, HasBoss = boss,
                BossTier = -1, BossSkillsTier = -1, BossLootTier = -1,
            }.Write(w));
            // The puppet is built on a later frame, so the lookup is polled before it is returned.
            Assert.True(Wire.Until(() => ClientPuppets.TryGetPuppetEntity(netId) != null), $"no puppet of #{netId}");
            return ClientPuppets.TryGetPuppetEntity(netId);
        }

        /// <summary>A prefab in the map's enemy list under this address.</summary>
        private static Entity Listed(string address, Entity prefab)
        {
            // Data index 0 with this address lets a spawn whose Key equals the address resolve to
            // the given prefab.
            EnemyPrefabsUtil.Tier1.Add(new EnemyPrefabByPowerWithData { PrefabAddress = address, PrefabDataIndex = 0, Prefab = prefab });
            return prefab;
        }

        private void Snapshot(ushort seq, ushort netId, Vector3 at, float health)
        {
            // Snapshots go unreliable. A lost or out-of-order one must be tolerated, which the
            // sequence test below relies on.
            Wire.Send(DeliveryMethod.Unreliable, w =>
            {
                // The header carries the sequence, the sender's clock, an origin of zero and an
                // entry count of 1.
                EnemySnapshotFormat.WriteHeader(w, seq, RemoteClock.NowMs(), Vector3.zero, 1);
                // The entry's last value is health as a fraction of max health. For example, 0.5
                // of 100 gives the 50 checked below.
                EnemySnapshotFormat.WriteEntry(w, netId, at, Vector3.zero, 90f, health);
            });
        }

        // ---- client puppets ------------------------------------------------------------------

        [Fact]
        public void AHostEnemyGetsAPuppetThatFollowsItsSnapshotsAndDiesWithIt()
        {
            ClientOfWire();
            var puppet = Puppet(7, OnlineGame.EnemyAddress, new Vector3(4f, 0f, 2f));
            Assert.Equal(new Vector3(4f, 0f, 2f), puppet.transform.position);
            Assert.Equal(StandInGame.EnemyPrefab.name + "(Clone)", puppet.name);

            Snapshot(1, 7, new Vector3(6f, 0f, 2f), 0.5f);
            // Health must reach 50, which is 0.5 × 100, and the position must come within 0.05 of
            // the snapshot's position. The failure message dumps the puppet state and timeScale
            // for diagnosis.
            Assert.True(Wire.Until(() => Mathf.Abs(puppet._health.CurrentHealth - 50f) < 0.01f && (puppet.transform.position - new Vector3(6f, 0f, 2f)).magnitude < 0.05f),
                $"the puppet never followed the snapshot: {ClientPuppets.TestPuppet(7)} at {puppet.transform.position} timeScale={Time.timeScale}");

            // A death is only the packet type followed by the enemy's netId.
            Wire.Send(DeliveryMethod.ReliableOrdered, w => { w.Put((byte)PacketType.EnemyDied); w.Put((ushort)7); });
            Assert.True(Wire.Until(() => puppet._health.HasBeenKilled), "the puppet never died");
            // The telemetry line counts the puppet as dying, no longer alive.
            Assert.True(Wire.Until(() => Host.Logged("[SoulstoneCoop][puppets] alive=0 dying=1")), "no puppet telemetry");
        }

        [Fact]
        public void ASnapshotOlderThanTheLastIsIgnoredAcrossTheSequencesWrap()
        {
            ClientOfWire();
            var puppet = Puppet(7, OnlineGame.EnemyAddress, new Vector3(4f, 0f, 2f));
            // Sequence numbers wrap at 65536. After 65535, sequence 2 counts as newer, so the
            // puppet goes to x=8.
            Snapshot(65535, 7, new Vector3(6f, 0f, 2f), 1f);
            Snapshot(2, 7, new Vector3(8f, 0f, 2f), 1f);
            Assert.True(Wire.Until(() => (puppet.transform.position - new Vector3(8f, 0f, 2f)).magnitude < 0.05f), "the newer snapshot was not taken");

            // 65534 comes before 2 across the wrap, so it is stale. After 0.3 seconds the puppet
            // must still be at x=8.
            Snapshot(65534, 7, new Vector3(1f, 0f, 2f), 1f);
            Wire.Run(0.3f);
            Assert.True((puppet.transform.position - new Vector3(8f, 0f, 2f)).magnitude < 0.05f, $"a stale snapshot moved the puppet to {puppet.transform.position}");
        }

        [Fact]
        public void AnEnemyWithNoLocalPrefabIsNotShown()
        {
            ClientOfWire();
            // This key is in no prefab list, so no puppet is built and a warning is logged
            // instead.
            Wire.Send(DeliveryMethod.ReliableOrdered, w => new EnemySpawnMsg { NetId = 9, Key = "Enemies/Nowhere", Position = Vector3.zero, MaxHealth = 100f, HealthPercent = 1f }.Write(w));
            Assert.True(Wire.Until(() => Host.Logged("[SoulstoneCoop][puppets] #9: no local prefab for 'Enemies/Nowhere' - not shown.")), "no warning");
            Assert.Null(ClientPuppets.TryGetPuppetEntity(9));
        }

        [Fact]
        public void ABossPuppetShowsItsBarAndTakesTheHostsMaxHealth()
        {
            ClientOfWire();
            // The prefab has 1000 max health, but the puppet must take the 3000 the host sent.
            var prefab = Listed("Bosses/Colossus", LineBAssets.Unit("Colossus", Team.Enemy, 1000f));
            var puppet = Puppet(11, "Bosses/Colossus", new Vector3(0f, 0f, 20f), maxHealth: 3000f, boss: true);

            // A boss puppet is registered among the game's boss entities, which is what shows its
            // bar.
            Assert.Contains(puppet, GameManagerUtil.BossEntities.ToArray());
            Assert.Equal(3000f, puppet._stats.GetMaxHealth(), 1);
            Assert.True(Host.Logged("[SoulstoneCoop][puppets] Boss puppet #11 'Bosses/Colossus' built (bar=True)."));
        }

        // ---- guest damage on enemies, the client's half -------------------------------------

        [Fact]
        public void TheLocalPlayersDamageToAPuppetGoesToTheHostAndNeverKillsItHere()
        {
            var p1 = ClientOfWire();
            var puppet = Puppet(7, OnlineGame.EnemyAddress, new Vector3(4f, 0f, 2f));

            // 150 damage would kill a 100-health puppet outright.
            StandInGame.Hit(p1, puppet, 150f);

            // The puppet is left at 1 health and alive, because only the host decides a kill.
            Assert.Equal(1f, puppet._health.CurrentHealth);
            Assert.False(puppet._health.HasBeenKilled);
            Assert.True(Wire.Until(() => Wire.Of(PacketType.ClientDamage).Count > 0), "the damage never reached the host");
            var r = Wire.Of(PacketType.ClientDamage).Single();
            // The damage report is an entry count (1) followed by pairs of netId and amount. The
            // host parses the same layout in its own test.
            Assert.Equal(1, r.GetByte());
            Assert.Equal(7, r.GetUShort());
            Assert.Equal(150f, r.GetFloat());
        }

        // ---- enemy casts, the client's half --------------------------------------------------

        [Fact]
        public void TheHostsEnemyCastIsPlayedOnItsPuppetAtTheLocalPlayer()
        {
            var p1 = ClientOfWire();
            var brute = Listed("Enemies/Brute", LineBAssets.Unit("Brute", Team.Enemy, 100f));
            // The cast is matched by skill name, so the prefab must carry a skill called Slam.
            LineBAssets.Skill(brute, "Slam");
            var puppet = Puppet(8, "Enemies/Brute", new Vector3(5f, 0f, 0f));

            Wire.Send(DeliveryMethod.ReliableUnordered, w =>
            {
                // The layout is netId, skill name and 90, which the puppet takes as its facing
                // (eulerAngles.y below). Then comes a flag byte of 1 followed by the source
                // position (1,2,3).
                w.Put((byte)PacketType.EnemyCast); w.Put((ushort)8); w.Put("Slam"); w.Put(90f);
                w.Put((byte)1); w.Put(1f); w.Put(2f); w.Put(3f);
                w.Put((byte)3); w.Put((byte)1);         // at player slot 1: this client's
            });
            var caster = puppet._skillCaster;
            Assert.True(Wire.Until(() => caster.LastCastSkill != null), "the cast was never played");
            Assert.Equal("Slam", caster.LastCastSkill.name);
            // The target slot resolves to this client's own player entity.
            Assert.Same(p1, caster.LastCastParameters.TargetEntity);
            // The source position is replayed in activation parameter slot 0.
            Assert.True(Skills.ActivationParamsRaw.TryGetVector(caster.LastCastParameters, 0, out var source));
            Assert.Equal(new Vector3(1f, 2f, 3f), source);
            Assert.Equal(90f, puppet.transform.eulerAngles.y, 2);
            Assert.True(Host.Logged("[SoulstoneCoop][enemycasts] Client: first replay of 'Slam' on 'Enemies/Brute' (#8) ok=True"));
        }

        [Fact]
        public void APuppetsOwnDamageStatusesPushbackAndGodProxiesAreBlockedHere()
        {
            var p1 = ClientOfWire();
            var puppet = Puppet(7, OnlineGame.EnemyAddress, new Vector3(4f, 0f, 2f));
            var status = p1.gameObject.AddComponent<AbnormalStatusComponent>();
            // A god proxy skill whose caster is the puppet. Activating it must be blocked as well.
            var proxySkill = new GameObject("GodProxy").AddComponent<ProxyGodSkill>();
            proxySkill.CasterEntity = puppet;
            var data = new AbnormalStatusApplyData();
            data.SlowApplyData.StacksToApply = 2;

            // A hit from the puppet deals 0 here. Enemy damage to the local player only arrives
            // from the host.
            Assert.Equal(0f, StandInGame.Hit(puppet, p1, 20f));
            // A two-stack slow from the puppet must not land.
            status.ApplyEffects(puppet, new SkillModifiers(), 0f, 0f, 0, 0, 0, data, false, false, false);
            Assert.Equal(0f, UnitUtil.CalculatePushbackForceMultiplier(puppet._stats, p1._stats));
            // Block checks come after all four attempts, so each counter in the log below is 1.
            proxySkill.DoActivate();

            Assert.Equal(100f, p1._health.CurrentHealth);
            Assert.Equal(0, status.Slow.Count);
            Assert.True(Wire.Until(() => Host.Logged("blockedDamage=1 blockedStatus=1 blockedPush=1 blockedGodProxy=1")), "no block counts");
        }

        // ---- hits on the local player, and what the client reports back ----------------------

        [Fact]
        public void AHitTheHostForwardsLandsOnTheLocalPlayerWhoseStateGoesBack()
        {
            var p1 = ClientOfWire();
            Puppet(7, OnlineGame.EnemyAddress, new Vector3(4f, 0f, 2f));

            // A forwarded hit is a negative amount (-15) followed by the attacking enemy's netId.
            // Health goes from 100 to 85.
            Wire.Send(DeliveryMethod.ReliableOrdered, w => { w.Put((byte)PacketType.DamageToClient); w.Put(-15f); w.Put((ushort)7); });
            Assert.True(Wire.Until(() => p1._health.CurrentHealth == 85f), "the hit never landed");

            // The client's state report starts with flags 0 (alive) and then the current health,
            // 85.
            Assert.True(Wire.Until(() => Wire.Of(PacketType.ClientState).Any(r => r.GetByte() == 0 && r.GetFloat() == 85f)), "the state never reached the host");
            Assert.True(Wire.Until(() => Host.Logged("[SoulstoneCoop][damage] Client: incoming hits=1 damage=15 applied=1")), "no telemetry");
        }

        [Fact]
        public void AHitWhileDashingMissesUnlessDashDodgeIsOff()
        {
            var p1 = ClientOfWire();
            // This hit is 10 damage, attributed to netId 0.
            void Hit() => Wire.Send(DeliveryMethod.ReliableOrdered, w => { w.Put((byte)PacketType.DamageToClient); w.Put(-10f); w.Put((ushort)0); });
            p1._character._isDashing = true;
            bool was = Plugin.DashDodge.Value;
            try
            {
                Hit();
                // While dashing with DashDodge on, the hit is dropped. After 0.3 seconds health is
                // still 100.
                Wire.Run(0.3f);
                Assert.Equal(100f, p1._health.CurrentHealth);

                // The same hit lands once DashDodge is off: 100 − 10 = 90.
                Plugin.DashDodge.Value = false;
                Hit();
                Assert.True(Wire.Until(() => p1._health.CurrentHealth == 90f), "the hit never landed with DashDodge off");
            }
            finally { Plugin.DashDodge.Value = was; p1._character._isDashing = false; }
        }

        // ---- statuses and stuns from the host on the local player ----------------------------

        [Fact]
        public void AStatusAndAStunTheHostForwardsAreAppliedToTheLocalPlayer()
        {
            var p1 = ClientOfWire();
            Puppet(7, OnlineGame.EnemyAddress, new Vector3(4f, 0f, 2f));
            var status = p1.gameObject.AddComponent<AbnormalStatusComponent>();
            var stun = p1.gameObject.AddComponent<StunnableComponent>();
            // The components are added before CacheReferences is called, and both steps come
            // before the packets arrive.
            p1.CacheReferences();

            Wire.Send(DeliveryMethod.ReliableUnordered, w =>
            {
                // Kind 0 is a status: source netId 7, a flag byte of 0, a count of 1, status type
                // 1 (slow) and 3 stacks.
                w.Put((byte)PacketType.ProxyStatus); w.Put((byte)0); w.Put((ushort)7);
                w.Put((byte)0); w.Put((byte)1); w.Put((byte)1); w.Put(3);
            });
            Wire.Send(DeliveryMethod.ReliableUnordered, w =>
            {
                // Kind 1 is a stun: source netId 0, 1.5 seconds and a flag of true.
                w.Put((byte)PacketType.ProxyStatus); w.Put((byte)1); w.Put((ushort)0); w.Put(1.5f); w.Put(true);
            });

            Assert.True(Wire.Until(() => status.Slow.Count == 3 && stun.Stunned), "the status or the stun never landed");
        }

        // ---- what the local player does to a puppet goes to the host -------------------------

        [Fact]
        public void TheLocalPlayersStatusStunAndPushOnAPuppetGoToTheHost()
        {
            var p1 = ClientOfWire();
            // The brute has a ModifiedCharacter so that AddForce on the puppet can be caught and
            // forwarded.
            var brute = Listed("Enemies/Brute", LineBAssets.Unit("Brute", Team.Enemy, 100f, typeof(ECM2.Characters.ModifiedCharacter)));
            var puppet = Puppet(8, "Enemies/Brute", new Vector3(5f, 0f, 0f));
            var data = new AbnormalStatusApplyData();
            data.FragilityApplyData.StacksToApply = 2;

            // Two stacks of fragility from the local player. The second flag set here is what
            // appears on the wire as flag byte 2.
            puppet._abnormalStatus.ApplyEffects(p1, new SkillModifiers(), 0f, 0f, 0, 0, 0, data, false, true, false);
            puppet._stunnable.SetToRagdoll(1f, false);
            // Two impulses in the same frame are summed into one force packet: (1,0,0) + (2,0,0) =
            // (3,0,0).
            puppet._character.AddForce(new Vector3(1f, 0f, 0f), ForceMode.Impulse);
            puppet._character.AddForce(new Vector3(2f, 0f, 0f), ForceMode.Impulse);

            // Exactly three effect packets arrive: one status, one stun and one force.
            Assert.True(Wire.Until(() => Wire.Of(PacketType.GuestEffect).Count == 3), "the effects never reached the host");
            // PeekByte picks a packet by its kind without consuming that byte, and the following
            // GetByte then skips it.
            var s = Wire.Of(PacketType.GuestEffect).Single(r => r.PeekByte() == 0);
            s.GetByte();
            Assert.Equal(8, s.GetUShort());
            Assert.Equal(2, s.GetByte());               // ignore synergies
            Assert.Equal(1, s.GetByte());
            Assert.Equal(2, s.GetByte());               // fragility
            Assert.Equal(2, s.GetInt());
            var st = Wire.Of(PacketType.GuestEffect).Single(r => r.PeekByte() == 1);
            st.GetByte();
            Assert.Equal(8, st.GetUShort());
            Assert.Equal(1f, st.GetFloat());
            var f = Wire.Of(PacketType.GuestEffect).Single(r => r.PeekByte() == 2);
            f.GetByte();
            Assert.Equal(1, f.GetByte());               // the two pushes, summed
            Assert.Equal(8, f.GetUShort());
            Assert.Equal(new Vector3(3f, 0f, 0f), new Vector3(f.GetFloat(), f.GetFloat(), f.GetFloat()));
            Assert.Equal((byte)ForceMode.Impulse, f.GetByte());
        }

        [Fact]
        public void AStatusFromTheReplicaOfTheHostsCastIsNotSentBack()
        {
            StandInGame.AddCreeps();
            ClientOfWire();
            Listed("Enemies/Brute", LineBAssets.Unit("Brute", Team.Enemy, 100f));
            var puppet = Puppet(8, "Enemies/Brute", new Vector3(5f, 0f, 0f));
            int frame = 0;
            // The remote caster for slot 0, which stands in for the host, only appears once player
            // positions arrive. Sending on every fifth poll keeps the stream going until it does.
            Assert.True(Wire.Until(() =>
            {
                // The host streams the players' positions, its own (slot 0) among them.
                if (frame++ % 5 == 0)
                    Wire.Send(DeliveryMethod.Unreliable, w =>
                    {
                        // The players-state layout is a count of 1, slot 0, then that player's
                        // transform state.
                        w.Put((byte)PacketType.PlayersState); w.Put((byte)1); w.Put((byte)0);
                        new PlayerTransformState { Position = new Vector3(0f, 0f, -3f), SentMs = RemoteClock.NowMs() }.Serialize(w);
                    });
                return Skills.RemoteCaster.CasterOf(0) != null;
            }), "no stand-in for the host's casts");
            var data = new AbnormalStatusApplyData();
            data.SlowApplyData.StacksToApply = 4;

            puppet._abnormalStatus.ApplyEffects(Skills.RemoteCaster.CasterOf(0), new SkillModifiers(), 0f, 0f, 0, 0, 0, data, false, false, false);
            Wire.Run(0.3f);

            // The status neither lands on the puppet nor is sent back.
            Assert.Equal(0, puppet._abnormalStatus.Slow.Count);
            Assert.Empty(Wire.Of(PacketType.GuestEffect));   // the host's own cast slowed its enemy already
        }

        // ---- the boss's look, the client's half ----------------------------------------------

        [Fact]
        public void TheHostsBossPartsAreSwitchedOnItsPuppet()
        {
            ClientOfWire();
            var prefab = Listed("Bosses/Colossus", LineBAssets.Unit("Colossus", Team.Enemy, 1000f));
            // Wings is the prefab's first child, so the puppet clone carries it too.
            new GameObject("Wings").transform.SetParent(prefab.transform, false);
            var puppet = Puppet(11, "Bosses/Colossus", new Vector3(0f, 0f, 20f), boss: true);

            Wire.Send(DeliveryMethod.ReliableOrdered, w =>
            {
                // The parts list is netId 11, a zero byte and a count of 1, then part "0" (the
                // first child, Wings) set to inactive.
                w.Put((byte)PacketType.BossVisual); w.Put((ushort)11); w.Put((byte)0); w.Put((ushort)1);
                w.Put("0"); w.Put(false);
            });
            Assert.True(Wire.Until(() => !puppet.transform.Find("Wings").gameObject.activeSelf), "the part was never switched");
            // The log shows one part switched, none missing, and one sent.
            Assert.True(Host.Logged("[SoulstoneCoop][bossvis] Client: 'Colossus(Clone)' #11: 1 part(s) switched, 0 not found (1 sent)."));
        }

        // ---- God-Entity meteors, the client's half -------------------------------------------

        [Fact]
        public void TheHostsMeteorIsPlayedOnTheMeteorStandInAtTheHostsAim()
        {
            ClientOfWire();
            StandInGame.AddCreeps();
            // Once a God entity with a Meteor skill is set, the client builds a caster in the
            // meteor slot.
            var god = UnityEngine.Object.Instantiate(LineBAssets.Unit("God", Team.Neutral, 1000f), new Vector3(0f, 0f, 30f), Quaternion.identity);
            LineBAssets.Skill(god, "Meteor");
            GameManagerUtil.GameData.GodEntity = god;
            Assert.True(Wire.Until(() => Skills.RemoteCaster.CasterOf(Skills.SkillCasters.MeteorSlot) != null), "no meteor stand-in");

            Wire.Send(DeliveryMethod.ReliableUnordered, w =>
            {
                // A God cast is a skill name, a byte of 2, then the aim (4,0,4).
                w.Put((byte)PacketType.GodCast); w.Put("Meteor"); w.Put((byte)2); w.Put(4f); w.Put(0f); w.Put(4f);
            });
            var caster = Skills.RemoteCaster.CasterOf(Skills.SkillCasters.MeteorSlot)._skillCaster;
            Assert.True(Wire.Until(() => caster.LastCastSkill != null), "the meteor was never played");
            Assert.StartsWith("Meteor", caster.LastCastSkill.name);
            // The aim is replayed as activation parameter slot 16.
            Assert.True(Skills.ActivationParamsRaw.TryGetVector(caster.LastCastParameters, 16, out var ground));
            Assert.Equal(new Vector3(4f, 0f, 4f), ground);
        }

        // ---- statues, the client's half -----------------------------------------------------

        [Fact]
        public void TheHostsStatueIsShownFromTheLocalAssetUntilItIsGone()
        {
            ClientOfWire();
            var asset = LineBAssets.Unit("Statue-Of-Wrath", Team.Neutral, 1f, typeof(StatueComponent));
            // The statue asset is registered under Statues/ with the name the host sends, and the
            // client builds its copy from it.
            Resources.Add("Statues/Statue-Of-Wrath", asset.gameObject);

            Wire.Send(DeliveryMethod.ReliableOrdered, w =>
            {
                // Kind 0 shows a statue with id 5, its name and its position (2,0,3).
                w.Put((byte)PacketType.StatueSync); w.Put((byte)0); w.Put((ushort)5); w.Put("Statue-Of-Wrath");
                w.Put(2f); w.Put(0f); w.Put(3f); w.Put(0f);
            });
            // The copy is named with the statue's name and id, which the lookup below depends on.
            Assert.True(Wire.Until(() => GameObject.Find("SoulstoneCoop_Statue-Of-Wrath_5") != null), "the statue was never shown");
            var copy = GameObject.Find("SoulstoneCoop_Statue-Of-Wrath_5");
            Assert.Equal(new Vector3(2f, 0f, 3f), copy.transform.position);

            // Kind 1 removes the statue by id alone.
            Wire.Send(DeliveryMethod.ReliableOrdered, w => { w.Put((byte)PacketType.StatueSync); w.Put((byte)1); w.Put((ushort)5); });
            // The comparison with null is true once Unity destroys the copy.
            Assert.True(Wire.Until(() => copy == null), "the statue never went");
        }
    }
}
