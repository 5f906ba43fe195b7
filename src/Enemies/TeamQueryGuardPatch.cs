/*
 * Harmony postfix on AIUtil.GetAllEntitiesInSpecificTeam that edits the list the original call has
 * filled. Entities that RemoteProxy or RemoteCaster claim are removed. Removals are counted across
 * calls and logged at most once per 10 seconds of unscaled time.
 */
using System;
using Il2CppInterop.Runtime;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.AI;

using SoulstoneCoop.Net;
using SoulstoneCoop.Skills;

namespace SoulstoneCoop.Enemies;

/// <summary>
/// Enemies search their targets through AIUtil.GetAllEntitiesInSpecificTeam.
/// For queries on the player teams, the postfix removes the stand-ins and the
/// casting decoys from that query's result only. No-op while neither is active.
/// </summary>
[HarmonyPatch(typeof(AIUtil), nameof(AIUtil.GetAllEntitiesInSpecificTeam))]
public static class TeamQueryGuardPatch
{
    private static int _removed;
    /// <summary>
    /// Starting at -100 lets the first removal log at once.
    /// </summary>
    private static float _lastLog = -100f;

    [HarmonyPostfix]
    public static void Postfix(Team team, List<Entity> listToFill)
    {
        try
        {
            // Only teams whose value has bit 0 or 1 set are filtered; a team with value 4 is left
            // untouched.
            if (listToFill == null || ((int)team & 3) == 0) return;
            bool proxies = RemoteProxy.Active;
            bool decoys = RemoteCaster.Active;
            if (!proxies && !decoys) return;
            // Walking backwards lets RemoveAt run without shifting entries that have not been
            // checked yet.
            for (int i = listToFill.Count - 1; i >= 0; i--)
            {
                Entity e = listToFill[i];
                if (e == null) continue;
                bool fake = (proxies && RemoteProxy.IsProxy(e)) || (decoys && RemoteCaster.IsCaster(e));
                if (!fake) continue;
                listToFill.RemoveAt(i);
                _removed++;
            }
            if (_removed > 0 && Time.unscaledTime - _lastLog > 10f)
            {
                _lastLog = Time.unscaledTime;
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][proxy] Kept the stand-ins out of a team query ({team}): " +
                                         $"{_removed} removal(s) since the last log.");
                // The count resets only after a log, so removals between logs add up.
                _removed = 0;
            }
        }
        catch (Exception ex)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] TeamQueryGuardPatch: {ex}");
        }
    }
}
