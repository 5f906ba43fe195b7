using System;
using System.Collections.Generic;
using BepInEx.Logging;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using UnityEngine;

namespace SoulstoneCoop.Life;

/// <summary>
/// Level, XP fraction and revive count of the local player, sent to the peers, and the last reading received from each ally.
/// Sent at most every MinInterval when something changed, and every RefreshInterval regardless (which repairs a dropped message).
/// An ally is unknown until their first reading arrives - never a guessed zero.
/// </summary>
public static class PartyStatus
{
    /// <summary>What we know of an ally. Known = at least one reading has arrived.</summary>
    public sealed class View { public bool Known; public int Level; public float Xp; public int Revives; }
    /// <summary>
    /// Shared by every slot without a reading; it must stay unmodified, or all unknown allies would
    /// show its values.
    /// </summary>
    private static readonly View Unknown = new();
    private static readonly Dictionary<byte, View> Views = new();

    private const float MinInterval = 0.25f;    // not repeat every display frame
    private const float RefreshInterval = 2f;   // repairs a dropped change

    private static float _sinceSend;
    /// <summary>
    /// -1 means nothing sent yet. _lastXp holds the wire byte (0..255), not the fraction.
    /// </summary>
    private static int _lastLevel = -1, _lastXp = -1, _lastRevives = -1, _sent, _recv;
    private static bool _hooked;

    public static View Of(byte slot) => Views.TryGetValue(slot, out var v) ? v : Unknown;

    public static void EnsureHooked()
    {
        // Subscribes only once, however often it is called.
        if (_hooked) return;
        _hooked = true;
        // A (re)connected peer learns our status at once instead of waiting for the next change.
        NetworkManager.PeerConnected += _ => ResendOwn();
        // A slot that is left forgets its reading: a replacement starts unknown.
        Players.Left += slot => Views.Remove(slot);
    }

    /// <summary>Ally left: their last reading describes a character that is gone.</summary>
    public static void Reset(byte slot)
    {
        Views.Remove(slot);
        ResendOwn();
    }

    private static void ResendOwn()
    {
        // Unknown sentinels, so the next Tick sends even an all-zero start.
        _lastLevel = _lastXp = _lastRevives = -1;
        // Reaching RefreshInterval passes both the MinInterval and the refresh check.
        _sinceSend = RefreshInterval; // the next Tick sends at once
    }

    /// <summary>What the Character Panel would show right now; xp 0..1.</summary>
    internal static bool ReadLocal(out int level, out float xp, out int revives)
    {
        level = 0; xp = 0; revives = 0;
        Entity e = GameState.LocalPlayerEntity;
        ExperienceComponent ex = e != null ? e._experience : null;
        if (ex == null) return false;
        level = ex.Level;
        float need = ex._requiredExperience;
        // Without a positive requirement the fraction is 0; otherwise it is clamped to 0..1.
        xp = need > 0f ? Mathf.Clamp01(ex._experience / need) : 0f;
        InventoryData inv = e._inventory != null ? e._inventory.InventoryData : null;
        revives = inv != null ? Mathf.Max(0, inv.DeathGuards) : 0;
        return true;
    }

    public static void Tick(float unscaledDeltaTime)
    {
        try
        {
            // Returning before the add pauses the timer while alone or outside a run.
            if (!NetworkManager.HasPeer || !CoopSession.LocalInRun) return;
            _sinceSend += unscaledDeltaTime;
            if (_sinceSend < MinInterval) return;
            if (!ReadLocal(out int level, out float xp, out int revives)) return;
            // Fraction to one byte: 0.4 gives 102.
            int xpByte = Mathf.RoundToInt(xp * 255f);
            // An XP move under 3 steps (about 1.2%) is no change; it goes out with the next
            // refresh.
            bool changed = level != _lastLevel || revives != _lastRevives || Mathf.Abs(xpByte - _lastXp) >= 3;
            if (!changed && _sinceSend < RefreshInterval) return;
            NetDataWriter w = new NetDataWriter();
            w.Put((byte)129);
            // Clamped to the width of each wire field.
            w.Put((ushort)Mathf.Clamp(level, 0, ushort.MaxValue));
            w.Put((byte)xpByte);
            w.Put((byte)Mathf.Clamp(revives, 0, 255));
            NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
            _sinceSend = 0f;
            // Recorded only once sent, so comparisons run against what the peers last got.
            _lastLevel = level; _lastXp = xpByte; _lastRevives = revives;
            _sent++;
        }
        catch (Exception ex) { Plugin.StaticLog.LogError($"[SoulstoneCoop][party] PartyStatus.Tick: {ex.Message}"); }
    }

    public static void OnPacket(NetDataReader r)
    {
        // Field order must match the writes in Tick: level, xp byte, revives.
        int level = r.GetUShort();
        float xp = r.GetByte() / 255f;
        int revives = r.GetByte();
        byte from = PacketRouter.From;
        // A late packet from a slot that left is dropped instead of re-creating its view.
        if (!Players.IsPresent(from)) return;
        // Keyed by the sender's slot.
        if (!Views.TryGetValue(from, out View v)) Views[from] = v = new View();
        bool first = !v.Known;
        v.Known = true;
        v.Level = level; v.Xp = xp; v.Revives = revives;
        _recv++;
        // Only the first reading of a slot is logged: the periodic refresh would be noise.
        if (first) Plugin.StaticLog.LogInfo($"[SoulstoneCoop][party] First status of slot {from}: level {level} xp {xp:P0} revives {revives}.");
    }

    /// <summary>Test diagnostic: counters since the last call, then cleared.</summary>
    internal static string TakeStats()
    {
        string s = $"sent={_sent} recv={_recv}";
        _sent = _recv = 0;
        return s;
    }
}
