/*
 * Adjusts hero-specific loot in multiplayer matches by patching the game through Harmony.
 * CoopUniqueDrops runs before each hero component's GenerateLoot and may cancel it in one of two
 * ways: a random split across the hero count, or a per-hero cap on waiting items, where reaching
 * the cap removes the farthest item so the new one can come through. CoopUniquePickups records
 * which player entity created each secret collectable or trigger object. It does this by holding
 * the generating entity in a shared static field while loot code, orb spawns and two spawning
 * coroutines run, and by scanning player components a few times a second. Its trigger prefixes
 * then let only that owner's collider through while the owner-only option is on.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SoulstoneCoop;

// Hero-specific drops from kills while several heroes play: optionally only one roll in
// as many as there are heroes goes through, and the items waiting on the map are capped
// per hero, the farthest one making way for a new one.
[HarmonyPatch]
internal static class CoopUniqueDrops
{
    /// <summary>
    /// Diagnostic counters that only BeforeDrop increments. Rolled counts each drop examined in a
    /// match with two or more heroes, and the other three count which outcome it took.
    /// </summary>
    internal static int Rolled, SkippedBySplit, SkippedByLimit, ReplacedFarthest;
    private static readonly System.Random _rng = new();
    /// <summary>
    /// These are the components whose GenerateLoot is patched and which Describe reports on; only
    /// some of them have a list that ItemsOnMap or RemoveFarthest knows.
    /// </summary>
    private static readonly Type[] Heroes =
    {
        typeof(SoulHarvestComponent), typeof(MechatronComponent), typeof(ReanimationComponent),
        typeof(GhostShipComponent), typeof(ArcanePowerComponent), typeof(ChaosEnergyComponent),
        typeof(CompanionHungerComponent), typeof(DemonicBindingComponent),
        typeof(ElementalOverloadComponent)
    };

    // The kill paths that generate a reward, on every hero's component.
    [HarmonyTargetMethods]
    private static IEnumerable<System.Reflection.MethodBase> KillDropMethods()
    {
        // DeclaredOnly keeps inherited methods out, so each type yields only its own methods. The
        // filter keeps GenerateLoot overloads with exactly two parameters whose second is
        // GameStatsHealthType, the value BeforeDrop reads as __1.
        foreach (var type in Heroes)
            foreach (var m in type.GetMethods(System.Reflection.BindingFlags.Public |
                     System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance |
                     System.Reflection.BindingFlags.DeclaredOnly))
            {
                if (m.Name != "GenerateLoot") continue;
                var ps = m.GetParameters();
                if (ps.Length != 2 || ps[1].ParameterType != typeof(GameStatsHealthType)) continue;
                yield return m;
            }
    }

    /// <summary>
    /// Returning false skips the game's GenerateLoot, so no reward spawns for that kill. Outside a
    /// match, without extra players, or with fewer than two heroes, the drop always goes through,
    /// and any exception also lets it through.
    /// </summary>
    [HarmonyPrefix]
    private static bool BeforeDrop(Component __instance, GameStatsHealthType __1)
    {
        try
        {
            if (CoopPlayers.Extras.Count == 0 || !CoopInput.InMatch()) return true;
            var heroes = GameManagerUtil.PlayerEntities.Count;
            if (heroes < 2) return true;

            Rolled++;
            // With the split on, the roll passes only when NextDouble() * heroes < 1; with 3
            // heroes that means a draw below 0.333, about one kill in three. Rewards tagged
            // PlayerLifeTotalHealthFromAllSources are never split.
            if (Plugin.UniqueDropsSplitByPlayers.Value &&
                __1 != GameStatsHealthType.PlayerLifeTotalHealthFromAllSources &&
                _rng.NextDouble() * heroes >= 1.0)
            { SkippedBySplit++; return false; }

            // A limit of zero or less turns the cap off. ItemsOnMap returns -1 for a component
            // with no known list, which never reaches a positive limit, so such drops pass.
            var limit = Plugin.UniqueItemsMaxPerHero.Value;
            if (limit > 0 && ItemsOnMap(__instance) >= limit)
            {
                // At the cap, one waiting item is removed and the new drop passes. If nothing
                // could be removed, the drop is skipped; this is always the case for
                // ArcanePowerComponent, which has a count in ItemsOnMap but no branch in
                // RemoveFarthest.
                if (RemoveFarthest(__instance)) { ReplacedFarthest++; return true; }
                SkippedByLimit++;
                return false;
            }
            return true;
        }
        catch { return true; }  // never interfere with the game's own code
    }

    // Removes the hero's waiting item farthest from him; false when none could go.
    private static bool RemoveFarthest(Component c)
    {
        // The TryCast chain uses the first list type the component matches, and distance is
        // measured from the component's own transform position.
        var hero = c.transform.position;
        var orb = c.TryCast<ElementalOverloadComponent>();
        if (orb != null) return RemoveFarthest(orb._activeOrbs, hero);
        var food = c.TryCast<CompanionHungerComponent>();
        if (food != null) return RemoveFarthest(food._activeFoods, hero);
        var part = c.TryCast<ReanimationComponent>();
        if (part != null) return RemoveFarthest(part._activeBodyParts, hero);
        var rpart = c.TryCast<MechatronComponent>();
        if (rpart != null) return RemoveFarthest(rpart._activeRobotParts, hero);
        var chest = c.TryCast<GhostShipComponent>();
        if (chest != null) return RemoveFarthest(chest._inGameDrops, hero);
        var soul = c.TryCast<SoulHarvestComponent>();
        return soul != null && RemoveFarthestSoul(soul._activeApocalypseCallSoul, hero);
    }

    // Souls sit in their list inside InGameCollectableSoulDetails, so they need an
    // overload of their own.
    private static bool RemoveFarthestSoul(Il2CppSystem.Collections.Generic.List<InGameCollectableSoulDetails>? list, Vector3 hero)
    {
        if (list == null || list.Count == 0) return false;
        // bestDist starts at -1 so that the first candidate at any distance, even zero, is taken;
        // squared distances keep the comparison without a square root.
        var best = -1;
        var bestDist = -1f;
        for (var i = 0; i < list.Count; i++)
        {
            var soul = list[i].Soul;
            // A null or already collected entry is dropped from the list by itself and counts as
            // making room without despawning anything, so one call removes at most one entry.
            if (soul == null || soul.WasCollected) { list.RemoveAt(i); return true; }
            if (soul.HasBeenCollected) continue;          // held by the hero, nothing to replace
            var d = (soul.transform.position - hero).sqrMagnitude;
            if (d > bestDist) { bestDist = d; best = i; }
        }
        if (best < 0) return false;

        // The entry leaves the list before OnDespawn, and since ItemsOnMap counts that list, the
        // hero's count goes down by one.
        var removed = list[best].Soul;
        list.RemoveAt(best);
        removed.OnDespawn();
        return true;
    }

    /// <summary>
    /// Same search as RemoveFarthestSoul, for lists that hold the collectables directly. Example:
    /// items at squared distances 4, 25 and 9, none picked up, leave best at index 1, which is
    /// removed and despawned.
    /// </summary>
    private static bool RemoveFarthest<T>(Il2CppSystem.Collections.Generic.List<T>? list, Vector3 hero) where T : CollectableObject
    {
        if (list == null || list.Count == 0) return false;
        var best = -1;
        var bestDist = -1f;
        for (var i = 0; i < list.Count; i++)
        {
            var item = list[i];
            if (item == null || item.WasCollected) { list.RemoveAt(i); return true; }
            // An item already picked up stays in the list but is never chosen for removal.
            if (item.HasBeenCollected) continue;
            var d = (item.transform.position - hero).sqrMagnitude;
            if (d > bestDist) { bestDist = d; best = i; }
        }
        // best stays -1 when every remaining entry has been picked up, and then nothing is
        // removed.
        if (best < 0) return false;

        var removed = list[best];
        list.RemoveAt(best);
        removed.OnDespawn();
        return true;
    }

    // How many of this hero's items are waiting on the map; -1 when it cannot be told.
    internal static int ItemsOnMap(Component c)
    {
        // Each branch returns the Count of one component's list, or -1 if that list is null.
        // ChaosEnergyComponent and DemonicBindingComponent match no branch and get -1.
        if (c == null) return -1;
        var orb = c.TryCast<ElementalOverloadComponent>();
        if (orb != null) return orb._activeOrbs?.Count ?? -1;
        var food = c.TryCast<CompanionHungerComponent>();
        if (food != null) return food._activeFoods?.Count ?? -1;
        var part = c.TryCast<ReanimationComponent>();
        if (part != null) return part._activeBodyParts?.Count ?? -1;
        var rpart = c.TryCast<MechatronComponent>();
        if (rpart != null) return rpart._activeRobotParts?.Count ?? -1;
        var chest = c.TryCast<GhostShipComponent>();
        if (chest != null) return chest._inGameDrops?.Count ?? -1;
        var rift = c.TryCast<ArcanePowerComponent>();
        if (rift != null) return rift._activeArcanePowerRift?.Count ?? -1;
        var soul = c.TryCast<SoulHarvestComponent>();
        if (soul != null) return soul._activeApocalypseCallSoul?.Count ?? -1;
        return -1;
    }

    // Every hero's components per player, with their items on the map.
    internal static string Describe()
    {
        // Builds entries such as 'P1 SoulHarvest 3', with '-' when ItemsOnMap returns -1. A hero
        // without a given component adds nothing for it, and an empty result reads 'none'.
        var parts = new System.Collections.Generic.List<string>();
        var players = GameManagerUtil.PlayerEntities;
        for (var p = 0; players != null && p < players.Count; p++)
        {
            var entity = players[p];
            if (entity == null) continue;
            foreach (var type in Heroes)
            {
                // Il2CppType.From turns the managed type into the runtime type that GetComponent
                // needs for an Il2Cpp object.
                var c = entity.GetComponent(Il2CppInterop.Runtime.Il2CppType.From(type));
                if (c == null) continue;
                var n = ItemsOnMap(c);
                parts.Add($"P{p + 1} {type.Name.Replace("Component", "")} {(n >= 0 ? n.ToString() : "-")}");
            }
        }
        return parts.Count > 0 ? string.Join(", ", parts) : "none";
    }
}
// Pickups created by one hero's components can, with the option on, only be collected
// or triggered by that hero.
internal static class CoopUniquePickups
{
    /// <summary>
    /// The same set as the drop patches plus YinYangComponent; Loot patches GenerateLoot and
    /// DoSpawnOrb on each of these.
    /// </summary>
    private static readonly Type[] Owners =
    {
        typeof(SoulHarvestComponent), typeof(MechatronComponent), typeof(ReanimationComponent),
        typeof(GhostShipComponent), typeof(ArcanePowerComponent), typeof(ChaosEnergyComponent),
        typeof(CompanionHungerComponent), typeof(DemonicBindingComponent),
        typeof(ElementalOverloadComponent), typeof(YinYangComponent)
    };
    /// <summary>
    /// Owners are keyed by the native pointer of the secret collectable. _triggerOwner does the
    /// same for footprints, gates and the shrine, which go through OwnerOnly instead of Allowed.
    /// </summary>
    private static readonly Dictionary<nint, Entity> _owner = new();
    /// <summary>
    /// Object names already logged, so each name is reported once; the set is never cleared.
    /// </summary>
    private static readonly HashSet<string> _logged = new();
    private static readonly Dictionary<nint, Entity> _triggerOwner = new();
    /// <summary>
    /// The player entity currently creating loot. It is set by the Loot, treasure and trident
    /// prefixes and restored by their finalizers, and is null when nothing is being generated.
    /// </summary>
    private static Entity? _generating;
    /// <summary>
    /// The next unscaled time at which ScanOwnedLists does its work.
    /// </summary>
    private static float _nextScan;

    // BaseSetup runs for every collectable; the secret objects among them are handled
    // as in Setup.
    [HarmonyPatch(typeof(CollectableObject), nameof(CollectableObject.BaseSetup))]
    [HarmonyPostfix]
    private static void OnBaseSetup(CollectableObject __instance)
    {
        // If both BaseSetup and Setup run for one object, the second call writes the same owner
        // again, so handling it twice does no harm.
        var pickup = __instance?.TryCast<CollectableSecretObject>();
        if (pickup != null) OnSetup(pickup);
    }

    [HarmonyPatch(typeof(CollectableSecretObject), nameof(CollectableSecretObject.Setup))]
    [HarmonyPostfix]
    private static void OnSetup(CollectableSecretObject __instance)
    {
        if (__instance == null) return;
        // A pickup set up outside any player's generating code loses any owner recorded under its
        // pointer, so an entry left from an earlier object at the same address does not carry
        // over.
        if (_generating != null && _generating.IsPlayer()) SetOwner(__instance, _generating);
        else _owner.Remove(__instance.Pointer);
    }

    private static void SetOwner(CollectableSecretObject pickup, Entity hero)
    {
        if (pickup == null || hero == null || !hero.IsPlayer()) return;
        _owner[pickup.Pointer] = hero;
        if (_logged.Add(pickup.name)) Plugin.Log.LogInfo($"[Pickups] '{pickup.name}' only for its hero ({hero.name}).");
    }

    // Treasure spawns its contents from a routine that starts after GenerateLoot, so
    // the owner is taken from that routine and Setup sees it while it runs.
    [HarmonyPatch(typeof(GhostShipTreasure._OnCompleteDiggingRoutine_d__41), nameof(GhostShipTreasure._OnCompleteDiggingRoutine_d__41.MoveNext))]
    [HarmonyPrefix]
    private static void TreasurePre(GhostShipTreasure._OnCompleteDiggingRoutine_d__41 __instance, out Entity? __state)
    {
        // __state hands the previous generator to the finalizer, which runs even when MoveNext
        // throws, so the outer value comes back after nesting or errors. Each step of the routine
        // runs with the treasure's TargetEntity as the generator.
        __state = _generating;
        try { _generating = __instance.__4__this?.TargetEntity; }
        catch { }
    }
    [HarmonyPatch(typeof(GhostShipTreasure._OnCompleteDiggingRoutine_d__41), nameof(GhostShipTreasure._OnCompleteDiggingRoutine_d__41.MoveNext))]
    [HarmonyFinalizer]
    private static Exception? TreasureEnd(Exception? __exception, Entity? __state) { _generating = __state; return __exception; }

    [HarmonyPatch(typeof(MyrmidonFavorComponent._SpawnTridentRoutine_d__39), nameof(MyrmidonFavorComponent._SpawnTridentRoutine_d__39.MoveNext))]
    [HarmonyPrefix]
    private static void TridentPre(MyrmidonFavorComponent._SpawnTridentRoutine_d__39 __instance, out Entity? __state)
    {
        // Same as TreasurePre: each step of the trident routine runs with its component's
        // TargetEntity as the generator.
        __state = _generating;
        try { _generating = __instance.__4__this?.TargetEntity; }
        catch { }
    }
    [HarmonyPatch(typeof(MyrmidonFavorComponent._SpawnTridentRoutine_d__39), nameof(MyrmidonFavorComponent._SpawnTridentRoutine_d__39.MoveNext))]
    [HarmonyFinalizer]
    private static Exception? TridentEnd(Exception? __exception, Entity? __state) { _generating = __state; return __exception; }

    // A few times a second the items kept in the heroes' own component lists are given
    // to their hero; outside a match every owner is forgotten.
    [HarmonyPatch(typeof(GameLoop), "Update")]
    [HarmonyPostfix]
    private static void ScanOwnedLists()
    {
        // Timed on unscaled time, so the throttle of one pass every 0.2 s keeps running while game
        // time is slowed or paused.
        if (Time.unscaledTime < _nextScan) return;
        _nextScan = Time.unscaledTime + 0.2f;
        // Leaving the match forgets every owner, even when the option is off.
        if (!CoopInput.InMatch()) { _owner.Clear(); _triggerOwner.Clear(); return; }
        if (!Plugin.UniquePickupsOwnerOnly.Value || CoopPlayers.Extras.Count == 0) return;
        // A failure anywhere in the scan logs the message and postpones the next pass by 10 s
        // instead of 0.2 s.
        try
        {
            var players = GameManagerUtil.PlayerEntities;
            for (var p = 0; players != null && p < players.Count; p++)
            {
                var entity = players[p];
                if (entity == null) continue;

                // Mana crystals and divine orbs are secret collectables and go to _owner;
                // footprints, torii gates and the shrine go to _triggerOwner. Entries are only
                // added here and are rewritten with the same hero on each pass.
                var manas = entity.GetComponent<ManaComponent>()?._activeManaCrystals;
                for (var i = 0; manas != null && i < manas.Count; i++) SetOwner(manas[i]?.Mana, entity);
                var orbs = entity.GetComponent<DivineInspirationComponent>()?._orbs;
                for (var i = 0; orbs != null && i < orbs.Count; i++) SetOwner(orbs[i], entity);
                var prints = entity.GetComponent<CallOfTheWildComponent>()?.FootprintInstances;
                for (var i = 0; prints != null && i < prints.Count; i++) SetTriggerOwner(prints[i], entity);

                var cs = entity.GetComponent<CursedShrineComponent>();
                var gates = cs?.ToriiGateInstances;
                for (var i = 0; gates != null && i < gates.Count; i++) SetTriggerOwner(gates[i], entity);
                SetTriggerOwner(cs?._shrineInstance, entity);
            }
        }
        catch (Exception e) { _nextScan = Time.unscaledTime + 10.0f; Plugin.Log.LogWarning($"[Pickups] scan: {e.Message}"); }
    }

    // Only the owner may touch an owned pickup; one without an owner is open to everyone.
    [HarmonyPatch(typeof(CollectableSecretObject), nameof(CollectableSecretObject.OnTriggerEnter))]
    [HarmonyPrefix]
    private static bool OnEnter(CollectableSecretObject __instance, Collider other) { return Allowed(__instance, other); }

    [HarmonyPatch(typeof(CollectableSecretObject), nameof(CollectableSecretObject.OnTriggerStay))]
    [HarmonyPrefix]
    private static bool OnStay(CollectableSecretObject __instance, Collider other) { return Allowed(__instance, other); }
    [HarmonyPatch(typeof(CollectableSecretObject), nameof(CollectableSecretObject.OnTriggerExit))]
    [HarmonyPrefix]
    private static bool OnExit(CollectableSecretObject __instance, Collider other) { return Allowed(__instance, other); }

    private static void SetTriggerOwner(Component obj, Entity hero)
    {
        if (obj == null || hero == null || !hero.IsPlayer()) return;
        _triggerOwner[obj.Pointer] = hero;
        if (_logged.Add(obj.name)) Plugin.Log.LogInfo($"[Pickups] '{obj.name}' only for its hero ({hero.name}).");
    }

    [HarmonyPatch(typeof(CallOfTheWildFootprint), nameof(CallOfTheWildFootprint.OnTriggerEnter))]
    [HarmonyPrefix]
    private static bool FootprintEnter(CallOfTheWildFootprint __instance, Collider other) { return OwnerOnly(__instance, other); }

    [HarmonyPatch(typeof(CursedShrineToriiGate), nameof(CursedShrineToriiGate.OnTriggerEnter))]
    [HarmonyPrefix]
    private static bool GateEnter(CursedShrineToriiGate __instance, Collider other) { return OwnerOnly(__instance, other); }

    [HarmonyPatch(typeof(CursedShrineShrine), nameof(CursedShrineShrine.OnTriggerEnter))]
    [HarmonyPrefix]
    private static bool ShrineEnter(CursedShrineShrine __instance, Collider other) { return OwnerOnly(__instance, other); }
    [HarmonyPatch(typeof(CursedShrineShrine), nameof(CursedShrineShrine.OnTriggerStay))]
    [HarmonyPrefix]
    private static bool ShrineStay(CursedShrineShrine __instance, Collider other) { return OwnerOnly(__instance, other); }

    [HarmonyPatch(typeof(CursedShrineShrine), nameof(CursedShrineShrine.OnTriggerExit))]
    [HarmonyPrefix]
    private static bool ShrineExit(CursedShrineShrine __instance, Collider other) { return OwnerOnly(__instance, other); }

    private static bool OwnerOnly(Component obj, Collider other)
    {
        // Returning false skips the game's trigger handler. With the option off, without extra
        // players, or when no owner is recorded, anyone passes; otherwise CoopPlayers.OwnerOnly
        // decides from the collider and the owner.
        if (!Plugin.UniquePickupsOwnerOnly.Value || CoopPlayers.Extras.Count == 0 || obj == null) return true;
        return !_triggerOwner.TryGetValue(obj.Pointer, out var owner) || CoopPlayers.OwnerOnly(other, owner);
    }

    /// <summary>
    /// Same rule as OwnerOnly, read from _owner for secret collectables.
    /// </summary>
    private static bool Allowed(CollectableSecretObject pickup, Collider other)
    {
        if (!Plugin.UniquePickupsOwnerOnly.Value || CoopPlayers.Extras.Count == 0 || pickup == null) return true;
        return !_owner.TryGetValue(pickup.Pointer, out var owner) || CoopPlayers.OwnerOnly(other, owner);
    }
    // While a hero's component generates loot or spawns an orb, its entity owns whatever
    // is set up meanwhile; the previous owner comes back afterwards.
    [HarmonyPatch]
    internal static class Loot
    {
        [HarmonyTargetMethods]
        private static IEnumerable<System.Reflection.MethodBase> GenerateLootMethods()
        {
            // Static methods are matched too; for them __instance is null, so Before sets
            // _generating to null while they run.
            foreach (var type in Owners)
                foreach (var name in new[] { "GenerateLoot", "DoSpawnOrb" })
                    foreach (var m in type.GetMethods(System.Reflection.BindingFlags.Public |
                             System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance |
                             System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly))
                        if (m.Name == name) yield return m;
        }

        [HarmonyPrefix]
        private static void Before(Component __instance, out Entity? __state)
        {
            __state = _generating;
            // The owner is the Entity found on the component's object or its parents. A failed
            // lookup also leaves null, which OnSetup treats as no owner.
            try { _generating = (__instance != null) ? __instance.GetComponentInParent<Entity>() : null; }
            catch { _generating = null; }
        }

        [HarmonyFinalizer]
        private static Exception? After(Exception? __exception, Entity? __state)
        {
            _generating = __state;
            return __exception;
        }
    }
}
