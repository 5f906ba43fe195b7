/*
 * Accumulates frame timing in shared static state: Begin records the previous frame's duration and
 * sets a stopwatch mark, each Lap charges the time since that mark to a named bucket and moves the
 * mark, and End, once ten seconds of dt have passed, builds averages into LastReport, logs it when
 * a game manager exists, and resets.
 */
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SoulstoneCoop;

/// <summary>
/// Lightweight per-frame profiling.  Collects Begin/Lap/End timing and periodically
/// reports averages and peaks.
/// </summary>
public static class Perf
{
    private static readonly System.Collections.Generic.Dictionary<string, double> _ms =
        new(System.StringComparer.Ordinal);
    private static readonly System.Collections.Generic.Dictionary<string, double> _peak =
        new(System.StringComparer.Ordinal);
    private const float LogInterval = 10f;
    private static long _last;
    private static double _modMs, _frameMsSum, _worstFrame;
    private static int _frames;
    private static float _timer;

    // Last formatted stats line.
    internal static string LastReport = "no data yet";

    public static void Begin()
    {
        float last = UnityEngine.Time.unscaledDeltaTime * 1000f;
        _frameMsSum += last;
        if (last > _worstFrame) _worstFrame = last;
        _frames++;
        _last = Stopwatch.GetTimestamp();
    }

    public static void Lap(string name)
    {
        long now = Stopwatch.GetTimestamp();
        double ms = (now - _last) * 1000.0 / Stopwatch.Frequency;
        _last = now;
        _modMs += ms;
        // Buckets sum across all laps in the window, and End divides by the frame count, so a name
        // lapped twice per frame reports its combined cost.
        _ms[name] = (_ms.TryGetValue(name, out double a) ? a : 0) + ms;
        if (!_peak.TryGetValue(name, out double p) || ms > p) _peak[name] = ms;
    }

    public static void End(float dt)
    {
        _timer += dt;
        if (_timer < LogInterval) return;
        _timer = 0;
        // The timer resets even when no frames were counted, so an empty window is dropped rather
        // than divided by zero.
        if (_frames == 0) return;

        double avgFrame = _frameMsSum / _frames;
        var topLines = new System.Collections.Generic.List<string>();
        foreach (var kv in System.Linq.Enumerable.OrderByDescending(_ms, k => k.Value).Take(6))
            topLines.Add($"{kv.Key}={kv.Value / _frames:F2}ms(peak {_peak[kv.Key]:F1})");
        // The mod share divides summed lap time by summed frame time, so 30 ms of laps over 600 ms
        // of frames gives 5%.
        LastReport =
            $"fps={1000.0 / avgFrame:F0} frame={avgFrame:F1}ms worst={_worstFrame:F0}ms " +
            $"mod={_modMs / _frames:F2}ms/frame ({_modMs / _frameMsSum * 100.0:F0}%) " +
            $"entities={EntityRegistry.AllEntities?.Count ?? 0} " +
            $"top: {string.Join(", ", topLines)}";
        if (GameManagerUtil.HasGameManager)
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][perf] {LastReport}");
        _ms.Clear(); _peak.Clear(); _worstFrame = _frameMsSum = _modMs = 0; _frames = 0;
    }
}
