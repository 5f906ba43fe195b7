/*
 * Merges the per-kind save files of two slots into an output slot, and also offers two
 * diagnostics: a skill-tree dump of two slots and a slot check that reads a profile through the
 * game's loader. Run walks the Kinds list. For each kind, Newest picks the highest-Version
 * decodable copy in each slot, and Merge changes slot A's deserialized object in place with B's
 * data. The changed A object is then serialized under the output slot and read back. Merge's cases
 * use Has and UnionStrings for list membership. Check and Tick share the static _check,
 * _checkProfile, _corrupted and _backups fields: Check must start the coroutine, Tick advances it
 * step by step and stores a summary in _checkResult, and a later Check with no argument returns
 * that summary.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace SoulstoneCoop;

// Merges two save slots into a third. For every save kind it reads the
// newest decodable copy of slot A and of slot B, folds B into A where both
// exist, and writes the result with GSSaveFileSystemUtil.SerializeToFile.
// Each written file is read back, and a report goes to merge-report.txt in
// the output directory.
//
// Where a value is worth more, the HIGHER value survives:
//   - numbers: higher (soulstones, stat counters, tree levels)
//   - matches: lists concatenated
//   - set-like lists (unlocked ids, characters, weapons, 'new' badges,
//     completed affixes): A ∪ B, dedup
//   - progression objects (character/mastery/crusade/achievement/map
//     progress, weapon levels, tree nodes): keyed by what identifies the
//     entry; keep the higher level/progression
//   - per character blocks (selections, skins, presets, resources):
//     B's only where A has none for that character
//
//   savemerge SLOT_A SLOT_B OUT_SLOT OUT_DIR [SOURCE_DIR]
internal static class SaveMerge
{
    /// <summary>
    /// Sets the order of processing and of report lines; a kind missing from this array is neither
    /// read nor written. PlayerSettings is the only kind listed here with no case in Merge, so when
    /// both slots hold it, A's copy is written unchanged.
    /// </summary>
    private static readonly SaveFileKind[] Kinds =
    {
        SaveFileKind.Metadata,
        SaveFileKind.PlayerSettings,
        SaveFileKind.Currencies,
        SaveFileKind.UnlockedCharacters,
        SaveFileKind.UnlockedWeapons,
        SaveFileKind.SelectedWeaponPerCharacter,
        SaveFileKind.SelectedSkinPerCharacter,
        SaveFileKind.Inventory,
        SaveFileKind.SkillTree,
        SaveFileKind.CompletedCharacterSkillTrees,
        SaveFileKind.MapProgression,
        SaveFileKind.GameStats,
        SaveFileKind.GameStatsMatchHistory,
        SaveFileKind.CharacterProgression,
        SaveFileKind.AchievementProgression,
        SaveFileKind.RunesPresets,
        SaveFileKind.MasteryProgression,
        SaveFileKind.WeaponsLevel,
        SaveFileKind.TrackableUnlocks,
        SaveFileKind.ResourcesStates,
        SaveFileKind.ProgressCheckpoint,
        SaveFileKind.PlayedVoiceOverTriggerId,
        SaveFileKind.CrusadeProgression,
    };

    /// <summary>
    /// Every kind's file stem is its enum name in lower case, so GameStatsMatchHistory becomes
    /// "gamestatsmatchhistory". PlayedVoiceOverTriggerId is the one exception and gets a fixed stem
    /// instead.
    /// </summary>
    private static string FileName(SaveFileKind k) => k == SaveFileKind.PlayedVoiceOverTriggerId
        ? "playedvoiceovertrigger"
        : k.ToString().ToLowerInvariant();

    /// <summary>
    /// Builds dir/playerProfile-SLOT-STEM.savgs; slot 2 and Currencies give
    /// "playerProfile-2-currencies.savgs". Newest derives the numbered copies from this same path
    /// and Run names the output files with it, so input and output names stay in step.
    /// </summary>
    internal static string PathOf(string dir, int slot, SaveFileKind k)
        => System.IO.Path.Combine(dir, "playerProfile-" + slot + "-" + FileName(k) + ".savgs");

    internal static string Run(string[] a)
    {
        // Fewer than four arguments returns the usage text without creating the output directory
        // or touching any file.
        if (a.Length < 4)
        {
            return "usage: savemerge SLOT_A SLOT_B OUT_SLOT OUT_DIR [SOURCE_DIR]";
        }
        // The slot numbers are parsed outside the per-kind try, so a non-numeric slot makes
        // int.Parse throw out of Run before any file is written or any report exists.
        var slotA = int.Parse(a[0]);
        var slotB = int.Parse(a[1]);
        var outSlot = int.Parse(a[2]);
        var outDir = a[3];
        // The optional fifth argument replaces the game's persistent data folder as the place both
        // input slots are read from; output always goes to OUT_DIR.
        var src = a.Length > 4 ? a[4] : Application.persistentDataPath;
        // Created up front because both the per-kind output files and the report are written into
        // this directory.
        System.IO.Directory.CreateDirectory(outDir);
        var report = new StringBuilder();
        foreach (var k in Kinds)
        {
            // Each kind has its own try, so a kind that throws while reading, merging, writing or
            // reading back adds one ERROR line and the loop goes on with the next kind.
            try
            {
                var ra = Newest(src, slotA, k, out var pa);
                var rb = Newest(src, slotB, k, out var pb);
                // When neither slot has a decodable copy, nothing is written for this kind, so the
                // output slot simply lacks that file.
                if (ra == null && rb == null)
                {
                    report.AppendLine(k + ": in neither");
                    continue;
                }
                // o starts as A's object. Merge changes that same object in place, so after Merge
                // returns, o already holds the merged data and only Merge's note string is kept.
                var o = ra;
                string note;
                // An object found only in B is written exactly as it was read, with no merge pass.
                if (ra == null)
                {
                    o = rb;
                    note = "only in B, taken";
                }
                else if (rb == null)
                {
                    note = "only in A, kept";
                }
                else
                {
                    note = Merge(k, ra, rb);
                }
                var outPath = PathOf(outDir, outSlot, k);
                // The output file for this kind is named for OUT_SLOT inside OUT_DIR, independent
                // of where the inputs came from.
                GSSaveFileSystemUtil.SerializeToFile(outPath, k, o);
                // The file just written is deserialized again. A null result marks the report line
                // READ-BACK FAILED, while an exception here is caught below as ERROR.
                var back = GSSaveFileSystemUtil.DeserializeFromFile(outPath, k);
                // Example line: "Currencies [base v12 + -1 v9]: ..." The bracket shows which copy
                // of A and which of B Newest picked, with "-" for a slot that had none.
                report.AppendLine(k + " [" + pa + " + " + pb + "]: " + note + (back == null ? " | READ-BACK FAILED" : ""));
            }
            catch (Exception e)
            {
                report.AppendLine(k + ": ERROR " + e.Message);
            }
        }
        var text = report.ToString();
        // WriteAllText replaces any report left by an earlier run in the same directory.
        System.IO.File.WriteAllText(System.IO.Path.Combine(outDir, "merge-report.txt"), text);
        Plugin.StaticLog.LogInfo("[SoulstoneCoop][savemerge]\n" + text);
        // The returned copy is flattened to one line: carriage returns are dropped and each line
        // break becomes " || ".
        return text.Replace("\r", "").Replace("\n", " || ");
    }

    // Of the primary ".savgs" and its "-1".."-9" copies, the one that
    // decodes with the highest Version. A copy that fails to decode is
    // skipped, so a corrupt primary doesn't lose the file.
    private static SaveVersioning Newest(string dir, int slot, SaveFileKind k, out string picked)
    {
        SaveVersioning best = null;
        // "-" stays as the pick when no copy decodes, and the method then returns null.
        picked = "-";
        // Index 0 is the primary file and 1 to 9 are the numbered copies. All ten names are tried,
        // even when earlier ones are absent.
        for (var n = 0; n <= 9; n++)
        {
            // A numbered copy inserts -N before the extension; slot 0, Currencies, N 3 gives
            // "playerProfile-0-currencies-3.savgs".
            var p = n == 0 ? PathOf(dir, slot, k) : PathOf(dir, slot, k).Replace(".savgs", "-" + n + ".savgs");
            if (!System.IO.File.Exists(p))
            {
                continue;
            }
            SaveVersioning v = null;
            try
            {
                // Any exception from decoding is swallowed and handled like a null result, so it
                // only removes that copy from the choice.
                v = GSSaveFileSystemUtil.DeserializeFromFile(p, k);
            }
            catch
            {
            }
            // The strict greater-than means a tie in Version keeps the copy met first, so the
            // primary beats a numbered copy of equal Version. Example: base v5, -1 v7, -2 v7 picks
            // "-1 v7".
            if (v != null && (best == null || v.Version > best.Version))
            {
                best = v;
                picked = (n == 0 ? "base" : "-" + n) + " v" + v.Version;
            }
        }
        return best;
    }

    // B's values folded into A (A is the base). Returns what it merged.
    private static string Merge(SaveFileKind k, SaveVersioning ra, SaveVersioning rb)
    {
        // Each case casts both objects to the kind's profile type and writes only into ra's
        // object. Where B's list entries are taken, B's entry objects themselves are added to A's
        // lists. The returned string becomes the report note.
        switch (k)
        {
            case SaveFileKind.Currencies:
                {
                    var ca = ra.Cast<PlayerProfileCurrencies>();
                    var cb = rb.Cast<PlayerProfileCurrencies>();
                    // before is captured ahead of the Math.Max lines so the report can still show
                    // A's original amounts. Example: A 100/0/..., B 250/3/... gives 250/3/...
                    var before = ca.MinorSoulstones + "/" + ca.CorruptedSoulstones + "/" + ca.VileSoulstones + "/" + ca.WickedSoulstones + "/" + ca.HatefulSoulstones + "/" + ca.RogueSoulstones;
                    // Each currency is maximized on its own, so the result can combine A's amount
                    // of one stone with B's of another. Amounts are never summed.
                    ca.MinorSoulstones = Math.Max(ca.MinorSoulstones, cb.MinorSoulstones);
                    ca.CorruptedSoulstones = Math.Max(ca.CorruptedSoulstones, cb.CorruptedSoulstones);
                    ca.VileSoulstones = Math.Max(ca.VileSoulstones, cb.VileSoulstones);
                    ca.WickedSoulstones = Math.Max(ca.WickedSoulstones, cb.WickedSoulstones);
                    ca.HatefulSoulstones = Math.Max(ca.HatefulSoulstones, cb.HatefulSoulstones);
                    ca.RogueSoulstones = Math.Max(ca.RogueSoulstones, cb.RogueSoulstones);
                    return "A " + before + ", B " + cb.MinorSoulstones + "/" + cb.CorruptedSoulstones + "/" + cb.VileSoulstones + "/" + cb.WickedSoulstones + "/" + cb.HatefulSoulstones + "/" + cb.RogueSoulstones + " -> " + ca.MinorSoulstones + "/" + ca.CorruptedSoulstones + "/" + ca.VileSoulstones + "/" + ca.WickedSoulstones + "/" + ca.HatefulSoulstones + "/" + ca.RogueSoulstones;
                }
            // Union of unlocks: the string ids and the enum list both.
            case SaveFileKind.UnlockedCharacters:
                {
                    var ua = ra.Cast<PlayerProfileUnlockedCharacters>();
                    var ub = rb.Cast<PlayerProfileUnlockedCharacters>();
                    // The string ids and the enum list are unioned independently of each other;
                    // the final count in the report is the size of the id list only.
                    var n = UnionStrings(ua.UnlockedCharacterIds, ub.UnlockedCharacterIds, out var names);
                    var m = 0;
                    // An enum value from B is added only when A's list lacks it, so values A
                    // already has are not repeated.
                    foreach (var x in ub.UnlockedCharacterIdsEnums)
                    {
                        if (!ua.UnlockedCharacterIdsEnums.Contains(x))
                        {
                            ua.UnlockedCharacterIdsEnums.Add(x);
                            m++;
                        }
                    }
                    return "+" + n + " ids (" + names + "), +" + m + " enums, now " + ua.UnlockedCharacterIds.Count;
                }
            case SaveFileKind.UnlockedWeapons:
                {
                    var ua = ra.Cast<PlayerProfileUnlockedWeapons>();
                    var ub = rb.Cast<PlayerProfileUnlockedWeapons>();
                    var n = UnionStrings(ua.UnlockedWeaponIds, ub.UnlockedWeaponIds, out var names);
                    return "+" + n + " (" + names + "), now " + ua.UnlockedWeaponIds.Count;
                }
            case SaveFileKind.SelectedWeaponPerCharacter:
                {
                    var sa = ra.Cast<PlayerProfileSelectedWeaponPerCharacter>();
                    var sb = rb.Cast<PlayerProfileSelectedWeaponPerCharacter>();
                    var n = 0;
                    // Selections are matched by CharacterId. A character that already has a
                    // selection in A keeps A's choice whatever B chose; only characters absent
                    // from A get B's entry.
                    foreach (var bb in sb.WeaponPerCharacter)
                    {
                        if (!Has(sa.WeaponPerCharacter, w => w.CharacterId == bb.CharacterId))
                        {
                            sa.WeaponPerCharacter.Add(bb);
                            n++;
                        }
                    }
                    return "+" + n + " characters' selections";
                }
            case SaveFileKind.SelectedSkinPerCharacter:
                {
                    var sa = ra.Cast<PlayerProfileSelectedSkinPerCharacter>();
                    var sb = rb.Cast<PlayerProfileSelectedSkinPerCharacter>();
                    var n = 0;
                    // The same rule as weapon selections: a B skin entry is added only for a
                    // CharacterId A has no entry for.
                    foreach (var bb in sb.SkinsPerCharacter)
                    {
                        if (!Has(sa.SkinsPerCharacter, w => w.CharacterId == bb.CharacterId))
                        {
                            sa.SkinsPerCharacter.Add(bb);
                            n++;
                        }
                    }
                    return "+" + n + " characters' skins";
                }
            case SaveFileKind.Inventory:
                {
                    var ia = ra.Cast<PlayerProfileInventory>();
                    var ib = rb.Cast<PlayerProfileInventory>();
                    var raised = 0;
                    var added = 0;
                    // Items are keyed by ItemId and quantities take the maximum, not the sum. A 5
                    // and B 8 of one item gives 8; A 8 and B 5 leaves 8.
                    foreach (var it in ib.Items)
                    {
                        InventoryItemData mine = null;
                        // The search runs over A's list as it grows. If B holds two entries with
                        // one ItemId, the second finds the first once it has been added, and only
                        // a higher quantity from it can apply.
                        foreach (var x in ia.Items)
                        {
                            if (x.ItemId == it.ItemId)
                            {
                                mine = x;
                                break;
                            }
                        }
                        if (mine == null)
                        {
                            ia.Items.Add(it);
                            added++;
                        }
                        else if (it.Quantity > mine.Quantity)
                        {
                            mine.Quantity = it.Quantity;
                            raised++;
                        }
                    }
                    // The kinds figure is the number of item entries after merging.
                    return raised + " raised, " + added + " added, " + ia.Items.Count + " kinds";
                }
            // Skill tree: nodes keyed by item id. A node only B has is
            // added; where B's level is higher, A's entry is replaced by
            // B's and the index is rebuilt.
            case SaveFileKind.SkillTree:
                {
                    var ta = ra.Cast<PlayerProfileSkillTree>();
                    var tb = rb.Cast<PlayerProfileSkillTree>();
                    var keptA = 0;
                    var added = 0;
                    var unread = 0;
                    // A's nodes, indexed by id: position and level.
                    var byId = new System.Collections.Generic.Dictionary<string, (int Pos, int Level)>();
                    var l = 0;
                    SkillTreeItemSO it = null;
                    // Entries that TryGetIndex can't read, or that give a null item, stay out of
                    // the index, so no B node is ever compared with them or replaces them.
                    for (var p = 0; p < ta.GetCount(); p++)
                    {
                        // l and it receive the level and the item of entry p through ref, and the
                        // same variables are reused for every entry.
                        if (ta.TryGetIndex(p, ref l, ref it) && it != null)
                        {
                            // If A holds one id twice, the index keeps the later position and
                            // level.
                            byId[it.Id] = (p, l);
                        }
                    }
                    var lb = 0;
                    SkillTreeItemSO itb = null;
                    for (var i = 0; i < tb.GetCount(); i++)
                    {
                        // An unreadable B entry is only counted; it never changes A.
                        if (!tb.TryGetIndex(i, ref lb, ref itb) || itb == null)
                        {
                            unread++;
                            continue;
                        }
                        if (!byId.TryGetValue(itb.Id, out var mine))
                        {
                            ta.Add(lb, itb);
                            // The new node is indexed at GetCount() - 1, the last position, so a
                            // later B node with the same id is compared against this level.
                            byId[itb.Id] = (ta.GetCount() - 1, lb);
                            added++;
                        }
                        else if (lb > mine.Level)
                        {
                            // Raising removes A's entry and adds B's item with B's level.
                            // Positions recorded before the removal may no longer match, so the
                            // index is rebuilt in full before the next B node is looked up.
                            ta.RemoveAt(mine.Pos);
                            ta.Add(lb, itb);
                            byId.Clear();
                            for (var p = 0; p < ta.GetCount(); p++)
                            {
                                if (ta.TryGetIndex(p, ref l, ref it) && it != null)
                                {
                                    byId[it.Id] = (p, l);
                                }
                            }
                            // keptA counts raised nodes. A B level equal to or below A's leaves
                            // A's node untouched and is not counted.
                            keptA++;
                        }
                    }
                    // A's count in the report is the merged count minus the nodes added. B's count
                    // is its full count, including unreadable entries.
                    return "A " + (ta.GetCount() - added) + " nodes, B " + tb.GetCount() + ": " + keptA + " raised, " + added + " added, " + unread + " unreadable";
                }
            // Completed trees: types only, union.
            case SaveFileKind.CompletedCharacterSkillTrees:
                {
                    var ca = ra.Cast<PlayerProfileCompletedCharacterSkillTrees>();
                    var cb = rb.Cast<PlayerProfileCompletedCharacterSkillTrees>();
                    var n = 0;
                    // A completed-tree type from B is added only when A's list lacks it; the count
                    // of new types is returned.
                    foreach (var t in cb.Characters)
                    {
                        if (!ca.Characters.Contains(t))
                        {
                            ca.Characters.Add(t);
                            n++;
                        }
                    }
                    return "+" + n;
                }
            // Map progression, per map: a map only B has is added; otherwise
            // the higher normal-mode completeness, the union of completed
            // affixes, and per affix tier the higher progression.
            case SaveFileKind.MapProgression:
                {
                    var ma = ra.Cast<PlayerProfileMapProgression>();
                    var mb = rb.Cast<PlayerProfileMapProgression>();
                    var added = 0;
                    var raised = 0;
                    var affixes = 0;
                    // Maps are matched by MapId. A map only B has is added whole, including its
                    // completed affixes and tier entries, and is not merged any further.
                    foreach (var mbd in mb.MapProgression)
                    {
                        PlayerProfileMapProgressionData mad = null;
                        foreach (var x in ma.MapProgression)
                        {
                            if (x.MapId == mbd.MapId)
                            {
                                mad = x;
                                break;
                            }
                        }
                        if (mad == null)
                        {
                            ma.MapProgression.Add(mbd);
                            added++;
                            continue;
                        }
                        // A raised normal-mode completeness counts toward raised, alongside the
                        // tier changes below.
                        if (mbd.NormalModeCompleteness > mad.NormalModeCompleteness)
                        {
                            mad.NormalModeCompleteness = mbd.NormalModeCompleteness;
                            raised++;
                        }
                        // Completed affixes are unioned with UnionStrings; only the number of new
                        // affixes goes into the report, and their names are dropped.
                        affixes += UnionStrings(mad.CompletedAffixes, mbd.CompletedAffixes, out var _);
                        // Tiers are matched by Tier. A tier only B has is added and counts as
                        // raised, and so does each higher Progression. Example: A tier 2 at 40,
                        // against B tier 2 at 60 and tier 3 at 10, raises two values.
                        foreach (var tb in mbd.AffixTierProgression)
                        {
                            PlayerProfileAffixTierProgressionData tad = null;
                            foreach (var x in mad.AffixTierProgression)
                            {
                                if (x.Tier == tb.Tier)
                                {
                                    tad = x;
                                    break;
                                }
                            }
                            if (tad == null)
                            {
                                mad.AffixTierProgression.Add(tb);
                                raised++;
                            }
                            else if (tb.Progression > tad.Progression)
                            {
                                tad.Progression = tb.Progression;
                                raised++;
                            }
                        }
                    }
                    // Because raised mixes completeness raises, tier raises and added tiers, the
                    // figure is a count of changes rather than of maps.
                    return added + " maps added, " + raised + " values raised, +" + affixes + " completed affixes";
                }
            // Stats: counters take the higher value; record matches stay
            // A's, B's only filling in where A has none.
            case SaveFileKind.GameStats:
                {
                    var gsA = ra.Cast<PlayerProfileGameStats>();
                    var gsB = rb.Cast<PlayerProfileGameStats>();
                    // The four totals are maximized separately, so the result can hold A's kill
                    // total with B's boss total.
                    gsA.TotalEnemiesKilled = Math.Max(gsA.TotalEnemiesKilled, gsB.TotalEnemiesKilled);
                    gsA.TotalElitesKilled = Math.Max(gsA.TotalElitesKilled, gsB.TotalElitesKilled);
                    gsA.TotalBossesKilled = Math.Max(gsA.TotalBossesKilled, gsB.TotalBossesKilled);
                    gsA.TotalEnemiesThrownIntoTheVoid = Math.Max(gsA.TotalEnemiesThrownIntoTheVoid, gsB.TotalEnemiesThrownIntoTheVoid);
                    // Record matches are never compared. A's record stands even when B's is
                    // better, and B's is taken only where A's field is null.
                    if (gsA.HighestAffixLevelMatch == null)
                    {
                        gsA.HighestAffixLevelMatch = gsB.HighestAffixLevelMatch;
                    }
                    if (gsA.HighestEndlessLevelMatch == null)
                    {
                        gsA.HighestEndlessLevelMatch = gsB.HighestEndlessLevelMatch;
                    }
                    if (gsA.HighestBossRushLevelMatch == null)
                    {
                        gsA.HighestBossRushLevelMatch = gsB.HighestBossRushLevelMatch;
                    }
                    if (gsA.FastestMatch == null)
                    {
                        gsA.FastestMatch = gsB.FastestMatch;
                    }
                    if (gsA.FastestMatchMastery == null)
                    {
                        gsA.FastestMatchMastery = gsB.FastestMatchMastery;
                    }
                    if (gsA.HighestMasteryTierAndDynamicLevel == null)
                    {
                        gsA.HighestMasteryTierAndDynamicLevel = gsB.HighestMasteryTierAndDynamicLevel;
                    }
                    if (gsA.FastestMatchCrusade == null)
                    {
                        gsA.FastestMatchCrusade = gsB.FastestMatchCrusade;
                    }
                    if (gsA.HighestCrusadeTierAndDynamicLevel == null)
                    {
                        gsA.HighestCrusadeTierAndDynamicLevel = gsB.HighestCrusadeTierAndDynamicLevel;
                    }
                    return "totals max (kills " + gsA.TotalEnemiesKilled + ", elites " + gsA.TotalElitesKilled + ", bosses " + gsA.TotalBossesKilled + "); records A's";
                }
            case SaveFileKind.GameStatsMatchHistory:
                {
                    var ha = ra.Cast<PlayerProfileGameStatsMatchHistory>();
                    var hb = rb.Cast<PlayerProfileGameStatsMatchHistory>();
                    // n is counted from B before anything is appended, so it is the number of B
                    // matches added, not the new total.
                    var n = hb.MatchesHistoryData.Count + hb.MasteryMatchesHistoryData.Count + hb.CrusadeMatchesHistoryData.Count;
                    // Matches are appended without a duplicate check, so a match present in both
                    // slots appears twice, and merging a slot with itself doubles its history.
                    foreach (var m in hb.MatchesHistoryData)
                    {
                        ha.MatchesHistoryData.Add(m);
                    }
                    foreach (var m in hb.MasteryMatchesHistoryData)
                    {
                        ha.MasteryMatchesHistoryData.Add(m);
                    }
                    foreach (var m in hb.CrusadeMatchesHistoryData)
                    {
                        ha.CrusadeMatchesHistoryData.Add(m);
                    }
                    return "+" + n + " matches of B";
                }
            // Character prestige, per character: a character only B has is
            // added; otherwise B's is taken if its prestige level is higher,
            // or equal with more prestige.
            case SaveFileKind.CharacterProgression:
                {
                    var pa = ra.Cast<PlayerProfileCharacterProgression>();
                    var pb = rb.Cast<PlayerProfileCharacterProgression>();
                    var sb = new StringBuilder();
                    // Progress entries are matched by CharacterId; a character missing from A gets
                    // B's whole entry and is reported with its prestige level.
                    foreach (var p in pb.Progress)
                    {
                        PlayerProfileCharacterProgressionData pd = null;
                        foreach (var x in pa.Progress)
                        {
                            if (x.CharacterId == p.CharacterId)
                            {
                                pd = x;
                                break;
                            }
                        }
                        if (pd == null)
                        {
                            pa.Progress.Add(p);
                            sb.Append(" +" + p.CharacterId + "(p" + p.CharacterPrestigeLevel + ")");
                        }
                        else if (p.CharacterPrestigeLevel > pd.CharacterPrestigeLevel || (p.CharacterPrestigeLevel == pd.CharacterPrestigeLevel && p.CharacterPrestige > pd.CharacterPrestige))
                        {
                            // Reached when B ranks higher, with level compared first and prestige
                            // only on equal level: A p2 with 900 loses to B p3 with 0, and A p2
                            // with 500 loses to B p2 with 700. The report text is built before the
                            // assignment so it shows the old level.
                            sb.Append(" " + p.CharacterId + " p" + pd.CharacterPrestigeLevel + "->p" + p.CharacterPrestigeLevel);
                            // Level and prestige are copied onto A's entry together, so in this
                            // branch both come from B.
                            pd.CharacterPrestigeLevel = p.CharacterPrestigeLevel;
                            pd.CharacterPrestige = p.CharacterPrestige;
                        }
                    }
                    // An empty builder means no character was added or raised.
                    return sb.Length == 0 ? "A's higher everywhere" : sb.ToString().Trim();
                }
            // Achievements: union of ids, and for the same id the higher
            // progression. The unlock date is taken from B only when A has
            // none set.
            case SaveFileKind.AchievementProgression:
                {
                    var aa = ra.Cast<PlayerProfileAchievementProgression>();
                    var ab = rb.Cast<PlayerProfileAchievementProgression>();
                    var added = 0;
                    var raised = 0;
                    // Achievements are matched by AchievementId; one only B has is added whole,
                    // with its progression and date.
                    foreach (var abp in ab.Achievements)
                    {
                        PlayerProfileAchievementProgressionData aap = null;
                        foreach (var x in aa.Achievements)
                        {
                            if (x.AchievementId == abp.AchievementId)
                            {
                                aap = x;
                                break;
                            }
                        }
                        if (aap == null)
                        {
                            aa.Achievements.Add(abp);
                            added++;
                            continue;
                        }
                        // Progression takes the higher value. The date check below still runs when
                        // progression is equal or lower.
                        if (abp.Progression > aap.Progression)
                        {
                            aap.Progression = abp.Progression;
                            raised++;
                        }
                        // A non-zero date in A is never replaced, even by an earlier date in B.
                        if (aap.UnlockDateAsTicks == 0 && abp.UnlockDateAsTicks != 0)
                        {
                            aap.UnlockDateAsTicks = abp.UnlockDateAsTicks;
                        }
                    }
                    return added + " added, " + raised + " raised";
                }
            // Rune presets: union of whole character blocks.
            case SaveFileKind.RunesPresets:
                {
                    var ra2 = ra.Cast<PlayerProfileRunesPresets>();
                    var rb2 = rb.Cast<PlayerProfileRunesPresets>();
                    var n = 0;
                    // B's preset block for a character is added whole when A has no block for that
                    // CharacterId; otherwise none of B's presets for that character are kept.
                    foreach (var bb in rb2.RunesPresets)
                    {
                        if (!Has(ra2.RunesPresets, w => w.CharacterId == bb.CharacterId))
                        {
                            ra2.RunesPresets.Add(bb);
                            n++;
                        }
                    }
                    return "+" + n + " characters' presets";
                }
            // Mastery progression: union by character, keeping the higher
            // tier (dynamic level within the same tier) for the same one.
            case SaveFileKind.MasteryProgression:
                {
                    var ma = ra.Cast<PlayerProfileMasteryProgression>();
                    var mb = rb.Cast<PlayerProfileMasteryProgression>();
                    var sb = new StringBuilder();
                    foreach (var p in mb.Progress)
                    {
                        PlayerProfileCharacterMasteryData pd = null;
                        foreach (var x in ma.Progress)
                        {
                            if (x.CharacterId == p.CharacterId)
                            {
                                pd = x;
                                break;
                            }
                        }
                        if (pd == null)
                        {
                            ma.Progress.Add(p);
                            sb.Append(" +" + p.CharacterId);
                            continue;
                        }
                        // Tier is compared first and dynamic level only on an equal tier: A tier 3
                        // level 40 beats B tier 2 level 90, and B tier 3 level 50 beats it.
                        if (p.CharacterMasteryDifficultyTier > pd.CharacterMasteryDifficultyTier || (p.CharacterMasteryDifficultyTier == pd.CharacterMasteryDifficultyTier && p.CharacterMasteryDynamicLevel > pd.CharacterMasteryDynamicLevel))
                        {
                            sb.Append(" " + p.CharacterId + " " + pd.CharacterMasteryDifficultyTier + "/" + pd.CharacterMasteryDynamicLevel + "->" + p.CharacterMasteryDifficultyTier + "/" + p.CharacterMasteryDynamicLevel);
                            // Tier and dynamic level are copied as a pair, so they always come
                            // from the same slot.
                            pd.CharacterMasteryDifficultyTier = p.CharacterMasteryDifficultyTier;
                            pd.CharacterMasteryDynamicLevel = p.CharacterMasteryDynamicLevel;
                        }
                    }
                    return sb.Length == 0 ? "A's higher everywhere" : sb.ToString().Trim();
                }
            // Crusade: per character the higher tier (dynamic level within
            // the same tier), and the same for the overall maximum pair.
            case SaveFileKind.CrusadeProgression:
                {
                    var ca = ra.Cast<PlayerProfileCrusadeProgression>();
                    var cb = rb.Cast<PlayerProfileCrusadeProgression>();
                    var sb = new StringBuilder();
                    foreach (var p in cb.Progress)
                    {
                        PlayerProfileCharacterCrusadeData pd = null;
                        foreach (var x in ca.Progress)
                        {
                            if (x.CharacterId == p.CharacterId)
                            {
                                pd = x;
                                break;
                            }
                        }
                        if (pd == null)
                        {
                            ca.Progress.Add(p);
                            sb.Append(" +" + p.CharacterId);
                            continue;
                        }
                        if (p.DifficultyTier > pd.DifficultyTier || (p.DifficultyTier == pd.DifficultyTier && p.DynamicLevel > pd.DynamicLevel))
                        {
                            sb.Append(" " + p.CharacterId + " " + pd.DifficultyTier + "/" + pd.DynamicLevel + "->" + p.DifficultyTier + "/" + p.DynamicLevel);
                            pd.DifficultyTier = p.DifficultyTier;
                            pd.DynamicLevel = p.DynamicLevel;
                        }
                    }
                    // The overall maximum is compared as its own tier and level pair, and taken
                    // from B only as a pair. It is not recomputed from the per-character entries,
                    // and its change is not reported.
                    if (cb.OverallMaxTier > ca.OverallMaxTier || (cb.OverallMaxTier == ca.OverallMaxTier && cb.OverallMaxDynamicLevel > ca.OverallMaxDynamicLevel))
                    {
                        ca.OverallMaxTier = cb.OverallMaxTier;
                        ca.OverallMaxDynamicLevel = cb.OverallMaxDynamicLevel;
                    }
                    return sb.Length == 0 ? "A's higher everywhere" : sb.ToString().Trim();
                }
            // Weapon levels: per weapon, keep the higher level.
            case SaveFileKind.WeaponsLevel:
                {
                    var wa = ra.Cast<PlayerProfileWeaponsLevel>();
                    var wb = rb.Cast<PlayerProfileWeaponsLevel>();
                    var sb = new StringBuilder();
                    // Weapons are matched by WeaponId. One only B has is added with its level; for
                    // a shared weapon, only a strictly higher B level is copied.
                    foreach (var wd in wb.WeaponsLevel)
                    {
                        WeaponLevelByWeaponId wad = null;
                        foreach (var x in wa.WeaponsLevel)
                        {
                            if (x.WeaponId == wd.WeaponId)
                            {
                                wad = x;
                                break;
                            }
                        }
                        if (wad == null)
                        {
                            wa.WeaponsLevel.Add(wd);
                            sb.Append(" +" + wd.WeaponId + "(" + wd.WeaponLevel + ")");
                        }
                        else if (wd.WeaponLevel > wad.WeaponLevel)
                        {
                            sb.Append(" " + wd.WeaponId + " " + wad.WeaponLevel + "->" + wd.WeaponLevel);
                            wad.WeaponLevel = wd.WeaponLevel;
                        }
                    }
                    return sb.Length == 0 ? "A's higher everywhere" : sb.ToString().Trim();
                }
            // Trackables: 'new' badge ids, union for every category.
            case SaveFileKind.TrackableUnlocks:
                {
                    var ta = ra.Cast<PlayerProfileTrackableUnlocks>();
                    var tb = rb.Cast<PlayerProfileTrackableUnlocks>();
                    // Each of the five badge lists is unioned separately with Contains. No counts
                    // are kept, so the note is fixed text.
                    foreach (var v in tb.NewMaps)
                    {
                        if (!ta.NewMaps.Contains(v))
                        {
                            ta.NewMaps.Add(v);
                        }
                    }
                    foreach (var v in tb.NewCharacters)
                    {
                        if (!ta.NewCharacters.Contains(v))
                        {
                            ta.NewCharacters.Add(v);
                        }
                    }
                    foreach (var v in tb.NewCraftables)
                    {
                        if (!ta.NewCraftables.Contains(v))
                        {
                            ta.NewCraftables.Add(v);
                        }
                    }
                    foreach (var v in tb.NewRunes)
                    {
                        if (!ta.NewRunes.Contains(v))
                        {
                            ta.NewRunes.Add(v);
                        }
                    }
                    foreach (var v in tb.NewAchievements)
                    {
                        if (!ta.NewAchievements.Contains(v))
                        {
                            ta.NewAchievements.Add(v);
                        }
                    }
                    return "'new' badges joined";
                }
            // Resource states per character: B's only for a character A
            // has none for.
            case SaveFileKind.ResourcesStates:
                {
                    var ga = ra.Cast<PlayerProfileResourcesStates>();
                    var gb = rb.Cast<PlayerProfileResourcesStates>();
                    var n = 0;
                    foreach (var bb in gb.PlayerResourcesStates)
                    {
                        // Resource states are taken per CharacterId: B's block is added only for a
                        // character that has none in A, and A's blocks are never changed.
                        if (!Has(ga.PlayerResourcesStates, w => w.CharacterId == bb.CharacterId))
                        {
                            ga.PlayerResourcesStates.Add(bb);
                            n++;
                        }
                    }
                    return "+" + n + " characters";
                }
            // Progress checkpoints: flag union.
            case SaveFileKind.ProgressCheckpoint:
                {
                    var sa = ra.Cast<PlayerProfileProgressCheckpoint>();
                    var sb = rb.Cast<PlayerProfileProgressCheckpoint>();
                    var before = sa.ProgressSteps;
                    // ProgressSteps is a flag value, so OR keeps every step set in either slot: 5
                    // | 3 gives 7. before holds A's original value for the report.
                    sa.ProgressSteps |= sb.ProgressSteps;
                    return (int)before + " | " + (int)sb.ProgressSteps + " -> " + (int)sa.ProgressSteps;
                }
            // Voice-over triggers already played: union.
            case SaveFileKind.PlayedVoiceOverTriggerId:
                {
                    var va = ra.Cast<PlayerProfileVoiceOverTriggers>();
                    var vb = rb.Cast<PlayerProfileVoiceOverTriggers>();
                    var n = 0;
                    // A trigger id from B is added only when A's list lacks it; the count of new
                    // ids is returned.
                    foreach (var v in vb.PlayedVoiceOverTriggersIds)
                    {
                        if (!va.PlayedVoiceOverTriggersIds.Contains(v))
                        {
                            va.PlayedVoiceOverTriggersIds.Add(v);
                            n++;
                        }
                    }
                    return "+" + n;
                }
            // Metadata: A's, with the later last-played time. The cheated
            // flag is only reported, never written.
            case SaveFileKind.Metadata:
                {
                    var ma = ra.Cast<PlayerProfileMetadata>();
                    var mb = rb.Cast<PlayerProfileMetadata>();
                    // Only the last-played time can take B's value, when it is later. The profile
                    // name and cheated flag stay A's.
                    ma.LastPlayedUTCTicks = Math.Max(ma.LastPlayedUTCTicks, mb.LastPlayedUTCTicks);
                    return "A's ('" + ma.ProfileName + "', cheated=" + ma.IsCheatedSave + "), B '" + mb.ProfileName + "' cheated=" + mb.IsCheatedSave;
                }
        }
        // Reached by any kind without a case; among Kinds, that is only PlayerSettings.
        return "A's kept";
    }

    /// <summary>
    /// Last slot-check outcome: "not run" until Check starts a read, "running" while the coroutine
    /// steps, then Tick's summary or an ERROR text.
    /// </summary>
    private static string _checkResult = "not run";

    // What's in slot N's current save, read without merging anything. Runs
    // the game's own RequestReadOrCreateNewProfile, which is a coroutine:
    // Tick steps it, and the result comes back through `savemerge check`
    // once it's done.
    private static Il2CppSystem.Collections.IEnumerator _check;
    /// <summary>
    /// Profile object handed to the coroutine to fill in; Tick reads it only after MoveNext returns
    /// false.
    /// </summary>
    private static PlayerProfile _checkProfile;
    /// <summary>
    /// Lists handed to the coroutine alongside the profile; Tick prints _corrupted as corrupted and
    /// _backups as fromBackup.
    /// </summary>
    private static List<SaveFileKind> _corrupted;
    private static List<SaveFileKind> _backups;

    /// <summary>
    /// Prints the entry count, the UnlockedItems list size (empty when that list is null), and each
    /// entry in order as id#hash:level, or ?index for an entry TryGetIndex can't read.
    /// </summary>
    internal static string DescribeTree(PlayerProfileSkillTree t)
    {
        var seen = new System.Collections.Generic.List<string>();
        var l = 0;
        SkillTreeItemSO it = null;
        for (var i = 0; i < t.GetCount(); i++)
        {
            seen.Add(t.TryGetIndex(i, ref l, ref it) && it != null ? it.Id + "#" + it.IdHash + ":" + l : "?" + i);
        }
        return "count=" + t.GetCount() + " list=" + t.UnlockedItems?.Count + " [" + string.Join(", ", seen) + "]";
    }

    // `treediff DIR SLOT_A SLOT_B` — the skill tree of each slot.
    internal static string TreeDiff(string[] a)
    {
        // The directory comes first here, unlike savemerge, and both slots are read from that one
        // directory.
        if (a.Length < 3)
        {
            return "usage: treediff DIR SLOT_A SLOT_B";
        }
        // Uses the same copy choice as savemerge, so the bracketed pick matches what a merge would
        // read. The ?. cast leaves an absent slot as null, which gives "missing".
        var pa = Newest(a[0], int.Parse(a[1]), SaveFileKind.SkillTree, out var pA)?.Cast<PlayerProfileSkillTree>();
        var pb = Newest(a[0], int.Parse(a[2]), SaveFileKind.SkillTree, out var pB)?.Cast<PlayerProfileSkillTree>();
        return pa == null || pb == null ? "missing" : "A " + pA + ": " + DescribeTree(pa) + " || B " + pB + ": " + DescribeTree(pb);
    }

    /// <summary>
    /// Turns the game-side list into a managed sequence so that string.Join can print the kind
    /// names.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> Enumerate(List<SaveFileKind> l)
    {
        foreach (var k in l)
        {
            yield return k.ToString();
        }
    }

    /// <summary>
    /// Linear scan that returns true on the first match and false for an empty list. Merge uses it
    /// to test whether A already holds a block for a CharacterId.
    /// </summary>
    private static bool Has<T>(List<T> list, System.Func<T, bool> pred)
    {
        foreach (var x in list)
        {
            if (pred(x))
            {
                return true;
            }
        }
        return false;
    }

    // Adds to `into` every string of `from` it doesn't hold yet. Returns how
    // many were new, and which (capped at 12).
    private static int UnionStrings(List<string> into, List<string> from, out string added)
    {
        var names = new System.Collections.Generic.List<string>();
        foreach (var s in from)
        {
            // Contains also sees strings added earlier in this call, so a string repeated in from
            // is added only once.
            if (!into.Contains(s))
            {
                into.Add(s);
                names.Add(s);
            }
        }
        // Example: 15 new strings give the first 12 joined by commas plus ",...", while 15 is
        // returned.
        added = string.Join(",", names.Take(12)) + (names.Count > 12 ? ",..." : "");
        return names.Count;
    }

    /// <summary>
    /// With no argument, only the stored _checkResult is returned. With a slot number, a new read
    /// is started, and Tick must then drive it to the end.
    /// </summary>
    internal static string Check(string[] a)
    {
        if (a.Length == 0)
        {
            return _checkResult;
        }
        // Without the game's data utility no read can start, and the stored result is left as it
        // was.
        if (PlayerDataUtil.Default == null)
        {
            return "no PlayerDataUtil";
        }
        // A fresh profile and fresh lists each time keep an earlier check's results out of this
        // one. A check still running is replaced and never stepped again.
        _checkProfile = new PlayerProfile();
        _corrupted = new List<SaveFileKind>();
        _backups = new List<SaveFileKind>();
        // A non-numeric slot makes int.Parse throw here, before _checkResult is set to "running".
        _check = PlayerDataUtil.Default.RequestReadOrCreateNewProfile(int.Parse(a[0]), _checkProfile, _corrupted, _backups);
        _checkResult = "running";
        return "started";
    }

    /// <summary>
    /// Does nothing unless Check has started a read. Each call advances the coroutine one step;
    /// once it finishes or throws, the summary is stored, _check is cleared so later calls return
    /// at once, and the result is logged.
    /// </summary>
    internal static void Tick()
    {
        if (_check == null)
        {
            return;
        }
        try
        {
            // True means the coroutine has more steps, so _check is kept for the next call.
            if (_check.MoveNext())
            {
                return;
            }
            var p = _checkProfile;
            var sb = new System.Text.StringBuilder();
            sb.Append("corrupted=[" + string.Join(",", Enumerate(_corrupted)) + "] fromBackup=[" + string.Join(",", Enumerate(_backups)) + "]");
            // Each section is printed only when the loaded profile has that part, so a missing
            // part is left out of the summary rather than shown as zero.
            var c = p.Currencies;
            if (c != null)
            {
                sb.Append(" | soulstones " + c.MinorSoulstones + "/" + c.CorruptedSoulstones + "/" + c.VileSoulstones + "/" + c.WickedSoulstones + "/" + c.HatefulSoulstones + "/" + c.RogueSoulstones);
            }
            if (p.UnlockedCharacters != null)
            {
                sb.Append(" | characters " + p.UnlockedCharacters.UnlockedCharacterIds.Count);
            }
            if (p.UnlockedWeapons != null)
            {
                sb.Append(" | weapons " + p.UnlockedWeapons.UnlockedWeaponIds.Count);
            }
            if (p.SkillTree != null)
            {
                sb.Append(" | tree nodes " + p.SkillTree.GetCount());
            }
            if (p.Inventory != null)
            {
                // This is the number of item entries in the inventory, not the sum of their
                // quantities.
                sb.Append(" | materials " + p.Inventory.Items.Count);
            }
            if (p.CharacterProgression != null)
            {
                foreach (var pd in p.CharacterProgression.Progress)
                {
                    sb.Append(" | " + pd.CharacterId + " p" + pd.CharacterPrestigeLevel);
                }
            }
            _checkResult = sb.ToString();
        }
        catch (Exception e)
        {
            // An exception from MoveNext or while building the summary replaces the whole result
            // with its message.
            _checkResult = "ERROR " + e.Message;
        }
        // Cleared after both success and error, so a finished or failed read is never stepped
        // again.
        _check = null;
        Plugin.StaticLog.LogInfo("[SoulstoneCoop][savemerge] slotcheck: " + _checkResult);
    }
}
