// Stand-in for Callback of the game's Steamworks wrapper (Assembly-CSharp, namespace Steamworks): a
// registered handler of one callback id. The base handles nothing.
using System;

namespace Steamworks
{
    public class Callback : Il2CppSystem.Object
    {
        public Callback() { }

        public virtual void OnRunCallback(IntPtr pvParam) { }
    }
}
