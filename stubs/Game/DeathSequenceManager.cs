// Stand-in for the game's DeathSequenceManager (Assembly-CSharp): only the members the plug-in uses.
// Its routine plays the slow motion of the players' death and ends the match.
using System;
using UnityEngine;

public class DeathSequenceManager : MonoBehaviour
{
    public DeathSequenceManager() { }
    public DeathSequenceManager(IntPtr pointer) : base(pointer) { }

    public AnimationCurve SlowTimeCurve;
    public float SlowTimeDuration;

    /// <summary>The compiler-made coroutine of the death sequence; it ends at its first step here.</summary>
    public sealed class _DeathSequenceRoutine_d__20 : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public DeathSequenceManager __4__this;

        public _DeathSequenceRoutine_d__20() { }
        public _DeathSequenceRoutine_d__20(int __1__state) { this.__1__state = __1__state; }

        public bool MoveNext() { __1__state = -1; return false; }
        public Il2CppSystem.Object Current => null;
        public void Reset() { }
    }
}
