// Stand-in for the game's SkillTreeNaturesGuardianSO (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;
using UnityEngine.AI;

public class SkillTreeNaturesGuardianSO : ScriptableObject
{
    public NavMeshAgent PantherPrefab;

    public SkillTreeNaturesGuardianSO() { }
    public SkillTreeNaturesGuardianSO(IntPtr pointer) : base(pointer) { }
}
