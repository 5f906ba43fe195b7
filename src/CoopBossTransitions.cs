using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SoulstoneCoop.Online;
using UnityEngine;

namespace SoulstoneCoop;

/// <summary>Boss phase transitions in online co-op: the host sends each transition a boss
/// starts to the guests, who play it on their copy of that boss. Also tracks the scene steps,
/// camera holds and kill-all actions of the transition casts.</summary>
internal static class CoopBossTransitions
{
    private const float StuckSeconds = 8f;
    private const float HoldAfter = 2f;

    /// <summary>Set a short while ahead at every scene step of a cast.</summary>
    private static float _holdUntil;

    private static readonly System.Collections.Generic.Dictionary<nint, UnityEngine.Vector3> _targets = new();

    private static nint _pulling;
    private static float _pullSince;
    private static nint _targetsFor;
    /// <summary>True while a kill-all action runs.</summary>
    internal static bool KillingAll;

    internal const byte MsgBossPhase = 28;
    private static nint _mirroredBoss;     // the last transition the host played and where
    private static PhaseTransition _mirrored;
    private static float _mirroredAt;

    /// <summary>True for a short while after a scene step of a cast.</summary>
    internal static bool Holding => UnityEngine.Time.unscaledTime < _holdUntil;

    /// <summary>The camera is on a boss from a cast's look-at step until the game hands it
    /// back, at most 20 s.</summary>
    internal static bool CameraHeld => UnityEngine.Time.unscaledTime < _cameraUntil;
    private static float _cameraUntil;

