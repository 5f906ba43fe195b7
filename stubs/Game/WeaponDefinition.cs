// Stand-in for the game's WeaponDefinition (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class WeaponDefinition : ScriptableObject
{
    public WeaponDefinition() { }
    public WeaponDefinition(IntPtr pointer) : base(pointer) { }

    public string WeaponId = "";
    public string MainSkillId = "";
    public string OffhandSkillId = "";
    public string ArtifactPowerSkillId = "";
}
