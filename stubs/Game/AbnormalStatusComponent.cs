// Stand-in for the game's AbnormalStatusComponent (Assembly-CSharp): only the members the plug-in
// uses. ApplyEffects adds the stacks of the data to the matching statuses.
using System;
using UnityEngine;

public class AbnormalStatusComponent : MonoBehaviour
{
    public AbnormalStatusComponent() { }
    public AbnormalStatusComponent(IntPtr pointer) : base(pointer) { }

    public Status Slow = new();
    public Status Fragility = new();

    public void ApplyEffects(Entity applyingEntity, SkillModifiers skillModifiers, float damage, float critDamage, int skillLevel,
        int extraStacks, int extraDuration, AbnormalStatusApplyData data, bool ignoreWounds, bool ignoreSynergies, bool isDot)
    {
        Slow.Count += data.SlowApplyData.StacksToApply;
        Fragility.Count += data.FragilityApplyData.StacksToApply;
    }

    /// <summary>One abnormal status on this entity: its stacks.</summary>
    public class Status : Il2CppSystem.Object
    {
        public Status() { }
        public Status(IntPtr pointer) : base(pointer) { }
        public int Count;
    }
}
