// Loc: the mod's texts in the game's language (English and Portuguese from the call, the other
// languages from the embedded translations table), the game's fonts on the mod's texts, following a
// language change, and the game's own name for the extra lives. The language is the game's
// LocalizationManager.CurrentLanguageCode, read once per frame; each test puts it back to "".
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class LocTests
    {
        [Fact]
        public void TextsFollowTheGamesLanguage()
        {
            Host.MainMenu();
            try
            {
                SetLanguage("en");
                Assert.Equal("Player", Loc.T("Player", "Jogador"));
                SetLanguage("pt-BR");
                Assert.Equal("Jogador", Loc.T("Player", "Jogador"));
                SetLanguage("es");
                Assert.Equal("Jugador", Loc.T("Player", "Jogador"));
                Assert.Equal("Pad se unió como P2", Loc.F("{0} joined as P{1}", "{0} entrou como P{1}", "Pad", 2));
                Assert.Equal("Back", Loc.T("Back", "Voltar"));   // not in the table: English
                SetLanguage("fr");
                Assert.Equal("Player", Loc.T("Player", "Jogador"));
                Assert.True(Host.Logged("[Loc] game language 'fr': no translation, English."));
            }
            finally { SetLanguage(""); }
        }

        [Fact]
        public void ARegionalCodeUsesItsBaseLanguagesWholeTable()
        {
            Host.MainMenu();
            try
            {
                SetLanguage("es-419");
                Assert.Equal("Volver a la pantalla de título", Loc.T("Back to the title screen", "Voltar à tela de título"));
                Assert.True(Host.Logged($"[Loc] game language 'es-419': {EsEntries()} mod texts translated."));
            }
            finally { SetLanguage(""); }
        }

        [Fact]
        public void AFormatTheTextDoesNotFitFallsBackToEnglish()
        {
            Host.MainMenu();
            try
            {
                SetLanguage("pt");
                Assert.Equal("P2 left", Loc.F("{0} left", "{0 saiu", "P2"));
            }
            finally { SetLanguage(""); }
        }

        [Fact]
        public void ModTextsGetTheGamesFontAndFollowALanguageChange()
        {
            Host.MainMenu();
            var (fontEn, matEn) = Font("en");
            var (fontEs, matEs) = Font("es");
            try
            {
                LocalizationManager.Fonts[FontType.Regular] = (fontEn, matEn);
                Host.Frames(30);   // settles any earlier language change
                var label = NewText("CoopLabel");
                var live = NewText("CoopLive");

                Loc.ApplyGameFont(label);
                Loc.Live(live, () => Loc.T("Player", "Jogador"));
                Assert.Same(fontEn, label.font);
                Assert.Same(matEn, label.fontSharedMaterial);
                Assert.Equal("Player", live.text);

                // The game switches to Spanish and loads that language's fonts.
                LocalizationManager.CurrentLanguageCode = "es";
                LocalizationManager.Fonts[FontType.Regular] = (fontEs, matEs);
                Host.Frames(30);

                Assert.Same(fontEs, label.font);
                Assert.Same(matEs, label.fontSharedMaterial);
                Assert.Equal("Jugador", live.text);
                Assert.True(Host.Logged("[Loc] language changed to 'es':"));
            }
            finally
            {
                LocalizationManager.Fonts.Remove(FontType.Regular);
                LocalizationManager.CurrentLanguageCode = "";
                Host.Frames(30);
            }
        }

        [Fact]
        public void ExtraLivesTakeTheGamesNameOrTheModsOwn()
        {
            Host.MainMenu();
            var strings = LocalizationManager._strings;
            try
            {
                // The game's text under the known id.
                strings[1112972160] = "Vidas extra";
                SetLanguage("es");
                Assert.Equal("Vidas extra", Loc.ExtraLivesName());

                // The id moved: found by its English text, and the new id is logged.
                strings.Remove(1112972160);
                strings[777] = "Death Protections";
                SetLanguage("en");
                Assert.Equal("Death Protections", Loc.ExtraLivesName());
                Assert.True(Host.Logged("[Loc] 'Death Protections' text id = 777"));

                // Nowhere in the game's strings: the mod's own name.
                strings.Remove(777);
                SetLanguage("pt-BR");
                Assert.Equal("Proteções de Morte", Loc.ExtraLivesName());
            }
            finally
            {
                // The game's text back under the known id, found again and remembered there.
                strings[1112972160] = "Death Protections";
                SetLanguage("en-GB");
                Loc.ExtraLivesName();
                strings.Remove(1112972160);
                strings.Remove(777);
                SetLanguage("");
            }
        }

        // ---- helpers -------------------------------------------------------------------------

        /// <summary>The game changes its language; Loc reads it on the next frame.</summary>
        private static void SetLanguage(string code)
        {
            LocalizationManager.CurrentLanguageCode = code;
            Host.Frames(1);
        }

        private static (TMP_FontAsset, Material) Font(string name)
        {
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = "Font-" + name;
            return (font, new Material((Shader)null) { name = "FontMaterial-" + name });
        }

        private static TextMeshProUGUI NewText(string name)
        {
            var go = new GameObject(name);
            go.AddComponent<RectTransform>();
            return go.AddComponent<TextMeshProUGUI>();
        }

        /// <summary>How many texts the embedded table translates into Spanish.</summary>
        private static int EsEntries()
        {
            using var stream = typeof(Plugin).Assembly.GetManifestResourceStream("SoulstoneCoop.translations.txt");
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd().Split('\n').Count(l => l.StartsWith("es = "));
        }
    }
}
