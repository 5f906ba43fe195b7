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
}
