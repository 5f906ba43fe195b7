// Stand-in for the game's PlayerSkillAutoCastComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class PlayerSkillAutoCastComponent : MonoBehaviour
{
    public PlayerSkillAutoCastComponent() { }
    public PlayerSkillAutoCastComponent(IntPtr pointer) : base(pointer) { }

    public bool ForceStopAutoCasting;
    public EntityAreaTrigger TargetAreaTrigger;

    /// <summary>The compiler-made coroutine that auto-casts one skill; it ends at its first step here.</summary>
    public sealed class _CastSkillMultipleTimes_d__27 : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public Skill skill;

        public _CastSkillMultipleTimes_d__27() { }

        public bool MoveNext() { __1__state = -1; return false; }
        public Il2CppSystem.Object Current => null;
        public void Reset() { }
    }
}
