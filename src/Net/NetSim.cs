/*
 * Holds process-wide test settings that every transport reads: Configure sets clamped latency,
 * jitter and loss, and StartBlackout opens a drop-everything window timed on a shared stopwatch.
 * Both bump Revision, which transports compare against to log each change once. Enabled reflects
 * only the three knobs, so a blackout can run with the simulation otherwise off.
 */
using System;
using System.Collections.Concurrent;
using BepInEx.Logging;

namespace SoulstoneCoop.Net
{
    /// <summary>
    /// Network-condition simulation, for testing how the co-op behaves on a bad link
    /// without needing a bad link: injected latency, jitter and packet loss.
    ///
    /// Each transport applies it on its own side; the IP transport applies it to
    /// incoming packets, which are queued, delayed and dropped there.
    /// </summary>
    public static class NetSim
    {
        /// <summary>
        /// Both are stopwatch seconds, as returned by NowSeconds.
        /// </summary>
        private static double _blackoutUntil, _blackoutStart;
        public static int LatencyMs { get; private set; }
        public static int JitterMs { get; private set; }
        public static int LossPercent { get; private set; }
        public static bool Enabled => LatencyMs > 0 || JitterMs > 0 || LossPercent > 0;
        /// <summary>
        /// Bumped by Configure and StartBlackout, never reset.
        /// </summary>
        public static int Revision { get; private set; }

        /// <summary>Seconds the current blackout has lasted so far; 0 outside one.</summary>
        public static float BlackoutSeconds => Blackout ? (float)(NowSeconds - _blackoutStart) : 0f;

        /// <summary>
        /// While true everything received is dropped - a test blackout, used to exercise
        /// a disconnection in isolation from latency, jitter and loss.
        /// </summary>
        public static bool Blackout => NowSeconds < _blackoutUntil;

        /// <summary>Drops all received packets for ~<paramref name="seconds"/> seconds.</summary>
        internal static void StartBlackout(double seconds)
        {
            // Example: at 100 s, a 4 s blackout runs until 104 s; a negative length is treated as
            // 0, so Blackout is false straight away.
            _blackoutStart = NowSeconds;
            _blackoutUntil = NowSeconds + Math.Max(0, seconds);
            Revision++;
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][netsim] Blackout: dropping everything received for {seconds:0.0}s.");
        }

        public static string Describe(bool local = false)
        {
            var args = new (string, object)[] { ("lat", LatencyMs), ("jit", JitterMs), ("loss", LossPercent) };
            // Passing local gives the player's language; the default is English text, which suits
            // the log.
            return local ? SoulstoneCoop.Ui.Loc.T("netsim.desc", args)
                         : SoulstoneCoop.Ui.Loc.En("netsim.desc", args);
        }

        internal static void Configure(int latencyMs, int jitterMs, int lossPercent)
        {
            // Latency is held to 0–2000 ms and jitter to 0–1000 ms.
            LatencyMs = Math.Clamp(latencyMs, 0, 2000);
            JitterMs = Math.Clamp(jitterMs, 0, 1000);
            // Traced: 40 stays 40, 70 stays 70, 150 becomes 100 and -5 becomes 0.
            LossPercent = Math.Clamp(lossPercent, 0, lossPercent > 50 ? 100 : 50);
            Revision++;
        }

        internal static void LogBanner()
        {
            // The banner is only written when at least one knob is non-zero.
            if (!Enabled) return;
            Plugin.StaticLog.LogWarning("[SoulstoneCoop][netsim] ##########################################################");
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][netsim] ### SIMULACAO DE REDE LIGADA: {Describe()}");
            Plugin.StaticLog.LogWarning("[SoulstoneCoop][netsim] ### (each game degrades one direction; set it to 0 in the .cfg to turn it off)");
            Plugin.StaticLog.LogWarning("[SoulstoneCoop][netsim] ##########################################################");
        }

        /// <summary>
        /// Starts when the class is first touched, so NowSeconds counts from then and not from the
        /// clock time of day.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        internal static double NowSeconds => Clock.Elapsed.TotalSeconds;
    }
}
