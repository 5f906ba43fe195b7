// Stand-in for the game's SkillChargingTimeTraitLineArea (Assembly-CSharp): only the members the plug-in uses. The area a charging skill draws.
using System;
using UnityEngine;

public class SkillChargingTimeTraitLineArea : MonoBehaviour
{
    public SkillChargingTimeTraitLineArea() { }
    public SkillChargingTimeTraitLineArea(IntPtr pointer) : base(pointer) { }

    public Il2CppSystem.Collections.Generic.List<int> ActiveIndexes;
}
