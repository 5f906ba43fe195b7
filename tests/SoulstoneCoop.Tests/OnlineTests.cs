// Online play (Online/): two Steam users of this machine on the native stand-in, this test process
// and a peer process (OnlinePeer), each with the plug-in loaded through Plugin.Load.
using System;
using System.Linq;
using Example;
using SoulstoneCoop.Online;
using System.Globalization;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Each test here drives this process as the host and, in most tests, one OnlinePeer process as
    /// a guest; state lines from the peer are read back with OnlineGame.Value.
    /// </summary>
    public class OnlineTests : IDisposable
    {
        /// <summary>
        /// The current test's guest process, or null if the test never started one; Dispose shuts
        /// it down.
        /// </summary>
        private OnlinePeer _guest;
        private readonly Action _restore;

        public OnlineTests()
        {
            Host.Load();
            // Keep is called after Load; the action it returns is stored so Dispose can put back
            // what it saved once the test is torn down.
            _restore = OnlineGame.Keep();
        }

        public void Dispose()
        {
            // The peer is shut down first, then this process leaves the room and goes back to the
            // menu, and the saved state is put back last, after everything the teardown changed.
            _guest?.Dispose();
            OnlineSession.Leave();
            Host.MainMenu();
            _restore();
        }

        /// <summary>This process hosts: the title screen's Co-op screen, Y makes the room.</summary>
        private static ulong HostRoom()
        {
            Host.MainMenu();
            OnlineGame.StartSteam();
            // The host always plays Minotaur, so a guest who asks for Minotaur collides with the
            // host's hero.
            OnlineGame.ChooseHero(CharactersType.Minotaur);
            OnlineGame.Menu();
            StandInGame.OpenCoopScreen();
            StandInGame.Press(Host.Pads[0].buttonNorth);
            // Making the room goes through Steam, so this waits up to 10 s until this process is
            // in a lobby and is its host; the lobby id is returned for the guest to follow.
            Assert.True(OnlineGame.Until(() => OnlineSession.InLobby && OnlineSession.IsHost, 10f), "no room made");
            return OnlineSession.Lobby;
        }

        /// <summary>A guest follows the invite into the room.</summary>
        private OnlinePeer GuestEnters(ulong lobby, CharactersType hero = OnlineGame.GuestHero)
        {
            // _guest is set before any wait, so Dispose still shuts the peer down if the
            // assertions below fail.
            _guest = new OnlinePeer(lobby, hero);
            // If the peer never reports it is in as a guest, the failure message carries its last
            // 30 output lines.
            Assert.True(_guest.WaitFor("as guest", 30f) != null, "the guest never entered: " + string.Join("\n", _guest.Lines.TakeLast(30)));
            // The host has to see two members, with the second one showing the hero the guest
            // asked for.
            Assert.True(OnlineGame.Until(() => OnlineSession.Members.Count == 2 && OnlineSession.Members[1].Hero == hero.ToString(), 10f),
                "the host never saw the guest with their hero");
            return _guest;
        }

        /// <summary>A guest follows the invite into the room and says it is ready.</summary>
        private OnlinePeer GuestJoins(ulong lobby)
        {
            GuestEnters(lobby);
            _guest.Do("ready");
            // AllReady turns true only once the host has seen the guest's ready.
            Assert.True(OnlineGame.Until(() => OnlineSession.AllReady, 10f), "the guest never became ready");
            return _guest;
        }

        /// <summary>The host's Fight, its map page's scene change, and the game's match start.</summary>
        private static void HostStarts()
        {
            // The steps follow the game's own order: Fight, the map page's scene change after 0.5
            // s, the map data, the match start, then the match data.
            OnlineGame.Fight.OnFightPressed();
            MainUIManager.Instance.ChangeScene(StandInGame.MapId, 0.5f);
            OnlineGame.MapData();
            StandInGame.StartMatch();
            OnlineGame.MatchData();
        }

        /// <summary>A room with a guest, and the match both started; returns the host's P1.</summary>
        private Entity MatchTogether()
        {
            GuestJoins(HostRoom());
            HostStarts();
            // Both the match start and the guest's hero, P2, have to appear on the host before the
            // guest side is checked.
            Assert.True(OnlineGame.Until(() => NetStart.Started && Host.Player(2) != null, 20f), "the match never started on the host");
            // StateWhen polls the peer's state until its match has started and it lists Player2,
            // so both PCs are in the match when the method returns.
            var state = _guest.StateWhen(s => OnlineGame.Value(s, "started") == "True" && OnlineGame.Value(s, "players").Contains("Player2"));
            Assert.Equal("True", OnlineGame.Value(state, "started"));
            return Host.Player(1);
        }

        /// <summary>
        /// Reads one key of the lobby's metadata through Steam's matchmaking interface and converts
        /// the UTF-8 result to a string.
        /// </summary>
        private static string LobbyValue(ulong lobby, string key) =>
            Steam.SteamNative.FromUtf8(Steam.SteamNative.SteamAPI_ISteamMatchmaking_GetLobbyData(Steam.SteamNative.SteamAPI_SteamMatchmaking_v009(), lobby, key));

        private static Vector3 Position(string state, string key, int index)
        {
            var v = OnlineGame.Value(state, key).Split('|')[index];
            if (v.Contains('@')) v = v.Substring(v.IndexOf('@') + 1);
            var f = v.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(f[0], f[1], f[2]);
        }

        /// <summary>
        /// Takes one '|'-separated entry of a state value and parses it with the invariant culture,
        /// so "70|100" at index 0 gives 70.
        /// </summary>
        private static float Number(string state, string key, int index = 0) =>
            float.Parse(OnlineGame.Value(state, key).Split('|')[index], CultureInfo.InvariantCulture);

        [Fact]
        public void TwoProcessesFormARoomStartTheMatchAndTheGuestsHeroAppearsOnTheHost()
        {
            ulong lobby = HostRoom();
            Assert.True(Host.Logged($"in lobby {lobby} as host"));
            // The lobby's "soulstonecoop" key carries the mod version the host put in the room.
            Assert.Equal("1.6.0", LobbyValue(lobby, "soulstonecoop"));

            GuestJoins(lobby);
            Assert.True(Host.Logged($"{_guest.Name} joined."));
            Assert.True(Host.Logged($"hello from {_guest.Name}: mod 1.6.0."));

            HostStarts();
            // The host's match waits until the guest's is up too, then runs (the clock going again).
            Assert.True(Host.Logged("host's match is up: waiting for the guests."));
            Assert.True(OnlineGame.Until(() => NetStart.Started, 20f), "the match never started on the host");
            Assert.True(Host.Logged($"{_guest.Name}'s match is up."));
            Assert.True(Host.Logged("match runs (every guest is up"));
            // A time scale of 1 on both PCs shows the match is running and no longer held.
            Assert.Equal(1f, Time.timeScale);
            var guest = _guest.StateWhen(s => OnlineGame.Value(s, "started") == "True");
            Assert.Equal("True", OnlineGame.Value(guest, "started"));
            Assert.Equal("1", OnlineGame.Value(guest, "timescale"));

            Assert.True(OnlineGame.Until(() => Host.Player(2) != null, 5f), "no hero for the guest on the host");
            Assert.True(Host.Logged($"P2 = online guest {_guest.Name} ({OnlineGame.GuestHero})"));
            Assert.True(Host.Logged($"P2 created as {OnlineGame.GuestHero}."));
        }

        [Fact]
        public void TheGuestsHeroIsBuiltWithTheGuestsOwnTreeAndRunesOnTheHost()
        {
            MatchTogether();

            Assert.True(Host.Logged($"{_guest.Name}'s hero build received: {OnlineGame.GuestHero}, 2 tree item(s), 1 rune(s)"));
            Assert.True(Host.Logged($"{_guest.Name}'s hero ({OnlineGame.GuestHero}) built with their own skill tree (2 item(s)) and runes (1)."));
            // This save's own tree is back after the build.
            Assert.Equal(0, Global.PlayerProfile.SkillTree.GetCount());
        }

        [Fact]
        public void HeroesMoveOnTheOtherPC()
        {
            var p1 = MatchTogether();

            // In the guest's players list, index 1 is the host's P1, so moving P1 to (12, 0, 4)
            // must show up there within half a unit.
            p1.transform.position = new Vector3(12f, 0f, 4f);
            var state = _guest.StateWhen(s => (Position(s, "players", 1) - new Vector3(12f, 0f, 4f)).magnitude < 0.5f);
            Assert.True((Position(state, "players", 1) - new Vector3(12f, 0f, 4f)).magnitude < 0.5f, state);

            // "walk -6 2" sends the guest's hero to x -6, z 2, which is (-6, 0, 2) on the host.
            _guest.Do("walk -6 2");
            Assert.True(OnlineGame.Until(() => (Host.Player(2).transform.position - new Vector3(-6f, 0f, 2f)).magnitude < 0.5f, 10f),
                "the guest's hero stayed at " + Host.Player(2).transform.position);
        }

        [Fact]
        public void AGuestWhoStopsStaysWhereTheyStoppedOnBothPCs()
        {
            MatchTogether();
            var stop = new Vector3(-6f, 0f, 2f);

            _guest.Do("walk -6 2");
            // The guest first has to reach the exact stop; 10 more seconds then show that neither
            // PC moves its hero away from the stop afterwards.
            var state = _guest.StateWhen(s => Position(s, "players", 0) == stop);
            OnlineGame.Run(10f);

            state = _guest.State();
            Assert.True((Position(state, "players", 0) - stop).magnitude < 0.5f, state);
            Assert.True((Host.Player(2).transform.position - stop).magnitude < 0.5f, "on the host at " + Host.Player(2).transform.position);
        }

        [Fact]
        public void AGuestsPauseMenuHoldsTheHostsMatch()
        {
            MatchTogether();

            // "pause 1" opens the guest's pause menu, which should bring the host's time scale to
            // 0; "pause 0" closes it again.
            _guest.Do("pause 1");
            Assert.True(OnlineGame.Until(() => Host.Logged($"match held: {_guest.Name} (menu)."), 10f));
            Assert.Equal(0f, Time.timeScale);

            _guest.Do("pause 0");
            Assert.True(OnlineGame.Until(() => Host.Logged("match runs again."), 10f));
        }

        [Fact]
        public void AGuestsPickIsGivenToTheirHeroOnTheHost()
        {
            MatchTogether();
            // The pick can only be given if the P2 copy's power-up data holds Fireball, so the
            // test adds it to the host's copy first.
            CoopLevelUp.PowerUpDataOf(Host.Player(2)).CommonPowerUps.Add(new PowerUpData { Id = "Fireball" });

            _guest.Do("pick Fireball");

            Assert.True(OnlineGame.Until(() => Host.Logged($"{_guest.Name} picked 'Fireball': given to their hero here"), 10f));
        }

        [Fact]
        public void TheHostsExperienceAndLevelsGoToTheGuest()
        {
            var p1 = MatchTogether();

            // Experience picked up by P1 reaches the guest's counter: 4 picked up here shows as
            // "4" there.
            StandInGame.PickUpXp(p1, 4f);
            var state = _guest.StateWhen(s => OnlineGame.Value(s, "xp") == "4");
            Assert.Equal("4", OnlineGame.Value(state, "xp"));

            // The guest's own pickups give nothing: its experience is the host's.
            _guest.Do("xp 3");
            // Half a second gives the guest's own pickup time to act, so the unchanged "4" shows
            // it was ignored.
            OnlineGame.Run(0.5f);
            Assert.Equal("4", OnlineGame.Value(_guest.State(), "xp"));

            // Level 2 is P1's pick, level 3 the guest's: handed to the guest's level-up queue.
            StandInGame.PickUpXp(p1, 6f);
            OnlineGame.Run(0.5f);
            // The total goes 4, then 10, then 30; the guest ends at level 3 with one pick request
            // waiting in its queue.
            StandInGame.PickUpXp(p1, 20f);
            state = _guest.StateWhen(s => OnlineGame.Value(s, "requests") == "1");
            Assert.Equal("3", OnlineGame.Value(state, "level"));
            Assert.Equal("1", OnlineGame.Value(state, "requests"));
            Assert.True(_guest.Saw("the host gave me level 3: my pick."));
        }

        /// <summary>Where the host's live enemies stand, in the form of the peer's state, sorted.</summary>
        private static string HostEnemies() => Sorted(string.Join("|", StandInGame.Enemies().Where(e => !e._health.HasBeenKilled)
            .Select(e => string.Join(",", new[] { e.transform.position.x, e.transform.position.y, e.transform.position.z }
                .Select(f => f.ToString("0.##", CultureInfo.InvariantCulture))))));

        /// <summary>
        /// Both lists are sorted before they are compared, so the order in which either PC lists
        /// its enemies does not matter.
        /// </summary>
        private static string Sorted(string list) => string.Join("|", list.Split('|').OrderBy(x => x));

        [Fact]
        public void TheHostsEnemiesAreCopiedOnTheGuest()
        {
            MatchTogether();

            var enemy = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 12f));
            var state = _guest.StateWhen(s => Sorted(OnlineGame.Value(s, "enemyat")) == HostEnemies());
            Assert.Equal(HostEnemies(), Sorted(OnlineGame.Value(state, "enemyat")));

            enemy.transform.position = new Vector3(5f, 0f, 12f);
            // After the move to (5, 0, 12), the guest's copy has to follow it.
            state = _guest.StateWhen(s => Sorted(OnlineGame.Value(s, "enemyat")) == HostEnemies());
            Assert.Equal(HostEnemies(), Sorted(OnlineGame.Value(state, "enemyat")));

            // The guest's hit lands on the host's enemy (as a hit of the guest's hero: the co-op
            // toughness takes its share of it).
            _guest.Do("hitenemy 30");
            // Only a drop below 100 is checked, because the co-op toughness changes how much of
            // the 30 lands.
            Assert.True(OnlineGame.Until(() => enemy._health.CurrentHealth < 100f, 10f), "the enemy has " + enemy._health.CurrentHealth);

            // P1 kills every enemy with 100 damage each, and the guest's enemy count has to fall
            // to 0.
            foreach (var e in StandInGame.Enemies()) StandInGame.Hit(Host.Player(1), e, 100f);
            state = _guest.StateWhen(s => OnlineGame.Value(s, "enemies") == "0");
            Assert.Equal("0", OnlineGame.Value(state, "enemies"));
        }

        [Fact]
        public void TheHostsObjectivesAreCountedOnTheGuest()
        {
            MatchTogether();
            var gm = GameManagerUtil.GameData.SurvivorsGameManager;

            gm.ProgressObjectives[0].Current = 37;
            gm.MainObjective.Current = 4;

            var p = gm.ProgressObjectives;
            // The guest's objectives read "current/total" for each progress objective, then
            // "main:current/total": 37 and the main's 4 are set here, and the second objective
            // stays at 0.
            string Hosts() => $"37/{p[0].Total}|0/{p[1].Total}|main:4/{gm.MainObjective.Total}";
            var state = _guest.StateWhen(s => OnlineGame.Value(s, "objectives") == Hosts());
            Assert.Equal(Hosts(), OnlineGame.Value(state, "objectives"));
        }

        [Fact]
        public void TheHostsMasteryWinCompletesTheGuestsObjective()
        {
            MatchTogether();
            _guest.Do("mastery");
            var mastery = OnlineGame.MasteryMatch();
            // The boss spawn is marked finished before the main objective is filled, so the host
            // counts it as a Mastery win.
            mastery._bossSpawnFinished = true;

            mastery.MainObjective.Current = 1;          // its boss is down: the progress is full

            Assert.NotNull(_guest.WaitFor("the host won the Mastery: objective 'KillTheMaster' completed here too"));
        }

        [Fact]
        public void TheGuestsHeroCopyDealsNoDamageOnTheHost()
        {
            MatchTogether();
            var enemy = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 12f));

            // Hit returns the damage actually dealt: 0 from the guest's hero copy, so the enemy
            // keeps its 100.
            Assert.Equal(0f, StandInGame.Hit(Host.Player(2), enemy, 40f));
            Assert.Equal(100f, enemy._health.CurrentHealth);
            Assert.True(Host.Logged("other PCs' heroes: 1 local hits dropped (40 damage"));
        }

        [Fact]
        public void HitsOnTheGuestsHeroReachTheGuest()
        {
            MatchTogether();
            var enemy = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 12f));

            StandInGame.Hit(enemy, Host.Player(2), 30f);

            // A 30-point hit on P2 reaches the guest's own hero: 100 - 30 = 70.
            var state = _guest.StateWhen(s => Number(s, "hp", 0) == 70f);
            Assert.Equal(70f, Number(state, "hp", 0));
        }

        [Fact]
        public void AGuestPickingACardAloneKeepsPlayingAndTheirHeroTakesNoHitsOnTheHost()
        {
            MatchTogether();
            var enemy = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 12f));

            _guest.Do("levelup 1");
            Assert.NotNull(_guest.WaitFor("picking a card while the others play: match keeps running, my hero is shielded."));
            // The guest's time scale stays 1 while it picks, so the match is not held for it.
            Assert.Equal("1", OnlineGame.Value(_guest.State(), "timescale"));
            OnlineGame.Run(1f);

            // While the guest picks, the hit on its copy is blocked (0 damage), and a second later
            // its own health is still 100.
            Assert.Equal(0f, StandInGame.Hit(enemy, Host.Player(2), 30f));
            Assert.True(Host.Logged($"{_guest.Name} is picking a card: hit blocked (1 so far)."));
            OnlineGame.Run(0.5f);
            Assert.Equal(100f, Number(_guest.State(), "hp", 0));
        }

        [Fact]
        public void TheHostsCrystalsAreReplayedOnTheGuestAndTheGuestsOwnGiveNothing()
        {
            var p1 = MatchTogether();

            _guest.Do("loot 7 4");
            // The guest's own loot of 7 and 4 adds nothing: its counter stays "0:0".
            Assert.Equal("0:0", OnlineGame.Value(_guest.State(), "loot"));

            LootUtil.ProcessLoot(5, 0f, new PlayerProfileCurrencies { MinorSoulstones = 2 },
                new Il2CppSystem.Collections.Generic.List<ItemDropRuntimeData>(), new Il2CppSystem.Collections.Generic.List<PowerUpRequest>(),
                p1.transform.position, false, 1);
            // The host's loot of 5 and two minor soulstones is replayed on the guest as "5:2".
            var state = _guest.StateWhen(s => OnlineGame.Value(s, "loot") == "5:2");
            Assert.Equal("5:2", OnlineGame.Value(state, "loot"));
        }

        [Fact]
        public void AGuestsPortalIsTakenByTheHost()
        {
            MatchTogether();

            _guest.Do("portal endless");

            Assert.True(OnlineGame.Until(() => Host.Logged($"{_guest.Name} went into a portal (1): everyone goes."), 10f));
        }

        [Fact]
        public void TheHostsBossPhaseTransitionPlaysOnTheGuestsCopy()
        {
            MatchTogether();
            var boss = OnlineGame.SpawnBoss(new Vector3(0f, 0f, 20f));
            // The boss's copy has to exist on the guest before the transition starts, or there
            // would be nothing there to play it on.
            _guest.StateWhen(s => Sorted(OnlineGame.Value(s, "enemyat")) == HostEnemies());

            boss.GetComponentsInChildren<PhaseTransition>(true)[1].StartAction();

            Assert.True(Host.Logged("transition 1 ('Fury') starts: sent to the guests."));
            Assert.NotNull(_guest.WaitFor("host's transition 1 ('Fury') started here."));
        }

        [Fact]
        public void AGuestWhoGoesHomeLeavesTheRoomAndComesBackAsTheSameHero()
        {
            MatchTogether();
            ulong lobby = OnlineSession.Lobby;
            var hero = Host.Player(2);
            // The game's health bar over the guest's hero.
            var panel = new GameObject("WorldSpaceHealthBars").AddComponent<WorldSpaceOverheadHealthBarPanelManager>();
            GameManagerUtil.GameplayUIManager.WorldSpaceHealthBarPanel = panel;
            WorldSpaceOverheadHealthBarPanelManager.RequestHealthBar(hero.transform, Vector3.up, hero.Health, hero.AbnormalStatus, hero.BuffStatus, hero.Ragdoll, hero.Stunnable, Team.Player, false);
            var bar = panel.ActiveItems[0];
            bar.Alpha = 1f;
            OnlineGame.Run(2.5f);   // the guest's state reaches the host

            _guest.Do("portal home");
            Assert.True(OnlineGame.Until(() => Host.Logged($"{_guest.Name} left the match: their hero is out of the match; 1 hero(es) left."), 10f));
            Assert.True(Host.Logged("[HUD] Player2's overhead bar dropped"));
            // On leaving, the bar's alpha drops to 0 and the hero object is turned off, not
            // destroyed.
            Assert.Equal(0f, bar.Alpha);
            Assert.False(hero.gameObject.activeSelf);
            Assert.NotNull(_guest.WaitFor($"left lobby {lobby}."));

            // The same player starts the game again from the invite and presses Fight.
            var first = _guest;
            // The first peer is shut down before a new one starts from it and follows the same
            // lobby.
            first.Dispose();
            _guest = new OnlinePeer(lobby, OnlineGame.GuestHero, first);
            Assert.NotNull(_guest.WaitFor("as guest", 30f));
            Assert.NotNull(_guest.WaitFor("the host's match is on ('StandInMap')"));
            _guest.Do("fight");

            Assert.True(OnlineGame.Until(() => Host.Logged($"{_guest.Name} came back: their hero is back in the match"), 20f));
            // The host reuses the same hero object for the returning guest, so its bar comes back
            // to alpha 1.
            Assert.Same(hero, Host.Player(2));
            Assert.True(hero.gameObject.activeSelf);
            Assert.Equal(1f, bar.Alpha);
        }

        [Fact]
        public void AGuestSilentForAMinuteLeavesTheMatch()
        {
            MatchTogether();

            _guest.Tell("freeze 30");
            OnlineGame.Run(0.5f);
            // 61 seconds of this PC's time is just over the 60 s limit; by then only P1 is left.
            Host.Seconds(61f);   // this PC's minute, while the guest says nothing

            Assert.True(Host.Logged($"{_guest.Name} silent for 60 s: their hero is out of the match; 1 hero(es) left."));
            Assert.Single(Host.Players());
        }

        [Fact]
        public void TheHostsFightWaitsUntilTheGuestIsReady()
        {
            GuestEnters(HostRoom());

            OnlineGame.Fight.OnFightPressed();
            Assert.True(Host.Logged("Fight held: waiting for every guest to be ready (goes on by itself)."));
            // With the guest not ready, the Fight press is held and FightPressed stays false until
            // the guest's ready lets it go on.
            Assert.False(OnlineGame.Fight.FightPressed);

            _guest.Do("ready");
            Assert.True(OnlineGame.Until(() => OnlineGame.Fight.FightPressed, 10f));
            Assert.True(Host.Logged("everyone is ready now: the host's Fight goes on."));
        }

        [Fact]
        public void AGuestCantTakeTheHostsHero()
        {
            // The guest asks for Minotaur, the host's hero from HostRoom.
            GuestEnters(HostRoom(), CharactersType.Minotaur);
            OnlineGame.Run(1f);   // the host's hero is published

            _guest.Do("fight");

            Assert.True(_guest.Saw($"Hero refused: Minotaur is already {OnlineSession.Name(OnlineSession.MyId)}'s."));
            // A refused hero leaves the guest not ready.
            Assert.Equal("False", OnlineGame.Value(_guest.State(), "ready"));
        }

        [Fact]
        public void TheHostsFightIsHeldWhileTheModVersionsDiffer()
        {
            GuestEnters(HostRoom());
            _guest.Do("ready");
            // 1.5.0 differs from the host's 1.6.0, which sets VersionMismatch; the Fight is then
            // held even though the guest is ready.
            _guest.Do("version 1.5.0");
            Assert.True(OnlineGame.Until(() => OnlineSession.VersionMismatch, 10f));

            OnlineGame.Fight.OnFightPressed();

            Assert.True(Host.Logged("Fight held: the players' mod versions differ."));
            Assert.False(OnlineGame.Fight.FightPressed);
        }

        [Fact]
        public void MessagesFromOutsideTheRoomAreRefused()
        {
            HostRoom();
            // This peer is started with lobby 0, so it is never in the host's room.
            _guest = new OnlinePeer(0);
            _guest.WaitFor("[peer] 0 up", 30f);

            // A pause report, from a user who is not in the room.
            _guest.Do($"send {OnlineSession.MyId} 100101{BitConverter.ToString(BitConverter.GetBytes(_guest.Id)).Replace("-", "")}02");

            Assert.True(OnlineGame.Until(() => Host.Logged($"P2P session request from {_guest.Name}: ignored (not in our lobby)."), 10f));
        }

        [Fact]
        public void TheHostInvitesAFriendThroughSteamsOverlay()
        {
            ulong lobby = HostRoom();
            // The first north press made the room; after a short wait, a second press in the room
            // opens Steam's invite window.
            OnlineGame.Run(0.3f);

            StandInGame.Press(Host.Pads[0].buttonNorth);

            Assert.True(Host.Logged("Steam's invite window opened."));
            // The invite call is read back from overlay.log in the Steam folder: the host's id,
            // the call and the lobby id.
            var overlay = System.IO.File.ReadAllText(System.IO.Path.Combine(OnlineGame.SteamDir, "overlay.log"));
            Assert.Contains($"{OnlineSession.MyId} ActivateGameOverlayInviteDialog {lobby}", overlay);
        }

        [Fact]
        public void AGuestClosingTheGameLeavesTheRoomFirst()
        {
            GuestEnters(HostRoom());

            _guest.Do("closegame");

            Assert.True(_guest.Saw("game closing: leaving the room first."));
            Assert.True(OnlineGame.Until(() => Host.Logged($"{_guest.Name} left."), 10f));
            // Leaving the room first means the host's member list is back to one.
            Assert.Single(OnlineSession.Members);
        }

        [Fact]
        public void AGuestComingInDuringTheHostsMatchGetsAHeroThere()
        {
            HostRoom();
            OnlineGame.Fight.OnFightPressed();
            // With nobody else in the room, the Fight goes on at once and the match starts.
            Assert.True(Host.Logged("alone in the room: the match starts, friends can still come in."));
            HostStarts();
            Assert.True(NetStart.Started);

            GuestEnters(OnlineSession.Lobby);
            // A guest entering mid-match is told the host's match is on, and its fight creates P2
            // on the host.
            Assert.NotNull(_guest.WaitFor("the host's match is on ('StandInMap')"));
            _guest.Do("fight");

            Assert.True(OnlineGame.Until(() => Host.Player(2) != null, 20f), "no hero for the guest on the host");
            Assert.True(Host.Logged($"{_guest.Name} joined the match ({OnlineGame.GuestHero}); host's level 1 sent."));
            Assert.True(Host.Logged($"P2 created as {OnlineGame.GuestHero}."));
        }

        [Fact]
        public void AHostsTaskActivatedWhileItsCopyLoadsIsActivatedOnTheGuest()
        {
            MatchTogether();

            var task = StandInGame.StartTask();
            // The task is activated straight away, while the guest is still making its copy, so
            // the activation has to reach the guest after the copy is made.
            task.OnTriggerInteracted();                 // the host's hero is on its altar at once

            Assert.NotNull(_guest.WaitFor("[Tasks] host's task #1 'EliteAltar(Clone)' made here"));
            Assert.NotNull(_guest.WaitFor("[Tasks] host's task #1 activated: its barrier here on."));
        }

        [Fact]
        public void TheHostsEliteAltarScoreReachesTheGuestsCopy()
        {
            MatchTogether();
            var task = (MapKillElitesInAreaTask)StandInGame.StartTask();
            task.OnTriggerInteracted();                 // its barrier rises: five elites to kill
            Assert.NotNull(_guest.WaitFor("activated: its barrier here on."));

            // Two of the five elites killed shows on the guest as "score 2/5".
            task._eliminationObjective.Current = 2;     // two of them killed

            Assert.NotNull(_guest.WaitFor("score 2/5: kept here."));
        }

        [Fact]
        public void AfterTheHostEntersTheBossRoomTheGuestsHeroStaysInTheArenaOnBothPCs()
        {
            MatchTogether();
            var arena = new Vector3(40f, 0f, 40f);
            var map = new GameObject("CrusadeGameManager").AddComponent<CrusadeGameManager>();
            // The gate is at (40, 40), and the guest is given the same gate with "crusadegate 40
            // 40".
            var gate = StandInGame.CrusadeGate(arena);
            _guest.Do("crusadegate 40 40");

            var copy = Host.Player(2);
            var start = copy.transform.position;

            // Marking the boss room trigger as no longer interactable and running UpdateAll is how
            // the host's hero counts as having gone in.
            gate.BossRoomTrigger.State = InteractableTriggerState.NotInteractable;   // the host's hero went in
            map.UpdateAll();
            float farthest = 0f;                        // how far from where it stood the guest's hero went here
            // The predicate can never be true, so Until samples for the full 6 s and records the
            // farthest the P2 copy got from where it started.
            OnlineGame.Until(() => (farthest = Mathf.Max(farthest, (copy.transform.position - start).magnitude)) < 0f, 6f);

            Assert.True(_guest.Saw("[Crusade] host's boss room: 1 hero(es) of this PC moved into the arena (40,40)."));
            // The copy may not wander farther than the straight way to the arena plus one unit,
            // and it ends within one unit of the arena on both PCs.
            Assert.True(farthest < (arena - start).magnitude + 1f, $"the guest's hero went {farthest:0} m on the host");
            var state = _guest.State();
            Assert.True((Position(state, "players", 0) - arena).magnitude < 1f, state);
            Assert.True((Host.Player(2).transform.position - arena).magnitude < 1f, "on the host at " + Host.Player(2).transform.position);
        }

        [Fact]
        public void WhenTheHostLeavesTheMatchTheGuestTakesTheRoomOver()
        {
            MatchTogether();

            // The host goes home through the map's portal.
            GameManagerUtil.GameData.SurvivorsGameManager.OnPlayerEnterPortal();

            // Going home through the portal takes the host out of the lobby; the guest takes the
            // room over and reports itself as host.
            Assert.False(OnlineSession.InLobby);
            Assert.NotNull(_guest.WaitFor("the host left: taking over"));
            Assert.NotNull(_guest.WaitFor("I am the host now: own spawning back on, the room says the match is on."));
            Assert.Equal("True", OnlineGame.Value(_guest.State(), "host"));
        }

        [Fact]
        public void AGuestGoingDownFallsOnTheHostToo()
        {
            MatchTogether();

            _guest.Do("hurt 500");

            Assert.True(OnlineGame.Until(() => Host.Logged($"{_guest.Name} is down: their hero falls here too."), 10f));
            // The guest's 500 damage takes it down, and its copy on the host is killed too.
            Assert.True(Host.Player(2)._health.HasBeenKilled);
        }

        [Fact]
        public void GuestsDontChooseTheCrusadeMap()
        {
            GuestEnters(HostRoom());

            // Do returns the peer's reply; for a guest, the crusade map stays closed.
            Assert.Equal("done open=False", _guest.Do("crusade"));
        }

        [Fact]
        public void NoHeroIsBoughtInARoom()
        {
            var profile = Global.PlayerProfile;
            var unlocked = profile.UnlockedCharacters;
            try
            {
                profile.UnlockedCharacters = new PlayerProfileUnlockedCharacters();
                // Only Minotaur is unlocked, so Elementalist is a locked hero.
                profile.UnlockedCharacters.AddUnlockedCharacter(CharactersType.Minotaur);
                HostRoom();
                var page = new GameObject("CharacterScreen").AddComponent<CharacterScreenPanel>();
                page.CurrentlyInspectedCharacterId = CharactersType.Elementalist;
                page.SelectPressed = true;

                page.OnUpdate();

                // In a room, the select press on a locked hero is cleared instead of buying it.
                Assert.False(page.SelectPressed);
                Assert.True(Host.Logged("select pressed on the locked hero Elementalist in a room: not unlocked."));
            }
            finally { profile.UnlockedCharacters = unlocked; }
        }

        [Fact]
        public void NothingOfALockedMapIsSavedButItsMaterials()
        {
            var achievements = Global.AchievementCollection;
            try
            {
                Host.Match(1);
                var key = ScriptableObject.CreateInstance<AchievementDefinitionSO>();
                key.Id = "KeyQuest";
                key.RewardType = AchievementRewardType.ReplayMap;
                // The achievement's ReplayMap reward is this map, so the map counts as locked
                // behind KeyQuest.
                key.RewardId = StandInGame.MapId;
                Global.AchievementCollection = ScriptableObject.CreateInstance<AchievementCollectionSO>();
                Global.AchievementCollection.Achievements.Add(key);
                var stats = new GameStats { BossesKilled = 2 };
                // SavedMapProgress is cleared first, so the null checked below shows nothing was
                // saved in this test.
                GameManagerUtil.SavedMapProgress = null;

                GameManagerUtil.SaveSurvivorsMapProgressToPlayerProfile(0.5f);
                GameManagerUtil.SaveFinalGameStats(stats);

                // The map's progress is not saved; the run's totals are, without its boss kills.
                Assert.Null(GameManagerUtil.SavedMapProgress);
                Assert.True(Host.Logged($"map progress on '{StandInGame.MapId}': needs KeyQuest, locked: not saved"));
                Assert.Equal(0, GameManagerUtil.SavedBossesKilled);
                // The saved boss kills are 0, while the GameStats passed in still holds its 2.
                Assert.Equal(2, stats.BossesKilled);
            }
            finally { Global.AchievementCollection = achievements; }
        }

        [Fact]
        public void TheHostSkippingACutsceneSkipsItOnTheGuest()
        {
            MatchTogether();
            _guest.Do("cutscene");
            // HasReference is set before the skip, so there is a timeline to skip.
            TimelineController.HasReference = true;

            TimelineController.SkipTimeline();

            Assert.True(Host.Logged("[Cutscene] skipped here: sent to the other PCs."));
            var state = _guest.StateWhen(s => OnlineGame.Value(s, "cutscene") == "False");
            Assert.Equal("False", OnlineGame.Value(state, "cutscene"));
        }

        [Fact]
        public void TheGuestsMapProgressCountsTheHostsDifficulty()
        {
            MatchTogether();
            foreach (var affix in new[] { "Haste", "Frenzy", "Plague" }) GameManagerUtil.AffixGameplayData.SelectedAffixes.Add(affix);
            // Five and a half seconds cover one 5 s difficulty report from the host with three
            // affixes picked.
            OnlineGame.Run(5.5f);   // the host tells its difficulty every 5 s

            _guest.Do("savemap 1");

            // The expected percents use P0 with the current culture, the same way the peer formats
            // them.
            Assert.True(_guest.Saw($"map progress on '{StandInGame.MapId}', tier 0: {0f:P0} -> {0.75f:P0} (host's difficulty 3 of 4)."));
        }

        [Fact]
        public void TheGuestsCrusadeUsesTheHostsSigil()
        {
            MatchTogether();
            // The host sets sigil tier 3 and stat 7, which is put into the room.
            ScriptableObject.CreateInstance<CrusadeConfigSO>().SetAffixDifficultyStats((SigilDifficultyTierType)3, 7);
            Assert.True(Host.Logged("put in the room."));

            // The guest asks for 1 and 2 but gets the host's 3,7.
            Assert.Equal("done sigil=3,7", _guest.Do("sigil 1 2"));
        }

        [Fact]
        public void AGuestsTransformationIsShownOnTheirHeroOnTheHost()
        {
            MatchTogether();
            // The copy of the guest's hero carries the same unique skill.
            Host.Player(2).gameObject.AddComponent<SiegeExpertComponent>();

            _guest.Do("transform");

            // The guest sends its transformation, and the host shows it on the copy, which carries
            // the same component.
            Assert.True(_guest.Saw("my hero's unique skill transformation ON: sent."));
            Assert.True(OnlineGame.Until(() => Host.Logged($"{_guest.Name}'s transformation ON: Siege Expert."), 10f));
        }

        [Fact]
        public void TheHostsGuardedRewardIsMadeOnTheGuest()
        {
            MatchTogether();
            _guest.Do("chestspawner");

            // Setup(1) makes reward #1, which the host logs and sends to the guest, who was
            // prepared with "chestspawner".
            new GameObject("GuardedReward").AddComponent<InteractableGuardedRewardObject>().Setup(1);

            Assert.True(Host.Logged("[Online] guarded reward #1 'GuardedReward' at"));
            Assert.NotNull(_guest.WaitFor("host's guarded reward #1: being made here"));
        }

        [Fact]
        public void TheCopyOfTheGuestsHeroMakesNoItemsOnTheHost()
        {
            var p1 = MatchTogether();
            var mine = p1.gameObject.AddComponent<ManaComponent>();
            var copy = Host.Player(2).gameObject.AddComponent<ManaComponent>();
            // Both cooldowns start at 3; after one UpdateAll the copy's is pushed to 1e9 while
            // P1's stays 3.
            mine._spawnCooldown = copy._spawnCooldown = 3f;

            ManaComponent.UpdateAll();

            Assert.Equal(1e9f, copy._spawnCooldown);
            Assert.Equal(3f, mine._spawnCooldown);
            Assert.True(Host.Logged("[OwnItems] P2's Mana items are not made here (their PC makes them)."));
        }
    }
}
