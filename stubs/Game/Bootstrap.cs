// Stand-in for the game's Bootstrap (Assembly-CSharp): the first scene's start-up behaviour, only the
// members the plug-in uses.
using System;
using UnityEngine;

public class Bootstrap : MonoBehaviour
{
    public Bootstrap() { }
    public Bootstrap(IntPtr pointer) : base(pointer) { }

    // The opening video the boot plays.
    public UnityEngine.Video.VideoPlayer VideoPlayer;

    public Il2CppSystem.Collections.IEnumerator Setup() => new _Setup_d__19(0) { __4__this = this };

    // The compiler-generated coroutine of Setup: step 1 waits until the opening video is prepared,
    // step 4 until it stops playing; any other step ends it.
    public sealed class _Setup_d__19 : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public Il2CppSystem.Object __2__current;
        public Bootstrap __4__this;

        public _Setup_d__19() { }
        public _Setup_d__19(int __1__state) { this.__1__state = __1__state; }

        public bool MoveNext()
        {
            var video = __4__this != null ? __4__this.VideoPlayer : null;
            if (__1__state == 1 && video != null && !video.isPrepared) return true;
            if (__1__state == 4 && video != null && video.isPlaying) return true;
            __1__state = -1;
            return false;
        }

        public Il2CppSystem.Object Current => __2__current;
        public void Reset() { }
    }
}
