using HarmonyLib;
using SoulstoneCoop.Net;

namespace SoulstoneCoop.Summons;

/// <summary>
/// Records the owner of every summoned unit while a co-op session is running.
///
/// <c>UnitUtil.SetupSummonStats</c> is handed the caster, the freshly spawned summon and the
/// prefab it came from, so a prefix on it sees every summon as it is set up and passes them on
/// to <c>SummonSync</c>.
/// </summary>
[HarmonyPatch(typeof(UnitUtil), nameof(UnitUtil.SetupSummonStats))]
public static class SummonOwnerCapturePatch
{
    [HarmonyPrefix]
    public static void Prefix(Entity casterEntity, Entity summonedEntity, Entity originalSummonPrefab)
    {
        try
        {
            // Nothing is recorded outside a co-op session, and a null summon has no owner to
            // record.
            if (summonedEntity == null || NetworkManager.Role == NetRole.None) return;

            SummonSync.OnSummonSetup(casterEntity, summonedEntity, originalSummonPrefab);
        }
        catch (System.Exception e)
        {
            // A void prefix lets the game's own SetupSummonStats run, so errors are logged and
            // swallowed here rather than thrown into the summon setup.
            Plugin.StaticLog.LogError($"[SoulstoneCoop] SummonOwnerCapturePatch: {e}");
        }
    }
}
