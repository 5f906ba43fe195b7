// Stand-in for the game's SkinData (Assembly-CSharp): the skin ids of a hero's model.
using System;

public class SkinData : Il2CppSystem.Object
{
    public SkinData() { }
    public SkinData(IntPtr pointer) : base(pointer) { }
    public string CharacterSkinId = "";
    public string WeaponSkinId = "";
}
