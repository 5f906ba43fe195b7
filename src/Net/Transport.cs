using System;
using System.Collections.Generic;
using LiteNetLib.Utils;

namespace SoulstoneCoop.Net;

/// <summary>
/// Callbacks a connection layer raises. Connections are identified by their slot byte.
/// </summary>
public sealed class TransportCallbacks
{
    /// <summary>A connection completed; the byte is its slot.</summary>
    public Action<byte> Connected = _ => { };

    /// <summary>A connection closed; the byte is its slot.</summary>
    public Action<byte> Disconnected = _ => { };

    /// <summary>(payload, fromSlot) for every inbound data frame.</summary>
    public Action<NetDataReader, byte> Data = (_, _) => { };
}

/// <summary>Slot occupancy for the lobby's clients: slots 1–7, limited to the
/// host's lobby size.</summary>
internal sealed class SlotTable
{
    /// <summary>
    /// Index 0 is never handed out. Entries 1–7 are the client slots.
    /// </summary>
    readonly bool[] _used = new bool[8];
    readonly List<byte> _connected = new();

    /// <summary>Connected slots, ascending.</summary>
    public IReadOnlyList<byte> Connected => _connected;

    /// <summary>A free slot, marked taken, or 255 when the lobby's clients are all seated.</summary>
    public byte Take()
    {
        // Only slots inside the lobby size the host opened.
        int limit = NetworkManager.MaxClients;
        // The loop stops at 7 even when MaxClients is larger. With MaxClients 3, only slots 1, 2
        // and 3 can be taken.
        for (byte s = 1; s <= limit && s < 8; s++)
        {
            if (!_used[s])
            {
                _used[s] = true;
                return s;
            }
        }
        // 255 means no free slot. Callers must check for it before treating the result as a slot.
        return 255;
    }

    /// <summary>True while Take could still succeed under this host's lobby size.</summary>
    public bool HasRoom
    {
        get
        {
            int limit = NetworkManager.MaxClients;
            // Uses the same bounds as Take, so HasRoom is true exactly when Take would return a
            // slot.
            for (int s = 1; s <= limit && s < 8; s++)
                if (!_used[s])
                    return true;
            return false;
        }
    }

    public void MarkConnected(byte slot)
    {
        if (!_connected.Contains(slot))
        {
            _connected.Add(slot);
            // Re-sorting after each add keeps Connected ascending.
            _connected.Sort();
        }
    }

    /// <summary>Frees a slot once its peer is gone, for the next joiner.</summary>
    public void Release(byte slot)
    {
        // Out-of-range values, including the 255 that Take returns, are ignored.
        if (slot >= 8)
            return;
        _used[slot] = false;
        // Frees the slot even if MarkConnected was never called for it.
        _connected.Remove(slot);
    }

    public void Clear()
    {
        Array.Clear(_used);
        _connected.Clear();
    }
}
