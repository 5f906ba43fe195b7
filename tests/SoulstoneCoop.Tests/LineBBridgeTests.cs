// The test bridge of a game launched with "--test NAME" (TestBridge, Patch.TestSave, SaveMerge, and
// NetSim through its commands): the other PC (LineBPeer) is that game; this test writes its request
// file and reads its reply, in ~/soulstone-uitest/NAME under the child's home.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Example;
using SoulstoneCoop.Net;
using UnityEngine.InputSystem;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Runs a second game process (LineBPeer) started with "--test NAME" and drives its test bridge
    /// from this process by writing request.txt in the child's bridge folder and polling for
    /// reply.txt. The constructor loads Host, and Dispose closes the peer, leaves the session and
    /// returns Host to the main menu so the next test starts from the menu. Ask is the single round
    /// trip every test shares. The tests check that stale files are cleared, that a game started
    /// without the flag has no folder, that bad requests still get an answer, and that the netsim,
    /// netdrop, save, savemerge, treediff, slotcheck, fight, walk and god commands reply as
    /// expected.
    /// </summary>
    public class LineBBridgeTests : IDisposable
    {
        /// <summary>
        /// Each test sets this when it launches its peer. It stays null if a test fails before
        /// that, which is why Dispose uses the null-conditional call.
        /// </summary>
        private LineBPeer _peer;

        public LineBBridgeTests() => Host.Load();

        public void Dispose()
        {
            // The peer is closed first, then the session is left, then the menu is restored. The
            // next test's constructor expects that state.
            _peer?.Dispose();
            LineBSession.Leave();
            Host.MainMenu();
        }

        /// <summary>
        /// The folder sits under the child's Home, not this process's. For example, Home "/h" and
        /// test "ui1" give "/h/soulstone-uitest/ui1".
        /// </summary>
        private static string Folder(LineBPeer peer, string test) => Path.Combine(peer.Home, "soulstone-uitest", test);

        /// <summary>Writes the request line and waits (running this process's frames) for the reply.</summary>
        private static string Ask(LineBPeer peer, string test, string line)
        {
            // The bridge reads request.txt from this folder and writes reply.txt next to it.
            string dir = Folder(peer, test), reply = Path.Combine(dir, "reply.txt"), request = Path.Combine(dir, "request.txt");
            // A reply left over from the previous Ask is removed first. Otherwise the wait below
            // could return the old answer at once.
            File.Delete(reply);
            File.WriteAllText(request, line);
            string text = null;
            Assert.True(LineBSession.Until(() =>
            {
                // The request must be gone and the reply must exist before the reply is read.
                // Checking both keeps the wait from reading a reply before the child has taken the
                // new request.
                if (File.Exists(request) || !File.Exists(reply)) return false;
                // A read that throws IOException counts as not ready, and Until polls again on a
                // later frame.
                try { text = File.ReadAllText(reply); } catch (IOException) { return false; }
                // An empty file also counts as not ready, so a reply caught while it is still
                // being written is not returned.
                return text.Length > 0;
            }, 10f), $"no reply to '{line}'");
            return text;
        }

        [Fact]
        public void AGameLaunchedWithTestAnswersRequestsInItsOwnFolder()
        {
            LineBSession.Menu();
            // A request and a screenshot left from an earlier session.
            var home = Path.Combine(OnlineGame.SteamDir, "stale" + Environment.TickCount64);
            var old = Path.Combine(home, "soulstone-uitest", "ui1");
            Directory.CreateDirectory(old);
            File.WriteAllText(Path.Combine(old, "request.txt"), "quit");
            File.WriteAllText(Path.Combine(old, "old.png"), "");

            // HOME is overridden so the child's bridge folder is the one just filled with stale
            // files.
            _peer = new LineBPeer(new System.Collections.Generic.Dictionary<string, string> { ["HOME"] = home }, "--test", "ui1");

            Assert.NotNull(_peer.WaitFor($"[test] bridge 'ui1' in {old}"));
            // Only ready.txt is left in the folder. The stale "quit" request and the old
            // screenshot were removed before the bridge began answering, so the child never acted
            // on "quit".
            Assert.Equal(new[] { "ready.txt" }, Directory.GetFiles(old).Select(Path.GetFileName));
            Assert.Equal("starting", File.ReadAllText(Path.Combine(old, "ready.txt")));
            // State is asked twice. The first reply must begin with this fixed menu description,
            // and the second must contain an affix field further along.
            Assert.StartsWith("scene=Menu-Survivors role=None status=Idle players=1 place=Menu timeScale=1.00", Ask(_peer, "ui1", "state"));
            Assert.Contains(" affix=", Ask(_peer, "ui1", "state"));
            string perf = Ask(_peer, "ui1", "cmd perf");
            // Before any frame data exists, perf answers "no data yet"; after that it answers with
            // an "fps=" line. Either is accepted.
            Assert.True(perf == "no data yet" || perf.StartsWith("fps="), perf);
        }

        [Fact]
        public void UnknownOrFailingRequestsGetAnAnswerAndTheBridgeGoesOn()
        {
            LineBSession.Menu();
            _peer = new LineBPeer("--test", "ui2");

            // A plain request the bridge does not know is echoed back after "unknown".
            Assert.Equal("unknown hello", Ask(_peer, "ui2", "hello"));
            var unknown = Ask(_peer, "ui2", "cmd nosuch");
            Assert.StartsWith("unknown cmd; have: ", unknown);
            // The list of known commands is comma separated and includes savemerge, slotcheck and
            // treediff in that order.
            Assert.Contains(",savemerge,slotcheck,treediff", unknown);
            // A non-numeric blackout length gets an "error" reply and a matching log line. The
            // next request, with a valid length, is still answered, which shows the bridge keeps
            // running after a failure.
            Assert.StartsWith("error ", Ask(_peer, "ui2", "cmd netdrop soon"));
            Assert.True(_peer.Saw("[test] 'cmd netdrop soon': "));
            Assert.Equal("blackout 0.5s", Ask(_peer, "ui2", "cmd netdrop 0.5"));
        }

        [Fact]
        public void AGameLaunchedWithoutTestHasNoBridge()
        {
            LineBSession.Menu();
            _peer = new LineBPeer();
            // Half a second gives the child time to create a bridge folder if it were going to.
            LineBSession.Run(0.5f);

            Assert.False(Directory.Exists(Path.Combine(_peer.Home, "soulstone-uitest")));
            Assert.False(_peer.Saw("[test] bridge"));
        }

        [Fact]
        public void NetsimSlowsWhatTheGameReceivesAndNetdropCutsItOff()
        {
            LineBSession.Menu();
            _peer = new LineBPeer("--test", "ns", "--host");
            // After Delete is pressed in this process's game, the test waits until this process
            // holds slot 1, meaning it has joined the child's hosted match as the second player.
            LineBGame.Press(Key.Delete);
            Assert.True(LineBSession.Until(() => Players.MySlot == 1), "never joined");

            string reply = Ask(_peer, "ns", "cmd netsim 150 0 80");
            // The reply to "netsim 150 0 80" names 150 ms of latency and 80% loss. The middle
            // argument is not checked here.
            Assert.StartsWith("150 ms latency", reply);
            Assert.Contains("80% loss", reply);
            Assert.NotNull(_peer.WaitFor("[netsim] IP transport: simulating 150 ms latency"));
            // The ping the host shows includes the simulated latency.
            Assert.True(LineBSession.Until(() => int.Parse(Ask(_peer, "ns", "cmd netsim").Split("ping=")[1].Split(' ')[0]) >= 150, 10f));
            // Loss is clamped to the range 0 to 100: 150 is reported as 100% and -5 as 0%.
            Assert.Contains("100% loss", Ask(_peer, "ns", "cmd netsim 0 0 150"));
            Assert.Contains("0% loss", Ask(_peer, "ns", "cmd netsim 0 0 -5"));

            Assert.Equal("blackout 4.0s", Ask(_peer, "ns", "cmd netdrop 4"));
            Assert.True(_peer.Saw("[netsim] Blackout: dropping everything received for 4.0s."));
            LineBSession.Run(2.5f);
            // After 2.5 of the 4 seconds, the blackout is still reported as on.
            Assert.Contains("blackout=True", Ask(_peer, "ns", "cmd netsim"));
        }

        [Fact]
        public void TheTestSaveIsKeptApartAndSeededFromTheTemplate()
        {
            LineBSession.Menu();
            var provider = new StandalonePlayerDataProvider();
            provider.Init();
            // Without a test save, the standalone provider in this process points at Unity's
            // persistent data path.
            Assert.Equal(UnityEngine.Application.persistentDataPath, provider.PersistentDataPath);

            var home = Path.Combine(OnlineGame.SteamDir, "saves" + Environment.TickCount64);
            // The template is one save file placed under save-template in the child's home before
            // launch, so the child finds it on startup.
            var template = Path.Combine(home, "soulstone-uitest", "save-template");
            Directory.CreateDirectory(template);
            File.WriteAllText(Path.Combine(template, "playerProfile-0-currencies.savgs"), "Currencies");
            _peer = new LineBPeer(new System.Collections.Generic.Dictionary<string, string> { ["HOME"] = home }, "--test", "sv");

            // The child's test saves go to soulstone-uitest/saves/NAME, apart from the real save
            // folder.
            string folder = Path.Combine(home, "soulstone-uitest", "saves", "sv");
            Assert.Equal(folder, _peer.Do("b.savepath"));
            Assert.True(_peer.Saw($"[test] Test save {folder} seeded from {template}."));
            Assert.True(_peer.Saw($"[test] Save folder - -> {folder}"));
            Assert.True(File.Exists(Path.Combine(folder, "playerProfile-0-currencies.savgs")));
            // Both the provider path and the test path in the reply equal the test folder. The
            // real path is only required to be present.
            Assert.StartsWith($"provider={folder} test={folder} real=", Ask(_peer, "sv", "cmd savepath"));
        }

        [Fact]
        public void SavemergeKeepsTheHigherOfEachValueOfTheNewestCopiesAndTreediffShowsTheTrees()
        {
            LineBSession.Menu();
            _peer = new LineBPeer("--test", "sm");
            string src = Path.Combine(_peer.Home, "slots"), output = Path.Combine(_peer.Home, "merged");
            // Slot 0 gets one copy of currencies at 1200.
            _peer.Do($"b.save {src} 0 currencies 1200");
            _peer.Do($"b.save {src} 1 currencies 800");
            _peer.Do($"b.save {src} 1 currencies 2500 2 3");      // B's newest copy: -2, version 3
            // Slot 1 has three currencies copies: 800, 2500 and 9999. The merge below reports slot
            // 1 as "-2 v3" with 2500, so only the newest copy is used. The 9999 copy, at version
            // 1, is ignored.
            _peer.Do($"b.save {src} 1 currencies 9999 1 1");
            _peer.Do($"b.save {src} 0 tree Vitality:2,Focus:1");
            _peer.Do($"b.save {src} 1 tree Vitality:4,Haste:1");

            // Without merging, treediff prints each slot's tree side by side with node counts and
            // levels.
            Assert.Equal("A base v0: count=2 list=2 [Vitality#0:2, Focus#0:1] || B base v0: count=2 list=2 [Vitality#0:4, Haste#0:1]",
                Ask(_peer, "sm", $"cmd treediff {src} 0 1"));
            // A slot with no save yields the single word "missing".
            Assert.Equal("missing", Ask(_peer, "sm", $"cmd treediff {src} 0 5"));
            // Too few arguments produce a usage line instead of a merge.
            Assert.StartsWith("usage: savemerge", Ask(_peer, "sm", "cmd savemerge 0 1"));
            // Slots 0 and 1 are merged into slot 2 under output, read from src, as the file
            // checked below shows.
            var reply = Ask(_peer, "sm", $"cmd savemerge 0 1 2 {output} {src}");

            Assert.Contains("Metadata: in neither", reply);
            // For each value the higher one is kept. Currencies become max(1200, 2500) = 2500.
            Assert.Contains("Currencies [base v0 + -2 v3]: A 1200/0/0/0/0/0, B 2500/0/0/0/0/0 -> 2500/0/0/0/0/0", reply);
            // Vitality 2 against 4 counts as raised, and Haste, present only in slot 1, counts as
            // added. Focus from slot 0 is kept, which gives the three nodes read back below.
            Assert.Contains("SkillTree [base v0 + base v0]: A 2 nodes, B 2: 1 raised, 1 added, 0 unreadable", reply);
            Assert.True(File.Exists(Path.Combine(output, "playerProfile-2-currencies.savgs")));
            Assert.Contains("Currencies [base v0 + -2 v3]", File.ReadAllText(Path.Combine(output, "merge-report.txt")));
            Assert.True(_peer.Saw("[SoulstoneCoop][savemerge]"));

            // The merged tree has three nodes: Focus 1, Vitality 4 and Haste 1.
            Assert.StartsWith("A base v0: count=3 list=3 [Focus#0:1, Vitality#0:4, Haste#0:1] || ", Ask(_peer, "sm", $"cmd treediff {output} 2 2"));
        }

        [Fact]
        public void SlotcheckReadsASlotThroughTheGameAndReportsIt()
        {
            LineBSession.Menu();
            _peer = new LineBPeer("--test", "sc");
            // With no argument and no earlier run, slotcheck reports "not run".
            Assert.Equal("not run", Ask(_peer, "sc", "cmd slotcheck"));

            // With a slot it only starts the check. The result comes later, first in the log and
            // then from a second argument-less call.
            Assert.Equal("started", Ask(_peer, "sc", "cmd slotcheck 0"));

            Assert.NotNull(_peer.WaitFor("[SoulstoneCoop][savemerge] slotcheck: corrupted=[] fromBackup=[]"));
            Assert.Equal("corrupted=[] fromBackup=[]", Ask(_peer, "sc", "cmd slotcheck"));
        }

        [Fact]
        public void FightPressesTheMenusFightButtonsInTheModeAsked()
        {
            LineBSession.Menu();
            _peer = new LineBPeer("--test", "fi");
            // The b.pages reply gives the fight page, the map page and the current mode. It starts
            // at Survivors with neither page open.
            Assert.Equal("fight=False map=False mode=Survivors", _peer.Do("b.pages"));
            // The reply comes before the presses are done. The two log lines below show the mode
            // was switched before the map's Fight button was pressed.
            Assert.Equal("fight started", Ask(_peer, "fi", "fight mastery"));

            Assert.NotNull(_peer.WaitFor("[test] fight: mode -> Mastery", 5f));
            Assert.NotNull(_peer.WaitFor("[test] fight: map screen Fight pressed (mode Mastery).", 5f));
            Assert.Equal("fight=True map=True mode=Mastery", _peer.Do("b.pages"));
        }

        [Fact]
        public void WalkAndGodDriveTheHeroInARun()
        {
            LineBSession.Menu();
            _peer = new LineBPeer("--test", "wg");
            _peer.Do("b.match");

            Assert.StartsWith("walking at 3.0 u/s", Ask(_peer, "wg", "cmd walk 3 0 1"));
            // The state is taken as soon as x passes 2.9. At that moment x must be no more than
            // 3.2.
            var state = _peer.StateWhen(s => LineBGame.ParseV(LineBGame.Value(s, "pos")).x > 2.9f, 5f);
            Assert.InRange(LineBGame.ParseV(LineBGame.Value(state, "pos")).x, 2.9f, 3.2f);

            Assert.Equal("invulnerable", Ask(_peer, "wg", "cmd god"));
            _peer.Do("hurt 70");
            // With god on, 70 damage leaves the hero at 100 hp within 5 seconds, or brings it back
            // up to 100.
            Assert.True(LineBSession.Until(() => Ask(_peer, "wg", "state").Contains(" hp=100"), 5f), "never topped up");
        }
    }
}
