// Stand-in for the game's CharacterSkinData (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class CharacterSkinData : ScriptableObject
{
    public CharacterSkinData() { }
    public CharacterSkinData(IntPtr pointer) : base(pointer) { }

    public string CharacterSkinID = "";
    public float CharacterSkinSize = 1f;
    public bool IsSprite2D;
    public bool IsModSkin;
    /// <summary>The skin's model prefab, as the caller set it.</summary>
    public PlayerPrefabReferences CharacterSkinPrefab;

    public bool IsMod() => IsModSkin;
    public PlayerPrefabReferences LoadCharacterSkin(bool async) => CharacterSkinPrefab;
}
