using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SoulstoneCoop.Enemies;

/// <summary>
/// Mapeo prefab → clave estable para sincronizar enemigos. Dos planos:
///
///   HOST: <see cref="HostKeyFor"/> devuelve la dirección del prefab (listas de tiers y grupos,
///   <c>res:</c> + dirección, <c>qst:</c> + questline) o, sin ella, <c>@</c> + nombre
///   (<c>sum:</c> + dueño para invocaciones).
///
///   CLIENTE: <see cref="ClientResolve"/> traduce la clave a su prefab LOCAL (listas + caché).
///   Clave desconocida → null.
/// </summary>
public static partial class EnemyPrefabKeys
{
    public const string NamePrefix = "@";
    public const string ResPrefix = "res:";
    public const string SumPrefix = "sum:";
    /// <summary>Prefab de QUEST: <c>qst:&lt;ruta de la questline&gt;|&lt;nombre&gt;</c> (ver <see cref="ResolveQuest"/>).</summary>
    public const string QuestPrefix = "qst:";

    private static readonly string[] ProbeFolders =
        { "Creeps/", "Bosses/", "Bosses/Ethereals/", "Minerals/", "Pillars/" };

    /// <summary>
    /// Keyed by the native pointer, so separate managed wrappers of the same prefab share one
    /// entry.
    /// </summary>
    private static readonly Dictionary<nint, string> HostKeyByPrefabPtr = new();
    /// <summary>
    /// Holds only successful resolutions. An entry whose prefab now compares equal to null is
    /// resolved again.
    /// </summary>
    private static readonly Dictionary<string, Resolved> ClientCache = new();
    /// <summary>Índice de Resources (nombre → dirección), ver <see cref="BuildResIndex"/>.</summary>
    private static readonly Dictionary<string, string> ResIndex = new(System.StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> ResProbeCache = new(System.StringComparer.OrdinalIgnoreCase);
    private static bool _resIndexBuilt;
    public static int OutsideListsResolved;

    public static void Reset()
    {
        HostKeyByPrefabPtr.Clear();
        ClientCache.Clear();
        ResIndex.Clear();
        ResProbeCache.Clear();
        _resIndexBuilt = false;
        OutsideListsResolved = 0;
    }

    /// <summary>Quita el "(Clone)" que el motor pone a los prefabs instanciados.</summary>
    public static string StripClone(string name)
    {
        // Ordinal match that cuts at the first "(Clone)" and trims the rest, so "Imp (Clone)"
        // becomes "Imp". Names without the marker are still trimmed.
        int i = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (i >= 0 ? name[..i] : name).Trim();
    }

    private static string LastSegment(string address)
    {
        // A string with no '/' is returned whole, so "Creeps/Imp" gives "Imp" and "Imp" gives
        // "Imp".
        int i = address.LastIndexOf('/');
        return i >= 0 ? address[(i + 1)..] : address;
    }

    /// <summary>Listas de tiers de EnemyPrefabsUtil: la clave es la dirección del prefab de la lista.</summary>
    private static IEnumerable<Il2CppSystem.Collections.Generic.List<EnemyPrefabByPowerWithData>> SingleLists()
    {
        yield return EnemyPrefabsUtil.Tier1; yield return EnemyPrefabsUtil.Tier2; yield return EnemyPrefabsUtil.Tier3; yield return EnemyPrefabsUtil.Tier4; yield return EnemyPrefabsUtil.Tier5;
        yield return EnemyPrefabsUtil.Tier1Elite; yield return EnemyPrefabsUtil.Tier2Elite; yield return EnemyPrefabsUtil.Tier3Elite; yield return EnemyPrefabsUtil.Tier4Elite; yield return EnemyPrefabsUtil.Tier5Elite;
    }

    private static IEnumerable<Il2CppSystem.Collections.Generic.List<EnemyPrefabGroupByPowerWithData>> GroupLists()
    {
        yield return EnemyPrefabsUtil.Tier1EliteGroups; yield return EnemyPrefabsUtil.Tier2EliteGroups; yield return EnemyPrefabsUtil.Tier3EliteGroups;
        yield return EnemyPrefabsUtil.Tier4EliteGroups; yield return EnemyPrefabsUtil.Tier5EliteGroups;
    }

    /// <summary>¿Hay ya alguna lista de tiers con elementos?</summary>
    public static bool ListsReady()
    {
        // Only the single tier lists are checked; group lists do not count towards readiness.
        foreach (var list in SingleLists()) if (list != null && list.Count > 0) return true;
        return false;
    }

    // ------------------------------------------------------------------ HOST

    public static string HostKeyFor(Entity instance, Entity prefab, ushort summonOwnerNetId = 0)
    {
        if (prefab != null)
        {
            if (HostKeyByPrefabPtr.TryGetValue(prefab.Pointer, out string memo))
            {
                // A memoized "@" key means the prefab had no address, so for a summon it is
                // rebuilt with this call's owner. The memo itself never holds an owner, because
                // one prefab can be summoned by different owners.
                if (!memo.StartsWith(NamePrefix, System.StringComparison.Ordinal) || summonOwnerNetId == 0) return memo;
                return SumKey(summonOwnerNetId, memo[NamePrefix.Length..]);
            }

            string name = StripClone(prefab.name);
            // Lookups run from most to least exact: same prefab pointer in the lists, then name
            // against the lists, then the Resources index, then active quests.
            string best = FindAddressByLoadedPrefab(prefab)
                       ?? FindAddressByName(name)
                       ?? FindResPath(name, prefab)
                       ?? FindQuestKey(name);

            // Sin dirección: "@" + nombre.
            if (best == null) best = NamePrefix + name;
            // The plain key is memoized before any owner is added, so later calls can attach a
            // different owner.
            HostKeyByPrefabPtr[prefab.Pointer] = best;
            if (!best.StartsWith(NamePrefix, System.StringComparison.Ordinal) || summonOwnerNetId == 0) return best;
            return SumKey(summonOwnerNetId, name);
        }

        // Sin prefab: derivo la clave del nombre de la instancia.
        string fromInst = StripClone(instance.gameObject.name);
        // With no prefab pointer the pointer lookup and the memo are both skipped, and this result
        // is not cached.
        string m = FindAddressByName(fromInst) ?? FindResPath(fromInst, null) ?? FindQuestKey(fromInst);
        if (m != null) return m;
        return summonOwnerNetId == 0 ? NamePrefix + fromInst : SumKey(summonOwnerNetId, fromInst);
    }

    /// <summary>
    /// The owner is a ushort and cannot contain ':'. For example, owner 12 with name "Imp" gives
    /// "sum:12:Imp", and the client splits at the first colon.
    /// </summary>
    private static string SumKey(ushort owner, string name) => $"{SumPrefix}{owner}:{name}";

    private static void AddRes(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        string name = LastSegment(path);
        // The first path added for a name wins, and later duplicates are ignored. Names compare
        // case-insensitively.
        if (!ResIndex.ContainsKey(name)) ResIndex[name] = path;
    }

    /// <summary>
    /// Índice nombre → dirección con las direcciones de prefab que guardan las tablas del juego
    /// (bosses y sus etéreos, cazadores del vacío, componentes del gestor), sin cargar nada.
    /// </summary>
    private static void BuildResIndex()
    {
        // The flag is set before the scan, so an exception partway through is not retried. The
        // index keeps whatever was added up to that point, until Reset clears it.
        _resIndexBuilt = true;
        try
        {
            // Bosses y sus etéreos.
            var bosses = Global.BossPrefabs?.BossPrefabs;
            if (bosses != null)
                for (int i = 0; i < bosses.Length; i++) {
                    var list = bosses[i]?.Addresses;
                    if (list != null)
                        for (int j = 0; j < list.Count; j++) {
                            AddRes("Bosses/"  + list[j]);
                            // The ethereal path is derived, not read: boss "X" also indexes
                            // "Bosses/Ethereals/X-Ethereal" under the name "X-Ethereal", whether
                            // or not that asset exists.
                            AddRes("Bosses/Ethereals/" + list[j] + "-Ethereal");
                        }
                }
            // Cazadores del vacío.
            var voids = Global.VoidHunterPrefabs?.VoidHunterPrefabs;
            if (voids != null)
                for (int i = 0; i < voids.Length; i++) {
                    var adr = voids[i]?.PrefabAddresses;
                    if (adr != null)
                        for (int j = 0; j < adr.Length; j++) AddRes("Creeps/" + adr[j]);
                }
            // Entidades especiales de afijos y generadores de botín del gestor.
            var comps = GameManagerUtil.GameData?.GameManagerComponents;
            if (comps != null)
                for (int i = 0; i < comps.Count; i++) {
                    var c = comps[i];
                    if (c == null) continue;
                    // A component that is not of this type casts to null and adds nothing. The
                    // same holds for the loot spawner cast below.
                    var creep = c.TryCast<GameManagerAffixSpecialEntitiesComponent>()?._affix;
                    var arca = creep?.Addresses;
                    if (arca != null)
                        for (int j = 0; j < arca.Length; j++) AddRes(arca[j]);
                    var mineral = c.TryCast<GameManagerLootEnemySpawnerComponent>();
                    if (mineral != null) AddRes(mineral._prefabAddress);
                }
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][enemies] Host: Resources key index built ({ResIndex.Count} names).");
        }
        catch (System.Exception exc) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][enemies] Host: building the Resources key index: {exc.Message}"); }
    }

    /// <summary>
    /// Dirección de Resources para un nombre (<c>res:</c> + dirección): primero el índice de las
    /// tablas (<see cref="BuildResIndex"/>), si no, se prueba cada carpeta de
    /// <see cref="ProbeFolders"/>. null si no aparece.
    /// </summary>
    private static string FindResPath(string name, Entity prefab)
    {
        if (!_resIndexBuilt) BuildResIndex();
        if (ResIndex.TryGetValue(name, out string indexed)) return ResPrefix + indexed;

        // A probe result is cached by name, misses included (as null), so each name is loaded at
        // most once per folder until Reset.
        if (!ResProbeCache.TryGetValue(name, out string found))
        {
            found = null;
            foreach (string folder in ProbeFolders)
            {
                Entity p = null;
                // A failed load counts as not found in that folder.
                try { p = ResourcesUtil.Load<Entity>(folder + name); } catch { }
                if (p == null) continue;
                found = folder + name;
                break;
            }
            ResProbeCache[name] = found;
        }
        if (found == null) return null;
        // With a prefab given, the address counts only when it loads that very prefab; another
        // asset of the same name would build the wrong enemy on the client.
        if (prefab != null)
        {
            Entity loaded = null;
            try { loaded = ResourcesUtil.Load<Entity>(found); } catch { }
            if (loaded == null || loaded.Pointer != prefab.Pointer) return null;
        }
        return ResPrefix + found;
    }

    private static string FindAddressByLoadedPrefab(Entity prefab)
    {
        foreach (var list in SingleLists())
        {
            if (list == null) continue;
            for (int i = 0; i < list.Count; i++)
            {
                var d = list[i];
                Entity p = d._prefab;
                // Matches by native pointer, so a renamed or cloned-name prefab is still found.
                if (p != null && p.Pointer == prefab.Pointer) return d.PrefabAddress;
            }
        }
        return null;
    }

    private static string FindAddressByName(string name)
    {
        foreach (var list in SingleLists())
        {
            if (list == null) continue;
            for (int i = 0; i < list.Count; i++)
            {
                var d = list[i];
                Entity p = d._prefab;
                // The first match across tiers wins. An entry matches by its loaded prefab's name
                // or by its address's last segment.
                if (p != null && StripClone(p.name) == name) return d.PrefabAddress;
                string adr = d.PrefabAddress;
                if (adr != null && LastSegment(adr) == name) return adr;
            }
        }
        foreach (var groups in GroupLists())
        {
            if (groups == null) continue;
            for (int i = 0; i < groups.Count; i++)
            {
                var arr = groups[i].PrefabAddresses;
                if (arr == null) continue;
                for (int j = 0; j < arr.Length; j++)
                    if (arr[j] != null && LastSegment(arr[j]) == name) return arr[j];
            }
        }
        return null;
    }

    /// <summary>
    /// Clave de una criatura de quest, leída de la questline activa de los QuestManager:
    /// la dirección de una acción <c>SpawnEntitiesOverProgression</c> (<c>res:</c>) o, si es el
    /// prefab de una <c>KillEntityInTime</c>, la ruta de su questline (<c>qst:</c>).
    /// </summary>
    private static string FindQuestKey(string name)
    {
        try
        {
            // FindObjectsOfType only sees loaded, active managers. Any exception is logged and the
            // lookup falls through to null.
            foreach (var mgr in Object.FindObjectsOfType<QuestManager>())
            {
                var ql = mgr != null ? mgr.ActiveQuestline : null;
                if (ql?.Quests == null) continue;
                foreach (var quest in ql.Quests)
                {
                    if (quest?.QuestActions == null) continue;
                    foreach (var action in quest.QuestActions)
                    {
                        var sp = ((Il2CppObjectBase)action)?.TryCast<SpawnEntitiesOverProgressionQuestAction>();
                        if (sp != null && !string.IsNullOrEmpty(sp.EntityPrefabAddress)
                            && LastSegment(sp.EntityPrefabAddress) == name)
                            return ResPrefix + sp.EntityPrefabAddress;
                        var kt = ((Il2CppObjectBase)action)?.TryCast<KillEntityInTimeQuestAction>();
                        if (kt?.EntityPrefab != null && StripClone(kt.EntityPrefab.name) == name)
                        {
                            string qlPath = QuestlinePath(StripClone(ql.name));
                            // When the questline path cannot be found, scanning continues rather
                            // than returning.
                            if (qlPath != null) return $"{QuestPrefix}{qlPath}|{name}";
                        }
                    }
                }
            }
        }
        catch (System.Exception exc) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][enemies] Host: questline key for '{name}': {exc.Message}"); }
        return null;
    }

    /// <summary>Ruta de la questline cuyo último segmento es <paramref name="questlineName"/>;
    /// null si no se encuentra.</summary>
    internal static string QuestlinePath(string questlineName)
    {
        // FindObjectsOfTypeAll also returns loaded assets that are not in a scene. The first
        // collection with a matching last segment wins.
        var cols = Resources.FindObjectsOfTypeAll(Il2CppType.Of<QuestlineCollectionSO>());
        foreach (var c in cols)
        {
            var questlines = c?.TryCast<QuestlineCollectionSO>()?.Questlines;
            if (questlines == null) continue;
            for (int i = 0; i < questlines.Length; i++)
            {
                string path = questlines[i]?.QuestLinePath;
                if (!string.IsNullOrEmpty(path) && LastSegment(path) == questlineName) return path;
            }
        }
        return null;
    }
    /// <summary>Clave a prefab local (puppets). null = desconocida.
    /// <paramref name="msg"/> aporta el tipo y las marcas de dato para las direcciones que el host
    /// usó FUERA de nuestras listas (<see cref="ResolveOutsideLists"/>).</summary>
    public static Resolved ClientResolve(string key, in EnemySpawnMsg msg)
    {
        if (ClientCache.TryGetValue(key, out Resolved cached) && cached.Prefab != null)
            return cached;

        Resolved r;
        if (key.StartsWith(ResPrefix, System.StringComparison.Ordinal))
        {
            string path = key[ResPrefix.Length..];
            Entity p = ResourcesUtil.Load<Entity>(path);
            // If the Resources load fails, the key falls back to the last path segment as a name.
            r = p != null ? new Resolved { Prefab = p } : ResolveByName(LastSegment(path));
        }
        else if (key.StartsWith(SumPrefix, System.StringComparison.Ordinal))
        {
            r = ResolveSummon(key[SumPrefix.Length..]);
            // ResolveSummon already ends with a name lookup, so null here means nothing matched.
            if (r == null) return null;
        }
        else if (key.StartsWith(QuestPrefix, System.StringComparison.Ordinal))
            r = ResolveQuest(key[QuestPrefix.Length..]);
        else if (key.StartsWith(NamePrefix, System.StringComparison.Ordinal))
            r = ResolveByName(key[NamePrefix.Length..]);
        else
        {
            // 1) dirección exacta de las listas; 2) recurso fuera de nuestras listas;
            // 3) el nombre último de esa dirección.
            r = ResolveByAddress(key) ?? ResolveOutsideLists(key, in msg) ?? ResolveByName(LastSegment(key));
        }

        // Failures are not cached, so an unknown key is looked up again on every call.
        if (r != null) ClientCache[key] = r;
        return r;
    }

    /// <summary>
    /// Dirección que el host usó FUERA de nuestras listas: cargo el recurso y busco el prefabData
    /// por las marcas del mensaje (tipo, elite, endless).
    /// </summary>
    private static Resolved ResolveOutsideLists(string address, in EnemySpawnMsg msg)
    {
        // With no type in the message, the resource is not even loaded, and the caller falls back
        // to the name.
        if (!msg.HasPrefabType) return null;                  // sin tipo no hay prefabData que buscar

        Entity prefab = null;
        // Load exceptions are swallowed and treated the same as a missing resource.
        try { prefab = ResourcesUtil.Load<Entity>(address); } catch { }
        if (prefab == null) return null;

        EnemyPrefabData pdata = null;
        var sos = Global.EnemyPrefabs?.PrefabDatas;
        if (sos != null)
            for (int i = 0; i < sos.Length && pdata == null; i++)
            {
                EnemyPrefabData d = sos[i]?.Data;
                if (d != null && (int)d.Type == msg.PrefabType
                    && d.IsElite == msg.DataIsElite && d.IsEndless == msg.DataIsEndless)
                    pdata = d;
            }

        // Counts every prefab loaded here, including those without matching data.
        OutsideListsResolved++;
        Plugin.StaticLog.LogInfo(
            $"[SoulstoneCoop][puppets] '{address}' is not in our tier lists (the host rolled another variant): loaded from Resources, prefabData={(pdata != null)} (type {msg.PrefabType} elite={msg.DataIsElite} endless={msg.DataIsEndless}).");
        return new Resolved { Prefab = prefab, PrefabData = pdata };
    }

    /// <summary>Clave <c>sum:&lt;dueño&gt;:&lt;nombre&gt;</c>: busco el hijo en los efectos de invocación
    /// de la puppet del dueño y, si no, por nombre.</summary>
    private static Resolved ResolveSummon(string rest)
    {
        int colon = rest.IndexOf(':');
        // Rejects keys with no ':' or an empty owner. Everything after the first ':' is the name,
        // even if it contains colons.
        if (colon <= 0) return null;
        string name = rest[(colon + 1)..];

        // An owner that does not parse, or has no puppet, skips straight to the name lookup.
        if (ushort.TryParse(rest[..colon], out ushort ownerNetId))
        {
            Entity owner = ClientPuppets.TryGetPuppetEntity(ownerNetId);
            if (owner != null)
            {
                Entity child = FindInSummonEffects(owner, name);
                if (child != null) return new Resolved { Prefab = child };
            }
        }
        return ResolveByName(name);
    }

    /// <summary>
    /// Clave <c>qst:&lt;ruta de la questline&gt;|&lt;nombre&gt;</c>: cargo la questline y busco el prefab
    /// entre sus acciones KillEntityInTime; si no aparece, aviso y busco por nombre.
    /// </summary>
    private static Resolved ResolveQuest(string rest)
    {
        int sep = rest.IndexOf('|');
        // Rejects keys with no '|' or an empty path. The path ends at the first '|'.
        if (sep <= 0) return null;
        string item = rest[(sep + 1)..];

        Questline questline = null;
        try { questline = ResourcesUtil.Load<Questline>(rest[..sep]); } catch { }
        if (questline?.Quests != null)
        {
            Il2CppSystem.Collections.Generic.List<Quest>.Enumerator qt = questline.Quests.GetEnumerator();
            while (qt.MoveNext())
            {
                Quest quest = qt.Current;
                if (quest?.QuestActions == null) continue;
                Il2CppSystem.Collections.Generic.List<QuestAction>.Enumerator ac = quest.QuestActions.GetEnumerator();
                while (ac.MoveNext())
                {
                    KillEntityInTimeQuestAction kt = ((Il2CppObjectBase)ac.Current)?.TryCast<KillEntityInTimeQuestAction>();
                    if (kt?.EntityPrefab != null && StripClone(kt.EntityPrefab.name) == item)
                        return new Resolved { Prefab = kt.EntityPrefab };
                }
            }
        }
        Plugin.StaticLog.LogWarning(
            $"[SoulstoneCoop][puppets] Questline entity '{rest}': {(questline == null ? "questline not loaded" : "not in it")}.");
        return ResolveByName(item);
    }

    // ------------------------------------------- helpers de cada plano

    private static Entity FindInSummonEffects(Entity owner, string name)
    {
        // Passing true includes inactive children. A sequence effect is found by casting each
        // summon effect, so it is checked as one of them.
        foreach (var eff in owner.GetComponentsInChildren<SummonEntityEffect>(true))
        {
            Entity p = Match(eff.PossiblePrefabs, name);
            if (p != null) return p;
            var seq = eff.TryCast<SummonSequenceEffect>();
            if (seq?.AvailablePrefabs != null)
                for (int i = 0; i < seq.AvailablePrefabs.Count; i++)
                    if (seq.AvailablePrefabs[i] != null && StripClone(seq.AvailablePrefabs[i].name) == name)
                        return seq.AvailablePrefabs[i];
        }
        foreach (var eff in owner.GetComponentsInChildren<SummonEntityPositionalEffect>(true))
        {
            Entity p = Match(eff.PossiblePrefabs, name);
            if (p != null) return p;
        }
        foreach (var eff in owner.GetComponentsInChildren<SummonEntityAndForgetPositionalEffect>(true))
        {
            Entity p = Match(eff.PossiblePrefabs, name);
            if (p != null) return p;
        }
        return null;
    }

    private static Entity Match(Il2CppReferenceArray<Entity> arr, string name)
    {
        if (arr == null) return null;
        for (int i = 0; i < arr.Length; i++)
            if (arr[i] != null && StripClone(arr[i].name) == name) return arr[i];
        return null;
    }

    private static EnemyPrefabData PrefabDataAt(int index)
    {
        var list = EnemyPrefabsUtil._prefabDatas;
        // An index of -1 or out of range yields null data instead of throwing.
        return list != null && index >= 0 && index < list.Count ? list[index] : null;
    }

    private static Resolved ResolveByAddress(string address)
    {
        foreach (var list in SingleLists())
        {
            if (list == null) continue;
            for (int i = 0; i < list.Count; i++)
            {
                var d = list[i];
                if (d.PrefabAddress != address) continue;
                Entity p = d.Prefab;
                // Entries whose prefab is null are skipped, so a later entry with the same address
                // can still match.
                if (p == null) continue;
                return new Resolved { Prefab = p, PrefabData = PrefabDataAt(d.PrefabDataIndex) };
            }
        }
        foreach (var groups in GroupLists())
        {
            if (groups == null) continue;
            for (int i = 0; i < groups.Count; i++)
            {
                var g = groups[i];
                var arr = g.PrefabAddresses;
                if (arr == null) continue;
                for (int j = 0; j < arr.Length; j++)
                {
                    if (arr[j] != address) continue;
                    // Group entries hold only addresses, so the prefab is loaded on demand. A
                    // failed load keeps scanning.
                    Entity p = ResourcesUtil.Load<Entity>(address);
                    if (p == null) continue;
                    // The data indices run parallel to the addresses. A missing or shorter index
                    // array gives -1, and so null data.
                    int pdIdx = g.PrefabDataIndex != null && j < g.PrefabDataIndex.Length ? g.PrefabDataIndex[j] : -1;
                    return new Resolved { Prefab = p, PrefabData = PrefabDataAt(pdIdx) };
                }
            }
        }
        return null;
    }

    private static Resolved ResolveByName(string name)
    {
        foreach (var list in SingleLists())
        {
            if (list == null) continue;
            for (int i = 0; i < list.Count; i++)
            {
                var d = list[i];
                Entity live = d._prefab;
                if (!((live != null && StripClone(live.name) == name)
                      || (d.PrefabAddress != null && LastSegment(d.PrefabAddress) == name)))
                    continue;
                Entity p = d.Prefab;
                if (p == null) continue;
                return new Resolved { Prefab = p, PrefabData = PrefabDataAt(d.PrefabDataIndex) };
            }
        }

        // Fuera de las listas: prefabs cargados (fuera de escena) con ese nombre.
        var all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Entity>());
        for (int i = 0; i < all.Length; i++)
        {
            var e = all[i]?.TryCast<Entity>();
            if (e == null) continue;
            // An invalid scene means a prefab asset rather than an instance. The match is exact,
            // without StripClone, and gives no list data.
            if (!e.gameObject.scene.IsValid() && e.name == name) return new Resolved { Prefab = e };
        }
        return null;
    }

    public sealed class Resolved
    {
        public Entity Prefab;
        public EnemyPrefabData PrefabData;
    }
}
