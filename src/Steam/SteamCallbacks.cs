using System.Collections.Generic;
using System.Linq;

namespace SoulstoneCoop.Steam;

/// <summary>
/// Reads the Steam callback queue directly through the manual-dispatch API.
///
/// Each callback is either routed to a handler registered here, or forwarded to the callbacks
/// and call results the game registered with <c>Steamworks.CallbackDispatcher</c>, so the game
/// keeps receiving what it waits on while we pump the queue ourselves.
/// </summary>
internal static partial class SteamCallbacks
{
    /// <summary>Dispatcher for one callback id. Invoked once per delivery.</summary>
    public delegate void CallbackHandler(nint data, int size);

    /// <summary>Dispatcher for one call result. <paramref name="ioFailure"/> as the SDK reported.</summary>
    public delegate void CallResultHandler(nint data, bool ioFailure);

    /// <summary>Callback id of the notice that an API call has completed.</summary>
    private const int ApiCallCompletedId = 703;

    /// <summary>
    /// Set once the native pump failed; from then on the queue is left to the game.
    /// </summary>
    private static bool _broken;

    /// <summary>
    /// Set by <see cref="Stop"/> when the game quits; from then on the queue is left to the game.
    /// </summary>
    private static bool _stopped;

    /// <summary>
    /// Set once <see cref="RunFrame"/> has pumped at least one frame.
    /// </summary>
    public static bool Active { get; private set; }

    /// <summary>Dispatch handlers by callback id, for the callbacks we handle ourselves.</summary>
    private static readonly Dictionary<int, List<CallbackHandler>> Handlers = new();

    /// <summary>Call-result dispatches we registered ourselves, keyed by the call they wait on.</summary>
    private static readonly Dictionary<ulong, (int CallbackId, CallResultHandler Handler)> CallResults = new();

    /// <summary>
    /// Recorded deliveries, by callback id. Diagnostic only: it is how a broken launch gets
    /// debugged from the log instead of from a debugger.
    /// </summary>
    private static readonly Dictionary<int, int> SeenCounts = new();

    /// <summary>
    /// Routes every delivery of <paramref name="callbackId"/> to <paramref name="handler"/>
    /// instead of the game's own dispatch.
    /// </summary>
    public static void On(int callbackId, CallbackHandler handler)
    {
        // Both lines of the mod register here, often for the same id, so every handler of an id
        // is kept; registering the same handler again replaces it instead of calling it twice.
        if (!Handlers.TryGetValue(callbackId, out var handlers))
            Handlers[callbackId] = handlers = new List<CallbackHandler>();
        handlers.Remove(handler);
        handlers.Add(handler);
    }

    /// <summary>
    /// Routes the one-shot result of a call <i>we</i> made, matched to the call by its handle.
    /// A null call handle is ignored.
    /// </summary>
    public static void Expect(ulong apiCall, int expectedCallbackId, CallResultHandler handler)
    {
        // Zero is the SDK's invalid call handle, so no result can ever arrive for it.
        if (apiCall == 0) return;

        CallResults[apiCall] = (expectedCallbackId, handler);
    }

    /// <summary>
    /// Drains the callback queue. Returns <c>true</c> when the queue was drained here, and
    /// <c>false</c> when Steam is not up or the pump is unavailable, so the game pumps it itself.
    /// </summary>
    /// <summary>
    /// Called when the game quits, before Steam shuts down: the pump stops for good and every
    /// handler and awaited call result is dropped.
    /// </summary>
    public static void Stop()
    {
        _stopped = true;
        Handlers.Clear();
        CallResults.Clear();
    }

    internal static unsafe bool RunFrame()
    {
        // Once the pump has failed or was stopped it is never retried, and the game's own
        // RunCallbacks handles every later frame.
        if (_broken || _stopped) return false;
        if (!SteamManager.Initialized) return false;

        int pipe;
        SteamNative.CallbackMsg message;

        try
        {
            pipe = SteamNative.SteamAPI_GetHSteamPipe();
            // The manual-dispatch API needs RunFrame before GetNextCallback on each frame.
            SteamNative.SteamAPI_ManualDispatch_RunFrame(pipe);
        }
        catch (System.Exception e)
        {
            _broken = true;
            Plugin.StaticLog.LogError($"[SoulstoneCoop][steam] Callback pump unavailable, leaving it to the game: {e.Message}");
            return false;
        }

        // Active is set only after a successful pump, so the takeover is logged once.
        if (!Active)
        {
            Active = true;
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] Callback pump taken over (pipe {pipe}).");
        }

        while (SteamNative.SteamAPI_ManualDispatch_GetNextCallback(pipe, &message) != 0)
        {
            try
            {
                // Counted before dispatch, so a callback whose handler throws still shows in
                // Summary.
                Count(message.Callback);

                // Call results, both ours and the game's, all arrive under this one id, so it is
                // resolved before any per-id routing.
                if (message.Callback == ApiCallCompletedId)
                {
                    OnCallCompleted(pipe, message.Param);
                }
                else if (Handlers.TryGetValue(message.Callback, out var handlers))
                {
                    // Our handlers win: the game's callbacks registered for the same id are not
                    // invoked. A handler that throws is logged, and the next one still runs.
                    foreach (var handler in handlers.ToArray())
                    {
                        try { handler(message.Param, message.ParamSize); }
                        catch (System.Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop][steam] Callback {message.Callback} failed: {e}"); }
                    }
                }
                else
                {
                    // An id with neither our handler nor a game registration is dropped.
                    ForwardCallback(message.Callback, message.Param);
                }
            }
            catch (System.Exception e)
            {
                // A failing callback is logged and the loop carries on with the next one.
                Plugin.StaticLog.LogError($"[SoulstoneCoop][steam] Callback {message.Callback} failed: {e}");
            }
            finally
            {
                // Always freed, or the queue never empties and the next frame re-dispatches.
                SteamNative.SteamAPI_ManualDispatch_FreeLastCallback(pipe);
            }
        }

