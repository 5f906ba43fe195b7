using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SoulstoneCoop.Online;

/// <summary>
/// Level-up picks, made the same on both computers. The pick comes from the
/// computer that made it and is applied to that hero's deck in this one. If
/// the hero is not here yet, the pick waits until it is. Every pick a hero has
/// already made since the match began is kept and answered when that hero
/// reaches this computer, so a hero made in the middle of a match comes over
/// with whatever that hero had already picked.
/// </summary>
internal static class NetPicks
{
    internal const byte MsgPick = 15;
    internal const byte MsgOwnPick = 21;

    /// <summary>
    /// Picks the hero has made since the match began, keyed by Steam id, or by NetSync.Fake(slot)
    /// for a host-side extra hero. Kept until Clear so heroes that arrive later can be sent them.
    /// </summary>
    private static readonly Dictionary<ulong, List<string>> _history = new();
    /// <summary>
    /// Picks for a hero that is not here yet, retried by Tick every 0.5 s and dropped after 20 s.
    /// </summary>
    private static readonly List<Waiting> _waiting = new();
    private static int _applied;
    private static int _missing;
    private static int _ownBack;

    private static void Info(string msg)
    {
        Plugin.Log.LogInfo("[Online] " + msg);
        OnlineLog.Write(msg);
    }

    internal static bool Online => OnlineSession.InLobby && CoopPlayers.NetPeer.Count > 0;

    private static void Remember(ulong who, string id)
    {
        if (!_history.TryGetValue(who, out var list))
            _history[who] = list = new List<string>();

        list.Add(id);
    }

