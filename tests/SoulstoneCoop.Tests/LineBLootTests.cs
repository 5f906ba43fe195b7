// Line B's loot on the host (src/Loot): the host's drops and their XP, the shared XP pool, chests and
// map tasks, quests. The plug-in hosts in this process; a raw LiteNetLib guest (LineBWire) stands
// for the other PC.
using System.Linq;
using Example;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Enemies;
using SoulstoneCoop.Loot;
using SoulstoneCoop.Net;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Here the plug-in is the host. The base class provides HostWithGuest, GuestAt and Wire, the
    /// raw guest's link, which records every packet the host sends as Wire.Of(type).
    /// </summary>
    public class LineBLootTests : LineBWireTests
    {
        /// <summary>The guest in the run at this point, alive (its stand-in built).</summary>
        private void GuestStands(Vector3 at)
        {
            StandInGame.AddCreeps();
            GuestAt(at);
            Wire.Send(DeliveryMethod.ReliableOrdered, w =>
            {
                w.Put((byte)PacketType.ClientState); w.Put((byte)0);
                w.Put(100f); w.Put(100f); w.Put(0f); w.Put(0f); w.Put(0f);
            });
            Assert.True(Wire.Until(() => RemoteProxy.IsAlive(1)), "the guest never stood in the run");
        }

        /// <summary>
        /// This drop carries 3 minor soulstones and empty item and power-up lists.
        /// LootUtil.LastExperience is then the XP the host kept for itself.
        /// </summary>
        private static void Drop(int experience, Vector3 at) =>
            LootUtil.ProcessLoot(experience, 0f, new PlayerProfileCurrencies { MinorSoulstones = 3 },
                new Il2CppSystem.Collections.Generic.List<ItemDropRuntimeData>(), new Il2CppSystem.Collections.Generic.List<PowerUpRequest>(), at, false, 1);

        // ---- host-authoritative loot ---------------------------------------------------------

        [Fact]
        public void TheHostsDropsGoToTheGuestWithTheKillsXpForWhoeverStandsNearest()
        {
            HostWithGuest();
            GuestStands(new Vector3(20f, 0f, 0f));

            // The guest at (20,0,0) is nearest to (21,0,0), so the host keeps 0 XP and the packet
            // carries owner 1 with 7 XP.
            Drop(7, new Vector3(21f, 0f, 0f));
            Assert.Equal(0, LootUtil.LastExperience);
            // The host is nearer to (1,0,0), so it keeps all 5 XP. That packet carries owner 0
            // with 0 XP, but the currencies still go out.
            Drop(5, new Vector3(1f, 0f, 0f));
            Assert.Equal(5, LootUtil.LastExperience);

            Assert.True(Wire.Until(() => Wire.Of(PacketType.LootDrop).Count == 2), "the drops never reached the guest");
            (byte owner, int xp, int minor) Read(NetDataReader r)
            {
                // This skips the ushort and the three position floats. After the XP, a float is
                // skipped, and then one int is passed over before the minor soulstones.
                r.GetUShort(); r.GetFloat(); r.GetFloat(); r.GetFloat();
                byte owner = r.GetByte();
                int xp = r.GetInt();
                r.GetFloat();
                Assert.Equal(2, r.GetByte());           // currencies follow
                r.GetInt();
                return (owner, xp, r.GetInt());
            }
            Assert.Equal((1, 7, 3), Read(Wire.Of(PacketType.LootDrop)[0]));
            Assert.Equal((0, 0, 3), Read(Wire.Of(PacketType.LootDrop)[1]));
        }

        [Fact]
        public void ADropWithNothingForTheGuestIsNotSent()
        {
            HostWithGuest();
            GuestStands(new Vector3(20f, 0f, 0f));
            // Null currencies, items and power-ups leave the guest nothing to receive, and the
            // host still keeps its 5 XP.
            LootUtil.ProcessLoot(5, 0f, null, null, null, new Vector3(1f, 0f, 0f), false, 1);
            Assert.Equal(5, LootUtil.LastExperience);
            // The test gives the link 0.3 s to carry a packet so that the empty result means none
            // was sent, not that one had not arrived yet.
            Wire.Run(0.3f);
            Assert.Empty(Wire.Of(PacketType.LootDrop));
        }

        // ---- the shared XP pool --------------------------------------------------------------

        [Fact]
        public void XpPickedUpOnEitherSideGoesIntoOnePoolScaledByTheTeamsMultiplier()
        {
            var p1 = HostWithGuest();
            // The guest's own multiplier is 2: the team's is (1 + 2) / 2.
            Wire.Send(DeliveryMethod.ReliableOrdered, w => { w.Put((byte)PacketType.XpMultiplier); w.Put(2f); });
            // Running the link lets the multiplier reach the host before the pickup, which would
            // otherwise be scaled by 1.
            Wire.Run(0.2f);

            // 2 XP times the team's 1.5 is 3, which goes out as XpGain. The guest's share of 2 is
            // scaled the same way, so the host ends at 3 + 3 = 6.
            StandInGame.PickUpXp(p1, 2f);
            Assert.True(Wire.Until(() => Wire.Of(PacketType.XpGain).Any(r => r.GetFloat() == 3f)), "the host's pickup never reached the guest");
            Wire.Send(DeliveryMethod.ReliableOrdered, w => { w.Put((byte)PacketType.XpShare); w.Put(2f); });
            Assert.True(Wire.Until(() => Wire.Of(PacketType.XpGain).Count(r => r.GetFloat() == 3f) == 2), "the guest's pickup never came back");
            Assert.True(Wire.Until(() => p1._experience._experience == 6f), $"the host got {p1._experience._experience} XP");
        }

        [Fact]
        public void AGuestEnteringTheRunLateGetsThePoolsTotalSoFar()
        {
            // With inRun false the guest has not yet entered the run, yet the host's pickup still
            // goes through the pool and comes back as 4.
            var p1 = HostWithGuest(inRun: false);
            StandInGame.PickUpXp(p1, 4f);
            Assert.True(Wire.Until(() => p1._experience._experience == 4f), "the host's pickup never came back from the pool");

            // When the guest enters the run, the host sends exactly one XpTotal holding the pool's
            // 4 XP as a double.
            Wire.Place(Lobby.LobbyPlace.InRun);
            Assert.True(Wire.Until(() => Wire.Of(PacketType.XpTotal).Count > 0), "no total sent");
            Assert.Equal(4.0, Wire.Of(PacketType.XpTotal).Single().GetDouble());
        }

        // ---- chests and map tasks ------------------------------------------------------------

        /// <summary>A reward chest of the map with its one-time trigger (a 3 s hold).</summary>
        private static InteractableOneTimeTrigger Chest(Vector3 at)
        {
            var chest = new GameObject("Interactable-Chest").AddComponent<InteractableRewardObject>();
            chest.transform.position = at;
            var trigger = new GameObject("Trigger");
            trigger.transform.SetParent(chest.transform, false);
            chest.TriggerObject = trigger.AddComponent<InteractableTriggerObject>();
            var t = trigger.AddComponent<InteractableOneTimeTrigger>();
            // With a 3 s hold, a TimeInteracting of 1.5 s is reported as 50 percent.
            t.InteractionTime = 3f;
            chest.TriggerObject.OneTimeTrigger = t;
            return t;
        }

        [Fact]
        public void AChestGoesToTheGuestWithItsProgressUntilItOpens()
        {
            HostWithGuest();
            var trigger = Chest(new Vector3(5f, 0f, 5f));

            // Nothing hands the chest to the plug-in. The host finds it on its own and sends
            // ChestSpawn.
            Assert.True(Wire.Until(() => Wire.Of(PacketType.ChestSpawn).Count > 0), "the chest was never sent");
            var spawn = Wire.Of(PacketType.ChestSpawn).First();
            // The id is whatever the host assigned, and the later ChestState checks match on it.
            ushort id = spawn.GetUShort();
            Assert.Equal(0, spawn.GetByte());
            Assert.Equal("Interactable-Chest", spawn.GetString());
            Assert.Equal(new Vector3(5f, 0f, 5f), new Vector3(spawn.GetFloat(), spawn.GetFloat(), spawn.GetFloat()));

            trigger.TimeInteracting = 1.5f;
            Assert.True(Wire.Until(() => Wire.Of(PacketType.ChestState).Any(r => r.GetUShort() == id && r.GetByte() == 50 && !r.GetBool())), "no progress sent");
            // A trigger in the TRIGGERED state is reported as 100 percent and opened.
            trigger.State = InteractableTriggerState.TRIGGERED;
            Assert.True(Wire.Until(() => Wire.Of(PacketType.ChestState).Any(r => r.GetUShort() == id && r.GetByte() == 100 && r.GetBool())), "the opening was never sent");
            Assert.True(Host.Logged($"[SoulstoneCoop][chests] Host: chest #{id} opened."));
        }

        [Fact]
        public void TheGuestsStandInOpensAChestItStandsOn()
        {
            HostWithGuest();
            var trigger = Chest(new Vector3(20f, 0f, 0f));
            GuestStands(new Vector3(21f, 0f, 0f));

            Assert.True(Wire.Until(() => trigger.InteractingEntity != null), "the stand-in never took the chest");
            Assert.Same(RemoteProxy.ProxyOf(1), trigger.InteractingEntity);
            Assert.Equal(InteractableTriggerState.ASSIGNED, trigger.State);
            Assert.True(Host.Logged("is opening chest #"));

            GuestStands(new Vector3(40f, 0f, 0f));
            Assert.True(Wire.Until(() => trigger.InteractingEntity == null), "the stand-in never let go of the chest");
        }

        [Fact]
        public void AMapTaskAndItsStagesGoToTheGuest()
        {
            HostWithGuest();
            var task = new GameObject("Task-Defend").AddComponent<MapTask>();
            var trigger = new GameObject("TaskTrigger").AddComponent<InteractableTriggerObject>();
            trigger.OneTimeTrigger = trigger.gameObject.AddComponent<InteractableOneTimeTrigger>();
            task._taskTriggerObjectInstance = trigger;
            // A map task is sent as ChestSpawn with kind byte 1. Its stage changes follow as
            // TaskStage.
            task.StartTaskAtPosition(new Vector3(8f, 0f, 0f), Quaternion.identity);

            Assert.True(Wire.Until(() => Wire.Of(PacketType.ChestSpawn).Any(r => { r.GetUShort(); return r.GetByte() == 1; })), "the task was never sent");
            task.OnTriggerInteracted();
            Assert.True(Wire.Until(() => Wire.Of(PacketType.TaskStage).Any(r => { r.GetUShort(); return r.GetByte() == (byte)MapTaskCompletionStage.IN_PROGRESS; })),
                "the stage was never sent");
        }

        // ---- quests --------------------------------------------------------------------------

        /// <summary>The map's questline, active, with an egg to collect and deliver, and the game's list that holds its path.</summary>
        private static (Questline, CollectableObject) EggQuest()
        {
            // The collection maps the questline id to the Resources path that is sent in
            // QuestState and QuestReward.
            var collection = ScriptableObject.CreateInstance<QuestlineCollectionSO>();
            collection.Questlines = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<QuestlineCollectionSO.QuestlineEntry>(
                new[] { new QuestlineCollectionSO.QuestlineEntry { Id = "EggHunt", QuestLinePath = "Questlines/EggHunt" } });
            var ql = new GameObject("EggHunt").AddComponent<Questline>();
            ql.transform.position = new Vector3(10f, 0f, 10f);
            // The action must be STARTED for its eggs to be sent. The 3 to deliver and the 2 the
            // player can carry are the host-side rules that the guest's pick-up is held to.
            var action = new CollectAndDeliverCollectablesOverProgressionQuestAction { State = QuestState.STARTED, QuantityToDeliverForCompletion = 3, MaxObjectsPlayerCanCarry = 2 };
            var egg = new GameObject("Egg").AddComponent<CollectableObject>();
            egg.transform.position = new Vector3(12f, 0f, 10f);
            action.ActiveCollectables.Add(egg);
            var quest = new Quest();
            quest.QuestActions.Add(action);
            ql.Quests.Add(quest);
            // Only the QuestManager's ActiveQuestline is sent.
            new GameObject("QuestManager").AddComponent<QuestManager>().ActiveQuestline = ql;
            return (ql, egg);
        }

        [Fact]
        public void TheHostsQuestGoesToTheGuestWhoMayPickUpItsEggs()
        {
            HostWithGuest();
            var (_, egg) = EggQuest();

            Assert.True(Wire.Until(() => Wire.Of(PacketType.QuestState).Count > 0), "the quest was never sent");
            var r = Wire.Of(PacketType.QuestState).First();
            Assert.Equal("Questlines/EggHunt", r.GetString());
            Assert.Equal(new Vector3(10f, 0f, 10f), new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat()));
            // The fourth float after the position is not checked. The bool after it is true for
            // this active quest.
            r.GetFloat();
            Assert.True(r.GetBool());
            Assert.Equal(1, r.GetUShort());
            ushort eggId = r.GetUShort();
            Assert.Equal(new Vector3(12f, 0f, 10f), new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat()));

            // The host collects the egg named by the id it assigned and logs it as slot 1's
            // pick-up with 1 egg carried.
            Wire.Send(DeliveryMethod.ReliableOrdered, w => { w.Put((byte)PacketType.QuestAction); w.Put((byte)1); w.Put(eggId); });
            Assert.True(Wire.Until(() => egg.HasBeenCollected), "the guest's pick-up never happened");
            Assert.True(Host.Logged($"[SoulstoneCoop][quest] Host: slot 1 picked egg #{eggId} (carries 1)."));
        }

        [Fact]
        public void TheHostsQuestRewardsGoToTheGuest()
        {
            HostWithGuest();
            var (ql, _) = EggQuest();
            // The host grants the rewards itself, and exactly one QuestReward naming the path goes
            // to the guest.
            ql.GrantRewards();

            Assert.True(Wire.Until(() => Wire.Of(PacketType.QuestReward).Count > 0), "the rewards were never sent");
            Assert.Equal("Questlines/EggHunt", Wire.Of(PacketType.QuestReward).Single().GetString());
        }

        // ---- item-throw diagnostics ----------------------------------------------------------

        [Fact]
        public void TheThrownItemPipelineIsCounted()
        {
            // This test needs no guest, only the host's match with player 1.
            var p1 = Host.Match(1);
            var before = new[] { ItemDiag.FiredAt, ItemDiag.FiredOne, ItemDiag.Reached, ItemDiag.Added };
            var targets = new Il2CppSystem.Collections.Generic.List<Entity>();
            targets.Add(p1);

            // Each of the four calls raises its own counter by one. The difference from the
            // baselines is therefore [1,1,1,1].
            ItemProjectile.FireProjectileAtEntities(targets, (ItemId)3, 2);
            ItemProjectile.FireProjectile(Vector3.zero, p1, (ItemId)3, 1);
            new GameObject("Item").AddComponent<ItemProjectile>().DoOnReachedTarget();
            LootUtil.AddItemToEntity(p1, (ItemId)3, 1);

            Assert.Equal(new[] { 1, 1, 1, 1 }, new[] { ItemDiag.FiredAt, ItemDiag.FiredOne, ItemDiag.Reached, ItemDiag.Added }
                .Zip(before, (now, was) => now - was));
            // Info reports the last multi-target throw as item x quantity followed by the target
            // names, so item 3, quantity 2 at Player1 gives "3x2: Player1".
            Assert.EndsWith("lastTargets=[3x2: Player1]", ItemDiag.Info(null));
        }
    }
}
