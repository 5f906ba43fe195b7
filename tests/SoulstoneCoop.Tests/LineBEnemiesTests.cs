// Line B's enemies on the host (src/Enemies): the plug-in hosts a match in this process and a raw
// LiteNetLib guest (LineBWire) stands for the other PC, reading what the host sends and sending what
// a guest's plug-in would.
using System.Collections.Generic;
using System.Linq;
using Example;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Enemies;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class LineBEnemiesTests : LineBWireTests
    {
        private static ushort NetIdOf(Entity e)
        {
            // Fails the test when the host gave the entity no netId.
            Assert.True(HostEnemySync.TryGetNetId(e, out ushort id), $"{e.name} is not tracked");
            return id;
        }

        /// <summary>
        /// Matches on the first ushort after the type byte, which is the enemy's netId for death
        /// and despawn packets.
        /// </summary>
        private static bool Sent(LineBWire wire, PacketType type, ushort netId) =>
            wire.Of(type).Any(r => r.GetUShort() == netId);

        // ---- host enemy replication ------------------------------------------------------

        [Fact]
        public void AnEnemyTheHostSpawnsReachesTheGuestWithItsKeyThenInSnapshots()
        {
            HostWithGuest();
            var enemy = StandInGame.SpawnEnemy(new Vector3(5f, 0f, 5f));
            ushort id = NetIdOf(enemy);

            // Waiting for a snapshot also ensures the spawn, which is sent before it, has arrived.
            Assert.True(Wire.Until(() => Wire.Of(PacketType.EnemySnapshot).Count > 0), "no snapshot");
            var spawn = EnemySpawnMsg.Read(Wire.Of(PacketType.EnemySpawn).Single());
            Assert.Equal(id, spawn.NetId);
            Assert.Equal(OnlineGame.EnemyAddress, spawn.Key);
            Assert.Equal(new Vector3(5f, 0f, 5f), spawn.Position);
            Assert.Equal(100f, spawn.MaxHealth);

            enemy.transform.position = new Vector3(7f, 0f, 2f);
            enemy._health.CurrentHealth = 25f;
            int before = Wire.Of(PacketType.EnemySnapshot).Count;
            // At least two more snapshots are awaited, so the last one was taken after the move
            // and the health change.
            Assert.True(Wire.Until(() => Wire.Of(PacketType.EnemySnapshot).Count > before + 1), "no later snapshot");
            var r = Wire.Of(PacketType.EnemySnapshot).Last();
            // The snapshot header carries the sequence, the clock and an origin vector, then an
            // entry count of 1.
            r.GetUShort(); r.GetUInt();
            var origin = new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat());
            Assert.Equal(1, r.GetByte());
            // Entry positions are read relative to the header's origin.
            EnemySnapshotFormat.ReadEntry(r, origin, out ushort entryId, out var pos, out _, out float hp);
            Assert.Equal(id, entryId);
            Assert.True((pos - new Vector3(7f, 0f, 2f)).magnitude < 0.05f, $"snapshot at {pos}");
            // 25 of 100 health gives 0.25.
            Assert.Equal(0.25f, hp, 3);

            Assert.True(Wire.Until(() => Host.Logged("[SoulstoneCoop][enemies] Host: tracked=1")), "no telemetry line");
        }

        [Fact]
        public void OverEightyNineEnemiesASnapshotGoesInSlicesThatShareItsSequence()
        {
            HostWithGuest();
            // Ninety tracked enemies are one more than a single snapshot holds.
            for (int i = 0; i < 90; i++) StandInGame.SpawnEnemy(new Vector3(i, 0f, 10f));

            Assert.True(Wire.Until(() => Wire.Of(PacketType.EnemySnapshot).Count >= 4), "no snapshots");
            var slices = Wire.Of(PacketType.EnemySnapshot).Select(r =>
            {
                ushort seq = r.GetUShort(); r.GetUInt(); r.GetFloat(); r.GetFloat(); r.GetFloat();
                return (seq, count: (int)r.GetByte());
            }).GroupBy(x => x.seq).First(g => g.Count() == 2);
            // Both slices of one sequence together hold every enemy: 89 + 1 = 90.
            Assert.Equal(new[] { 89, 1 }, slices.Select(x => x.count).OrderByDescending(c => c));
        }

        [Fact]
        public void AnEnemysDeathAndItsRecycleReachTheGuest()
        {
            HostWithGuest();
            var dying = StandInGame.SpawnEnemy(new Vector3(5f, 0f, 0f));
            var pooled = StandInGame.SpawnEnemy(new Vector3(-5f, 0f, 0f));
            ushort dyingId = NetIdOf(dying), pooledId = NetIdOf(pooled);

            // 500 damage kills a 100-health enemy. The null source leaves the hit unattributed.
            StandInGame.Hit(null, dying, 500f);
            // A recycle untracks the enemy and sends a despawn, not a death.
            pooled.Recycle();
            Assert.True(Wire.Until(() => Sent(Wire, PacketType.EnemyDied, dyingId) && Sent(Wire, PacketType.EnemyDespawn, pooledId)),
                "the death or the recycle never reached the guest");
            // The killed enemy gets a death packet but no despawn.
            Assert.False(Sent(Wire, PacketType.EnemyDespawn, dyingId));
            Assert.False(HostEnemySync.TryGetNetId(pooled, out _));
        }

        [Fact]
        public void AGuestWhoJoinsLateGetsTheEnemiesAlreadyThereAndUntrackedOnesAreAdopted()
        {
            OnlineGame.MapData();
            Host.Match(1);
            // Spawned before the session: the host did not track it.
            var before = StandInGame.SpawnEnemy(new Vector3(3f, 0f, 0f));
            // From here enemies are tracked even though no guest is connected.
            NetworkManager.StartHost();
            // Spawned while hosting alone: tracked, nothing sent.
            var alone = StandInGame.SpawnEnemy(new Vector3(-3f, 0f, 0f));
            Assert.False(HostEnemySync.TryGetNetId(before, out _));
            ushort aloneId = NetIdOf(alone);

            // When the late guest connects, the host resyncs. The tracked enemy is sent, and the
            // untracked one is adopted, given a netId and sent as well.
            Wire = LineBWire.Guest();
            Assert.True(Wire.Until(() => Wire.Of(PacketType.EnemySpawn).Count >= 2), "the late guest got no spawns");
            var keys = Wire.Of(PacketType.EnemySpawn).Select(EnemySpawnMsg.Read).ToList();
            Assert.Contains(keys, m => m.NetId == aloneId);
            // NetIdOf succeeds for the early enemy only because it was adopted.
            Assert.Contains(keys, m => m.NetId == NetIdOf(before));
            Assert.True(Host.Logged("resync sent 1 spawns, adopted 1 untracked"));
        }

        [Fact]
        public void AnEnemyThatLeavesTheSearchesIsFlaggedToTheGuest()
        {
            HostWithGuest();
            var enemy = StandInGame.SpawnEnemy(new Vector3(4f, 0f, 0f));
            ushort id = NetIdOf(enemy);
            // Leaving the search queries is sent as a flags packet: netId, then true.
            enemy.IgnoredByEntitySearchQueries = true;

            Assert.True(Wire.Until(() => Wire.Of(PacketType.EnemyFlags).Count > 0), "no flags");
            var r = Wire.Of(PacketType.EnemyFlags).Single();
            Assert.Equal(id, r.GetUShort());
            Assert.True(r.GetBool());
            Assert.True(Host.Logged($"#{id} '{OnlineGame.EnemyAddress}' not targetable"));
        }

        // ---- guest damage on enemies, the host's half ----------------------------------------

        [Fact]
        public void DamageTheGuestDealtToItsPuppetsIsAppliedToTheHostsEnemies()
        {
            HostWithGuest();
            var enemy = StandInGame.SpawnEnemy(new Vector3(4f, 0f, 0f));
            ushort id = NetIdOf(enemy);
            // Two entries: one for the enemy, one for an id the host never gave (dropped).
            Wire.Send(DeliveryMethod.ReliableUnordered, w =>
            {
                // The layout is an entry count of 2, then pairs of netId and damage.
                w.Put((byte)PacketType.ClientDamage); w.Put((byte)2);
                w.Put(id); w.Put(30f);
                // 999 was never given out, so this entry is counted as unknown or dead and
                // dropped.
                w.Put((ushort)999); w.Put(5f);
            });
            Assert.True(Wire.Until(() => enemy._health.CurrentHealth < 100f), "the damage was never applied");
            // Only the known enemy's 30 is applied: 100 − 30 = 70.
            Assert.Equal(70f, enemy._health.CurrentHealth);
            // The telemetry totals both entries (30 + 5 = 35) but only one was applied.
            Assert.True(Wire.Until(() => Host.Logged("[SoulstoneCoop][damage] Host: from client packets=1 entries=2 damage=35 applied=1 kills=0 unknownOrDead=1")),
                "no damage telemetry");
        }

        // ---- enemy health bonus ------------------------------------------------------------

        [Fact]
        public void EnemiesTakeLessDamageForEachPartnerInTheRunButPlayersDoNot()
        {
            var p1 = HostWithGuest();
            float was = Plugin.EnemyHealthBonus.Value;
            try
            {
                Plugin.EnemyHealthBonus.Value = 50f;
                Assert.True(Wire.Until(() => Host.Logged("[SoulstoneCoop][hpbonus] Enemy health bonus now +50")), "the bonus never came on");
                var enemy = StandInGame.SpawnEnemy(new Vector3(4f, 0f, 0f));

                // With one partner in the run and a +50 bonus, a player's 30 damage deals 20
                // (consistent with 30 / 1.5). The enemy's 30 on the host player stays whole.
                Assert.Equal(-20f, StandInGame.Hit(p1, enemy, 30f), 3);
                Assert.Equal(-30f, StandInGame.Hit(enemy, p1, 30f), 3);
            }
            finally { NoHealthBonus(was); }
        }

        // The entry back, and the bonus the host works out from it back to none, before the next test.
        private void NoHealthBonus(float was)
        {
            // The value is restored first, then the test waits until the host has taken the bonus
            // back to +0.
            Plugin.EnemyHealthBonus.Value = was;
            Assert.True(Wire.Until(() => EnemyHealthBonus.TestInfo(null).StartsWith("bonus=+0")), "the bonus stayed on");
        }

        [Fact]
        public void TheHealthBonusLeavesTheHitsOnTheGuestsStandInWhole()
        {
            HostWithGuest();
            float was = Plugin.EnemyHealthBonus.Value;
            try
            {
                Plugin.EnemyHealthBonus.Value = 50f;
                var proxy = GuestsStandIn(new Vector3(3f, 0f, 0f));
                Assert.True(Wire.Until(() => Host.Logged("[SoulstoneCoop][hpbonus] Enemy health bonus now +50")), "the bonus never came on");
                var enemy = StandInGame.SpawnEnemy(new Vector3(4f, 0f, 0f));

                StandInGame.Hit(enemy, proxy, 12f);
                Assert.True(Wire.Until(() => Wire.Of(PacketType.DamageToClient).Count > 0), "the hit never reached the guest");
                // The forwarded hit is the full 12, not reduced by the +50 bonus.
                Assert.Equal(-12f, Wire.Of(PacketType.DamageToClient).Single().GetFloat());
            }
            finally { NoHealthBonus(was); }
        }

        [Fact]
        public void APartnerOutOfTheRunAddsNoEnemyHealth()
        {
            // The guest is connected but not in the run, so it does not count toward the bonus.
            var p1 = HostWithGuest(inRun: false);
            float was = Plugin.EnemyHealthBonus.Value;
            try
            {
                Plugin.EnemyHealthBonus.Value = 50f;
                // 0.3 seconds give the host time to apply a bonus if it were going to.
                Wire.Run(0.3f);
                var enemy = StandInGame.SpawnEnemy(new Vector3(4f, 0f, 0f));
                // The full 30 lands, so no bonus was applied.
                Assert.Equal(-30f, StandInGame.Hit(p1, enemy, 30f), 3);
            }
            finally { NoHealthBonus(was); }
        }

        // ---- enemy count scaling -----------------------------------------------------------

        [Fact]
        public void TheAliveEnemyNumbersGrowWithThePlayersInTheRunCappedAndComeBackWhenTheyLeave()
        {
            HostWithGuest();
            var regular = new GameObject("RegularSpawner").AddComponent<GameManagerRegularEnemyContinuousSpawnComponent>();
            // Base values: 40 alive, difficulty factor 1.5, and a queue limit of 150.
            regular.MaxTargetEnemiesAlive = 40;
            regular.TargetEnemiesAliveDifficultyFactor = 1.5f;
            var queues = new GameObject("QueueSpawner").AddComponent<GameManagerSpawnQueuesBaseComponent>();
            queues.AliveUnitLimit = 150;
            GameManagerUtil.GameData.GameManagerComponents.Add(regular);
            GameManagerUtil.GameData.GameManagerComponents.Add(queues);
            float was = Plugin.EnemyScalePerPlayer.Value;
            try
            {
                Plugin.EnemyScalePerPlayer.Value = 1f;
                // Two players at k=1 give a multiplier of 2: 40 becomes 80 and 1.5 becomes 3.
                Assert.True(Wire.Until(() => regular.MaxTargetEnemiesAlive == 80), "the spawner was never scaled");
                Assert.Equal(3f, regular.TargetEnemiesAliveDifficultyFactor, 3);
                // The queue limit becomes 200, not 2 × 150 = 300.
                Assert.Equal(200, queues.AliveUnitLimit);
                Assert.True(Host.Logged("[SoulstoneCoop][balance] players=2 k=1 mult=2"));

                // Once the guest goes back to the menu, only one player is in the run and the base
                // values return.
                Wire.Place(LobbyPlace.Menu);
                Assert.True(Wire.Until(() => regular.MaxTargetEnemiesAlive == 40), "the base never came back");
                Assert.Equal(1.5f, regular.TargetEnemiesAliveDifficultyFactor, 3);
                Assert.Equal(150, queues.AliveUnitLimit);
            }
            finally { Plugin.EnemyScalePerPlayer.Value = was; }
        }
    
        // ---- remote player stand-ins and damage routing, the host's half ----------------------

        /// <summary>The guest in the run at this point, with the stand-in the host builds for it.</summary>
        private Entity GuestsStandIn(Vector3 at)
        {
            StandInGame.AddCreeps();
            GuestAt(at);
            Assert.True(Wire.Until(() => RemoteProxy.ProxyOf(1) != null), "no stand-in was built");
            return RemoteProxy.ProxyOf(1);
        }

        /// <summary>The guest's life and health as its plug-in reports them (flags: 0 alive, 1 down, 2 killed).</summary>
        private void GuestState(byte flags, float health, float maxHealth)
        {
            // Sent reliable and ordered, so successive reports are applied in the order they are
            // sent.
            Wire.Send(DeliveryMethod.ReliableOrdered, w =>
            {
                w.Put((byte)PacketType.ClientState); w.Put(flags);
                w.Put(health); w.Put(maxHealth);
                w.Put(5f); w.Put(0.1f); w.Put(0.2f);
            });
        }

        [Fact]
        public void AGuestInTheRunGetsAStandInWhoseHitsGoToTheGuestAndWhichMirrorsItsHealth()
        {
            HostWithGuest();
            var proxy = GuestsStandIn(new Vector3(3f, 0f, 0f));
            Assert.True(Host.Logged("[SoulstoneCoop][proxy] Created proxy 1"));
            Assert.Equal(new Vector3(3f, 0f, 0f), proxy.transform.position);
            var enemy = StandInGame.SpawnEnemy(new Vector3(4f, 0f, 0f));

            Assert.Equal(-12f, StandInGame.Hit(enemy, proxy, 12f), 3);
            Assert.Equal(100f, proxy._health.CurrentHealth);
            Assert.True(Wire.Until(() => Wire.Of(PacketType.DamageToClient).Count > 0), "the hit never reached the guest");
            var hit = Wire.Of(PacketType.DamageToClient).Single();
            Assert.Equal(-12f, hit.GetFloat());
            // A forwarded hit is the amount followed by the attacking enemy's netId.
            Assert.Equal(NetIdOf(enemy), hit.GetUShort());

            GuestState(0, 40f, 120f);
            Assert.True(Wire.Until(() => proxy._health.CurrentHealth == 40f), "the guest's health was never mirrored");
            Assert.Equal(120f, proxy._stats.GetMaxHealth(), 3);
            Assert.Equal(5f, proxy._stats.Stats.ArmorModifier);
            Assert.True(Host.Logged("[SoulstoneCoop][proxy] Client 1 player is now alive (hp=40/120)."));
        }

        // ---- enemies chase, spawn around and are kept near the guest --------------------------

        [Fact]
        public void ASeekerChasesTheNearestLivingPlayerAndLetsGoOfADownedGuest()
        {
            var p1 = HostWithGuest();
            var proxy = GuestsStandIn(new Vector3(20f, 0f, 0f));
            GuestState(0, 100f, 100f);
            var enemy = StandInGame.SpawnEnemy(new Vector3(22f, 0f, 0f));
            // The seeker starts out following the host's player.
            var seeker = enemy.gameObject.AddComponent<PlayerSeekerAIComponent>();
            seeker._transform = enemy.transform;
            seeker._entityToFollow = p1;
            Assert.True(Wire.Until(() => RemoteProxy.IsAlive(1)), "the guest never counted as alive");

            seeker.DoOnUpdate();
            Assert.Same(proxy, seeker._entityToFollow);
            Assert.Same(proxy.transform, seeker._transformToFollow);

            // Flags 1 mark the guest as downed, and the seeker goes back to the host's player.
            GuestState(1, 0f, 100f);
            Assert.True(Wire.Until(() => seeker._entityToFollow == p1), "the seeker kept chasing the downed guest");
        }

        [Fact]
        public void SpawnPointsAroundTheHostTakeTurnsWithTheGuest()
        {
            var p1 = HostWithGuest();
            GuestsStandIn(new Vector3(30f, 0f, 0f));
            GuestState(0, 100f, 100f);
            Assert.True(Wire.Until(() => RemoteProxy.IsAlive(1)), "the guest never counted as alive");

            // Of two calls in a row, one gives the guest's position and one the host's, so the two
            // players take turns.
            var points = new[]
            {
                GameManagerUtil.GetRandomSpawnPointOutsideOfView(p1.transform.position, 1f),
                GameManagerUtil.GetRandomSpawnPointOutsideOfView(p1.transform.position, 1f),
            };
            Assert.Contains(new Vector3(30f, 0f, 0f), points);
            Assert.Contains(p1.transform.position, points);
            // Asked about elsewhere than around the host, a point is left alone.
            Assert.Equal(new Vector3(-50f, 0f, 0f), GameManagerUtil.GetRandomSpawnPointOutsideOfView(new Vector3(-50f, 0f, 0f), 1f));
        }

        [Fact]
        public void TheDistanceRecyclerSparesEnemiesNearTheGuest()
        {
            HostWithGuest();
            GuestsStandIn(new Vector3(80f, 0f, 0f));
            GuestState(0, 100f, 100f);
            Assert.True(Wire.Until(() => RemoteProxy.IsAlive(1)), "the guest never counted as alive");
            var near = StandInGame.SpawnEnemy(new Vector3(85f, 0f, 0f));
            var far = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 200f));

            // Both enemies are queued as far from players. The near one is only 5 units from the
            // guest at x=80.
            EntityRegistry.FarFromPlayers.Add(near);
            EntityRegistry.FarFromPlayers.Add(far);
            EntityRegistry.DefaultContinuousRecycler();

            // The recycler spares the enemy near the guest, deactivates the far one, and leaves
            // the near one recyclable by distance later.
            Assert.True(near.gameObject.activeSelf);
            Assert.False(far.gameObject.activeSelf);
            Assert.True(near.CanBeRecycledByDistance);
        }

        [Fact]
        public void TheGuestsStandInIsLeftOutOfTheEnemiesSearchesForPlayers()
        {
            var p1 = HostWithGuest();
            var proxy = GuestsStandIn(new Vector3(3f, 0f, 0f));
            EntityRegistry.RegisterEntity(proxy);

            var found = new Il2CppSystem.Collections.Generic.List<Entity>();
            AIUtil.GetAllEntitiesInSpecificTeam(Team.Player, found);

            Assert.Contains(p1, found);
            Assert.DoesNotContain(proxy, found);
            Assert.True(Host.Logged("[SoulstoneCoop][proxy] Kept the stand-ins out of a team query"));
        }

        // ---- statuses and stuns on the guest's stand-in go to the guest ------------------------

        [Fact]
        public void AStatusAndAStunOnTheGuestsStandInAreForwardedToTheGuest()
        {
            HostWithGuest();
            var proxy = GuestsStandIn(new Vector3(3f, 0f, 0f));
            GuestState(0, 100f, 100f);
            var enemy = StandInGame.SpawnEnemy(new Vector3(4f, 0f, 0f));
            Assert.True(Wire.Until(() => RemoteProxy.IsAlive(1) && Host.Logged("[SoulstoneCoop][status] Host: watching proxy 1")), "the stand-in was never watched");

            var data = new AbnormalStatusApplyData();
            data.SlowApplyData.StacksToApply = 3;
            // Three stacks of slow from the enemy. The first flag set here appears on the wire as
            // flag byte 1.
            proxy._abnormalStatus.ApplyEffects(enemy, new SkillModifiers(), 0f, 0f, 0, 0, 0, data, true, false, false);
            proxy._stunnable.SetToRagdoll(1.5f, true);

            // Exactly two packets reach the guest: one status and one stun.
            Assert.True(Wire.Until(() => Wire.Of(PacketType.ProxyStatus).Count == 2), "the status and the stun never reached the guest");
            var status = Wire.Of(PacketType.ProxyStatus).Single(r => r.PeekByte() == 0);
            status.GetByte();
            Assert.Equal(NetIdOf(enemy), status.GetUShort());
            Assert.Equal(1, status.GetByte());          // ignore wounds
            Assert.Equal(1, status.GetByte());          // one status
            Assert.Equal(1, status.GetByte());          // slow
            Assert.Equal(3, status.GetInt());
            var stun = Wire.Of(PacketType.ProxyStatus).Single(r => r.PeekByte() == 1);
            stun.GetByte(); stun.GetUShort();
            Assert.Equal(1.5f, stun.GetFloat());
            Assert.True(stun.GetBool());
        }

        // ---- what the guest does to its puppets lands on the host's enemies -------------------

        [Fact]
        public void TheGuestsStatusStunAndPushOnAPuppetLandOnTheHostsEnemy()
        {
            HostWithGuest();
            var brute = LineBAssets.Unit("Brute", Team.Enemy, 100f, typeof(ECM2.Characters.ModifiedCharacter));
            // Spawning through EnemyPrefabsUtil gets the brute tracked under a netId, and its
            // ModifiedCharacter records the last force applied.
            var enemy = EnemyPrefabsUtil.SpawnEnemyEntity(new EntityByEnemyPrefabData { Prefab = brute, Tier = 1 }, 0f, false, new Vector3(6f, 0f, 0f));
            ushort id = NetIdOf(enemy);

            Wire.Send(DeliveryMethod.ReliableUnordered, w =>
            {
                // Kind 0 is a status: netId, flag byte 0, a count of 1, status type 1 (slow) and 2
                // stacks.
                w.Put((byte)PacketType.GuestEffect); w.Put((byte)0); w.Put(id);
                w.Put((byte)0); w.Put((byte)1); w.Put((byte)1); w.Put(2);
            });
            // Kind 1 is a stun: netId, 1 second and a flag of false.
            Wire.Send(DeliveryMethod.ReliableUnordered, w => { w.Put((byte)PacketType.GuestEffect); w.Put((byte)1); w.Put(id); w.Put(1f); w.Put(false); });
            // Kind 2 is a force, sent unreliable: a count of 1, netId, the vector (3,0,0) and the
            // force mode.
            Wire.Send(DeliveryMethod.Unreliable, w =>
            {
                w.Put((byte)PacketType.GuestEffect); w.Put((byte)2); w.Put((byte)1);
                w.Put(id); w.Put(3f); w.Put(0f); w.Put(0f); w.Put((byte)ForceMode.Impulse);
            });

            Assert.True(Wire.Until(() => enemy._abnormalStatus.Slow.Count == 2 && enemy._stunnable.Stunned && enemy._character.LastForce == new Vector3(3f, 0f, 0f)),
                "the guest's effects never landed");
            Assert.Equal(ForceMode.Impulse, enemy._character.LastForceMode);
        }

        // ---- enemy casts, the host's half ----------------------------------------------------

        [Fact]
        public void AnEnemysCastGoesToTheGuestWithItsSkillAimAndTarget()
        {
            var p1 = HostWithGuest();
            var brute = LineBAssets.Unit("Brute", Team.Enemy, 100f);
            LineBAssets.Skill(brute, "Slam");
            var enemy = EnemyPrefabsUtil.SpawnEnemyEntity(new EntityByEnemyPrefabData { Prefab = brute, Tier = 1 }, 0f, false, new Vector3(6f, 0f, 0f));
            ushort id = NetIdOf(enemy);

            var p = new SkillActivationParameters { TargetEntity = p1 };
            // The source position override is set, so the cast packet carries (1,2,3).
            Skills.ActivationParamsRaw.SetVector(p, Skills.ActivationParamsRaw.SourcePositionOverride, new Vector3(1f, 2f, 3f));
            Assert.True(enemy._skillCaster.CastSkill(enemy.GetComponentInChildren<Skill>(), p, default));

            Assert.True(Wire.Until(() => Wire.Of(PacketType.EnemyCast).Count > 0), "the cast never reached the guest");
            var r = Wire.Of(PacketType.EnemyCast).Single();
            Assert.Equal(id, r.GetUShort());
            Assert.Equal("Slam", r.GetString());
            // The float after the name is not checked here; on the client it becomes the puppet's
            // facing.
            r.GetFloat();
            Assert.Equal(1, r.GetByte());
            Assert.Equal(new Vector3(1f, 2f, 3f), new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat()));
            Assert.Equal(3, r.GetByte());               // a player
            Assert.Equal(0, r.GetByte());               // the host's
        }

        [Fact]
        public void ARegularEnemysCastIsSentOnlyWhenItIsNearTheGuest()
        {
            HostWithGuest();
            // The guest is at x=100 and the skeleton at the origin, 100 units away.
            GuestAt(new Vector3(100f, 0f, 0f));
            var skeleton = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 0f));
            var skill = LineBAssets.Skill(skeleton, "Bite");
            skeleton.gameObject.AddComponent<SkillCasterComponent>().Entity = skeleton;
            var caster = skeleton.GetComponent<SkillCasterComponent>();

            caster.CastSkill(skill, new SkillActivationParameters(), default);
            Wire.Run(0.3f);
            // The far cast is not sent.
            Assert.Empty(Wire.Of(PacketType.EnemyCast));

            skeleton.transform.position = new Vector3(90f, 0f, 0f);
            // The move is followed by 0.5 seconds of running before the next cast, so the host
            // sees the enemy 10 units from the guest.
            Wire.Run(0.5f);
            caster.CastSkill(skill, new SkillActivationParameters(), default);
            Assert.True(Wire.Until(() => Wire.Of(PacketType.EnemyCast).Count == 1), "the near cast never reached the guest");
        }

        [Fact]
        public void AnEnemysSummonIsNotSentAsACast()
        {
            HostWithGuest();
            var brute = LineBAssets.Unit("Brute", Team.Enemy, 100f);
            // The first skill is a summon; the second, Slam, is an ordinary cast.
            LineBAssets.Skill(brute, "RaiseDead").SkillType = SkillType.SummonEntity;
            LineBAssets.Skill(brute, "Slam");
            var enemy = EnemyPrefabsUtil.SpawnEnemyEntity(new EntityByEnemyPrefabData { Prefab = brute, Tier = 1 }, 0f, false, new Vector3(6f, 0f, 0f));
            var skills = enemy.GetComponentsInChildren<Skill>();

            enemy._skillCaster.CastSkill(skills[0], new SkillActivationParameters(), default);
            enemy._skillCaster.CastSkill(skills[1], new SkillActivationParameters(), default);
            Assert.True(Wire.Until(() => Wire.Of(PacketType.EnemyCast).Count > 0), "no cast reached the guest");
            // 0.3 seconds give the summon a chance to arrive too, so Single proves only Slam was
            // sent.
            Wire.Run(0.3f);
            var cast = Wire.Of(PacketType.EnemyCast).Single();
            cast.GetUShort();
            Assert.Equal("Slam", cast.GetString());
        }

        // ---- God-Entity meteors, the host's half ---------------------------------------------

        [Fact]
        public void TheGodEntitysMeteorGoesToTheGuestWithItsAim()
        {
            HostWithGuest();
            var god = UnityEngine.Object.Instantiate(LineBAssets.Unit("God", Team.Neutral, 1000f), new Vector3(0f, 0f, 30f), Quaternion.identity);
            var meteor = LineBAssets.Skill(god, "Meteor");
            GameManagerUtil.GameData.GodEntity = god;
            // The host must find the meteor on the God entity before a cast of it can be
            // forwarded.
            Assert.True(Wire.Until(() => Host.Logged("[SoulstoneCoop][godcasts] Host: God-Entity meteor found ('Meteor')")), "the meteor was never found");

            var p = new SkillActivationParameters();
            // The ground position set here is the aim the guest receives.
            Skills.ActivationParamsRaw.SetVector(p, Skills.ActivationParamsRaw.TargetGroundPosition, new Vector3(4f, 0f, 4f));
            god._skillCaster.CastSkill(meteor, p, default);

            Assert.True(Wire.Until(() => Wire.Of(PacketType.GodCast).Count > 0), "the meteor never reached the guest");
            var r = Wire.Of(PacketType.GodCast).Single();
            Assert.Equal("Meteor", r.GetString());
            // A byte of 2 comes before the aim vector.
            Assert.Equal(2, r.GetByte());
            Assert.Equal(new Vector3(4f, 0f, 4f), new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat()));
        }

        // ---- the boss's look, the host's half ------------------------------------------------

        [Fact]
        public void ABossesPartsGoToTheGuestWholeThenAsTheyChange()
        {
            HostWithGuest();
            var prefab = LineBAssets.Unit("Colossus", Team.Enemy, 1000f);
            // The Boss health type is what makes the host send this enemy's parts.
            prefab._health.GameStatsHealthType = GameStatsHealthType.Boss;
            new GameObject("Wings").transform.SetParent(prefab.transform, false);
            var shield = new GameObject("Shield");
            shield.transform.SetParent(prefab.transform, false);
            // Wings stays active and Shield is inactive. As the first and second children they
            // become parts "0" and "1".
            shield.SetActive(false);
            var boss = EnemyPrefabsUtil.SpawnEnemyEntity(new EntityByEnemyPrefabData { Prefab = prefab, Tier = 1 }, 0f, false, new Vector3(0f, 0f, 20f));
            ushort id = NetIdOf(boss);

            // Reads one parts packet: netId, a zero byte, a part count, then name and active
            // pairs.
            List<(string, bool)> Parts(NetDataReader r)
            {
                Assert.Equal(id, r.GetUShort());
                Assert.Equal(0, r.GetByte());
                int n = r.GetUShort();
                var list = new List<(string, bool)>();
                for (int i = 0; i < n; i++) list.Add((r.GetString(), r.GetBool()));
                return list;
            }
            Assert.True(Wire.Until(() => Wire.Of(PacketType.BossVisual).Count > 0), "the boss's look never reached the guest");
            // The first packet lists every part with its state.
            Assert.Equal(new[] { ("0", true), ("1", false) }, Parts(Wire.Of(PacketType.BossVisual).First()));

            boss.transform.Find("Wings").gameObject.SetActive(false);
            Assert.True(Wire.Until(() => Wire.Of(PacketType.BossVisual).Count > 1), "the change never reached the guest");
            // After Wings is hidden, the next packet lists only the changed part.
            Assert.Equal(new[] { ("0", false) }, Parts(Wire.Of(PacketType.BossVisual).Last()));
        }

        // ---- statues, the host's half -------------------------------------------------------

        [Fact]
        public void AStatueOnTheHostIsAnnouncedToTheGuestAndItsRemovalToo()
        {
            HostWithGuest();
            // A statue added while hosting is picked up without any registration call.
            var statue = new GameObject("Statue-Of-Wrath").AddComponent<StatueComponent>();
            statue.transform.position = new Vector3(2f, 0f, 3f);

            Assert.True(Wire.Until(() => Wire.Of(PacketType.StatueSync).Count > 0), "the statue was never announced");
            var r = Wire.Of(PacketType.StatueSync).Single();
            Assert.Equal(0, r.GetByte());
            // The host chooses the id, and the removal must reuse it.
            ushort id = r.GetUShort();
            Assert.Equal("Statue-Of-Wrath", r.GetString());
            Assert.Equal(new Vector3(2f, 0f, 3f), new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat()));

            // Deactivating the statue counts as removal, which is sent as kind 1 with the same id.
            statue.gameObject.SetActive(false);
            Assert.True(Wire.Until(() => Wire.Of(PacketType.StatueSync).Count > 1), "the removal was never announced");
            var gone = Wire.Of(PacketType.StatueSync).Last();
            Assert.Equal(1, gone.GetByte());
            Assert.Equal(id, gone.GetUShort());
        }
    }
}
