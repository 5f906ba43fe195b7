/*
 * Keeps the titan phase of a co-op Crusade run in step between the host and its clients, using
 * LiteNetLib messages that start with a module id byte and a kind byte. On the host, Tick calls
 * HostTick every frame. HostTick lets remote players' proxies work the game's runes and triggers,
 * samples the world into a State snapshot every quarter second, and broadcasts it when it changes
 * or every two seconds. Game hooks on the host also announce the map lineup, the panel closing,
 * blood pickups and the chosen destination. On a client, OnEvent stores what arrives, and Tick
 * runs the follow, watchdog, options-view and mirroring steps that copy the host's state onto
 * local objects. The client's portal, map-pick and blood attempts become requests to the host. The
 * shared flags _opening and _pressingForHost let the client's own calls into the game get past the
 * gates that would otherwise turn them into requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Core.Logging.Interpolation;
using ECM2.Characters;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Enemies;
using SoulstoneCoop.Life;
using SoulstoneCoop.Net;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SoulstoneCoop.Lobby;

// The Crusade titan phase. Portals, the map choice, blood, the door, the sigils and the departure are
// decided by the host's world. Clients follow it and mirror it on their own copy, so no player goes on
// a separate journey without the others.
public static class CrusadeSync
{
    internal const string LobbyScene = "SurvivorsCrusadesLobby";
    /// <summary>
    /// Scene name compared against map ids: a Go to this scene sets the final-boss flag, and on a
    /// client it is reached through the Primordial Portal rather than the map panel.
    /// </summary>
    internal const string FinalScene = "SurvivorsFinalBoss";
    /// <summary>
    /// Every message built here starts with this value written as a byte, followed by one of the
    /// kind bytes below; OnEvent reads from the kind byte onward.
    /// </summary>
    private const int ModuleId = 128;
    /// <summary>
    /// Payloads by kind: Go carries the map id, the final flag, the vial count and two flags;
    /// Choosing and BloodReq carry nothing; State carries the HostTick layout; Blood carries an
    /// int; Options carries a count byte and that many map ids, where a count of 0 means closed;
    /// Suggest carries one map id; PortalReq carries one of the portal bytes.
    /// </summary>
    private const byte KindGo = 0, KindChoosing = 1, KindState = 2, KindBlood = 3, KindBloodReq = 4, KindOptions = 5, KindSuggest = 6;
    // 0 = the choice portal, 1 = the Primordial Portal, 2 = the goblin cave.
    private const byte KindPortalReq = 7, PortalChoice = 0, PortalPrimordial = 1, PortalGoblin = 2;

    // our side of the advertised lineup
    private static List<string> _options;
    /// <summary>
    /// _options holds the host's lineup and is null when none is pending. _optionsShown turns true
    /// once our panel has been matched to that lineup. _pressingForHost is true only while
    /// TickFollow presses an item, so that AllowPress lets that press through.
    /// </summary>
    private static bool _optionsShown, _pressingForHost;
    /// <summary>
    /// Time of the last attempt to open our panel for the lineup, used to allow at most one attempt
    /// per second.
    /// </summary>
    private static float _viewOpenedAt;
    // our last suggestion, so fiddling with the panel cannot spam the host
    private static float _lastSuggest;

    /// <summary>
    /// Vial count from the last Go message; -1 means the host had no run data, and ApplyGoData
    /// copies it only when it is 0 or more.
    /// </summary>
    private static int _goBlood = -1;
    private static string _sceneAtPress = "";

    /// <summary>
    /// Snapshot of everything the host mirrors. HostTick compares it as a whole struct against
    /// _sent, so a change in any field triggers a send.
    /// </summary>
    private struct State
    {
        public int Keys, KeysTotal, Blood;
        /// <summary>
        /// Door and BossRoom hold a trigger state cast to byte, or 255 when no door object exists.
        /// Runes and Sigils are bitmasks where bit i stands for rune or sigil i, so only the first
        /// eight fit.
        /// </summary>
        public byte Door, BossRoom, Runes, Sigils;
        /// <summary>
        /// BloodOut and BloodAt describe an active titan-blood pickup in the host's scene; BloodAt
        /// stays at zero when none exists.
        /// </summary>
        public bool BloodTaken, Primordial, Portal, Home, FinalKilled, BloodOut;
        public Vector3 BloodAt;
    }

    /// <summary>
    /// Last snapshot the host broadcast. Clearing it to default in ResetForScene makes the next
    /// sample count as a change.
    /// </summary>
    private static State _sent;
    /// <summary>
    /// _stateTimer counts down to the next sample, every 0.25 s. _refreshTimer counts down to a
    /// forced resend, 2 s after each send.
    /// </summary>
    private static float _stateTimer, _refreshTimer;

    // --- host -> clients ---

    internal static string Pretty(string mapId)
    {
        // Drops a leading "Survivors", which is nine characters, so "SurvivorsFinalBoss" becomes
        // "FinalBoss". Ids without that prefix are kept whole.
        var raw = mapId.StartsWith("Survivors") ? mapId.Substring(9) : mapId;
        var sb = new StringBuilder();
        for (int i = 0; i < raw.Length; i++)
        {
            // A space goes before an uppercase letter that follows a non-uppercase one, so
            // "FinalBoss" becomes "Final Boss". Runs of capitals stay together.
            if (i > 0 && char.IsUpper(raw[i]) && !char.IsUpper(raw[i - 1])) sb.Append(' ');
            sb.Append(raw[i]);
        }
        return sb.ToString();
    }

    // THE HOST OPENED THE PAPER: send which maps it offers, so the client shows the same ones.
    internal static void OnHostOptions(CrusadeMapSelectionPanel panel)
    {
        // Host only, inside an active crusade session, and only once the panel has built its item
        // list.
        if (NetworkManager.Role != NetRole.Host || !Active || panel.Items == null) return;
        var w = new NetDataWriter();
        w.Put((byte)ModuleId);
        w.Put(KindOptions);
        // The count has to be written before the ids, so the items are walked twice. Both passes
        // skip null items and items with empty ids, so the count always matches the strings that
        // follow. The count is cast to a byte.
        int n = 0;
        foreach (var it in panel.Items) if (it != null && !string.IsNullOrEmpty(it.MapId)) n++;
        w.Put((byte)n);
        foreach (var it in panel.Items)
            if (it != null && !string.IsNullOrEmpty(it.MapId)) w.Put(it.MapId);
        NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
    }

    // THE HOST CLOSED THE PAPER without going anywhere: release us too, or our panel stays open.
    internal static void OnHostPanelClosed()
    {
        if (NetworkManager.Role != NetRole.Host || !Active) return;
        var w = new NetDataWriter();
        w.Put((byte)ModuleId);
        w.Put(KindOptions);
        // A count of zero with no strings is the closed-panel signal that OnOptions tests for.
        w.Put((byte)0);
        NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
    }

    /// <summary>
    /// Client handler for Options. It reads the count byte and then that many strings, in the same
    /// order OnHostOptions wrote them.
    /// </summary>
    private static void OnOptions(NetDataReader r)
    {
        int n = r.GetByte();
        var list = new List<string>();
        for (int i = 0; i < n; i++) list.Add(r.GetString());
        if (n == 0)
        {
            _options = null;                 // the host left it - a panel we opened is ours to close
            var closing = Panel();
            // A panel is not closed while we are following a Go, because TickFollow needs it open
            // to press the host's map.
            if (closing != null && closing.IsOpen && _following == null) closing.Close();
            return;
        }
        _options = list;                     // keep the latest lineup - the host may enter the step later
        // Clearing the flag lets TickOptionsView open and relist the panel again for this new
        // lineup.
        _optionsShown = false;
        // The notice joins the prettified names, for example "Final Boss / Some Map".
        CoopSession.Notice(Ui.Loc.Msg("nt.titan_options",
            ("maps", string.Join(" / ", list.Select(Pretty)))), 10f);
    }

    // THE PAPER IS OURS: every tick of it, the lineup the host offers - never our own.
    private static void TickOptionsView()
    {
        // Nothing to show without a lineup, and following a Go takes priority over merely showing
        // the options.
        if (_options == null || _following != null) return;
        var panel = Panel();
        if (panel == null) return;
        if (!panel.IsOpen)
        {
            // The host has the paper open: open ours the game's own way.
            if (_optionsShown || Time.unscaledTime - _viewOpenedAt < 1f) return;
            // Reached only when the lineup has not been shown yet and at least a second has passed
            // since the last attempt, so a panel that is still animating is not opened twice.
            _viewOpenedAt = Time.unscaledTime;
            // While _opening is true, AllowPortal returns true, so the lobby's portal handler
            // called below runs locally instead of being turned into a request to the host. The
            // finally block clears the flag even if the call throws.
            _opening = true;
            try
            {
                var lobby = Lobby();
                if (lobby != null) lobby.OnPlayerEnterUnstablePortal();   // the game's own: its data, its line
                else
                {
                    // Away from the lobby, the panel is opened directly with the crusade map's run
                    // data. Nothing opens when that data is null.
                    var data = Map()?._crusadeData;
                    if (data != null) panel.Open(data, false);
                }
            }
            finally { _opening = false; }
            // Relisting waits for a later tick, after the panel reports itself open.
            return;
        }
        if (panel.Items == null) return;
        bool relisted = false;
        // Items and lineup entries are paired by index up to the shorter list, so extra items on
        // our panel keep their own map ids.
        for (int i = 0; i < panel.Items.Count && i < _options.Count; i++)
        {
            var it = panel.Items[i];
            // An item that already shows the host's map is skipped, so once every item matches,
            // relisted stays false and nothing is rebuilt.
            if (it == null || it.MapId == _options[i]) continue;
            relisted = true;
            // the item's own Setup from the panel's map options; a bare title if the map is not among them
            bool done = false;
            // The option with the same map id in the panel's bucket drives the item's own Setup,
            // so the title and art match the game's.
            if (panel._mapOptionsBucket != null)
                foreach (var o in panel._mapOptionsBucket)
                    if (o.MapId == _options[i]) { it.Setup(o); done = true; break; }
            // When the host's map is not among our options, only the title label is set, to the
            // prettified id.
            if (!done) it.MapTitleLabel?.SetLocalizedString(Pretty(_options[i]));
            it.MapId = _options[i];      // pressing it walks the host's chosen map
        }
        // The log is written once per lineup, on the tick that first relists it.
        if (relisted && !_optionsShown)
            Plugin.StaticLog.LogInfo(
                $"[SoulstoneCoop][crusade] Client: the host's titans shown on our panel: {string.Join(", ", _options)}.");
        // This is set even when nothing needed relisting. Afterwards, a panel the player closes is
        // not reopened until a new lineup arrives.
        _optionsShown = true;
    }

    // A CLIENT ASKED FOR A MAP: the host's panel decides. A client's request never loads a map of its own.
    internal static bool AllowPress(CrusadeMapSelectionItem item)
    {
        if (NetworkManager.Role != NetRole.Client || !Active || _pressingForHost) return true;
        // The host gets THIS client's request as a suggestion.
        if (Time.unscaledTime - _lastSuggest > 1f)
        {
            _lastSuggest = Time.unscaledTime;
            var w = new NetDataWriter();
            w.Put((byte)ModuleId);
            w.Put(KindSuggest);
            // An item without an id is sent as an empty string.
            w.Put(item.MapId ?? "");
            NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
            CoopSession.Notice(Ui.Loc.Msg("nt.titan_proposed", ("map", Pretty(item.MapId ?? "?"))), 5f);
        }
        return false;                    // nothing of ours loads
    }

    // THE HOST'S REROLL: the pick is the host's to make.
    internal static bool AllowReroll()
    {
        if (NetworkManager.Role != NetRole.Client || !Active) return true;
        CoopSession.Notice(Ui.Loc.Msg("nt.titan_host_only"), 4f);
        return false;
    }

    // --- portals: the host decides which portal opens ---

    // WE WANT A PORTAL: ask the host, who owns which portal exists.
    private static void RequestPortal(byte which)
    {
        // Payload is the module id, KindPortalReq and the portal byte. The host answers through
        // OnPortalRequest, and nothing is entered locally.
        var w = new NetDataWriter();
        w.Put((byte)ModuleId);
        w.Put(KindPortalReq);
        w.Put(which);
        NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
        CoopSession.Notice(Ui.Loc.Msg(which == PortalPrimordial ? "nt.titan_primordial_asked" : "nt.titan_choice_asked"), 5f);
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][crusade] Client: walked into the {(which == PortalPrimordial ? "Primordial" : "titan choice")} portal - asking the host.");
    }

    // THE HOST: a client asked for a portal. One that doesn't apply to the current state is ignored
    // (a stale request), one that does opens - for the whole room.
    private static void OnPortalRequest(byte from, byte which)
    {
        // The sender's session name, or "#" followed by the slot number when the session has no
        // entry for it.
        string who = CoopSession.Get(from)?.Name ?? $"#{from}";
        // The host's panel is already open: nothing to open.
        var p = Panel();
        // An open host panel means a choice is already on screen, so any portal request is
        // dropped.
        if (p != null && p.IsOpen) return;
        var lobby = Lobby();
        // Each branch first checks that the requested portal is live in the host's world, so a
        // request for a portal that has since gone away does nothing.
        if (which == PortalGoblin)
        {
            var m = Map();
            if (m?.GoblinPortalTrigger == null || !m.GoblinPortalTrigger.activeInHierarchy) return;
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][crusade] Host: {who} takes everyone into the goblin cave.");
            // The goblin cave is entered through the map manager's own handler.
            m.OnPlayerGoblinCavePortal();
            return;
        }
        else if (which == PortalPrimordial)
        {
            // The Primordial Portal exists only on the lobby and only counts while its object is
            // active in the hierarchy.
            if (lobby?.PrimordialPortalObject == null || !lobby.PrimordialPortalObject.activeInHierarchy) return;
            CoopSession.Notice(Ui.Loc.Msg("nt.titan_primordial_by", ("name", who)), 5f);
            lobby.OnPlayerEnterPrimordialPortal();
            return;
        }
        else
        {
            // The choice portal is the lobby's unstable portal when a lobby exists; otherwise it
            // is the map's exit portal, which must already be enabled.
            if (lobby != null)
            {
                if (lobby.UnstablePortalTrigger == null || !lobby.UnstablePortalTrigger.activeInHierarchy) return;
                lobby.OnPlayerEnterUnstablePortal();
            }
            else
            {
                var m = Map();
                if (m == null || !m.EnabledPortal) return;
                m.OnPlayerEnterPortal();
            }
            CoopSession.Notice(Ui.Loc.Msg("nt.titan_choice_by", ("name", who)), 6f);
        }
        // Only the choice-portal branch reaches this log; the goblin and Primordial branches
        // return earlier.
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][crusade] Host: {who} opened the titan choice.");
    }

    // === the rest of the phase: objective state, boss door, sigils, exit portal ===

    private static List<InteractableOneTimeTrigger> SigilTriggers()
    {
        // One entry per rune instance, null where any link in the chain is missing. Index i
        // therefore lines up with bit i of State.Sigils on both host and client.
        var list = new List<InteractableOneTimeTrigger>();
        var manager = Map()?.VoidKingRuneManager;
        if (manager?.RuneInstances == null) return list;
        foreach (var inst in manager.RuneInstances) list.Add(inst?.RuneTriggerObject?.OneTimeTrigger);
        return list;
    }

    private static (InteractableOneTimeTrigger, InteractableOneTimeTrigger) Triggers()
    {
        // Uses the first door object found. Both triggers come back null when the scene has none.
        var door = UnityEngine.Object.FindObjectOfType<CrusadeDoorObject>();
        return door != null ? (door.DoorTrigger, door.BossRoomTrigger) : (null, null);
    }

    /// <summary>
    /// Fills either the crusade-map fields or the lobby fields. Fields of the other branch keep
    /// their default values, which is also how they compare in HostTick.
    /// </summary>
    private static State Read()
    {
        var s = new State();
        var map = Map();
        if (map != null)
        {
            var keys = map.CollectKeyFragmentsObjective;
            // Keys stay 0/0 without a key objective. A client treats KeysTotal 0 as nothing to
            // mirror.
            if (keys != null) { s.Keys = keys.Current; s.KeysTotal = keys.Total; }
            s.BloodTaken = map._hasCollectedTitanBlood;
            if (map._crusadeData != null) s.Blood = map._crusadeData.CurrentTitanBloodAmount;
            var (door, boss) = Triggers();
            // 255 marks a missing door. A client compares this byte only against the finished
            // state, so 255 never forces anything.
            s.Door = door != null ? (byte)door.State : (byte)255;
            s.BossRoom = boss != null ? (byte)boss.State : (byte)255;
            s.Portal = map.EnabledPortal;
            s.FinalKilled = map._crusadeData != null && map._crusadeData.HasKilledFinalBoss;
            // Only the first active blood pickup is reported, with its world position.
            foreach (var b in UnityEngine.Object.FindObjectsOfType<CollectableTitanBlood>())
                if (b != null && b.gameObject.activeInHierarchy) { s.BloodOut = true; s.BloodAt = b.transform.position; break; }
            s.Home = map.HomePortalObject != null && map.HomePortalObject.activeInHierarchy;
            var sigils = SigilTriggers();
            // Sigil i sets bit i once its trigger has finished. For example, sigils 0 and 2 done
            // gives 1 + 4 = 5.
            for (int i = 0; i < sigils.Count && i < 8; i++)
                if (sigils[i] != null && sigils[i].State == InteractableTriggerState.BecameInactive)
                    s.Sigils |= (byte)(1 << i);
        }
        else
        {
            // The lobby map: no crusade manager - runes, primordial and the vials are all we own here.
            var lobby = Lobby();
            // In the lobby, the vial count comes from the lobby manager's run data.
            if (lobby?._crusadeData != null) s.Blood = lobby._crusadeData.CurrentTitanBloodAmount;
            if (lobby?.TitanBloodRunes != null)
                for (int i = 0; i < lobby.TitanBloodRunes.Length && i < 8; i++)
                    if (lobby.TitanBloodRunes[i] != null && lobby.TitanBloodRunes[i].RuneActive) s.Runes |= (byte)(1 << i);
            s.Primordial = lobby?.PrimordialPortalObject != null && lobby.PrimordialPortalObject.activeInHierarchy;
        }
        return s;
    }

    /// <summary>
    /// Host per-frame work: proxy help every frame, then a state message at most every 0.25 s.
    /// </summary>
    private static void HostTick(float dt)
    {
        if (!Active || !GameManagerUtil.HasGameManager) return;
        // Runs before the throttle, so proxies can grab and release triggers every frame.
        AssistProxies();
        _stateTimer -= dt; _refreshTimer -= dt;
        if (_stateTimer > 0f) return;
        _stateTimer = 0.25f;
        var s = Read();
        // Example: with nothing changing, a message still goes out about every 2 s. A change goes
        // out at the next 0.25 s sample.
        if (s.Equals(_sent) && _refreshTimer > 0f) return;   // send on every CHANGE, + a slow refresh for a client that came in late
        _sent = s; _refreshTimer = 2f;
        var w = new NetDataWriter();
        // The field order here must match ApplyState read for read. Any change to one side breaks
        // parsing on the other.
        w.Put((byte)ModuleId); w.Put(KindState);
        w.Put(s.Keys); w.Put(s.KeysTotal); w.Put(s.Blood); w.Put(s.Door); w.Put(s.BossRoom); w.Put(s.BloodTaken);
        w.Put(s.Runes); w.Put(s.Primordial);
        w.Put(s.Sigils);
        w.Put(s.Portal); w.Put(s.Home); w.Put(s.FinalKilled); w.Put(s.BloodOut); w.Put(s.BloodAt.x); w.Put(s.BloodAt.y); w.Put(s.BloodAt.z);
        NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
    }

    // The game's runes and triggers only react to the local player. On the host, a remote player's
    // proxy standing at one works it, so the host's world completes it and broadcasts the result.
    private static void AssistProxies()
    {
        // Runes get help only while the lobby does not yet have all its blood runes active.
        var lobby = Lobby();
        if (lobby?.TitanBloodRunes != null && !lobby._bloodRunesActive)
            foreach (var rune in lobby.TitanBloodRunes)
            {
                // Already-active and hidden runes are left alone.
                if (rune == null || rune.RuneActive || !rune.gameObject.activeInHierarchy) continue;
                bool working = false;
                foreach (var p in CoopSession.Remotes)
                {
                    var body = RemoteProxy.IsAlive(p.Slot) ? RemoteProxy.ProxyOf(p.Slot) : null;
                    // A live proxy within 1.6 units horizontally counts as standing on the rune.
                    if (body != null && Near(body.transform.position, rune.transform.position, 1.6f)) { working = true; break; }
                }
                // The proxy works the rune through the game's own IsBeingInteracted flag. Once the
                // rune turns active, Read reports it in the Runes bits.
                if (working && !rune.IsBeingInteracted) rune.IsBeingInteracted = true;
            }
        var (door, bossRoom) = Triggers();
        // The door, the boss room and every sigil go through the same logic. Null entries are
        // skipped below.
        var triggers = new List<InteractableOneTimeTrigger> { door, bossRoom };
        triggers.AddRange(SigilTriggers());
        foreach (var t in triggers)
        {
            if (t == null || !t.gameObject.activeInHierarchy) continue;
            // Finished triggers are never touched again.
            if (t.State == InteractableTriggerState.BecameInactive) continue;
            var here = t.transform.position;
            var held = t.InteractingEntity;
            if (held != null)
            {
                // Only a proxy holder that drifts beyond 3.5 units is released. The local player
                // and nearby proxies keep their hold. The release radius is wider than the 3-unit
                // grab radius, so a proxy at 3.2 units keeps a trigger but could not take it.
                if (RemoteProxy.TryGetProxySlot(held, out byte hs) && !Near(held.transform.position, here, 3.5f))
                {
                    // A proxy that walked away lets go of the trigger.
                    t.InteractingEntity = null; t.InteractingEntityTargetTransform = null;
                    // Resetting to the default state lets the trigger be taken again.
                    t.State = default;
                }
                continue;
            }
            // The first live proxy within 3 units takes the trigger, so each trigger has at most
            // one holder per frame.
            foreach (var p in CoopSession.Remotes)
            {
                if (!RemoteProxy.IsAlive(p.Slot)) continue;
                var body = RemoteProxy.ProxyOf(p.Slot);
                if (body == null || !Near(body.transform.position, here, 3f)) continue;
                t.InteractingEntity = body;
                t.InteractingEntityTargetTransform = body.transform;
                t.State = InteractableTriggerState.Working;
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][crusade] Host: {p.Name} is working the {(t == door ? "door" : t == bossRoom ? "boss room" : "sigil")}.");
                break;
            }
        }
    }

    /// <summary>
    /// Measures horizontal distance only. The y values are zeroed on the by-value copies, and
    /// squared lengths are compared. Example: a = (3, 9, 4), b = origin, radius 5 gives 25 &lt;=
    /// 25, which is true.
    /// </summary>
    private static bool Near(Vector3 a, Vector3 b, float radius)
    {
        a.y = b.y = 0;
        return (a - b).sqrMagnitude <= radius * radius;
    }

    /// <summary>
    /// When true, AllowBlood lets the game's pickup run even on a client.
    /// </summary>
    private static bool _bloodFromNet;

    // --- clients: the host's state, mirrored ---

    private static State _host;
    /// <summary>
    /// _host holds the last State received. _hostKnown gates ClientTick until a first State
    /// arrives. It is cleared by ResetForScene and by a failing client tick, and the stale _host
    /// values are then ignored.
    /// </summary>
    private static bool _hostKnown;

    private static void ApplyState(NetDataReader r)
    {
        // Reads in exactly the order HostTick writes.
        _host.Keys = r.GetInt(); _host.KeysTotal = r.GetInt(); _host.Blood = r.GetInt(); _host.Door = r.GetByte();
        _host.BossRoom = r.GetByte(); _host.BloodTaken = r.GetBool();
        _host.Runes = r.GetByte(); _host.Primordial = r.GetBool();
        _host.Sigils = r.GetByte(); _host.Portal = r.GetBool();
        _host.Home = r.GetBool(); _host.FinalKilled = r.GetBool();
        _host.BloodOut = r.GetBool(); _host.BloodAt = new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat());
        _hostKnown = true;
    }

    /// <summary>
    /// Client mirroring, run every frame after the follow steps.
    /// </summary>
    private static void ClientTick()
    {
        if (!_hostKnown || !Active || !GameManagerUtil.HasGameManager) return;
        var map = Map();
        // Without a crusade map manager we are in the lobby.
        if (map == null)
        {
            // THE LOBBY MAP: runes, the vials and the primordial portal follow the host's.
            var lobby = Lobby();
            // In the lobby, the vial count is set to the host's in either direction, while on the
            // map it is only ever raised.
            if (lobby?._crusadeData != null && lobby._crusadeData.CurrentTitanBloodAmount != _host.Blood)
                lobby._crusadeData.CurrentTitanBloodAmount = _host.Blood;
            if (lobby?.TitanBloodRunes != null)
                for (int i = 0; i < lobby.TitanBloodRunes.Length && i < 8; i++)
                {
                    var rune = lobby.TitanBloodRunes[i];
                    // A rune active on the host but not here gets its timer set to its entry time
                    // and is marked interacted, the same flag AssistProxies sets on the host.
                    if (rune != null && (_host.Runes & (1 << i)) != 0 && !rune.RuneActive)
                    {
                        rune._currentTimer = rune.TimeToEnter;
                        rune.IsBeingInteracted = true;
                    }
                }
            // The Primordial Portal is only ever switched on here, never off.
            if (_host.Primordial && lobby?.PrimordialPortalObject != null && !lobby.PrimordialPortalObject.activeSelf)
            {
                lobby.PrimordialPortalObject.SetActive(true);
                Plugin.StaticLog.LogInfo("[SoulstoneCoop][crusade] Client: the host opened the Primordial Portal.");
            }
            return;
        }
        // The host's key count.
        var keys = map.CollectKeyFragmentsObjective;
        // Mirrored only when the host has a key objective. The value is capped at our own total,
        // so host 5 with our total 4 gives 4.
        if (keys != null && _host.KeysTotal > 0 && keys.Current != _host.Keys)
            keys.Current = Math.Min(_host.Keys, keys.Total);
        var (door, bossRoom) = Triggers();
        // The door is forced only when the host has finished it and ours has not. Force enables an
        // inactive door trigger first.
        if (_host.Door == (byte)InteractableTriggerState.BecameInactive && door != null && door.State != InteractableTriggerState.BecameInactive)
            Force(door, "door", UnityEngine.Object.FindObjectOfType<CrusadeDoorObject>());
        if (_host.BossRoom == (byte)InteractableTriggerState.BecameInactive && bossRoom != null && bossRoom.State != InteractableTriggerState.BecameInactive)
        {
            // The boss room follows only once our door is done, or when there is no door.
            if ((door == null || door.State == InteractableTriggerState.BecameInactive))
            {
                var mine = GameState.LocalPlayerEntity;
                // A player already within 12 units is left where they are. Anyone farther away is
                // moved 1.5 units along x and 0.3 up from the boss-room trigger.
                if (mine != null && !Near(mine.transform.position, bossRoom.transform.position, 12f))
                {
                    // The host walked into the boss room: bring our player in too.
                    var inside = bossRoom.transform.position + new Vector3(1.5f, 0.3f, 0f);
                    var ch = mine._character;
                    // Uses the ECM2 character's Teleport when one exists, and otherwise sets the
                    // transform directly.
                    if (ch != null) ch.Teleport(inside); else mine.transform.position = inside;
                    Plugin.StaticLog.LogInfo($"[SoulstoneCoop][crusade] Client: the host entered the boss room - brought in ({inside}).");
                }
                Force(bossRoom, "boss room", null);
            }
        }
        // Blood the host has taken is collected here too, once, since CollectBlood sets the flag.
        if (_host.BloodTaken && !map._hasCollectedTitanBlood)
            CollectBlood(map, "host state");
        // Runs every map tick, so the visual copy follows the host's pickup or disappears with it.
        MirrorBloodItem();
        var sigils = SigilTriggers();
        for (int i = 0; i < sigils.Count && i < 8; i++)
        {
            var t = sigils[i];
            // Sigils are mapped by index as in Read. Inactive sigil objects are skipped, because
            // Force can only enable a door.
            if (t != null && (_host.Sigils & (1 << i)) != 0 && t.State != InteractableTriggerState.BecameInactive && t.gameObject.activeInHierarchy)
                Force(t, "sigil " + i, null);
        }
        // The exit portal opens at most once, because OpenExitPortal sets EnabledPortal.
        if (_host.Portal && !map.EnabledPortal) OpenExitPortal(map);
        if (_host.Home && map.HomePortalObject != null && !map.HomePortalObject.activeInHierarchy)
        {
            // The holder is activated first, so the portal object ends up active in the hierarchy
            // and not only in itself.
            if (map.HomePortalHolder != null && !map.HomePortalHolder.activeSelf) map.HomePortalHolder.SetActive(true);
            map.HomePortalObject.SetActive(true);
            Plugin.StaticLog.LogInfo("[SoulstoneCoop][crusade] Client: the host's Home portal opened here too.");
        }
        // our vial never falls below the host's
        if (map._crusadeData != null && map._crusadeData.CurrentTitanBloodAmount < _host.Blood)
            map._crusadeData.CurrentTitanBloodAmount = _host.Blood;
    }

    // The exit portal, opened on our side because the host's is open.
    private static void OpenExitPortal(CrusadeGameManager map)
    {
        // The flag is set before EnablePortal, so a throwing EnablePortal is logged once and not
        // retried each tick.
        map.EnabledPortal = true;
        if (map.TargetPortalTrigger != null) map.TargetPortalTrigger.SetActive(true);
        try { map.TargetPortal?.EnablePortal(); }
        catch (Exception e) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][crusade] Client: portal: {e.Message}"); }
        Plugin.StaticLog.LogInfo("[SoulstoneCoop][crusade] Client: the host's exit portal opened here too.");
    }

    // A trigger the host has worked is worked on our side too, with our own player as its holder.
    private static float _forcedAt;
    /// <summary>
    /// _forcedAt is shared by every trigger, so at most one Force runs per 0.5 s. Other pending
    /// triggers are retried on later ticks.
    /// </summary>
    private static void Force(InteractableOneTimeTrigger t, string what, CrusadeDoorObject door)
    {
        if (Time.unscaledTime - _forcedAt < 0.5f) return;
        _forcedAt = Time.unscaledTime;
        var mine = GameState.LocalPlayerEntity;
        // Without a local player there is nobody to hold the trigger.
        if (mine == null) return;
        if (!t.gameObject.activeInHierarchy)
        {
            // An inactive trigger cannot be worked. Only a passed door object can enable its
            // trigger; the boss room and sigils pass null and wait.
            if (door == null) return;
            door.EnableDoorTrigger();
            Plugin.StaticLog.LogInfo("[SoulstoneCoop][crusade] Client: door trigger enabled from the host's state.");
            return;
        }
        // Our own player becomes the holder, so the game's completion runs for the local player.
        t.InteractingEntity = mine;
        t.InteractingEntityTargetTransform = mine.transform;
        t.State = InteractableTriggerState.Working;
        // Raises the time already spent to at least the required interaction time, so the trigger
        // starts at full progress.
        t.TimeInteracting = Math.Max(t.TimeInteracting, t.InteractionTime);
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][crusade] Client: {what} worked by the host - ours too.");
    }

    /// <summary>
    /// Return value says whether the game's blood pickup may proceed.
    /// </summary>
    internal static bool AllowBlood(CrusadeGameManager map)
    {
        if (!Active || _bloodFromNet || NetworkManager.Role != NetRole.Client)
            return !map._hasCollectedTitanBlood || NetworkManager.Role != NetRole.Host;
        // A client in session never takes blood itself. It asks the host and refuses the local
        // pickup.
        var w = new NetDataWriter();
        w.Put((byte)ModuleId); w.Put(KindBloodReq);
        NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
        Plugin.StaticLog.LogInfo("[SoulstoneCoop][crusade] Client: titan blood touched - asking the host.");
        return false;
    }

    /// <summary>
    /// Runs on the host after a pickup. It hides every pickup locally and sends the vial count,
    /// which clients apply in OnEvent.
    /// </summary>
    internal static void AfterBlood(CrusadeGameManager map)
    {
        if (NetworkManager.Role != NetRole.Host || !Active) return;
        HideBloodItems();
        var w = new NetDataWriter();
        w.Put((byte)ModuleId); w.Put(KindBlood);
        // 0 is sent when the map has no run data.
        w.Put(map._crusadeData != null ? map._crusadeData.CurrentTitanBloodAmount : 0);
        NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][crusade] Host: titan blood collected ({(map._crusadeData != null ? map._crusadeData.CurrentTitanBloodAmount : -1)}) - clients too.");
    }

    /// <summary>
    /// Client-side mirror of a pickup: sets the map flag, completes the objective, raises the vial
    /// and saves.
    /// </summary>
    private static void CollectBlood(CrusadeGameManager map, string why)
    {
        map._hasCollectedTitanBlood = true;
        if (map.CollectBloodObjective != null) map.CollectBloodObjective.Completed = true;
        var data = map._crusadeData;
        if (data != null)
        {
            // The vial is only raised to the host's known count, never lowered.
            if (_hostKnown && _host.Blood > data.CurrentTitanBloodAmount) data.CurrentTitanBloodAmount = _host.Blood;
            // the run's data is saved the game's own way, so the vial is kept for the rest of the run
            try { CrusadeGameManager.SaveCrusadeGameData(data); }
            catch (Exception e) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][crusade] Client: saving the run data: {e.Message}"); }
        }
        // Any local pickup is hidden so it cannot be taken again here.
        HideBloodItems();
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][crusade] Client: titan blood collected ({why}), vial {(map._crusadeData != null ? map._crusadeData.CurrentTitanBloodAmount : -1)}.");
    }

    // --- the host won: the client completes its objectives and starts the victory branch ---

    private static bool _clientWon;

    /// <summary>
    /// Returns false off the crusade map. Otherwise it completes the boss objectives locally and
    /// starts the game's victory coroutine.
    /// </summary>
    internal static bool ClientVictory()
    {
        var map = Map();
        if (map == null) return false;
        Done(map.OpenBossRoomObjective);
        Done(map.EnterBossRoomObjective);
        Done(map.CollectBloodObjective);
        Done(map.LightUpSigilObjective);
        Done(map.CollectVoidKingLoot);
        Killed(map.KillLastBossObjective);
        Killed(map.KillVoidKingSeatedObjective);
        Killed(map.KillVoidKingObjective);
        Killed(map.KillVoidKingGiantObjective);
        // The final-boss flag is copied only when the host's last State reported it.
        if (map._crusadeData != null && _hostKnown && _host.FinalKilled)
            map._crusadeData.HasKilledFinalBoss = true;
        // Remembered for EnterHomePortalFromHost, which marks the victory again around the Home
        // portal.
        _clientWon = true;
        MarkVictory();
        // Starts the game's portal-and-objective coroutine on the map manager with no delay. A
        // failure is only logged.
        try { map.StartCoroutine(GameManagerUtil.OpenPortalAndObjective(0f)); }
        catch (Exception e) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][crusade] Client: victory branch: {e.Message}"); }
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][crusade] Client: the host won - objectives done, final boss {_hostKnown && _host.FinalKilled}, victory branch started.");
        return true;

        // The game's own completion for an objective we are not going through.
        static void Done(SimpleObjective o)
        {
            if (o != null) o.Completed = true;
        }

        static void Killed(EliminateSpecificEntitiesObjective o)
        {
            // Sets the count to the total, with a floor of 1, so an objective with Total 0 gets
            // Current 1.
            if (o != null) o.Current = Math.Max(o.Total, 1);
        }
    }

    private static void MarkVictory()
    {
        var stats = GameManagerUtil.GameStats;
        if (stats == null) return;
        // The match result is set through the Il2Cpp nullable wrapper. A failure is logged, not
        // rethrown.
        try { stats.Result = new Il2CppSystem.Nullable<MatchResult>(MatchResult.Victory); }
        catch (Exception e) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][crusade] Client: match result: {e.Message}"); }
    }

    // The host went home: walk our player through the Home portal the game's own way.
    internal static bool EnterHomePortalFromHost()
    {
        // Returns false outside Crusade mode or off the map, so the caller falls back to its own
        // path.
        if (Global.SelectedGameMode != GameModes.CrusadeAugmentation) return false;
        var map = Map();
        if (map == null) return false;
        // CoopLife.FromNetwork stays true for the whole call and is reset in finally, even when
        // the portal throws.
        CoopLife.FromNetwork = true;
        try
        {
            if (map.HomePortalObject != null && !map.HomePortalObject.activeSelf) map.HomePortalObject.SetActive(true);
            var data = GameManagerUtil.GameData;
            // Creates the objective if missing, so the completion check below has something to
            // read.
            if (data != null && data.EnterPortalObjective == null) data.EnterPortalObjective = new SimpleObjective("EnterPortalObjective");
            // The victory is marked both before and after the game's portal call.
            if (_clientWon) MarkVictory();          // the win covers the portal's own channel
            map.OnPlayerEnterHomePortal();       // its own natural completion
            if (_clientWon) MarkVictory();
            // Completion of the game's own EnterPortalObjective decides whether the generic
            // Home-portal end is needed.
            bool done = data?.EnterPortalObjective != null && data.EnterPortalObjective.Completed;
            if (!done)
            {
                // The game's own path didn't complete: finish with the generic Home portal end.
                Plugin.StaticLog.LogWarning("[SoulstoneCoop][crusade] Client: the game's Home portal didn't go through - generic end.");
                GameManagerUtil.OnEnterHomePortal(map.HomePortalIdleParticles, map.HomePortalCloseParticles);
            }
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][crusade] Client: back to the fortress with the host (Home portal, {(done ? "game's" : "generic")}).");
        }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop][crusade] Client: Home portal: {e}"); }
        finally { CoopLife.FromNetwork = false; }
        // Returns true whenever a map exists, even if an error was logged above.
        return true;
    }

    // THE BLOOD ITEM IS OURS TOO: a copy at the host's spot with its pickup and colliders disabled.
    private static void MirrorBloodItem()
    {
        // The copy is destroyed as soon as the host reports no blood out.
        if (!_host.BloodOut)
        {
            if (_bloodCopy != null) { UnityEngine.Object.Destroy(_bloodCopy); _bloodCopy = null; }
            return;
        }
        var mine = GameState.LocalPlayerEntity;
        // One copy is made per appearance, and the notice is shown then.
        if (_bloodCopy == null)
        {
            CoopSession.Notice(Ui.Loc.Msg("nt.titan_blood_out"), 6f);
            CollectableTitanBlood source = null;
            foreach (var b in Resources.FindObjectsOfTypeAll<CollectableTitanBlood>())
                if (b != null) { source = b; if (b.gameObject.scene.IsValid()) break; }
            if (source != null)
            {
                _bloodCopy = UnityEngine.Object.Instantiate(source.gameObject);
                _bloodCopy.name = "SoulstoneCoop-TitanBlood";
                // The pickup script and all colliders are disabled, including on inactive
                // children, so the copy is only visual.
                foreach (var c in _bloodCopy.GetComponentsInChildren<CollectableTitanBlood>(true)) c.enabled = false;
                foreach (var col in _bloodCopy.GetComponentsInChildren<Collider>(true)) col.enabled = false;
                _bloodCopy.SetActive(true);
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][crusade] Client: the host's titan blood shown at {_host.BloodAt}.");
            }
            else _bloodCopy = new GameObject("SoulstoneCoop-TitanBlood");
        }
        // Moves to the host's reported position every tick.
        _bloodCopy.transform.position = _host.BloodAt;
        // Walking onto it is how the LOCAL player claims it: the host is asked.
        if (mine != null && Near(mine.transform.position, _host.BloodAt, 2.5f) && Time.unscaledTime - _bloodAskAt > 1.5f)
        {
            _bloodAskAt = Time.unscaledTime;
            var w = new NetDataWriter();
            w.Put((byte)ModuleId); w.Put(KindBloodReq);
            NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
            Plugin.StaticLog.LogInfo("[SoulstoneCoop][crusade] Client: walked onto the titan blood - asking the host.");
        }
    }
    /// <summary>
    /// Lives across ticks until the host's blood is gone or ResetForScene runs.
    /// </summary>
    private static GameObject _bloodCopy;
    /// <summary>
    /// Time of the last walk-on request.
    /// </summary>
    private static float _bloodAskAt;

    private static void HideBloodItems()
    {
        // Deactivates every active blood pickup in the scene.
        foreach (var b in UnityEngine.Object.FindObjectsOfType<CollectableTitanBlood>())
            if (b != null && b.gameObject.activeSelf) b.gameObject.SetActive(false);
    }

    // Scene teardown: drop what only applies to the room being left.
    internal static void ResetForScene()
    {
        // Called from Tick whenever no game manager exists while mirrored or sent state remains.
        // _host keeps its values but is ignored while _hostKnown is false.
        if (_bloodCopy != null) { UnityEngine.Object.Destroy(_bloodCopy); _bloodCopy = null; }
        _clientWon = false;
        _hostKnown = false;
        _sent = default;
        // Zeroed timers make the host sample and send on its first tick in the next scene.
        _stateTimer = _refreshTimer = 0;
    }

    /// <summary>
    /// Used only to log each start or end once.
    /// </summary>
    private static bool _lastCutscene;

    // Whether the crusade map is playing one of its presentations.
    internal static bool CutscenePlaying()
    {
        if (Global.SelectedGameMode != GameModes.CrusadeAugmentation) return false;
        var map = Map();
        // Reads the map manager's presentation flag; the result is false in the lobby.
        bool now = map != null && map._isPlayingPresentation;   // the game's own flag
        if (now != _lastCutscene)
        {
            _lastCutscene = now;
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][crusade] Host: cutscene {(now ? "started - the others wait" : "over")}.");
        }
        return now;
    }

    /// <summary>
    /// True only in Crusade mode with a connected session. Most gates here return early or pass
    /// through when it is false.
    /// </summary>
    internal static bool Active => Global.SelectedGameMode == GameModes.CrusadeAugmentation
                                   && CoopSession.Connected;

    // --- journey sync: the host's travel is everyone's travel ---

    // The crusade data the next scene will read.
    private static CrusadeData NextData()
    {
        // Prefers the endless data the next scene will read, then the map's run data, then the
        // lobby's. Returns null when none exists.
        var d = GameManagerUtil.InitialEndlessData?.TryCast<CrusadeData>();
        if (d == null) d = Map()?._crusadeData;
        if (d == null) { var lb = Lobby(); if (lb != null) d = lb._crusadeData; }
        return d;
    }

    /// <summary>
    /// Primordial and final-boss flags from the last Go message.
    /// </summary>
    private static bool _goPrimordial, _goFinalKilled;

    /// <summary>
    /// Writes the host's travel values onto the endless data the next scene reads. Does nothing
    /// unless that data is CrusadeData.
    /// </summary>
    private static void ApplyGoData()
    {
        var data = GameManagerUtil.InitialEndlessData?.TryCast<CrusadeData>();
        if (data == null) return;
        if (_goBlood >= 0) data.CurrentTitanBloodAmount = _goBlood;
        data.HasUsedPrimordialPortal = _goPrimordial;
        data.HasKilledFinalBoss = _goFinalKilled;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][crusade] Client: next scene's run data: vial {data.CurrentTitanBloodAmount}, primordial {data.HasUsedPrimordialPortal}, final boss {data.HasKilledFinalBoss}, level {data.CurrentLevel}.");
    }

    // Before a scene loads: a client takes the host's run data; the host tells everyone where it goes.
    internal static void OnHostLoadNextScene(string mapId)
    {
        // Client half, run before a scene loads.
        if (NetworkManager.Role == NetRole.Client && Active && _goBlood > -2)
        {
            try { ApplyGoData(); }
            catch (Exception e) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][crusade] Client run data: {e.Message}"); }
        }
        // Host half: only with a non-empty map id.
        if (NetworkManager.Role != NetRole.Host || !Active || string.IsNullOrEmpty(mapId)) return;
        RunSync.OnHostStageChanged(mapId);
        var w = new NetDataWriter();
        w.Put((byte)ModuleId); w.Put(KindGo);
        w.Put(mapId);
        // The final flag is set when the game already marked a final-boss map or the id is the
        // final scene.
        bool toFinal = Global.CrusadeIsFinalBossMap || mapId == FinalScene;
        w.Put(toFinal);
        // The host's travel state rides along: its vials and flags, not a client's stale ones.
        var dd = NextData();
        // -1 is sent when no data was found, and the client then keeps its own vial count.
        w.Put(dd != null ? dd.CurrentTitanBloodAmount : -1);
        w.Put(dd != null && dd.HasUsedPrimordialPortal);
        w.Put(dd != null && dd.HasKilledFinalBoss);
        NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
        PauseSync.ResetForRun();        // a new scene is a new run world - nobody inherits the pause
        CoopSession.BeginStageTransition("titan chosen");   // the intro waits for everyone here too
        CoopSession.Notice(Ui.Loc.Msg("nt.titan_going", ("map", mapId)), 5f);
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][crusade] Host: titan chosen - {mapId} (final {toFinal}), clients follow.");
    }

    // The host opened its map panel: tell the clients it is choosing.
    internal static void OnHostPanelOpen()
    {
        // Not sent while this peer is following.
        if (NetworkManager.Role != NetRole.Host || !Active || _following != null) return;
        var w = new NetDataWriter();
        w.Put((byte)ModuleId); w.Put(KindChoosing);
        NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
    }

    /// <summary>
    /// _following holds the host's map while we follow, and null otherwise.
    /// </summary>
    private static string _following;
    /// <summary>
    /// _followUntil is the deadline for a direct load. _openedAt throttles panel-opening attempts
    /// to one every 2 s.
    /// </summary>
    private static float _followUntil, _openedAt;

    internal static bool Following => _following != null;

    public static void OnEvent(NetDataReader r, byte from)
    {
        // Suggest, PortalReq and BloodReq are handled first for the host. Every later kind is
        // client-only.
        byte kind = r.GetByte();
        // SUGGESTIONS GO TO THE HOST: a client's pick is an input, never a law.
        if (kind == KindSuggest)
        {
            string wanted = r.GetString();
            if (NetworkManager.Role != NetRole.Host) return;
            string who = CoopSession.Get(from)?.Name ?? $"#{from}";
            CoopSession.Notice(Ui.Loc.Msg("nt.titan_suggested", ("name", who), ("map", Pretty(wanted))), 8f);
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][crusade] Host: {who} proposes {wanted}.");
            return;
        }
        if (kind == KindPortalReq)
        {
            byte which = r.GetByte();
            if (NetworkManager.Role == NetRole.Host) OnPortalRequest(from, which);
            return;
        }
        // A CLIENT's blood request: only the host decides.
        if (kind == KindBloodReq)
        {
            if (NetworkManager.Role != NetRole.Host) return;
            var m = Map();
            // Blood already taken is only given again while the void king's loot is still open.
            bool bodyEmpty = m != null && m._hasCollectedTitanBlood && m.CollectVoidKingLoot != null
                             && !m.CollectVoidKingLoot.Completed;
            // Reads as m == null, or (taken and not bodyEmpty). A missing map, or taken blood with
            // no open loot, is ignored.
            if (m == null || m._hasCollectedTitanBlood && !bodyEmpty) return;
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][crusade] Host: slot {from} touched the titan blood.");
            // The host collects through the game's own method and then hides the pickup in its own
            // scene.
            m.OnTitanBloodCollected();
            HideBloodItems();
            return;
        }
        // Everything below applies only on a client.
        if (NetworkManager.Role != NetRole.Client) return;
        if (kind == KindState) { ApplyState(r); return; }
        if (kind == KindOptions) { OnOptions(r); return; }
        if (kind == KindBlood)
        {
            int blood = r.GetInt();
            var map = Map();
            // Mirrors the pickup first, then sets the vial to the host's exact count, possibly
            // lowering it.
            if (map != null && !map._hasCollectedTitanBlood) CollectBlood(map, "host");
            if (map?._crusadeData != null && map._crusadeData.CurrentTitanBloodAmount != blood)
                map._crusadeData.CurrentTitanBloodAmount = blood;   // the host's vial count
            return;
        }
        if (kind == KindChoosing)
        {
            CoopSession.Notice(Ui.Loc.Msg("nt.titan_choosing"), 6f);
            return;
        }
        if (kind == KindGo)
        {
            string mapId = r.GetString();
            bool toFinal = r.GetBool();
            // Kept for ApplyGoData before the next scene, and for LoadFromMap's vial maximum.
            _goBlood = r.GetInt(); _goPrimordial = r.GetBool(); _goFinalKilled = r.GetBool();
            Global.CrusadeIsFinalBossMap = toFinal;
            // Clearing the lineup stops TickOptionsView while TickFollow takes over.
            _following = mapId; _options = null;
            _followUntil = Time.unscaledTime + 15f;     // if nothing loads, load it ourselves
            // A zero makes TickFollow's throttle let the first panel-opening attempt through
            // immediately.
            _openedAt = 0f;
            CoopSession.BeginStageTransition("following the host's titan");
            CoopSession.Notice(Ui.Loc.Msg("nt.titan_going", ("map", mapId)), 5f);
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][crusade] Client: host chose {mapId} (final {toFinal}) - following.");
        }
    }

    // Follow the host's choice: through our own panel or portal, or load the map directly.
    private static void TickFollow()
    {
        if (_following == null) return;
        // After 15 s without a scene change, the map is loaded directly.
        if (Time.unscaledTime > _followUntil)
        {
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][crusade] Client: the titan choice didn't go through - loading {_following} directly.");
            // _following is cleared before any load on every route, so each Go is acted on once.
            var t = _following; _following = null;
            GameManagerUtil.LoadNextScene(t, 0f, false);
            return;
        }
        // Away from the lobby, the map is loaded directly with run data.
        if (Lobby() == null) { var t = _following; _following = null; LoadFromMap(t); return; }
        if (_following == FinalScene)
        {
            // The final map goes through the Primordial Portal.
            string dest = _following; _following = null;
            // _opening lets the Primordial call past AllowPortal.
            _opening = true;
            try { Lobby().OnPlayerEnterPrimordialPortal(); }
            catch (Exception e) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][crusade] Client: Primordial Portal: {e.Message}"); }
            finally { _opening = false; }
            // Arms TickWatchdog for the final scene.
            _pressedTarget = dest; _pressedAt = Time.unscaledTime;
            Plugin.StaticLog.LogInfo("[SoulstoneCoop][crusade] Client: through the Primordial Portal after the host.");
            return;
        }
        var map = Panel();
        if (map == null || !map.IsOpen)
        {
            // After an attempt, 2 s pass before the next one while the panel animates or rebuilds.
            if (_openedAt > 0 && Time.unscaledTime - _openedAt < 2f) return;   // animating / rebuilding
            _openedAt = Time.unscaledTime;
            _opening = true;
            try { var lb = Lobby(); if (lb != null) lb.OnPlayerEnterUnstablePortal(); }
            finally { _opening = false; }
            return;
        }
        // Waits until the panel's first item has a map id.
        if (map.Items == null || map.Items.Count == 0 || map.Items[0] == null || string.IsNullOrEmpty(map.Items[0].MapId)) return;
        string target = _following; _following = null;
        // The first item is rewritten to the host's map and pressed. _pressingForHost makes
        // AllowPress return true for that press only.
        map.Items[0].MapId = target;
        _pressingForHost = true;
        try { map.Items[0].OnPressed(); }
        finally { _pressingForHost = false; }
        // Arms TickWatchdog in case the press starts no load.
        _pressedTarget = target; _pressedAt = Time.unscaledTime;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][crusade] Client: pressed the host's titan ({target}) on our panel.");
    }

    // Load the host's map directly, with crusade data that carries the run's level, tier and blood.
    private static void LoadFromMap(string target)
    {
        // The next scene must find the run's data - including the blood - or it forgets the vials.
        var data = Map()?._crusadeData ?? Lobby()?._crusadeData;
        // Without a local player, no endless data is built and the scene loads with whatever data
        // exists.
        var mine = GameState.LocalPlayerEntity;
        CrusadeData target2 = null;
        if (mine != null)
        {
            target2 = GameManagerUtil.SetCrusadeEndlessData(GameManagerUtil.PowerUpData, mine);
            if (target2 != null)
            {
                // The vial takes the largest of our run data, the host's State and the Go value.
                // Local 2, host 3 and Go -1 gives 3.
                int best = Math.Max(Math.Max(data != null ? data.CurrentTitanBloodAmount : 0, _hostKnown ? _host.Blood : 0), _goBlood);
                if (target2.CurrentTitanBloodAmount < best) target2.CurrentTitanBloodAmount = best;
            }
        }
        var panel = Panel();
        // An open panel is closed before the load.
        if (panel != null && panel.IsOpen) panel.Close();
        // Only the final scene sets the final-boss flag here.
        if (target == FinalScene) Global.CrusadeIsFinalBossMap = true;
        GameManagerUtil.LoadNextScene(target, 0f, false);
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][crusade] Client: going to {target} from the map (level {(target2 != null ? target2.CurrentLevel : -1)}, vial {(target2 != null ? target2.CurrentTitanBloodAmount : -1)}).");
    }

    /// <summary>
    /// Target of a press or portal entry being watched, and when it happened.
    /// </summary>
    private static string _pressedTarget;
    private static float _pressedAt;

    // The press never started a load: go to the map directly.
    private static void TickWatchdog()
    {
        if (_pressedTarget == null) return;
        var scene = SceneManager.GetActiveScene();
        // The watch ends when the target scene is active, a load is underway, or no game manager
        // exists.
        if (scene.name == _pressedTarget || GameManagerUtil.GameManagerLoadingScene || !GameManagerUtil.HasGameManager)
        { _pressedTarget = null; return; }
        // A 5 s grace period before loading directly.
        if (Time.unscaledTime - _pressedAt < 5f) return;
        string target = _pressedTarget; _pressedTarget = null;
        Plugin.StaticLog.LogWarning($"[SoulstoneCoop][crusade] Client: nothing loaded after the press - going to {target} directly.");
        LoadFromMap(target);
    }

    /// <summary>
    /// _opening marks our own calls into portal handlers. _lastRefusal spaces portal requests 4 s
    /// apart.
    /// </summary>
    private static bool _opening;
    private static float _lastRefusal;

    // A client's portal is not entered locally: the host is asked instead, at most once every few seconds.
    internal static bool AllowOpenChoice() => AllowPortal(PortalChoice);
    internal static bool AllowPrimordial() => AllowPortal(PortalPrimordial);
    internal static bool AllowGoblin() => AllowPortal(PortalGoblin);
    // While we open things ourselves, the gate waves through.
    private static bool AllowPortal(byte which)
    {
        // Gates pass on the host, outside an active session, and for our own calls.
        if (NetworkManager.Role != NetRole.Client || !Active || _opening) return true;
        // A request goes out at most every 4 s and never while following, but the local entry is
        // refused either way.
        if (Time.unscaledTime - _lastRefusal > 4f && _following == null)
        {
            _lastRefusal = Time.unscaledTime;
            RequestPortal(which);
        }
        return false;
    }

    public static void Tick(float dt)
    {
        // WE ARE IN NO RUN: the mirrored state ends with it.
        if (!GameManagerUtil.HasGameManager && (_hostKnown || _sent.KeysTotal != 0)) ResetForScene();
        if (NetworkManager.Role == NetRole.Host)
        {
            try { HostTick(dt); }
            catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop][crusade] Host tick: {e}"); _stateTimer = 5f; }
            return;
        }
        if (NetworkManager.Role != NetRole.Client) return;
        // An exception in the follow steps drops the current follow target.
        try { TickFollow(); TickWatchdog(); TickOptionsView(); }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop][crusade] Follow: {e}"); _following = null; }
        try { ClientTick(); }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop][crusade] Client tick: {e}"); _hostKnown = false; }
    }

    /// <summary>
    /// Scene lookups run on each call, with no caching.
    /// </summary>
    internal static CrusadeLobbyGameManager Lobby() =>
        UnityEngine.Object.FindObjectOfType<CrusadeLobbyGameManager>();

    internal static CrusadeGameManager Map() =>
        UnityEngine.Object.FindObjectOfType<CrusadeGameManager>();

    internal static CrusadeMapSelectionPanel Panel()
    {
        // Returns the first panel that belongs to a loaded scene, which may be inactive. Assets
        // found by FindObjectsOfTypeAll are skipped.
        foreach (var p in Resources.FindObjectsOfTypeAll<CrusadeMapSelectionPanel>())
            if (p != null && p.gameObject.scene.IsValid()) return p;
        return null;
    }

    // --- diagnostics ---

    internal static string Info()
    {
        // Builds a one-line diagnostic of the player level, scene, mode, lobby, map and panel.
        var sb = new StringBuilder();
        var me = GameState.LocalPlayerEntity;
        sb.Append($"lvl={(me?._experience != null ? me._experience.Level : -1)} ");
        sb.Append($"scene={SceneManager.GetActiveScene().name} mode={Global.SelectedGameMode} tier={Global.CrusadeDifficultyTier} level={Global.CrusadeDynamicLevel} final={Global.CrusadeIsFinalBossMap}");
        var lobby = Lobby();
        if (lobby != null)
        {
            var d = lobby._crusadeData;
            sb.Append($" | lobby start={lobby._isGameModeStart} runes={lobby._bloodRunesActive}");
            if (lobby.UnstablePortalTrigger != null) sb.Append($" unstable@{lobby.UnstablePortalTrigger.transform.position:0.0} act={lobby.UnstablePortalTrigger.activeInHierarchy}");
            if (lobby.PrimordialPortalObject != null) sb.Append($" primordial act={lobby.PrimordialPortalObject.activeInHierarchy}");
            if (d != null) sb.Append($" data(tier={d.DifficultyTier} lvl={d.DynamicEndlessLevel} blood={d.CurrentTitanBloodAmount} primordial={d.HasUsedPrimordialPortal} final={d.HasKilledFinalBoss})");
        }
        var map = Map();
        if (map != null)
        {
            var d = map._crusadeData;
            sb.Append($" | map setup={map.IsSetUp} portal={map.EnabledPortal} finalMap={map.FinalBossMap} blood={map._hasCollectedTitanBlood} boss={(map._spawnedBoss != null ? map._spawnedBoss.name : "-")}");
            if (d != null) sb.Append($" data(tier={d.DifficultyTier} lvl={d.DynamicEndlessLevel} blood={d.CurrentTitanBloodAmount})");
            Objective("enter", map.EnterBossRoomObjective);
            Objective("open", map.OpenBossRoomObjective);
            Objective("blood", map.CollectBloodObjective);
            var keys = map.CollectKeyFragmentsObjective;
            if (keys != null) sb.Append($" keys={keys.Current}/{keys.Total}");
            var sigils = SigilTriggers();
            // Each sigil shows its state, prefixed "off:" when inactive, or "-" when missing.
            if (sigils.Count > 0) sb.Append(" sigils=" + string.Join(",", sigils.Select(x => x == null ? "-" : (x.gameObject.activeInHierarchy ? "" : "off:") + x.State)));
            if (map.LightUpSigilObjective != null) sb.Append($" lightSigil={(map.LightUpSigilObjective.Completed ? "done" : "open")}");
            if (map.HomePortalObject != null) sb.Append($" home@{map.HomePortalObject.transform.position:0.0} act={map.HomePortalObject.activeInHierarchy}");
            if (map.TargetPortalTrigger != null) sb.Append($" portal@{map.TargetPortalTrigger.transform.position:0.0} act={map.TargetPortalTrigger.activeInHierarchy}");
            foreach (var b in UnityEngine.Object.FindObjectsOfType<CollectablePowerUpRequest>())
                if (b != null) sb.Append($" bloodItem({((Il2CppSystem.Object)b).GetIl2CppType().Name})@{b.transform.position:0.0} act={b.gameObject.activeInHierarchy}");
            foreach (var door in UnityEngine.Object.FindObjectsOfType<CrusadeDoorObject>())
                if (door.DoorTrigger != null) sb.Append($" door@{door.DoorTrigger.transform.position:0.0} {door.DoorTrigger.State} boss@{(door.BossRoomTrigger != null ? door.BossRoomTrigger.transform.position.ToString("0.0")+" "+door.BossRoomTrigger.State : "-")}");
        }
        var panel = Panel();
        if (panel != null && panel.IsOpen)
        {
            sb.Append(" | panel open:");
            if (panel.Items != null) foreach (var it in panel.Items) if (it != null) sb.Append(' ').Append(it.MapId);
            sb.Append($" requested={panel.RequestedSceneLoadForMapId}");
        }
        return sb.ToString();

        // an objective line: open or done
        void Objective(string n, SimpleObjective o)
        {
            // Writes nothing for a missing objective.
            if (o != null) sb.Append($" {n}={(o.Completed ? "done" : "open")}");
        }
    }

    /// <summary>
    /// Debug commands. The default is info, and an unknown command returns the usage line.
    /// </summary>
    internal static string Test(string[] args)
    {
        string op = args.Length > 0 ? args[0] : "info";
        switch (op)
        {
            case "info":
                return Info();
            case "portal":
            {
                var lobby = Lobby();
                if (lobby != null) { lobby.OnPlayerEnterUnstablePortal(); return "lobby unstable portal entered"; }
                var map = Map();
                if (map != null) { map.OnPlayerEnterPortal(); return "map portal entered"; }
                return "no crusade manager";
            }
            case "pick":
            {
                var panel = Panel();
                if (panel == null || panel.Items == null) return "no panel";
                // Item index from the second argument, 0 when absent.
                int n = args.Length > 1 ? int.Parse(args[1]) : 0;
                if (n >= panel.Items.Count) return "no item " + n;
                panel.Items[n].OnPressed();
                return "pressed " + panel.Items[n].MapId;
            }
            case "keys":
            {
                var obj = Map()?.CollectKeyFragmentsObjective;
                var player = GameState.LocalPlayerEntity;
                if (obj == null || player == null) return "no keys objective";
                // By default it fires the missing fragment count; total 5 with current 2 fires 3.
                int left = args.Length > 1 ? int.Parse(args[1]) : obj.Total - obj.Current;
                KeyFragmentProjectile.FireProjectile(player.transform.position + Vector3.right * 3f, player, left);
                return $"fired {left} fragment(s) (now {obj.Current}/{obj.Total})";
            }
            case "blood":
            {
                // Vial count from the second argument, 3 when absent, written to the map's or
                // lobby's run data.
                int n = args.Length > 1 ? int.Parse(args[1]) : 3;
                var data = Map()?._crusadeData ?? Lobby()?._crusadeData;
                if (data == null) return "no crusade data";
                data.CurrentTitanBloodAmount = n;
                return "blood " + n;
            }
            case "primo":
            {
                var panel = Panel();
                if (panel == null || !panel.IsOpen) return "no open panel";
                panel.OnPressPrimordialTeleport();
                return "primordial teleport pressed";
            }
            case "lobbyprimo":
            {
                var lobby = Lobby();
                if (lobby == null) return "no lobby";
                lobby.OnPlayerEnterPrimordialPortal();
                return "primordial portal entered";
            }
            case "runes":
            {
                var lobby = Lobby();
                if (lobby?.TitanBloodRunes == null) return "no runes";
                var sb = new StringBuilder($"runesActive={lobby._bloodRunesActive}:");
                foreach (var rune in lobby.TitanBloodRunes)
                    if (rune != null) sb.Append($" {((UnityEngine.Object)rune).name}@{rune.transform.position:0.0} act={rune.gameObject.activeInHierarchy} on={rune.RuneActive} in={rune.IsBeingInteracted} t={rune._currentTimer:0.0}/{rune.TimeToEnter:0.0}");
                return sb.ToString();
            }
            case "goto":
            {
                var player = GameState.LocalPlayerEntity;
                if (player == null) return "no player";
                Vector3? at = null;
                // Destination name from the second argument, "door" when absent.
                string what = args.Length > 1 ? args[1] : "door";
                var door = UnityEngine.Object.FindObjectOfType<CrusadeDoorObject>();
                if (what == "door") { if (door?.DoorTrigger != null) at = door.DoorTrigger.transform.position; }
                if (what == "boss") { if (door?.BossRoomTrigger != null) at = door.BossRoomTrigger.transform.position; }
                if (what == "sigil") { foreach (var t in SigilTriggers()) if (t != null && t.gameObject.activeInHierarchy && t.State != InteractableTriggerState.BecameInactive) { at = t.transform.position; break; } }
                if (what == "home") { if (Map()?.HomePortalObject != null) at = Map().HomePortalObject.transform.position; }
                if (what == "portal") { if (Map()?.TargetPortalTrigger != null) at = Map().TargetPortalTrigger.transform.position; }
                // A client with a known host pickup goes to the host's blood position.
                if (what == "blood" && NetworkManager.Role == NetRole.Client && _hostKnown && _host.BloodOut) at = _host.BloodAt;
                if (what == "blood" && at == null)
                    foreach (var b in UnityEngine.Object.FindObjectsOfType<CollectablePowerUpRequest>())
                        if (b != null && b.gameObject.activeInHierarchy) { at = b.transform.position; break; }
                // "rune2" parses to index 2. Only indexes below the rune count are used.
                if (what.StartsWith("rune")) { if (Lobby()?.TitanBloodRunes != null && int.TryParse(what.Substring(4), out int ri) && ri < Lobby().TitanBloodRunes.Length) at = Lobby().TitanBloodRunes[ri].transform.position; }
                if (what == "unstable") { if (Lobby()?.UnstablePortalTrigger != null) at = Lobby().UnstablePortalTrigger.transform.position; }
                if (what == "primordial") { if (Lobby()?.PrimordialPortalObject != null) at = Lobby().PrimordialPortalObject.transform.position; }
                if (at == null) return "no " + what;
                var ch = player._character;
                // Teleports the character when possible, and otherwise sets the transform.
                if (ch != null) ch.Teleport(at.Value); else player.transform.position = at.Value;
                return $"at {what} {at.Value:0.0}";
            }
        }
        // Usage line returned for unknown commands.
        return "crusade info|portal|pick N|keys|goto door|boss|portal|unstable|primordial";
    }
}
