// The example's line-B sessions: one player per PC, two processes of this machine.
//   --lineb-ip      this process hosts on UDP 7777 with the Co-op tab's Host button on the main menu;
//                   it starts its partner, which joins 127.0.0.1 (--connect 127.0.0.1)
//   --lineb-steam   this process makes a Steam stand-in lobby with the Co-op tab's Invite (then
//                   Copy code and Paste); it starts its partner with +connect_lobby, as a Steam
//                   invite starts the game; at the end, back on the main menu, Disconnect
//   --test NAME     the test bridge runs in this process (TestArg); it starts a partner that hosts
//                   from its command line (--host), joins it with the Co-op tab's Join (the address
//                   box holds 127.0.0.1), then asks the bridge for "state" in its request file and
//                   prints the reply file
// In the two sessions the host starts the run from its map page, the partner follows it into the
// match, and both show the other player's ghost, its moves, the partner's cast replayed on the host,
// the host's pause and the host's enemies.
//   --lineb-partner the partner (started by the runs above): the main menu, then the match when the
//                   host's run start loads the map; it walks, casts, and tells what it sees, when asked on
//                   its standard input
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example
{
    internal static class LineB
    {
        /// <summary>Runs the mode the command line asks for; null when it asks for none of these.</summary>
        public static int? Run(string[] args)
        {
            if (args.Contains("--lineb-partner")) return Partner();
            if (args.Contains("--lineb-ip")) return Session(steam: false);
            if (args.Contains("--lineb-steam")) return Session(steam: true);
            if (args.Contains("--test")) return Bridge(args);
            return null;
        }

        // ---- The game's part of a line-B player -----------------------------------------------

        /// <summary>Loads the plug-in in its own BepInEx folder, Steam up, the main menu with its bar and pages.</summary>
        private static void Boot(string root, CharactersType hero)
        {
            StandInGame.LoadPlugin(Path.Combine(AppContext.BaseDirectory, root));
            StandInGame.ChooseHero(hero);
            StandInGame.AddHeroData(CharactersType.Minotaur);
            StandInGame.AddHeroData(CharactersType.Elementalist);
            StandInGame.AddPad();
            StandInGame.AddCreeps();
            StandInGame.StartSteam();
            Menu();
        }

        private static void Menu()
        {
            StandInGame.MainMenu(StandInGame.SurvivorsMenuScene);
            StandInGame.MenuPages();
            StandInGame.MenuManager();
            StandInGame.Frames(2);
        }

        /// <summary>The match as the game starts it (the map's data first), with the heroes' controllers updated each frame.</summary>
        private static void StartMatch()
        {
            StandInGame.MapData();
            StandInGame.StartMatch();
            StandInGame.CharacterUpdates();
            StandInGame.ClockUpdates();
        }

        /// <summary>The Co-op tab's button of that name (in its panel), clicked; the tab is opened first when needed.</summary>
        private static bool Press(string button)
        {
            if (!StandInGame.RunUntil(() => GameObject.Find("Coop-Button") != null, 5f)) return false;
            var panel = GameObject.Find("CoopPanel");
            if (panel == null || !panel.activeInHierarchy)
            {
                StandInGame.Click(GameObject.Find("Coop-Button"));
                StandInGame.RunFor(0.2f);
                panel = GameObject.Find("CoopPanel");
            }
            var target = panel?.GetComponentsInChildren<UnityEngine.UI.Button>(true).FirstOrDefault(b => b.name == button && b.gameObject.activeInHierarchy);
            if (target == null) return false;
            Console.WriteLine($"[example] {Who}: Co-op tab, {(button == "Leave" ? "Disconnect" : button == "CopyCode" ? "Copy code" : button)}");
            StandInGame.Click(target.gameObject);
            StandInGame.Frames(1);
            return true;
        }

        private static string Who = "host";

        /// <summary>The remote player's ghost in this match, or null.</summary>
        private static GameObject Ghost() =>
            UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name.StartsWith("SoulstoneCoop_RemoteGhost") && g.transform.parent == null);

        private static string V(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z);

        /// <summary>What this PC sees of the match, in one line.</summary>
        private static string Sight()
        {
            var me = GameManagerUtil.PlayerEntity;
            var ghost = Ghost();
            var enemies = StandInGame.Enemies().Where(e => e.gameObject.activeInHierarchy).ToList();
            return $"me at {(me != null ? V(me.transform.position) : "-")}, ghost at {(ghost != null ? V(ghost.transform.position) : "-")}, " +
                   $"time scale {Time.timeScale.ToString(CultureInfo.InvariantCulture)}, enemies {enemies.Count}{(enemies.Count > 0 ? " at " + string.Join(" ", enemies.Select(e => V(e.transform.position))) : "")}";
        }

        /// <summary>The skills cast on this PC, each with the unit that cast it last.</summary>
        private static string Casts()
        {
            var casts = UnityEngine.Object.FindObjectsOfType<SkillCasterComponent>().Where(c => c.LastCastSkill != null)
                .Select(c => $"{c.LastCastSkill.name} by '{c.gameObject.name}'").ToList();
            return casts.Count > 0 ? string.Join(", ", casts) : "none";
        }

        // ---- The host's side of a session -----------------------------------------------------

        private static int Session(bool steam)
        {
            string steamDir = StandInGame.UseOwnSteamDir("soulstonecoop-example-steam-");
            var log = new LogWatch();
            Boot("BepInEx", CharactersType.Minotaur);
            ExampleProcess partner;
            if (!steam)
            {
                if (!Press("Host")) return Fail("no Host button on the Co-op tab");
                if (!log.Wait("Hosting on port 7777", 5f)) return Fail("not hosting");
                Console.WriteLine("[example] host: starting the partner (--connect 127.0.0.1)");
                partner = ExampleProcess.Start("partner", steamDir, "--lineb-partner", "--connect", "127.0.0.1", "--name", "Partner",
                    "+steamstub_user", "76561198000000888", "+steamstub_name", "Partner");
            }
            else
            {
                if (!Press("Invite")) return Fail("no Invite button on the Co-op tab");
                var made = log.WaitMatch(@"Lobby (\d+) created", 10f);
                if (made == null) return Fail("no lobby was made");
                string lobby = made.Groups[1].Value;
                StandInGame.RunFor(0.5f);
                Press("CopyCode");
                Console.WriteLine($"[example] host: starting the partner (+connect_lobby {lobby}, as a Steam invite)");
                partner = ExampleProcess.Start("partner", steamDir, "--lineb-partner", "--name", "Partner",
                    "+steamstub_user", "76561198000000888", "+steamstub_name", "Partner", "+connect_lobby", lobby);
            }
            using (partner)
            {
                if (!log.Wait("Welcome sent to slot", 30f)) return Fail("the partner never got in");
                StandInGame.RunFor(1f);

                Console.WriteLine("[example] host: Fight on the map page (StandInMap)");
                var page = new GameObject("MapSelectionSurvivors").AddComponent<MapSelectionSurvivorsScreenPanel>();
                page.IsAvailable = true;
                page.LevelSelectionModule = page.gameObject.AddComponent<LevelSelectionModule>();
                page.LevelSelectionModule.SelectedMapItem = page.gameObject.AddComponent<LevelSelectionMapItem>();
                page.LevelSelectionModule.SelectedMapItem.MapId = StandInGame.MapId;
                if (!page.OnFightPressed()) return Fail("the run start was refused");
                StandInGame.RunFor(1f);    // the page's fade and the loading screen
                MainUIManager.Instance.ChangeScene(StandInGame.MapId, 0.5f);
                StartMatch();
                if (!StandInGame.RunUntil(() => Ghost() != null, 30f)) return Fail("no ghost of the partner");
                StandInGame.RunFor(1f);
                Console.WriteLine("[example] host: " + Sight());

                Console.WriteLine("[example] host: P1 walks to (6, 0, 4); the partner walks to (-5, 0, 3)");
                GameManagerUtil.PlayerEntity.transform.position = new Vector3(6f, 0f, 4f);
                partner.Tell("walk -5 3");
                StandInGame.RunFor(2f);
                Console.WriteLine("[example] host: " + Sight());
                partner.Tell("sight");
                StandInGame.RunFor(0.5f);

                partner.Tell("cast");
                StandInGame.RunFor(1f);
                Console.WriteLine("[example] host: casts on this PC: " + Casts());

                Console.WriteLine("[example] host: the pause menu opens");
                TimeUtil.PauseTime = 0f;
                TimeUtil.SetTime();
                StandInGame.RunFor(1f);
                partner.Tell("sight");
                StandInGame.RunFor(0.5f);
                Console.WriteLine("[example] host: the pause menu closes");
                TimeUtil.PauseTime = 1f;
                TimeUtil.SetTime();
                StandInGame.RunFor(1f);
                partner.Tell("sight");
                StandInGame.RunFor(0.5f);

                Console.WriteLine("[example] host: the game spawns an enemy at (0, 0, 12)");
                var enemy = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 12f));
                StandInGame.RunFor(1.5f);
                enemy.transform.position = new Vector3(2f, 0f, 10f);
                StandInGame.RunFor(1.5f);
                Console.WriteLine("[example] host: " + Sight());
                partner.Tell("sight");
                StandInGame.RunFor(0.5f);

                if (steam)
                {
                    Console.WriteLine("[example] host: back to the main menu");
                    StandInGame.EndMatch();
                    Menu();
                    StandInGame.RunFor(2f);
                    Press("Leave");
                    StandInGame.RunFor(1f);
                    Press("Paste");
                    var box = GameObject.Find("CoopPanel")?.GetComponentInChildren<TMPro.TMP_InputField>(true);
                    Console.WriteLine($"[example] host: the address box holds '{box?.text}'");
                }
                partner.Stop();
            }
            Console.WriteLine("[example] done");
            return 0;
        }

        // ---- The test bridge -------------------------------------------------------------------

        private static int Bridge(string[] args)
        {
            string name = args.SkipWhile(a => a != "--test").Skip(1).FirstOrDefault();
            if (name == null) return Fail("--test needs a name");
            string steamDir = StandInGame.UseOwnSteamDir("soulstonecoop-example-steam-");
            var log = new LogWatch();
            Who = "bridge";
            Boot("BepInEx", CharactersType.Minotaur);
            Console.WriteLine("[example] bridge: starting the partner, which hosts (--host)");
            using var partner = ExampleProcess.Start("partner", steamDir, "--lineb-partner", "--host", "--name", "Partner",
                "+steamstub_user", "76561198000000888", "+steamstub_name", "Partner");
            if (!partner.WaitFor("Hosting on port 7777", 30f)) return Fail("the partner is not hosting");
            if (!Press("Join")) return Fail("no Join button on the Co-op tab");
            if (!log.Wait("Welcome", 10f)) return Fail("not let in");
            StandInGame.RunFor(1f);

            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "soulstone-uitest", name);
            string request = Path.Combine(dir, "request.txt"), reply = Path.Combine(dir, "reply.txt");
            if (!StandInGame.RunUntil(() => File.Exists(Path.Combine(dir, "ready.txt")), 5f)) return Fail("no bridge folder " + dir);
            File.Delete(reply);
            Console.WriteLine($"[example] bridge: 'state' written to {request}");
            File.WriteAllText(request, "state");
            if (!StandInGame.RunUntil(() => File.Exists(reply), 5f)) return Fail("no reply");
            Console.WriteLine($"[example] bridge: {reply}: {File.ReadAllText(reply)}");
            partner.Stop();
            Console.WriteLine("[example] done");
            return 0;
        }

        // ---- The partner -----------------------------------------------------------------------

        private static int Partner()
        {
            Who = "partner";
            Boot("BepInEx-partner", CharactersType.Elementalist);
            Console.WriteLine("[example] partner: main menu");
            var commands = ExampleProcess.Commands();
            Vector3? walkTo = null;
            var limit = System.Diagnostics.Stopwatch.StartNew();
            while (limit.Elapsed.TotalSeconds < 180)
            {
                StandInGame.PacedFrame();
                // The host's run start loaded the map here: the game starts its match in it.
                if (!GameManagerUtil.HasGameManager && SceneManager.GetActiveScene().name == StandInGame.MapId)
                {
                    Console.WriteLine("[example] partner: the map is loaded; the game starts its match (P1 has Fireball in the skill bar)");
                    StartMatch();
                    StandInGame.GiveSkills(GameManagerUtil.PlayerEntity, "Fireball");
                }
                var me = GameManagerUtil.PlayerEntity;
                if (walkTo is Vector3 to && me != null)
                {
                    me.transform.position = Vector3.MoveTowards(me.transform.position, to, 6f * Time.deltaTime);
                    if (me.transform.position == to) walkTo = null;
                }
                while (commands.TryTake(out var command))
                {
                    var parts = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0) continue;
                    if (parts[0] == "quit") return 0;
                    if (parts[0] == "walk")
                        walkTo = new Vector3(float.Parse(parts[1], CultureInfo.InvariantCulture), 0f, float.Parse(parts[2], CultureInfo.InvariantCulture));
                    if (parts[0] == "sight") Console.WriteLine("[example] partner: " + Sight());
                    if (parts[0] == "cast" && me != null)
                    {
                        var skill = me._playerSkillSlots.Slots[0];
                        Console.WriteLine($"[example] partner: P1 casts {skill.SkillName}");
                        me._skillCaster.CastSkillAtTarget(skill, null);
                    }
                }
            }
            return 0;
        }

        private static int Fail(string why)
        {
            Console.WriteLine($"[example] {Who}: failed: {why}");
            return 1;
        }
    }
}
