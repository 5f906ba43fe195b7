using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SoulstoneCoop;

/// <summary>
/// "Ingrain your mastery": when the game resets the player it holds, every other hero is reset the
/// same way. Local standing heroes are then healed to full. The level-up picks the reset added are
/// queued once per local hero, and the picks that were queued before are kept once.
/// </summary>
internal static class CoopMasteryRitual
{
    /// <summary>
    /// Guards against re-entry. The postfix calls ResetPlayer again for every other hero, which
    /// runs this prefix and postfix too.
    /// </summary>
    static bool _inner;
    static int _oldCathedral;

    static void Info(string msg) => Plugin.Log.LogInfo("[Ritual] " + msg);
    static bool Local(int slot) => !CoopPlayers.IsNetDevice(CoopPlayers.DeviceOf(slot));

    static Il2CppSystem.Collections.Generic.List<PowerUpRequest> Queue()
        => GameManagerUtil.GameplayUIManager?.LevelUpPanel?.PowerUpRequests;

    [HarmonyPrefix, HarmonyPatch(typeof(MasteryGameManager), nameof(MasteryGameManager.ResetPlayer))]
    static void Before()
    {
        if (_inner) return;
        // Counted before the reset adds its own picks, which go after them. After relies on this count.
        _oldCathedral = 0;
        try { _oldCathedral = Queue()?.Count ?? 0; }
        catch { }
    }

    [HarmonyPostfix, HarmonyPatch(typeof(MasteryGameManager), nameof(MasteryGameManager.ResetPlayer))]
    static void After(MasteryGameManager __instance)
    {
        if (_inner || __instance == null) return;
        try
        {
            var entities = GameManagerUtil.PlayerEntities;
            var original = __instance.PlayerEntity;
            if (entities == null || entities.Count < 2 || original == null) return;

            // Picks queued before the reset are kept once; the new ones are split off.
            var queue = Queue();
            var newPicks = new List<PowerUpRequest>();
            var kept = new List<PowerUpRequest>();
            for (int i = 0; queue != null && i < queue.Count; i++)
                (i < _oldCathedral ? kept : newPicks).Add(queue[i]);

            int copies = 0;
            var did = new List<string>();
            _inner = true;
            try
            {
                for (int i = 0; i < entities.Count; i++)
                {
                    var e = entities[i];
                    // Counted before the null and original checks, so every local slot adds a
                    // copy, the original hero's included.
                    if (Local(i)) copies++;
                    if (e == null || e.WasCollected || e.Pointer == original.Pointer) continue;

                    // ResetPlayer acts on PlayerEntity, so it is swapped in for each hero and
                    // restored in finally.
                    __instance.PlayerEntity = e;
                    try { __instance.ResetPlayer(); did.Add($"P{i + 1}{(Local(i) ? "" : " (copy)")}"); }
                    catch (System.Exception ex) { Info($"P{i + 1}: {ex.Message}"); }
                    finally { __instance.PlayerEntity = original; }

                    // Local standing heroes are healed to full after their reset.
                    if (Local(i) && CoopPlayers.IsStanding(e))
                    {
                        try { UnitUtil.ChangeEntityHealth(null, e, float.MaxValue, false, out _, out _, out _); }
                        catch { }
                    }
                }
            }
            finally { _inner = false; __instance.PlayerEntity = original; }

            // Each new pick once per local hero, then the older picks once.
            if (queue != null && copies >= 1)
            {
                // Example: 2 new picks, 3 local heroes and 1 older pick give 2×3 + 1 = 7
                // entries, new picks first. With no local slot the queue is left as the game made
                // it.
                queue.Clear();
                foreach (var p in newPicks) for (int i = 0; i < copies; i++) queue.Add(p);
                foreach (var p in kept) queue.Add(p);
            }
            Info($"also reset: {string.Join(", ", did)}; {newPicks.Count} new pick(s) x {copies} local hero(es), {kept.Count} older pick(s) kept.");
        }
        catch (System.Exception ex) { Info("ritual for everyone: " + ex.Message); }
    }
}
