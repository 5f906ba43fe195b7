/*
 * Entry point of a BepInEx IL2CPP plugin. Load binds every user setting to the plugin's config
 * file as static ConfigEntry fields and corrects one stored revive value. It then hands each patch
 * class to Harmony under its own id and finally prepares the assembly's methods ahead of their
 * first use. Patch wraps Harmony.CreateAndPatchAll so that a class whose patches throw is logged
 * and skipped while the rest still load, and PatchIfMissing applies a nested patch class only when
 * a probe method shows no prefix yet. The static Log is set first because every later step, error
 * reporting included, writes through it.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace SoulstoneCoop;

/// <summary>
/// The first argument is the plugin's GUID; the same text begins every Harmony id built in Patch
/// and appears again in the load message.
/// </summary>
[BepInPlugin("SoulstoneCoop", "Soulstone Coop", "1.5.0")]
public class Plugin : BasePlugin
{
    /// <summary>
    /// Static copy of the plugin's logger, assigned at the start of Load; it stays null until then,
    /// so any logging through it before Load runs would fail.
    /// </summary>
    internal static ManualLogSource Log;
    /// <summary>
    /// Each ConfigEntry field here is null until its Bind call in Load runs; after that, Value
    /// holds the setting read from the config file, or the default when the file has none.
    /// </summary>
    internal static ConfigEntry<bool> SplitGamepads, OverrideP1Movement, SharedXp;
    internal static ConfigEntry<bool> CoopDeathRules;
    internal static ConfigEntry<float> ReviveBaseSeconds, ReviveIncrementSeconds, ReviveMaxSeconds, ReviveZoneRadius,
        ReviveZoneMultiplier, ReviveHealthFraction, ReviveInvulnerableSeconds;
    internal static ConfigEntry<bool> ShowCoopHud, ShowOverheadBars;
    internal static ConfigEntry<float> OverheadBarHeight, HudX, HudY;
    internal static ConfigEntry<bool> ShowReviveZone;
    internal static ConfigEntry<string> ReviveZoneColor;
    internal static ConfigEntry<float> ReviveZoneHeight;
    internal static ConfigEntry<float> EnemyIncreasePerExtraPlayer, EliteIncreasePerExtraPlayer;
    internal static ConfigEntry<bool> SplitSpawns, CoopLevelUp, CoopSetupTurns, MinimapIcons, ShowCrosshairs;
    /// <summary>
    /// These are constants, not config entries: the config file can't change them, and with const
    /// false any code they guard stays off unless the mod is rebuilt.
    /// </summary>
    internal const bool TestMirrorP1 = false;
    internal const bool TestQuickStage = false; // fast waves/boss for short playtests
    internal static ConfigEntry<float> MouseAimHoldSeconds, MouseAimMaxDistance;
    internal static ConfigEntry<int> ExtraLordsPerPlayer, MaxExtraLords, SkillSlotsLessPerPlayerAbove2;
    internal static ConfigEntry<bool> OwnPendingIndicator, TitanCardForEachPlayer, BackToTitleButton;
    internal static ConfigEntry<float> Toughness, RegularToughnessPerPlayerAbove2;
    internal static ConfigEntry<bool> SmallerIncreaseInBossFights, SharedCamera;
    internal static ConfigEntry<float> ExpandedMapExtraOpacity;
    internal static ConfigEntry<bool> PlayerRings, PlayerTags, PlayerBottomBars,
        CornerPanel, MoveLevelUpIndicator, UniquePickupsOwnerOnly, UniqueDropsSplitByPlayers;
    internal static ConfigEntry<int> UniqueItemsMaxPerHero;
    internal static ConfigEntry<bool> FasterBodies, KeepDownedBodyNear, GatherForBossRoom, OneWayBarriers, AnyPlayerTriggers;
    internal static ConfigEntry<float> ArenaGrowthPerExtraPlayer;
    internal static ConfigEntry<bool> PlayerCardColors, SharedHealing, SharedBuffs, DamageColors, AdaptiveSpawns;
    internal static ConfigEntry<float> SpawnFillTarget;
    internal static ConfigEntry<bool> HealthAwareSpawns, SplitScreen;
    internal static ConfigEntry<string> SplitStyle;
    internal static ConfigEntry<float> MaxZoomOut, SplitViewZoom;
    internal static ConfigEntry<bool> LowQualityCameras, GameDefaultsApplied;
    internal static ConfigEntry<string> CameraManyPlayers;
    internal static ConfigEntry<bool> SplitInstant, SplitVoronoi;

    public override void Load()
    {
        // Must come first: the migration message and every error logged by Patch and
        // PatchIfMissing go through the static Log.
        Log = base.Log;
        // Bind returns the value already stored under this section and key, and the default given
        // here is used only when the key is absent. Several keys differ from their field names
        // (SplitSpawns is stored as SplitSpawnsBetweenPlayers, CoopLevelUp as LevelUpTurns,
        // Toughness as CoopToughness), and the stored key is what decides which saved value a user
        // keeps.
        SplitGamepads = Config.Bind("Input", "SplitGamepads", true,
            "During the match each player only uses their own device (P1 loses keyboard/mouse unless P1 is on the keyboard).");
        OverrideP1Movement = Config.Bind("Input", "OverrideP1Movement", true,
            "P1's movement/aim are read directly from P1's gamepad (other controllers are ignored).");
        SharedXp = Config.Bind("Coop", "SharedXp", true,
            "Every player picks up XP crystals and the XP goes to a single shared level.");
        // Worked example from the description: with the default 1.5, two players give 1 + 1.5 =
        // 2.5x, a third player adds 2/3 of 1.5 (1.0) for 3.5x, and a fourth adds half (0.75) for
        // 4.25x.
        EnemyIncreasePerExtraPlayer = Config.Bind("Coop", "EnemyIncreasePerExtraPlayer", 1.5f,
            "Extra regular enemies for the 2nd player (elites: EliteIncreasePerExtraPlayer); the 3rd adds 2/3 of it and the 4th half of it (1.5 = 2.5x enemies with 2 players, 3.5x with 3, 4.25x with 4). The alive-enemy target and limit grow by the same factor.");
        EliteIncreasePerExtraPlayer = Config.Bind("Coop", "EliteIncreasePerExtraPlayer", 0.5f,
            "Extra elites in the waves for each player beyond the first (0.5 = 1.5x elites with 2 players, 2x with 3, 2.5x with 4). Never more than the regular enemy increase. Elites of map events (area tasks, chest guardians) are never multiplied.");
        RegularToughnessPerPlayerAbove2 = Config.Bind("Coop", "RegularToughnessPerPlayerAbove2", 0f,
            "Extra toughness of regular wave enemies for each player beyond the second (0.15 = +15% health with 3 players, +30% with 4; 0 = none, the owner's choice on 2026-10-15).");
        TitanCardForEachPlayer = Config.Bind("Coop", "TitanCardForEachPlayer", true,
            "A titan's card is offered to every player: each one picks their own, right after the titan's soul is collected, apart from the regular level ups.");
        BackToTitleButton = Config.Bind("HUD", "BackToTitleButton", true,
            "On the main menu's Fight tab, B (controller) or Backspace (keyboard) asks to go back to the title screen, to redo who joins on the Co-op screen.");
        OwnPendingIndicator = Config.Bind("HUD", "OwnPendingLevelUps", true,
            "The pending level-ups counter is the mod's own diamond at the left of the level row; the game's indicator is hidden.");
        SkillSlotsLessPerPlayerAbove2 = Config.Bind("Coop", "SkillSlotsLessPerPlayerAbove2", 0,
            "Skill slots taken away for each player beyond the second (1 = one less with 3 players, two less with 4; never fewer than 1 slot). Fewer skills casting at once keeps the game lighter.");
        MaxExtraLords = Config.Bind("Coop", "MaxExtraLords", 2,
            "Most lords co-op adds to one lord spawn.");
        // None of these Binds attaches an acceptable-value range, so ranges stated in descriptions
        // (1 to 1.5 here, 0.5-1 for SpawnFillTarget, 1 to 2 for SplitViewZoom) are not enforced at
        // load; code reading Value sees whatever number the file holds.
        Toughness = Config.Bind("Coop", "CoopToughness", 1.05f,
            "Difficulty: in co-op every enemy is this many times tougher, the same with 2, 3 or 4 players (1 = as tough as in the solo game; 1 to 1.5). More players get more enemies instead (EnemyIncreasePerExtraPlayer). Also in the game's settings, Co-op tab.");
        SmallerIncreaseInBossFights = Config.Bind("Coop", "SmallerIncreaseInBossFights", true,
            "While a final boss (titan, final boss, special boss) is alive, the enemy and elite increase becomes (players-1)/players: +50% with 2 players, +66% with 3, +75% with 4.");
        // ExtraLordsPerPlayer is capped by MaxExtraLords: with 1 per player and a cap of 2, four
        // players would compute +3 but get +2, matching the "+2 with 3 or 4" in the description.
        ExtraLordsPerPlayer = Config.Bind("Coop", "ExtraLordsPerPlayer", 1,
            "Lords added to each lord spawn per player beyond the first, after the game works out its own amount, up to MaxExtraLords (1 = +1 with 2 players, +2 with 3 or 4). Titans and final bosses are never added.");
        SplitSpawns = Config.Bind("Coop", "SplitSpawnsBetweenPlayers", true,
            "Enemies spawn in turns around each living player (2 players = 50% near each).");
        CoopSetupTurns = Config.Bind("Coop", "SetupTurns", true,
            "Before the match each player (P4 → P1) uses the game's screens to set up their hero; P2+ confirm with Ready. Heroes are unique.");
        CoopLevelUp = Config.Bind("Coop", "LevelUpTurns", true,
            "The skill panel only opens with one level up per player; each one picks 1, in turns, with their own controller.");
        MouseAimHoldSeconds = Config.Bind("Input", "MouseAimHoldSeconds", 3.0f,
            "Extra players: seconds the manual aim (right stick or mouse) holds after it stops, then back to auto-aim.");
        MouseAimMaxDistance = Config.Bind("Input", "MouseAimMaxDistance", 5f,
            "Extra player on the keyboard: maximum distance (m) of the mouse aim, like the controllers' manual aim (0 = no limit).");
        PlayerRings = Config.Bind("HUD", "PlayerRings", true,
            "A ring on the ground around each hero, in the player's color.");
        CornerPanel = Config.Bind("HUD", "CornerPanel", false,
            "The top-left panel with every player's health (hidden by default: the bottom bars show the same).");
        MoveLevelUpIndicator = Config.Bind("HUD", "MoveLevelUpIndicator", true,
            "Moves the pending level-ups indicator from over the hero to the left end of the XP bar (which gets shorter to make room).");
        PlayerBottomBars = Config.Bind("HUD", "PlayerBottomBars", true,
            "One copy of the game's bottom bar (health and skills) per player, side by side, P1 on the left.");
        PlayerCardColors = Config.Bind("HUD", "PlayerCardColors", true,
            "Level-up cards are tinted toward the picking player's color and show their P1..P4 diamond.");
        SharedHealing = Config.Bind("Coop", "SharedHealing", true,
            "A health crystal heals every standing player, each with their own healing bonuses (not only the one who picked it up).");
        AdaptiveSpawns = Config.Bind("Coop", "AdaptiveSpawns", true,
            "Co-op enemy pace regulates itself: with few enemies alive, more extra enemies and quicker waves; with many alive, fewer and slower.");
        SpawnFillTarget = Config.Bind("Coop", "SpawnFillTarget", 0.9f,
            "Adaptive pace: the fraction of the game's (co-op scaled) target of enemies alive it steers toward (0.5-1). Also in the game's settings, Co-op tab.");
        HealthAwareSpawns = Config.Bind("Coop", "HealthAwareSpawns", true,
            "Adaptive pace also looks at the team's health (average %, downed = 0): 70%+ keeps the enemy goal, 60% -> 90%, 50% -> 80%, 40% -> 70%, 30% or less -> 60%.");
        SharedBuffs = Config.Bind("Coop", "SharedBuffs", true,
            "While the group fits on the shared screen, buffs a player gains from their own cast skills (not unique skills) are given to the other players too. Also in the game's settings, Co-op tab.");
        PlayerTags = Config.Bind("HUD", "PlayerTags", true,
            "A short P1..P4 tag above each hero's head, in the player's color.");
        DamageColors = Config.Bind("HUD", "DamageColors", true,
            "Co-op: direct damage numbers in the color of the player who dealt them (light for a normal hit, strong for a critical). Burn, poison, doom, bleed, healing and damage taken keep the game's colors.");
        ExpandedMapExtraOpacity = Config.Bind("HUD", "ExpandedMapExtraOpacity", 0.1f,
            "Added to the game's map opacity on the expanded map only (0.1 = 10 points less transparent; 0 = off).");
        SharedCamera = Config.Bind("Camera", "SharedCamera", true,
            "The camera frames every player and zooms out as they spread apart; at the maximum zoom nobody can leave the screen.");
        // String settings such as SplitStyle and CameraManyPlayers take any text from the file;
        // nothing here checks that it is one of the named styles.
        SplitStyle = Config.Bind("Camera", "SplitStyle", "Dynamic",
            "Split screen style (with SplitScreen on): Fixed = parts by player number (2: P1 left, P2 right; 3: P1 left half, P2 and P3 on the right; 4: corners), no merging or swapping; Dynamic = sides by the way the players spread (2 and 3), corners that merge and swap with close neighbours (4).");
        SplitScreen = Config.Bind("Camera", "SplitScreen", true,
            "Camera with 2 players (3-4 players: CameraManyPlayers). When the group no longer fits the shared camera, the screen splits into one view per player; it joins again when they come back together. Off = the leash keeps everyone on one screen.");
        MaxZoomOut = Config.Bind("Camera", "MaxZoomOut", 1.6f,
            "How far the shared camera can zoom out (1.6 = a view 60% wider than the game's).");
        SplitViewZoom = Config.Bind("Camera", "SplitViewZoom", 1.2f,
            "Split screen: the camera's view size, the same whether the screen is whole or split (1 = the solo game's view, 2 = twice as wide; 1 to 2). Also in the game's settings, Co-op tab (Camera zoom).");
        CameraManyPlayers = Config.Bind("Camera", "CameraManyPlayers", "Leash",
            "Camera style with 3 or 4 players: Leash, Fixed or Dynamic (see SplitStyle). SplitScreen and SplitStyle are the camera with 2 players. Also in the game's settings, Co-op tab.");
        LowQualityCameras = Config.Bind("Camera", "LowQualityCameras", false,
            "With 3 or 4 players and a split screen style: every player's view, P1's too, is drawn without shadows and post-processing effects. Recommended: high quality can cost a lot of performance with 3 or 4 views. With 2 players the views keep their full quality. Also in the game's settings, Co-op tab.");
        // Works as a one-shot flag kept in the config file: false asks for the interface defaults
        // to be applied, and setting it back to false in the file asks for them again.
        GameDefaultsApplied = Config.Bind("HUD", "GameDefaultsApplied", false,
            "The mod has put the game's Interface options to the co-op recommended values once (minimap in the corner at 70%, damage numbers on and summed, enemy health bars off, elite bars on, health overlay 70%). The player can change them afterwards in the game's settings; false = do it again on the next start.");
        SplitVoronoi = Config.Bind("Camera", "SplitVoronoi", true,
            "Dynamic split screen with 2 players: the line between the halves can lie at any angle (like the LEGO games); each player stays where the shared screen showed them, one zoom, no re-framing. Off = halves left/right or top/bottom.");
        SplitInstant = Config.Bind("Camera", "SplitInstant", true,
            "Split screen: the screen splits and joins at once instead of blending over a second or two (the split starts with each player already in the middle of their part, so nothing jumps).");
        ShowCrosshairs = Config.Bind("HUD", "PlayerCrosshairs", true,
            "A crosshair for each extra player, in the player's color.");
        MinimapIcons = Config.Bind("HUD", "MinimapIcons", true,
            "An icon for each extra player on the minimap and map.");
        CoopDeathRules = Config.Bind("Death", "Enabled", true,
            "Shared extra lives, downed players with a revive zone, game over only when everyone is down.");
        ReviveBaseSeconds = Config.Bind("Death", "ReviveBaseSeconds", 20f,
            "Time to get up on your own after the 1st death.");
        ReviveIncrementSeconds = Config.Bind("Death", "ReviveIncrementSeconds", 2f, "Extra seconds for each new death.");
        // Any stored value within 0.0001 of 10 is treated as the earlier default and replaced by
        // 2, so a user who sets exactly 10 will see it turn into 2 at each load; other values,
        // including the current default, are left alone.
        if (Math.Abs(ReviveIncrementSeconds.Value - 10f) < 0.0001f)
        {
            // Assigning Value updates the entry in memory, so everything that reads
            // ReviveIncrementSeconds after this point sees 2 rather than 10.
            ReviveIncrementSeconds.Value = 2f;
            Log.LogInfo("[Config] ReviveIncrementSeconds: old default 10 updated to 2.");
        }
        // With the defaults, the time to get up alone is 20 s after the first death, 22 s after
        // the second, and so on, until it reaches the 30 s cap; 0 here removes the cap.
        ReviveMaxSeconds = Config.Bind("Death", "ReviveMaxSeconds", 30f,
            "Longest time to get up on your own, however many deaths (0 = no limit).");
        ReviveZoneRadius = Config.Bind("Death", "ReviveZoneRadius", 3f, "Radius (m) of the revive zone around the body.");
        ReviveZoneMultiplier = Config.Bind("Death", "ReviveZoneMultiplier", 4f,
            "How many times faster the timer runs with an ally in the zone.");
        ReviveHealthFraction = Config.Bind("Death", "ReviveHealthFraction", 0.5f, "Fraction of max health when getting up.");
        ReviveInvulnerableSeconds = Config.Bind("Death", "ReviveInvulnerableSeconds", 1f,
            "Invulnerability (s) when getting up.");
        ShowCoopHud = Config.Bind("HUD", "Enabled", true,
            "The co-op HUD: the game's health bar over each player, the whose-pick label of the level-up turns and the corner panel (see CornerPanel).");
        ShowOverheadBars = Config.Bind("HUD", "OverheadBars", true,
            "The game's health bar over each player.");
        OverheadBarHeight = Config.Bind("HUD", "OverheadBarHeight", 2.4f,
            "Height (m) of the bar over the character.");
        HudX = Config.Bind("HUD", "PanelX", 24f, "Distance from the panel to the left edge (in 1920x1080 pixels).");
        HudY = Config.Bind("HUD", "PanelY", 110f, "Distance from the panel to the top (in 1920x1080 pixels).");
        // Stored as plain text; this Bind does not check that the string is a valid hexadecimal
        // color.
        ReviveZoneColor = Config.Bind("Death", "ReviveZoneColor", "#33FF59", "Revive zone color (hexadecimal, e.g. #33FF59).");
        ReviveZoneHeight = Config.Bind("Death", "ReviveZoneHeight", 0.25f,
            "Height (m) of the zone above the ground (keeps it from hiding in the terrain).");
        ShowReviveZone = Config.Bind("Death", "ShowReviveZone", true,
            "Draws the revive zone on the ground around a downed player.");
        UniquePickupsOwnerOnly = Config.Bind("Coop", "UniquePickupsOwnerOnly", true,
            "Pickups that feed a hero's unique skill (e.g. the Death Knight's souls) can only be collected by that hero.");
        UniqueDropsSplitByPlayers = Config.Bind("Coop", "UniqueDropsSplitByPlayers", true,
            "Unique-skill items that drop from dead enemies (Elementalist orbs, Death Knight souls, dog food, Necromancer body parts...): the drop chance is divided by the number of players, so each hero gets about what their own share of the kills would give. Boss deaths are not divided. Off = the game's chance on every death (with more players, many more items).");
        UniqueItemsMaxPerHero = Config.Bind("Coop", "UniqueItemsMaxPerHero", 30,
            "Most unique-skill items of one hero on the map at once; at the limit a new item takes the place of the one farthest from the hero (0 = no limit). Applies to the heroes whose items stay on the ground until picked up (e.g. Elementalist orbs, dog food, Necromancer body parts).");
        FasterBodies = Config.Bind("Coop", "FasterBodies", true,
            "Dead enemies' bodies dissolve sooner with more players: the time they stay on the ground is divided by the number of players.");
        KeepDownedBodyNear = Config.Bind("Death", "KeepDownedBodyNear", true,
            "A downed player's body thrown far by the death physics in the first seconds is put back where they fell (they get up there).");
        GatherForBossRoom = Config.Bind("Coop", "GatherForBossRoom", true,
            "Titan Hunt: when a player enters the boss room and its gate closes, every other player (standing or downed) is brought in next to them.");
        OneWayBarriers = Config.Bind("Coop", "OneWayBarriers", true,
            "Area task barriers let players outside walk in; once a player is inside, the barrier holds them like the game does.");
        AnyPlayerTriggers = Config.Bind("Coop", "AnyPlayerTriggers", true,
            "Any player can stand on an interaction circle (Titan Hunt events and other map tasks, reward objects, the boss room gate) to fill it, not only P1.");
        ArenaGrowthPerExtraPlayer = Config.Bind("Coop", "ArenaGrowthPerExtraPlayer", 0.25f,
            "Titan Hunt 'survive the Void presence' event: the arena's radius grows by this much per player beyond the first (0.25 = 1.25x with 2 players, 1.5x with 3, 1.75x with 4; 0 = off). Its ghosts also come once per player in the arena and chase all of them.");
        // Each class is patched under its own Harmony id, SoulstoneCoop.<id>, and each call
        // catches its own failure, so one broken patch class leaves the others in place. The
        // patches are installed in the order of these calls.
        Patch(typeof(PlayerSpawner), "spawner");
        Patch(typeof(CoopInput), "input");
        // Inside typeof, C# looks up only types, so SharedXp here names the patch class rather
        // than the SharedXp config field of the same name; the same holds for CoopLevelUp further
        // down.
        Patch(typeof(SharedXp), "xp");
        Patch(typeof(CoopDeath), "death");
        Patch(typeof(CoopHud), "hud");
        Patch(typeof(CoopSpawns), "spawns");
        Patch(typeof(CoopLevelUp), "levelup");
        Patch(typeof(CoopHaptics), "haptics");
        Patch(typeof(CoopMinimap), "minimap");
        Patch(typeof(CoopScreen), "coopscreen");
        Patch(typeof(CoopCrosshair), "crosshair");
        Patch(typeof(CoopSetup), "setup");
        Patch(typeof(CoopToughness), "toughness");
        Patch(typeof(CoopPortal), "portal");
        Patch(typeof(CoopWorldUi), "worldui");
        Patch(typeof(CoopDamageColors), "damagecolors");
        Patch(typeof(Loc), "loc");
        Patch(typeof(CoopSkillSlots), "skillslots");
        Patch(typeof(CoopWindow), "window");
        Patch(typeof(CoopBackToTitle), "backtotitle");
        Patch(typeof(CoopHitCheck), "hitcheck");
        Patch(typeof(CoopBosses), "bosses");
        Patch(typeof(CoopCamera), "camera");
        Patch(typeof(CoopVoices), "voices");
        Patch(typeof(CoopMapOpacity), "mapopacity");
        Patch(typeof(CoopMarkers), "markers");
        Patch(typeof(CoopBottomBars), "bottombars");
        Patch(typeof(CoopUniquePickups), "pickups");
        Patch(typeof(CoopCardColors), "cards");
        Patch(typeof(CoopOptionsTab), "options");
        Patch(typeof(CoopCarryOver), "carryover");
        Patch(typeof(CoopSharing), "sharing");
        Patch(typeof(CoopGather), "gather");
        Patch(typeof(CoopEventSpacing), "eventspacing");
        Patch(typeof(CoopTriggers), "triggers");
        Patch(typeof(CoopVoidPresence), "voidpresence");
        Patch(typeof(CoopMachineSpirit), "machinespirit");
        Patch(typeof(CoopAscensions), "ascensions");
        Patch(typeof(CoopUniqueDrops), "uniquedrops");
        // The nested TabButtons class is patched explicitly under its own id, separate from its
        // outer CoopOptionsTab.
        Patch(typeof(CoopOptionsTab.TabButtons), "options.tabs");
        // nested patch classes: patch them directly when the probe method has no prefix yet.
        PatchIfMissing(typeof(CoopVoices.PlayerLines), "voices.lines",
            AccessTools.Method(typeof(VoiceOverManager), "PlayLevelUpEnd"));
        // Unlike the voice lines just above, the nested Loot class is patched with no probe check.
        Patch(typeof(CoopUniquePickups.Loot), "pickups.loot");
        // This runs after CoopInput was patched, so a prefix already on OnMainSkillStarted means
        // that earlier pass covered P1SkillCallbacks, and the nested class is not patched a second
        // time. If AccessTools.Method can't find the method it returns null, and PatchIfMissing
        // then patches without checking.
        PatchIfMissing(typeof(CoopInput.P1SkillCallbacks), "input.skills",
            AccessTools.Method(typeof(PlayerSkillInputComponent), "OnMainSkillStarted"));
        // Both interpolated values are string constants, so the message always reads with the same
        // name and version as the BepInPlugin attribute.
        Log.LogInfo($"{"Soulstone Coop"} {"1.5.0"} loaded.");
        // Runs last, after every patch is in place. It catches and logs its own failures, so Load
        // completes even if preparing methods throws.
        PrecompileAtStartup();
    }

    /// <summary>
    /// Triggers JIT compilation of every non-generic method and instance constructor
    /// of the mod at plugin load, so their first use later doesn't pay for it.
    /// </summary>
    private static void PrecompileAtStartup()
    {
        // Times the whole pass, so the logged milliseconds include any part that failed.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // done counts members handed to PrepareMethod without error, and skipped counts those that
        // threw; members filtered out by the checks below are in neither count.
        int done = 0, skipped = 0;
        try
        {
            // GetTypes also returns nested types, so nested patch classes are covered too. If
            // GetTypes itself throws, the outer catch logs a warning and nothing is prepared,
            // leaving done at 0.
            foreach (Type t in typeof(Plugin).Assembly.GetTypes())
            {
                // An open generic type has no concrete code to compile without type arguments, so
                // it and all its members are passed over.
                if (t.ContainsGenericParameters) continue;
                // DeclaredOnly keeps inherited members such as those of BasePlugin or object from
                // being visited again under each derived type; each method is handled once, in the
                // type that declares it.
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Static |
                                                      BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Abstract methods, interface members included, have no body to prepare, and
                    // generic methods would need type arguments, so both are left out.
                    if (m.IsAbstract || m.ContainsGenericParameters) continue;
                    // PrepareMethod only compiles; it does not call the method. A failure on one
                    // method is counted as skipped and the loop goes on to the next.
                    try { System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(m.MethodHandle); done++; }
                    catch { skipped++; }
                }
                // The Static flag makes static constructors appear in the result, but they are
                // dropped by the check below, so only instance constructors are prepared here.
                foreach (ConstructorInfo c in t.GetConstructors(BindingFlags.Instance | BindingFlags.Static |
                                                                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (c.IsStatic) continue;
                    try { System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(c.MethodHandle); done++; }
                    catch { skipped++; }
                }
            }
        }
        catch (Exception e) { Log.LogWarning("[Startup] precompile: " + e.Message); }
        // Logged whether or not the pass finished; after an early failure in GetTypes it reports 0
        // methods.
        Log.LogInfo($"[Startup] {done} methods precompiled at startup in {sw.ElapsedMilliseconds} ms ({skipped} skipped).");
    }

    /// <summary>Calls are only compiled in when COOP_TESTING is defined.</summary>
    [System.Diagnostics.Conditional("COOP_TESTING")]
    internal static void Diag(string msg) => Log.LogInfo(msg);

    /// <summary>
    /// Applies a nested patch class directly when the probe method has no prefix yet,
    /// i.e. when patching its outer class didn't cover it.
    /// </summary>
    private static void PatchIfMissing(Type nested, string id, MethodBase probe)
    {
        // The catch also covers errors thrown by GetPatchInfo, so a bad probe is logged instead of
        // stopping Load.
        try
        {
            // A null probe leaves info null and leads straight to patching; GetPatchInfo also
            // returns null for a method that nothing has patched yet.
            var info = probe != null ? Harmony.GetPatchInfo(probe) : null;
            // Any prefix counts, whether it comes from this mod or from another Harmony id, so a
            // prefix placed by another plugin also makes this call skip the nested class.
            if (info != null && info.Prefixes.Count > 0) return; // the outer patch is there
            Patch(nested, id);
            // Patch catches its own exceptions, so this line is reached whether or not the patches
            // applied; if they failed, Patch has already logged the error just before this
            // message.
            Log.LogInfo($"Applied nested patches: {nested.Name}");
        }
        catch (Exception e) { Log.LogError($"Failed to apply patches for {nested.Name}: {e}"); }
    }

    private static void Patch(Type type, string id)
    {
        try
        {
            // Creates a new Harmony instance with this id and applies the patch attributes found
            // on the given type.
            Harmony.CreateAndPatchAll(type, $"SoulstoneCoop.{id}");
        }
        catch (Exception e)
        {
            // Interpolating the exception uses its ToString, so the log gets the full message and
            // stack trace; Load then moves on to the next class.
            Log.LogError($"Failed to apply patches for {type.Name}: {e}");
        }
    }
}
