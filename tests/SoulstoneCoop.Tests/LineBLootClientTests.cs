// Line B's loot on a client (src/Loot): a raw LiteNetLib host (LineBWire) sends what a host's plug-in
// would, and the plug-in in this process plays the guest.
using System.Linq;
using Example;
using LiteNetLib;
using SoulstoneCoop.Loot;
using SoulstoneCoop.Net;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Each test here starts with ClientOfWire, which puts the plug-in in the guest's seat on slot
    /// 1: a drop whose owner byte is 1 gives this process its XP, and owner 0 withholds it.
    /// </summary>
    public class LineBLootClientTests : LineBWireTests
    {
        // ---- the host's drops replayed here ----------------------------------------------------

        /// <summary>A host drop (LootSync's layout): its XP for this owner, three minor soulstones and one sure item.</summary>
        private void HostDrop(byte owner, int xp, bool instant)
        {
            // The fields go in the order the host test reads them back: a ushort, the drop's
            // position, the owner slot, the XP, a float, a flag byte, an int, then the currencies
            // with minor soulstones first, then one item entry and a closing zero byte.
            Wire.Send(DeliveryMethod.ReliableOrdered, w =>
            {
                w.Put((byte)PacketType.LootDrop); w.Put((ushort)4);
                w.Put(3f); w.Put(0f); w.Put(3f);
                w.Put(owner); w.Put(xp); w.Put(0f);
                // The flag byte is 3 for an instant drop and 2 otherwise. Bit 2 is the one the
                // host test checks as "currencies follow", so the currency ints after it are
                // always read.
                w.Put((byte)((instant ? 1 : 0) | 2)); w.Put(1);
                // The 3 is the minor soulstones that the test reads back as
                // LastCurrencies.MinorSoulstones. The five zeros fill the remaining currency
                // slots.
                w.Put(3); w.Put(0); w.Put(0); w.Put(0); w.Put(0); w.Put(0);
                w.Put((byte)1); w.Put(5); w.Put(1f); w.Put(2); w.Put(2);
                w.Put((byte)0);
            });
        }

        [Fact]
        public void TheHostsDropIsReplayedHereWithItsXpOnlyForItsOwnerAndItsItemsRolledHere()
        {
            ClientOfWire();
            // ItemDiag counters are static and keep counting across tests, so the test takes a
            // baseline and checks the difference from it.
            int added = ItemDiag.Added;
            HostDrop(owner: 1, xp: 7, instant: true);
            // Owner 1 is this guest, so the drop's 7 XP is applied here. Wire.Until keeps the link
            // running until the condition holds or it gives up.
            Assert.True(Wire.Until(() => LootUtil.LastExperience == 7), "the drop was never replayed with its XP");
            Assert.Equal(3, LootUtil.LastCurrencies.MinorSoulstones);
            // The host sends only the drop, and the item is rolled and added in this process,
            // which raises the counter by exactly one.
            Assert.Equal(added + 1, ItemDiag.Added);

            // Owner 0 is the host, so this drop's XP stays with the host. The test waits on the
            // item counter because LastExperience alone would not prove that the second drop
            // arrived.
            HostDrop(owner: 0, xp: 9, instant: true);
            Assert.True(Wire.Until(() => ItemDiag.Added == added + 2), "the second drop was never replayed");
            Assert.Equal(0, LootUtil.LastExperience);
        }

        [Fact]
        public void ABossPowerUpPickedUpHereLeavesThePortalToTheHost()
        {
            ClientOfWire();
            new GameObject("SurvivorsGameManager").AddComponent<SurvivorsGameManager>().OnPowerUpCollected();
            Assert.True(Host.Logged("[SoulstoneCoop][loot] Client picked a boss power-up: OpenPortalAndObjective skipped (portal is the host's)."));
        }

        // ---- the shared XP pool --------------------------------------------------------------

        [Fact]
        public void XpPickedUpHereGoesToTheHostsPoolAndComesBackFromIt()
        {
            var p1 = ClientOfWire();
            StandInGame.PickUpXp(p1, 2f);

            Assert.True(Wire.Until(() => Wire.Of(PacketType.XpShare).Any(r => r.GetFloat() == 2f)), "the pickup never reached the host");
            Assert.Equal(0f, p1._experience._experience + p1._experience._experienceToAdd);

            // Only the host's XpGain raises this guest's experience, so the 2 XP picked up here
            // turns into whatever amount the pool sends back, which is 3 in this test.
            Wire.Send(DeliveryMethod.ReliableOrdered, w => { w.Put((byte)PacketType.XpGain); w.Put(3f); });
            Assert.True(Wire.Until(() => p1._experience._experience == 3f), "the pool's gain never came");
        }

        [Fact]
        public void AGuestBehindThePoolCatchesUpWithTheHostsTotal()
        {
            var p1 = ClientOfWire();
            // XpTotal carries a double, unlike the float XP packets. A guest at 0 XP that receives
            // a total of 5 applies the missing 5 and logs it as missed.
            Wire.Send(DeliveryMethod.ReliableOrdered, w => { w.Put((byte)PacketType.XpTotal); w.Put(5.0); });
            Assert.True(Wire.Until(() => p1._experience._experience == 5f), "the missed XP never came");
            Assert.True(Host.Logged("[SoulstoneCoop][loot] Client: 5 XP from the shared pool missed while away - applied."));
        }

        // ---- chests and map tasks ------------------------------------------------------------

        [Fact]
        public void TheHostsChestIsShownHereWithItsProgressUntilItOpens()
        {
            ClientOfWire();
            // The chest copy is built from a prefab that the guest loads through Resources at
            // "Interactables/" plus the name sent in ChestSpawn, so the prefab must be registered
            // under that path before the packet arrives.
            var prefab = new GameObject("Interactable-Chest");
            prefab.transform.SetParent(LineBAssets.Unit("ChestHolder", Team.Neutral, 1f).transform, false);
            prefab.AddComponent<InteractableRewardObject>();
            var trigger = new GameObject("Trigger");
            trigger.transform.SetParent(prefab.transform, false);
            trigger.AddComponent<InteractableTriggerObject>();
            var bar = new GameObject("Bar").AddComponent<MeshRenderer>();
            bar.transform.SetParent(trigger.transform, false);
            trigger.AddComponent<InteractableOneTimeTrigger>().ProgressBarRenderer = bar;
            Resources.Add("Interactables/Interactable-Chest", prefab);

            Wire.Send(DeliveryMethod.ReliableOrdered, w =>
            {
                // ChestSpawn carries the chest id (5), a kind byte (0 for a chest and 1 for a map
                // task in the host test), the prefab name and the position. The trailing float and
                // byte are not checked here.
                w.Put((byte)PacketType.ChestSpawn); w.Put((ushort)5); w.Put((byte)0); w.Put("Interactable-Chest");
                w.Put(5f); w.Put(0f); w.Put(5f); w.Put(0f); w.Put((byte)0);
            });
            // The copy's name is built from the chest id, so id 5 gives SoulstoneCoop_Chest5.
            Assert.True(Wire.Until(() => GameObject.Find("SoulstoneCoop_Chest5") != null), "the chest was never shown");
            var copy = GameObject.Find("SoulstoneCoop_Chest5");
            Assert.Equal(new Vector3(5f, 0f, 5f), copy.transform.position);
            // Passing true also searches inactive children. No reward component may survive
            // anywhere in the copy, so opening it here cannot grant the chest's reward.
            Assert.Null(copy.GetComponentInChildren<InteractableRewardObject>(true));
            var copyBar = copy.GetComponentInChildren<MeshRenderer>(true);
            // The progress bar stays hidden until the host reports progress.
            Assert.False(copyBar.enabled);

            // ChestState is the id, the progress in percent (the host sends 50 for 1.5 s of a 3 s
            // hold) and whether the chest opened.
            Wire.Send(DeliveryMethod.ReliableOrdered, w => { w.Put((byte)PacketType.ChestState); w.Put((ushort)5); w.Put((byte)50); w.Put(false); });
            Assert.True(Wire.Until(() => copyBar.enabled), "the progress was never shown");
            Wire.Send(DeliveryMethod.ReliableOrdered, w => { w.Put((byte)PacketType.ChestState); w.Put((ushort)5); w.Put((byte)100); w.Put(true); });
            // The opened chest is destroyed. Unity's == null is true for a destroyed object, which
            // is what this poll waits for.
            Assert.True(Wire.Until(() => copy == null), "the opened chest never went");
        }

        [Fact]
        public void TheHostsMapTaskStagesAreNoticedHere()
        {
            ClientOfWire();
            // TaskStage is a ushort id and a MapTaskCompletionStage byte, and IN_PROGRESS shows up
            // as a "Task started" notice.
            Wire.Send(DeliveryMethod.ReliableOrdered, w => { w.Put((byte)PacketType.TaskStage); w.Put((ushort)6); w.Put((byte)MapTaskCompletionStage.IN_PROGRESS); });
            Assert.True(Wire.Until(() => Host.Logged("[SoulstoneCoop][session] Notice: Task started.")), "no notice");
        }

        // ---- quests --------------------------------------------------------------------------

        [Fact]
        public void TheHostsQuestIsShownHereAsAnInertCopyWithItsEggs()
        {
            ClientOfWire();
            var holder = LineBAssets.Unit("QuestHolder", Team.Neutral, 1f);
            var prefab = new GameObject("EggHunt");
            prefab.transform.SetParent(holder.transform, false);
            var ql = prefab.AddComponent<Questline>();
            var eggPrefab = new GameObject("Egg");
            eggPrefab.transform.SetParent(holder.transform, false);
            // The egg copies are built from this action's CollectablePrefab, so the prefab's first
            // quest must hold a collect-and-deliver action that points at a CollectableObject.
            var action = new CollectAndDeliverCollectablesOverProgressionQuestAction { CollectablePrefab = eggPrefab.AddComponent<CollectableObject>() };
            var quest = new Quest();
            quest.QuestActions.Add(action);
            ql.Quests.Add(quest);
            Resources.Add("Questlines/EggHunt", prefab);

            Wire.Send(DeliveryMethod.ReliableOrdered, w =>
            {
                // The path, the questline position and a float come first, followed by a bool, the
                // egg count (1), each egg's id (3) and its position. This is the order the host
                // test reads. The remaining fields are not checked here.
                w.Put((byte)PacketType.QuestState); w.Put("Questlines/EggHunt");
                w.Put(10f); w.Put(0f); w.Put(10f); w.Put(0f);
                w.Put(true); w.Put((ushort)1); w.Put((ushort)3); w.Put(12f); w.Put(0f); w.Put(10f);
                w.Put((ushort)0); w.Put((ushort)3); w.Put((byte)0); w.Put((byte)2); w.Put(false);
                w.Put((byte)0); w.Put((byte)0); w.Put(false);
            });
            // Egg copies are named by their id, and the copy of the questline is named
            // SoulstoneCoop_Questline.
            Assert.True(Wire.Until(() => GameObject.Find("SoulstoneCoop_Egg3") != null), "the quest was never shown");
            var copy = GameObject.Find("SoulstoneCoop_Questline");
            Assert.Equal(new Vector3(10f, 0f, 10f), copy.transform.position);
            // The copy's Questline is disabled, so the guest shows the quest without running its
            // logic.
            Assert.False(copy.GetComponent<Questline>().enabled);
            Assert.Equal(new Vector3(12f, 0f, 10f), GameObject.Find("SoulstoneCoop_Egg3").transform.position);
        }

        [Fact]
        public void TheHostsQuestRewardsAreGrantedHereExceptItsPortal()
        {
            ClientOfWire();
            var prefab = new GameObject("EggHunt");
            prefab.transform.SetParent(LineBAssets.Unit("QuestHolder", Team.Neutral, 1f).transform, false);
            var ql = prefab.AddComponent<Questline>();
            ql.Rewards.Add(new QuestlineReward());
            ql.Rewards.Add(new UnlockPortalQuestlineReward());
            Resources.Add("Questlines/EggHunt", prefab);
            // Both counters are static, so the test takes baselines.
            int granted = QuestSync.Granted, skipped = QuestSync.Skipped;

            // QuestReward carries only the questline path. The guest reads the rewards from its
            // own prefab: the plain reward is granted, and the portal unlock is counted as
            // skipped.
            Wire.Send(DeliveryMethod.ReliableOrdered, w => { w.Put((byte)PacketType.QuestReward); w.Put("Questlines/EggHunt"); });
            Assert.True(Wire.Until(() => QuestSync.Granted == granted + 1), "the reward was never granted");
            Assert.Equal(skipped + 1, QuestSync.Skipped);
        }
    }
}
