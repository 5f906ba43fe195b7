// Line B's two parties (one player per PC): this test process and a second process of this machine
// (an OnlinePeer child started with line B's launch options), each with the plug-in loaded through
// Plugin.Load, joined over IP (127.0.0.1, UDP 7777) or through a Steam lobby of the native stand-in.
// The child runs OnlinePeer's program; the "b.*" commands below are its line-B part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Example;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using SoulstoneCoop.Steam;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace SoulstoneCoop.Tests
{
    /// <summary>The game's part of a line-B PC, the same in both processes.</summary>
    internal static class LineBGame
    {
        /// <summary>
        /// The game's menu scene by the name line B knows it (Menu-Survivors) as the game builds it
        /// (StandInGame: title screen, main-menu bar and pages, MenuManager with its tabs; the creeps'
        /// resources): the manager's Awake makes CoopBehaviour, which starts a session when the game
        /// was launched with "--host" or "--connect ADDRESS".
        /// </summary>
        public static MenuManager Menu()
        {
            StandInGame.AddCreeps();
            StandInGame.MainMenu(StandInGame.SurvivorsMenuScene);
            StandInGame.MenuPages();
            var menu = StandInGame.MenuManager();
            StandInGame.Frames(2);
            return menu;
        }

        /// <summary>A keyboard key pressed for one frame (with Shift held when asked).</summary>
        public static void Press(Key key, bool shift = false)
        {
            var keyboard = Keyboard.current;
            if (shift) keyboard.leftShiftKey.SetPressed(true);
            StandInGame.Press(keyboard[key]);
            if (shift) keyboard.leftShiftKey.SetPressed(false);
        }

        /// <summary>
        /// This PC's line-B view as one line of key=value pairs (values escaped, read them with
        /// <see cref="Value"/>): network role, status, own slot, the others, last error, Steam lobby,
        /// run state, remote players with their ghosts, local hero, clock and pause, sync counters.
        /// </summary>
        public static string State()
        {
            var me = GameState.LocalPlayerEntity;
            var s = new List<(string, object)>
            {
                ("role", NetworkManager.Role),
                ("status", NetworkManager.Status),
                ("kind", NetworkManager.Kind ?? "-"),
                ("slot", Players.MySlot),
                ("players", Players.Count),
                ("others", string.Join(",", Players.Others)),
                ("max", Players.SessionMax),
                ("error", Ui.Loc.Plain(NetworkManager.LastError) ?? "-"),
                ("lobby", SteamLobby.State),
                ("lobbyid", SteamLobby.LobbyId),
                ("hostid", SteamLobby.HostId),
                ("steamid", SteamLobby.SelfId),
                ("inrun", CoopSession.LocalInRun),
                ("place", CoopSession.LocalPlace),
                ("remotes", string.Join("|", CoopSession.Remotes.Select(r =>
                    $"{r.Slot}:{r.Name}:{r.Place}:{(r.Ghost != null ? V(r.Ghost.transform.position) : "-")}"))),
                ("pos", me != null ? V(me.transform.position) : "-"),
                ("timescale", Time.timeScale.ToString(CultureInfo.InvariantCulture)),
                ("pause", PauseSync.LocalReason),
                ("sent", PlayerSync.SentCount),
                ("recv", PlayerSync.ReceivedCount),
                ("reconnect", Reconnect.Active),
            };
            return string.Join(" ", s.Select(kv => kv.Item1 + "=" + Uri.EscapeDataString(Convert.ToString(kv.Item2, CultureInfo.InvariantCulture))));
        }

        /// <summary>A value out of a <see cref="State"/> line, unescaped; null when it has no such key.</summary>
        public static string Value(string state, string key)
        {
            var raw = state?.Split(' ').FirstOrDefault(p => p.StartsWith(key + "="))?.Substring(key.Length + 1);
            return raw == null ? null : Uri.UnescapeDataString(raw);
        }

        public static string V(Vector3 v) =>
            string.Join(",", new[] { v.x, v.y, v.z }.Select(f => f.ToString("0.##", CultureInfo.InvariantCulture)));

        public static Vector3 ParseV(string text)
        {
            var f = text.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(f[0], f[1], f[2]);
        }
    }

    /// <summary>
    /// This test process as one line-B PC. Its frames run at the wall clock's pace while it waits
    /// (OnlineGame.Until), as the other PC's do.
    /// </summary>
    internal static class LineBSession
    {
        public const string Loopback = "127.0.0.1";

        /// <summary>
        /// A fresh line-B menu on this PC: any session left is closed, the title screen's state is
        /// reset (Host.MainMenu), the game's Steam is up and the menu scene with its MenuManager loads.
        /// Clears the log.
        /// </summary>
        public static MenuManager Menu()
        {
            Leave();
            Host.MainMenu();
            OnlineGame.StartSteam();
            var menu = LineBGame.Menu();
            Host.ClearLog();
            return menu;
        }

        /// <summary>
        /// This PC starts a run as the game does it: Fight on the map page with the map selected (the
        /// line-B run start: a host tells its partners, who follow into the run by themselves), the
        /// loading screen and the map's scene, then the match (the map's data, P1, the heroes'
        /// controllers and the clock worked out every frame). Returns P1.
        /// </summary>
        public static Entity StartRun()
        {
            var page = new GameObject("MapSelectionSurvivors").AddComponent<MapSelectionSurvivorsScreenPanel>();
            page.IsAvailable = true;
            page.LevelSelectionModule = page.gameObject.AddComponent<LevelSelectionModule>();
            page.LevelSelectionModule.SelectedMapItem = page.gameObject.AddComponent<LevelSelectionMapItem>();
            page.LevelSelectionModule.SelectedMapItem.MapId = StandInGame.MapId;
            if (!page.OnFightPressed()) throw new InvalidOperationException("The run start was refused.");
            Run(1f);
            MainUIManager.Instance.ChangeScene(StandInGame.MapId, 0.5f);
            StandInGame.MapData();
            var p1 = StandInGame.StartMatch();
            StandInGame.CharacterUpdates();
            StandInGame.ClockUpdates();
            return p1;
        }

        /// <summary>What the co-op panel's Disconnect does: stop retrying, close the session, leave the lobby.</summary>
        public static void Leave()
        {
            Reconnect.Cancel("test ended");
            NetworkManager.Stop();
            SteamLobby.Leave();
        }

        /// <summary>Frames at the wall clock's pace until the condition holds, at most the seconds given.</summary>
        public static bool Until(Func<bool> done, float seconds = 15f) => OnlineGame.Until(done, seconds);

        public static void Run(float seconds) => OnlineGame.Run(seconds);

        public static string State() => LineBGame.State();
    }

    /// <summary>
    /// The other line-B PC: a child process (OnlinePeer's) launched with line B's options, a Steam
    /// user of its own, at the line-B menu once started. Its plug-in log and its answers come through
    /// its output lines.
    /// </summary>
    internal sealed class LineBPeer : IDisposable
    {
        private readonly OnlinePeer _peer;

        /// <summary>The child's home folder: the test bridge's files (~/soulstone-uitest/NAME) are under it.</summary>
        public string Home { get; }

        public ulong SteamId => _peer.Id;
        public string Name => _peer.Name;
        public IReadOnlyList<string> Lines => _peer.Lines;

        /// <summary>
        /// Starts the other PC's game with these launch options ("--host", "--connect 127.0.0.1",
        /// "--name Bea", "--test NAME", "+connect_lobby ID"...) and waits until it is at the line-B
        /// menu: its CoopBehaviour is made there, so "--host" is hosting and "--connect" dialling.
        /// </summary>
        public LineBPeer(params string[] args) : this(null, args) { }

        /// <summary>
        /// The same, with extra environment for the child (e.g. SOULSTONECOOP_PEER_ROOT: its BepInEx
        /// folder, to start it with a config of the test's; HOME: its home folder).
        /// </summary>
        public LineBPeer(IReadOnlyDictionary<string, string> env, params string[] args)
        {
            var all = new Dictionary<string, string> { ["HOME"] = Path.Combine(OnlineGame.SteamDir, "home" + Guid.NewGuid().ToString("N").Substring(0, 8)) };
            foreach (var (key, value) in env ?? new Dictionary<string, string>()) all[key] = value;
            Home = all["HOME"];
            Directory.CreateDirectory(Home);
            _peer = new OnlinePeer(0, args: args, env: all);
            if (_peer.WaitFor("[peer] 0 up", 30f) == null)
                throw new TimeoutException("The line-B peer never came up:\n" + string.Join("\n", _peer.Lines.TakeLast(40)));
            Do("b.menu");
        }

        /// <summary>Sends a command and waits (running this process's frames) for its answer.</summary>
        public string Do(string command, float seconds = 20f) => _peer.Do(command, seconds);

        /// <summary>Sends a command without waiting.</summary>
        public void Tell(string command) => _peer.Tell(command);

        /// <summary>The child's line-B state (<see cref="LineBGame.State"/>).</summary>
        public string State() => Do("b.state");

        /// <summary>Asks for the child's state until the condition holds on it, at most the seconds given.</summary>
        public string StateWhen(Func<string, bool> condition, float seconds = 15f)
        {
            var limit = System.Diagnostics.Stopwatch.StartNew();
            string state;
            while (!condition(state = State()))
            {
                if (limit.Elapsed.TotalSeconds > seconds) return state;
                OnlineGame.Run(0.2f);
            }
            return state;
        }

        /// <summary>Runs this process's frames until the child printed a line holding the text; the line, or null.</summary>
        public string WaitFor(string text, float seconds = 15f) => _peer.WaitFor(text, seconds);

        public bool Saw(string text) => _peer.Saw(text);

        public void Dispose() => _peer.Dispose();
    }

    /// <summary>The child's side of the "b.*" commands (called from OnlinePeer's command loop).</summary>
    internal static class LineBChild
    {
        private static string SaveFile(string dir, int slot, string kind, string spec, int copy, int version)
        {
            SaveVersioning data;
            SaveFileKind k;
            if (kind == "currencies")
            {
                k = SaveFileKind.Currencies;
                data = new PlayerProfileCurrencies { MinorSoulstones = int.Parse(spec) };
            }
            else
            {
                k = SaveFileKind.SkillTree;
                var tree = new PlayerProfileSkillTree();
                foreach (var node in spec.Split(','))
                {
                    var item = ScriptableObject.CreateInstance<SkillTreeItemSO>();
                    item.Id = node.Split(':')[0];
                    tree.Add(int.Parse(node.Split(':')[1]), item);
                }
                data = tree;
            }
            data.Version = version;
            Directory.CreateDirectory(dir);
            string path = SaveMerge.PathOf(dir, slot, k);
            if (copy > 0) path = path.Replace(".savgs", "-" + copy + ".savgs");
            GSSaveFileSystemUtil.SerializeToFile(path, k, data);
            return path;
        }

        /// <summary>Runs a line-B command; null when the verb is not one of them.</summary>
        public static string Run(string[] parts)
        {
            string verb = parts.Length > 1 ? parts[1] : "";
            string Arg(int i) => parts.Length > i + 2 ? parts[i + 2] : null;
            switch (verb)
            {
                case "b.menu":
                    // The line-B menu scene with its MenuManager (CoopBehaviour, launch options).
                    LineBGame.Menu();
                    return "done";
                case "b.state":
                    return LineBGame.State();
                case "b.key":
                    // b.key Insert | Delete | PageDown | F4 | F6 [shift]
                    LineBGame.Press(Enum.Parse<Key>(Arg(0), true), Arg(1) == "shift");
                    return "done";
                case "b.host":
                    // The co-op panel's Host (IP).
                    NetworkManager.StartHost();
                    return "done";
                case "b.join":
                    // The co-op panel's Join with an address typed.
                    NetworkManager.StartClient(Arg(0) ?? LineBSession.Loopback);
                    return "done";
                case "b.leave":
                    // The co-op panel's Disconnect.
                    Reconnect.Cancel("Disconnect pressed");
                    NetworkManager.Stop();
                    SteamLobby.Leave();
                    return "done";
                case "b.steamhost":
                    // The co-op panel's Invite: a Steam lobby and the invite overlay.
                    SteamLobby.HostAndInvite();
                    return "done";
                case "b.steamjoin":
                    // A lobby code typed into the Join box.
                    SteamLobby.Join(ulong.Parse(Arg(0)));
                    return "done";
                case "b.match":
                    // The game starts a run on this PC (its hero, the map, GameManagerUtil.StartMatch).
                    StandInGame.StartMatch();
                    return "done";
                case "b.moveto":
                    // The hero is put at x,z at once (a teleport).
                    GameManagerUtil.PlayerEntity.transform.position = new Vector3(
                        float.Parse(Arg(0), CultureInfo.InvariantCulture), 0f, float.Parse(Arg(1), CultureInfo.InvariantCulture));
                    return "done";
                case "b.dash":
                    // The hero dashes (1) or stops dashing (0), as its movement controller reports it.
                    GameManagerUtil.PlayerEntity._character._isDashing = Arg(0) == "1";
                    return "done";
                case "b.pages":
                    // The menu's hero page and map page (with their Fight buttons), as the game has
                    // them; answers what was pressed on them.
                    var fight = UnityEngine.Object.FindObjectOfType<FightScreenPanel>() ?? new GameObject("FightScreen").AddComponent<FightScreenPanel>();
                    var map = UnityEngine.Object.FindObjectOfType<MapSelectionScreenPanel>() ?? new GameObject("MapSelectionScreen").AddComponent<MapSelectionScreenPanel>();
                    return $"fight={fight.FightPressed} map={map.FightPressed} mode={map.CurrentSelectedGameMode}";
                case "b.savepath":
                    // Where the game's save provider, made at its boot, keeps the saves.
                    return ((StandalonePlayerDataProvider)PlayerDataUtil.Default.Provider).PersistentDataPath;
                case "b.save":
                    // b.save DIR SLOT currencies MINOR | tree ID:LEVEL,ID:LEVEL [COPY VERSION]: the
                    // game writes a save file of that slot (COPY 1-9: one of its backup copies).
                    return "wrote " + SaveFile(Arg(0), int.Parse(Arg(1)), Arg(2), Arg(3),
                        Arg(4) != null ? int.Parse(Arg(4)) : 0, Arg(5) != null ? int.Parse(Arg(5)) : 0);
                default:
                    // The area tests' own commands (LineBEnemiesSessionTests.cs).
                    return LineBAreaChild.Run(parts);
            }
        }
    }
}
