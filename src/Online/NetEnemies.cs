/*
 * Keeps the enemies of an online co-op match the same on every PC, with the host running them and
 * the guests showing copies. On the host, Harmony patches on enemy spawns, boss registration,
 * mineral spawns and AI skill casts give each entity a ushort id. They encode a spawn message,
 * which is kept in _spawnMsg for late joiners, and send it. HostTick then streams positions, life
 * and removals. On a guest, Receive routes these messages to MakePuppet, MakeBoss and MakeOre,
 * which build copies with their AI switched off; Snapshot feeds a short position history that
 * Follow replays. Damage a guest deals to copies is summed, sent back and applied by the host in
 * HostDamage, and WakeAll hands the copies back to their own AI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using BepInEx.Core.Logging.Interpolation;
using HarmonyLib;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityObject = UnityEngine.Object;

namespace SoulstoneCoop.Online;

// The HOST directs the enemies: when one spawns, its exact recipe goes to the guests, where
// that very enemy is made and shown like the host's own, and its AI is switched off so nothing
// happens there twice. Movement on screen follows a short memory of where the host's enemy walked.
internal static class NetEnemies
{
    /// <summary>
    /// Message type bytes, written as byte 0 of every message by Writer; Receive switches on that
    /// byte, and Reader starts reading at offset 1 so it never sees it.
    /// </summary>
    internal const byte MsgSpawn = 6;
    internal const byte MsgSnap = 7;
    internal const byte MsgGone = 8;

    /// <summary>
    /// Prefab address to prefab and its index into EnemyPrefabsUtil._prefabDatas (-1 when unknown);
    /// despite the field name, MakePuppet uses the int as that list index. _addressOf is the
    /// reverse map keyed by the prefab's native pointer, used by the host to name a spawned enemy's
    /// prefab.
    /// </summary>
    private static readonly Dictionary<string, (Entity e, int tier)> _byAddress = new();
    private static readonly Dictionary<IntPtr, string> _addressOf = new();
    /// <summary>
    /// Scene handle the maps were built for; -1 forces Cache to read the lists again on its next
    /// call.
    /// </summary>
    private static int _cachedFor = -1;
    private static float _nextEmptyLog;

    // While the game sets up a map's enemies, the random draw is seeded from the run's seed,
    // the map, the stage and the level, so every PC draws the same enemies.
    private static UnityEngine.Random.State _randomBefore;
    /// <summary>
    /// True only between SeedDraw and EndDraw, so the saved random state is restored exactly once
    /// and never when nothing was saved.
    /// </summary>
    private static bool _seeded;
    /// <summary>
    /// Raised while this class itself spawns a copy, so host-side patches such as BossRegistered
    /// and the titan tier patches can tell the game's own spawns from copies being made here.
    /// </summary>
    internal static bool MakingPuppet;
    /// <summary>
    /// Raised during Kill's lethal health change so HitOnPuppet lets that one change through
    /// instead of clamping it.
    /// </summary>
    private static bool _killing;
    private static float _nextSnap;
    /// <summary>
    /// Counters that cap the "not found" log lines at five each until Clear resets them.
    /// </summary>
    private static int _missing;
    private static int _unknownPrefab;

    // how far behind the host's path a copy walks, in seconds
    private const float Delay = 0.15f;

    /// <summary>
    /// Next network id; it starts at 1 and wraps from 65535 back to 1, skipping 0 because NetIdOf
    /// returns 0 for "no id".
    /// </summary>
    private static ushort _nextId = 1;
    /// <summary>
    /// Host side: entity pointer to id. _hostTracked maps the id back to the entity and is what
    /// HostTick walks; _spawnMsg keeps each living entity's last spawn message so ResendTo can
    /// replay it.
    /// </summary>
    private static readonly Dictionary<IntPtr, ushort> _idOf = new();
    private static readonly Dictionary<ushort, Entity> _hostTracked = new();
    private static readonly Dictionary<ushort, byte[]> _spawnMsg = new();
    /// <summary>
    /// Prefab pointers for which the altar lookup in LearnTaskElites has already run since the last
    /// cache rebuild, so a prefab that stays unknown triggers that scan once.
    /// </summary>
    private static readonly HashSet<IntPtr> _triedTasks = new();
    /// <summary>
    /// Scratch list of ids to drop, cleared and reused by HostTick and GuestTick; entries are
    /// collected here because a dictionary can't be changed while it is being enumerated.
    /// </summary>
    private static readonly List<ushort> _dead = new();
    /// <summary>
    /// Guest side: ore prefab name to prefab found among loaded assets, so later ores of the same
    /// name skip the search.
    /// </summary>
    private static readonly Dictionary<string, Entity> _orePrefabs = new();
    private static readonly Dictionary<ushort, Vector3> _orePos = new();
    /// <summary>
    /// Guest side: id to the local copy; _puppetIds is its reverse, keyed by the copy's native
    /// pointer.
    /// </summary>
    private static readonly Dictionary<ushort, Puppet> _puppets = new();
    private static readonly Stopwatch _spawnClock = new();
    /// <summary>
    /// Guest side: damage dealt here to each copy since the last SendDamage, as a positive sum.
    /// </summary>
    private static readonly Dictionary<ushort, float> _damage = new();
    private static readonly Dictionary<string, int> _hitTrace = new();
    private static readonly Dictionary<IntPtr, ushort> _puppetIds = new();
    /// <summary>
    /// Keys already logged by BossCast and Ready; a "!" prefix marks exception texts and "?" marks
    /// skills that weren't ready, so the same name can log once in each kind.
    /// </summary>
    private static readonly HashSet<string> _castMissing = new();
    /// <summary>
    /// Host ids that belong to bosses; HostTick keeps them tracked while switched off, and
    /// BossCasts sends all their casts.
    /// </summary>
    private static readonly HashSet<ushort> _hostBosses = new();
    /// <summary>
    /// Tiers of the boss the game is spawning right now, caught by the altar and titan patches and
    /// read by BossRegistered; -1 means none known.
    /// </summary>
    private static int _pendTier = -1;
    private static int _pendSkill;
    private static int _pendSim = 1;
    private static bool _loggedBossList;
    private static int _damageApplied;
    private static int _damageLost;
    private static float _nextDamageLog;

    /// <summary>
    /// Writes each message both to the plugin's log with an "[Online] " prefix and to OnlineLog.
    /// </summary>
    private static void Info(string msg) { Plugin.Log.LogInfo("[Online] " + msg); OnlineLog.Write(msg); }

    /// <summary>
    /// Builds the address maps from the game's five normal tiers, five elite tiers and five
    /// elite-group tiers. It rebuilds only when the active scene changes or the maps are still
    /// empty, so callers can call it before every lookup.
    /// </summary>
    private static void Cache()
    {
        var sceneHandle = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
        // An empty map is read again on every call, since the game's lists may not be filled yet
        // when the first lookup happens.
        if (_cachedFor == sceneHandle && _byAddress.Count > 0) return;
        // Clearing _triedTasks lets each unknown prefab have its altar lookup again in the new
        // scene.
        _cachedFor = sceneHandle; _byAddress.Clear(); _addressOf.Clear(); _triedTasks.Clear();
        void Add(Il2CppSystem.Collections.Generic.List<EnemyPrefabByPowerWithData> list)
        {
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                try
                {
                    var e = list[i]; var address = e.PrefabAddress;
                    // The first list that names an address wins; later duplicates keep neither
                    // their prefab nor their index.
                    if (string.IsNullOrEmpty(address) || _byAddress.ContainsKey(address)) continue;
                    var prefab = e.Prefab;                  // reads & caches, as the game's own setup does
                    _byAddress[address] = (prefab, e.PrefabDataIndex);
                    // A prefab that can't be loaded still gets its address entry, but no reverse
                    // entry, so host spawns of it aren't matched.
                    if (prefab != null) _addressOf[prefab.Pointer] = address;
                }
                catch { }
            }
        }
        // Elite GROUPS keep their pairs in two parallel arrays, not in per-enemy entries, so the
        // address of a group's enemy has to be read out of those.
        void AddGroups(Il2CppSystem.Collections.Generic.List<EnemyPrefabGroupByPowerWithData> list)
        {
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                try
                {
                    var g = list[i];
                    var addresses = g.PrefabAddresses;
                    var indexes = g.PrefabDataIndex;
                    for (int j = 0; addresses != null && j < addresses.Length; j++)
                    {
                        var address = addresses[j];
                        if (string.IsNullOrEmpty(address) || _byAddress.ContainsKey(address)) continue;
                        // A throwaway entry is built only so its Prefab getter loads the prefab
                        // for this address.
                        var probe = new EnemyPrefabByPowerWithData { PrefabAddress = address };
                        var prefab = probe.Prefab;          // reads & caches, as the game's own setup does
                        // The index pairs with the address by position; when the index array is
                        // missing or shorter, the index is recorded as -1.
                        _byAddress[address] = (prefab, indexes != null && j < indexes.Length ? indexes[j] : -1);
                        if (prefab != null) _addressOf[prefab.Pointer] = address;
                    }
                }
                catch { }
            }
        }
        // Normal tiers are read before elite ones, so an address found in both keeps the normal
        // entry's index.
        Add(EnemyPrefabsUtil.Tier1); Add(EnemyPrefabsUtil.Tier2); Add(EnemyPrefabsUtil.Tier3);
        Add(EnemyPrefabsUtil.Tier4); Add(EnemyPrefabsUtil.Tier5);
        Add(EnemyPrefabsUtil.Tier1Elite); Add(EnemyPrefabsUtil.Tier2Elite); Add(EnemyPrefabsUtil.Tier3Elite);
        Add(EnemyPrefabsUtil.Tier4Elite); Add(EnemyPrefabsUtil.Tier5Elite);
        AddGroups(EnemyPrefabsUtil.Tier1EliteGroups); AddGroups(EnemyPrefabsUtil.Tier2EliteGroups);
        AddGroups(EnemyPrefabsUtil.Tier3EliteGroups); AddGroups(EnemyPrefabsUtil.Tier4EliteGroups);
        AddGroups(EnemyPrefabsUtil.Tier5EliteGroups);
        // A successful read is always logged; an empty one at most once a minute.
        if (_byAddress.Count > 0 || Time.unscaledTime >= _nextEmptyLog)
        { _nextEmptyLog = Time.unscaledTime + 60f; Info($"enemy lists read: {_byAddress.Count} prefabs."); }
    }

    /// <summary>
    /// Seeds Unity's random draw from the lobby's "run" value, the map, the stage flag and the
    /// endless level, so each PC in the lobby draws the same enemy lists for the map.
    /// </summary>
    private static void SeedDraw(string mapId, int stage)
    {
        _seeded = false;
        // Outside a lobby the draw is left alone and _seeded stays false, so EndDraw restores
        // nothing.
        if (!OnlineSession.InLobby) return;
        // A 32-bit FNV-1a hash over the joined string: each character is xored in and the result
        // multiplied by the prime, with uint arithmetic wrapping.
        uint h = 2166136261;
        string s = $"{OnlineSession.GetLobby("run")}|{mapId}|{stage}|{GameManagerUtil.CurrentEndlessLevel}";
        for (int i = 0; i < s.Length; i++) h = (h ^ s[i]) * 16777619u;
        // The game's random state is saved first so EndDraw can put it back and later draws go on
        // as if nothing had been seeded.
        _randomBefore = UnityEngine.Random.state;
        // The unchecked cast keeps all 32 bits: a hash such as 2166136261 becomes the negative
        // seed -2128831035.
        UnityEngine.Random.InitState(unchecked((int)h));
        _seeded = true;
        Info($"enemy draw for '{mapId}': seed {h} (stage {stage}, level {GameManagerUtil.CurrentEndlessLevel}).");
    }

    private static void EndDraw()
    {
        if (!_seeded) return;
        _seeded = false;
        UnityEngine.Random.state = _randomBefore;
    }

    /// <summary>
    /// Setup's isEndless is passed on as the stage, 1 for endless and 0 otherwise.
    /// </summary>
    [HarmonyPatch(typeof(EnemyPrefabsUtil), "Setup"), HarmonyPrefix]
    private static void BeforeSetup(string mapId, bool isEndless) => SeedDraw(mapId, isEndless ? 1 : 0);

    /// <summary>
    /// As a finalizer this runs even when Setup throws, and returning the exception unchanged lets
    /// Harmony rethrow it.
    /// </summary>
    [HarmonyPatch(typeof(EnemyPrefabsUtil), "Setup"), HarmonyFinalizer]
    private static Exception AfterSetup(Exception __exception)
    {
        EndDraw();
        return __exception;
    }

    // On the host: every enemy the game spawns goes to the guests with its list address.
    [HarmonyPatch(typeof(EnemyPrefabsUtil), "SpawnEnemyEntity"), HarmonyPostfix]
    private static void Spawned(EntityByEnemyPrefabData prefabData, bool isElite, Entity __result)
    {
        // Host only; null results from a failed spawn are ignored.
        if (__result == null || !OnlineSession.IsHost) return;
        try
        {
            Cache();
            var prefab = prefabData.Prefab;
            // An unknown prefab may be an altar elite that isn't in the tier lists, so the map's
            // altar tasks are read once per prefab before giving up.
            if (prefab != null && !_addressOf.ContainsKey(prefab.Pointer) && _triedTasks.Add(prefab.Pointer)) LearnTaskElites();
            if (prefab == null || !_addressOf.TryGetValue(prefab.Pointer, out var address))
            {
                if (_unknownPrefab++ < 5) Info("enemy '" + (prefab != null ? prefab.name : "?") + "' not in the game's lists: not copied to the guests.");
                return;
            }
            // If this native object already carries an id, the guests are told to drop that old
            // copy before a new id is issued.
            if (_idOf.TryGetValue(__result.Pointer, out var old)) Gone(old);
            // After id 65535 the increment wraps _nextId to 0, which is then set to 1.
            ushort id = _nextId++;
            if (_nextId == 0) _nextId = 1;
            _idOf[__result.Pointer] = id;
            _hostTracked[id] = __result;
            var t = __result.transform;
            var w = new Writer(MsgSpawn);
            // Spawn layout: type, id (u16), tier (u8), elite flag (u8), position (3 floats), yaw
            // (float), prefab address (length-prefixed UTF-8); MakePuppet reads the same fields in
            // the same order.
            w.U16(id); w.U8((byte)prefabData.Tier); w.U8((byte)(isElite ? 1 : 0));
            w.V3(t.position); w.F(t.eulerAngles.y); w.Str(address);
            var msg = w.Done();
            _spawnMsg[id] = msg;
            // Sent reliably, since a lost spawn would leave the guest without the copy for the
            // rest of its life.
            OnlineSession.SendGuests(msg, true);
        }
        catch (Exception ex) { Info("enemy spawn to guests: " + ex.Message); }
    }

    // Elites of a map's altar tasks come from the task's own group list, not the tier lists.
    private static void LearnTaskElites()
    {
        int before = _byAddress.Count;
        try
        {
            foreach (var task in UnityObject.FindObjectsOfType<MapKillElitesInAreaTask>())
            {
                var groups = task?._possibleEliteGroupsCachedData;
                for (int i = 0; groups != null && i < groups.Count; i++)
                {
                    var addresses = groups[i].PrefabAddresses;
                    var indexes = groups[i].PrefabDataIndex;
                    for (int j = 0; addresses != null && j < addresses.Length; j++)
                    {
                        var address = addresses[j];
                        if (string.IsNullOrEmpty(address) || _byAddress.ContainsKey(address)) continue;
                        var prefab = new EnemyPrefabByPowerWithData { PrefabAddress = address }.Prefab;
                        _byAddress[address] = (prefab, indexes != null && j < indexes.Length ? indexes[j] : -1);
                        if (prefab != null) _addressOf[prefab.Pointer] = address;
                    }
                }
            }
        }
        catch (Exception ex) { Info("altar elites: " + ex.Message); }
        // Logs only when at least one new address was learned.
        if (_byAddress.Count > before)
            Info($"altar elites: {_byAddress.Count - before} enemy address(es) learned from the map's altars (now copied to the guests).");
    }

    /// <summary>
    /// Drops the host's record of an id and tells the guests to remove their copy; callers remove
    /// the _idOf entry themselves when they have the entity.
    /// </summary>
    private static void Gone(ushort id)
    {
        _hostTracked.Remove(id);
        _spawnMsg.Remove(id);
        var w = new Writer(MsgGone);
        w.U16(id);
        OnlineSession.SendGuests(w.Done(), true);
    }

    /// <summary>
    /// _inMineral is true only while SpawnMineral runs, so OreMade reacts just to entities set up
    /// inside that call; the finalizer lowers it even if SpawnMineral throws.
    /// </summary>
    [HarmonyPatch(typeof(GameManagerMineralSpawnComponent), "SpawnMineral"), HarmonyPrefix]
    private static void MineralIn() => _inMineral = true;

    [HarmonyPatch(typeof(GameManagerMineralSpawnComponent), "SpawnMineral"), HarmonyFinalizer]
    private static Exception MineralOut(Exception __exception)
    {
        _inMineral = false;
        return __exception;
    }

    // An ore set up while the host spawns minerals goes to the guests by its prefab name.
    [HarmonyPatch(typeof(Entity), "Setup", new Type[0]), HarmonyPostfix]
    private static void OreMade(Entity __instance)
    {
        // Only on the host, and only inside a mineral spawn.
        if (!_inMineral || __instance == null || !OnlineSession.IsHost) return;
        try
        {
            // An entity set up twice keeps its first id and is not sent again.
            if (_idOf.ContainsKey(__instance.Pointer)) return;
            ushort id = _nextId++;
            if (_nextId == 0) _nextId = 1;
            _idOf[__instance.Pointer] = id;
            _hostTracked[id] = __instance;
            var t = __instance.transform;
            // The guest looks the ore up by this bare prefab name, so the "(Clone)" suffix Unity
            // adds to instances is removed.
            string name = __instance.name.Replace("(Clone)", "").Trim();
            // Ore layout: type, id, position, yaw, prefab name; MakeOre reads it in that order.
            var w = new Writer(MsgOre);
            w.U16(id); w.V3(t.position); w.F(t.eulerAngles.y); w.Str(name);
            var msg = w.Done();
            _spawnMsg[id] = msg;
            // With no guest in the session the message is only stored; ResendTo delivers it when a
            // guest joins.
            if (OnlineSession.Members.Count >= 2) OnlineSession.SendGuests(msg, true);
            if (_oresLogged++ < 20) Info($"ore '{name}' sent to the guests (id {id}, at {t.position.x:0},{t.position.z:0}).");
        }
        catch (Exception ex) { Info("ore to guests: " + ex.Message); }
    }

    /// <summary>
    /// Guest side: makes a local ore from the host's message, unless a live copy with that id
    /// already exists from a resend.
    /// </summary>
    private static void MakeOre(byte[] b)
    {
        try
        {
            var r = new Reader(b); ushort id = r.U16(); Vector3 pos = r.V3(); float yaw = r.F(); string name = r.Str();
            if (_puppets.TryGetValue(id, out var existing) && existing.E != null && !existing.E.WasCollected) return;
            // A missing, null or destroyed cached prefab triggers a new search.
            if (!_orePrefabs.TryGetValue(name, out var prefab) || prefab == null || prefab.WasCollected)
            {
                prefab = null;
                foreach (var candidate in Resources.FindObjectsOfTypeAll<Entity>())
                {
                    if (candidate == null) continue;
                    // Resources.FindObjectsOfTypeAll also returns assets that aren't in a scene;
                    // an invalid scene marks such a prefab asset rather than a placed instance.
                    if (!candidate.gameObject.scene.IsValid() && candidate.name == name) { prefab = candidate; break; }
                }
                _orePrefabs[name] = prefab;
            }
            if (prefab == null)
            {
                if (_missing++ < 5) Info("host's ore '" + name + "': its prefab isn't loaded here, not shown.");
                return;
            }
            // The flag is raised across instantiation and Setup, and the finally lowers it even if
            // either throws.
            MakingPuppet = true;
            Entity copy;
            try
            {
                ResourcesUtil.GetPrefabInstance<Entity>(prefab, pos, Quaternion.Euler(0f, yaw, 0f), out copy);
                copy?.Setup();
            }
            finally { MakingPuppet = false; }
            if (copy == null) return;
            // The copy must not be recycled by distance or counted against the unit limit; it
            // lives until the host sends its removal.
            copy.CanBeRecycledByDistance = false;
            SetIgnoredByLimit(copy, true);
            _puppets[id] = new Puppet { E = copy, Target = pos, Msg = b };
            _puppetIds[copy.Pointer] = id;
            if (_oresMade++ < 20) Info($"host's ore '{name}' made here (id {id}, at {pos.x:0},{pos.z:0}).");
        }
        catch (Exception ex) { Info("making the host's ore: " + ex.Message); }
    }

    /// <summary>
    /// Calls to this method are compiled away unless COOP_TESTING is defined, as [Conditional]
    /// does.
    /// </summary>
    [Conditional("COOP_TESTING")]
    private static void OrePlace(ushort id, Vector3 p)
    {
        // The map is emptied once it holds more than 300 entries, keeping it small.
        if (_orePos.Count > 300) _orePos.Clear();
        _orePos[id] = p;
    }

    /// <summary>
    /// Logging only: it finds the recorded ore within 3 units of the loot's source on the ground
    /// plane (squared distance 9), logs the item drops once for it and leaves the loot untouched.
    /// </summary>
    [HarmonyPatch(typeof(LootUtil), "ProcessLoot"), HarmonyPrefix]
    private static void OreLoot(Il2CppSystem.Collections.Generic.List<ItemDropRuntimeData> possibleItems, Vector3 sourcePosition)
    {
        if (_orePos.Count == 0 || possibleItems == null || possibleItems.Count == 0) return;
        try
        {
            ushort oreId = 0;
            bool found = false;
            foreach (var kv in _orePos)
            {
                var off = kv.Value - sourcePosition;
                off.y = 0f;
                if (off.sqrMagnitude <= 9f) { oreId = kv.Key; found = true; break; }
            }
            if (!found) return;
            // Removed so each ore's loot is logged at most once.
            _orePos.Remove(oreId);
            var drops = new StringBuilder();
            for (int i = 0; i < possibleItems.Count; i++)
            {
                var item = possibleItems[i];
                drops.Append($" {(item.ItemDefinition != null ? $"{item.ItemDefinition.ItemId} ({item.ItemDefinition.ItemType})" : "?")} x{item.QuantityMin}-{item.QuantityMax} ({item.Chance:P0});");
            }
            Plugin.Log.LogInfo($"[Ore] minerals credited here: ore #{oreId} broke, its loot processed once on this PC ({(OnlineSession.IsHost ? "host" : "guest")}), {possibleItems.Count} item drop(s):{drops}");
        }
        catch { }
    }

    // Sends where the host's enemies stand and how much life they have left.
    internal static void HostTick()
    {
        // Sends a snapshot of every tracked host entity at 15 per second with guests in the
        // session and once a second when alone, and sends a removal for each entity that died or
        // was switched off.
        if (_hostTracked.Count == 0 || Time.unscaledTime < _nextSnap) return;
        bool alone = OnlineSession.Members.Count < 2;
        _nextSnap = Time.unscaledTime + (alone ? 1f : 1f / 15f);
        _dead.Clear();
        var w = new Writer(MsgSnap);
        // The count is unknown until the loop ends, so a zero placeholder takes bytes 1 and 2 and
        // is overwritten below.
        w.U16(0);
        int count = 0;
        foreach (var kv in _hostTracked)
        {
            var e = kv.Value;
            bool living = e != null && !e.WasCollected && e._health != null && !e._health.HasBeenKilled;
            // Dead, destroyed or inactive entities leave tracking, except living bosses, which may
            // be switched off for a while.
            if (!living || !e.gameObject.activeInHierarchy)
            {
                // a living boss switched off for a while stays tracked
                if (living && _hostBosses.Contains(kv.Key)) continue;
                _dead.Add(kv.Key);
                _hostBosses.Remove(kv.Key);
                continue;
            }
            w.U16(kv.Key);
            w.V3(e.transform.position);
            // At least 1, so an entity without stats or with zero max life can't divide by zero.
            float max = Math.Max(1f, e._stats != null ? e._stats.GetMaxHealth() : 1f);
            // Life is sent as a byte scaled to 255 and never 0 for a living enemy: 50 of 200 life
            // gives 63.75, which rounds to 64.
            w.U8((byte)Mathf.Clamp(Mathf.RoundToInt(e._health.CurrentHealth / max * 255f), 1, 255));
            count++;
        }
        foreach (var id in _dead)
        {
            // The entity's pointer mapping goes too, so a later spawn reusing the object gets a
            // fresh id.
            if (_hostTracked.TryGetValue(id, out var e) && e != null) _idOf.Remove(e.Pointer);
            Gone(id);
        }
        // With nothing alive, no snapshot is sent; the removals above have already gone out.
        if (count == 0) return;
        var msg = w.Done();
        // The count is patched in little-endian order, matching Reader.U16.
        msg[1] = (byte)(count & 255);
        msg[2] = (byte)(count >> 8);
        // Unreliable, since the next snapshot supersedes a lost one.
        OnlineSession.SendGuests(msg, false);
    }

    internal const byte MsgBoss = 14;
    internal const byte MsgOre = 40;
    internal const byte MsgDamage = 11;
    internal const byte MsgBossCast = 31;
    private static float _nextDamage;
    private static float _nextHitTrace;
    private static int _commonCastsSent;
    private static float _nextCastLog;
    private static int _castsShown;
    private static bool _inMineral;
    private static int _oresLogged;
    private static int _oresMade;
    private static int _atkCount;
    private static int _atkAway;
    private static float _atkWorst;
    private static float _nextAtkTrace;

    // New guests get every living enemy.
    internal static void ResendTo(ulong guest)
    {
        foreach (var b in _spawnMsg.Values)
            OnlineSession.SendTo(guest, b, reliable: true);
        if (_spawnMsg.Count > 0) Info($"{_spawnMsg.Count} living enemies sent again to {OnlineSession.Name(guest)}.");
    }

    internal static int PuppetCount => _puppets.Count;

    /// <summary>
    /// Guest side entry point for enemy messages from the host.
    /// </summary>
    internal static void Receive(byte[] b)
    {
        // Before the match is running, spawn, boss and ore messages are held (up to 400) for
        // FlushEarly, and a removal deletes held messages with the same id; snapshots and other
        // types are dropped.
        if (!CoopInput.InMatch() || !NetStart.Started)
        {
            if ((b[0] == MsgSpawn || b[0] == MsgBoss || b[0] == MsgOre) && _early.Count < 400) { _early.Add(b); return; }
            if (b[0] == MsgGone && b.Length >= 3)
            {
                int gid = BitConverter.ToUInt16(b, 1);
                // Bytes 1 and 2 hold the id in the spawn, boss and ore layouts alike.
                _early.RemoveAll(x => x.Length >= 3 && BitConverter.ToUInt16(x, 1) == gid);
            }
            return;
        }
        switch (b[0])
        {
            // Common spawns are queued and built a few per frame by MakeQueued; bosses and ores
            // are made at once.
            case MsgSpawn: _queued.Add(b); return;
            case MsgBoss: MakeBoss(b); return;
            case MsgOre: MakeOre(b); return;
            case MsgBossCast: BossCast(b); return;
            case MsgSnap: Snapshot(b); return;
            case MsgGone:
            {
                int gid = BitConverter.ToUInt16(b, 1);
                // A spawn still waiting in the queue is discarded so it is never built; a copy
                // already made is killed.
                _queued.RemoveAll(x => x.Length >= 3 && BitConverter.ToUInt16(x, 1) == gid);
                Kill((ushort)gid);
                return;
            }
        }
    }

    // Spawns that arrive before the match has started wait in _early; in the match they are
    // queued and made a few at a time, within a small time budget per frame.
    private static readonly List<byte[]> _early = new();
    private static readonly List<byte[]> _queued = new();

    internal static bool IsPuppet(Entity e) => e != null && _puppetIds.ContainsKey(e.Pointer);

    /// <summary>
    /// Builds queued copies, taking at least one per call and stopping once 2 ms have passed, or 6
    /// ms when more than 60 are waiting; e.g. 100 queued spawns get a 6 ms budget this frame.
    /// </summary>
    private static void MakeQueued()
    {
        if (_queued.Count == 0) return;
        double budget = _queued.Count > 60 ? 6.0 : 2.0;
        _spawnClock.Restart();
        int done = 0;
        while (done < _queued.Count && (done == 0 || _spawnClock.Elapsed.TotalMilliseconds < budget))
        {
            MakePuppet(_queued[done++]);
        }
        // Only the messages actually built are removed, so the rest wait for the next frame in
        // arrival order.
        _queued.RemoveRange(0, done);
    }

    // Plays the held-back enemies out, in the order they arrived.
    internal static void FlushEarly()
    { foreach (var b in _early) { if (b[0] == MsgBoss) MakeBoss(b); else if (b[0] == MsgOre) MakeOre(b); else MakePuppet(b); } _early.Clear(); }

    /// <summary>
    /// Guest side: makes the copy of one host spawn with the game's own SpawnEnemyEntity, then
    /// switches off its AI and places it where the host's enemy stands.
    /// </summary>
    private static void MakePuppet(byte[] b)
    {
        try
        {
            var r = new Reader(b); ushort id = r.U16(); int tier = r.U8();
            bool elite = r.U8() == 1; Vector3 pos = r.V3(); float yaw = r.F(); string address = r.Str();
            // A resent message for an id whose copy is still alive is ignored.
            if (_puppets.TryGetValue(id, out var existing) && existing.E != null && !existing.E.WasCollected) return;
            Cache();
            if (!_byAddress.TryGetValue(address, out var rec) || rec.e == null)
            {
                // not in the game's own list: copy it from its address directly
                Entity prefab = null; try { prefab = new EnemyPrefabByPowerWithData { PrefabAddress = address }.Prefab; } catch { }
                if (prefab == null) { if (_missing++ < 5) Info($"host's enemy '{address}' not found here: not shown."); return; }
                // Stored with index -1, so the branch below picks a prefab data entry for it.
                _byAddress[address] = rec = (prefab, -1);
            }
            var prefabs = EnemyPrefabsUtil._prefabDatas;
            var data = new EntityByEnemyPrefabData { Tier = tier, Prefab = rec.e };
            // A recorded index is used when it lies inside the game's prefab data list.
            if (prefabs != null && rec.tier >= 0 && rec.tier < prefabs.Count) data.PrefabData = prefabs[rec.tier];
            else
            {
                // no recorded index (a prefab made straight from its address): find the lists'
                // own entry for this enemy and tier instead - SpawnEnemyEntity reads the prefab
                // data unguarded either way.
                bool found = false;
                for (int i = 0; prefabs != null && i < prefabs.Count && !found; i++)
                {
                    var sets = prefabs[i].DataPerTier;
                    // The first entry with the same elite flag whose per-tier sets reach this tier
                    // is taken; an entry without per-tier sets is accepted too.
                    if (prefabs[i].IsElite != elite || (sets != null && tier >= sets.Length)) continue;
                    data.PrefabData = prefabs[i]; found = true;
                }
                // Without any matching entry the spawn is skipped, since SpawnEnemyEntity would
                // read a null prefab data.
                if (!found) return;
            }
            MakingPuppet = true;
            Entity copy;
            try { copy = EnemyPrefabsUtil.SpawnEnemyEntity(data, 0f, elite, pos); }
            finally { MakingPuppet = false; }
            if (copy == null) return;
            copy.CanBeRecycledByDistance = false;
            SetIgnoredByLimit(copy, true);
            // host-driven: no AI brain of its own
            foreach (var ai in copy.GetComponents<BasicAIComponent>())
            {
                // Its target refresh is stopped and the component disabled so the copy never acts
                // on its own; WakeAll undoes both.
                try { ai.StopRefreshingTarget(); } catch { }
                ai.enabled = false;
            }
            Place(copy, pos, yaw, teleport: true);
            _puppets[id] = new Puppet { E = copy, Target = pos, Msg = b };
            _puppetIds[copy.Pointer] = id;
        }
        catch (Exception ex) { Info("making the host's enemy: " + ex.Message); }
    }

    /// <summary>
    /// Guest side: reads the host's snapshot, count first, then id, position and life byte per
    /// entity, updating only copies that exist and aren't dying.
    /// </summary>
    private static void Snapshot(byte[] b)
    {
        var r = new Reader(b); int n = r.U16();
        for (int k = 0; k < n; k++)
        {
            ushort id = r.U16(); Vector3 pos = r.V3(); float hp = r.U8() / 255f;
            if (!_puppets.TryGetValue(id, out var p) || p.Dying) continue;
            // Only a changed position enters the history, so an enemy standing still doesn't fill
            // it with copies of the same point under new times.
            if (p.Target != pos)
            {
                p.Fresh = true;
                // Shifts the four-entry history so index 0 always holds the newest position and
                // its arrival time.
                for (int i = 3; i > 0; i--) { p.SnapT[i] = p.SnapT[i - 1]; p.SnapP[i] = p.SnapP[i - 1]; }
                p.SnapT[0] = Time.unscaledTime; p.SnapP[0] = pos;
                if (p.Snaps < 4) p.Snaps++;
            }
            p.Target = pos; p.Hp = hp;
        }
    }

    // The host's kill, played out here too.
    private static void Kill(ushort id)
    {
        // The copy is unregistered first, so it is gone from tracking even if it is already dead
        // or the kill below fails.
        if (!_puppets.TryGetValue(id, out var p)) return;
        _puppets.Remove(id);
        var e = p.E;
        if (e != null) _puppetIds.Remove(e.Pointer);
        if (e == null || e.WasCollected || e._health == null || e._health.HasBeenKilled) return;
        // A boss copy may be handed to CoopBossTransitions for its final scene; when that happens,
        // no kill is done here.
        if (p.Boss && CoopBossTransitions.PlayFinal(e)) return;
        if (p.Boss) NetCrusade.KillOwnTitan(e);
        p.Dying = true;
        _killing = true;
        try
        {
            try { if (p.Body != null) p.Body.isKinematic = false; } catch { }
            float max = Math.Max(1f, e._stats != null ? e._stats.GetMaxHealth() : 1f);
            // Invulnerability is cleared and a hundred times the max life is taken, e.g. -50000
            // for 500 life, so the change is lethal however it is reduced.
            e._health.InvulnerabilityTime = 0f;
            UnitUtil.ChangeEntityHealth(null, e, -max * 100f, true, out _, out _, out _);
        }
        catch (Exception ex) { Info("enemy death: " + ex.Message); }
        finally { _killing = false; }
    }

    /// <summary>
    /// Guest side per-frame work: sends collected damage, builds queued copies, then moves each
    /// copy toward the host's positions and shows the host's life.
    /// </summary>
    internal static void GuestTick()
    {
        SendDamage();
        MakeQueued();
        if (_puppets.Count == 0) return;
        // A frame-rate independent blend: at 60 fps, with dt near 0.0167, it is 1 - e^-0.2, about
        // 0.18 of the remaining gap per frame.
        float blend = 1f - Mathf.Exp(-12f * Time.deltaTime);
        _dead.Clear();
        foreach (var kv in _puppets)
        {
            var p = kv.Value;
            var e = p.E;
            // Copies that were destroyed, and inactive non-boss copies, are dropped; an inactive
            // boss copy is kept but not moved.
            if (e == null || e.WasCollected || (!p.Boss && !e.gameObject.activeInHierarchy)) { _dead.Add(kv.Key); continue; }
            if (!e.gameObject.activeInHierarchy || CoopBossTransitions.FrozenCopy(e)) continue;
            var pos = e.transform.position;
            var delta = p.Target - pos;
            var walker = e.Character.HasReference ? e.Character.Reference : null;
            // Copies with a character controller walk via Follow; others are moved directly,
            // jumping when more than 3 units away and otherwise easing in, and only when more than
            // 0.02 units off.
            if (walker != null) Follow(p, e, walker, pos);
            else if (delta.sqrMagnitude > 0.0004f)
                Place(e, delta.sqrMagnitude > 9f ? p.Target : Vector3.Lerp(pos, p.Target, blend),
                    Quaternion.LookRotation(new Vector3(delta.x, 0f, delta.z)).eulerAngles.y, false);
            // Life is written only when the host's value differs from what was last shown, at
            // least 1 so the copy never dies from this write.
            if (p.HpShown != p.Hp)
            {
                try
                {
                    float max = Math.Max(1f, e._stats != null ? e._stats.GetMaxHealth() : 1f);
                    e._health.CurrentHealth = Math.Max(1f, max * p.Hp);
                    p.HpShown = p.Hp;
                }
                catch { }
            }
        }
        foreach (var id in _dead)
        {
            if (_puppets.TryGetValue(id, out var p) && p.E != null) _puppetIds.Remove(p.E.Pointer);
            _puppets.Remove(id);
        }
    }

    // Walks the copy along the host's path, a little behind, between the last snapshots.
    private static void Follow(Puppet p, Entity e, ECM2.Characters.ModifiedCharacter walker, Vector3 pos)
    {
        try
        {
            // Done once per copy: make sure it can walk, stop any movement, cache its Rigidbody,
            // start the goal tracking at its current spot, and let common enemies face where they
            // move.
            if (!p.Locked)
            {
                p.Locked = true;
                if (walker._movementMode == ECM2.Characters.MovementMode.None) walker.SetMovementMode(ECM2.Characters.MovementMode.Walking);
                walker.StopMovement();
                p.Body ??= e.GetComponent<Rigidbody>();
                p.LastTo = pos;
                if (!p.Boss) walker.SetRotationMode(ECM2.Characters.RotationMode.OrientToMovement, null);
            }
            // The body is kept non-kinematic each frame so the controller can move it.
            if (p.Body != null && p.Body.isKinematic) p.Body.isKinematic = false;
        }
        catch { }
        float at = Time.unscaledTime - Delay;
        Vector3 goal;
        // No history yet means the last reported position; one entry, or a delayed time past the
        // newest entry, means the newest position.
        if (p.Snaps == 0) goal = p.Target;
        else if (p.Snaps == 1 || at >= p.SnapT[0]) goal = p.SnapP[0];
        else
        {
            // If every entry is newer than the delayed time, the oldest position is used.
            goal = p.SnapP[p.Snaps - 1];
            // Finds the newest entry older than the delayed time and interpolates toward the next
            // newer one: entries at 10.00 and 9.93 with now 10.10 give 9.95, so f = 0.02/0.07,
            // about 0.29 of the way from the older to the newer point.
            for (int i = 1; i < p.Snaps; i++)
            {
                if (p.SnapT[i] > at) continue;
                float span = p.SnapT[i - 1] - p.SnapT[i];
                float f = span > 0.0001f ? (at - p.SnapT[i]) / span : 1f;
                goal = Vector3.Lerp(p.SnapP[i], p.SnapP[i - 1], Mathf.Clamp01(f));
                break;
            }
        }
        float dt = Mathf.Max(0.0001f, Time.deltaTime);
        // The goal's own motion this frame, flattened to the ground plane, so the copy moves at
        // the host's pace.
        var velocity = (goal - p.LastTo) / dt;
        velocity.y = 0f;
        p.LastTo = goal;
        var offset = goal - pos;
        offset.y = 0f;
        try
        {
            // More than 3 units off on the ground plane, the copy is teleported to the goal and
            // stops.
            if (offset.sqrMagnitude > 9f)
            {
                walker.Teleport(goal);
                walker.MovementDirection = Vector3.zero;
                return;
            }
            float maxSpeed = Mathf.Max(0.1f, walker.GetMaxSpeed());
            // Adds a correction of 4 times the remaining offset, e.g. 0.5 units behind adds 2
            // units per second; below 0.2 units per second the copy stands still.
            var want = velocity + offset * 4f;
            if (want.sqrMagnitude < 0.04f) want = Vector3.zero;
            p.LastWant = want;
            if (!p.Boss && p.AttackUntil > Time.unscaledTime)
            {
                // stands still, facing its target, while it attacks
                walker.MovementDirection = Vector3.zero;
                if (p.AttackTarget != null)
                {
                    var look = p.AttackTarget.position - pos;
                    look.y = 0f;
                    if (look.sqrMagnitude > 0.01f) e.transform.rotation = Quaternion.LookRotation(look);
                }
                return;
            }
            // The controller takes a direction scaled by its max speed, at most length 1.
            walker.MovementDirection = Vector3.ClampMagnitude(want / maxSpeed, 1f);
        }
        catch { }
    }

    /// <summary>
    /// Walkers are teleported only when asked to; otherwise, or if the teleport throws, the
    /// transform is set directly. The yaw is always applied.
    /// </summary>
    private static void Place(Entity e, Vector3 pos, float yaw, bool teleport)
    {
        var walker = e.Character.HasReference ? e.Character.Reference : null;
        bool moved = false;
        if (walker != null && teleport)
        {
            try { walker.Teleport(pos); moved = true; } catch { }
        }
        if (!moved) e.transform.position = pos;
        e.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
    }

    // On a guest: damage to a copy is collected for the host, and the copy itself never dies here.
    [HarmonyPatch(typeof(UnitUtil), "ChangeEntityHealth"), HarmonyPrefix]
    private static void HitOnPuppet(Entity attackerEntity, Entity targetEntity, ref float healthChange)
    {
        // Only negative changes on a guest count, and never Kill's own lethal change.
        if (_killing || healthChange >= 0f || _puppets.Count == 0 || targetEntity == null || !OnlineSession.IsGuest) return;
        try
        {
            var health = targetEntity._health;
            if (health == null || !_puppetIds.TryGetValue(targetEntity.Pointer, out var id)) return;
            if (health.InvulnerabilityTime > 0f || CoopBossTransitions.KillingAll) return;
            // Hits from other network copies (NetCopies) are left alone and not collected.
            if (NetCopies.IsCopy(attackerEntity)) return;
            // Damage from a copy to another copy is clamped like any hit but not sent, so the host
            // isn't charged for it.
            if (attackerEntity == null || !_puppetIds.ContainsKey(attackerEntity.Pointer))
            {
                _damage.TryGetValue(id, out var sum);
                // healthChange is negative, so subtracting it adds the damage: a change of -30
                // raises the sum by 30.
                _damage[id] = sum - healthChange;
            }
            float left = health.CurrentHealth - 1f;
            // With 20 life, a hit of -50 is cut to -19, leaving the copy at 1.
            if (-healthChange > left) healthChange = -Math.Max(0f, left);
            // -1 makes GuestTick write the host's life again on the next frame.
            if (_puppets.TryGetValue(id, out var p)) p.HpShown = -1f;
        }
        catch { }
    }

    /// <summary>
    /// Compiled away unless COOP_TESTING is defined; it counts hits per attacker and kind, naming a
    /// summoner when there is one, and logs and clears the counts every 30 s.
    /// </summary>
    [Conditional("COOP_TESTING")]
    private static void HitTrace(Entity attacker, string what)
    {
        string who = "none";
        try
        {
            if (attacker != null)
            {
                who = attacker.name.Replace("(Clone)", "").Trim();
                Entity summoner = null;
                try { summoner = attacker.Summoner.HasReference ? attacker.Summoner.Reference : null; } catch { }
                if (summoner != null) who = who + " (summon of " + summoner.name.Replace("(Clone)", "").Trim() + ")";
            }
        }
        catch { }
        string key = who + ": " + what;
        _hitTrace.TryGetValue(key, out var n);
        _hitTrace[key] = n + 1;
        if (Time.unscaledTime < _nextHitTrace) return;
        _nextHitTrace = Time.unscaledTime + 30f;
        var sb = new StringBuilder("[HitTrace] this PC's hits on the host's copies (last 30 s):");
        foreach (var kv in _hitTrace) sb.Append($" {kv.Key} x{kv.Value};");
        Plugin.Log.LogInfo(sb.ToString());
        _hitTrace.Clear();
    }

    /// <summary>
    /// At most 15 times a second, sends the collected damage to the host as a count followed by id
    /// and amount per copy, capped at 200 entries, then clears the collection.
    /// </summary>
    private static void SendDamage()
    {
        if (_damage.Count == 0 || Time.unscaledTime < _nextDamage) return;
        _nextDamage = Time.unscaledTime + 1f / 15f;
        var w = new Writer(MsgDamage);
        int n = Math.Min(_damage.Count, 200);
        w.U16(n);
        int i = 0;
        foreach (var kv in _damage)
        {
            if (i++ >= n) break;
            w.U16(kv.Key);
            w.F(kv.Value);
        }
        _damage.Clear();
        OnlineSession.SendTo(OnlineSession.HostId, w.Done(), true);
    }

    // On the host: a guest's damage, applied in the name of that guest's hero.
    internal static void HostDamage(ulong from, byte[] b)
    {
        if (!CoopInput.InMatch()) return;
        var r = new Reader(b);
        int n = r.U16();
        Entity attacker = null;
        foreach (var kv in CoopPlayers.NetPeer)
        {
            if (kv.Value != from) continue;
            int slot = -1;
            for (int k = 0; k < CoopPlayers.Count; k++) if (CoopPlayers.DeviceOf(k) == kv.Key) slot = k;
            var players = GameManagerUtil.PlayerEntities;
            if (slot >= 0 && players != null && slot < players.Count) attacker = players[slot];
        }
        for (int i = 0; i < n; i++)
        {
            ushort id = r.U16();
            float amount = r.F();
            // Damage to an enemy that is already gone or dead is counted as lost and skipped.
            if (!_hostTracked.TryGetValue(id, out var e) || e == null || e.WasCollected || e._health == null || e._health.HasBeenKilled)
            {
                _damageLost++;
                continue;
            }
            // NetCopies.Applying marks this health change as coming from a guest while it runs;
            // the finally lowers it even if the change throws.
            NetCopies.Applying = true;
            try
            {
                UnitUtil.ChangeEntityHealth(attacker, e, -amount, true, out _, out _, out _);
                _damageApplied++;
            }
            catch (Exception ex) { if (_damageLost++ < 3) Info("guest damage: " + ex.Message); }
            finally { NetCopies.Applying = false; }
        }
        // Counts are logged and reset every 30 s.
        if (Time.unscaledTime >= _nextDamageLog)
        {
            _nextDamageLog = Time.unscaledTime + 30f;
            Info($"guest damage: {_damageApplied} hits applied, {_damageLost} on enemies already gone (last 30 s).");
            _damageApplied = _damageLost = 0;
        }
    }

    /// <summary>
    /// Checks net players' heroes only, starting from slot 1, and reports whether any stands within
    /// range of the point.
    /// </summary>
    private static bool NearGuestHero(Vector3 at, float range)
    {
        var players = GameManagerUtil.PlayerEntities;
        float rangeSq = range * range;
        for (int i = 1; players != null && i < players.Count; i++)
        {
            var hero = players[i];
            if (hero == null || !CoopPlayers.IsNetDevice(CoopPlayers.DeviceOf(i))) continue;
            if ((hero.transform.position - at).sqrMagnitude <= rangeSq) return true;
        }
        return false;
    }

    /// <summary>
    /// Host id first, then guest copy id, -1 for neither.
    /// </summary>
    internal static int AnyNetIdOf(Entity e)
    {
        if (e == null) return -1;
        if (_idOf.TryGetValue(e.Pointer, out var id)) return id;
        if (_puppetIds.TryGetValue(e.Pointer, out var puppetId)) return puppetId;
        return -1;
    }

    // On the host: a boss's attack, and a common enemy's near a guest's hero, go to the guests.
    [HarmonyPatch(typeof(BasicAIComponent._CastSkillMultipleTimes_d__46), "MoveNext"), HarmonyPrefix]
    private static void BossCasts(BasicAIComponent._CastSkillMultipleTimes_d__46 __instance)
    {
        if (!OnlineSession.IsHost || OnlineSession.Members.Count < 2) return;
        try
        {
            if (__instance.__1__state != 0) return;
            var e = __instance.__4__this?._entity;
            if (e == null || !_idOf.TryGetValue(e.Pointer, out var id)) return;
            // Common enemies' casts are sent only within 25 units of a guest's hero; bosses' casts
            // are always sent.
            if (!_hostBosses.Contains(id) && !NearGuestHero(e.transform.position, 25f)) return;
            _commonCastsSent += !_hostBosses.Contains(id) ? 1 : 0;
            if (Time.unscaledTime >= _nextCastLog && _commonCastsSent > 0)
            {
                _nextCastLog = Time.unscaledTime + 30f;
                Info($"common enemies' attacks sent to the guests: {_commonCastsSent} so far.");
            }
            var skill = __instance.skill;
            if (skill == null) return;
            var target = __instance.targetTransform;
            // Cast layout: type, id, skill object name, aimed flag, then the target's position or,
            // if unaimed, the caster's own.
            var w = new Writer(MsgBossCast);
            w.U16(id);
            w.Str(skill.gameObject.name);
            w.U8((byte)(target != null ? 1 : 0));
            w.V3(target != null ? target.position : e.transform.position);
            OnlineSession.SendGuests(w.Done(), true);
        }
        catch { }
    }

    /// <summary>
    /// Guest side: plays the host's cast on the copy, finding the skill by object name, setting it
    /// up if needed, facing the nearest standing hero and running the AI's own cast coroutine once.
    /// </summary>
    private static void BossCast(byte[] b)
    {
        try
        {
            var r = new Reader(b);
            ushort id = r.U16();
            string name = r.Str();
            bool aimed = r.U8() == 1;
            Vector3 at = r.V3();
            if (!_puppets.TryGetValue(id, out var p) || p.Dying || p.E == null || p.E.WasCollected) return;
            var e = p.E;
            var caster = e._skillCaster;
            if (caster == null || !e.gameObject.activeInHierarchy) return;
            Skill skill = null;
            var skills = caster.Skills;
            for (int i = 0; skills != null && i < skills.Count && skill == null; i++)
                if (skills[i] != null && skills[i].gameObject.name == name) skill = skills[i];
            if (skill == null)
            {
                // Falls back to any Skill under the copy, inactive ones included.
                foreach (var s in e.GetComponentsInChildren<Skill>(true))
                    if (s.gameObject.name == name) { skill = s; break; }
            }
            if (skill == null)
            {
                if (_castMissing.Add(name)) Info("host's boss cast '" + name + "': no such skill on the copy here.");
                return;
            }
            // Skills that summon are not cast, since the host's summons arrive as copies of their
            // own.
            if (skill.GetComponentInChildren<SummonEntityEffect>(true) != null
                || skill.GetComponentInChildren<SummonEntityPositionalEffect>(true) != null
                || skill.GetComponentInChildren<SummonEntityAndForgetPositionalEffect>(true) != null)
            {
                if (_castMissing.Add(name)) Info("host's boss cast '" + name + "': summons creatures, not cast here (they come as copies).");
                return;
            }
            if (!Ready(e, skill, name)) return;
            Entity target = null;
            // The hero standing nearest to the host's target point becomes this copy's target.
            if (aimed)
            {
                float best = float.MaxValue;
                var players = GameManagerUtil.PlayerEntities;
                for (int i = 0; players != null && i < players.Count; i++)
                {
                    var hero = players[i];
                    if (hero == null || !CoopPlayers.IsStanding(hero)) continue;
                    float d = (hero.transform.position - at).sqrMagnitude;
                    if (d < best) { best = d; target = hero; }
                }
                var look = (target != null ? target.transform.position : at) - e.transform.position;
                look.y = 0f;
                if (look.sqrMagnitude > 0.01f) e.transform.rotation = Quaternion.LookRotation(look);
            }
            // Common copies stand still facing the target for 0.8 s in Follow.
            p.AttackUntil = Time.unscaledTime + 0.8f;
            p.AttackTarget = target != null ? target.transform : null;
            var ai = e.GetComponent<BasicAIComponent>();
            if (ai == null) return;
            // An Il2Cpp Nullable with hasValue cleared stands for "no value" in the cast's three
            // optional position arguments.
            var none = new Il2CppSystem.Nullable<Vector3>(Vector3.zero);
            none.hasValue = false;
            ai.StartCoroutine(ai.CastSkillMultipleTimes(1, skill, none, none, none, target != null ? target.transform : null));
            // Logs the 1st, 51st, 101st cast and so on.
            if (++_castsShown % 50 == 1) Info($"host's boss attacks shown here: {_castsShown} so far (last '{name}').");
        }
        catch (Exception ex)
        {
            if (_castMissing.Add("!" + ex.Message)) Info("host's boss cast: " + ex.Message);
        }
    }

    [Conditional("COOP_TESTING")]
    private static void AttackTrace(Puppet p, Vector3 toTarget)
    {
        _atkCount++;
        if (p.LastWant.sqrMagnitude > 0.04f && toTarget.sqrMagnitude > 0.01f)
        {
            float angle = Vector3.Angle(p.LastWant, toTarget);
            if (angle > 90f) _atkAway++;
            if (angle > _atkWorst) _atkWorst = angle;
        }
        if (Time.unscaledTime < _nextAtkTrace) return;
        _nextAtkTrace = Time.unscaledTime + 30f;
        Plugin.Log.LogInfo($"[AttackTrace] host attacks played here (last 30 s): {_atkCount}; copy moving away from its target (>90 deg) at the attack: {_atkAway}; worst {_atkWorst:0} deg. The copy now stands facing its target for 0.8 s.");
        _atkCount = _atkAway = 0;
        _atkWorst = 0f;
    }

    // A copy's skill may never have been set up here (its AI is off): set it up before a cast.
    private static bool Ready(Entity e, Skill skill, string name)
    {
        try
        {
            if (!skill.IsSetUp)
            {
                if (!skill.gameObject.activeSelf) skill.gameObject.SetActive(true);
                Collider collider = null;
                try
                {
                    var physical = e.Physical;
                    if (physical.HasReference && physical.Reference != null) collider = physical.Reference.Collider;
                }
                catch { }
                var noFloat = new Il2CppSystem.Nullable<float>(0f);
                noFloat.hasValue = false;
                var noBool = new Il2CppSystem.Nullable<bool>(false);
                noBool.hasValue = false;
                skill.Setup(e, default(SkillType), e.Team, e.Stats, e.PassiveSkills, e.Animator, collider, noFloat, noBool);
                Info($"host's boss cast '{name}': the copy's skill set up here first (set up: {skill.IsSetUp}).");
            }
            var area = skill.ChargingTrait != null ? skill.ChargingTrait.ChargingArea : null;
            if (!skill.IsSetUp || (area != null && area.ActiveIndexes == null))
            {
                if (_castMissing.Add("?" + name)) Info("host's boss cast '" + name + "': the copy's skill isn't ready, skipped.");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            if (_castMissing.Add("?" + name)) Info($"host's boss cast '{name}': setting up the copy's skill failed ({ex.Message}), skipped.");
            return false;
        }
    }

    /// <summary>
    /// Host id of an entity, 0 when it has none.
    /// </summary>
    internal static ushort NetIdOf(Entity e)
    {
        if (e == null || !_idOf.TryGetValue(e.Pointer, out var id)) return 0;
        return id;
    }

    internal static Entity PuppetEntity(ushort id)
    {
        if (!_puppets.TryGetValue(id, out var p) || p.E == null || p.E.WasCollected) return null;
        return p.E;
    }

    /// <summary>
    /// The altar boss coroutine's tiers are held only while each of its steps runs; the finalizer
    /// resets them after every step, so only a boss registered inside that step is sent with them.
    /// </summary>
    [HarmonyPatch(typeof(MapKillBossesInAreaTask._SpawnBossRoutine_d__16), "MoveNext"), HarmonyPrefix]
    private static void AltarBossTier(MapKillBossesInAreaTask._SpawnBossRoutine_d__16 __instance)
    {
        if (!OnlineSession.IsHost) return;
        try
        {
            _pendTier = __instance.tier;
            _pendSkill = __instance.skillsTier;
            _pendSim = 1;
        }
        catch { }
    }

    [HarmonyPatch(typeof(MapKillBossesInAreaTask._SpawnBossRoutine_d__16), "MoveNext"), HarmonyFinalizer]
    private static Exception AltarBossTierEnd(Exception __exception)
    {
        _pendTier = -1;
        return __exception;
    }

    [HarmonyPatch(typeof(CrusadeGameManager), "SetupBoss"), HarmonyPrefix]
    private static void TitanSetupTier(int tier, int skillTier, int simultaneousBosses)
    {
        // Titan tiers are taken from the game's own calls on the host, not from copies this class
        // makes.
        if (!OnlineSession.IsHost || MakingPuppet) return;
        _pendTier = tier;
        _pendSkill = skillTier;
        _pendSim = simultaneousBosses;
    }

    [HarmonyPatch(typeof(CrusadeGameManager), "SetupBoss"), HarmonyFinalizer]
    private static Exception TitanSetupTierEnd(Exception __exception)
    {
        if (!MakingPuppet && OnlineSession.IsHost) _pendTier = -1;
        return __exception;
    }

    [HarmonyPatch(typeof(CrusadeGameManager), "SpawnCrusadeBoss"), HarmonyPrefix]
    private static void TitanTier(int tier, int skillTier, int simultaneousBossCount)
    {
        if (!OnlineSession.IsHost || MakingPuppet) return;
        _pendTier = tier;
        _pendSkill = skillTier;
        _pendSim = simultaneousBossCount;
    }

    [HarmonyPatch(typeof(CrusadeGameManager), "SpawnCrusadeBoss"), HarmonyFinalizer]
    private static Exception TitanTierEnd(Exception __exception)
    {
        if (!MakingPuppet) _pendTier = -1;
        return __exception;
    }

    // On the host: every boss the game registers goes to the guests, with its tiers when known.
    [HarmonyPatch(typeof(GameManagerUtil), "RegisterBossEntity"), HarmonyPostfix]
    private static void BossRegistered(Entity entity)
    {
        // Copies this class registers, and bosses already tracked, are skipped.
        if (entity == null || MakingPuppet || !OnlineSession.IsHost) return;
        try
        {
            if (_idOf.ContainsKey(entity.Pointer)) return;
            LogBossList();
            string name = BossName(entity);
            ushort id = _nextId++;
            if (_nextId == 0) _nextId = 1;
            _idOf[entity.Pointer] = id;
            _hostTracked[id] = entity;
            _hostBosses.Add(id);
            var t = entity.transform;
            // Boss layout: type, id, position, yaw, name, then an optional part of flag 1, tier
            // (u16), skill tier (u16) and bosses together (u8, clamped 1 to 255); MakeBoss checks
            // for that part with Reader.More.
            var w = new Writer(MsgBoss);
            w.U16(id); w.V3(t.position); w.F(t.eulerAngles.y); w.Str(name);
            if (_pendTier >= 0)
            {
                w.U8(1);
                w.U16(_pendTier);
                w.U16(_pendSkill);
                w.U8((byte)Math.Max(1, Math.Min(255, _pendSim)));
            }
            var msg = w.Done();
            _spawnMsg[id] = msg;
            OnlineSession.SendGuests(msg, true);
            Info($"boss '{name}' sent to the guests (id {id}{(_pendTier >= 0 ? $", tier {_pendTier}, skill tier {_pendSkill}, together {_pendSim}" : ", no tier known")}).");
        }
        catch (Exception ex) { Info("boss to guests: " + ex.Message); }
    }

    // The boss's path in the boss list (without "Bosses/"), or its plain name.
    private static string BossName(Entity e)
    {
        string name = e.name ?? "";
        int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (cut >= 0) name = name.Substring(0, cut);
        name = name.Trim();
        try
        {
            foreach (var list in BossLists())
            {
                for (int i = 0; list != null && i < list.Count; i++)
                {
                    var paths = list[i]?.Prefabs;
                    for (int j = 0; paths != null && j < paths.Count; j++)
                    {
                        string path = paths[j];
                        if (string.IsNullOrEmpty(path)) continue;
                        int slash = path.LastIndexOf('/');
                        if (string.Equals(slash >= 0 ? path.Substring(slash + 1) : path, name, StringComparison.OrdinalIgnoreCase))
                            return path.StartsWith("Bosses/", StringComparison.OrdinalIgnoreCase) ? path.Substring(7) : path;
                    }
                }
            }
        }
        catch { }
        return name;
    }

    /// <summary>
    /// Holds at most the one list from the current boss spawn processor, or none.
    /// </summary>
    private static List<Il2CppSystem.Collections.Generic.List<BossPrefabs>> BossLists()
    {
        var lists = new List<Il2CppSystem.Collections.Generic.List<BossPrefabs>>();
        var processor = Processor();
        if (processor?.BossList != null) lists.Add(processor.BossList);
        return lists;
    }

    /// <summary>
    /// Logs every path of the boss lists the first time a boss is registered; Clear allows it
    /// again.
    /// </summary>
    private static void LogBossList()
    {
        if (_loggedBossList) return;
        _loggedBossList = true;
        try
        {
            var sb = new StringBuilder();
            foreach (var list in BossLists())
            {
                for (int i = 0; list != null && i < list.Count; i++)
                {
                    var paths = list[i]?.Prefabs;
                    for (int j = 0; paths != null && j < paths.Count; j++) sb.Append(paths[j]).Append("; ");
                }
            }
            Info("lord list paths: " + (sb.Length > 0 ? sb.ToString() : "(none)"));
        }
        catch (Exception ex) { Info("lord list: " + ex.Message); }
    }

    /// <summary>
    /// The survivors game manager's boss spawner is used when present, otherwise the mastery game
    /// manager's, or null.
    /// </summary>
    private static BossSpawnProcessor Processor()
    {
        var survivors = UnityObject.FindObjectOfType<SurvivorsGameManager>();
        if (survivors != null && survivors.BossSpawnDetails != null) return survivors.BossSpawnDetails;
        var mastery = UnityObject.FindObjectOfType<MasteryGameManager>();
        if (mastery == null) return null;
        return mastery.BossSpawnDetails;
    }

    /// <summary>
    /// Guest side: builds the host's boss with this PC's own boss spawner, or the crusade manager
    /// when there is no spawner, then switches off its AI and phase marks and hides this PC's own
    /// version of it.
    /// </summary>
    private static void MakeBoss(byte[] b)
    {
        try
        {
            var r = new Reader(b);
            ushort id = r.U16();
            Vector3 pos = r.V3();
            float yaw = r.F();
            string name = r.Str();
            // Without the optional tier part, tier, skill tier and count all default to 1.
            int tier = 1;
            int skillTier = 1;
            int together = 1;
            if (r.More && r.U8() == 1)
            {
                tier = r.U16();
                skillTier = r.U16();
                together = r.U8();
            }
            if (_puppets.TryGetValue(id, out var existing) && existing.E != null && !existing.E.WasCollected) return;
            var processor = Processor();
            var hero = GameManagerUtil.PlayerEntity;
            var crusade = processor == null ? GameManagerUtil.GameData?.CrusadeManager : null;
            if ((processor == null && crusade == null) || hero == null)
            {
                Info("host's boss '" + name + "': no boss spawner here, not shown.");
                return;
            }
            MakingPuppet = true;
            Entity copy;
            try
            {
                if (processor != null)
                {
                    copy = processor.SpawnSpecificBoss(hero, tier, skillTier, 1, false, new Il2CppSystem.Nullable<Vector3>(pos), false, name, (AffixGameplayData)null, true, true, (Stats)null);
                    // Registering the copy runs BossRegistered, which skips it because
                    // MakingPuppet is still raised.
                    if (copy != null) GameManagerUtil.RegisterBossEntity(copy);
                }
                else copy = crusade.SpawnCrusadeBoss(name, pos, Quaternion.Euler(0f, yaw, 0f), tier, skillTier, together);
            }
            finally { MakingPuppet = false; }
            if (copy == null)
            {
                Info($"host's boss '{name}' could not be made here (Resources/Bosses/{name}).");
                return;
            }
            copy.CanBeRecycledByDistance = false;
            SetIgnoredByLimit(copy, true);
            foreach (var ai in copy.GetComponents<BasicAIComponent>())
            {
                try { ai.StopRefreshingTarget(); } catch { }
                ai.enabled = false;
            }
            // the copy's phases follow the host's boss, not its own life marks
            try
            {
                int marks = copy._health?.HealthThresholds?.Count ?? 0;
                if (marks > 0)
                {
                    // Without its thresholds the copy can't start phase changes from its own life;
                    // the host's boss drives them.
                    copy._health.HealthThresholds.Clear();
                    Info($"host's boss '{name}': {marks} phase mark(s) of the copy removed.");
                }
            }
            catch { }
            Place(copy, pos, yaw, teleport: true);
            _puppets[id] = new Puppet { E = copy, Target = pos, Msg = b, Boss = true };
            _puppetIds[copy.Pointer] = id;
            Info($"host's boss '{name}' made here (id {id}, tier {tier}, skill tier {skillTier}, together {together}; max life here {(copy._stats != null ? copy._stats.GetMaxHealth() : 0f):0}).");
            HideOwnMainBoss(copy);
            NetCrusade.HideOwnTitan(copy);
        }
        catch (Exception ex) { Info("making the host's boss: " + ex.Message); }
    }

    /// <summary>
    /// A false Harmony prefix skips the original method, so a guest in a running match with at
    /// least one other member starts no bosses of its own.
    /// </summary>
    [HarmonyPatch(typeof(BossSpawnProcessor), "SpawnBosses"), HarmonyPrefix]
    private static bool NoLordsOnGuest() => !GuestInRoom();

    [HarmonyPatch(typeof(BossSpawnProcessor), "MasterySpawnBosses"), HarmonyPrefix]
    private static bool NoTitansOnGuest() => !GuestInRoom();

    private static bool GuestInRoom() => OnlineSession.IsGuest && OnlineSession.Members.Count >= 2 && CoopInput.InMatch();

    [HarmonyPatch(typeof(BossSpawnProcessor), "ActiveSpecialBoss"), HarmonyPrefix]
    private static bool NoSpecialBossOnGuest()
    {
        if (!GuestInRoom()) return true;
        Info("the Mastery's own special boss is not started here (the host's comes as a copy).");
        return false;
    }

    internal static Entity BossCopyNamed(string baseName)
    {
        foreach (var kv in _puppets)
        {
            var p = kv.Value;
            if (!p.Boss || p.E == null || p.E.WasCollected) continue;
            string name = p.E.name ?? "";
            int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
            if (cut >= 0) name = name.Substring(0, cut);
            if (string.Equals(name.Trim(), baseName, StringComparison.OrdinalIgnoreCase)) return p.E;
        }
        return null;
    }

    /// <summary>
    /// On a guest, switches off the mastery manager's own main boss when the copy's name starts
    /// with its base name, so only the host's boss is seen.
    /// </summary>
    private static void HideOwnMainBoss(Entity copy)
    {
        if (!OnlineSession.IsGuest) return;
        try
        {
            var mastery = UnityObject.FindObjectOfType<MasteryGameManager>();
            var own = mastery != null ? mastery._mainBossEntity : null;
            if (own == null || own.WasCollected || own.Pointer == copy.Pointer || !own.gameObject.activeSelf) return;
            string ownName = own.name ?? "";
            string copyName = copy.name ?? "";
            int cut = ownName.IndexOf("(Clone)", StringComparison.Ordinal);
            if (cut >= 0) ownName = ownName.Substring(0, cut);
            if (ownName.Length == 0 || !copyName.StartsWith(ownName.Trim(), StringComparison.OrdinalIgnoreCase)) return;
            own.gameObject.SetActive(false);
            Info("the Mastery's own '" + own.name + "' switched off here: the host's copy takes its place.");
        }
        catch (Exception ex) { Info("hiding the Mastery's own boss: " + ex.Message); }
    }

    // On the host: enemies already standing in the map get ids and spawn messages for the guests.
    internal static int TrackExisting()
    {
        Cache();
        var addressByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in _byAddress)
        {
            try
            {
                var prefab = kv.Value.e;
                // Prefab names map to their first address, ignoring case.
                if (prefab != null && !addressByName.ContainsKey(prefab.name)) addressByName[prefab.name] = kv.Key;
            }
            catch { }
        }
        var bosses = new HashSet<IntPtr>();
        try
        {
            var list = Processor()?.BossEntities;
            for (int i = 0; list != null && i < list.Count; i++)
                if (list[i] != null) bosses.Add(list[i].Pointer);
        }
        catch { }
        var all = EntityRegistry.AllEntities;
        int count = 0;
        for (int i = 0; all != null && i < all.Count; i++)
        {
            try
            {
                var e = all[i];
                if (e == null || e.WasCollected || !e.gameObject.activeInHierarchy || _idOf.ContainsKey(e.Pointer)) continue;
                if (e._health == null || e._health.HasBeenKilled || e._team == null || e._team.Team == Team.Player) continue;
                var t = e.transform;
                if (bosses.Contains(e.Pointer))
                {
                    var bw = new Writer(MsgBoss);
                    ushort bossId = NewId(e);
                    // Boss messages made here carry no tier part, so guests use tier 1.
                    bw.U16(bossId); bw.V3(t.position); bw.F(t.eulerAngles.y); bw.Str(BossName(e));
                    _spawnMsg[bossId] = bw.Done();
                    count++;
                    continue;
                }
                string name = e.name ?? "";
                int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
                if (cut >= 0) name = name.Substring(0, cut);
                if (!addressByName.TryGetValue(name.Trim(), out var address)) continue;
                ushort id = NewId(e);
                var w = new Writer(MsgSpawn);
                // Tier byte 1 and elite 0 are written for enemies already in the map.
                w.U16(id); w.U8(1); w.U8(0); w.V3(t.position); w.F(t.eulerAngles.y); w.Str(address);
                _spawnMsg[id] = w.Done();
                count++;
            }
            catch { }
        }
        return count;
    }

    /// <summary>
    /// Same id rules as the spawn patches: wraps past 65535 to 1 and records the entity in both
    /// host maps.
    /// </summary>
    private static ushort NewId(Entity e)
    {
        ushort id = _nextId++;
        if (_nextId == 0) _nextId = 1;
        _idOf[e.Pointer] = id;
        _hostTracked[id] = e;
        return id;
    }

    /// <summary>
    /// The registry's counter changes only when the flag actually flips, so setting the same value
    /// twice can't count an entity twice.
    /// </summary>
    private static void SetIgnoredByLimit(Entity e, bool ignored)
    {
        if (e.IgnoredByUnitLimit == ignored) return;
        e.IgnoredByUnitLimit = ignored;
        EntityRegistry.EntitiesThatDoNotCountTowardsLimit += ignored ? 1 : -1;
    }

    /// <summary>
    /// Recomputes the registry's "doesn't count" total from the entities' own flags and logs the
    /// old and new totals.
    /// </summary>
    internal static void RecountUnitLimit()
    {
        try
        {
            int before = EntityRegistry.EntitiesThatDoNotCountTowardsLimit;
            int ignored = 0;
            var all = EntityRegistry.AllEntities;
            for (int i = 0; all != null && i < all.Count; i++)
                if (all[i] != null && all[i].IgnoredByUnitLimit) ignored++;
            EntityRegistry.EntitiesThatDoNotCountTowardsLimit = ignored;
            Info($"unit limit recounted: {ignored} entities don't count (was {before}); {EntityRegistry.GetCurrentActiveEntitiesCount()} count now.");
        }
        catch (Exception ex) { Info("unit limit recount: " + ex.Message); }
    }

    // Gives every living copy its own AI back; with takeOver this PC tracks them as the new host.
    internal static int WakeAll(bool takeOver = false)
    {
        int woken = 0;
        foreach (var kv in _puppets)
        {
            var p = kv.Value;
            var e = p.E;
            if (e == null || e.WasCollected || p.Dying || e._health == null || e._health.HasBeenKilled) continue;
            try
            {
                e.CanBeRecycledByDistance = true;
                SetIgnoredByLimit(e, false);
                foreach (var ai in e.GetComponents<BasicAIComponent>())
                {
                    ai.enabled = true;
                    try { ai.StartRefreshingTarget(); } catch { }
                }
                if (takeOver && p.Msg != null)
                {
                    _idOf[e.Pointer] = kv.Key;
                    _hostTracked[kv.Key] = e;
                    _spawnMsg[kv.Key] = p.Msg;
                    if (kv.Key >= _nextId) _nextId = (ushort)(kv.Key + 1);
                }
                woken++;
            }
            catch { }
        }
        _puppets.Clear();
        _puppetIds.Clear();
        _early.Clear();
        _queued.Clear();
        _damage.Clear();
        return woken;
    }

    /// <summary>
    /// Forgets every tracked entity, copy, queued message and damage total, and forces the prefab
    /// lists to be read again.
    /// </summary>
    internal static void Clear()
    {
        _idOf.Clear();
        _hostTracked.Clear();
        _spawnMsg.Clear();
        _puppets.Clear();
        _early.Clear();
        _queued.Clear();
        _puppetIds.Clear();
        _damage.Clear();
        _cachedFor = -1;
        _unknownPrefab = 0;
        _missing = 0;
        _loggedBossList = false;
    }

    /// <summary>
    /// One guest copy: its entity, the host's last position and life, and the state Follow and
    /// BossCast keep for it.
    /// </summary>
    private sealed class Puppet
    {
        internal Entity E;
        internal Vector3 Target;
        internal bool Dying;
        internal byte[] Msg;
        internal bool Fresh;
        internal bool Boss;
        /// <summary>
        /// Number of filled history entries, 0 to 4; SnapT and SnapP hold times and positions with
        /// the newest at index 0.
        /// </summary>
        internal int Snaps;
        internal bool Locked;
        internal Rigidbody Body;
        internal Vector3 LastTo;
        internal float AttackUntil;
        internal Transform AttackTarget;
        internal Vector3 LastWant;
        /// <summary>
        /// Host's life as a fraction of max, 0 to 1; HpShown at -1 forces GuestTick to write it
        /// again.
        /// </summary>
        internal float Hp = 1f;
        internal float HpShown = -1f;
        internal readonly float[] SnapT = new float[4];
        internal readonly Vector3[] SnapP = new Vector3[4];
    }

    /// <summary>
    /// Builds a message: the type byte, then u16 values little-endian, floats as BitConverter
    /// bytes, and strings as a u16 byte length followed by UTF-8; a null string is written as
    /// empty.
    /// </summary>
    private sealed class Writer
    {
        private readonly List<byte> _b = new(64);
        internal Writer(byte type) { _b.Add(type); }
        internal void U8(byte v) => _b.Add(v);
        internal void U16(ushort v) { _b.Add((byte)v); _b.Add((byte)(v >> 8)); }
        internal void U16(int v) => U16((ushort)v);
        internal void F(float v) => _b.AddRange(BitConverter.GetBytes(v));
        internal void V3(Vector3 v) { F(v.x); F(v.y); F(v.z); }
        internal void Str(string s)
        {
            var bytes = Encoding.UTF8.GetBytes(s ?? "");
            U16(bytes.Length);
            _b.AddRange(bytes);
        }
        internal byte[] Done() => _b.ToArray();
    }

    /// <summary>
    /// Reads the fields in the order Writer wrote them, starting after the type byte; reading past
    /// the end throws, and each caller's try/catch stops there.
    /// </summary>
    private sealed class Reader
    {
        private readonly byte[] _b;
        private int _o = 1;
        internal Reader(byte[] b) { _b = b; }
        internal bool More => _o < _b.Length;
        internal byte U8() => _b[_o++];
        internal ushort U16()
        {
            ushort v = (ushort)(_b[_o] | _b[_o + 1] << 8);
            _o += 2;
            return v;
        }
        internal float F()
        {
            float v = BitConverter.ToSingle(_b, _o);
            _o += 4;
            return v;
        }
        internal Vector3 V3() => new Vector3(F(), F(), F());
        internal string Str()
        {
            int n = U16();
            string s = Encoding.UTF8.GetString(_b, _o, n);
            _o += n;
            return s;
        }
    }
}
