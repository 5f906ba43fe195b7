// Stand-in for the game's SurvivorsGameManager (Assembly-CSharp): the manager of a survivors match,
// only the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class SurvivorsGameManager : MonoBehaviour
{
    public SurvivorsGameManager() { }
    public SurvivorsGameManager(IntPtr pointer) : base(pointer) { }

    public BossSpawnProcessor BossSpawnDetails;
    public SimpleObjectiveWithProgression MainObjective;
    public List<EliminateEnemiesNonCumulativeObjective> ProgressObjectives = new List<EliminateEnemiesNonCumulativeObjective>();
    public List<EliminateSpecificEntitiesObjective> EliminationObjectives = new List<EliminateSpecificEntitiesObjective>();

    public void OnPlayerEnterPortal() { }
    public void OnPlayerEnterEndlessPortal() { }
    public void OnPlayerEnterBossRushPortal() { }
    public void OnPowerUpCollected() { }

    public void CreateNextProgressionObjective(int completedProgression) { }
}
