using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using SoulstoneCoop.Enemies;
using SoulstoneCoop.Ui;
using UnityEngine;

namespace SoulstoneCoop.Loot;

/// <summary>
/// Questline sync for co-op: the host runs the real questline, clients see a copy and take part.
///
/// HOST. Eggs of a collect-and-deliver action get ids as they are sent. When a guest asks to pick
/// one up, the game's own collect code runs, and afterwards the host's own carry count and speed
/// are put back. The host applies deliveries and rune activations that guests ask for to the real
/// quest. When the questline completes, the host sends its path so that guests get the rewards.
///
/// CLIENT. The questline prefab is instantiated inert (quest components and colliders off) at the
/// host's position. Eggs, receiver, runes and the portal follow the host's state. The client sends
/// a request to the host when the player stands on an egg, reaches the receiver while carrying
/// eggs, or collects a matching soulstone near a rune. Standing in the open portal asks the host
/// to take the party through.
/// </summary>
public static partial class QuestSync
{
    // ------------------------------------------------------------------ HOST side (the real quest)

    // ids for the host's eggs, handed out as they are first sent. Keyed by the egg's native
    // pointer, because a guest's "pick up egg #3" has to mean the same object to everyone.
    private static readonly Dictionary<nint, ushort> _eggIds = new();
    /// <summary>
    /// Eggs carried per guest slot, on the host.
    /// </summary>
    private static readonly Dictionary<byte, int> _guestCarried = new();
    private static readonly HashSet<nint> _guestEggs = new();   // eggs a guest is carrying (host side nets them out)
    private static ushort _nextEggId = 1;
    /// <summary>
    /// Starting at -10 keeps the very first search from being throttled.
    /// </summary>
    private static float _managerLookAt = -10f;

    private const byte ActCollect = 1, ActDeliver = 2, ActRune = 3;

    // ------------------------------------------------------------------ CLIENT side (the copy)

    private const float StateInterval = 0.5f;
    private const float PickupRadius = 1.6f;      // how close the local player must stand to an egg copy
    private const float DeliverRadius = 3.5f;
    private static int _carried, _maxCarry, _total;
    private static float _eggCollectTime = 1f;
    private static readonly Dictionary<ushort, GameObject> _eggCopies = new();
    private static GameObject _receiverPrefab, _receiverCopy;
    private static GameObject _eggPrefab;
    /// <summary>
    /// -1 means no egg or rune state has arrived since the copy was built.
    /// </summary>
    private static int _delivered = -1, _runesOn = -1;
    private static readonly HashSet<ushort> _requested = new();   // eggs a pick-up has been asked for
    private static ushort _standingOn;
    private static float _standTimer, _actionCooldown;
    private static bool _portalOpen;
    private static float _portalTimer;

    internal static int Granted, Skipped;

    // ------------------------------------------------------------------ finding the questline

    private static Questline ActiveQuestline()
    {
        if (_manager != null && _manager.ActiveQuestline != null) return _manager.ActiveQuestline;
        // searched for at most every 2 seconds while there is none
        if (Time.unscaledTime - _managerLookAt < 2f) return null;
        _managerLookAt = Time.unscaledTime;
        // Cleared before searching, so a manager whose questline ended is not kept.
        _manager = null;
        foreach (QuestManager m in UnityEngine.Object.FindObjectsOfType<QuestManager>())
            if (m != null && m.ActiveQuestline != null) { _manager = m; return m.ActiveQuestline; }
        return null;
    }

    private static T Action<T>(Questline ql) where T : QuestAction
    {
        if (ql?.Quests == null) return null;
        foreach (Quest q in ql.Quests)
            if (q?.QuestActions != null)
                foreach (QuestAction a in q.QuestActions) { T t = a?.TryCast<T>(); if (t != null) return t; }
        return null;
    }
    private static T Reward<T>(Questline ql) where T : QuestlineReward
    {
        if (ql?.Rewards == null) return null;
        foreach (QuestlineReward r in ql.Rewards) { T t = r?.TryCast<T>(); if (t != null) return t; }
        return null;
    }

