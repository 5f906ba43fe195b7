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

    // Where the spawn routine put each boss it spawned.
    public System.Collections.Generic.List<Vector3> SpawnPoints = new System.Collections.Generic.List<Vector3>();

    // A lord spawn queues the game's lord and the additional ones.
    public void SpawnBosses(int additionalBossQuantity)
    {
        _pendingBosses += 1 + additionalBossQuantity;
        _hasPendingBosses = _pendingBosses > 0;
    }

    public void MasterySpawnBosses() { }

    public void ActiveSpecialBoss() { }

    public Entity SpawnSpecificBoss(Entity targetEntity, int tier, int skillTier, int simultaneousBosses, bool isEthereal,
        Il2CppSystem.Nullable<Vector3> spawnPosition, bool playSpawnAnimation, string bossName, AffixGameplayData affixGameplayData,
        bool registerBoss, bool showPresentation, Stats additionalStats) => null;

    public void SpawnEtherealEntity(string lastBossEntityName) { }

    public Il2CppSystem.Collections.IEnumerator SpawnBossRoutine() => new _SpawnBossRoutine_d__39(0) { __4__this = this };

    // The compiler-generated coroutine of SpawnBossRoutine: each step spawns one pending boss at a
    // spawn point out of P1's view; it ends when none is pending.
    public sealed class _SpawnBossRoutine_d__39 : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public Il2CppSystem.Object __2__current;
        public BossSpawnProcessor __4__this;

        public _SpawnBossRoutine_d__39() { }
        public _SpawnBossRoutine_d__39(int __1__state) { this.__1__state = __1__state; }

        public bool MoveNext()
        {
            var p = __4__this;
            var player = GameManagerUtil.PlayerEntity;
            if (p != null && p._pendingBosses > 0 && player != null)
            {
                p._pendingBosses--;
                p._hasPendingBosses = p._pendingBosses > 0;
                p.SpawnPoints.Add(GameManagerUtil.GetRandomSpawnPointOutsideOfView(player.transform.position, 1f));
                return true;
            }
            __1__state = -1;
            return false;
        }

        public Il2CppSystem.Object Current => __2__current;
        public void Reset() { }
    }
}
