// Stand-in for the game's ChangeSceneAction (Assembly-CSharp): a step of a scripted boss sequence, only the
// members the plug-in uses.
using System;
using UnityEngine;

public class ChangeSceneAction : MonoBehaviour
{
    public ChangeSceneAction() { }
    public ChangeSceneAction(IntPtr pointer) : base(pointer) { }

    public Il2CppSystem.Collections.IEnumerator DoExecute() => new _DoExecute_d__4(0) { __4__this = this };

    // The compiler-generated coroutine of DoExecute: it ends on its first step.
    public sealed class _DoExecute_d__4 : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public Il2CppSystem.Object __2__current;
        public ChangeSceneAction __4__this;

        public _DoExecute_d__4() { }
        public _DoExecute_d__4(int __1__state) { this.__1__state = __1__state; }

        public bool MoveNext()
        {
            __1__state = -1;
            return false;
        }

        public Il2CppSystem.Object Current => __2__current;
        public void Reset() { }
    }
}
