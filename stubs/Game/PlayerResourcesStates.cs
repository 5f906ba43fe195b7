// Stand-in for the game's PlayerResourcesStates (Assembly-CSharp): which of a hero's resources are
// switched on, only the members the plug-in uses.
using System;

public class PlayerResourcesStates : Il2CppSystem.Object
{
    public PlayerResourcesStates() { }

    public CharactersType CharacterId;
    public bool DefaultSkillTreeEnabled;
    public bool CharactersSkillTreeEnabled;
    public bool AscensionEnabled;
    public bool CharacterStatsEnabled;
    public bool WeaponStatsEnabled;
    public bool RunesEnabled;
    public bool ArtifactPowerEnabled;
}
