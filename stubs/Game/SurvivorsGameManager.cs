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

    // Taking a portal completes the match's portal objective; the endless portal draws the next map
    // from the game's maps, leaving out the one being played.
    public void OnPlayerEnterPortal() => TakePortal();
    public void OnPlayerEnterEndlessPortal()
    {
        TakePortal();
        Global.MapCollection?.GetRandomMapExcluding(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }
    public void OnPlayerEnterBossRushPortal() => TakePortal();

    private static void TakePortal()
    {
        var objective = GameManagerUtil.GameData?.EnterPortalObjective;
        if (objective != null) objective.Completed = true;
    }
    public void OnPowerUpCollected() { }

    public void CreateNextProgressionObjective(int completedProgression) { }
}
