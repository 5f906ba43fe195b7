using HarmonyLib;
using Il2CppInterop.Runtime;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SoulstoneCoop;

/// <summary>
/// Level-up picks in co-op. The host hands each pick to the guest as a queued
/// level-up request and keeps the guests' level and experience bars in sync.
/// </summary>
static class CoopLevelTurns
{
    internal const byte MsgLevelTurn = 29;
    internal const byte MsgLevelState = 30;

    internal static readonly List<(int playerId, int level)> Tracked = new();

    static int _next;

    static int _blocked;

    static void Info(string msg) => Plugin.Log.LogInfo("[Levels] " + msg);

    /// <summary>Drops the level-up request for this level, or the latest
    /// level-up request when none matches.</summary>
    static void RemoveRequest(int level)
    {
        var q = GameManagerUtil.GameplayUIManager?.LevelUpPanel?.PowerUpRequests;
        if (q is null) return;

        int first = -1;
        // Scans from the end, so the first level-up request seen is the latest one and is kept as
        // the fallback if no request has this level.
        for (int i = q.Count - 1; i >= 0; i--)
        {
            if (q[i].SpecialSource != PowerUpSpecialSource.Levelup) continue;
            if (first < 0) first = i;
            if (q[i].PlayerLevel != level) continue;
            q.RemoveAt(i);
            return;
        }
        if (first >= 0) q.RemoveAt(first);
    }

    // --- guest side ---

    /// <summary>The host handed me a level-up pick: queue a level-up request
    /// for it.</summary>
    internal static void ReceiveTurn(byte[] b)
    {
        // Byte 0 is the message type and the level is an Int32 at offset 1, so anything shorter
        // than 5 bytes is ignored.
        if (b.Length < 5 || !CoopInput.InMatch()) return;
        try
        {
            int level = BitConverter.ToInt32(b, 1);

            var q = GameManagerUtil.GameplayUIManager?.LevelUpPanel?.PowerUpRequests;
            if (q is null) return;

            q.Add(new PowerUpRequest
            {
                PlayerLevel = level,
                SpecialSource = PowerUpSpecialSource.Levelup,
                CanBeLocked = true,
                CanBeBanished = true,
            });
            Info($"the host gave me level {level}: my pick.");
        }
        catch (Exception e) { Info("my level: " + e.Message); }
    }

    static int _sentLevel = -1;
    static float _sentXp = -1f;
    static float _nextState;

    /// <summary>Sends the host's level, experience and requirement to the guests
    /// a few times a second, whenever they change.</summary>
    internal static void HostTick()
    {
        // Runs at most every 0.25 s of unscaled time, so a changed time scale does not slow it,
        // and only when at least one guest is present.
        if (Time.unscaledTime < _nextState || Online.OnlineSession.Members.Count < 2) return;
        _nextState = Time.unscaledTime + 0.25f;
        try
        {
            var players = GameManagerUtil.PlayerEntities;
            var xp = players is not null && players.Count > 0 && players[0] != null
                ? players[0]._experience : null;
            if (xp == null) return;
            xp.GetLevelExperienceAndRequirement(out int level, out float cur, out float need);
            // Changes of less than 0.5 experience at the same level are not worth a send. A level
            // change always goes out.
            if (level == _sentLevel && Mathf.Abs(cur - _sentXp) < 0.5f) return;
            // Each level reached since the last send is the next player's pick. The match's first
            // send only sets where the levels start.
            if (_sentLevel >= 0)
                for (int l = _sentLevel + 1; l <= level; l++) HandTurn(l);
            _sentLevel = level; _sentXp = cur;

            // The layout is type, then level (Int32) at 1, current experience (Single) at 5 and
            // requirement (Single) at 9.
            var b = new byte[13];
            b[0] = MsgLevelState;
            BitConverter.TryWriteBytes(b.AsSpan(1, 4), level);
            BitConverter.TryWriteBytes(b.AsSpan(5, 4), cur);
            BitConverter.TryWriteBytes(b.AsSpan(9, 4), need);
            Online.OnlineSession.SendGuests(b, false);
        }
        catch { }
    }

    internal static void ReceiveState(byte[] b)
    {
        // Needs the full 13-byte layout that HostTick writes.
        if (b.Length < 13 || !CoopInput.InMatch()) return;
        try
        {
            var xp = GameManagerUtil.PlayerEntity?._experience;
            if (xp == null) return;
            xp.SetLevelAndExperience(BitConverter.ToInt32(b, 1), BitConverter.ToSingle(b, 5), BitConverter.ToSingle(b, 9));
        }
        catch { }
    }

    // --- host side ---

    /// <summary>A level the host reached is the pick of the next player in turn. A guest's is sent
    /// to him and taken out of the host's queue; a local player's is tracked, so CoopLevelUp gives
    /// him the request of that level.</summary>
    static void HandTurn(int level)
    {
        var players = GameManagerUtil.PlayerEntities;
        if (players is null || players.Count == 0) return;
        int slot = _next++ % players.Count;
        if (CoopPlayers.NetPeer.TryGetValue(CoopPlayers.DeviceOf(slot), out ulong peer))
        {
            // The layout ReceiveTurn reads: type, then the level (Int32) at 1.
            var b = new byte[5];
            b[0] = MsgLevelTurn;
            BitConverter.TryWriteBytes(b.AsSpan(1, 4), level);
            Online.OnlineSession.SendTo(peer, b, true);
            RemoveRequest(level);
            Info($"level {level}: P{slot + 1}'s pick, handed to {Online.OnlineSession.Name(peer)}.");
        }
        else
        {
            Tracked.Add((slot, level));
            Info($"level {level}: P{slot + 1}'s pick.");
        }
    }

    [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.StartMatch))]
    [HarmonyPostfix]
    static void NewMatch()
    {
        // Nothing from the last match is still owed.
        Tracked.Clear();
        _next = 0;
        // With the last sent values cleared, the first tick of the new match always sends, even if
        // the level and experience match the previous match.
        _sentLevel = -1; _sentXp = -1f;
    }

}
