// Stand-in for the game's CharacterDefinition (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class CharacterDefinition : ScriptableObject
{
    public CharacterDefinition() { }
    public CharacterDefinition(IntPtr pointer) : base(pointer) { }

    public CharactersType CharacterId;

    /// <summary>The accent colour of each hero, as callers set them.</summary>
    public static readonly System.Collections.Generic.Dictionary<CharactersType, Color> AccentColors = new();
    public static Color GetAccentColor(CharactersType characterId) => AccentColors.TryGetValue(characterId, out var c) ? c : Color.white;
}
