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

    public bool IsMod() => IsModSkin;
    /// <summary>The skin's model prefab, from the Resources folder ("Characters/" and the skin's id).</summary>
    public PlayerPrefabReferences LoadCharacterSkin(bool async) => Resources.Load<PlayerPrefabReferences>("Characters/" + CharacterSkinID);
}
