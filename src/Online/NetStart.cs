using System;
using System.Collections.Generic;
using UnityEngine;

namespace SoulstoneCoop.Online;

/// <summary>
/// Both computers have to be on their match screen before either gets into
/// the battle: whatever one of them does while the other is still on the
/// previous screen is not carried over, so a pick made too early is simply
/// lost. The host puts the screen up, waits until every guest says they are
/// on theirs, and only then starts the fight.
/// </summary>
internal static class NetStart
{
    internal const byte MsgLoaded = 9;
    internal const byte MsgGo = 10;

    internal static bool Started { get; private set; }

    private static readonly HashSet<ulong> _loaded = new();
    private static bool _holding;
    private static float _holdSince;

    internal static bool IsUp(ulong guest) => _loaded.Contains(guest);

    internal static void Forget(ulong guest) => _loaded.Remove(guest);
    internal static void ForgetAll() => _loaded.Clear();

    private static void Info(string msg)
    {
        Plugin.Log.LogInfo("[Online] " + msg);
        OnlineLog.Write(msg);
    }

    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.StartMatch))]
    private static void BeforeMatch()
    {
        if (!OnlineSession.InLobby || OnlineSession.Members.Count < 2)
            return;
        // Settle who is in which colour before the match is built.
        OnlineFlow.HostStartFromMatch();
        MapRoom();
    }

    /// <summary>
    /// Lines each slot on this computer up with its owner's place in the
    /// room's member list, so every computer gives a hero the same colour.
    /// </summary>
    internal static void MapRoom()
    {
        var members = OnlineSession.Members;
        CoopPlayers.MapToRoom(slot =>
        {
            ulong id = slot == 0 ? OnlineSession.MyId
                : (CoopPlayers.NetPeer.TryGetValue(CoopPlayers.DeviceOf(slot), out var p) ? p : 0UL);
            // A slot with no known owner, or whose owner is not in the member list, gets -1.
            return id == 0 ? -1 : members.FindIndex(m => m.Id == id);
        });
        Info("room colors on this PC: " + string.Join(", ", Slots()) + ".");
    }

    private static System.Collections.Generic.IEnumerable<string> Slots()
    {
        for (int s = 0; s < CoopPlayers.Count; s++)
            yield return $"slot {s} = P{CoopPlayers.Number(s)}";
    }

    // Runs after the other postfixes on StartMatch.
    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.StartMatch))]
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void MatchStarted()
    {
        if (!OnlineSession.InLobby || OnlineSession.Members.Count < 2)
        {
            // Alone or outside a room there is nothing to wait for.
            Started = true;
            return;
        }

        _holding = true;
        _holdSince = Time.unscaledTime;
        Started = false;
        NetSync.NewMatch();
        NetHeroBuild.NewMatch();
        NetHeroBuild.SendAll();

        if (OnlineSession.IsGuest)
        {
            // Stops the guest's own spawning before telling the host it is loaded.
            StopMySpawning();
            OnlineSession.SendTo(OnlineSession.HostId, new byte[] { MsgLoaded }, reliable: true);
            Info("my match is up: told the host, waiting for go.");
        }
        else
        {
            Info("host's match is up: waiting for the guests.");
        }
    }

    internal static void Receive(ulong from, byte[] b)
    {
        // Assumes a message of at least one byte.
        if (b[0] == MsgLoaded && OnlineSession.IsHost)
        {
            // The guest is marked up before it is resent the enemies and tasks.
            _loaded.Add(from);
            Info(OnlineSession.Name(from) + "'s match is up.");
            NetEnemies.ResendTo(from);
            NetTasks.ResendTo(from);
            // A guest whose match comes up after the fight started is
            // brought in late and told to go at once.
            if (Started)
                NetJoin.HostLateJoin(from);
            if (Started)
                OnlineSession.SendTo(from, new byte[] { MsgGo }, reliable: true);
        }
        else if (b[0] == MsgGo && OnlineSession.IsGuest && from == OnlineSession.HostId)
        {
            Go("host said go");
        }
    }

    private static void Go(string why)
    {
        // A repeated go, from the host's message or a timeout, does nothing once the match runs.
        if (Started && !_holding)
            return;

        _holding = false;
        Started = true;
        NetLoading.Hide();
        // The hold kept the clock stopped: the game's time scale comes back.
        try { TimeUtil.SetTime(); } catch { }
        Info($"match runs ({why}, held {Time.unscaledTime - _holdSince:0.0} s).");

        if (OnlineSession.IsGuest)
            NetEnemies.FlushEarly();
    }

    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
    [HarmonyLib.HarmonyPatch(typeof(GameLoop), nameof(GameLoop.Update))]
    private static void Tick()
    {
        try
        {
            // Not in a room: nothing to hold.
            if (!OnlineSession.InLobby)
            {
                _holding = false;
                NetLoading.Hide();
                NetNotice.Tick(CoopInput.InMatch());
                return;
            }
            if (!CoopInput.InMatch())
            {
                // Leaving the match resets everything, so the next match holds again and every
                // guest has to report again.
                Started = false;
                _holding = false;
                _loaded.Clear();
                NetLoading.Hide();
                NetNotice.Tick(false);
                return;
            }
            NetNotice.Tick(true);

            if (_holding)
            {
                // The host counts itself as already up. A guest shows 0 wanted, since it does not
                // know who else has loaded.
                int have = 1, want = OnlineSession.Members.Count;
                if (OnlineSession.IsHost)
                {
                    bool all = true;
                    foreach (var m in OnlineSession.Members)
                        if (m.Id != OnlineSession.MyId)
                        {
                            if (_loaded.Contains(m.Id)) have++;
                            else all = false;
                        }
                    // After 300 s the host starts without the missing guests.
                    if (all || Time.unscaledTime - _holdSince > 300f)
                    {
                        OnlineSession.SendGuests(new byte[] { MsgGo }, reliable: true);
                        Go(all ? "every guest is up" : "waited 5 minutes");
                    }
                }
                else
                {
                    want = 0;
                    // 10 s longer than the host's 300 s, so the host's go normally arrives first.
                    if (Time.unscaledTime - _holdSince > 310f)
                        Go("no word from the host in 5 minutes");
                }
                // While holding, the game stays paused behind the loading screen.
                if (_holding)
                {
                    // Set every frame while holding, so the game cannot move on behind the screen.
                    UnityEngine.Time.timeScale = 0f;
                    NetLoading.Show(have, want);
                }
                else
                    NetLoading.Hide();
            }
            if (Started && !_holding && OnlineSession.Members.Count >= 2)
                NetPause.Tick();
            if (Started)
                NetPicks.Tick();
            if (Started)
                NetCopies.Census(NetEnemies.PuppetCount);
            if (Started && OnlineSession.Members.Count >= 2)
            {
                NetJoin.StateTick();
                NetLife.Tick();
            }
            if (OnlineSession.IsGuest)
            {
                // The game starts spawning once the local state reaches
                // Playing, which here happens while the screen is still up.
                if (Time.unscaledTime >= _nextStop)
                {
                    // Spawning is stopped again every 2 s, because the game starts it once its
                    // state reaches Playing.
                    _nextStop = Time.unscaledTime + 2f;
                    StopMySpawning();
                }
                NetEnemies.GuestTick();
                NetSync.GuestTick();
            }
            else if (OnlineSession.IsHost)
            {
                NetEnemies.HostTick();
                NetXp.HostTick();
                CoopLevelTurns.HostTick();
            }
        }
        catch (Exception e)
        {
            // Only the first exception is logged, since this runs every frame.
            if (!_logged)
            {
                _logged = true;
                Info("start/hold: " + e.Message);
            }
        }
    }

    private static float _nextStop;
    private static bool _logged;

    private static void StopMySpawning()
    {
        try
        {
            GameManagerUtil.StopSpawning();
        }
        catch
        {
        }
    }

    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.ResumeSpawning))]
    private static bool NoResumeOnGuest() => !OnlineSession.IsGuest;

    /// <summary>
    /// Logs every hero the game unlocks.
    /// </summary>
    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPatch(typeof(PlayerProfileUnlockedCharacters), nameof(PlayerProfileUnlockedCharacters.AddUnlockedCharacter))]
    private static void LogUnlock(CharactersType characterId)
    {
        try
        {
            Info($"the game unlocked {characterId} (room: {OnlineSession.InLobby}, in a match: {CoopInput.InMatch()}).");
        }
        catch
        {
        }
    }
}
