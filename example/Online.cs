// The example's online room: two processes of this machine, two Steam users on the native
// stand-in, each loading the plug-in and playing the game's part of a room member.
//   --online        the host: makes the room on the Co-op screen (the pad's north button), starts the
//                   guest process itself, waits for it to join, starts the match and sees the guest's
//                   hero in it; the guest's lines are printed with "[guest] " in front
//   --online-guest  the guest (started by the host with +steamstub_user, +steamstub_name and
//                   +connect_lobby, as a Steam invite starts the game): follows the invite, chooses its
//                   hero, presses Fight on the hero page and on the map page, and starts its match
//                   when the host's start loads the map
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example
{
    internal static class Online
    {
        public const string GuestName = "Guest";
        private const ulong GuestId = 76561198000000777ul;

        /// <summary>Runs the mode the command line asks for; null when it asks for none of these.</summary>
        public static int? Run(string[] args)
        {
            if (args.Contains("--online")) return Host();
            if (args.Contains("--online-guest")) return Guest();
            return null;
        }

        private static int Host()
        {
            string steamDir = StandInGame.UseOwnSteamDir("soulstonecoop-example-steam-");
            var log = new LogWatch();
            StandInGame.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "BepInEx"));
            var pad = StandInGame.AddPad();
            StandInGame.StartSteam();
            StandInGame.ChooseHero(CharactersType.Minotaur);
            StandInGame.AddHeroData(CharactersType.Elementalist);    // the guest's hero: its weapon and skin are known here too

            Console.WriteLine("[example] host: main menu; the Co-op screen's north button makes the room");
            StandInGame.MainMenu();
            StandInGame.MenuPages();
            StandInGame.OpenCoopScreen();
            StandInGame.Press(pad.buttonNorth);
            var made = log.WaitMatch(@"in lobby (\d+) as host", 10f);
            if (made == null) return Fail("no room was made");
            string lobby = made.Groups[1].Value;

            Console.WriteLine($"[example] host: room {lobby}; starting the guest's process (+connect_lobby {lobby})");
            using var guest = ExampleProcess.Start("guest", steamDir, "--online-guest",
                "+steamstub_user", GuestId.ToString(), "+steamstub_name", GuestName, "+connect_lobby", lobby);
            if (!log.Wait(GuestName + " joined.", 30f)) return Fail("the guest never joined");

            Console.WriteLine("[example] host: Fight on the hero page (held until every guest is ready)");
            if (!StandInGame.RunUntil(() => { StandInGame.Fight.OnFightPressed(); return StandInGame.Fight.FightPressed; }, 30f))
                return Fail("the host's Fight was never let through");
            Console.WriteLine("[example] host: the map page loads the map; the game starts its match");
            MainUIManager.Instance.ChangeScene(StandInGame.MapId, 0.5f);
            StandInGame.MapData();
            StandInGame.StartMatch();
            StandInGame.CharacterUpdates();
            if (!log.Wait("match runs (every guest is up", 30f)) return Fail("the match never ran");
            if (!StandInGame.RunUntil(() => StandInGame.Player(2) != null, 10f)) return Fail("no hero for the guest");
            StandInGame.RunFor(1f);
            Console.WriteLine($"[example] host: players in the match: {string.Join(", ", StandInGame.Players().Select(p => $"{p.name} at {p.transform.position}"))}");
            guest.Stop();
            Console.WriteLine("[example] done");
            return 0;
        }

        private static int Guest()
        {
            var log = new LogWatch();
            StandInGame.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "BepInEx-guest"));
            StandInGame.AddPad();
            StandInGame.StartSteam();
            StandInGame.ChooseHero(CharactersType.Elementalist);
            StandInGame.AddHeroData(CharactersType.Minotaur);
            Console.WriteLine("[example] guest: main menu");
            StandInGame.MainMenu();
            StandInGame.MenuPages();

            bool ready = false;
            var commands = ExampleProcess.Commands();
            var limit = Stopwatch.StartNew();
            while (!(commands.TryTake(out var command) && command == "quit") && limit.Elapsed.TotalSeconds < 120)
            {
                StandInGame.PacedFrame();
                if (!ready && log.Saw("as guest"))
                {
                    ready = true;
                    Console.WriteLine("[example] guest: in the room; Fight on the hero page, then on the map page");
                    StandInGame.Fight.OnFightPressed();
                    StandInGame.RunFor(0.5f);
                    StandInGame.Map.OnFightPressed();
                }
                // The host's start loaded the map here (the plug-in's scene change): the game starts
                // its match in it.
                if (!GameManagerUtil.HasGameManager && SceneManager.GetActiveScene().name == StandInGame.MapId)
                {
                    Console.WriteLine("[example] guest: the map is loaded; the game starts its match");
                    StandInGame.MapData();
                    StandInGame.StartMatch();
                    StandInGame.CharacterUpdates();
                }
            }
            Console.WriteLine($"[example] guest: players in the match: {string.Join(", ", StandInGame.Players().Select(p => $"{p.name} at {p.transform.position}"))}");
            return 0;
        }

        private static int Fail(string why)
        {
            Console.WriteLine("[example] failed: " + why);
            return 1;
        }
    }

    /// <summary>Reads the plug-in's log back as it is written.</summary>
    internal sealed class LogWatch
    {
        private readonly System.Collections.Generic.List<string> _lines = new();

        public LogWatch() => BepInEx.Logging.ManualLogSource.LineWritten += line => { lock (_lines) _lines.Add(line); };

        public bool Saw(string text) { lock (_lines) return _lines.Any(l => l.Contains(text)); }

        /// <summary>Runs frames at the wall clock's pace until a line holds the text, at most the seconds given.</summary>
        public bool Wait(string text, float seconds) => StandInGame.RunUntil(() => Saw(text), seconds);

        /// <summary>Runs frames at the wall clock's pace until a line matches the pattern, at most the seconds given.</summary>
        public Match WaitMatch(string pattern, float seconds)
        {
            Match found = null;
            var re = new Regex(pattern);
            StandInGame.RunUntil(() =>
            {
                lock (_lines) found = _lines.Select(l => re.Match(l)).FirstOrDefault(m => m.Success);
                return found != null;
            }, seconds);
            return found;
        }
    }

    /// <summary>
    /// A partner process: this example's own executable with the flags given, its output printed
    /// with a prefix; it ends when told to stop (its standard input closes) or on its own.
    /// </summary>
    internal sealed class ExampleProcess : IDisposable
    {
        private readonly Process _process;

        private readonly System.Collections.Generic.List<string> _lines = new();

        private ExampleProcess(Process process) { _process = process; }

        public static ExampleProcess Start(string prefix, string steamDir, params string[] args)
        {
            string exe = Environment.ProcessPath;
            var info = new ProcessStartInfo(exe)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            // Run through the dotnet host, the program is its first argument.
            if (Path.GetFileNameWithoutExtension(exe) == "dotnet") info.ArgumentList.Add(typeof(ExampleProcess).Assembly.Location);
            foreach (var a in args) info.ArgumentList.Add(a);
            if (steamDir != null) info.Environment["STEAMSTUB_DIR"] = steamDir;
            var process = Process.Start(info);
            var started = new ExampleProcess(process);
            process.OutputDataReceived += (_, e) => started.Take(prefix, e.Data);
            process.ErrorDataReceived += (_, e) => started.Take(prefix + "] [stderr", e.Data);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return started;
        }

        private void Take(string prefix, string line)
        {
            if (line == null) return;
            Console.WriteLine($"[{prefix}] {line}");
            lock (_lines) _lines.Add(line);
        }

        /// <summary>Runs this process's frames at the wall clock's pace until the partner printed a line holding the text.</summary>
        public bool WaitFor(string text, float seconds) =>
            StandInGame.RunUntil(() => { lock (_lines) return _lines.Any(l => l.Contains(text)); }, seconds);

        /// <summary>Sends the partner one command line.</summary>
        public void Tell(string command)
        {
            try { _process.StandardInput.WriteLine(command); _process.StandardInput.Flush(); }
            catch (Exception) { }
        }

        public bool HasExited => _process.HasExited;

        /// <summary>Tells the partner to end (closes its input) and waits for it.</summary>
        public void Stop()
        {
            try
            {
                if (_process.HasExited) return;
                _process.StandardInput.Close();
                if (!_process.WaitForExit(10000)) _process.Kill();
                _process.WaitForExit();
            }
            catch (InvalidOperationException) { }
        }

        public void Dispose()
        {
            Stop();
            _process.Dispose();
        }

        /// <summary>
        /// The command lines this process's starter sends on its standard input, as they come; "quit"
        /// once the input closes (the starter wants it to end).
        /// </summary>
        public static System.Collections.Concurrent.BlockingCollection<string> Commands()
        {
            var commands = new System.Collections.Concurrent.BlockingCollection<string>();
            new Thread(() =>
            {
                try { string line; while ((line = Console.In.ReadLine()) != null) commands.Add(line); } catch { }
                commands.Add("quit");
            }) { IsBackground = true }.Start();
            return commands;
        }
    }
}
