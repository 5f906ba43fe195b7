// Stand-in for CallResult of the game's Steamworks wrapper (Assembly-CSharp, namespace Steamworks): a
// registered handler of one API call's result. The base handles nothing.
using System;

namespace Steamworks
{
    public class CallResult : Il2CppSystem.Object
    {
        public CallResult() { }

        public virtual void OnRunCallResult(IntPtr pvParam, bool bFailed, ulong hSteamAPICall) { }

        public virtual void SetUnregistered() { }
    }
}
