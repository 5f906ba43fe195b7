using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SoulstoneCoop.Online
{
    // The run's difficulty is the host's. Every PC saves its map progress with the host's
    // difficulty: the host tells, every few seconds, how many affixes he has selected on each
    // affix tier; the others save map progress saying so.
    internal static class NetDifficulty
    {
        internal const byte MsgDifficulty = 26;

        /// <summary>
        /// The host's selected count per tier. Empty means no host data yet, and then this PC saves
        /// with its own difficulty.
        /// </summary>
        static readonly Dictionary<AffixTier, int> _host = new();
        const float MinGain = 0.10f; // a win at 0 affixes on the host's difficulty still counts a decile
        static float _next;

        static void Info(string msg) { Plugin.Log.LogInfo("[Online] " + msg); OnlineLog.Write(msg); }

        // =========================================================================================
        // Host: tell the room the difficulty of this PC

        internal static void Tick()
        {
            // Only the host sends, at most every 5 s.
            if (!OnlineSession.IsHost || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 5f;
            try
            {
                var col = Global.AffixCollection;
                var tiers = col?.AffixTiers;
                var sel = GameManagerUtil.AffixGameplayData?.SelectedAffixes;
                // The tier count travels in one byte; capping it at 40 keeps the body at most 202
                // bytes.
                if (tiers == null || sel == null || tiers.Length == 0 || tiers.Length > 40) return;
                // The layout is [type][count], then 5 bytes per tier: a tier byte and an Int32
                // selected count. For example, 3 tiers make 2 + 15 = 17 bytes.
                var body = new byte[2 + tiers.Length * 5];
                body[0] = MsgDifficulty; body[1] = (byte)tiers.Length;
                for (int i = 0; i < tiers.Length; i++)
                {
                    col.CheckIfRequiredAffixesPerTierAreSelected(tiers[i], sel, out _, out int cur, out _);
                    body[2 + i * 5] = (byte)tiers[i].Tier;
                    BitConverter.TryWriteBytes(new Span<byte>(body, 3 + i * 5, 4), cur);
                }
                OnlineSession.SendGuests(body, true);
            }
            catch { }
        }

        internal static void Receive(ulong from, byte[] b)
        {
            // Only the host's messages count, and a body shorter than its stated tier count is
            // dropped unread.
            if (from != OnlineSession.HostId || b.Length < 2 || b.Length < 2 + b[1] * 5) return;
            // Each message replaces the whole table, so tiers missing from it fall back to 0.
            _host.Clear();
            for (int i = 0; i < b[1]; i++)
                _host[(AffixTier)b[2 + i * 5]] = BitConverter.ToInt32(b, 3 + i * 5);
        }

        /// <summary>
        /// A new run forgets the last host's table until the next message, up to 5 s later.
        /// </summary>
        [HarmonyPatch(typeof(FightScreenPanel), nameof(FightScreenPanel.Open)), HarmonyPostfix]
        static void NewRun() => _host.Clear();

        // =========================================================================================
        // The map progress of the run, done here with the host's difficulty instead of this PC's own

        static Il2CppSystem.Collections.Generic.List<string> _mine;
        static bool _swapped;

        /// <summary>
        /// Must run right before SaveSurvivorsMapProgressToPlayerProfile. The game then saves this
        /// run as 0 affixes, and the finalizer adds the host-based tier gain.
        /// </summary>
        internal static void BeforeMapProgress()
        {
            // Cleared first, so a call with no host data leaves the finalizer with nothing to
            // restore.
            _swapped = false;
            if (_host.Count == 0) return;
            var data = GameManagerUtil.AffixGameplayData;
            if (data == null) return;
            _mine = data.SelectedAffixes;
            data.SelectedAffixes = new Il2CppSystem.Collections.Generic.List<string>(); // this run counts as 0 affixes (this PC's list comes back in After)
            _swapped = true;
        }

        /// <summary>
        /// A finalizer runs even when the save throws, so the list is always put back; the
        /// exception is returned unchanged.
        /// </summary>
        [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.SaveSurvivorsMapProgressToPlayerProfile)), HarmonyFinalizer]
        static Exception AfterMapProgress(Exception __exception, float mapProgress)
        {
            if (!_swapped) return __exception;
            _swapped = false;
            try
            {
                GameManagerUtil.AffixGameplayData.SelectedAffixes = _mine; // this PC's own list is back
                Info($"map progress of this match: {mapProgress:P1}{(mapProgress >= 1f ? "" : " (below 100%: no difficulty tier moves)")}.");
                // Only a full clear (mapProgress 1.0 or more) moves a tier.
                if (mapProgress >= 1f) FillCurrentTier();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Online] map progress by the host's difficulty: " + e.Message); }
            return __exception;
        }

        // The first tier not yet full gains the share of the host's affixes on it (at least
        // MinGain), and the achievement for that tier's progress is updated.
        static void FillCurrentTier()
        {
            var scene = SceneManager.GetActiveScene().name;
            var profile = Global.PlayerProfile;
            var col = Global.AffixCollection;
            if (profile?.MapProgression == null || col?.AffixTiers == null) return;
            // Progress is looked up by the active scene's name; with no entry for it, nothing
            // changes.
            if (!profile.MapProgression.TryGetMapProgressionById(scene, out var map) || map == null) return;
            map.AffixTierProgression ??= new Il2CppSystem.Collections.Generic.List<PlayerProfileAffixTierProgressionData>();
            var list = map.AffixTierProgression;

            foreach (var tier in col.AffixTiers)
            {
                if (tier == null) continue;
                PlayerProfileAffixTierProgressionData cur = null;
                // If a tier appears twice, the last entry wins.
                for (int i = 0; i < list.Count; i++) if (list[i] != null && list[i].Tier == tier.Tier) cur = list[i];
                float before = cur != null ? cur.Progression : 0f;
                // Tiers go in AffixTiers order, and only the first one below 100% gains.
                if (before >= 1f) continue; // look for the first tier not done yet

                col.CheckIfRequiredAffixesPerTierAreSelected(tier, _mine, out _, out _, out int max); // this PC's affixes: max is the affix count of the tier
                _host.TryGetValue(tier.Tier, out int theirs);
                // For example, the host at 3 of 12 gives 0.25; 0 of 12, or a tier with max 0,
                // gives 0.10.
                float gain = max > 0 ? Math.Max(MinGain, (float)theirs / max) : MinGain;
                // Capped at 100%: 0.90 + 0.25 gives 1.00.
                float after = Math.Min(1f, before + gain);
                Info($"map progress on '{scene}', tier {tier.Tier}: {before:P0} -> {after:P0} (host's difficulty {theirs} of {max}).");
                if (cur == null) { cur = new PlayerProfileAffixTierProgressionData { Tier = tier.Tier }; list.Add(cur); }
                cur.Progression = after;
                var ach = Global.AchievementCollection;
                ach?.UpdateReachAffixTierProgressionPerMapAchievements(scene, tier.Tier, after, profile.AchievementProgression, profile.TrackableUnlocks);
                // One tier per cleared run.
                return;
            }
        }
    }
}
