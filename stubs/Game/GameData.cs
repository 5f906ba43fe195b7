// Stand-in for the game's GameData (Assembly-CSharp): the running match's shared data, only the
// members the plug-in uses. It holds what callers put there.
using System;
using Il2CppSystem.Collections.Generic;

public class GameData : Il2CppSystem.Object
{
    public GameData() { }

    public SurvivorsGameManager SurvivorsGameManager;
    public CrusadeGameManager CrusadeManager;
    public BossSpawnProcessor BossSpawnDetails;
    public List<GameManagerBaseComponent> GameManagerComponents = new List<GameManagerBaseComponent>();
    public SimpleObjective EnterPortalObjective;
    public GameProgression Progression;
    public Entity GodEntity;
    public List<Entity> Players = new List<Entity>();
    public int PlayerIndex;
    public MatchPowerUpData PowerUpData;
    public int Tier;
}
