using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace SoulstoneCoop;

// Localization of the mod's own texts. Portuguese is given at each call site; the other languages come
// from the table embedded in the DLL (the SoulstoneCoop.translations.txt resource), loaded once, the first
// time a text is needed.
internal static class Loc
{
    private static Dictionary<string, Dictionary<string, string>> _tables;

    // The code the game actually uses, refreshed at most once per frame (Portuguese and T are called a
    // lot during some passes).
    private static string _lang = "";
    private static int _langFrame = -1;

    private static readonly Dictionary<string, Dictionary<string, string>> _byGameCode =
        new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

    // Set to the game's code the first time something is fonted or rewritten, so the loop can spot a
    // change of language while the texts are already up.
    private static string _fontLang;

    // Our own texts that are already up and must be refreshed when the language changes.
    private static readonly List<(TMP_Text Text, FontType Type)> _fonted = new List<(TMP_Text, FontType)>();
    private static readonly List<(TMP_Text Text, Func<string> Value)> _live = new List<(TMP_Text, Func<string>)>();

    // The game's own text for the extra lives, read from LocalizationManager._strings; _extraLivesHash is
    // the key to try first. If the text is not there, the strings are searched by the English text (and
    // the new key is logged and remembered).
    private const string EnglishName = "Death Protections";
    private static string _cached, _cachedLanguage;
    private static int? _extraLivesHash = 1112972160;

    internal static bool Portuguese => Language().StartsWith("pt", StringComparison.OrdinalIgnoreCase);

    // The game's current language code.
    internal static string Current => Language();

    // The text in the game's language: the Portuguese one for "pt", the table's translation for the other
    // languages, and the English text when there is none.
    internal static string T(string english, string portuguese)
    {
        string language = Language();
        if (language.StartsWith("pt", StringComparison.OrdinalIgnoreCase)) return portuguese;
        if (language.Length == 0 || language.StartsWith("en", StringComparison.OrdinalIgnoreCase)) return english;

        Dictionary<string, string> table = Table(language);
        return table != null && table.TryGetValue(english, out string translated) ? translated : english;
    }

    // T plus string.Format. A translation whose placeholders do not match falls back to the English text.
    internal static string F(string english, string portuguese, params object[] args)
    {
        try { return string.Format(T(english, portuguese), args); }
        catch (FormatException) { return string.Format(english, args); }
    }

    // The mod's name in the game's language.
    internal static string CoopName => T("Co-op", "Co-op");

    // A text whose value is set now and again whenever the game's language changes (see FollowLanguage).
    internal static void Live(TMP_Text text, Func<string> value)
    {
        if (text == null || value == null) return;

        text.text = value();
        _live.Add((text, value));

        if (_fontLang == null) _fontLang = Language();
    }

    private static string Language()
    {
        int frame = Time.frameCount;
        if (frame == _langFrame) return _lang;
        _langFrame = frame;

        try { _lang = LocalizationManager.CurrentLanguageCode ?? ""; }
        catch { _lang = ""; }

        return _lang;
    }

