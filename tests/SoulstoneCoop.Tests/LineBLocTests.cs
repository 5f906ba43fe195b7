// Line B's keyed texts (Ui.Loc): messages kept unrendered until shown or logged, missing keys, and
// following the game's language (ticked by CoopBehaviour).
using System;
using System.Linq;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class LineBLocTests : IDisposable
    {
        public LineBLocTests() => Host.Load();

        public void Dispose()
        {
            LocalizationManager.CurrentLanguageCode = "";
            Host.Frames(1);
            Host.MainMenu();
        }

        [Fact]
        public void AMessageKeptByKeyShowsWithItsArgumentsAndLogsWithoutMarkup()
        {
            // A notice naming a player, with a nested message for the reason, as a partner sends it.
            string msg = Ui.Loc.Msg("nt.refused_run", ("name", "<color=#FF0>Ana</color>"), ("reason", Ui.Loc.Msg("net.full", ("max", 4))));

            Assert.DoesNotContain("Ana couldn't", msg);
            Assert.Equal("<color=#FF0>Ana</color> couldn't join the run: The session is full (4 players)..", Ui.Loc.Show(msg));
            Assert.Equal("Ana couldn't join the run: The session is full (4 players)..", Ui.Loc.Plain(msg));
            // Text around a message and plain text pass through.
            Assert.Equal("[x] The host closed the session.!", Ui.Loc.Plain("[x] " + Ui.Loc.Msg("net.host_left") + "!"));
            // Numbers are kept as invariant text, so a partner reads them the same on any machine.
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            try
            {
                System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                Assert.Equal("The session is full (2.5 players).", Ui.Loc.Plain(Ui.Loc.Msg("net.full", ("max", 2.5))));
            }
            finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void AMissingKeyShowsAsItselfAndIsLoggedOnce()
        {
            LineBSession.Menu();

            Assert.Equal("nt.missing_for_test", Ui.Loc.T("nt.missing_for_test", ("n", 1)));
            Assert.Equal("nt.missing_for_test", Ui.Loc.En("nt.missing_for_test"));

            Assert.Single(Host.Log, l => l.Contains("[loc] No text for key 'nt.missing_for_test'."));
        }

        [Fact]
        public void TheTextsFollowTheGamesLanguageEachFrame()
        {
            LineBSession.Menu();
            Host.Frames(1);
            int version = Ui.Loc.Version;

            LocalizationManager.CurrentLanguageCode = "de-DE";
            Host.Frames(3);

            Assert.Equal(version + 1, Ui.Loc.Version);
            Assert.Single(Host.Log, l => l.Contains($"[loc] Game language 'de-DE': co-op texts in en (version {version + 1})."));
            Assert.Equal(Ui.Loc.Language.En, Ui.Loc.Current);
        }
    }
}
