using HarmonyLib;
using UnityEngine;

namespace SoulstoneCoop;

/// Minor soulstones normally fly to their target as projectiles. When direct crediting is on, the amount is
/// added to the target's inventory at once and the projectile is skipped; on any failure the game's own
/// projectile runs as before.
internal static class CoopSoulstones
{
    /// Overrides the configured setting when set.
    internal static bool? Forced;

    /// Soulstone drops credited directly.
    internal static int Credited;

    internal static bool Direct => Forced ?? Plugin.DirectSoulstones.Value;

    [HarmonyPrefix, HarmonyPatch(typeof(MinorSoulstoneProjectile), nameof(MinorSoulstoneProjectile.FireProjectile))]
    private static bool Straight(Entity targetEntity, float currencyAmount)
    {
        if (!Direct) return true; // the game flies them as always
        try
        {
            // A missing target, inventory or inventory data returns true, so the game's own
            // projectile still delivers the amount.
            var inv = targetEntity != null && targetEntity.Inventory.HasReference
                ? targetEntity.Inventory.Reference : null;
            var data = inv != null ? inv.InventoryData : null;
            if (data == null) return true;

            data.MinorSoulstones += currencyAmount;
            Credited++;
            // False skips the game's FireProjectile, so no projectile also delivers the amount
            // that was just added.
            return false;
        }
        catch { return true; }
    }

    // Testing aid: the periods of the A/B switch are counted on the wall clock, so that every PC
    // switches at the same moment without a message.
    private static long _abPeriod = -1;
    private static int _abFrames;
    private static float _abSince;
    private static int _abCredited;

    /// With TestSoulstoneSwitchSeconds set, a match switches every that many seconds between the game's own
    /// soulstones (even periods) and the direct ones (odd periods). Each switch logs the fps of the period
    /// just ended; off or out of a match, the setting decides again.
    [HarmonyPostfix, HarmonyPatch(typeof(GameLoop), nameof(GameLoop.Update))]
    private static void SwitchForTest()
    {
        int seconds = Plugin.TestSoulstoneSwitchSeconds.Value;
        if (seconds <= 0 || !CoopInput.InMatch())
        {
            if (Forced.HasValue)
            {
                Forced = null;
                _abPeriod = -1;
                Plugin.Log.LogInfo("[SoulstoneAB] stopped: DirectSoulstones decides again.");
            }
            return;
        }
        // The setting's range is 10 to 20 s.
        seconds = Mathf.Clamp(seconds, 10, 20);
        long period = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / (seconds * 1000L);
        if (period == _abPeriod) return;
        float now = Time.unscaledTime;
        string ended = _abPeriod < 0 ? "" :
            $" ({(Forced == true ? "direct" : "the game's own")} for {now - _abSince:0.0} s: " +
            $"{(Time.frameCount - _abFrames) / Mathf.Max(0.001f, now - _abSince):0.0} fps, {Credited - _abCredited} credited directly)";
        _abPeriod = period;
        Forced = period % 2 == 1;
        _abFrames = Time.frameCount;
        _abSince = now;
        _abCredited = Credited;
        Plugin.Log.LogInfo($"[SoulstoneAB] every {seconds} s: now {(Forced.Value ? "direct" : "the game's own")}{ended}.");
    }
}
