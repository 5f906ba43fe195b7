// Tests run one at a time: the plug-in's patches and the stand-in game's state are global.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SoulstoneCoop.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Example;
    using UnityEngine.InputSystem;

    /// <summary>
    /// The tests' host: loads the plug-in once per test process the way the example does (through
    /// StandInGame), keeps four pads plugged in, gives a fresh main menu or a fresh match with 1-4 local
    /// players on demand, runs frames, and captures the plug-in's log lines.
    /// </summary>
    public static class Host
    {
        private static readonly object Gate = new();
        private static readonly List<string> _loadLog = new();
        private static readonly List<string> _log = new();
        private static List<Gamepad> _pads;

        /// <summary>The lines logged while the plug-in loaded.</summary>
        public static IReadOnlyList<string> LoadLog { get { Load(); lock (Gate) return _loadLog.ToList(); } }

        /// <summary>The lines logged since the last <see cref="ClearLog"/> (MainMenu and Match clear it).</summary>
        public static IReadOnlyList<string> Log { get { lock (Gate) return _log.ToList(); } }

        public static void ClearLog() { lock (Gate) _log.Clear(); }

        /// <summary>True when a line since the last ClearLog holds the text.</summary>
        public static bool Logged(string text) => Log.Any(l => l.Contains(text));

        /// <summary>Four pads, plugged in at load: Gamepad.all indices 0 to 3.</summary>
        public static IReadOnlyList<Gamepad> Pads { get { Load(); return _pads; } }

        /// <summary>
        /// Loads the plug-in once per process, as BepInEx's loader does, with a fresh BepInEx folder
        /// (its config written anew from the defaults).
        /// </summary>
        public static void Load()
        {
            lock (Gate)
            {
                if (_pads != null) return;
                BepInEx.Logging.ManualLogSource.LineWritten += line =>
                {
                    lock (Gate) { (_pads == null ? _loadLog : _log).Add(line); }
                };
                string root = Path.Combine(AppContext.BaseDirectory, "BepInEx");
                if (Directory.Exists(root)) Directory.Delete(root, true);
                StandInGame.LoadPlugin(root);
                var pads = new List<Gamepad>();
                for (int i = 0; i < 4; i++) pads.Add(StandInGame.AddPad());
                _pads = pads;
            }
        }

        public static void Frames(int count) { Load(); StandInGame.Frames(count); }

        public static void Seconds(float seconds) { Load(); StandInGame.Seconds(seconds); }

        /// <summary>
        /// A fresh main menu: any match ends, the menu scene loads, and whoever had joined leaves on
        /// the Co-op screen (B on a pad, Esc on the keyboard), so nobody is joined. Clears the log.
        /// </summary>
        public static SplashScreenPanel MainMenu()
        {
            Load();
            var splash = StandInGame.MainMenu();
            StandInGame.Seconds(0.5f);
            if (CoopPlayers.Count > 0)
            {
                StandInGame.OpenCoopScreen();
                for (int slot = CoopPlayers.Count - 1; slot >= 0; slot--)
                {
                    int device = CoopPlayers.DeviceOf(slot);
                    if (device == CoopPlayers.Keyboard) StandInGame.Press(Keyboard.current.escapeKey);
                    else if (device >= 0 && device < Gamepad.all.Count) StandInGame.Press(Gamepad.all[device].buttonEast);
                }
                // Nobody left: B goes back to the title.
                StandInGame.Press(Pads[0].buttonEast);
                StandInGame.Seconds(0.2f);
            }
            if (CoopPlayers.Count != 0)
                throw new InvalidOperationException($"{CoopPlayers.Count} player(s) still joined after leaving on the Co-op screen.");
            ClearLog();
            return splash;
        }

        /// <summary>On the title screen: pads 0 to count-1 join on the Co-op screen, P1's START confirms.</summary>
        public static void JoinPlayers(int count)
        {
            if (count < 1 || count > 4) throw new ArgumentOutOfRangeException(nameof(count), "1 to 4 local players.");
            StandInGame.JoinOnCoopScreen(Pads.Take(count).ToArray());
        }

        /// <summary>
        /// A fresh match with this many local players (1-4): a fresh main menu, the pads join on the
        /// Co-op screen, the game starts the match with P1, and frames run until the plug-in has
        /// spawned the others. Returns P1. The log holds the lines since the fresh main menu.
        /// </summary>
        public static Entity Match(int players)
        {
            MainMenu();
            JoinPlayers(players);
            var p1 = StandInGame.StartMatch();
            if (!StandInGame.WaitForPlayers(players))
                throw new InvalidOperationException($"{StandInGame.Players().Count} of {players} players in the match.");
            return p1;
        }

        /// <summary>The match's player N (1-4), by the name the game or the plug-in gave it.</summary>
        public static Entity Player(int number) => StandInGame.Player(number);

        public static List<Entity> Players() => StandInGame.Players();

        // The game's per-frame character updates in this match; returns the match camera.
        public static UnityEngine.Camera GameUpdates()
        {
            StandInGame.CharacterUpdates();
            return GameManagerUtil.PlayerCamera.Camera;
        }
    }
}
