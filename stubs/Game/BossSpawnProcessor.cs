// Stand-in for the game's BossSpawnProcessor (Assembly-CSharp): the boss spawner of a match, only
// the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class BossSpawnProcessor : Il2CppSystem.Object
{
    public BossSpawnProcessor() { }

    public SurvivorsGameManager SurvivorsGameManager;
    public MasteryGameManager MasteryGameManager;
    public List<BossPrefabs> BossList = new List<BossPrefabs>();
    public List<Entity> BossEntities = new List<Entity>();
    public List<BossPrefabs> HighPrioritySpawnQueue = new List<BossPrefabs>();
    public int _pendingBosses;
    public bool _hasPendingBosses;
    public SpecialBossInfo SpecialBossInfo;

    public void SpawnBosses(int additionalBossQuantity) { }

    public void MasterySpawnBosses() { }

    public void ActiveSpecialBoss() { }

    public Entity SpawnSpecificBoss(Entity targetEntity, int tier, int skillTier, int simultaneousBosses, bool isEthereal,
        Il2CppSystem.Nullable<Vector3> spawnPosition, bool playSpawnAnimation, string bossName, AffixGameplayData affixGameplayData,
        bool registerBoss, bool showPresentation, Stats additionalStats) => null;

    public void SpawnEtherealEntity(string lastBossEntityName) { }

    public Il2CppSystem.Collections.IEnumerator SpawnBossRoutine() => new _SpawnBossRoutine_d__39(0) { __4__this = this };

    // The compiler-generated coroutine of SpawnBossRoutine: it ends on its first step.
    public sealed class _SpawnBossRoutine_d__39 : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public Il2CppSystem.Object __2__current;
        public BossSpawnProcessor __4__this;

        public _SpawnBossRoutine_d__39() { }
        public _SpawnBossRoutine_d__39(int __1__state) { this.__1__state = __1__state; }

        public bool MoveNext()
        {
            __1__state = -1;
            return false;
        }

        public Il2CppSystem.Object Current => __2__current;
        public void Reset() { }
    }
}
