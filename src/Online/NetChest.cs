/*
 * Keeps guarded reward chests matched between host and guests through Harmony patches on the
 * game's own methods. On the host, each Setup gives the chest the next number and sends a 20-byte
 * message, and its removal sends a 4-byte one. On a guest, Receive queues the host's spot and
 * starts the spawner's coroutine. While that coroutine runs, its MoveNext is wrapped so the
 * spawner counts as active, and the Setup that follows takes the front of the queue. Copies match
 * host numbers only as long as guest spawns finish in the order their messages came in.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SoulstoneCoop.Online;

// Guarded reward chests in online play. The host numbers each one that is set up in a match and
// sends its spot and heading to the guests. A guest has its spawner make one and moves it there.
// When the host's chest is removed, the guest's copy is removed too.

internal static class NetChest
{
    /// <summary>
    /// Byte 0 of both message kinds; byte 1 holds KindMade or KindGone.
    /// </summary>
    internal const byte MsgChest = 35;
    private const byte KindMade = 0;
    private const byte KindGone = 1;

    // Host: the number of each of its chests, by pointer.
    private static readonly Dictionary<nint, ushort> _hostIds = new();
    // Guest: the host's chests that wait for their spawned copy's Setup.
    private static readonly Queue<(ushort Id, Vector3 Pos, float Heading)> _pending = new();
    // Copies made here, by the host's number, so a report of their going takes the right one away, once.
    private static readonly Dictionary<ushort, InteractableGuardedRewardObject> _copies = new();
    /// <summary>
    /// Last number given out; NewMatch sets it to 0, so the first chest of a match is #1.
    /// </summary>
    private static ushort _next;
    /// <summary>
    /// One slot shared by the prefix and finalizer of a single MoveNext step: the flag the
    /// finalizer puts back.
    /// </summary>
    private static bool _wasActive;

    [HarmonyPostfix, HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.StartMatch))]
    private static void NewMatch()
    {
        // Pointers, numbers and queued spots from an earlier match would otherwise pair with the
        // new match's chests.
        _hostIds.Clear();
        _next = 0;
        _pending.Clear();
        _copies.Clear();
    }

    // Host: numbers the chest and sends it to the guests. Guest: moves the spawned copy to the host's spot.
    [HarmonyPostfix, HarmonyPatch(typeof(InteractableGuardedRewardObject), nameof(InteractableGuardedRewardObject.Setup))]
    private static void SetUp(InteractableGuardedRewardObject __instance)
    {
        try
        {
            if (!OnlineSession.InLobby || !CoopInput.InMatch() || __instance == null) return;
            var t = __instance.transform;

            if (OnlineSession.IsHost)
            {
                // No number is stored here, so Removed later finds nothing for this chest and
                // sends nothing.
                if (OnlineSession.Members.Count < 2) return; // alone: nobody to send to
                ushort id = _next = (ushort)(_next + 1);
                _hostIds[__instance.Pointer] = id;
                // Layout: 0 type, 1 kind, 2-3 number, 4-15 position x, y, z as floats, 16-19
                // heading in degrees. Receive reads it back at the same offsets.
                var m = new byte[20];
                m[0] = MsgChest; m[1] = KindMade;
                BitConverter.TryWriteBytes(new Span<byte>(m, 2, 2), id);
                var p = t.position;
                BitConverter.TryWriteBytes(new Span<byte>(m, 4, 4), p.x);
                BitConverter.TryWriteBytes(new Span<byte>(m, 8, 4), p.y);
                BitConverter.TryWriteBytes(new Span<byte>(m, 12, 4), p.z);
                BitConverter.TryWriteBytes(new Span<byte>(m, 16, 4), t.eulerAngles.y);
                OnlineSession.SendGuests(m, true);
                Plugin.Log.LogInfo($"[Online] guarded reward #{id} '{__instance.name}' at {p.x:0},{p.z:0}: sent to the guests.");
            }
            else // guest: place the chest spawned for the host's one
            {
                // With nothing queued, the guest's own chests keep the spot the game gave them.
                if (!OnlineSession.IsGuest || _pending.Count == 0) return;
                // First in, first out: the oldest host chest goes to the first copy that is set
                // up.
                var (id, pos, heading) = _pending.Dequeue();
                // Only the heading around y is kept; tilt on x and z becomes zero.
                t.SetPositionAndRotation(pos, Quaternion.Euler(0f, heading, 0f));
                _copies[id] = __instance;
                Plugin.Log.LogInfo($"[Online] host's guarded reward #{id} '{__instance.name}' made here at {pos.x:0},{pos.z:0}.");
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[Online] guarded reward: " + ex.Message); }
    }

    // Host: tells the guests when one of its numbered chests is removed.
    [HarmonyPostfix, HarmonyPatch(typeof(InteractableRewardObject), nameof(InteractableRewardObject.RemoveRewardObject))]
    private static void Removed(InteractableRewardObject __instance)
    {
        try
        {
            // The entry is removed before sending, so a second call for the same pointer sends
            // nothing.
            if (!OnlineSession.IsHost || __instance == null || !_hostIds.TryGetValue(__instance.Pointer, out ushort id)) return;
            _hostIds.Remove(__instance.Pointer);
            var m = new byte[4];
            m[0] = MsgChest; m[1] = KindGone;
            BitConverter.TryWriteBytes(new Span<byte>(m, 2, 2), id);
            OnlineSession.SendGuests(m, true);
            Plugin.Log.LogInfo($"[Online] guarded reward #{id} done: sent to the guests.");
        }
        catch { }
    }

    // Guest: the spawner may be inactive here, so it is switched on while it spawns a host's chest.
    [HarmonyPrefix, HarmonyPatch(typeof(GameManagerInteractableGuardedRewardSpawnerComponent._SpawnReward_d__16), nameof(GameManagerInteractableGuardedRewardSpawnerComponent._SpawnReward_d__16.MoveNext))]
    private static void ActiveForHostsReward(GameManagerInteractableGuardedRewardSpawnerComponent._SpawnReward_d__16 __instance,
        out GameManagerInteractableGuardedRewardSpawnerComponent __state)
    {
        // Null tells the finalizer there is nothing to put back.
        __state = null;
        // Outside a pending host chest, the spawner's steps run as the game has them.
        if (!OnlineSession.IsGuest || _pending.Count == 0) return;
        try
        {
            var s = __instance.__4__this;
            if (s == null) return;
            _wasActive = s._isActive;
            s._isActive = true;
            __state = s;
        }
        catch { }
    }

    // Puts the spawner's active flag back, also when the step threw.
    [HarmonyFinalizer, HarmonyPatch(typeof(GameManagerInteractableGuardedRewardSpawnerComponent._SpawnReward_d__16), nameof(GameManagerInteractableGuardedRewardSpawnerComponent._SpawnReward_d__16.MoveNext))]
    private static Exception ActiveBack(Exception __exception,
        GameManagerInteractableGuardedRewardSpawnerComponent __state)
    {
        // Returning the exception unchanged lets it go on as before; null means the step went
        // through.
        if (__state != null) { try { __state._isActive = _wasActive; } catch { } }
        return __exception;
    }

    // Guests spawn no guardians for guarded rewards in online play.
    [HarmonyPrefix, HarmonyPatch(typeof(InteractableGuardedRewardObject), nameof(InteractableGuardedRewardObject.TrySpawnGuardians))]
    private static bool NoGuardiansOnGuest() => !OnlineSession.IsGuest || !OnlineSession.InLobby;

    // The host's making and removal, as they come in.
    internal static void Receive(ulong from, byte[] b)
    {
        // Four bytes are the least that holds the number, which both kinds carry at offsets 2-3.
        if (!OnlineSession.IsGuest || b.Length < 4 || !CoopInput.InMatch()) return;
        ushort id = BitConverter.ToUInt16(b, 2);
        try
        {
            // A made message shorter than 20 bytes falls through to the gone check and so does
            // nothing.
            if (b[1] == KindMade && b.Length >= 20)
            {
                var pos = new Vector3(BitConverter.ToSingle(b, 4), BitConverter.ToSingle(b, 8), BitConverter.ToSingle(b, 12));
                var spawner = UnityEngine.Object.FindObjectOfType<GameManagerInteractableGuardedRewardSpawnerComponent>();
                // FindObjectOfType skips inactive spawners: take one from a loaded scene instead.
                if (spawner == null) foreach (var s in Resources.FindObjectsOfTypeAll<GameManagerInteractableGuardedRewardSpawnerComponent>())
                    if (s != null && s.gameObject.scene.IsValid()) { spawner = s; break; }
                if (spawner == null)
                {
                    Plugin.Log.LogInfo($"[Online] host's guarded reward #{id}: no spawner on this map here.");
                    return;
                }
                // Queued before the coroutine starts, since its first step may run inside
                // StartCoroutine and already needs the queue filled.
                _pending.Enqueue((id, pos, BitConverter.ToSingle(b, 16)));
                spawner.StartCoroutine(spawner.SpawnReward(false));
                Plugin.Log.LogInfo($"[Online] host's guarded reward #{id}: being made here (spawner active {spawner._isActive}, will be on for it).");
                return;
            }
            // Taking the copy out of the map means a repeated gone message finds nothing.
            if (b[1] == KindGone && _copies.TryGetValue(id, out var copy))
            {
                _copies.Remove(id);
                // A copy already collected or switched off is only forgotten, not removed again.
                if (copy != null && !copy.WasCollected && copy.gameObject.activeInHierarchy) copy.RemoveRewardObject();
                Plugin.Log.LogInfo($"[Online] host's guarded reward #{id} done: removed here.");
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[Online] host's guarded reward #{id}: {ex.Message}"); }
    }
}
