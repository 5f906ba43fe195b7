// Stand-in for the game's SkillUtil (Assembly-CSharp): only the members the plug-in uses.
using UnityEngine;

public static class SkillUtil
{
    /// <summary>Plays an effect prefab (on its own place, or at a point); the routine has no steps here.</summary>
    public static Il2CppSystem.Collections.IEnumerator RunVfx(VfxReferences vfx, float duration, SkillTimedVfxTraitData timedVfxData) => null;

    public static Il2CppSystem.Collections.IEnumerator RunVfx(VfxReferences vfx, Vector3 position, Quaternion rotation, float duration,
        Transform parent, SkillTimedVfxTraitData timedVfxData) => null;
}