    // ------------------------------------------------------------------ host quest portal

    /// <summary>
    /// Host only. The host enters the unlocked portal of the active questline through the game's
    /// own code. Returns false when no such portal is open.
    /// </summary>
    internal static bool EnterHostQuestPortal()
    {
        var up = Reward<UnlockPortalQuestlineReward>(ActiveQuestline());
        if (up?.PortalObject == null || !up.PortalObject.activeInHierarchy) return false;
        up.OnSpecialPortalEntered();
        return true;
    }

    // ------------------------------------------------------------------ tick

    public static void Tick(float dt)
    {
        // With no session or no game manager, both sides' state is dropped every tick.
        if (NetworkManager.Role == NetRole.None || !GameManagerUtil.HasGameManager) { ClearHost(); ClearClient(); return; }
        if (NetworkManager.Role == NetRole.Host) TickHost(dt);
        else TickClient(dt);
    }

    private static void ClearHost()
    {
        _eggIds.Clear(); _guestCarried.Clear(); _guestEggs.Clear();
        _hostQuestline = null; _hostPath = null;
    }

    // ------------------------------------------------------------------ host side

    private static Questline _hostQuestline;
    private static string _hostPath, _copyPath;
    private static GameObject _copy;
    private static Questline _copyQuestline;
    private static float _stateTimer;
    private static QuestManager _manager;

    /// <summary>
    /// Every StateInterval while a peer is connected, each guest gets the active questline's state in the
    /// order OnQuestState reads it: path, position, yaw, eggs (with its own carried count), runes and whether the
    /// quest portal is open. A questline whose path cannot be found is not sent.
    /// </summary>
    private static void TickHost(float dt)
    {
        _stateTimer -= dt;
        if (_stateTimer > 0f) return;
        _stateTimer = StateInterval;
        if (!NetworkManager.HasPeer) return;
        Questline ql = ActiveQuestline();
        if (ql == null) return;
        if (ql != _hostQuestline)
        {
            _hostQuestline = ql;
            _hostPath = EnemyPrefabKeys.QuestlinePath(EnemyPrefabKeys.StripClone(ql.name));
            if (_hostPath != null) Plugin.StaticLog.LogInfo($"[SoulstoneCoop][quest] Host: questline {_hostPath} is on, sharing it with the guests.");
            else Plugin.StaticLog.LogWarning($"[SoulstoneCoop][quest] Host: no path for questline '{ql.name}', guests won't see it.");
        }
        if (_hostPath == null) return;

        var cd = Action<CollectAndDeliverCollectablesOverProgressionQuestAction>(ql);
        var br = Action<ActivateBossRunesQuestAction>(ql);
        GameObject po = Reward<UnlockPortalQuestlineReward>(ql)?.PortalObject;
        bool portalOn = po != null && po.activeInHierarchy;
        Vector3 pos = ql.transform.position;
        float yaw = ql.transform.eulerAngles.y;
        foreach (byte slot in Players.Others)
        {
            var w = new NetDataWriter();
            w.Put((byte)PacketType.QuestState);
            w.Put(_hostPath);
            w.Put(pos.x); w.Put(pos.y); w.Put(pos.z);
            w.Put(yaw);
            WriteEggs(w, cd, slot);
            WriteRunes(w, br);
            w.Put(portalOn);
            NetworkManager.SendTo(slot, w, DeliveryMethod.ReliableOrdered);
        }
    }