        return true;
    }

    /// <summary>Sum of results forwarded to the game's own dispatch, across the whole run.</summary>
    private static int _forwardedResults;

    /// <summary>Sum of callbacks forwarded to the game's own dispatch, across the whole run.</summary>
    private static int _forwardedCallbacks;

    /// <summary>
    /// Resolves one completed API call: a call we wait on goes to its handler, any other to the
    /// call results the game registered for it. Nobody waiting means the result is not fetched.
    /// </summary>
    private static unsafe void OnCallCompleted(int pipe, nint param)
    {
        // SteamAPICallCompleted_t: the call handle at offset 0, the result's callback id at 8 and
        // the result's size in bytes at 12.
        ulong call = *(ulong*)param;
        int callbackId = *(int*)(param + 8);
        int size = *(int*)(param + 12);

        // Ours is removed before the handler runs, so a result is never delivered twice.
        bool ours = CallResults.TryGetValue(call, out var expected);
        if (ours)
            CallResults.Remove(call);
        else
        {
            var results = Steamworks.CallbackDispatcher.m_registeredCallResults;
            if (results == null || !results.ContainsKey(call)) return;
        }

        // Zeroed, so a result that could not be fetched reads as zeros rather than old memory.
        nint buffer = (nint)System.Runtime.InteropServices.NativeMemory.AllocZeroed((nuint)System.Math.Max(size, 1));
        try
        {
            byte failed = 0;
            bool got = SteamNative.SteamAPI_ManualDispatch_GetAPICallResult(
                pipe, call, buffer, size, ours ? expected.CallbackId : callbackId, &failed) != 0;
            if (ours)
            {
                // A result that could not be fetched, or came as another callback than the one
                // awaited, reaches the handler as a failure.
                if (!got)
                    Plugin.StaticLog.LogWarning($"[SoulstoneCoop][steam] Call result {callbackId} for call {call} could not be fetched (awaited {expected.CallbackId}).");
                expected.Handler(buffer, !got || failed != 0);
            }
            else if (got)
                ForwardCallResult(call, buffer, failed != 0, callbackId);
        }
        finally
        {
            System.Runtime.InteropServices.NativeMemory.Free((void*)buffer);
        }
    }

    /// <summary>
    /// Hands a resolved call result to the call results the game registered for that call, then
    /// unregisters them.
    /// </summary>
    private static void ForwardCallResult(ulong call, nint buffer, bool failed, int callbackId)
    {
        var results = Steamworks.CallbackDispatcher.m_registeredCallResults;
        if (results == null || !results.ContainsKey(call)) return;

        var handlers = results[call];
        // Removed before the handlers run, so the result is never delivered twice, even if a
        // handler throws.
        results.Remove(call);
        if (handlers == null) return;

        for (int i = 0; i < handlers.Count; i++)
        {
            var result = handlers[i];
            if (result == null) continue;

            result.OnRunCallResult(buffer, failed, call);
            result.SetUnregistered();
        }

        _forwardedResults++;
        Plugin.StaticLog.LogInfo(
            $"[SoulstoneCoop][steam] Forwarded call result {callbackId} to the game " +
            $"({handlers.Count} handler(s), total {_forwardedResults}).");
    }

    /// <summary>
    /// Hands a native callback to the callbacks the game registered for that id. Only the first
    /// few forwards are logged.
    /// </summary>
    private static void ForwardCallback(int id, nint param)
    {
        var callbacks = Steamworks.CallbackDispatcher.m_registeredCallbacks;
        if (callbacks == null || !callbacks.ContainsKey(id)) return;

        var handlers = callbacks[id];
        if (handlers == null) return;

        for (int i = 0; i < handlers.Count; i++)
            handlers[i]?.OnRunCallback(param);

        _forwardedCallbacks++;
        // Only the first five forwards are logged; the count keeps running for Summary.
        if (_forwardedCallbacks <= 5)
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] Forwarded callback {id} to the game.");
    }

    /// <summary>Logs a callback's first arrival only - enough to prove the queue is flowing.</summary>
    private static void Count(int id)
    {
        SeenCounts.TryGetValue(id, out int seen);
        SeenCounts[id] = seen + 1;

        // Completion notices come with every call result, so their first arrival is not logged,
        // though they are still counted.
        if (seen != 0 || id == ApiCallCompletedId) return;

        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] First callback {id}{(Handlers.ContainsKey(id) ? " (ours)" : "")}.");
    }

    internal static string Summary()
    {
        // Sorted by id, e.g. counts {703:4, 304:1} give "304x1 703x4 fwdResults=2 fwdCallbacks=1".
        return string.Join(" ", SeenCounts.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}x{kv.Value}"))
               + $" fwdResults={_forwardedResults} fwdCallbacks={_forwardedCallbacks}";
    }
}
