/*
 * Runs once per launch: after the main menu is showing and the profile is loaded, removes the hero
 * named in the RelockHero setting from the profile's unlocked heroes, saves, and clears the
 * setting. It polls from the game loop's update at most once a second, on unscaled time.
 */
using System;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SoulstoneCoop;

internal static class CoopRelock
{
    private static bool _done;
    private static float _next;

    private static void Info(string msg) => Plugin.Log.LogInfo($"[Relock] {msg}");

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameLoop), nameof(GameLoop.Update))]
    private static void Tick()
    {
        // Once _done is set, no further work happens.
        if (_done || Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 1f;

        string want = Plugin.RelockHero.Value;
        if (string.IsNullOrWhiteSpace(want))
        {
            _done = true;
            return;
        }

        try
        {
            var mainMenu = UnityEngine.Object.FindObjectOfType<MainMenuPanel>();
            if (mainMenu == null || !mainMenu.isActiveAndEnabled) return; // wait for the menu
            var profile = Global.PlayerProfile;
            var unlocked = profile?.UnlockedCharacters;
            if (unlocked == null) return; // not there yet
            // Set before parsing, so a bad name or an exception also ends the retries.
            _done = true;

            if (!Enum.TryParse(want.Trim(), out CharactersType target))
            {
                Info($"'{want}' is not a hero: nothing done.");
                return;
            }

            var objs = unlocked.GetAllUnlockedCharacters();
            var strs = unlocked.GetAllUnlockedCharactersStrings();
            Info($"unlocked before: {string.Join(", ", strs.ToArray())}.");

            // If the target is the selected hero, the first other unlocked hero is selected
            // instead; with no other hero the selection stays.
            if (profile.SelectedCharacter != null && profile.SelectedCharacter.CharacterIdAsEnum == target)
            {
                for (int i = 0; i < objs.Count; i++)
                    if (objs[i] != target)
                    {
                        profile.SelectedCharacter.CharacterIdAsEnum = objs[i];
                        Info($"{target} was selected: now {objs[i]}.");
                        break;
                    }
            }

            string tStr = CharactersTypeNames.GetStringId(target);
            int removed = 0;
            // Both the enum list and the string id list are cleaned, and removed counts entries
            // from both.
            for (int i = objs.Count - 1; i >= 0; i--)
                if (objs[i] == target) { objs.RemoveAt(i); removed++; }
            for (int i = strs.Count - 1; i >= 0; i--)
                if (strs[i] == tStr) { strs.RemoveAt(i); removed++; }

            // The cache is set up again even when nothing was removed, but the profile is saved
            // only when something changed.
            PlayerProfileAccessCache.SetupUnlockedCharacters(unlocked);
            if (removed > 0)
                PlayerDataUtil.Default.RequestSaveAll(profile);

            Info($"{target}: {(removed > 0 ? "taken out and saved" : "was not in the list")}. Unlocked now: {string.Join(", ", unlocked.GetAllUnlockedCharactersStrings().ToArray())}.");
            // Clearing the setting keeps later launches from removing the hero again.
            Plugin.RelockHero.Value = "";
        }
        catch (System.Exception e)
        {
            _done = true;
            Plugin.Log.LogError("[Relock] " + e);
        }
    }
}
