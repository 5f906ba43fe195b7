/*
 * Counts how far thrown items get by adding Harmony postfixes to ItemProjectile and LootUtil
 * methods, each bumping a static counter in ItemDiag after the original returns. The multi-target
 * fire also records the item, amount and target names of its latest call. Info formats every
 * counter into one line and ignores its arguments.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using SoulstoneCoop.Net;
using System.Collections.Generic;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace SoulstoneCoop.Loot
{
    // Counters for the thrown item pipeline (potion etc):
    // (a) FireProjectileAtEntities, with the names of the targets it was given.
    // (b) FireProjectile/DoOnReachedTarget count shows projectiles exist at all.
    // (c) LootUtil.AddItemToEntity counted to show whether the effect is ever applied.
    internal static class ItemDiag
    {
        /// <summary>
        /// Plain static ints shared by all patches and incremented without locking.
        /// </summary>
        internal static int FiredAt, FiredOne, Reached, Added;
        internal static string LastTargets = "";
        internal static string Info(string[] args)
            => $"firedAtEntities={FiredAt} firedOne={FiredOne} reached={Reached} added={Added} lastTargets=[{LastTargets}]";
    }

    /// <summary>
    /// Harmony resolves the patched method by its string name.
    /// </summary>
    [HarmonyPatch(typeof(ItemProjectile), "FireProjectileAtEntities")]
    public static class ItemDiagFireAtPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Il2CppSystem.Collections.Generic.List<Entity> targetEntities, ItemId itemId, int amount)
        {
            // Any exception while reading targets is caught here, so it never leaves the postfix.
            try
            {
                ItemDiag.FiredAt++;
                var names = new System.Collections.Generic.List<string>();
                if (targetEntities != null)
                    foreach (var e in targetEntities)
                        names.Add(e ? e.gameObject.name : "null");
                // For example, item A, amount 2 and targets X and Y gives "Ax2: X,Y".
                ItemDiag.LastTargets = $"{itemId}x{amount}: " + string.Join(",", names);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(ItemProjectile), "FireProjectile")]
    public static class ItemDiagFirePatch
    {
        [HarmonyPostfix] public static void Postfix() => ItemDiag.FiredOne++;
    }

    [HarmonyPatch(typeof(ItemProjectile), "DoOnReachedTarget")]
    public static class ItemDiagReachedPatch
    {
        [HarmonyPostfix] public static void Postfix() => ItemDiag.Reached++;
    }

    [HarmonyPatch(typeof(LootUtil), "AddItemToEntity")]
    public static class ItemDiagAddPatch
    {
        [HarmonyPostfix] public static void Postfix() => ItemDiag.Added++;
    }

}
