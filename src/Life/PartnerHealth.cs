/*
 * Shares each player's health with the others and keeps what it receives for the partner health
 * bar. Tick sends the local player's current health, max health and down/dead flags. A send waits
 * at least MinInterval, then goes out when a value changed, or at the latest after
 * RefreshInterval. OnPacket stores the values in a View keyed by the sender's slot, which Of
 * returns. ResendOwn clears the last-sent values so that the next Tick sends again.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using UnityEngine;

namespace SoulstoneCoop.Life;

// SPEC §8.5: each player sends their own health to the others for the partner health bar.

public static class PartnerHealth
{
    /// <summary>
    /// This one shared instance is returned for every slot without data, so Known is false and
    /// Fraction is 0.
    /// </summary>
    private static readonly View Unknown = new View();
    private static readonly Dictionary<byte, View> Views = new Dictionary<byte, View>();

    /// <summary>
    /// These start values count as changed against any real reading: health is clamped to at least
    /// 0, so it differs from -1 by at least 1. Flags never exceed 3, so they always differ from
    /// 255.
    /// </summary>
    private static float _lastHp = -1f, _lastMax=-1f;
    private static byte _lastFlags = 255;
    private const float MinInterval= 0.2f;     // minimum interval between two sends
    private const float RefreshInterval = 1f;    // transmit something anyways

    /// <summary>
    /// Bit values combined in the flags byte: a player who is both downed and dead sends 3.
    /// </summary>
    private const byte FlagDown =1, FlagDead = 2;
    /// <summary>
    /// Time since the last send, fed with unscaled delta time.
    /// </summary>
    private static float _sinceSend = 0;
     private static bool _hooked;
    private static int _sent, _recv;

    public static View Of(byte slot) => Views.TryGetValue(slot, out var v) ? v : Unknown;
    //================================================  Envio (Update Local)
    public static void Tick(float unscaledDeltaTime)
    {
        try
        {
            if (!NetworkManager.HasPeer || !CoopSession.LocalInRun) return;
            var local = GameState.LocalPlayerEntity;
            var h = local != null ? local._health : null; var stats = local != null ? local._stats : null;
            if (h== null || stats == null) return;
            _sinceSend += unscaledDeltaTime;
            if (_sinceSend < MinInterval) return;

            var hp= Mathf.Max(0f, h.CurrentHealth);
            var max = stats.GetMaxHealth();
            var flags = (byte)((CoopLife.LocalDowned ? FlagDown : 0) | (h.HasBeenKilled ? FlagDead :0));
            // A change below 0.5 does not count: for example, health going from 100 to 99.6 is
            // only sent once a full second has passed.
            bool changed = flags !=_lastFlags || Mathf.Abs(hp - _lastHp) >= 0.5f
                || Mathf.Abs(max - _lastMax) >= 0.5F;
            if (!changed && _sinceSend < RefreshInterval) return;
            var w = new NetDataWriter(); w.Put((byte)PacketType.PartnerHealth);
            w.Put(hp); w.Put(max); w.Put(flags);
            NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
            _sinceSend = 0f; _lastHp = hp; _lastMax = max; _lastFlags = flags; _sent++;
        } catch (System.Exception e) {Plugin.StaticLog.LogError($"[SoulstoneCoop][hpbar] PartnerHealth.Tick: {e.Message}"); }
    }

    // =========================================== Recepcion
    public static void OnPacket(NetDataReader r)
    {
        var hp= r.GetFloat(); 
        var max = r.GetFloat(); 
        var flags= r.GetByte();
        // The slot comes from the router's sender, not from the payload.
        var slot= PacketRouter.From;
        // Packets from slots that are not present are dropped before a View is created.
        if(!Players.IsPresent(slot)) return;
        if (!Views.TryGetValue(slot, out var v)) Views[slot] = v = new View();
        // The log fires once per View. If Left or Reset removes the View, the next packet logs
        // again.
        var first = !v.Known;
        v.Known = true;
        v.Health = hp; v.MaxHealth = max;
        v.Down= (flags & FlagDown) != 0; v.Dead = (flags & FlagDead) != 0;
        _recv++;
        if(first) Plugin.StaticLog.LogInfo($"[SoulstoneCoop][hpbar] First health of slot {slot}: {hp:F0}/{max:F0} down={v.Down} dead={v.Dead}.");
    }

    public sealed class View
    {
        public bool Known;
        public float Health;
        public float MaxHealth;
        public bool Down;
        public bool Dead;
        /// <summary>
        /// Health 50 of 200 gives 0.25. Health above max clamps to 1, and a max of 0 or less gives
        /// 0.
        /// </summary>
        public float Fraction => MaxHealth> 0f? Mathf.Clamp01(Health/ MaxHealth) : 0f;
    }
     
        // A new peer gets our health again at once; a peer that leaves drops its view.
    public static void EnsureHooked()
    {
        // Guards against subscribing the handlers more than once.
        if(_hooked) return; _hooked = true;
        NetworkManager.PeerConnected += (_) => ResendOwn();
        Players.Left += (slot) => {
            Views.Remove(slot);
        };
    }

    public static void Reset(byte slot)
    {
        Views.Remove(slot);
        ResendOwn();
    }

     private static void ResendOwn()
     {
        _lastHp= _lastMax = -1f;
         _lastFlags = 255;
        // Setting this to RefreshInterval passes both the interval and the refresh checks, so the
        // next Tick with a peer, while in the run, sends at once.
        _sinceSend = RefreshInterval;     // Send again as soon as possible.
     }

     internal static string TakeStats()
     {
        var s = $"sent={_sent} recv={_recv}";
        // Reading the counters resets them to zero.
        _sent = _recv = 0;
         return s;
     }
}
