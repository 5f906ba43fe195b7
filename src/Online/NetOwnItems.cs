/*
 * Stops heroes whose player is on another PC from spawning item pickups on this PC. Timed spawns
 * are blocked by pushing the component's spawn timer far out before each UpdateAll, and again
 * after each ascension start, reset or finish. One-shot spawn methods are skipped outright by
 * prefixes that return false. OtherPcsHero decides for a single component, while ForEachCopy walks
 * every player slot driven by a network device; both do nothing when there are no network peers.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SoulstoneCoop.Online
{
    /// <summary>
    /// The pickups a hero's items spawn are made on the PC that owns that hero:
    /// when another PC holds a hero, its copy here makes none of them. Our own
    /// heroes are untouched.
    /// </summary>
    internal static class NetOwnItems
    {
        /// <summary>
        /// Counts spawns skipped by the prefixes below; timer changes are not counted.
        /// </summary>
        internal static int Skipped;

        /// <summary>
        /// One billion, the value the pushed-out timers get; SiegeExpert's timer gets its negative
        /// instead.
        /// </summary>
        private const float Never = 1e9f;

        /// <summary>
        /// True only for a component on a hero in slot 1 or higher whose device is a network
        /// device. Slot 0, unknown slots and any exception all give false, which leaves the game's
        /// behaviour alone.
        /// </summary>
        private static bool OtherPcsHero(Component c)
        {
            try
            {
                if (c == null || CoopPlayers.NetPeer.Count == 0)
                {
                    return false;
                }
                int slot = CoopPlayers.SlotOf(c.GetComponent<Entity>());
                return slot > 0 && CoopPlayers.IsNetDevice(CoopPlayers.DeviceOf(slot));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Keys are the component type name plus the entity pointer. The set is never cleared, so
        /// each component on each copy is logged once for as long as the process runs.
        /// </summary>
        private static readonly HashSet<string> _logged = new HashSet<string>();

        /// <summary>
        /// Before the components update, the spawn countdowns on the copies of
        /// other PCs' heroes are pushed out of reach, so those copies spawn
        /// nothing here.
        /// </summary>
        private static void ForEachCopy<T>(Action<T> put) where T : Component
        {
            // Does nothing when there are no network peers or outside a match.
            if (CoopPlayers.NetPeer.Count == 0 || !CoopInput.InMatch())
            {
                return;
            }
            var all = GameManagerUtil.PlayerEntities;
            // Slot 0 is skipped here, just as OtherPcsHero rejects it.
            for (int slot = 1; all != null && slot < all.Count; slot++)
            {
                // local players own their own heroes: their Update is not touched
                var e = all[slot];
                if (e == null || !CoopPlayers.IsNetDevice(CoopPlayers.DeviceOf(slot)))
                {
                    continue;
                }
                try
                {
                    // An exception for one slot is swallowed, so the remaining slots are still
                    // handled.
                    T c = e.GetComponent<T>();
                    if (c == null) continue;
                    put(c);
                    if (_logged.Add(typeof(T).Name + e.Pointer))
                    {
                        Plugin.Log.LogInfo($"[OwnItems] P{slot + 1}'s {typeof(T).Name.Replace("Component", "")} items are not made here (their PC makes them).");
                    }
                }
                catch { }
            }
        }

        [HarmonyPatch(typeof(ManaComponent), "UpdateAll")]
        [HarmonyPrefix]
        private static void ManaBeforeUpdate()
        {
            // Runs before every ManaComponent.UpdateAll, so the copy's timer is set again each
            // time before the update can count it down to a spawn.
            ForEachCopy<ManaComponent>(c => c._spawnCooldown = Never);
        }

        [HarmonyPatch(typeof(DivineInspirationComponent), "UpdateAll")]
        [HarmonyPrefix]
        private static void DivineBeforeUpdate()
        {
            ForEachCopy<DivineInspirationComponent>(c => c._shardSpawnTimer = Never);
        }

        [HarmonyPatch(typeof(SiegeExpertComponent), "UpdateAll")]
        [HarmonyPrefix]
        private static void SiegeBeforeUpdate()
        {
            // SiegeExpert's timer is set to -Never rather than Never, unlike the other two.
            ForEachCopy<SiegeExpertComponent>(c => c._spawnTimer = -Never);
        }

        [HarmonyPatch(typeof(ManaComponent), "StartAscension")]
        [HarmonyPatch(typeof(ManaComponent), "ResetAscension")]
        [HarmonyPatch(typeof(ManaComponent), "FinishOrClearAscension")]
        [HarmonyPostfix]
        private static void NoManaCrystals(ManaComponent __instance)
        {
            // Ascension calls run outside UpdateAll, so the timer is set again right after each of
            // them.
            if (OtherPcsHero(__instance))
            {
                try { __instance._spawnCooldown = Never; } catch { }
            }
        }

        [HarmonyPatch(typeof(DivineInspirationComponent), "StartAscension")]
        [HarmonyPatch(typeof(DivineInspirationComponent), "ResetAscension")]
        [HarmonyPatch(typeof(DivineInspirationComponent), "FinishOrClearAscension")]
        [HarmonyPostfix]
        private static void NoShards(DivineInspirationComponent __instance)
        {
            if (OtherPcsHero(__instance))
            {
                try { __instance._shardSpawnTimer = Never; } catch { }
            }
        }

        [HarmonyPatch(typeof(MyrmidonFavorComponent), "SpawnTrident")]
        [HarmonyPrefix]
        private static bool NoTrident(MyrmidonFavorComponent __instance)
        {
            // For another PC's hero, returning false skips the spawn and counts it in Skipped;
            // this PC's own heroes spawn as usual.
            if (!OtherPcsHero(__instance)) return true;
            Skipped++;
            return false;
        }

        /// <summary>
        /// The empty Type array selects the parameterless GenerateLoot overload.
        /// </summary>
        [HarmonyPatch(typeof(YinYangComponent), "GenerateLoot", new Type[] { })]
        [HarmonyPrefix]
        private static bool NoOrbs(YinYangComponent __instance)
        {
            if (!OtherPcsHero(__instance)) return true;
            Skipped++;
            return false;
        }

        [HarmonyPatch(typeof(CursedShrineComponent), "SpawnToriiGates")]
        [HarmonyPrefix]
        private static bool NoGates(CursedShrineComponent __instance)
        {
            if (!OtherPcsHero(__instance)) return true;
            Skipped++;
            return false;
        }

        [HarmonyPatch(typeof(NaturesGuardianComponent), "SpawnPanther")]
        [HarmonyPrefix]
        private static bool NoPanther(NaturesGuardianComponent __instance)
        {
            if (!OtherPcsHero(__instance)) return true;
            Skipped++;
            return false;
        }

        [HarmonyPatch(typeof(SiegeExpertComponent), "StartAscension")]
        [HarmonyPatch(typeof(SiegeExpertComponent), "ResetAscension")]
        [HarmonyPatch(typeof(SiegeExpertComponent), "FinishOrClearAscension")]
        [HarmonyPostfix]
        private static void NoFallenLegionnaires(SiegeExpertComponent __instance)
        {
            // Same after-ascension step as for Mana and Divine Inspiration, but with the negative
            // value.
            if (OtherPcsHero(__instance))
            {
                try { __instance._spawnTimer = -Never; } catch { }
            }
        }

        [HarmonyPatch(typeof(DemonicBindingComponent), "SpawnDemonicStone")]
        [HarmonyPrefix]
        private static bool NoDemonicStone(DemonicBindingComponent __instance)
        {
            if (!OtherPcsHero(__instance)) return true;
            Skipped++;
            return false;
        }

        [HarmonyPatch(typeof(MachineSpiritComponent), "SpawnMiningCrystal")]
        [HarmonyPrefix]
        private static bool NoMiningCrystal(MachineSpiritComponent __instance)
        {
            if (!OtherPcsHero(__instance)) return true;
            Skipped++;
            return false;
        }
    }
}
