// Stand-in for the game's SkillActivationParameters (Assembly-CSharp): where and at what a skill is
// cast. In the game it is a value type that the interop layer hands out boxed.
using System;
using UnityEngine;

public class SkillActivationParameters : Il2CppSystem.Object
{
    public SkillActivationParameters() { }
    public SkillActivationParameters(IntPtr pointer) : base(pointer) { }

    public Entity TargetEntity;
    public Transform TargetTransform;
    public Il2CppSystem.Func<bool> IsBeingChanneled;
    public Il2CppSystem.Func<Skill, Vector3> GetTargetFrontPosition;
    public Il2CppSystem.Func<Skill, Vector3> GetTargetFrontPositionGround;
}
