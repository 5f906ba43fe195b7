/*
 * Drops, on this PC, every damage hit whose attacker is a local copy of a hero driven by another
 * PC, or something such a hero summoned. As a guest, it also drops hits from host-mirrored
 * puppets. It does this through a Harmony prefix on UnitUtil.ChangeEntityHealth. The set of copies
 * is rebuilt at most every half second from the player list, and dropped hits are summed into a
 * log line every 30 seconds. Census, given the number of host copies, also writes periodic hero,
 * objective, world and entity tallies to the plugin log and the online log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SoulstoneCoop.Online;

// This PC also simulates the characters that other PCs drive, but none of their damage starts here.
// Their actual hits come from them: their PC sends them as claims. So while someone else's PC is
// driving their own character, every hit that starts from such a character here is dropped; their
// PC reports what really happened.
static class NetCopies
{
    /// <summary>
    /// While true, CopyHit lets every health change through untouched, whatever its attacker.
    /// </summary>
    internal static bool Applying;
    static float _nextRefresh;

    static void Refresh()
    {
        // Uses unscaled time, so the throttle keeps running when the game's time scale is slowed
        // or zero.
        if (Time.unscaledTime < _nextRefresh) return;
        _nextRefresh = Time.unscaledTime + 0.5f;
        // Cleared before the try, so a failure leaves only the entries added before it rather than
        // stale pointers.
        _copies.Clear();
        try
        {
            var list = GameManagerUtil.PlayerEntities;
            // Starts at 1 because index 0 is the local hero (WorldCensus pairs it with MyId). Only
            // slots whose device is a network device count as copies, and they are stored by
            // native pointer.
            for (int i = 1; list != null && i < list.Count; i++)
                if (list[i] != null && CoopPlayers.IsNetDevice(CoopPlayers.DeviceOf(i)))
                    _copies.Add(list[i].Pointer);
        }
        catch { }
    }

    // Also recognises other PCs' hero copies when something they summoned is the source.
    internal static bool IsCopy(Entity e)
    {
        // With no network peers nothing counts as a copy, and the set is not refreshed.
        if (e == null || CoopPlayers.NetPeer.Count == 0) return false;
        Refresh();
        if (_copies.Contains(e.Pointer)) return true;
        try
        {
            // For a summoned entity, the summoner's pointer is checked instead. Any exception
            // means "not a copy".
            var owner = e.Summoner.HasReference ? e.Summoner.Reference : null;
            return owner != null && _copies.Contains(owner.Pointer);
        }
        catch { return false; }
    }

    // runs before the other patches and the native hit
    [HarmonyPrefix, HarmonyPriority(Priority.First), HarmonyPatch(typeof(UnitUtil), nameof(UnitUtil.ChangeEntityHealth))]
    static bool CopyHit(Entity attackerEntity, Entity targetEntity, float healthChange)
    {
        // Returning true lets the original method and later patches run. Heals, zero changes, a
        // null attacker, being outside a lobby, or Applying all pass straight through.
        if (Applying || healthChange >= 0f || attackerEntity == null || !OnlineSession.InLobby) return true;
        try
        {
            // as a guest, the host's characters mirrored here never deal damage of their own
            if (OnlineSession.IsGuest && NetEnemies.IsPuppet(attackerEntity))
            {
                // Puppet hits go into the same totals, but are never counted as hits on heroes.
                _blocked++; _blockedSum -= healthChange; Log();
                return false;
            }
            if (!IsCopy(attackerEntity))
            {
                // sample who else deals damage to targets outside the players' team
                if (++_sample % 20 == 0 && targetEntity != null && targetEntity._team != null && (int)targetEntity._team.Team != 1)
                    NoteAttacker(attackerEntity);
                return true;
            }
            _blocked++;
            _blockedSum -= healthChange;
            // A slot of 0 or more means the target is a player hero.
            if (targetEntity != null && CoopPlayers.SlotOf(targetEntity) >= 0) _blockedPlayers++;
            Log();
            return false;
        }
        catch { return true; }
    }

    static int _blocked, _blockedPlayers;
    static float _blockedSum, _nextLog;

    static void Log()
    {
        // The first call logs at once because _nextLog starts at 0. After that, at most one line
        // is written per 30 seconds.
        if (Time.unscaledTime < _nextLog) return;
        _nextLog = Time.unscaledTime + 30f;
        var msg = $"other PCs' heroes: {_blocked} local hits dropped ({_blockedSum:0} damage{(_blockedPlayers > 0 ? $", {_blockedPlayers} on heroes" : "")}; their real damage comes from their PC).";
        Plugin.Log.LogInfo("[Online] " + msg);
        OnlineLog.Write(msg);
        // Counters reset only when a line is written, so hits between lines add up. For example,
        // changes of -12.5 and -7.5 give a sum of 20.
        _blocked = _blockedPlayers = 0; _blockedSum = 0;
    }

    static readonly HashSet<IntPtr> _copies = new();

    /// <summary>
    /// Zeroing _nextRefresh makes the next IsCopy rebuild the set immediately.
    /// </summary>
    internal static void Clear() { _copies.Clear(); _nextRefresh = 0f; }

    static readonly Dictionary<string, int> _otherAttackers = new();

    // who else is damaging things here
    internal static void NoteAttacker(Entity attacker)
    {
        // Player heroes are not tallied here.
        if (attacker == null || CoopPlayers.SlotOf(attacker) >= 0) return;
        try
        {
            var cleaned = attacker.name ?? "?";
            // Cuts at "(Clone)", so "Skeleton(Clone)" and "Skeleton(Clone) 2" are both counted as
            // "Skeleton".
            int at = cleaned.IndexOf("(Clone)", StringComparison.Ordinal);
            if (at >= 0) cleaned = cleaned.Substring(0, at);
            _otherAttackers.TryGetValue(cleaned, out int n);
            _otherAttackers[cleaned] = n + 1;
        }
        catch { }
    }

    static float _nextCensus;
    static int _sample;
    static float _nextWorld;
    static int _worldCount;

    // heroes with their level and skills and where the objectives stand; every third run also the quest,
    // the active triggers and the entities on other teams
    static void WorldCensus()
    {
        // Has its own 10-second timer, independent of Census's.
        if (Time.unscaledTime < _nextWorld) return;
        _nextWorld = Time.unscaledTime + 10f;
        try
        {
            var sb = new System.Text.StringBuilder("heroes: ");
            var players = GameManagerUtil.PlayerEntities;
            for (int i = 0; players != null && i < players.Count; i++)
            {
                var slots = players[i]?._playerSkillSlots?.Slots;
                // Slot 0 is named with this PC's own id. Other slots look up their device's peer,
                // falling back to 0 when the device has none.
                ulong peer = i == 0 ? OnlineSession.MyId : (CoopPlayers.NetPeer.TryGetValue(CoopPlayers.DeviceOf(i), out var pu) ? pu : 0UL);
                // A missing experience component or an exception leaves the level at -1.
                int level = -1; try { level = players[i]._experience != null ? players[i]._experience.Level : -1; } catch { }
                sb.Append($"{OnlineSession.Name(peer)} (level {level})");
                for (int s = 0; slots != null && s < slots.Count; s++)
                    if (slots[s] != null) sb.Append($" {slots[s].SkillName}:{slots[s].SkillLevel}");
                sb.Append("; ");
            }
            var crusade = UnityEngine.Object.FindObjectOfType<CrusadeGameManager>();
            var frags = crusade != null ? crusade.CollectKeyFragmentsObjective : null;
            if (frags != null) sb.Append($"fragments {frags.Current}/{frags.Total}; ");
            var surv = GameManagerUtil.GameData?.SurvivorsGameManager;
            var lordObjs = surv?.EliminationObjectives;
            for (int i = 0; lordObjs != null && i < lordObjs.Count; i++) if (lordObjs[i] != null) sb.Append($"lords {lordObjs[i].Current}/{lordObjs[i].Total}; ");
            var progObjs = surv?.ProgressObjectives;
            for (int i = 0; progObjs != null && i < progObjs.Count; i++) if (progObjs[i] != null) sb.Append($"kills {progObjs[i].Current}/{progObjs[i].Total}; ");
            var line = sb.ToString();
            Plugin.Log.LogInfo("[Online] " + line); OnlineLog.Write(line);
            // Because of the post-increment, the world part runs when the count was 1, 4, 7, and
            // so on: the second run, then every third.
            if (_worldCount++ % 3 != 1) return;   // triggers every 30 s, the rest of the census every 10
            var wb = new System.Text.StringBuilder("world: ");
            var quests = UnityEngine.Object.FindObjectOfType<QuestManager>();
            wb.Append($"quest manager {(quests != null ? $"questline {(quests.ActiveQuestline != null ? quests.ActiveQuestline.name : "none")}, active {quests.HasActiveQuestline}" : "none")}; ");
            var triggers = UnityEngine.Object.FindObjectsOfType<InteractableOneTimeTrigger>(true);
            int wOn = 0;
            var onNames = new System.Text.StringBuilder();
            foreach (var t in triggers)
            {
                if (t == null || !t.gameObject.activeInHierarchy) continue;
                // Every active trigger is counted, but only the first eight are named with their
                // two parents and their x,z position.
                wOn++; if (wOn > 8) continue;
                var p = t.transform.position; var par = t.transform.parent; var gp = par != null ? par.parent : null;
                onNames.Append($"{(gp != null ? gp.name + "/" : "")}{(par != null ? par.name + "/" : "")}{t.gameObject.name}@{p.x:0},{p.z:0} ");
            }
            wb.Append($"triggers {wOn}/{triggers.Length} on: {onNames}");
            var all = EntityRegistry.AllEntities;
            var otherTeams = new Dictionary<string, int>();
            for (int i = 0; all != null && i < all.Count; i++)
            {
                var e = all[i];
                if (e == null || !e.gameObject.activeInHierarchy || e._team == null) continue;
                var team = e._team.Team;
                // Skips teams 1 and 4, which Census counts as players and enemies.
                if ((int)team == 1 || (int)team == 4) continue;
                var name = e.name ?? "?";
                otherTeams.TryGetValue(name, out int n); otherTeams[name] = n + 1;
            }
            wb.Append("; other teams:"); foreach (var kv in otherTeams) wb.Append($" {kv.Key} {kv.Value};");
            var wmsg = wb.ToString();
            Plugin.Log.LogInfo("[Online] " + wmsg); OnlineLog.Write(wmsg);
        }
        catch (Exception e) { Plugin.Log.LogWarning("[Online] world census: " + e.Message); }
    }

    internal static void Census(int puppets)
    {
        // Runs before Census's own throttle, so the world census gets its chance on every call.
        WorldCensus();
        if (Time.unscaledTime < _nextCensus) return;
        _nextCensus = Time.unscaledTime + 10f;
        try
        {
            var all = EntityRegistry.AllEntities;
            if (all == null) return;
            var byName = new Dictionary<string, int>();
            int players = 0, enemies = 0, other = 0, off = 0;
            for (int i = 0; i < all.Count; i++)
            {
                var e = all[i];
                if (e == null) continue;
                if (!e.gameObject.activeInHierarchy) { off++; continue; }
                // An entity with no team is counted as an enemy (team 4).
                var team = e._team != null ? e._team.Team : (Team)4;
                if ((int)team == 1) players++;
                else if ((int)team == 4) enemies++;
                else other++;
                var name = e.name ?? "?";
                int paren = name.IndexOf("(Clone)", StringComparison.Ordinal);
                if (paren >= 0) name = name.Substring(0, paren);
                byName.TryGetValue(name, out int n);
                byName[name] = n + 1;
            }
            var sorted = new List<KeyValuePair<string, int>>(byName);
            // Sorts by count, highest first, so the top eight names are listed.
            sorted.Sort((a, b) => b.Value.CompareTo(a.Value));
            var sb = new System.Text.StringBuilder($"entities: {players} on the players' team, {enemies} enemies ({puppets} host copies here), {other} other, {off} switched off; most: ");
            for (int i = 0; i < Math.Min(8, sorted.Count); i++) sb.Append($"{sorted[i].Key} {sorted[i].Value}; ");
            if (_otherAttackers.Count > 0)
            {
                var atk = new List<KeyValuePair<string, int>>(_otherAttackers);
                atk.Sort((a, b) => b.Value.CompareTo(a.Value));
                sb.Append("| hits by others: ");
                for (int i = 0; i < Math.Min(5, atk.Count); i++) sb.Append($"{atk[i].Key} {atk[i].Value}; ");
                // Tallies are cleared after each report, so each one covers only the hits since
                // the last. With no sampled hits, the section is left out.
                _otherAttackers.Clear();
            }
            var msg = sb.ToString();
            Plugin.Log.LogInfo("[Online] " + msg); OnlineLog.Write(msg);
        }
        catch { }
    }
}
