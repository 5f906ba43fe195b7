// Stand-in for the game's PlayerProfileSelectedCharacter (Assembly-CSharp): the hero a save has
// selected, only the members the plug-in uses.
using System;

public class PlayerProfileSelectedCharacter : SaveVersioning
{
    public PlayerProfileSelectedCharacter() { }

    public string CharacterId;
    public CharactersType CharacterIdAsEnum;
}
