// Stand-in for the game's LocalizationManager (Assembly-CSharp): the current language and its strings
// by key hash, and the fonts the host gives it; only the members the plug-in uses.
using Il2CppSystem.Collections.Generic;
using TMPro;
using UnityEngine;

public static class LocalizationManager
{
    public static string CurrentLanguageCode = "";
    public static Dictionary<int, string> _strings = new Dictionary<int, string>();

    // The current language's font and material for each font type; the host fills it (none by default).
    public static System.Collections.Generic.Dictionary<FontType, (TMP_FontAsset Font, Material Material)> Fonts = new();

    public static bool TryGetFontByType(FontType type, out TMP_FontAsset font, out Material material)
    {
        font = null;
        material = null;
        if (!Fonts.TryGetValue(type, out var f)) return false;
        font = f.Font;
        material = f.Material;
        return true;
    }

    public static bool TryGetLocalizedString(string key, out string value)
    {
        value = null;
        return key != null && _strings.TryGetValue(KeyHash(key), out value);
    }

    public static bool TryGetLocalizedString(CharactersType characterId, out string value) => TryGetLocalizedString(characterId.ToString(), out value);

    public static string GetLocalizedStringOrDefaultToKey(string key) => TryGetLocalizedString(key, out var value) ? value : key;

    // The key of a string in _strings: a stable 32-bit FNV-1a hash of its name (the stand-in's own).
    private static int KeyHash(string key)
    {
        uint hash = 2166136261;
        foreach (char c in key) { hash ^= c; hash *= 16777619; }
        return unchecked((int)hash);
    }
}
