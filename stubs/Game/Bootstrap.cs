// Stand-in for the game's Bootstrap (Assembly-CSharp): the first scene's start-up behaviour, only the
// members the plug-in uses.
using System;
using UnityEngine;

public class Bootstrap : MonoBehaviour
{
    public Bootstrap() { }
    public Bootstrap(IntPtr pointer) : base(pointer) { }

    public Il2CppSystem.Collections.IEnumerator Setup() => new _Setup_d__19(0) { __4__this = this };

    // The compiler-generated coroutine of Setup: it ends on its first step.
    public sealed class _Setup_d__19 : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public Il2CppSystem.Object __2__current;
        public Bootstrap __4__this;

        public _Setup_d__19() { }
        public _Setup_d__19(int __1__state) { this.__1__state = __1__state; }

        public bool MoveNext()
        {
            __1__state = -1;
            return false;
        }

        public Il2CppSystem.Object Current => __2__current;
        public void Reset() { }
    }
}
