using System;
using System.Collections.Generic;
using System.Linq;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Net;
using SoulstoneCoop.Ui;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SoulstoneCoop.Lobby;

/// <summary>
/// Starts the host's run on the client: same map, mode and difficulty, whatever the client's own settings are.
/// </summary>
public static class RunSync
{
    // What the host chose, sent to the client.
    private sealed class RunParams
    {

        public string Scene = "";
        public GameModes Mode;
        public DifficultyTierType MasteryTier;
        public int MasteryLevel;
        public bool HasAffixes;
        public List<string> Affixes = new();
        public SigilDifficultyTierType CrusadeTier;
        public int CrusadeLevel;
        public bool CrusadeFinal;
    }

    // How long the match holds the floor start in favour of a partner who is late.
    private const float HoldTimeout = 45f;

    private static RunParams? _clientRun;
    private static bool _holding;


    // What we host, for latecomers (who would otherwise wait forever); and who has already received it.
    private static RunParams? _hostRun;

    // The menu scene name (MenuManager.SurvivorsSceneName).
    private const string MenuScene = "Menu-Survivors";
    private static PlayerProfileMapProgressionData? _swappedProgression;
    private static List<string>? _savedAffixes;
    private static bool _savedAffixesDisabled;
    private static readonly HashSet<byte> _rejoinSent = new();

    // The affixes the last run ended up with.
    internal static string LastRunAffixes = "-";

    /// <summary>Host only, while connected: resend the run to a partner who reconnected and hasn't got his back yet.</summary>
    internal static void HostRejoinTick()
    {
        if (_hostRun == null || !Plugin.AllowRejoin.Value)
        {
            return;
        }

        if (NetworkManager.Role != NetRole.Host || !CoopSession.Connected ||
            !CoopSession.LocalInRun)
        {
            return;
        }

        if (Life.CoopLife.RunEnding || Life.CoopLife.VictoryReached() || Life.CoopLife.LocalOut)
        {
            return; // the run is ending
        }

        foreach (RemotePlayer remote in CoopSession.Remotes)
        {
            if (_rejoinSent.Contains(remote.Slot))
            {
                continue;
            }

            // A partner whose Place is not Menu is somewhere other than the lobby spot a RunStart
            // starts from.
            if (!remote.Info.Known || remote.Place != LobbyPlace.Menu)
            {
                continue; // hasn't talked yet, or is somewhere a RunStart can't reach him
            }

            // The slot is marked before the send, so each partner gets at most one resend per host
            // run. The mark is cleared by OnPeerConnected or by a new run, and it is set by
            // NoteInRun when he is already in.
            _rejoinSent.Add(remote.Slot);
            var w = new NetDataWriter();
            w.Put((byte)PacketType.RunStart);
            WriteParams(w, _hostRun);
            NetworkManager.SendTo(remote.Slot, w, DeliveryMethod.ReliableOrdered);
            CoopSession.Notice(Ui.Loc.Msg("nt.arrived", ("name", remote.Name)), 6f);
            Plugin.StaticLog.LogInfo(
                $"[SoulstoneCoop][run] Host: slot {remote.Slot} connected mid-run - RunStart resent " +
                $"(scene={_hostRun.Scene} mode={_hostRun.Mode}).");
        }
    }

    /// <summary>A partner (re)connected: he may get the run again.</summary>
    internal static void OnPeerConnected(byte slot)
    {
        _rejoinSent.Remove(slot);
    }

    /// <summary>Host, in a run: this partner is already in it, no need to resend.</summary>
    internal static void NoteInRun(byte slot)
    {
        if (NetworkManager.Role == NetRole.Host && CoopSession.LocalInRun)
        {
            _rejoinSent.Add(slot);
        }
    }

