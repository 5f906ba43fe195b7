// Stand-in for CallbackDispatcher of the game's Steamworks wrapper (Assembly-CSharp, namespace
// Steamworks): the callbacks and call results the game registered, by callback id and by call.
using Il2CppSystem.Collections.Generic;

namespace Steamworks
{
    public static class CallbackDispatcher
    {
        public static Dictionary<int, List<Callback>> m_registeredCallbacks = new Dictionary<int, List<Callback>>();
        public static Dictionary<ulong, List<CallResult>> m_registeredCallResults = new Dictionary<ulong, List<CallResult>>();
    }
}
