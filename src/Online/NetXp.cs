using System;
using HarmonyLib;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace SoulstoneCoop.Online;

// XP and soulstone crystals.
//
// In a match a guest's experience comes from the host only: the game's own gains on a guest are skipped
// unless the mod is applying them. What the host sends is measured here and written to the session log.
internal static class NetXp
{
    /// <summary>
    /// First byte of an experience message; a four-byte float follows, five bytes in all.
    /// </summary>
    internal const byte MsgXp = 12;

    // On the host: gains waiting to go out, sent as one message at most every tenth of a second.
    private static float _pending, _nextSend;
    private static bool _applying;

    [HarmonyPatch(typeof(ExperienceComponent), nameof(ExperienceComponent.AddExperience))]
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool GuestOwnXp() => _applying || !OnlineSession.IsGuest || !CoopInput.InMatch();

    // On the host with guests, in a match: what really went into P1's bar waits in _pending for
    // HostTick. A gain another prefix skipped (one SharedXp hands on to P1) is not counted.
    [HarmonyPatch(typeof(ExperienceComponent), nameof(ExperienceComponent.AddExperience))]
    [HarmonyPostfix]
    private static void HostXp(ExperienceComponent __instance, float experienceAmount, bool __runOriginal)
    {
        if (!__runOriginal || experienceAmount <= 0 || !OnlineSession.IsHost || OnlineSession.Members.Count < 2 || !CoopInput.InMatch()) return;
        var mine = GameManagerUtil.PlayerEntity?._experience;
        if (mine == null || __instance == null || mine.Pointer != __instance.Pointer) return;
        _pending += experienceAmount;
    }

    /// <summary>
    /// A negative _measureFrom means no window has started yet; the first measured amount opens
    /// one.
    /// </summary>
    private static float _measureFrom = -1, _measured;

    // Only to answer "is the host's XP bar too slow" from a session log rather than from recollection.
    private static void Measure(float amount, ExperienceComponent xp)
    {
        const float window = 30;
        var now = Time.unscaledTime;
        if (_measureFrom < 0) _measureFrom = now;
        _measured += amount;
        // Reported once a 30 s window has passed. For example, 900 raw over 30 s logs "30/s"; both
        // totals then start over from this moment.
        if (now - _measureFrom < window) return;
        var line = $"XP in {now - _measureFrom:0} s: {_measured:0} raw ({_measured / (now - _measureFrom):0}/s); level {xp.Level}.";
        Plugin.Log.LogInfo("[Online] " + line);
        OnlineLog.Write(line);
        _measured = 0;
        _measureFrom = now;
    }

    internal static void HostTick()
    {
        // Nothing goes out while nothing is pending or before the tenth of a second has passed.
        // Gains made in between add up into the next message.
        if (_pending <= 0 || Time.unscaledTime < _nextSend) return;
        _nextSend = Time.unscaledTime + 0.1f;
        var p = new byte[1 + 4];
        p[0] = MsgXp;
        // Both ends use BitConverter, so the float is in the machine's own byte order.
        BitConverter.TryWriteBytes(new Span<byte>(p, 1, 4), _pending);
        _pending = 0;
        OnlineSession.SendGuests(p, true);
    }

    internal static void Receive(byte[] b)
    {
        // Messages shorter than the id plus the float, and any that arrive outside a match, are
        // dropped.
        if (b.Length < 5 || !CoopInput.InMatch()) return;
        var amount = BitConverter.ToSingle(b, 1);
        var e = GameManagerUtil.PlayerEntity;
        var xp = e != null ? e._experience : null;
        if (xp == null || amount <= 0) return;
        // A received amount is only measured and logged here.
        Measure(amount, xp);
    }

    // ---- crystals (soulstones) ----------------------------------------------------------------------

    // A guest's own pickup gives neither soulstones nor experience; each of the host's pickups goes out
    // to the guests as one message and is replayed there.
    internal const byte MsgLoot = 23;

    private static bool _replaying;
    private static int _lootFailed;
    /// <summary>
    /// Reused by every pickup: it holds the counts only until the next call to SoulstonesOf.
    /// </summary>
    private static readonly int[] _soulstoneOrder = new int[6];

    // Copies the six soulstone counts in message order and returns their total size.
    private static int SoulstonesOf(PlayerProfileCurrencies c, int[] into)
    {
        if (c == null)
        {
            for (var i = 0; i < 6; i++) into[i] = 0;
            return 0;
        }
        into[0] = c.MinorSoulstones;
        into[1] = c.CorruptedSoulstones;
        into[2] = c.VileSoulstones;
        into[3] = c.WickedSoulstones;
        into[4] = c.HatefulSoulstones;
        into[5] = c.RogueSoulstones;
        var total = 0;
        // Absolute values keep opposite counts from cancelling out: 3 and -3 give 6, not 0.
        for (var i = 0; i < 6; i++) total += Math.Abs(into[i]);
        return total;
    }

