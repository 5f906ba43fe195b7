/*
 * Transport contract: it is polled, sends raw byte buffers to peers addressed by slot byte, and
 * reports status, last error, ping and silence per slot.
 */
using System.Collections.Generic;
using LiteNetLib;

namespace SoulstoneCoop.Net;

public interface ITransport
{
    /// <summary>Short name for logs and the UI.</summary>
    string Kind { get; }

    bool HasPeer { get; }
    IReadOnlyList<byte> PeerSlots { get; }

    NetStatus Status { get; }
    string? LastError { get; }

    int PingMs(byte slot);
    float SilenceSeconds(byte slot);

    bool WantsStop { get; }

    bool DropRecoverable { get; }

    void Poll();
    void Send(byte slot, byte[] data, int length, DeliveryMethod method);
    void Stop();
}