    internal static IReadOnlyList<string> HistoryOf(ulong who)
        => _history.TryGetValue(who, out var list) ? list : System.Array.Empty<string>();

    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPatch(typeof(LevelUpPanelManager), nameof(LevelUpPanelManager.OnOptionSelected))]
    private static void PickedAlone(PowerUpData powerUpCollected)
    {
        // While a co-op turn slot is set, this pick is not sent from here.
        if (CoopLevelUp.TurnSlot >= 0)
            return;
        if (!OnlineSession.InLobby || !CoopInput.InMatch() || powerUpCollected == null)
            return;

        Picked(powerUpCollected.Id);
    }

    /// <summary>A hero's pick, told to everyone.</summary>
    internal static void Picked(string id, int slot = 0)
    {
        if (!OnlineSession.InLobby || string.IsNullOrEmpty(id))
            return;
        // Only the host speaks for its own extra heroes (slot > 0), since only it knows their fake
        // ids.
        if (slot > 0 && !OnlineSession.IsHost)
            return;

        ulong who = slot > 0 ? NetSync.Fake(slot) : OnlineSession.MyId;
        Remember(who, id);

        // Every pick message is one type byte, then the 8-byte hero id, then the UTF-8 id. For
        // example, "abc" gives 1 + 8 + 3 = 12 bytes.
        var b = Build(who, id);
        if (OnlineSession.IsHost)
            OnlineSession.SendGuests(b, reliable: true);
        else
            OnlineSession.SendTo(OnlineSession.HostId, b, reliable: true);
    }

    /// <summary>Every pick a hero made before this computer reached the match.</summary>
    internal static void SendHistoryTo(ulong target)
    {
        int n = 0;
        foreach (var h in _history)
        {
            // The target's own picks are left out here. SendOwnHistoryTo sends them under
            // MsgOwnPick so they reach that hero's own stats.
            if (h.Key == target)
                continue;
            foreach (var id in h.Value)
            {
                OnlineSession.SendTo(target, Build(h.Key, id), reliable: true);
                n++;
            }
        }
        if (n > 0)
            Info($"{n} earlier pick(s) sent to {OnlineSession.Name(target)}.");
    }

    /// <summary>
    /// The pick from level 1, again, for a hero that just reached this
    /// computer. Only for this hero's own stats, since they start from their
    /// base here; everything placed in the world already comes from the host.
    /// </summary>
    internal static void SendOwnHistoryTo(ulong target)
    {
        foreach (var id in HistoryOf(target))
            OnlineSession.SendTo(target, Build(target, id, MsgOwnPick), reliable: true);
    }

    /// <summary>One of this computer's own earlier picks, given back by the host.</summary>
    internal static void ReceiveOwn(ulong from, byte[] b)
    {
        // Only the host may give back this computer's picks. Fewer than 10 bytes means an empty
        // id.
        if (b.Length < 10 || from != OnlineSession.HostId || !CoopInput.InMatch())
            return;

        string id = System.Text.Encoding.UTF8.GetString(b, 9, b.Length - 9);
        var me = GameManagerUtil.PlayerEntity;
        bool done = false;
        try { done = me != null && CoopLevelUp.ReapplyPowerUp(me, 0, id); }
        catch { }

        // Kept even when it could not be given back, so the history still lists it.
        Remember(OnlineSession.MyId, id);
        if (!done)
        {
            // Only the first 10 failures are logged.
            if (_missing++ < 10)
                Info("my earlier pick '" + id + "' could not be given back.");
        }
        else if (++_ownBack % 10 == 1)
            Info($"my earlier picks given back: {_ownBack} so far.");
    }

    private static byte[] Build(ulong who, string id, byte type = MsgPick)
    {
        var ib = System.Text.Encoding.UTF8.GetBytes(id);
        var b = new byte[1 + 8 + ib.Length];
        b[0] = type;
        System.BitConverter.TryWriteBytes(new System.Span<byte>(b, 1, 8), who);
        System.Array.Copy(ib, 0, b, 9, ib.Length);
        return b;
    }

    internal static void Receive(ulong from, byte[] b)
    {
        if (b.Length < 10 || !CoopInput.InMatch())
            return;

        // Written and read with BitConverter, so both ends use the same byte order.
        ulong who = System.BitConverter.ToUInt64(b, 1);
        string id = System.Text.Encoding.UTF8.GetString(b, 9, b.Length - 9);

        // A guest takes picks only from the host.
        if (!OnlineSession.IsHost && from != OnlineSession.HostId)
            return;
        // The host takes a pick only if the sender made it for its own hero, so no guest can pick
        // for another.
        if (OnlineSession.IsHost && who != from)
            return;

        // The host relays the pick to every other guest, not back to the sender.
        if (OnlineSession.IsHost)
            foreach (var m in OnlineSession.Members)
                if (m.Id != OnlineSession.MyId && m.Id != from)
                    OnlineSession.SendTo(m.Id, b, reliable: true);

        // Our own pick was already applied when we made it.
        if (who == OnlineSession.MyId)
            return;

        Remember(who, id);
        if (!Apply(who, id, late: false))
            _waiting.Add(new Waiting { Who = who, Id = id, Since = Time.unscaledTime });
    }

    private static bool Apply(ulong who, string id, bool late)
    {
        // Slot 0 is always this computer's hero, so the search starts at 1.
        int slot = -1;
        for (int s = 1; s < CoopPlayers.Count; s++)
            if (CoopPlayers.NetPeer.TryGetValue(CoopPlayers.DeviceOf(s), out var o) && o == who)
                slot = s;

        var list = GameManagerUtil.PlayerEntities;
        // The only false result, meaning the hero is not here yet. The pick then waits.
        if (slot < 0 || list == null || slot >= list.Count || list[slot] == null)
            return false;

        bool done = false;
        try { done = CoopLevelUp.ReapplyPowerUp(list[slot], slot, id); }
        catch (System.Exception e) { Info($"{OnlineSession.Name(who)}'s pick '{id}': {e.Message}"); }

        if (done)
        {
            _applied++;
            // Picks applied late are logged only every 10th time, because a history can arrive in
            // a burst.
            if (!late || _applied % 10 == 0)
                Info($"{OnlineSession.Name(who)} picked '{id}': given to their hero here ({_applied} so far).");
        }
        else if (_missing++ < 10)
            Info($"{OnlineSession.Name(who)}'s pick '{id}' not found in their hero's deck here.");

        return true;
    }

    internal static void Tick()
    {
        if (OnlineSession.Members.Count >= 2)
        {
            SkillsTick();
            NetObjectives.Tick();
            NetDifficulty.Tick();
        }

        if (_waiting.Count == 0 || Time.unscaledTime < _nextWaitCheck)
            return;
        _nextWaitCheck = Time.unscaledTime + .5f;

        float now = Time.unscaledTime;
        for (int i = 0; i < _waiting.Count; i++)
        {
            var w = _waiting[i];
            if (Apply(w.Who, w.Id, late: true))
                _waiting.RemoveAt(i--);
            else if (now - w.Since > 20f)
            {
                Info($"{OnlineSession.Name(w.Who)}'s pick '{w.Id}': their hero never came, dropped.");
                _waiting.RemoveAt(i--);
            }
        }
    }

    private static float _nextWaitCheck;

    // -------------------------------------------------------------------
    // Skill slots. A hero's slots grow on that hero's cadence here, and a
    // skill those empty slots take is added/removed per hero as it changes,
    // so two heroes leveling together both get their skills. The guest
    // mirrors the host as a backstop.
    // -------------------------------------------------------------------

    internal const byte MsgSkills = 24;

    private static string _sentSkills;
    private static readonly Dictionary<int, string> _sentBySlot = new();
    private static float _nextSkills, _skillsAgain;

    private static void SkillsTick()
    {
        float now = Time.unscaledTime;
        if (now < _nextSkills) return;
        _nextSkills = now + .5f;
        // Every 3 s the skills are sent even when unchanged, as a backstop for lost unreliable
        // copies.
        bool again = now >= _skillsAgain;
        if (again) _skillsAgain = now + 3f;

        // Every hero reports its own slots and skills, as they grow and as
        // skills change.
        SendSkillsOf(GameManagerUtil.PlayerEntity, 0, OnlineSession.MyId, again);

        if (!OnlineSession.IsHost)
            return;

        var list = GameManagerUtil.PlayerEntities;
        for (int i = 1; list != null && i < list.Count && i < CoopPlayers.Count; i++)
        {
            // Heroes driven by another computer report for themselves. The host sends only its own
            // extra heroes.
            if (list[i] == null || CoopPlayers.IsNetDevice(CoopPlayers.DeviceOf(i)))
                continue;
            SendSkillsOf(list[i], i, NetSync.Fake(i), again);
        }
    }

    private static void SendSkillsOf(Entity e, int slot, ulong who, bool again)
    {
        var skills = e?._playerSkillSlots?.Slots;
        if (skills == null)
            return;

        var have = new List<string>();
        for (int s = 0; s < skills.Count; s++)
            if (skills[s] != null && !string.IsNullOrEmpty(skills[s].SkillName))
                have.Add(skills[s].SkillName);

        // A hero with no named skill yet sends nothing.
        if (have.Count == 0)
            return;

        // Every skill slot this hero has, including the empty ones.
        int max = have.Count;
        // If the game values can't be read, the count of named skills is kept. For example, 4 base
        // slots + 1 from runes with 3 skills gives "5|A,B,C".
        try { max = System.Math.Max(max, Global.GameProperties.SurvivorsSkillSlots
            + (e._runes?.ChangeNumberOfSkillSlots ?? 0)); } catch { }

        string turn = max + "|" + string.Join(",", have);
        // old is null the first time, so the first report always counts as a change.
        _sentBySlot.TryGetValue(slot, out var old);
        bool changed = turn != old;
        if (!changed && !again)
            return;

        _sentBySlot[slot] = turn;
        if (slot == 0)
            _sentSkills = turn;

        var b = Build(who, turn, MsgSkills);
        // Only changes go reliably. The 3 s repeats may be lost.
        if (OnlineSession.IsHost)
            OnlineSession.SendGuests(b, reliable: changed);
        else
            OnlineSession.SendTo(OnlineSession.HostId, b, reliable: changed);
    }

    private static readonly HashSet<string> _addTried = new();
    private static readonly Dictionary<nint, int> _copySlots = new();

    /// <summary>
    /// The number of skill slots the computer owning this hero last reported.
    /// </summary>
    internal static bool CopySlots(Entity e, out int max)
        => _copySlots.TryGetValue(e.Pointer, out max);

    internal static void ReceiveSkills(ulong from, byte[] b)
    {
        if (b.Length < 10 || !CoopInput.InMatch() || !NetStart.Started)
            return;

        ulong who = System.BitConverter.ToUInt64(b, 1);
        // The host takes only a hero's own report. A guest takes reports only from the host.
        if (OnlineSession.IsHost ? who != from : from != OnlineSession.HostId)
            return;

        // The host relays only to guests whose match is up, as NetStart reports it.
        if (OnlineSession.IsHost)
            foreach (var m in OnlineSession.Members)
                if (m.Id != OnlineSession.MyId && m.Id != from && NetStart.IsUp(m.Id))
                    OnlineSession.SendTo(m.Id, b, reliable: false);

        // While picks still wait for a hero, skill lists are not compared against it.
        if (who == OnlineSession.MyId || _waiting.Count > 0)
            return;

        int slot = -1;
        for (int s = 1; s < CoopPlayers.Count; s++)
            if (CoopPlayers.NetPeer.TryGetValue(CoopPlayers.DeviceOf(s), out var o) && o == who)
                slot = s;

        var list = GameManagerUtil.PlayerEntities;
        if (slot < 0 || list == null || slot >= list.Count || list[slot] == null)
            return;

        string text = System.Text.Encoding.UTF8.GetString(b, 9, b.Length - 9);
        int bar = text.IndexOf('|');
        // bar <= 0 rejects a message with no '|' or with an empty count.
        if (bar <= 0 || !int.TryParse(text[..bar], out int max))
            return;

        // The hero here gets the slot count its own computer reports.
        _copySlots[list[slot].Pointer] = max;
        try
        {
            var runes = list[slot]._runes;
            if (runes != null)
                runes.ChangeNumberOfSkillSlots = max - Global.GameProperties.SurvivorsSkillSlots;
        }
        catch { }

        var wanted = new HashSet<string>(text[(bar + 1)..].Split(','));

        var skills = list[slot]._playerSkillSlots?.Slots;
        if (skills == null)
            return;

        var have = new HashSet<string>();
        for (int s = 0; s < skills.Count; s++)
            if (skills[s] != null && !string.IsNullOrEmpty(skills[s].SkillName))
                have.Add(skills[s].SkillName);

        var steps = new List<string>();
        foreach (var n in have)
            if (!wanted.Contains(n)) steps.Add("-" + n);
        foreach (var n in wanted)
            if (!have.Contains(n)) steps.Add("+" + n);

        // The hero's skills may change while the message is on its way, so
        // instead of swapping a skill back and forth, only what two messages
        // in a row ask for is done.
        if (!_missingOnce.TryGetValue(who, out var last))
            _missingOnce[who] = last = new HashSet<string>();
        // A step runs only if the previous message asked for it too. For example, "+A" in two
        // reports in a row adds A. After it runs it is not kept, so it needs two more before it
        // runs again.
        var strong = new List<string>();
        foreach (var s in steps)
            if (last.Contains(s)) strong.Add(s);
        last.Clear();
        foreach (var s in steps)
            if (!strong.Contains(s)) last.Add(s);

        // A skill the hero has now may be given once more if it goes
        // missing later.
        foreach (var n in have)
            _addTried.Remove(who + n);

        foreach (var s in strong)
            if (s[0] == '-')
            {
                string name = s[1..];
                bool did = false;
                try { did = CoopLevelUp.RemovePowerUp(list[slot], slot, name); }
                catch (System.Exception e) { Info("taking '" + name + "' out: " + e.Message); }
                if (_removeLogs++ < 30)
                    Info($"{OnlineSession.Name(who)} no longer has '{name}': {(did ? "taken out of their hero here" : "not found")}.");
            }
        foreach (var s in strong)
            if (s[0] == '+')
            {
                string name = s[1..];
                // Each skill is given to a hero at most once, until that hero is seen holding it.
                if (!_addTried.Add(who + name))
                    continue;
                bool did = false;
                try { did = CoopLevelUp.ReapplyPowerUp(list[slot], slot, name); }
                catch (System.Exception e) { Info("giving '" + name + "': " + e.Message); }
                // Adds and removes share one limit of 30 log lines.
                if (_removeLogs++ < 30)
                    Info($"{OnlineSession.Name(who)} has '{name}' and their hero here didn't: {(did ? "given" : "not found")}.");
            }
    }

    private static int _removeLogs;
    private static readonly Dictionary<ulong, HashSet<string>> _missingOnce = new();

    internal static void Clear()
    {
        _applied = _missing = 0;
        _history.Clear();
        _waiting.Clear();
        _missingOnce.Clear();
        _sentSkills = null;
        _sentBySlot.Clear();
        _addTried.Clear();
        _copySlots.Clear();
    }

    private sealed class Waiting
    {
        internal ulong Who;
        internal string Id;
        internal float Since;
    }
}
