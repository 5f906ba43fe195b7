using System;
using HarmonyLib;
using Il2CppSystem.Collections.Generic;
using List_ = Il2CppSystem.Collections.Generic.List<ItemDropRuntimeData>;
using PowerUpList_ = Il2CppSystem.Collections.Generic.List<PowerUpRequest>;
using UnityEngine_ = UnityEngine;

namespace SoulstoneCoop.Loot;

// LootUtil.ProcessLoot is the single funnel for loot rolls in the game.
// On the host the roll is captured for redistribution to the other members
// and then runs normally.
[HarmonyPatch(typeof(LootUtil), nameof(LootUtil.ProcessLoot))]
public static class LootSyncProcessLootPatch
{
    [HarmonyPrefix]
    public static bool Prefix(
        ref int experience,
        float prestige,
        PlayerProfileCurrencies currencies,
        List_ possibleItems,
        PowerUpList_ powerUps,
        UnityEngine_.Vector3 sourcePosition,
        bool instant,
        int experienceInterval)
    {
        try
        {
            if (CoopRole.IsHostSide)
            {
                // experience is passed by ref, so the capture can change the amount the original
                // method then receives.
                LootSync.CaptureOnHost(ref experience, prestige, currencies,
                    possibleItems, powerUps, sourcePosition, instant, experienceInterval);
            }
            // Client puppet: while a network death is being applied, no loot
            // is rolled, except during the client's own replay of the
            // host's loot.
            else if (CoopRole.IsClientSide
                && SoulstoneCoop.Enemies.ClientPuppets.ApplyingNetworkDeath
                && !LootSync.ReplayingNetworkLoot)
            {
                LootSync.CountBlockedPuppetLoot();
                // Returning false skips ProcessLoot entirely, so the puppet's death yields no
                // experience, currency, items or power-ups.
                return false;
            }
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError("[SoulstoneCoop] LootSyncProcessLootPatch: " + e);
        }
        // Reached on the host, on unblocked client calls and after any exception, so a failure in
        // the sync code never drops the local roll.
        return true;
    }
}

// Marks the span of SoulstoneItem.OnCollect so LootSync knows the loot
// being produced is personal loot.
[HarmonyPatch(typeof(SoulstoneItem), nameof(SoulstoneItem.OnCollect))]
public static class LootSyncSoulstoneCollectPatch
{
    [HarmonyPrefix]
    public static void Prefix() { LootSync.InPersonalLoot = true; }

    /// <summary>
    /// A finalizer runs even if OnCollect throws, so the flag cannot stay set after a failed
    /// collect.
    /// </summary>
    [HarmonyFinalizer]
    public static void Finalizer() { LootSync.InPersonalLoot = false; }
}

// LootDropperByHealthPercentComponent.UpdateAll drives the boss drops at
// health thresholds. Only the host runs it; on the client it is skipped.
[HarmonyPatch(typeof(LootDropperByHealthPercentComponent), "UpdateAll")]
public static class LootSyncBossDropperPatch
{
    /// <summary>
    /// Host and solo play both return true, so the original runs there.
    /// </summary>
    [HarmonyPrefix]
    public static bool Prefix() => !CoopRole.IsClientSide;
}

// Boss power-up pickup: on the client the collection is skipped, since the
// portal belongs to the host.
[HarmonyPatch(typeof(SurvivorsGameManager), nameof(SurvivorsGameManager.OnPowerUpCollected))]
public static class LootSyncBossPortalPatch
{
    [HarmonyPrefix]
    public static bool Prefix()
    {
        if (!CoopRole.IsClientSide) return true;
        LootSync.CountBlockedPortal();
        Plugin.StaticLog.LogInfo("[SoulstoneCoop][loot] Client picked a boss power-up: " +
            "OpenPortalAndObjective skipped (portal is the host's).");
        return false;
    }
}

// Every local AddExperience goes through LootSync, which decides whether the
// original method runs.
[HarmonyPatch(typeof(ExperienceComponent), nameof(ExperienceComponent.AddExperience))]
public static class LootSyncAddExperiencePatch
{
    [HarmonyPrefix]
    public static bool Prefix(ExperienceComponent __instance, float experienceAmount)
    {
        try
        {
            // A false return skips the original AddExperience; the postfix still runs.
            return LootSync.OnLocalAddExperience(__instance, experienceAmount);
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError("[SoulstoneCoop] LootSyncAddExperiencePatch: " + e.Message);
            // On error the original still runs, so experience is not lost.
            return true;
        }
    }

    // Lets LootSync finish its bookkeeping after AddExperience completes.
    [HarmonyPostfix]
    public static void Postfix(ExperienceComponent __instance, float experienceAmount)
    {
        try
        {
            // Harmony runs this even when the prefix skipped the original, so it is called in both
            // cases.
            LootSync.AfterLocalAddExperience(__instance, experienceAmount);
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError("[SoulstoneCoop] LootSyncAddExperiencePatch postfix: " + e.Message);
        }
    }
}
