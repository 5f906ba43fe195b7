using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace SoulstoneCoop;

// Translations of the texts the mod adds: English and Portuguese are written in the code, the game's other
// languages come from the embedded translations table. Nothing of the game is changed.
internal static class Loc
{
    private static Dictionary<string, Dictionary<string, string>> _tables;  // language -> english text -> translation

    private static readonly List<(TMP_Text Text, Func<string> Value)> _live = new();
    private static string _lang = "";
    private static int _langFrame = -1;

    internal static bool Portuguese => Language().StartsWith("pt", StringComparison.OrdinalIgnoreCase);
    // The language the game shows (e.g. "pt-BR").
    internal static string Current => Language();

    // The language is read once per frame (Language() is called for every text the mod sets).
    private static string Language()
    {
        int now = Time.frameCount;
        if (now == _langFrame) return _lang;
        _langFrame = now;
        try { _lang = LocalizationManager.CurrentLanguageCode ?? ""; } catch { _lang = ""; }
        return _lang;
    }

    // The embedded translations: a line `@ english` opens a group, and each `language = text` line below it
    // gives that text's translation in one language. Empty lines and lines starting with '#' are skipped.
    private static Dictionary<string, Dictionary<string, string>> Load()
    {
        var tables = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var stream = typeof(Loc).Assembly.GetManifestResourceStream("SoulstoneCoop.translations.txt");
            if (stream == null) { Plugin.Log.LogWarning("[Loc] translations not found in the plugin."); return tables; }
            using var reader = new StreamReader(stream, new System.Text.UTF8Encoding(false), true);
            string english = null;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Length == 0 || line[0] == '#') continue;
                // `@ ` opens a source group: the english text after it is used as-is.
                if (line.StartsWith("@ ", StringComparison.Ordinal)) { english = Unescape(line.Substring(2)); continue; }
                int literal = line.IndexOf(" = ", StringComparison.Ordinal);
                if (english == null || literal <= 0) continue;
                string language = line.Substring(0, literal).Trim();
                if (!tables.TryGetValue(language, out var table)) tables[language] = table = new Dictionary<string, string>(StringComparer.Ordinal);
                table[english] = Unescape(line.Substring(literal + 3));
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[Loc] translations: {ex.Message}"); }
        return tables;
    }

    // "\n" in a translation for a line break in the text (the table is one line per entry).
    private static string Unescape(string s) => s.IndexOf('\\') >= 0 ? s.Replace("\\n", "\n") : s;

    private static readonly Dictionary<string, Dictionary<string, string>> _byGameCode = new(StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, string> Table(string gameCode)
    {
        if (_byGameCode.TryGetValue(gameCode, out var cached)) return cached;
        _tables ??= Load();
        // Resolved once per game code (cached above): the exact code first, else Traditional Chinese codes use
        // the "zh-Hant" table, other Chinese codes "zh", and every other code its base language.
        if (!_tables.TryGetValue(gameCode, out var table))
        {
            string table_key = gameCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
                ? gameCode.IndexOf("Hant", StringComparison.OrdinalIgnoreCase) >= 0 || gameCode.EndsWith("TW", StringComparison.OrdinalIgnoreCase) || gameCode.EndsWith("HK", StringComparison.OrdinalIgnoreCase) ? "zh-Hant" : "zh"
                : gameCode.Split('-', '_')[0];
            _tables.TryGetValue(table_key, out table);
        }
        _byGameCode[gameCode] = table;
        Plugin.Log.LogInfo($"[Loc] game language '{gameCode}': {(table != null ? $"{table.Count} mod texts translated" : "no translation, English")}.");
        return table;
    }

    // The translation of an english text written in the code (Portuguese given alongside).
    internal static string T(string english, string portuguese)
    {
        string language = Language();
        if (language.StartsWith("pt", StringComparison.OrdinalIgnoreCase)) return portuguese;
        if (language.Length == 0 || language.StartsWith("en", StringComparison.OrdinalIgnoreCase)) return english;
        var table = Table(language);
        return table != null && table.TryGetValue(english, out var text) ? text : english;
    }

    // The translated format, filled in; falls back to the english format when the translation does not fit the
    // arguments.
    internal static string F(string english, string portuguese, params object[] args)
    {
        try { return string.Format(T(english, portuguese), args); } catch (FormatException) { return string.Format(english, args); }
    }

    internal static string CoopName => T("Co-op", "Co-op");

    // A text the mod owns and keeps in the current language: written now and re-evaluated on a language change
    // (FollowLanguage below), so the function must read the current value every time.
    internal static void Live(TMP_Text text, Func<string> value)
    {
        if (text == null || value == null) return;
        text.text = value();
        _live.Add((text, value));
        _fontLang ??= Language();
    }

    // Gives the text the game's font for the current language, and keeps it on that font when the language changes.
    internal static void ApplyGameFont(TMP_Text text, FontType type = FontType.CommonText)
    {
        if (text == null) return;
        SetFont(text, type);
        _fonted.Add((text, type));
        _fontLang ??= Language();  // the font follows the game's language
    }

    // Every 30 frames: on a language change, the registered texts get the new language's font and the live texts
    // are re-evaluated.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameLoop), nameof(GameLoop.Update))]
    private static void FollowLanguage()
    {
        if (_fontLang == null || Time.frameCount % 30 != 0) return;
        string language = Language();
        if (language == _fontLang) return;
        _fontLang = language;

        int fonted = 0;
        for (int i = _fonted.Count - 1; i >= 0; i--)
        {
            var (text, type) = _fonted[i];
            if (text == null || text.WasCollected) _fonted.RemoveAt(i);
            else { SetFont(text, type); fonted++; }
        }
        for (int i = _live.Count - 1; i >= 0; i--)
        {
            var (text, value) = _live[i];
            if (text == null || text.WasCollected) _live.RemoveAt(i);
            else try { text.text = value(); } catch { }
        }
        _cachedLanguage = null;  // the extra lives name is looked up again
        Plugin.Log.LogInfo($"[Loc] language changed to '{language}': {fonted} mod text(s) got its font.");
    }

    private static readonly List<(TMP_Text Text, FontType Type)> _fonted = new();
    private static void SetFont(TMP_Text text, FontType type)
    {
        try
        {
            if (!LocalizationManager.TryGetFontByType(type, out var font, out var material) || font == null) return;
            text.font = font;
            if (material != null) text.fontSharedMaterial = material;
        }
        catch { }
    }
    private static string _fontLang;  // the language fonts and live texts were last set for; null until one is registered

    private const string EnglishName = "Death Protections";
    private static string _cached, _cachedLanguage;
    // The game's text id for the English name, found by search when the known id is missing.
    private static int? _extraLivesHash = 0x42569B80;

    // The name of the extra lives feature in the game's language: the game's own text, else the english name.
    // Looked up once per language.
    internal static string ExtraLivesName()
    {
        string language = Language();
        if (_cached != null && _cachedLanguage == language) return _cached;
        _cachedLanguage = language;
        _cached = Lookup() ?? T(EnglishName, "Proteções de Morte");
        return _cached;
    }

    private static string Lookup()
    {
        try
        {
            var strings = LocalizationManager._strings;
            if (strings == null) return null;
            if (_extraLivesHash.HasValue && strings.TryGetValue(_extraLivesHash.Value, out var known) && !string.IsNullOrWhiteSpace(known)) return known;
            foreach (var entry in strings)
            {
                if (string.Equals(entry.Value?.Trim(), EnglishName, StringComparison.OrdinalIgnoreCase))
                {
                    _extraLivesHash = entry.Key;
                    Plugin.Log.LogInfo($"[Loc] '{EnglishName}' text id = {entry.Key}");
                    return entry.Value;
                }
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[Loc] {ex.Message}"); }
        return null;
    }
}
