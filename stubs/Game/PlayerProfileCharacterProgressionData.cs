// Stand-in for the game's PlayerProfileCharacterProgressionData (Assembly-CSharp): one hero's prestige,
// only the members the plug-in uses.
using System;

public class PlayerProfileCharacterProgressionData : Il2CppSystem.Object
{
    public PlayerProfileCharacterProgressionData() { }

    public string CharacterId;
    public CharactersType CharacterIdAsEnum;
    public int CharacterPrestigeLevel;
    public float CharacterPrestige;
}
