// Line B's screenshot tour of the co-op panel (src/Ui/UiProbe.cs), which runs only while the flag
// file ~/.soulstone-uitest exists. It runs in the other PC's game (a LineBPeer child), whose home
// folder the test gives it with the flag file in it, so no other process sees the flag.
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class LineBUiProbeTests : IDisposable
    {
        private readonly string _home;
        private LineBPeer _peer;

        public LineBUiProbeTests()
        {
            Host.Load();
            _home = Path.Combine(OnlineGame.SteamDir, "uiprobe-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(_home);
        }

        public void Dispose()
        {
            _peer?.Dispose();
            try { Directory.Delete(_home, true); } catch { }
        }

        private string Out(string name) => Path.Combine(_home, "soulstone-uitest", name);

        [Fact]
        public void TheFlagFileRunsTheScreenshotTourThroughThePanelStates()
        {
            File.WriteAllLines(Path.Combine(_home, ".soulstone-uitest"), new[] { "states=idle,hosting" });
            _peer = new LineBPeer(new Dictionary<string, string> { ["HOME"] = _home });
            Assert.NotNull(_peer.WaitFor("[uitest] done.", 60f));
            Assert.Equal("ok", File.ReadAllText(Out("done.txt")));
            Assert.True(_peer.Saw("[uitest] on: states=idle,hosting"));
            Assert.True(_peer.Saw("[uitest] step 'open hosting' ok"));
            Assert.True(_peer.Saw($"[uitest] shot {Out("panel-hosting.png")}"));
        }

        [Fact]
        public void WatchModeAnswersRequestsUntilToldToQuit()
        {
            File.WriteAllLines(Path.Combine(_home, ".soulstone-uitest"), new[] { "watch" });
            _peer = new LineBPeer(new Dictionary<string, string> { ["HOME"] = _home });
            Assert.NotNull(_peer.WaitFor("[uitest] step 'close' ok", 60f));
            File.WriteAllText(Out("request.txt"), "field");
            Assert.True(LineBSession.Until(() => File.Exists(Out("reply.txt")), 20f), "no reply");
            Assert.Equal("field '127.0.0.1' focused=False", File.ReadAllText(Out("reply.txt")));
            Assert.False(File.Exists(Out("done.txt")));
            File.WriteAllText(Out("request.txt"), "quit");
            Assert.NotNull(_peer.WaitFor("[uitest] done.", 20f));
        }
    }
}
