// The other party of the online tests: a second process of this machine, a Steam user of its own on
// the native stand-in, that loads the plug-in the way the example does and plays the game's part of a
// room member (its title screen, its hero, its match). The test process starts it with
// DOTNET_STARTUP_HOOKS naming this assembly, so StartupHook below runs it instead of the (empty)
// program; it answers commands on stdin and prints the plug-in's log and its answers on stdout.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Example;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>The runtime's start-up hook: runs the peer when the test process asked for one.</summary>
internal static class StartupHook
{
    public static void Initialize()
    {
        if (Environment.GetEnvironmentVariable(SoulstoneCoop.Tests.OnlinePeer.RoleVariable) != "1") return;
        int code = SoulstoneCoop.Tests.OnlinePeer.RunChild();
        Environment.Exit(code);
    }
}

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// The game's part of an online room member on the stand-ins, for both processes: Steam started
    /// (the game's SteamManager), the title screen with its main-menu bar, hero page and map page, the
    /// map's enemy lists and objectives, and frames run at the wall clock's pace (both processes' clocks
    /// have to agree, as two PCs' do).
    /// </summary>
    internal static class OnlineGame
    {
        public const string EnemyAddress = StandInGame.EnemyAddress;
        public const CharactersType GuestHero = CharactersType.Elementalist;

        public static FightScreenPanel Fight => StandInGame.Fight;
        public static MapSelectionScreenPanel Map => StandInGame.Map;

        /// <summary>The stand-in's registry folder of this test run (STEAMSTUB_DIR).</summary>
        public static string SteamDir { get; private set; }

        // Each test run has its own registry folder: set in the native environment before anything
        // calls the stand-in, unless the process was given one (the peer is).
        [ModuleInitializer]
        internal static void UseOwnSteamDir() => SteamDir = StandInGame.UseOwnSteamDir("soulstonecoop-steam-");

        /// <summary>
        /// Takes note of the game data the online tests set up in this process (the map's lists,
        /// the run's affixes, the save's tree, runes and map progress, a timeline); the action
        /// puts it back for the tests that come after.
        /// </summary>
        public static Action Keep()
        {
            var prefabDatas = EnemyPrefabsUtil._prefabDatas.ToArray();
            var tier1 = EnemyPrefabsUtil.Tier1.ToArray();
            var affixes = Global.AffixCollection;
            var selected = GameManagerUtil.AffixGameplayData;
            var profile = Global.PlayerProfile;
            var (tree, runes, maps) = (profile.SkillTree, profile.RunesPresets, profile.MapProgression);
            return () =>
            {
                EnemyPrefabsUtil._prefabDatas.Clear();
                foreach (var d in prefabDatas) EnemyPrefabsUtil._prefabDatas.Add(d);
                EnemyPrefabsUtil.Tier1.Clear();
                foreach (var e in tier1) EnemyPrefabsUtil.Tier1.Add(e);
                Global.AffixCollection = affixes;
                GameManagerUtil.AffixGameplayData = selected;
                (profile.SkillTree, profile.RunesPresets, profile.MapProgression) = (tree, runes, maps);
                TimelineController.HasReference = false;
            };
        }

        /// <summary>The game's SteamManager: Steam is up, and each frame pumps its callbacks.</summary>
        public static void StartSteam() => StandInGame.StartSteam();

        /// <summary>
        /// The save's choice of hero, with its weapon and skin, and every hero's default skin in the
        /// game's collection (the guest plays another hero than the host's).
        /// </summary>
        public static void ChooseHero(CharactersType hero)
        {
            var profile = Global.PlayerProfile;
            StandInGame.ChooseHero(hero);
            StandInGame.AddHeroData(CharactersType.Minotaur);
            StandInGame.AddHeroData(GuestHero);
            profile.SkillTree ??= new PlayerProfileSkillTree();
            profile.RunesPresets ??= new PlayerProfileRunesPresets();
        }

        /// <summary>The save's skill tree and the hero's runes: two tree items and one rune.</summary>
        public static void GrowBuild(CharactersType hero)
        {
            var profile = Global.PlayerProfile;
            profile.SkillTree.UnlockedItems.Add(new PlayerProfileSkillTree.PlayerProfileSkillTreeItem { Id = "Vitality", Level = 2 });
            profile.SkillTree.UnlockedItems.Add(new PlayerProfileSkillTree.PlayerProfileSkillTreeItem { Id = "Focus", Level = 1 });
            profile.RunesPresets.GetOrCreateActivePresetByCharacterId(hero).RuneIds.Add("Ember");
        }

        /// <summary>
        /// The title screen as the game has it in a room: the main-menu bar (what the plug-in waits
        /// for before following an invite), the hero page and the map page with their Fight buttons.
        /// </summary>
        public static void Menu()
        {
            StandInGame.MainMenu();
            StandInGame.MenuPages();
        }

        /// <summary>
        /// The map's data as the game loads it with the match: the enemy tier list (the regular enemy
        /// and the boss by their addresses) that both PCs read.
        /// </summary>
        public static void MapData()
        {
            StandInGame.MapData();
            EnemyPrefabsUtil.Tier1.Add(new EnemyPrefabByPowerWithData { PrefabAddress = BossAddress, PrefabDataIndex = 0, Prefab = BossPrefab });
        }

        public const string BossAddress = "Bosses/Warden";
        private static Entity _boss;

        /// <summary>
        /// A boss of the map's lists, as its prefab is made: a unit with the boss component and its
        /// three phase transitions (the first and the last are the initial and final phases).
        /// </summary>
        public static Entity BossPrefab
        {
            get
            {
                if (_boss != null) return _boss;
                var assets = new GameObject("OnlineAssets");
                UnityEngine.Object.DontDestroyOnLoad(assets);
                assets.SetActive(false);
                var go = new GameObject("Warden");
                go.transform.SetParent(assets.transform, false);
                go.layer = 9;
                _boss = go.AddComponent<Entity>();
                _boss.EntityName = "Warden";
                go.AddComponent<TeamComponent>().Team = Team.Enemy;
                go.AddComponent<StatsComponent>().Stats = new Stats { MaxHealth = 1000f };
                var health = go.AddComponent<HealthComponent>();
                health.Entity = _boss;
                health.CurrentHealth = 1000f;
                var boss = go.AddComponent<MasteryBossComponent>();
                PhaseTransition Phase(string name)
                {
                    var child = new GameObject(name);
                    child.transform.SetParent(go.transform, false);
                    return child.AddComponent<PhaseTransition>();
                }
                boss.InitialPhase = Phase("Awakening");
                Phase("Fury");
                boss.FinalPhase = Phase("Fall");
                return _boss;
            }
        }

        /// <summary>The game spawns the map's boss through its enemy spawn, and registers it.</summary>
        public static Entity SpawnBoss(Vector3 at)
        {
            var boss = EnemyPrefabsUtil.SpawnEnemyEntity(new EntityByEnemyPrefabData { Prefab = BossPrefab, Tier = 1 }, 0f, false, at);
            EntityRegistry.RegisterEntity(boss);
            return boss;
        }

        /// <summary>
        /// What the game sets up once the match is on: the survivors manager with two progress
        /// objectives and the main one.
        /// </summary>
        public static void MatchData()
        {
            var gm = new GameObject("SurvivorsGameManager").AddComponent<SurvivorsGameManager>();
            gm.ProgressObjectives.Add(new EliminateEnemiesNonCumulativeObjective("Kill100", 0, 100));
            gm.ProgressObjectives.Add(new EliminateEnemiesNonCumulativeObjective("Kill500", 0, 500));
            gm.MainObjective = new SimpleObjectiveWithProgression("Survive", 0, 10);
            GameManagerUtil.GameData.SurvivorsGameManager = gm;
            StandInGame.CharacterUpdates();
            // The affixes of the run: one tier of four, none selected; the save's progress on the map.
            var tier = new AffixTierData { Tier = (AffixTier)0 };
            foreach (var affix in new[] { "Haste", "Frenzy", "Plague", "Gloom" }) tier.Affixes.Add(affix);
            Global.AffixCollection = ScriptableObject.CreateInstance<AffixCollectionSO>();
            Global.AffixCollection.AffixTiers = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<AffixTierData>(new[] { tier });
            GameManagerUtil.AffixGameplayData = new AffixGameplayData();
            Global.PlayerProfile.MapProgression = new PlayerProfileMapProgression();
            Global.PlayerProfile.MapProgression.MapProgression.Add(new PlayerProfileMapProgressionData { MapId = StandInGame.MapId });
        }

        /// <summary>A Mastery match instead: its manager with the main objective (its boss), no survivors manager.</summary>
        public static MasteryGameManager MasteryMatch()
        {
            GameManagerUtil.GameData.SurvivorsGameManager = null;
            var mastery = new GameObject("MasteryGameManager").AddComponent<MasteryGameManager>();
            mastery.MainObjective = new SimpleObjectiveWithProgression("KillTheMaster", 0, 1);
            return mastery;
        }

        /// <summary>One frame, at the wall clock's pace (60 a second).</summary>
        public static void Frame() => StandInGame.PacedFrame();

        /// <summary>Frames at the wall clock's pace until the condition holds, at most the seconds given.</summary>
        public static bool Until(Func<bool> done, float seconds) => StandInGame.RunUntil(done, seconds);

        /// <summary>Frames at the wall clock's pace for the seconds given.</summary>
        public static void Run(float seconds) => StandInGame.RunFor(seconds);

        public static bool InMatch => GameManagerUtil.HasGameManager && GameManagerUtil.PlayerEntities.Count > 0;

        /// <summary>This PC's view of the match, as one line of key=value pairs.</summary>
        public static string State()
        {
            var s = new List<string>
            {
                $"lobby={Online.OnlineSession.Lobby}",
                $"members={Online.OnlineSession.Members.Count}",
                $"host={Online.OnlineSession.IsHost}",
                $"ready={Online.OnlineSession.MeReady}",
                $"match={InMatch}",
                $"started={Online.NetStart.Started}",
                $"timescale={Time.timeScale.ToString(CultureInfo.InvariantCulture)}",
            };
            s.Add($"cutscene={TimelineController.HasReference}");
            if (InMatch)
            {
                var players = StandInGame.Players();
                s.Add("players=" + string.Join("|", players.Select(p => $"{p.name}@{V(p.transform.position)}")));
                s.Add("hp=" + string.Join("|", players.Select(p => F(p._health.CurrentHealth))));
                players[0]._experience.GetLevelExperienceAndRequirement(out int level, out float experience, out float required);
                s.Add($"level={level}");
                s.Add($"xp={F(experience)}");
                var enemies = StandInGame.Enemies().Where(e => !e._health.HasBeenKilled).ToList();
                s.Add($"enemies={enemies.Count}");
                s.Add("enemyat=" + string.Join("|", enemies.Select(e => V(e.transform.position))));
                s.Add("enemynames=" + string.Join("|", enemies.Select(e => e.name)));
                s.Add("enemyhp=" + string.Join("|", enemies.Select(e => F(e._health.CurrentHealth))));
                s.Add($"loot={LootUtil.LastExperience}:{LootUtil.LastCurrencies?.MinorSoulstones}");
                s.Add($"requests={GameManagerUtil.GameplayUIManager?.LevelUpPanel?.PowerUpRequests?.Count ?? 0}");
                var gm = GameManagerUtil.GameData?.SurvivorsGameManager;
                if (gm != null)
                    s.Add("objectives=" + string.Join("|", gm.ProgressObjectives.ToArray().Select(o => $"{o.Current}/{o.Total}")) +
                          $"|main:{gm.MainObjective?.Current}/{gm.MainObjective?.Total}");
            }
            return string.Join(" ", s);
        }

        private static string F(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);

        private static string V(Vector3 v) =>
            string.Join(",", new[] { v.x, v.y, v.z }.Select(f => f.ToString("0.##", CultureInfo.InvariantCulture)));

        /// <summary>A value out of a State line.</summary>
        public static string Value(string state, string key) =>
            state?.Split(' ').FirstOrDefault(p => p.StartsWith(key + "="))?.Substring(key.Length + 1);
    }

    /// <summary>
    /// The other room member, as a child process: started by the test, driven by commands, read
    /// through its output lines (the plug-in's log and "[peer]" answers).
    /// </summary>
    internal sealed class OnlinePeer : IDisposable
    {
        public const string RoleVariable = "SOULSTONECOOP_ONLINE_PEER";
        private static int _started;

        private readonly Process _process;
        private readonly List<string> _lines = new();
        private int _asked;

        public ulong Id { get; }
        public string Name { get; }

        /// <summary>All lines the peer printed so far.</summary>
        public IReadOnlyList<string> Lines { get { lock (_lines) return _lines.ToList(); } }

        public bool Saw(string text) { lock (_lines) return _lines.Any(l => l.Contains(text)); }

        /// <summary>
        /// Starts the peer as a Steam user of its own (or as the same user as an earlier peer) playing
        /// the hero given; with a lobby it follows that invite (+connect_lobby, as Steam starts a
        /// game from an invite).
        /// </summary>
        public OnlinePeer(ulong lobby, CharactersType hero = OnlineGame.GuestHero, OnlinePeer sameUserAs = null,
            IEnumerable<string> args = null, IReadOnlyDictionary<string, string> env = null)
        {
            int n = Interlocked.Increment(ref _started);
            Id = sameUserAs?.Id ?? 76561198000000000ul + (ulong)Environment.ProcessId * 100ul + (ulong)n;
            Name = sameUserAs?.Name ?? "Guest" + n;
            string dll = typeof(OnlinePeer).Assembly.Location;
            var info = new ProcessStartInfo(DotNet())
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            info.ArgumentList.Add(dll);
            info.ArgumentList.Add("+steamstub_user");
            info.ArgumentList.Add(Id.ToString());
            info.ArgumentList.Add("+steamstub_name");
            info.ArgumentList.Add(Name);
            if (lobby != 0)
            {
                info.ArgumentList.Add("+connect_lobby");
                info.ArgumentList.Add(lobby.ToString());
            }
            // Launch options of the other PC's game (line B's "--host", "--connect ADDRESS", ...).
            foreach (var arg in args ?? Array.Empty<string>()) info.ArgumentList.Add(arg);
            info.Environment["DOTNET_STARTUP_HOOKS"] = dll;
            info.Environment[RoleVariable] = "1";
            info.Environment["SOULSTONECOOP_PEER_HERO"] = hero.ToString();
            info.Environment["STEAMSTUB_DIR"] = OnlineGame.SteamDir;
            info.Environment["SOULSTONECOOP_PEER_ROOT"] = Path.Combine(OnlineGame.SteamDir, "peer" + n, "BepInEx");
            foreach (var (key, value) in env ?? new Dictionary<string, string>()) info.Environment[key] = value;
            _process = Process.Start(info);
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add("[stderr] " + e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        private static string DotNet()
        {
            var path = Environment.ProcessPath;
            return path != null && Path.GetFileNameWithoutExtension(path) == "dotnet" ? path : "dotnet";
        }

        /// <summary>Runs this process's frames (paced) until the peer printed a line holding the text.</summary>
        public string WaitFor(string text, float seconds = 20f)
        {
            string found = null;
            OnlineGame.Until(() => (found = Find(text)) != null || _process.HasExited, seconds);
            return found ?? Find(text);
        }

        private string Find(string text) { lock (_lines) return _lines.FirstOrDefault(l => l.Contains(text)); }

        /// <summary>Sends a command without waiting for its answer.</summary>
        public void Tell(string command)
        {
            _process.StandardInput.WriteLine($"{++_asked} {command}");
            _process.StandardInput.Flush();
        }

        /// <summary>Sends a command and waits (running this process's frames) for its answer.</summary>
        public string Do(string command, float seconds = 20f)
        {
            int n = ++_asked;
            _process.StandardInput.WriteLine($"{n} {command}");
            _process.StandardInput.Flush();
            string answer = WaitFor($"[peer] {n} ", seconds);
            if (answer == null) throw new TimeoutException($"The peer did not answer '{command}'. Its last lines:\n" + string.Join("\n", Lines.TakeLast(40)));
            return answer.Substring(answer.IndexOf($"[peer] {n} ") + $"[peer] {n} ".Length);
        }

        /// <summary>The peer's view of its match (see OnlineGame.State).</summary>
        public string State() => Do("state");

        /// <summary>Asks for the peer's state until the condition holds on it, at most the seconds given.</summary>
        public string StateWhen(Func<string, bool> condition, float seconds = 20f)
        {
            var limit = Stopwatch.StartNew();
            string state;
            while (!condition(state = State()))
            {
                if (limit.Elapsed.TotalSeconds > seconds) return state;
                OnlineGame.Run(0.2f);
            }
            return state;
        }

        public void Dispose()
        {
            try
            {
                if (!_process.HasExited)
                {
                    _process.StandardInput.WriteLine("0 quit");
                    _process.StandardInput.Flush();
                    if (!_process.WaitForExit(5000)) _process.Kill();
                }
            }
            catch { }
            _process.Dispose();
        }

        // ---- The child's side ----------------------------------------------------------------

        private static readonly BlockingCollection<string> _commands = new();

        /// <summary>The peer's program: the game's part of a room member, run until told to quit.</summary>
        internal static int RunChild()
        {
            try
            {
                var input = new Thread(() =>
                {
                    string line;
                    while ((line = Console.In.ReadLine()) != null) _commands.Add(line);
                    _commands.Add("0 quit");   // the test process is gone
                }) { IsBackground = true };
                input.Start();

                StandInGame.LoadPlugin(Environment.GetEnvironmentVariable("SOULSTONECOOP_PEER_ROOT"));
                StandInGame.AddPad();
                OnlineGame.StartSteam();
                var hero = Enum.Parse<CharactersType>(Environment.GetEnvironmentVariable("SOULSTONECOOP_PEER_HERO"));
                OnlineGame.ChooseHero(hero);
                OnlineGame.GrowBuild(hero);
                OnlineGame.Menu();
                Say("0 up");
                while (true)
                {
                    OnlineGame.Frame();
                    // The host's start loaded the map here (the plug-in's scene change): the game
                    // starts its match in it.
                    if (!GameManagerUtil.HasGameManager && SceneManager.GetActiveScene().name == StandInGame.MapId)
                    {
                        OnlineGame.MapData();
                        StandInGame.StartMatch();
                        OnlineGame.MatchData();
                    }
                    Walk();
                    while (_commands.TryTake(out var command))
                        if (!Run(command)) return 0;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("[peer] failed: " + e);
                return 1;
            }
        }

        private static void Say(string line) => Console.WriteLine("[peer] " + line);

        // A message through the flat API, as another program of this user would send it.
        private static unsafe void Send(ulong to, byte[] data)
        {
            byte* identity = stackalloc byte[Steam.SteamNative.IdentitySize];
            Steam.SteamNative.MakeIdentity(identity, to);
            fixed (byte* d = data)
                Steam.SteamNative.SteamAPI_ISteamNetworkingMessages_SendMessageToUser(Steam.SteamNative.SteamAPI_SteamNetworkingMessages_SteamAPI_v002(), identity, d, (uint)data.Length, 8, 0);
        }

        private static Vector3? _walkTo;

        // The hero walks where it was sent, at 6 m/s of the game's time.
        private static void Walk()
        {
            var me = GameManagerUtil.PlayerEntity;
            if (_walkTo is not Vector3 to || me == null) return;
            var t = me.transform;
            t.position = Vector3.MoveTowards(t.position, to, 6f * Time.deltaTime);
            if (t.position == to) _walkTo = null;
        }

        private static bool Run(string command)
        {
            var parts = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string n = parts[0], verb = parts.Length > 1 ? parts[1] : "";
            float Arg(int i) => float.Parse(parts[i + 2], CultureInfo.InvariantCulture);
            var me = GameManagerUtil.PlayerEntity;
            switch (verb)
            {
                case "quit":
                    return false;
                case "state":
                    Say($"{n} {OnlineGame.State()}");
                    return true;
                case "ready":
                    // The hero page's Fight, then, on the map page a moment later, its Fight (Ready
                    // on a guest).
                    OnlineGame.Fight.OnFightPressed();
                    OnlineGame.Run(0.5f);
                    OnlineGame.Map.OnFightPressed();
                    OnlineGame.Frame();
                    break;
                case "fight":
                    OnlineGame.Fight.OnFightPressed();
                    break;
                case "version":
                    // What an older copy of the mod publishes as its version.
                    Steam.SteamNative.SteamAPI_ISteamMatchmaking_SetLobbyMemberData(Steam.SteamNative.SteamAPI_SteamMatchmaking_v009(),
                        Online.OnlineSession.Lobby, "ver", parts[2]);
                    break;
                case "send":
                    Send(ulong.Parse(parts[2]), Convert.FromHexString(parts[3]));
                    break;
                case "walk":
                    _walkTo = new Vector3(Arg(0), 0f, Arg(1));
                    break;
                case "xp":
                    StandInGame.PickUpXp(me, Arg(0));
                    break;
                case "pause":
                    TimeUtil.PauseTime = Arg(0) > 0 ? 0f : 1f;
                    TimeUtil.SetTime();
                    break;
                case "pick":
                    GameManagerUtil.GameplayUIManager.LevelUpPanel.OnOptionSelected(new PowerUpData { Id = parts[2] });
                    break;
                case "levelup":
                    // The game's level-up popup stops (or lets go of) the clock.
                    TimeUtil.LevelUpTime = Arg(0) > 0 ? 0f : 1f;
                    TimeUtil.SetTime();
                    break;
                case "loot":
                    // The hero picks up a crystal: experience and minor soulstones.
                    LootUtil.ProcessLoot((int)Arg(0), 0f, new PlayerProfileCurrencies { MinorSoulstones = (int)Arg(1) },
                        new Il2CppSystem.Collections.Generic.List<ItemDropRuntimeData>(), new Il2CppSystem.Collections.Generic.List<PowerUpRequest>(),
                        me.transform.position, false, 1);
                    break;
                case "portal":
                    var survivors = GameManagerUtil.GameData.SurvivorsGameManager;
                    if (parts[2] == "endless") survivors.OnPlayerEnterEndlessPortal();
                    else if (parts[2] == "rush") survivors.OnPlayerEnterBossRushPortal();
                    else survivors.OnPlayerEnterPortal();
                    break;
                case "cutscene":
                    // The game plays a timeline.
                    TimelineController.HasReference = true;
                    break;
                case "savemap":
                    GameManagerUtil.SaveSurvivorsMapProgressToPlayerProfile(Arg(0));
                    break;
                case "sigil":
                    ScriptableObject.CreateInstance<CrusadeConfigSO>().SetAffixDifficultyStats((SigilDifficultyTierType)(byte)Arg(0), (int)Arg(1));
                    Say($"{n} done sigil={(byte)Global.CrusadeDifficultyTier},{Global.CrusadeDynamicLevel}");
                    return true;
                case "transform":
                    // The hero's unique skill (Siege Expert) switches on.
                    (me.GetComponent<SiegeExpertComponent>() ?? me.gameObject.AddComponent<SiegeExpertComponent>()).Activate();
                    break;
                case "chestspawner":
                    // The map's guarded reward spawner, switched off as the game keeps it between rewards.
                    new GameObject("GuardedRewardSpawner").AddComponent<GameManagerInteractableGuardedRewardSpawnerComponent>();
                    break;
                case "crusade":
                    var crusade = new GameObject("CrusadeMapSelection").AddComponent<CrusadeMapSelectionPanel>();
                    crusade.Open(null, false);
                    Say($"{n} done open={crusade.IsOpen}");
                    return true;
                case "mastery":
                    OnlineGame.MasteryMatch();
                    break;
                case "crusadegate":
                    StandInGame.CrusadeGate(new Vector3(Arg(0), 0f, Arg(1)));
                    break;
                case "hurt":
                    StandInGame.Hit(null, me, Arg(0));
                    break;
                case "freeze":
                    // The PC stops answering (a crash or a cut cable) for the seconds given.
                    Thread.Sleep((int)(Arg(0) * 1000));
                    break;
                case "closegame":
                    UnityEngine.Object.FindObjectOfType<SteamManager>().OnApplicationQuit();
                    break;
                case "hitenemy":
                    foreach (var enemy in StandInGame.Enemies()) StandInGame.Hit(me, enemy, Arg(0));
                    break;
                default:
                    // Line B's commands ("b.menu", "b.state", ...: LineBSession.cs).
                    if (LineBChild.Run(parts) is string said) { Say($"{n} {said}"); return true; }
                    Say($"{n} unknown command '{verb}'");
                    return true;
            }
            Say($"{n} done");
            return true;
        }
    }
}
