// Stand-in for the game's BasicAIComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class BasicAIComponent : MonoBehaviour
{
    public BasicAIComponent() { }
    public BasicAIComponent(IntPtr pointer) : base(pointer) { }

    public Entity _entity;
    public Entity _entityToFollow;
    public bool _hasEntityToFollow;
    public Transform _transformToFollow;
    public bool _hasTransformToFollow;
    public bool RefreshingTarget;

    public void StartRefreshingTarget() { RefreshingTarget = true; }
    public void StopRefreshingTarget() { RefreshingTarget = false; }

    public void RemoveTarget()
    {
        _entityToFollow = null;
        _hasEntityToFollow = false;
        _transformToFollow = null;
        _hasTransformToFollow = false;
    }

    public bool TryGetCurrentTarget(ref Entity target)
    {
        target = _hasEntityToFollow ? _entityToFollow : null;
        return target != null;
    }

    public Il2CppSystem.Collections.IEnumerator CastSkillMultipleTimes(int times, Skill skill, Il2CppSystem.Nullable<Vector3> sourcePosition,
        Il2CppSystem.Nullable<Vector3> targetPosition, Il2CppSystem.Nullable<Vector3> targetDirection, Transform targetTransform) =>
        new _CastSkillMultipleTimes_d__46(0)
        {
            __4__this = this, times = times, skill = skill, sourcePosition = sourcePosition,
            targetPosition = targetPosition, targetDirection = targetDirection, targetTransform = targetTransform,
        };

    /// <summary>The compiler-made coroutine of CastSkillMultipleTimes: casts the skill once per step.</summary>
    public sealed class _CastSkillMultipleTimes_d__46 : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public Il2CppSystem.Object __2__current;
        public BasicAIComponent __4__this;
        public int times;
        public Skill skill;
        public Il2CppSystem.Nullable<Vector3> sourcePosition;
        public Il2CppSystem.Nullable<Vector3> targetPosition;
        public Il2CppSystem.Nullable<Vector3> targetDirection;
        public Transform targetTransform;
        private int _done;

        public _CastSkillMultipleTimes_d__46() { }
        public _CastSkillMultipleTimes_d__46(int __1__state) { this.__1__state = __1__state; }

        public bool MoveNext()
        {
            if (__1__state < 0 || _done >= times) { __1__state = -1; return false; }
            var caster = __4__this != null && __4__this._entity != null ? __4__this._entity._skillCaster : null;
            caster?.CastSkill(skill, new SkillActivationParameters { TargetTransform = targetTransform }, default);
            _done++;
            __1__state = _done;
            return true;
        }

        public Il2CppSystem.Object Current => __2__current;
        public void Reset() { }
    }
}