    // On a guest the pickup is emptied; on a host with guests it is sent out as it is.
    [HarmonyPatch(typeof(LootUtil), nameof(LootUtil.ProcessLoot))]
    [HarmonyPrefix]
    private static void LootPrefix(ref int experience, PlayerProfileCurrencies currencies, Vector3 sourcePosition, bool instant, int experienceInterval)
    {
        try
        {
            // A replay on the guest calls ProcessLoot again, and must pass through without being
            // emptied or sent back out.
            if (_replaying || !OnlineSession.InLobby || !CoopInput.InMatch()) return;
            if (OnlineSession.IsGuest && currencies != null)
            {
                currencies.MinorSoulstones = 0;
                currencies.CorruptedSoulstones = 0;
                currencies.VileSoulstones = 0;
                currencies.WickedSoulstones = 0;
                currencies.HatefulSoulstones = 0;
                currencies.RogueSoulstones = 0;
            }
            // On a guest the counts were just zeroed, so only experience can keep the pickup going
            // past the next line.
            var stones = SoulstonesOf(currencies, _soulstoneOrder);
            if (experience <= 0 && stones == 0) return;
            if (OnlineSession.IsGuest)
            {
                // experience is passed by ref, so zeroing it here leaves the guest's own pickup
                // with no experience.
                experience = 0;
                return;
            }
            if (!OnlineSession.IsHost || OnlineSession.Members.Count < 2) return;
            // Layout: 0 id, 1 experience, 5 interval, 9 instant flag, 10/14/18 position x/y/z, 22
            // to 45 the six soulstone ints (22 + 6 × 4 = 46).
            var p = new byte[46];
            p[0] = MsgLoot;
            BitConverter.TryWriteBytes(new Span<byte>(p, 1, 4), experience);
            BitConverter.TryWriteBytes(new Span<byte>(p, 5, 4), experienceInterval);
            p[9] = (byte)(instant ? 1 : 0);
            BitConverter.TryWriteBytes(new Span<byte>(p, 10, 4), sourcePosition.x);
            BitConverter.TryWriteBytes(new Span<byte>(p, 14, 4), sourcePosition.y);
            BitConverter.TryWriteBytes(new Span<byte>(p, 18, 4), sourcePosition.z);
            for (var i = 0; i < 6; i++)
                BitConverter.TryWriteBytes(new Span<byte>(p, 22 + i * 4, 4), _soulstoneOrder[i]);
            OnlineSession.SendGuests(p, false);
        }
        catch { }
    }

    internal static void ReceiveLoot(byte[] b)
    {
        // 22 bytes reach the end of the position. Replays also wait until NetStart reports a
        // start.
        if (b.Length < 22 || !CoopInput.InMatch() || !NetStart.Started) return;
        // Set before the replay so LootPrefix lets it through; finally clears it even when the
        // replay throws.
        _replaying = true;
        try
        {
            var src = new Vector3(BitConverter.ToSingle(b, 10), BitConverter.ToSingle(b, 14), BitConverter.ToSingle(b, 18));
            // A message too short to carry soulstones replays the pickup without any.
            var received = new PlayerProfileCurrencies();
            if (b.Length >= 46)
            {
                received.MinorSoulstones = BitConverter.ToInt32(b, 22);
                received.CorruptedSoulstones = BitConverter.ToInt32(b, 26);
                received.VileSoulstones = BitConverter.ToInt32(b, 30);
                received.WickedSoulstones = BitConverter.ToInt32(b, 34);
                received.HatefulSoulstones = BitConverter.ToInt32(b, 38);
                received.RogueSoulstones = BitConverter.ToInt32(b, 42);
            }
            // The item and power-up lists are empty, so only experience and soulstones are
            // replayed.
            LootUtil.ProcessLoot(BitConverter.ToInt32(b, 1), 0f, received,
                new List<ItemDropRuntimeData>(), new List<PowerUpRequest>(),
                src, b[9] == 1, BitConverter.ToInt32(b, 5));
        }
        catch (Exception ex)
        {
            // Only the first three failures are logged, so a failing replay cannot flood the log.
            if (_lootFailed++ < 3) Plugin.Log.LogWarning("[Online] host's crystals: " + ex.Message);
        }
        finally { _replaying = false; }
    }

    internal static void Clear() { _pending = 0; }
}