    // A language's texts in the table, by the game's code; null when there are none. Falls back to the
    // code's base language ("es-419" to "es"), cached per game code.
    private static Dictionary<string, string> Table(string gameCode)
    {
        if (_byGameCode.TryGetValue(gameCode, out Dictionary<string, string> sharedTable)) return sharedTable;

        _tables ??= Load();

        Dictionary<string, string> translated;
        if (!_tables.TryGetValue(gameCode, out translated))
        {
            string prefix = gameCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
                // The mod's Chinese is simplified, except for the Traditional variants.
                ? (gameCode.IndexOf("Hant", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   gameCode.EndsWith("TW", StringComparison.OrdinalIgnoreCase) ||
                   gameCode.EndsWith("HK", StringComparison.OrdinalIgnoreCase)
                    ? "zh-Hant" : "zh")
                // "es-419", "fr-CA": the same language; take the base code's table.
                : gameCode.Split('-', '_')[0];

            _tables.TryGetValue(prefix, out translated);
        }

        _byGameCode[gameCode] = translated;

        Plugin.Log.LogInfo($"[Loc] game language '{gameCode}': " +
                           (translated != null ? $"{translated.Count} mod texts translated" : "no translation, English") + ".");

        return translated;
    }

    private static Dictionary<string, Dictionary<string, string>> Load()
    {
        var tables = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using (Stream stream = typeof(Loc).Assembly.GetManifestResourceStream("SoulstoneCoop.translations.txt"))
            {
                if (stream == null)
                {
                    Plugin.Log.LogWarning("[Loc] translations not found in the plugin.");
                    return tables;
                }

                using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                {
                    string current = null;
                    string line;

                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Length == 0 || line[0] == '#') continue;

                        // "@ <english>" opens an entry; "<code> = <translation>" adds one language to the
                        // one last opened.
                        if (line.StartsWith("@ ", StringComparison.Ordinal))
                        {
                            current = Unescape(line.Substring(2));
                            continue;
                        }

                        int equals = line.IndexOf(" = ", StringComparison.Ordinal);
                        if (current == null || equals <= 0) continue;

                        string code = line.Substring(0, equals).Trim();
                        if (!tables.TryGetValue(code, out Dictionary<string, string> table))
                        {
                            tables[code] = table = new Dictionary<string, string>(StringComparer.Ordinal);
                        }

                        table[current] = Unescape(line.Substring(equals + 3));
                    }
                }
            }
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("[Loc] translations: " + exception.Message);
        }

        return tables;
    }

    // Line breaks are written as "\n" in the table.
    private static string Unescape(string s) => s.IndexOf('\\') < 0 ? s : s.Replace(@"\n", "\n");

    // Sets a mod text's font from the game's own LocalizationManager: the one the current language uses
    // for the given type. The text is then kept and gets the new font when the language changes.
    internal static void ApplyGameFont(TMP_Text text, FontType type = FontType.Regular)
    {
        if (text == null) return;

        SetFont(text, type);

        _fonted.Add((text, type));
        if (_fontLang == null) _fontLang = Language();
    }

    private static void SetFont(TMP_Text text, FontType type)
    {
        try
        {
            if (!LocalizationManager.TryGetFontByType(type, out TMP_FontAsset font, out Material material) || font == null) return;

            text.font = font;
            if (material != null) text.fontSharedMaterial = material;
        }
        catch { }
    }

    // Every thirty frames, checks whether the game's language changed; if so, refreshes the fonts and the
    // live texts that are still up.
    [HarmonyPostfix, HarmonyPatch(typeof(GameLoop), nameof(GameLoop.Update))]
    private static void FollowLanguage()
    {
        if (_fontLang == null || Time.frameCount % 30 != 0) return;

        string language = Language();
        if (language == _fontLang) return;

        _fontLang = language;
        int refreshed = 0;

        for (int i = _fonted.Count - 1; i >= 0; i--)
        {
            (TMP_Text text, FontType type) = _fonted[i];
            if (text == null || text.WasCollected) { _fonted.RemoveAt(i); continue; }

            SetFont(text, type);
            refreshed++;
        }

        for (int i = _live.Count - 1; i >= 0; i--)
        {
            (TMP_Text text, Func<string> value) = _live[i];
            if (text == null || text.WasCollected) { _live.RemoveAt(i); continue; }

            try { text.text = value(); } catch { }
        }

        // The game's own extra lives text depends on the language too: forget it, so the next call reads
        // it again.
        _cachedLanguage = null;

        Plugin.Log.LogInfo($"[Loc] language changed to '{language}': {refreshed} mod text(s) got its font.");
    }

    // The game's text for the extra lives in the current language, or the mod's own when it cannot be
    // found. Cached per language.
    internal static string ExtraLivesName()
    {
        string language = Language();
        if (_cached != null && _cachedLanguage == language) return _cached;
        _cachedLanguage = language;

        return _cached = Lookup() ?? T(EnglishName, "Proteções de Morte");
    }

    private static string Lookup()
    {
        try
        {
            Il2CppSystem.Collections.Generic.Dictionary<int, string> strings = LocalizationManager._strings;
            if (strings == null) return null;

            if (_extraLivesHash != null && strings.TryGetValue(_extraLivesHash.Value, out string hinted) && !string.IsNullOrWhiteSpace(hinted))
            {
                return hinted;
            }

            // The data moved: find the text by its English one and remember where it is.
            foreach (Il2CppSystem.Collections.Generic.KeyValuePair<int, string> pair in strings)
            {
                if (!string.Equals(pair.Value?.Trim(), EnglishName, StringComparison.OrdinalIgnoreCase)) continue;

                _extraLivesHash = pair.Key;
                Plugin.Log.LogInfo($"[Loc] '{EnglishName}' text id = {pair.Key}");

                return pair.Value;
            }
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("[Loc] " + exception.Message);
        }

        return null;
    }
}
