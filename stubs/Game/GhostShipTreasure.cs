// Stand-in for the game's GhostShipTreasure (Assembly-CSharp): a treasure a hero digs up, only the
// members the plug-in uses.
using System;
using UnityEngine;

public class GhostShipTreasure : MonoBehaviour
{
    public GhostShipTreasure() { }
    public GhostShipTreasure(IntPtr pointer) : base(pointer) { }

    public Entity TargetEntity;

    // The compiler-generated coroutine of the digging routine: it ends on its first step.
    public sealed class _OnCompleteDiggingRoutine_d__41 : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public Il2CppSystem.Object __2__current;
        public GhostShipTreasure __4__this;

        public _OnCompleteDiggingRoutine_d__41() { }

        public bool MoveNext()
        {
            __1__state = -1;
            return false;
        }

        public Il2CppSystem.Object Current => __2__current;
        public void Reset() { }
    }
}
