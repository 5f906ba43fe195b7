/*
 * Tracks which of the eight player slots other players occupy, which slot is the local player's,
 * and announces arrivals and departures through events. Presence is kept in a flag array and a
 * sorted list that change together only in MarkJoined and MarkLeft, which ignore out-of-range,
 * duplicate or own-slot calls.
 */
using System;
using System.Collections.Generic;

namespace SoulstoneCoop.Net;

public static class Players
{
    public const int MaxSlots = 8;
    public const byte HostSlot = 0;
    public const byte NoSlot = 255;
    
    /// <summary>
    /// Starts as the host slot; a client changes it through SetMySlot.
    /// </summary>
    public static byte MySlot { get; private set; } = HostSlot;
    
    static readonly bool[] Present = new bool[MaxSlots];
    static readonly List<byte> OthersList = [];
    static int _welcomeMax;
    
    public static IReadOnlyList<byte> Others => OthersList;
    public static int OtherCount => OthersList.Count;
    public static int Count => OthersList.Count + 1;
    /// <summary>
    /// A client uses the maximum given to SetSessionMax once it is positive; the host, or a client
    /// before that, uses NetworkManager.MaxPlayers.
    /// </summary>
    public static int SessionMax => NetworkManager.Role == NetRole.Client && _welcomeMax > 0
        ? _welcomeMax
        : NetworkManager.MaxPlayers;

    internal static void SetSessionMax(int max) => _welcomeMax = max;
    public static bool IsPresent(byte slot) => slot < MaxSlots && Present[slot];
    public static bool IsValid(byte slot) => slot < MaxSlots;

    internal static void SetMySlot(byte slot)
    {
        if (MySlot == slot) return;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][players] My slot is now {slot}.");
        MySlot = slot;
        // If the new own slot was listed as another player, it is removed with its leave events,
        // so the local player never appears among Others.
        if (slot < MaxSlots && Present[slot]) MarkLeft(slot);
    }

    internal static event Action<byte> Appeared;
    
    public static event Action<byte> Joined;
    
    public static event Action<byte> Left;
    
    internal static void MarkJoined(byte slot)
    {
        if (slot >= MaxSlots || slot == MySlot || Present[slot]) return;
        Present[slot] = true;
        OthersList.Add(slot);
        // Sorting keeps Others in ascending slot order.
        OthersList.Sort();
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][players] Slot {slot} joined ({Count} in the session).");
        // Appeared fires before Joined; on leaving, Left fires before Forgotten.
        Fire(Appeared, slot, nameof(Appeared));
        Fire(Joined, slot, nameof(Joined));
    }
    
    internal static event Action<byte> Forgotten;

    internal static void MarkLeft(byte slot)
    {
        if (slot >= MaxSlots || !Present[slot]) return;
        Present[slot] = false;
        OthersList.Remove(slot);
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][players] Slot {slot} left ({Count} in the session).");
        Fire(Left, slot, nameof(Left));
        Fire(Forgotten, slot, nameof(Forgotten));
    }

    static void Fire(Action<byte> ev, byte slot, string what)
    {
        // Each handler is called on its own, so one that throws is logged and the rest still run;
        // with no handlers the list is empty.
        foreach (var handler in ev?.GetInvocationList() ?? [])
            try
            {
                ((Action<byte>)handler)(slot);
            }
            catch (Exception e)
            {
                Plugin.StaticLog.LogError($"[SoulstoneCoop][players] {what}({slot}) handler: {e}");
            }
    }

    internal static void ClearAll()
    {
        // Walks backwards because MarkLeft removes from the list being walked; each slot fires its
        // leave events.
        for (int i = OthersList.Count - 1; i >= 0; i--) MarkLeft(OthersList[i]);
        MySlot = HostSlot;
    }
}