    private static void WriteEggs(NetDataWriter w, CollectAndDeliverCollectablesOverProgressionQuestAction cd, byte slot)
    {
        // When the action is not running, only a false goes out and the reader skips the whole egg
        // block.
        bool on = cd != null && cd.State == QuestState.STARTED;
        w.Put(on);
        if (!on) return;
        List<CollectableObject> eggs = new();
        if (cd.ActiveCollectables != null)
            foreach (var c in cd.ActiveCollectables)
                if (c != null && !c.HasBeenCollected && c.gameObject.activeInHierarchy) eggs.Add(c);
        w.Put((ushort)eggs.Count);
        foreach (var egg in eggs)
        {
            // Id 0 is never handed out, even after the counter wraps, because the client uses 0 to
            // mean "no egg" in _standingOn and near. Ids are only dropped in ClearHost, so an egg
            // keeps its id for the whole session.
            if (!_eggIds.TryGetValue(egg.Pointer, out ushort id)) { id = _nextEggId++; if (_nextEggId == 0) _nextEggId = 1; _eggIds[egg.Pointer] = id; }
            Vector3 ep = egg.transform.position;
            w.Put(id); w.Put(ep.x); w.Put(ep.y); w.Put(ep.z);
        }
        w.Put((ushort)cd.QuantityDelivered);
        w.Put((ushort)cd.QuantityToDeliverForCompletion);
        // Each guest gets its own carried count, which is why the block is written per slot.
        w.Put((byte)(_guestCarried.TryGetValue(slot, out int gc) ? gc : 0));
        w.Put((byte)Mathf.Clamp(cd.MaxObjectsPlayerCanCarry, 0, 255));
        var recv = cd.Receiver;
        w.Put(recv != null);
        if (recv != null) { Vector3 p = recv.transform.position; w.Put(p.x); w.Put(p.y); w.Put(p.z); }
    }

    private static void WriteRunes(NetDataWriter w, ActivateBossRunesQuestAction br)
    {
        // The lit runes travel as one byte mask, so only the first 8 runes are synced. With 3
        // runes and runes 0 and 2 lit, the mask is 0b101.
        int n = br?.Runes != null ? Mathf.Min(br.Runes.Length, 8) : 0;
        w.Put((byte)n);
        byte on = 0;
        for (int i = 0; i < n; i++) if (br.Runes![i] != null && br.Runes[i].Activated) on |= (byte)(1 << i);
        w.Put(on);
    }

    // ------------------------------------------------------------------ guest actions (host)

    public static void OnQuestAction(NetDataReader r)
    {
        byte slot = PacketRouter.From; byte kind = r.GetByte(); ushort arg = r.GetUShort();
        if (NetworkManager.Role != NetRole.Host) return;
        Questline ql = ActiveQuestline();
        if (ql == null) return;
        switch (kind)
        {
            case ActCollect: GuestCollect(Action<CollectAndDeliverCollectablesOverProgressionQuestAction>(ql), slot, arg); break;
            case ActDeliver: GuestDeliver(Action<CollectAndDeliverCollectablesOverProgressionQuestAction>(ql), slot); break;
            case ActRune:
                var br = Action<ActivateBossRunesQuestAction>(ql);
                if (br != null && br.State == QuestState.STARTED && ActivateRune(br, arg))
                    Plugin.StaticLog.LogInfo($"[SoulstoneCoop][quest] Host: slot {slot} activated rune {arg}.");
                break;
        }
    }