    /// <summary>Host: the run moved on to another map; latecomers get that one, with the current crusade state.</summary>
    internal static void OnHostStageChanged(string scene)
    {
        if (_hostRun == null || NetworkManager.Role != NetRole.Host)
        {
            return;
        }

        // This builds a new object instead of changing the old one. The crusade values are read
        // fresh from the globals, and mode, mastery and affixes are carried over.
        var p = new RunParams
        {
            Scene = scene, Mode = _hostRun.Mode,
            MasteryTier = _hostRun.MasteryTier, MasteryLevel = _hostRun.MasteryLevel,
            HasAffixes = _hostRun.HasAffixes,
            CrusadeTier = Global.CrusadeDifficultyTier, CrusadeLevel = Global.CrusadeDynamicLevel,
            CrusadeFinal = Global.CrusadeIsFinalBossMap
        };
        // The affixes are copied, so the new params do not share the list of the old ones.
        p.Affixes.AddRange(_hostRun.Affixes);
        _hostRun = p;
    }


    // ---- gates on the menu's choices (called from the patches) ----

    /// <summary>May the local menu put a fight on? A client's choices are not followed by the host.</summary>
    internal static bool AllowFight(GameModes mode)
    {
        // Every partner must be back first: starting over a player who is still elsewhere would leave him out of the run.
        if (NetworkManager.Role == NetRole.Host && CoopSession.Connected)
        {
            // A partner whose Place is not Menu has not come back, so the host's start waits for
            // him.
            string back = CoopSession.NamesWhere(r => r.Place != LobbyPlace.Menu);
            if (back.Length > 0)
            {
                CoopSession.Notice(Ui.Loc.Msg("nt.not_back", ("names", back)));
                return false;
            }
        }

        // A host or a player with no role starts freely. A client is always refused here, whether
        // connected or not.
        if (NetworkManager.Role != NetRole.Client)
        {
            return true;
        }

        CoopSession.Notice(CoopSession.Connected ? Ui.Loc.Msg("st.wait_host") : Ui.Loc.Msg("nt.connecting_host"));
        return false;
    }

