namespace SoulstoneCoop.Net;

/// <summary>
/// NetSim send delay. Every frame paid latency SERIALLY - 25 packets a frame at 150 ms queued them
/// up until the send buffer overflowed, so the only workable mode was client-hosted-no-simulation.
/// Here each packet draws its own delay, sits in a time-ordered queue, and goes out when it is due.
/// Client-hosted games work under real latency now.
///
/// Reliable packets honour their delivery method: they can never be dropped, never go out twice,
/// and their order holds - a reliable packet due at T+1 can never leave this machine after one
/// due at T. A dropped reliable costs one round trip (2x the configured latency plus jitter,
/// min 0.2 s), up to three times.
/// </summary>
internal sealed class SimSendQueue
{
    public delegate void SendNow(ulong to, byte[] data, int length, int flags, int channel);

    private struct Item
    {
        public double Due;
        public byte[] Data;
        public int Length;
        public int Flags;
        public int Channel;
        public bool Reliable;
        public ulong To;
    }

    private readonly System.Collections.Generic.List<Item> _queue = new();
    private readonly System.Random _rng = new();
    /// <summary>
    /// Due time of the latest reliable. Every later reliable is held to at least this, across all
    /// destinations and channels.
    /// </summary>
    private double _lastReliableDue;

    public int Queued => _queue.Count;
    public int Dropped { get; private set; }
    public int Retransmits { get; private set; }

    public void Enqueue(ulong to, byte[] data, int length, int flags, int channel, bool reliable)
    {
        double now = NetSim.NowSeconds;

        // Only unreliable packets are lost here. Reliable loss turns into extra delay below.
        if (!reliable && NetSim.LossPercent > 0 && _rng.Next(100) < NetSim.LossPercent)
        {
            Dropped++;
            return; // lost in the simulated air - only unreliable packets go
        }

        double delay = OneWay();

        if (reliable)
        {
            // One round trip, at least 200 ms, per retransmit. Takes effect for THIS packet - the
            // transport layer there is before the packet even goes out
            double rtt = System.Math.Max(0.2, 2.0 * (NetSim.LatencyMs + NetSim.JitterMs) / 1000.0);
            // Each attempt rolls for loss again, so at most three round trips are added. At 150 ms
            // latency and 20 ms jitter a round trip is 0.34 s, so a reliable can arrive up to 1.02
            // s late.
            for (int attempt = 0; attempt < 3 && NetSim.LossPercent > 0 && _rng.Next(100) < NetSim.LossPercent; attempt++)
            {
                delay += rtt;
                Retransmits++;
            }
        }

        double due = now + delay;
        if (reliable)
        {
            // Ordering: this reliable is delivered only after the previous reliable
            if (due < _lastReliableDue) due = _lastReliableDue;
            _lastReliableDue = due;
        }

        // Copied so the caller can reuse its buffer as soon as this returns.
        var item = new Item { Due = due, Data = new byte[length], Length = length, Flags = flags, Channel = channel, Reliable = reliable, To = to };
        System.Buffer.BlockCopy(data, 0, item.Data, 0, length);

        // Due time is almost sorted already - walk back from the end; one loop here, not one loop
        // per millisecond of the simulated delay every frame
        int at = _queue.Count;
        while (at > 0 && _queue[at - 1].Due > due) at--;
        // The walk stops at the first entry not later than this one, so equal due times keep their
        // enqueue order, which the reliable clamp relies on.
        _queue.Insert(at, item);
    }

    public void Pump(SendNow send)
    {
        if (_queue.Count == 0) return;
        double now = NetSim.NowSeconds;
        int i = 0;
        while (i < _queue.Count && _queue[i].Due <= now) i++;
        if (i == 0) return;

        // Taken out before any send, so a send that enqueues again lands in the queue and not in
        // this batch.
        var due = _queue.GetRange(0, i);
        _queue.RemoveRange(0, i);
        foreach (var item in due) send(item.To, item.Data, item.Length, item.Flags, item.Channel);
    }

    /// <summary>
    /// Stop / peer gone: hand anything still in flight to the transport now. Reliable packets must
    /// not be deleted by tearing the transport down under them; unreliable ones may as well die.
    /// Order is preserved because the queue is sorted by due time and the walk keeps that order.
    /// </summary>
    public void FlushReliable(SendNow send)
    {
        // Snapshot and clear before sending, for the same reason as in Pump. Unreliable entries
        // are discarded.
        var all = _queue.ToArray();
        _queue.Clear();
        foreach (var item in all)
            if (item.Reliable) send(item.To, item.Data, item.Length, item.Flags, item.Channel);
    }

    /// <summary>Lifecycle cleanup - the transport under these packets is gone, nothing to send them to.</summary>
    public void Clear() => _queue.Clear();

    private double OneWay()
    {
        double ms = NetSim.LatencyMs;
        // Jitter is uniform within plus or minus JitterMs. 100 ms latency with 30 ms jitter gives
        // 70 to 130 ms, and jitter larger than latency is cut at 0.
        if (NetSim.JitterMs > 0) ms += (_rng.NextDouble() * 2.0 - 1.0) * NetSim.JitterMs;
        return System.Math.Max(0, ms) / 1000.0;
    }
}
