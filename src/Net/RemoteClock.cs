using UnityEngine;

namespace SoulstoneCoop.Net;

/// <summary>
/// Maps a peer's <see cref="NetworkManager.ClockMs"/> onto our own timeline, so frames timed on the
/// sender's clock can be placed against local time.
/// <para>
/// Books offset = localNow - remoteNow over arrivals and keeps the smallest. Taking the minimum instead
/// of a plain mean matters: delay only ever adds to the unknown term, so every arrival is an upper
/// bound on the offset. The small rise per sample lets the estimate follow a genuine drift.
/// </para>
/// </summary>
public sealed class RemoteClock
{
    private const double RisePerSample = 0.02;    // 2% toward each larger sample: tracks slow drift inside one link.
    private double _offset;
    private double _lastRemote;
    private bool _has;

    public void Reset() => _has = false;

    public double ToLocal(uint remoteMs, double localNow)
    {
        var remoteSec = remoteMs / 1000.0;
        // A jump back, or far ahead, means a new link whose clock starts near zero: letting the old,
        // larger offset ride would shift every fresh frame into the past until it rises again.
        if (_has && (remoteSec < _lastRemote - 5.0 || remoteSec > _lastRemote + 600.0)) _has = false;
        _lastRemote = remoteSec;

        var sample = localNow - remoteSec;
        // Example: samples 10.05 then 10.02 give 10.02; a later 10.12 only raises it to 10.022.
        if (!_has || sample < _offset) { _offset = sample; _has = true; }
        else _offset += (sample - _offset) * RisePerSample;

        return remoteSec + _offset;
    }

    /// <summary>Our own time in milliseconds, the scale <see cref="ToLocal"/> takes from a peer.</summary>
    public static uint NowMs() => (uint)(Time.realtimeSinceStartupAsDouble * 1000.0);
}
