using System;

namespace SoulstoneCoop.Online;

/// <summary>
/// Sigil and mastery difficulty, taken from the host. The host writes its
/// tier and level into the room; a guest builds its sigil modifiers, bonuses
/// and mastery curses at those, so every computer shows the same numbers.
/// </summary>
internal static class NetSigil
{
    private static bool _menu;

    /// <summary>
    /// Set while a past match's card is being built; those keep this
    /// computer's own values.
    /// </summary>
    private static bool _history;
    /// <summary>
    /// Cleared in a finalizer so an exception in the setup cannot leave it set. The exception is
    /// returned unchanged, so it is still thrown.
    /// </summary>
    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPatch(typeof(HistoryMatchEntry), nameof(HistoryMatchEntry.CrusadeGameDataTooltipLazySetup))]
    private static void HistoryIn() => _history = true;
    [HarmonyLib.HarmonyFinalizer]
    [HarmonyLib.HarmonyPatch(typeof(HistoryMatchEntry), nameof(HistoryMatchEntry.CrusadeGameDataTooltipLazySetup))]
    private static Exception HistoryOut(Exception __exception) { _history = false; return __exception; }
    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPatch(typeof(HistoryMatchEntry), nameof(HistoryMatchEntry.SetupMastery))]
    private static void HistoryIn2() => _history = true;
    [HarmonyLib.HarmonyFinalizer]
    [HarmonyLib.HarmonyPatch(typeof(HistoryMatchEntry), nameof(HistoryMatchEntry.SetupMastery))]
    private static Exception HistoryOut2(Exception __exception) { _history = false; return __exception; }

    private static void Info(string msg) => Plugin.Log.LogInfo("[Sigil] " + msg);

    // ------------------------------------------------------------------
    // The host's sigil and mastery for the room.
    //
    // The host writes the tier and level it builds at into the room; a guest
    // replaces its own with those before building, so the labels and the
    // numbers beside them agree on every computer.
    // ------------------------------------------------------------------

    private const string KeyCrusade = "sigC", KeyMastery = "sigM";
    private static string _lastLogged = "";

    // Set while the menu sets the difficulty.
    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPatch(typeof(MapSelectionCrusadeScreenPanel), nameof(MapSelectionCrusadeScreenPanel.SetDifficulty))]
    private static void MenuIn() => _menu = true;
    /// <summary>
    /// Same pattern: cleared even when SetDifficulty throws.
    /// </summary>
    [HarmonyLib.HarmonyFinalizer]
    [HarmonyLib.HarmonyPatch(typeof(MapSelectionCrusadeScreenPanel), nameof(MapSelectionCrusadeScreenPanel.SetDifficulty))]
    private static Exception MenuOut(Exception __exception) { _menu = false; return __exception; }

    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPatch(typeof(CrusadeConfigSO), nameof(CrusadeConfigSO.SetAffixDifficultyStats))]
    private static void CrusadeModifiers(ref SigilDifficultyTierType difficultyTier, ref int dynamicEndlessLevel)
    {
        try
        {
            // The host only publishes. The game then computes with the host's own values,
            // unchanged.
            if (OnlineSession.IsHost) { Publish(KeyCrusade, (byte)difficultyTier, dynamicEndlessLevel); return; }
            if (!HostValue(KeyCrusade, out int tier, out int level)) return;
            Said("sigil modifiers", (byte)difficultyTier, dynamicEndlessLevel, ((SigilDifficultyTierType)tier).ToString(), level);
            // Changing the ref arguments in a prefix makes the game's method compute with the
            // host's tier and level.
            difficultyTier = (SigilDifficultyTierType)tier;
            dynamicEndlessLevel = level;
            // And the game's stored values, so the rest reads the same level.
            Global.CrusadeDifficultyTier = difficultyTier;
            Global.CrusadeDynamicLevel = level;
        }
        catch { }
    }

    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPatch(typeof(CrusadeConfigSO), nameof(CrusadeConfigSO.AddBonusesToAffixBonusData))]
    private static void CrusadeBonuses(ref SigilDifficultyTierType difficultyTier, ref int dynamicLevel)
    {
        try
        {
            if (OnlineSession.IsHost) { Publish(KeyCrusade, (byte)difficultyTier, dynamicLevel); return; }
            if (!HostValue(KeyCrusade, out int tier, out int level)) return;
            Said("sigil bonuses", (byte)difficultyTier, dynamicLevel, ((SigilDifficultyTierType)tier).ToString(), level);
            difficultyTier = (SigilDifficultyTierType)tier;
            dynamicLevel = level;
        }
        catch { }
    }

    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPatch(typeof(MapSelectionMasteryScreenPanel), nameof(MapSelectionMasteryScreenPanel.SetDifficulty))]
    private static void MasteryMenuIn() => _menu = true;
    [HarmonyLib.HarmonyFinalizer]
    [HarmonyLib.HarmonyPatch(typeof(MapSelectionMasteryScreenPanel), nameof(MapSelectionMasteryScreenPanel.SetDifficulty))]
    private static Exception MasteryMenuOut(Exception __exception) { _menu = false; return __exception; }

    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPatch(typeof(MasteryConfigSO), nameof(MasteryConfigSO.FillListWithSelectedAffixes))]
    private static void MasteryCurses(ref DifficultyTierType masteryTier, ref int dynamicLevel)
    {
        try
        {
            if (OnlineSession.IsHost) { Publish(KeyMastery, (int)masteryTier, dynamicLevel); return; }
            if (!HostValue(KeyMastery, out int tier, out int level)) return;
            Said("mastery curses", (int)masteryTier, dynamicLevel, ((DifficultyTierType)tier).ToString(), level);
            masteryTier = (DifficultyTierType)tier;
            dynamicLevel = level;
            Global.MasteryDifficultyTier = masteryTier;
            Global.MasteryDynamicLevel = level;
        }
        catch { }
    }

    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPatch(typeof(MasteryConfigSO), nameof(MasteryConfigSO.AddBonusesToAffixBonusData))]
    private static void MasteryBonuses(ref DifficultyTierType masteryTier, ref int dynamicLevel)
    {
        try
        {
            if (OnlineSession.IsHost) { Publish(KeyMastery, (int)masteryTier, dynamicLevel); return; }
            if (!HostValue(KeyMastery, out int tier, out int level)) return;
            Said("mastery bonuses", (int)masteryTier, dynamicLevel, ((DifficultyTierType)tier).ToString(), level);
            masteryTier = (DifficultyTierType)tier;
            dynamicLevel = level;
        }
        catch { }
    }

    private static void Publish(string key, int tier, int level)
    {
        // Written from the menu, or during a match.
        if (!OnlineSession.IsHost || !OnlineSession.InLobby || (!_menu && !CoopInput.InMatch())) return;
        // Stored as "tier,level", for example "3,12".
        string v = tier + "," + level;
        // An unchanged value is not written again, since these prefixes run on every build.
        if (OnlineSession.GetLobby(key) == v) return;
        OnlineSession.SetLobby(key, v);
        Info($"host's {(key == KeyCrusade ? $"sigil {(SigilDifficultyTierType)(byte)tier}" : $"mastery {(DifficultyTierType)tier}")} +{level} put in the room.");
    }

    private static bool HostValue(string key, out int tier, out int level)
    {
        tier = level = 0;
        // Only a guest in a room takes the host's values.
        if (!OnlineSession.IsGuest || !OnlineSession.InLobby || _history) return false;
        string v = OnlineSession.GetLobby(key);
        var p = string.IsNullOrEmpty(v) ? null : v.Split(',');
        // A missing, empty or malformed value gives false, with tier and level 0.
        return p != null && p.Length == 2 && int.TryParse(p[0], out tier) && int.TryParse(p[1], out level);
    }

    private static void Said(string what, int mineTier, int mineLevel, string hostName, int level)
    {
        string key = what + "|" + hostName + "|" + level;
        // Each different host value is logged once, not on every build.
        if (key == _lastLogged) return;
        _lastLogged = key;
        Info($"{what} computed here with the host's {hostName} +{level} (this PC's own: {mineTier} +{mineLevel}).");
    }
}