    /// <summary>Host only: remember what was started, for later arrivals.</summary>
    internal static void AfterHostFight(string scene)
    {
        // A solo host with rejoin allowed still records the run for partners who connect later.
        if (NetworkManager.Role != NetRole.Host || (!CoopSession.Connected && !Plugin.AllowRejoin.Value))
        {
            return;
        }

        // This is cleared before the scene check, so a start with an unknown scene leaves
        // latecomers nothing rather than the previous run.
        _hostRun = null; // a new run again: whoever comes late needs the new settings
        if (string.IsNullOrEmpty(scene))
        {
            Plugin.StaticLog.LogWarning(
                "[SoulstoneCoop][run] Host started a run but the scene name is unknown - client not told.");
            return;
        }

        RunParams p = BuildHostParams(scene);
        _hostRun = p;
        // This is a new run, so every partner may be sent it once again.
        _rejoinSent.Clear();
        if (!CoopSession.Connected)
        {
            return; // solo host: nobody to tell, but the latecomer path still has fresh settings
        }

        SendRunStart(p);
        PauseSync.ResetForRun();

        // Both of us now go to the run: from here everything may call it a match.
        CoopSession.BeginLoading();
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][run] Host: RunStart sent: {Describe(p)}");
    }

    private static void SendRunStart(RunParams p)
    {
        var w = new NetDataWriter();
        w.Put((byte)PacketType.RunStart);
        WriteParams(w, p);
        NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
    }

    /// <summary>Client: the host restarted the run from the end screen.</summary>
    internal static void OnHostRestart(NetDataReader r)
    {
        // The payload is read before the role check, so the message is consumed whole even when it
        // is then ignored.
        RunParams p = ReadParams(r);
        if (NetworkManager.Role != NetRole.Client)
        {
            return;
        }

        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][run] Client: host restarted: {Describe(p)} (local {CoopSession.LocalPlace})");

        string? why;
        try
        {
            // Still in the run (end screen): load the next one in place; otherwise start it from the menu.
            why = CoopSession.LocalInRun ? TryRestartClientRun(p) : TryStartClientRun(p);
        }
        catch (Exception ex)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][run] Client: following the host's restart: {ex}");
            why = Ui.Loc.Msg("why.restart_error");
            // Clearing this keeps LogRunAffixes from comparing a later run against a start that
            // failed.
            _clientRun = null;
        }

        if (why != null)
        {
            Refuse(Ui.Loc.Msg("nt.cant_restart", ("reason", why)), why);
        }
    }

    private static string? TryRestartClientRun(RunParams p)
    {
        // A restart that arrives during a scene change is refused rather than stacking a second
        // load.
        if (CoopSession.StageTransition)
        {
            return Ui.Loc.Msg("why.changing_scene");
        }

        string? missing = MissingScene(p);
        if (missing != null)
        {
            return missing;
        }

        PrepareClientRun(p);
        Enemies.ClientPuppets.ResetForNewRun();
        PauseSync.ResetForRun();
        // The old scene unloading must not end the match.
        CoopSession.BeginStageTransition("host restarted");

        // The stage transition begun above must already be set when the old scene unloads.
        GameManagerUtil.LoadNextScene(p.Scene, 0f, true);
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][run] Client: LoadNextScene({p.Scene}) from the end screen.");
        return null;
    }


    /// <summary>May the end screen restart? Only the host restarts a shared run.</summary>
    internal static bool AllowRestart(EndGamePanelManager panel)
    {
        if (!CoopSession.Connected)
        {
            return true;
        }

        if (NetworkManager.Role != NetRole.Host)
        {
            CoopSession.Notice(Ui.Loc.Msg("nt.restart_host_only"));
            return false;
        }

        // Going to the menu is always allowed. The crusade and loading checks below apply only to
        // an in-place restart.
        if (panel.RequestedGoToMenu)
        {
            return true;
        }

        if (Global.SelectedGameMode == GameModes.Crusade)
        {
            CoopSession.Notice(Ui.Loc.Msg("nt.crusade_menu"));
            return false;
        }

        if (CoopSession.AnyRemoteChangingScene)
        {
            CoopSession.Notice(Ui.Loc.Msg("nt.still_loading", ("names", CoopSession.NamesWhere(r => r.ChangingScene))));
            return false; // don't restart on top of a load in progress
        }

        return true;
    }


    /// <summary>
    /// Host only: the end screen restarted. Partners still at their end screen are sent the restart with the new run's
    /// parameters; if all are elsewhere, the run is announced like a fresh one.
    /// </summary>
    internal static void AfterHostRestart(EndGamePanelManager panel, bool wasRequested)
    {
        if (NetworkManager.Role != NetRole.Host || (!CoopSession.Connected && !Plugin.AllowRejoin.Value))
        {
            return;
        }

        // Goes on only when RequestedGoToMenu is set and wasRequested is false. Any other
        // combination returns here without telling anyone.
        if (wasRequested || !panel.RequestedGoToMenu)
        {
            return;
        }


        // Reading the match stats may throw. That is treated like an unknown map.
        string? scene = null;
        try
        {
            scene = GameManagerUtil.MatchStats?.MapId; // the map we are leaving
        }
        catch
        {
        }

        if (string.IsNullOrEmpty(scene))
        {
            Plugin.StaticLog.LogWarning("[SoulstoneCoop][run] Host restarted but the map is unknown - client not told.");
            return;
        }

        // No partner elsewhere: announce it like a run started from the menu.
        if (!CoopSession.Connected ||
            CoopSession.NamesWhere(r => r.Place != LobbyPlace.Menu).Length == 0)
        {
            AfterHostFight(scene);
            if (CoopSession.Connected)
            {
                // This is marked after the fight start so the scene being left does not end the
                // match.
                CoopSession.BeginStageTransition("restart");
            }
            return;
        }

        RunParams p = BuildHostParams(scene);
        _hostRun = p;
        _rejoinSent.Clear();
        NetDataWriter w = new NetDataWriter();
        w.Put((byte)PacketType.PortalTransition);
        // OnHostRestart starts reading at the block WriteParams writes, so the reader handed to it
        // must already be past the kind byte, this byte and the scene written before that block.
        w.Put((byte)2);
        w.Put(p.Scene);
        // The field order here must match ReadParams exactly. A field added, moved or retyped on
        // one side only shifts every later read.
        WriteParams(w, p);
        NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
        PauseSync.ResetForRun();
        CoopSession.BeginStageTransition("restart");
        Plugin.StaticLog.LogInfo(
            $"[SoulstoneCoop][run] Host: restart sent to the partner's end screen: {Describe(p)}");
    }

    private static RunParams BuildHostParams(string scene)
    {
        var p = new RunParams
        {
            Scene = scene, Mode = Global.SelectedGameMode,
            MasteryTier = Global.MasteryDifficultyTier, MasteryLevel = Global.MasteryDynamicLevel,
            CrusadeTier = Global.CrusadeDifficultyTier, CrusadeLevel = Global.CrusadeDynamicLevel,
            CrusadeFinal = Global.CrusadeIsFinalBossMap
        };

        // Mastery: the host's affixes on this map.
        if (p.Mode == GameModes.Mastery)
        {
            // In Mastery this is true even with no affixes. The client reads an empty list as
            // "affixes disabled" (PrepareClientRun), so a host with affixes off sends zero of them
            // and the client turns its own off for the run.
            p.HasAffixes = true;
            PlayerProfileMapProgressionData? map = TryGetProgression(p.Scene);
            if (map is { AffixesDisabled: false, SelectedAffixes: not null })
            {
                foreach (string affix in map.SelectedAffixes)
                {
                    if (!string.IsNullOrEmpty(affix))
                    {
                        p.Affixes.Add(affix);
                    }
                }
            }
        }

        return p;
    }

    private static void WriteParams(NetDataWriter w, RunParams p)
    {
        w.Put(p.Scene);
        w.Put((byte)p.Mode);
        w.Put((int)p.MasteryTier);
        w.Put(p.MasteryLevel);
        w.Put(p.HasAffixes);
        // The count goes out as a ushort, so a list longer than 65535 would wrap and the reader
        // would stop early. Mode goes out as a byte in the same way, so it only survives for
        // values up to 255.
        w.Put((ushort)p.Affixes.Count);
        foreach (string affix in p.Affixes)
        {
            w.Put(affix);
        }

        w.Put((int)p.CrusadeTier);
        w.Put(p.CrusadeLevel);
        w.Put(p.CrusadeFinal);
    }


    private static RunParams ReadParams(NetDataReader r)
    {
        var p = new RunParams
        {
            Scene = r.GetString(),
            Mode = (GameModes)r.GetByte(),
            MasteryTier = (DifficultyTierType)r.GetInt(),
            MasteryLevel = r.GetInt(),
            HasAffixes = r.GetBool()
        };


        int n = r.GetUShort();
        for (int i = 0; i < n; i++)
        {
            p.Affixes.Add(r.GetString());
        }

        p.CrusadeTier = (SigilDifficultyTierType)r.GetInt();
        p.CrusadeLevel = r.GetInt();
        p.CrusadeFinal = r.GetBool();
        return p;
    }

    private static string Describe(RunParams p)
    {
        return
            $"scene={p.Scene} mode={p.Mode} mastery={p.MasteryTier}/{p.MasteryLevel} " +
            $"crusade={p.CrusadeTier}/{p.CrusadeLevel}{(p.CrusadeFinal ? "/final" : "")} " +
            $"affixes=[{string.Join(",", p.Affixes)}]";
    }

    // ---- client side ----

    /// <summary>Client: the host's run setup.</summary>
    public static void OnRunStart(NetDataReader r)
    {
        // The payload is read before the role check, so the message is consumed whole even when it
        // is then ignored.
        RunParams p = ReadParams(r);

        if (NetworkManager.Role != NetRole.Client)
        {
            return;
        }

        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][run] Client: RunStart received: {Describe(p)}");

        string? why;
        try
        {
            why = TryStartClientRun(p);
        }
        catch (Exception ex)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][run] Client: starting the host's run: {ex}");
            why = Ui.Loc.Msg("why.start_error");
            // Clearing this keeps LogRunAffixes from comparing a later run against a start that
            // failed.
            _clientRun = null;
        }

        if (why != null)
        {
            Refuse(Ui.Loc.Msg("nt.cant_join_run", ("reason", why)), why);
        }
    }

    /// <summary>Client: starts the host's run from the menu.</summary>
    private static string? TryStartClientRun(RunParams p)
    {
        // The checks run in this order, so the refusal reason names the first one that fails: in a
        // run, loading, no menu, then the wrong scene.
        if (CoopSession.LocalInRun)
        {
            return Ui.Loc.Msg("why.in_run");
        }

        if (CoopSession.LocalLoading)
        {
            return Ui.Loc.Msg("why.loading");
        }

        MainUIManager? ui = MainUIManager.Instance;
        if (ui == null)
        {
            return Ui.Loc.Msg("why.no_menu");
        }

        string scene = SceneManager.GetActiveScene().name;
        if (scene != MenuScene)
        {
            return Ui.Loc.Msg("why.not_in_menu", ("scene", scene));
        }


        string? missing = MissingScene(p);
        if (missing != null)
        {
            return missing;
        }

        PrepareClientRun(p);
        Enemies.ClientPuppets.ResetForNewRun();
        PauseSync.ResetForRun();

        // Both of us now go to the run: from here everything may call it a match.
        CoopSession.BeginLoading();

        // BeginLoading above must be set before the scene change starts.
        ui.ChangeScene(p.Scene, 0f);
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][run] Client: ChangeScene({p.Scene}) mode={p.Mode}.");
        return null;
    }

    /// <summary>Why the run's map can't be loaded here, or null.</summary>
    private static string? MissingScene(RunParams p)
    {
        MapCollectionSO? maps = Global.MapCollection;
        // The map-collection check applies to Mastery only, and it is skipped when the collection
        // is not loaded.
        if (maps != null && maps.GetMapById(p.Scene) == null && p.Mode == GameModes.Mastery)
        {
            return Ui.Loc.Msg("why.no_map", ("map", p.Scene));
        }

        // Crusade scenes are not checked for loadability here.
        if (p.Mode != GameModes.Crusade && !Application.CanStreamedLevelBeLoaded(p.Scene))
        {
            return Ui.Loc.Msg("why.no_scene", ("map", p.Scene));
        }

        return null;
    }

    /// <summary>Writes the host's run parameters into the client's globals and swaps in the host's affixes.</summary>
    private static void PrepareClientRun(RunParams p)
    {
        Global.SelectedGameMode = p.Mode;
        Global.MasteryDifficultyTier = p.MasteryTier;
        Global.MasteryDynamicLevel = p.MasteryLevel;
        Global.CrusadeDifficultyTier = p.CrusadeTier;
        Global.CrusadeDynamicLevel = p.CrusadeLevel;
        Global.CrusadeIsFinalBossMap = p.CrusadeFinal;
        _clientRun = p;

        // Our affixes swapped for the host's until this run is over (RestoreAffixFlag).
        RestoreAffixFlag(); // a stale swap, if any
        if (p.HasAffixes)
        {
            PlayerProfileMapProgressionData? map = TryGetProgression(p.Scene);
            if (map == null)
            {
                if (p.Affixes.Count > 0)
                {
                    Plugin.StaticLog.LogWarning(
                        $"[SoulstoneCoop][run] Client has no progression for {p.Scene}: the host's affixes can't be applied.");
                }

                // No progression means no swap is recorded, so RestoreAffixFlag has nothing to
                // undo for this run.
                return;
            }

            Il2CppSystem.Collections.Generic.List<string>? own = map.SelectedAffixes;
            if (own == null)
            {
                own = new Il2CppSystem.Collections.Generic.List<string>();
                // A null list is replaced by an empty one. The restore later refills this list and
                // never sets it back to null.
                map.SelectedAffixes = own;
            }

            // The copy is taken before own.Clear() because own is the profile's live list.
            // Clearing it first would leave nothing to restore.
            _savedAffixes = new List<string>();
            foreach (string affix in own)
            {
                _savedAffixes.Add(affix);
            }

            _savedAffixesDisabled = map.AffixesDisabled;
            _swappedProgression = map;
            own.Clear();
            foreach (string affix in p.Affixes)
            {
                own.Add(affix);
            }

            // No affixes from the host -> affixes disabled here too.
            map.AffixesDisabled = p.Affixes.Count == 0;
            Plugin.StaticLog.LogInfo(
                $"[SoulstoneCoop][run] Client: profile affixes of {p.Scene} swapped for the host's " +
                $"({p.Affixes.Count}, own {_savedAffixes.Count}, disabled was {_savedAffixesDisabled}).");
        }
    }

    // Log the affixes the run ended up with: the client's number vs. the host one settles a split difficulty right away.
    private static void LogRunAffixes()
    {
        try
        {
            AffixGameplayData? data = GameManagerUtil.AffixGameplayData;
            if (data == null)
            {
                Plugin.StaticLog.LogInfo("[SoulstoneCoop][run] Run affixes: none.");
                return;
            }

            int count = data.SelectedAffixes?.Count ?? 0;
            string text =
                $"affixes={count} extraBosses={data.AdditionalBossQuantity} " +
                $"simultaneous=+{data.AdditionalSimultaneousBossesAmount} " +
                $"ethereal={data.EnableEtherealBosses}";
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][run] Run affixes ({NetworkManager.Role}): {text}");
            LastRunAffixes = text;

            // Client: compare with the host's set it asked for (RunStart).
            RunParams? asked = _clientRun;
            if (asked is { HasAffixes: true } && data.SelectedAffixes != null)
            {
                var have = new HashSet<string>();
                foreach (string affix in data.SelectedAffixes)
                {
                    have.Add(affix);
                }

                // Host affixes the client run lacks are counted. Extra affixes on the client side
                // are not reported.
                List<string> missing = asked.Affixes.Where(a => !have.Contains(a)).ToList();
                if (missing.Count > 0)
                {
                    Plugin.StaticLog.LogWarning(
                        $"[SoulstoneCoop][run] Client run is missing {missing.Count} of the host's affixes: " +
                        $"{string.Join(",", missing)}");
                }
            }
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][run] Run affixes: {e.Message}");
        }
    }

    /// <summary>Test command: set our own affixes flag on a map.</summary>
    internal static string TestSetOwnAffixes(string[] args)
    {
        if (args.Length < 2)
        {
            return "usage: affixes MAP on|off";
        }

        PlayerProfileMapProgressionData? map = TryGetProgression(args[0]);
        if (map == null)
        {
            return $"no progression for {args[0]}";
        }

        // Any value other than "off" turns affixes on.
        map.AffixesDisabled = args[1] == "off";
        return $"{args[0]} affixes disabled={map.AffixesDisabled} ({map.SelectedAffixes?.Count ?? 0} selected)";
    }

    /// <summary>Client: start failed -> tells the host, who then shows his own message.</summary>
    internal static void Refuse(string localNotice, string reasonForHost)
    {
        CoopSession.Notice(localNotice, 8f);
        var w = new NetDataWriter();
        w.Put((byte)PacketType.RunStartRefused);
        // The reason goes to the host as it is. The host passes it through Ui.Loc.Plain for its log
        // and shows it raw in its notice.
        w.Put(reasonForHost);
        NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
    }

    /// <summary>Host: the client refused to join the run.</summary>
    public static void OnRunStartRefused(NetDataReader r)
    {
        // The payload is read before the role check, so the message is consumed whole even when it
        // is then ignored.
        string raw = r.GetString();
        if (NetworkManager.Role != NetRole.Host)
        {
            return;
        }

        Plugin.StaticLog.LogWarning($"[SoulstoneCoop][run] Host: slot {PacketRouter.From} refused the run: {Ui.Loc.Plain(raw)}");
        CoopSession.Notice(Ui.Loc.Msg("nt.refused_run", ("name", CoopSession.NameOf(PacketRouter.From)), ("reason", raw)), 8f);
    }

    // ---- run accounting ----

    /// <summary>Our match has started: log the affixes it ended up with and put our own back.</summary>
    internal static void OnLocalMatchStarted()
    {
        if (CoopSession.Connected)
        {
            // This must run before _clientRun is cleared below, since the comparison reads it.
            LogRunAffixes();
        }

        RestoreAffixFlag();
        _clientRun = null;
        _holding = false;
    }

    /// <summary>The local run was left.</summary>
    internal static void OnLocalRunLeft()
    {
        // A scene change inside the match keeps the swapped affixes and both run records.
        if (CoopSession.StageTransition)
        {
            _holding = false;
            return; // only a scene change within the match
        }

        RestoreAffixFlag(); // back to our own affixes
        _clientRun = null;
        // Latecomers after the run ends get nothing until the next run is recorded.
        _hostRun = null; // ended run: latecomers get the settings of the next one
        _holding = false;
    }

    /// <summary>Puts the client's own <c>SelectedAffixes</c> and <c>AffixesDisabled</c> back.</summary>
    private static void RestoreAffixFlag()
    {
        PlayerProfileMapProgressionData? map = _swappedProgression;
        if (map == null)
        {
            return;
        }

        // This is cleared before the try, so a restore that throws is not tried again and the
        // saved values are dropped.
        _swappedProgression = null;
        try
        {
            Il2CppSystem.Collections.Generic.List<string>? own = map.SelectedAffixes;
            if (own != null && _savedAffixes != null)
            {
                own.Clear();
                foreach (string affix in _savedAffixes)
                {
                    own.Add(affix);
                }
            }

            // The disabled flag is put back even when the list or the saved copy is missing.
            map.AffixesDisabled = _savedAffixesDisabled;
            Plugin.StaticLog.LogInfo(
                $"[SoulstoneCoop][run] Client: own affixes restored ({_savedAffixes?.Count ?? 0}).");
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][run] Restoring the client's affixes: {e.Message}");
        }

        _savedAffixes = null;
    }

    private static PlayerProfileMapProgressionData? TryGetProgression(string mapId)
    {
        try
        {
            PlayerProfileMapProgression? maps = Global.PlayerProfile?.MapProgression;
            if (maps == null)
            {
                return null;
            }

            return maps.TryGetMapProgressionById(mapId, out PlayerProfileMapProgressionData data) ? data : null;
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][run] Map progression of {mapId}: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// While a partner is still loading into the run (up to <see cref="HoldTimeout"/> seconds after our start), hold our match for him.
    /// </summary>
    internal static bool HoldForPartner
    {
        get
        {
            // The hold lasts at most HoldTimeout seconds of unscaled time after our start. For
            // example, a run started at 100s is released at 145s even if a partner is still
            // loading. Unscaled time keeps counting while the game is paused.
            bool hold = CoopSession.LocalInRun && !CoopSession.StageTransition &&
                        CoopSession.AnyRemoteChangingScene &&
                        Time.unscaledTime - CoopSession.LocalRunStartTime < HoldTimeout;
            // The log line is written only when the state flips, not on every read.
            if (hold != _holding)
            {
                _holding = hold;
                Plugin.StaticLog.LogInfo(hold
                    ? "[SoulstoneCoop][run] Others still loading (" + CoopSession.DescribeOthers() +
                      ") - holding our match."
                    : $"[SoulstoneCoop][run] Hold released after {Time.unscaledTime - CoopSession.LocalRunStartTime:F1}s " +
                      $"(others {CoopSession.DescribeOthers()}).");
            }

            return hold;
        }
    }
}
