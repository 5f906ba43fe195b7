// Stand-in for the game's CrusadeGameManager (Assembly-CSharp): the manager of a crusade map, only
// the members the plug-in uses.
using System;
using UnityEngine;

public class CrusadeGameManager : MonoBehaviour
{
    public CrusadeGameManager() { }
    public CrusadeGameManager(IntPtr pointer) : base(pointer) { }

    public CrusadeData _crusadeData;
    public CrusadeData CrusadeData => _crusadeData;
    public bool IsSetUp;
    public bool FinalBossMap;
    public bool EnabledPortal;
    public bool _hasCollectedTitanBlood;
    public bool _isPlayingPresentation;
    public Entity _spawnedBoss;

    public SimpleObjective OpenBossRoomObjective;
    public SimpleObjective EnterBossRoomObjective;
    public SimpleObjective CollectBloodObjective;
    public SimpleObjective LightUpSigilObjective;
    public SimpleObjective CollectVoidKingLoot;
    public SimpleObjectiveWithProgression CollectKeyFragmentsObjective;
    public EliminateSpecificEntitiesObjective KillLastBossObjective;
    public EliminateSpecificEntitiesObjective KillVoidKingSeatedObjective;
    public EliminateSpecificEntitiesObjective KillVoidKingObjective;
    public EliminateSpecificEntitiesObjective KillVoidKingGiantObjective;

    public GameObject HomePortalHolder;
    public GameObject HomePortalObject;
    public GameObject HomePortalIdleParticles;
    public GameObject HomePortalCloseParticles;
    public GameObject TargetPortalTrigger;
    public GameObject GoblinPortalTrigger;
    public CrusadeMapPortal TargetPortal;
    public VoidKingRuneManager VoidKingRuneManager;

    // Once the boss room's door is open, the objective to enter the boss room is set up.
    public void UpdateAll()
    {
        if (OpenBossRoomObjective != null && OpenBossRoomObjective.Completed && EnterBossRoomObjective == null)
            EnterBossRoomObjective = new SimpleObjective("EnterBossRoom");
    }
    public void OnPlayerEnterPortal() { }
    public void OnPlayerEnterHomePortal() { }
    public void OnPlayerGoblinCavePortal() { }
    public void OnTitanBloodCollected() => _hasCollectedTitanBlood = true;
    public void SpawnMapBosses() { }

    public Entity SpawnCrusadeBoss(string bossName, Vector3 position, Quaternion rotation, int tier, int skillTier, int simultaneousBossCount) => null;

    public void SetupBoss(Entity bossInstance, int tier, int skillTier, int simultaneousBosses) => _spawnedBoss = bossInstance;

    public static void SaveCrusadeGameData(CrusadeData crusadeData) { }
}
