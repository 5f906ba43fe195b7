// Stand-in for the game's MasteryGameManager (Assembly-CSharp): the manager of a mastery match, only
// the members the plug-in uses (the cycle steps are patched or traced by name).
using System;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class MasteryGameManager : MonoBehaviour
{
    public MasteryGameManager() { }
    public MasteryGameManager(IntPtr pointer) : base(pointer) { }

    public bool IsSetUp;
    public int CurrentMasteryCycle;
    public int TotalCyclesAmount;
    public Entity PlayerEntity;
    public BossSpawnProcessor BossSpawnDetails;
    public SimpleObjectiveWithProgression MainObjective;
    public ObjectiveBase DisruptThePillarsObjective;
    public List<EliminateSpecificEntitiesObjective> EliminationObjectives = new List<EliminateSpecificEntitiesObjective>();
    public EliminateSpecificEntitiesObjective _eliminateMainBossObjective;
    public MasteryPillar MasteryPillarPrefab;
    public List<MasteryPillar> CreatedMasteryPillarsReference = new List<MasteryPillar>();
    public bool _bossSpawnTriggered;
    public bool _bossSpawnFinished;
    public int _lordsKilled;
    public Entity _mainBossEntity;
    public int _mainBossId;
    public TrackerComponent _mainBossTrackerComponentReference;

    public void UpdateAll() { }
    public void AdvanceCycle() => CurrentMasteryCycle++;
    public void GoToNextCycleRoutine() { }
    public void CastMasterySkillAndResetPlayer() { }
    /// <summary>The heroes ResetPlayer was run for, in order.</summary>
    public System.Collections.Generic.List<Entity> ResetEntities = new();

    public void ResetPlayer() { ResetEntities.Add(PlayerEntity); }
    public void OnPlayerEnterPortal() { }
    public void SpawnBoss() { }
    public void SpawnMainBoss() { }
    public void CreateLordsObjectivesAfterTrigger() { }
    public void SpawnMasteryPillar() { }
    /// <summary>How many times the finale's special boss routine ran.</summary>
    public int SpecialBossRoutines;
    public void ActivateSpecialBossRoutine() => SpecialBossRoutines++;
    public void ResumeSpawningRoutine() { }
    public void SaveCycleData() { }
}
