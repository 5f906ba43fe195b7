// Stand-in for the game's RunesComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class RunesComponent : MonoBehaviour
{
    public RunesComponent() { }
    public RunesComponent(IntPtr pointer) : base(pointer) { }

    public int ChangeNumberOfSkillSlots;
    public int KillCount;
    public void EarlySetup(Entity entity, Entity owner, bool fromSave) { }
    public static void UpdateAll() { }
}
