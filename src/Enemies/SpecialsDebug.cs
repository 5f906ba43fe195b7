/*
 * Debug hotkeys that run only while a network role is set. Tick is polled each frame and acts on
 * the press edge of F7 and F8, kept across frames in _prevF7 and _prevF8. On the host, F7 runs
 * SpawnSpecials and F8 runs ForceBoss; any other window only logs a warning. SpawnSpecials places
 * a void presence, void hunters, a mineral and a despair pillar on ring slots around the local
 * player. Where a game manager component is ready, it spawns through that component; otherwise
 * SpawnManual or SpawnPillarManual instantiates the prefab itself. Each spawn runs inside Try, so
 * one failure does not stop the others.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

using SoulstoneCoop;
using SoulstoneCoop.Net;

namespace SoulstoneCoop.Enemies;

/// <summary>
/// Host-only debug hotkeys. F7 spawns the specials near the host, through the
/// game's own managers where they are available. F8 forces the boss.
/// </summary>
public static class SpecialsDebug
{
    // F8: complete the stage's kill objective through the game's own count, so the
    // boss spawn uses the same condition as real play.
    internal static void ForceBoss()
    {
        // Either the game data or its manager may be missing, and a null either way leads to the
        // warning branch below.
        SurvivorsGameManager sgm = GameManagerUtil.GameData?.SurvivorsGameManager;
        Il2CppSystem.Collections.Generic.List<EliminateEnemiesNonCumulativeObjective> objs =
            sgm != null ? sgm.ProgressObjectives : null;
        // When the list itself is null, the log shows -1 as the objective count.
        if (objs == null || objs.Count == 0 || GameManagerUtil.GameStats == null)
        {
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][debug] F8: no kill objective to complete " +
                                        $"(objectives={(objs != null ? objs.Count : -1)}).");
            return;
        }
        EliminateEnemiesNonCumulativeObjective obj = objs[0];
        // Only the first objective is used. With Total 500 and Current 320, need is 180; with
        // Current at 510, Max still adds 1 kill.
        int need = Math.Max(1, obj.Total - obj.Current);
        // Only the global kill counter changes here; the objective's own fields are not written.
        GameManagerUtil.GameStats.EnemiesKilled += need;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][debug] F8: kill objective {obj.Current}/{obj.Total} -> " +
                                 $"+{need} kills; the game spawns the boss.");
    }

    /// <summary>
    /// Returns at once when offline or when no keyboard exists, so the previous-key flags are not
    /// updated in that state.
    /// </summary>
    public static void Tick(float unscaledDeltaTime)
    {
        if (NetworkManager.Role == NetRole.None) return;
        var kb = Keyboard.current;
        if (kb == null) return;
        bool f7 = kb.f7Key.isPressed;
        bool f8 = kb.f8Key.isPressed;
        // Non-host windows still track key state, so holding a key logs the warning only once per
        // press.
        if (!CoopRole.IsHostSide)
        {
            if ((f7 && !_prevF7) || (f8 && !_prevF8))
                Plugin.StaticLog.LogWarning("[SoulstoneCoop][debug] F7/F8 only work in the HOST window.");
            _prevF7 = f7; _prevF8 = f8;
            return;
        }
        // Hotkey errors are logged and go no further, and the flags below are updated anyway, so a
        // throwing action is not retried each frame while the key is held.
        try
        {
            if (f7 && !_prevF7) SpawnSpecials();
            if (f8 && !_prevF8) ForceBoss();
        }
        catch (Exception ex) { Plugin.StaticLog.LogError($"[SoulstoneCoop][debug] Hotkey: {ex}"); }
        _prevF7 = f7;
        _prevF8 = f8;
    }

    /// <summary>
    /// Key states from the previous Tick. A press acts once, on the frame it goes from up to down.
    /// </summary>
    private static bool _prevF7, _prevF8;

    private static void SpawnSpecials()
    {
        Entity player = GameState.LocalPlayerEntity;
        GameData data = GameManagerUtil.GameData;
        if (player == null || data == null) return;

        Vector3 basePos = player.transform.position;
        // A tier of 0 or below is raised to 1.
        int tier = Math.Max(1, data.Tier);
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][debug] F7: spawning specials near the host (tier {tier}).");

        // void presence
        Try("VoidPresence", () =>
        {
            // Slot 0 lies 9 units along +x from the player, before it is snapped to the navmesh.
            SpawnManual("Creeps/VoidPresence-Survivors", Near(basePos, 0), true);
        });

        // Find the three managers among the game's own components.
        GameManagerVoidHunterComponent hunters = null;
        // Each local keeps the first component that casts to its type; TryCast yields null on a
        // mismatch, so the local stays null until a match is found.
        GameManagerMineralSpawnComponent minerals = null;
        GameManagerPillarsOfDespairComponent pillars = null;
        var comps = data.GameManagerComponents;
        if (comps != null)
            for (int i = 0; i < comps.Count; i++)
            {
                var c = comps[i];
                if (c == null) continue;
                if (hunters == null) hunters = c.TryCast<GameManagerVoidHunterComponent>();
                if (minerals == null) minerals = c.TryCast<GameManagerMineralSpawnComponent>();
                if (pillars == null) pillars = c.TryCast<GameManagerPillarsOfDespairComponent>();
            }

        // void hunters: by the game's own call, else directly.
        Try("void hunters", () =>
        {
            // The game's spawn runs only when it has candidate hunters and affix data; otherwise
            // the prefab path below is used.
            if (hunters != null && hunters._possibleVoidHunters != null
                && hunters._possibleVoidHunters.Count > 0 && hunters._affixGameplayData != null)
            {
                // The game's own call picks the position, so Near is not used on this path.
                hunters.SpawnVoidHunter();
                return;
            }
            var list = Global.VoidHunterPrefabs?.VoidHunterPrefabs;
            if (list == null) throw new Exception("no Global.VoidHunterPrefabs");
            for (int i = 0; i < list.Length; i++)
            {
                var ft = list[i];
                // Only the first entry that is active and has addresses is spawned. If none
                // qualifies, nothing spawns and Try still logs "ok".
                if (ft == null || !ft.Active || ft.PrefabAddresses == null) continue;
                var names = ft.PrefabAddresses;
                for (int j = 0; j < names.Length; j++)
                    SpawnManual("Creeps/" + names[j], Near(basePos, 1 + j), true);
                return;
            }
        });

        // mineral
        Try("mineral", () =>
        {
            // The fallback ore is spawned as a non-elite.
            if (minerals != null && minerals._mineralPrefabReferences != null)
                minerals.SpawnMineral(tier);
            else
                SpawnManual("Minerals/CommonCopper-Ore", Near(basePos, 4), false);
        });

        // despair pillar
        Try("pillar", () =>
        {
            // The manager path also uses slot 5, so the pillar lands in the same place either way.
            if (pillars != null && pillars._pillarPrefabs != null && pillars._pillarPrefabs.Length > 0)
                pillars.SpawnPillar(tier, 1, Near(basePos, 5));
            else
                SpawnPillarManual("Pillars/Pillar-Chaos-Survivors", Near(basePos, 5), tier);
        });
    }

    /// <summary>
    /// "ok" is logged only when the action returns without throwing; a failure logs just the
    /// exception message.
    /// </summary>
    private static void Try(string what, Action a)
    {
        try { a(); Plugin.StaticLog.LogInfo($"[SoulstoneCoop][debug] F7: {what} ok."); }
        catch (Exception ex) { Plugin.StaticLog.LogError($"[SoulstoneCoop][debug] F7: {what} failed: {ex.Message}"); }
    }

    /// <summary>
    /// Slots lie 60° apart on a circle of radius 9, six per turn. Slot 1 is at 60°, an offset of
    /// about (4.5, 0, 7.79). The point is then moved to the nearest navmesh position within 10
    /// units, or left as it is if none is found.
    /// </summary>
    private static Vector3 Near(Vector3 basePos, int slot)
    {
        float a = slot * 60f * Mathf.Deg2Rad;
        var p = basePos + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 9f;
        if (NavMesh.SamplePosition(p, out NavMeshHit hit, 10f, NavMesh.AllAreas)) p = hit.position;
        return p;
    }

    /// <summary>Fallback path: instantiate the prefab directly.</summary>
    internal static Entity SpawnManual(string path, Vector3 pos, bool elite)
    {
        // A missing prefab throws, and Try turns that into a logged failure.
        Entity prefab = ResourcesUtil.Load<Entity>(path)
                        ?? throw new Exception("no prefab at '" + path + "'");
        ResourcesUtil.GetPrefabInstance<Entity>(prefab, pos, Quaternion.identity, out Entity inst);
        if (inst == null) throw new Exception("GetPrefabInstance returned null");
        // The order matters: stats come from the prefab with multipliers at one, generic scaling
        // applies on top, Setup runs, and the health bar is requested last.
        PrepareStats(inst, prefab);
        UnitUtil.ApplyGenericEnemyScaling(inst, elite, true, true, true);
        UnitUtil.ApplyGenericGameModeEnemyScaling(inst);
        inst.Setup();
        RequestHealthBar(inst, elite);
        return inst;
    }

    private static void SpawnPillarManual(string path, Vector3 pos, int tier)
    {
        Entity prefab = ResourcesUtil.Load<Entity>(path)
                        ?? throw new Exception("no prefab at '" + path + "'");
        ResourcesUtil.GetPrefabInstance<Entity>(prefab, pos, Quaternion.identity, out Entity inst);
        if (inst == null) throw new Exception("GetPrefabInstance returned null");
        // The prefab must carry a BasePillar, or the spawn fails.
        var pillar = inst.GetComponent<BasePillar>();
        if (pillar == null) throw new Exception("no BasePillar");
        PrepareStats(inst, prefab);
        // The pillar gets an empty Transform array, the current tier and a fixed 1.
        pillar.Setup(new Il2CppReferenceArray<Transform>(0), tier, 1);
        // Setup runs only if the pillar's own setup has not already set up the entity.
        if (!inst.HasBeenSetUp) inst.Setup();
        // A manually spawned pillar always gets the elite health bar.
        RequestHealthBar(inst, true);
    }

    /// <summary>
    /// CacheReferences runs first so _stats is filled in. The copy happens only when both the
    /// instance and the prefab have stats, and the multiplier reset only needs the instance's.
    /// </summary>
    private static void PrepareStats(Entity inst, Entity prefab)
    {
        inst.CacheReferences();
        StatsComponent _st = inst._stats;
        if (_st?.Stats != null && prefab._stats?.Stats != null) _st.Stats.CopyStats(prefab._stats.Stats);
        if (_st?.MultiplicativeStats != null) _st.MultiplicativeStats.SetToOne();
    }

    private static void RequestHealthBar(Entity e, bool elite)
    {
        // An entity without a team component is treated as a monster.
        Team team = e._team != null ? e._team.Team : Team.MONSTER;
        OverheadHealthBarPanelManager.RequestHealthBar(
            UnitUtil.GetTargetTransform(e, PlaceholderType.PROGRESS_BAR_ENTITY), Vector3.zero, e.Health,
            e.AbnormalStatus, e.BuffStatus, e.Ragdoll, e.Stunnable, team, elite);
    }
}