    private static void Info(string msg) => Plugin.Log.LogInfo("[BossPhase] " + msg);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(ChangeSceneAction._DoExecute_d__4), nameof(ChangeSceneAction._DoExecute_d__4.MoveNext))]
    private static void SceneStep()
    {
        // The prefix runs on every resume of the scene step coroutine. The hold therefore lasts
        // through the whole step and for 2 s after its last frame.
        _holdUntil = UnityEngine.Time.unscaledTime + 2f;
    }

    /// <summary>The cast's camera step on the boss: the boss takes the screen for 20 s.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(SetEntityCameraTargetAction._DoExecute_d__7), nameof(SetEntityCameraTargetAction._DoExecute_d__7.MoveNext))]
    private static void CameraToBoss()
    {
        if (!CameraHeld) Info("the boss takes the camera.");
        // Re-extended on every resume, so a long look-at step keeps the hold going.
        _cameraUntil = UnityEngine.Time.unscaledTime + 20f;
    }

    /// <summary>When the reset-camera step has finished, the camera hold ends.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ResetCameraAction._DoExecute_d__6), nameof(ResetCameraAction._DoExecute_d__6.MoveNext))]
    private static void CameraBack(bool __result)
    {
        // MoveNext returns false once the coroutine has finished. Only then does the hold end.
        if (!__result && CameraHeld) { _cameraUntil = 0f; Info("camera back to the players."); }
    }

    /// <summary>When the release-camera-target step has finished, the camera hold ends.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ReleaseEntityCameraTargetAction._DoExecute_d__3), nameof(ReleaseEntityCameraTargetAction._DoExecute_d__3.MoveNext))]
    private static void CameraReleased(bool __result)
    {
        if (!__result && CameraHeld) { _cameraUntil = 0f; Info("camera back to the players."); }
    }

    /// <summary>A kill-all action is running.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(KillAllEntitiesAction._DoExecute_d__3), nameof(KillAllEntitiesAction._DoExecute_d__3.MoveNext))]
    private static void KillAllStarts() => KillingAll = true;

    /// <summary>
    /// Cleared after each MoveNext, so KillingAll is true only while a step of the action executes,
    /// not between frames.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(KillAllEntitiesAction._DoExecute_d__3), nameof(KillAllEntitiesAction._DoExecute_d__3.MoveNext))]
    private static System.Exception KillAllEnds(System.Exception __exception) { KillingAll = false; return __exception; }

    private static string Name(Entity e) { try { int s = CoopPlayers.SlotOf(e); return s >= 0 ? "P" + (s + 1) : e.name; } catch { return "?"; } }

    /// <summary>On the host with guests connected: a boss transition other than the boss's
    /// initial and final phase is sent to the guests by the boss's net id and its index among
    /// the boss's transitions.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PhaseTransition), nameof(PhaseTransition.StartAction))]
    private static void TransitionStarts(PhaseTransition __instance)
    {
        // Only the host sends. With no guest in the session there is nobody to send to.
        if (!OnlineSession.IsHost || OnlineSession.Members.Count < 2) return;
        try
        {
            var boss = __instance.GetComponentInParent<MasteryBossComponent>();
            if (boss == null) return;
            // The initial and final phases are never sent. The final phase reaches guests through
            // PlayFinal when the boss dies.
            if (boss.InitialPhase?.Pointer == __instance.Pointer || boss.FinalPhase?.Pointer == __instance.Pointer) return;
            var entity = boss.GetComponent<Entity>();
            ushort netId = NetEnemies.NetIdOf(entity);
            int index = IndexOf(boss, __instance);
            // A net id of 0 means the boss has no networked counterpart.
            if (netId == 0 || index < 0) return;
            // Layout: byte 0 is the message type, bytes 1–2 hold the net id in BitConverter's byte
            // order, and byte 3 holds the transition index. Receive reads the same layout back.
            var msg = new byte[] { MsgBossPhase, 0, 0, 0 };
            System.BitConverter.TryWriteBytes(new System.Span<byte>(msg, 1, 2), netId);
            msg[3] = (byte)index;
            OnlineSession.SendGuests(msg, true);
            Info($"{entity.name}: transition {index} ('{__instance.name}') starts: sent to the guests.");
        }
        catch (System.Exception ex) { Info("transition to guests: " + ex.Message); }
    }

    /// <summary>On a guest: the host's transition is started on the local copy of the boss,
    /// unless it is missing or has already started here.</summary>
    internal static void Receive(byte[] b)
    {
        if (b.Length < 4) return;
        try
        {
            // Read with BitConverter in the same byte order TransitionStarts wrote it in.
            ushort netId = System.BitConverter.ToUInt16(b, 1);
            int index = b[3];
            var entity = NetEnemies.PuppetEntity(netId);
            var boss = entity != null ? entity.GetComponent<MasteryBossComponent>() : null;
            // Uses the same child search with inactive children included as IndexOf on the host,
            // so the indexes match when both sides have the same hierarchy.
            Il2CppArrayBase<PhaseTransition> phases = boss != null ? boss.GetComponentsInChildren<PhaseTransition>(true) : null;
            if (phases == null || index >= phases.Length)
            {
                Info($"host's boss {netId}: transition {index} not found here.");
                return;
            }
            var transition = phases[index];
            // The default state is taken as "not started". Any other state means the transition
            // already ran here, so it is not started again.
            if (transition.State != default(PhaseTransitionState))
            {
                Info($"{entity.name}: transition {index} already {transition.State} here.");
                return;
            }
            // Transitions can be found while inactive. They are activated first so StartAction
            // runs on a live object.
            if (!transition.gameObject.activeInHierarchy) transition.gameObject.SetActive(true);
            _mirroredBoss = entity.Pointer;
            _mirrored = transition;
            _mirroredAt = UnityEngine.Time.unscaledTime;
            transition.StartAction();
            Info($"{entity.name}: host's transition {index} ('{transition.name}') started here.");
        }
        catch (System.Exception ex) { Info("host's transition: " + ex.Message); }
    }

    /// <summary>The host's boss died: its final transition plays on the local copy if it has
    /// not started yet, and the copy is no longer registered as a boss.</summary>
    internal static bool PlayFinal(Entity e)
    {
        try
        {
            var boss = e.GetComponent<MasteryBossComponent>();
            var final = boss != null ? boss.FinalPhase : null;
            if (final == null || final.State != default(PhaseTransitionState)) return false;
            if (!final.gameObject.activeInHierarchy) final.gameObject.SetActive(true);
            _mirroredBoss = e.Pointer;
            _mirrored = final;
            _mirroredAt = UnityEngine.Time.unscaledTime;
            final.StartAction();
            // A failed deregistration is ignored, because the final transition has already
            // started.
            try { GameManagerUtil.DeregisterBossEntity(e); }
            catch { }
            Info(e.name + ": the host's boss died, its final transition ('" + final.name + "') plays here.");
            return true;
        }
        catch (System.Exception ex)
        {
            Info("final transition: " + ex.Message);
            return false;
        }
    }

    /// <summary>On a guest: true while the host's transition plays on this copy of the boss,
    /// so the host's positions don't drag it out of its scene. A transition still running
    /// StuckSeconds after it started here is taken as stuck, and the copy follows the host
    /// again.</summary>
    internal static bool FrozenCopy(Entity e)
    {
        if (_mirroredBoss == 0 || e == null || e.Pointer != _mirroredBoss) return false;
        try
        {
            bool playing = _mirrored != null && !_mirrored.WasCollected && _mirrored.gameObject.activeInHierarchy;
            if (playing && UnityEngine.Time.unscaledTime - _mirroredAt < StuckSeconds) return true;
            Info(playing
                ? $"{e.name}: transition '{_mirrored.name}' still running after {StuckSeconds:0} s: the copy follows the host again."
                : $"{e.name}: transition over, the copy follows the host again.");
        }
        catch { }
        // Forgotten, so the check costs nothing until the next transition.
        _mirroredBoss = 0;
        _mirrored = null;
        return false;
    }

    private static int IndexOf(MasteryBossComponent boss, PhaseTransition t)
    {
        // Inactive children are included so the index matches the one Receive computes on the
        // guests.
        Il2CppArrayBase<PhaseTransition> phases = boss.GetComponentsInChildren<PhaseTransition>(true);
        for (int i = 0; i < phases.Length; i++)
            if (phases[i].Pointer == t.Pointer) return i;
        return -1;
    }
}