    private static void GuestCollect(CollectAndDeliverCollectablesOverProgressionQuestAction cd, byte slot, ushort id)
    {
        if (cd == null || cd.State != QuestState.STARTED || cd.ActiveCollectables == null) return;
        int carried = _guestCarried.TryGetValue(slot, out int c) ? c : 0;
        if (carried >= cd.MaxObjectsPlayerCanCarry) return;
        foreach (var egg in cd.ActiveCollectables)
        {
            if (egg == null || egg.HasBeenCollected || !_eggIds.TryGetValue(egg.Pointer, out ushort eid) || eid != id) continue;
            // The egg must be marked before OnCollect runs: AfterCollected, which runs after the
            // game's collect code, only nets the egg out of the host's own count when it finds the
            // pointer here.
            _guestEggs.Add(egg.Pointer);
            _guestCarried[slot] = carried + 1;
            // Without a proxy for this slot, the collect is credited to the host's own player
            // entity. AfterCollected then takes it back off the host's count.
            Entity who = RemoteProxy.ProxyOf(slot) ?? GameState.LocalPlayerEntity;
            egg.OnCollect(who);
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][quest] Host: slot {slot} picked egg #{id} (carries {carried + 1}).");
            return;
        }
    }

    /// <summary>Called after the game collected an egg. If a guest picked that egg up, it is
    /// taken back off the host's own carried count, and the host's speed is set again.</summary>
    internal static void AfterCollected(CollectAndDeliverCollectablesOverProgressionQuestAction cd, CollectableObject collected)
    {
        if (collected == null || !_guestEggs.Remove(collected.Pointer)) return;
        // Speed is reset first and the slow is applied again only if the host still carries eggs
        // of its own. With 2 carried and one of them a guest's egg, the count drops to 1 and the
        // host stays slowed.
        cd.CurrentCarriedItemsQuantity = Mathf.Max(0, cd.CurrentCarriedItemsQuantity - 1);
        cd.RestorePlayerSpeed();
        if (cd.CurrentCarriedItemsQuantity > 0) cd.DecreasePlayerSpeed();
        cd.UpdateCurrentCarriedItemsText();
    }

    private static void GuestDeliver(CollectAndDeliverCollectablesOverProgressionQuestAction cd, byte slot)
    {
        if (cd == null || cd.State != QuestState.STARTED) return;
        int carried = _guestCarried.TryGetValue(slot, out int c) ? c : 0;
        if (carried <= 0) return;
        // A guest always delivers everything it carries at once. The count is cleared before
        // QuantityDelivered grows, so a repeated request adds nothing.
        _guestCarried[slot] = 0;
        cd.QuantityDelivered += carried;
        // the receiver's own visual: how full the egg tower (or whatever) looks
        try { cd.Receiver?.SetVisualFeedback(Mathf.Clamp01((float)cd.QuantityDelivered / Mathf.Max(1, cd.QuantityToDeliverForCompletion))); } catch { }
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][quest] Host: slot {slot} delivered {carried} eggs ({cd.QuantityDelivered}/{cd.QuantityToDeliverForCompletion}).");
        // This runs after QuantityDelivered is updated, so a delivery that reaches the total can
        // complete the action in the same call.
        cd.CheckForCompletion();
    }

    internal static bool ActivateRune(ActivateBossRunesQuestAction br, int index)
    {
        if (br.Runes == null || index < 0 || index >= br.Runes.Length) return false;
        QuestBossRuneObject r = br.Runes[index];
        if (r == null || r.Activated) return false;
        // WriteRunes reads this flag, so the next state packet shows the rune as lit to every
        // guest.
        r.Activated = true;   // the game's own flag
        if (r.RuneActiveVisual != null) r.RuneActiveVisual.SetActive(true);
        return true;
    }

    /// <summary>The host's own questline has just completed (the caller checks this). The game
    /// unlocked its rewards on the host. The questline's path is sent so that each guest gets
    /// the rewards too.</summary>
    internal static void AfterHostGrant(Questline ql)
    {
        if (NetworkManager.Role != NetRole.Host || !NetworkManager.HasPeer) return;
        string path = EnemyPrefabKeys.QuestlinePath(EnemyPrefabKeys.StripClone(ql.name));
        if (path == null)
        {
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][quest] Host: no path for questline '{ql.name}', guests get no reward.");
            return;
        }
        // The leading byte picks the handler on the receiving side. Quest actions use 135 in
        // SendAction.
        var w = new NetDataWriter(); w.Put((byte)133); w.Put(path);
        NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][quest] Host: questline {path} completed, rewards sent to the guests.");
    }
    /// <summary>
    /// Reads must follow the host's write order exactly: path, position, yaw, then the WriteEggs
    /// block, then the WriteRunes block, then an optional portal flag.
    /// </summary>
    public static void OnQuestState(NetDataReader r)
    {
        if (NetworkManager.Role != NetRole.Client || !GameManagerUtil.HasGameManager) return;
        string path = r.GetString();
        Vector3 pos = new(r.GetFloat(), r.GetFloat(), r.GetFloat());
        float yaw = r.GetFloat();
        // A different path rebuilds the copy from scratch. A path that fails to load stays in
        // _copyPath, so the load is not retried on every packet.
        if (path != _copyPath) SetupCopy(path, pos, Quaternion.Euler(0f, yaw, 0f));

        bool on = r.GetBool();
        HashSet<ushort> seen = new();
        if (on)
        {
            int n = r.GetUShort();
            for (int i = 0; i < n; i++)
            {
                ushort id = r.GetUShort();
                Vector3 p = new(r.GetFloat(), r.GetFloat(), r.GetFloat());
                seen.Add(id);
                if (_eggCopies.TryGetValue(id, out var go) && go != null) go.transform.position = p;
                else if (_eggPrefab != null) _eggCopies[id] = Inert(_eggPrefab, p, Quaternion.identity, "SoulstoneCoop_Egg" + id);
            }
            int delivered = r.GetUShort(), total = r.GetUShort();
            int carried = r.GetByte(); _maxCarry = r.GetByte();
            bool hasRecv = r.GetBool();
            if (hasRecv)
            {
                Vector3 p = new(r.GetFloat(), r.GetFloat(), r.GetFloat());
                if (_receiverCopy == null && _receiverPrefab != null) _receiverCopy = Inert(_receiverPrefab, p, Quaternion.identity, "SoulstoneCoop_EggReceiver");
                if (_receiverCopy != null) _receiverCopy.transform.position = p;
            }
            // The notice shows only when the carried count changes and is above zero, so emptying
            // on delivery stays silent.
            if (carried != _carried && carried > 0) CoopSession.Notice(Ui.Loc.Msg("nt.eggs_carried", ("n", carried), ("max", _maxCarry)), 4f);
            // _delivered is -1 until the first egg state after a rebuild, so that first state sets
            // the count without a notice.
            if (_delivered >= 0 && delivered != _delivered) CoopSession.Notice(Ui.Loc.Msg("nt.eggs_delivered", ("n", delivered), ("total", total)), 4f);
            _carried = carried; _delivered = delivered; _total = total;
            if (_receiverCopy != null)
                try { _receiverCopy.GetComponent<CollectableSecretObjectReceiver>()?.SetVisualFeedback(Mathf.Clamp01((float)delivered / Mathf.Max(1, total))); } catch { }
        }
        // anything the host no longer sends (collected, or the questline moved on) is gone here
        foreach (ushort id in _eggCopies.Keys.ToList())
            if (!seen.Contains(id))
            {
                if (_eggCopies[id] != null) UnityEngine.Object.Destroy(_eggCopies[id]);
                // Dropping the id from _requested keeps that set limited to eggs that still exist.
                _eggCopies.Remove(id); _requested.Remove(id);
            }
        // When no collect action is running, the receiver copy goes too. It is rebuilt on the next
        // state that has one.
        if (!on && _receiverCopy != null) { UnityEngine.Object.Destroy(_receiverCopy); _receiverCopy = null; }

        int runeCount = r.GetByte(); byte mask = r.GetByte();
        var runes = Action<ActivateBossRunesQuestAction>(_copyQuestline)?.Runes;
        int lit = 0;
        for (int i = 0; i < runeCount; i++)
        {
            bool isLit = (mask & (1 << i)) != 0;
            if (isLit) lit++;
            QuestBossRuneObject rune = runes != null && i < runes.Length ? runes[i] : null;
            if (rune == null) continue;
            rune.Activated = isLit;   // the game's own flag
            if (rune.RuneActiveVisual != null && rune.RuneActiveVisual.activeSelf != isLit) rune.RuneActiveVisual.SetActive(isLit);
        }
        // Only a rise in lit runes raises a notice. _runesOn is -1 right after setup, so the first
        // count is taken silently.
        if (runeCount > 0 && _runesOn >= 0 && lit > _runesOn)
            CoopSession.Notice(Ui.Loc.Msg("nt.rune_on", ("n", lit), ("total", runeCount)), 4f);
        // A packet with no runes leaves the last count as it was.
        if (runeCount > 0) _runesOn = lit;

        // A packet that ends after the rune mask reads as portal closed.
        bool portalOn = r.AvailableBytes > 0 && r.GetBool();
        GameObject po = Reward<UnlockPortalQuestlineReward>(_copyQuestline)?.PortalObject;
        if (po != null && po.activeSelf != portalOn) po.SetActive(portalOn);
        if (portalOn && !_portalOpen) Plugin.StaticLog.LogInfo("[SoulstoneCoop][quest] Client: the host's quest portal is open.");
        _portalOpen = portalOn;
    }

    private static void SetupCopy(string path, Vector3 pos, Quaternion rot)
    {
        // ClearClient also clears _copyPath, so it is set again right after.
        ClearClient();
        _copyPath = path;
        Questline ql = null;
        try { ql = ResourcesUtil.Load<Questline>(path); } catch { }
        if (ql == null) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][quest] Client: questline {path} not loadable."); return; }

        var cd = Action<CollectAndDeliverCollectablesOverProgressionQuestAction>(ql);
        if (cd != null)
        {
            _eggPrefab = cd.CollectablePrefab != null ? cd.CollectablePrefab.gameObject : null;
            _receiverPrefab = cd.ReceiverEntity != null ? cd.ReceiverEntity.gameObject : null;
            var col = cd.CollectablePrefab?.TryCast<CollectableSecretObject>();
            // The stand time never drops below 0.2 seconds, whatever the prefab says.
            if (col != null) _eggCollectTime = Mathf.Max(0.2f, col.TimeToCollect);
        }
        _copy = Inert(ql.gameObject, pos, rot, "SoulstoneCoop_Questline");
        _copyQuestline = _copy.GetComponent<Questline>();
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][quest] Client: showing questline {path} (eggs={_eggPrefab != null}, runes={Action<ActivateBossRunesQuestAction>(_copyQuestline)?.Runes?.Length ?? 0}).");
    }

    /// <summary>
    /// Copy of a prefab that runs no quest logic, collides with nothing and rewards nothing.
    /// </summary>
    private static GameObject Inert(GameObject prefab, Vector3 pos, Quaternion rot, string name)
    {
        // instantiate under an inactive parent, so that nothing in the copy wakes up before its
        // components are switched off (it runs nothing and rewards nothing)
        var host = new GameObject("SoulstoneCoop_QuestBuild"); host.SetActive(false);
        GameObject go = UnityEngine.Object.Instantiate(prefab, host.transform);
        go.name = name;
        foreach (var s in go.GetComponentsInChildren<Questline>(true)) s.enabled = false;
        foreach (var s in go.GetComponentsInChildren<CollectableSecretObject>(true)) s.enabled = false;
        foreach (var r in go.GetComponentsInChildren<CollectableSecretObjectReceiver>(true)) r.enabled = false;
        foreach (var rt in go.GetComponentsInChildren<CollectableSecretObjectReceiverTrigger>(true)) rt.enabled = false;
        foreach (var c in go.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        // Kinematic, so physics never moves the copy away from the position the host sends.
        foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) rb.isKinematic = true;
        // worldPositionStays is false because the world pose is set on the next line anyway. The
        // copy is unparented before the build parent is destroyed, so it survives that destroy.
        go.transform.SetParent(null, false);
        go.transform.SetPositionAndRotation(pos, rot);
        UnityEngine.Object.Destroy(host);
        // This switches on the copy itself, even if the prefab root was saved inactive.
        go.SetActive(true);
        return go;
    }

    private static void ClearClient()
    {
        foreach (var go in _eggCopies.Values) if (go != null) UnityEngine.Object.Destroy(go);
        _eggCopies.Clear();
        if (_receiverCopy != null) UnityEngine.Object.Destroy(_receiverCopy);
        if (_copy != null) UnityEngine.Object.Destroy(_copy);
        _receiverCopy = _copy = null;
        _copyQuestline = null; _copyPath = null; _receiverPrefab = _eggPrefab = null;
        _total = _maxCarry = _carried = 0; _delivered = _runesOn = -1;
        _requested.Clear(); _standingOn = 0; _portalOpen = false; _portalTimer = 0f;
    }

    // ------------------------------------------------------------------ client inputs

    private static void TickClient(float dt)
    {
        _actionCooldown -= dt;
        Entity player = GameState.LocalPlayerEntity;
        if (player == null) return;
        Vector3 pos = player.transform.position;
        TickQuestPortal(dt, pos);
        // The portal is checked first because it can be open with no eggs and no receiver left.
        if (_eggCopies.Count + (_receiverCopy != null ? 1 : 0) == 0) return;

        // --- egg pick-up: the host decides; the client asks, and watches the answer
        ushort near = 0;
        // _maxCarry is 0 until the first egg state arrives, so no pick-up can start before then.
        if (_carried < _maxCarry)
            foreach (var kv in _eggCopies)
            {
                // An egg already asked for is never asked for again. Its entry is cleared once the
                // host stops sending that egg.
                if (kv.Value == null || _requested.Contains(kv.Key)) continue;
                // Only horizontal distance counts, so a height offset between the copy and the
                // player does not block a pick-up.
                Vector3 d = kv.Value.transform.position - pos; d.y = 0f;
                if (d.sqrMagnitude <= PickupRadius * PickupRadius) { near = kv.Key; break; }
            }
        // Moving to a different egg, or off all eggs, restarts the stand timer.
        if (near != _standingOn) { _standingOn = near; _standTimer = 0f; }
        if (near != 0)
        {
            _standTimer += dt;
            if (_standTimer >= _eggCollectTime)
            {
                _requested.Add(near);
                SendAction(ActCollect, near);
                _standingOn = 0;
            }
        }

        // --- delivery
        if (_receiverCopy != null && _carried > 0 && _actionCooldown <= 0f)
        {
            Vector3 d = _receiverCopy.transform.position - pos; d.y = 0f;
            // The carried count only drops when the host's next state arrives, so requests are
            // spaced 1 second apart while the player stays in range.
            if (d.sqrMagnitude <= DeliverRadius * DeliverRadius) { SendAction(ActDeliver, 0); _actionCooldown = 1f; }
        }
    }

    private static void TickQuestPortal(float dt, Vector3 pos)
    {
        var hp = _portalOpen ? Reward<UnlockPortalQuestlineReward>(_copyQuestline)?.Portal : null;
        if (hp == null) { _portalTimer = 0f; return; }
        Vector3 d = hp.transform.position - pos; d.y = 0f;
        // The player must stand within 2.5 units horizontally, and at least 0.5 seconds (or the
        // portal's own TimeToEnter if longer), before the host is asked.
        if (d.sqrMagnitude > 2.5f * 2.5f) { _portalTimer = 0f; return; }
        _portalTimer += dt;
        if (_portalTimer < Mathf.Max(0.5f, hp.TimeToEnter)) return;
        _portalTimer = 0f;
        PortalSync.AskHostQuestPortal();
    }

    private static void SendAction(byte kind, ushort arg)
    {
        var w = new NetDataWriter(); w.Put((byte)135); w.Put(kind); w.Put(arg);
        NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
    }

    // ------------------------------------------------------------------ client runes

    /// <summary>
    /// A soulstone was collected on the client. When it is near a rune that expects this kind
    /// of soulstone, the client asks the host to switch that rune on, for everyone.
    /// </summary>
    internal static void AfterSoulstoneCollected(SoulstoneItem item)
    {
        if (NetworkManager.Role != NetRole.Client || item == null) return;
        var br = Action<ActivateBossRunesQuestAction>(_copyQuestline);
        Entity player = GameState.LocalPlayerEntity;
        if (br?.Runes == null || player == null) return;
        Vector3 pos = player.transform.position;
        var v = item.SoulstoneValue;
        for (int i = 0; i < br.Runes.Length; i++)
        {
            var r = br.Runes[i];
            if (r == null || r.Activated) continue;
            Vector3 d = r.transform.position - pos; d.y = 0f;
            if (d.magnitude > br.RuneRange) continue;
            // Every matching unlit rune in range gets its own request, so one soulstone can ask
            // for several runes.
            if (Matches(r.ExpectedValue, v)) { SendAction(ActRune, (ushort)i); Plugin.StaticLog.LogInfo($"[SoulstoneCoop][quest] Client: soulstone collected near rune {i} ({r.name})."); }
        }
    }

    private static bool Matches(PlayerProfileCurrencies want, PlayerProfileCurrencies have)
    {
        if (want == null || have == null) return false;
        bool any = false;
        // Every kind the rune wants must be present in the collected value, and at least one kind
        // must be wanted. Wanting only Vile 1 and having Vile 3 matches. A rune that wants nothing
        // never matches.
        bool Need(float w, float h) { if (w <= 0) return true; any = true; return h > 0f; }
        return Need(want.CorruptedSoulstones, have.CorruptedSoulstones) && Need(want.VileSoulstones, have.VileSoulstones)
            && Need(want.WickedSoulstones, have.WickedSoulstones) && Need(want.HatefulSoulstones, have.HatefulSoulstones)
            && Need(want.RogueSoulstones, have.RogueSoulstones) && any;
    }

    // ------------------------------------------------------------------ client rewards

    /// <summary>The host's questline completed. The client grants the questline's rewards
    /// itself, except the portal, which stays the host's.</summary>
    public static void OnQuestReward(NetDataReader r)
    {
        string path = r.GetString();
        Questline ql = null;
        try { ql = ResourcesUtil.Load<Questline>(path); } catch { }
        if (ql?.Rewards == null) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][quest] Client: questline {path} not loadable, no reward."); return; }
        foreach (QuestlineReward reward in ql.Rewards)
        {
            if (reward == null) continue;
            // The portal reward is never granted here. Guests go through the host's portal
            // instead, and the skip is counted.
            if (reward.TryCast<UnlockPortalQuestlineReward>() != null) { Skipped++; continue; }
            try
            {
                reward.GrantReward();
                Granted++;
                var kill = reward.TryCast<GrantDestroyObjectAchievementQuestlineReward>();
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][quest] Client: granted {reward.GetIl2CppType().Name}{(kill != null ? $" ({kill.EliminatedEntityName} x{kill.EliminatedAmount})" : "")} from {path}.");
            }
            catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop][quest] Client: reward {reward.GetIl2CppType().Name} of {path}: {e}"); }
        }
    }

    // ------------------------------------------------------------------ test hooks

    internal static QuestBossRuneObject TestRune(int i)
    {
        var runes = Action<ActivateBossRunesQuestAction>(_copyQuestline)?.Runes;
        if (runes == null || i < 0 || i >= runes.Length) return null;
        return runes[i];
    }

    internal static string TestInfo() =>
        $"portalOpen={_portalOpen} copy={_copyPath ?? "-"} eggs={_eggCopies.Count} receiver={_receiverCopy != null} carried={_carried}/{_maxCarry} delivered={_delivered}/{_total} runesOn={_runesOn} "
        + $"hostGuestCarry=[{string.Join(",", _guestCarried.Select(kv => kv.Key + ":" + kv.Value))}]";
}
