// Stand-in for the game's KillAllEntitiesAction (Assembly-CSharp): a step of a scripted boss sequence, only the
// members the plug-in uses.
using System;
using UnityEngine;

public class KillAllEntitiesAction : MonoBehaviour
{
    public KillAllEntitiesAction() { }
    public KillAllEntitiesAction(IntPtr pointer) : base(pointer) { }

    // The compiler-generated coroutine of DoExecute: it ends on its first step.
    public sealed class _DoExecute_d__3 : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public Il2CppSystem.Object __2__current;

        public _DoExecute_d__3() { }

        public bool MoveNext()
        {
            __1__state = -1;
            return false;
        }

        public Il2CppSystem.Object Current => __2__current;
        public void Reset() { }
    }
}
