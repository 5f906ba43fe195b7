using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace SoulstoneCoop
{
    /// <summary>
    /// The values are const because the BepInPlugin attribute on Plugin only accepts compile-time
    /// constants.
    /// </summary>
    static class PluginInfo
    {
        /// <summary>
        /// BepInEx names this plugin's config file after the GUID, so changing it starts from a
        /// fresh INI and every stored setting is lost.
        /// </summary>
        public const string PLUGIN_GUID = "SoulstoneCoop";
        public const string PLUGIN_NAME = "Soulstone Coop";
        /// <summary>
        /// Logged once all patching is done in Load, with the plugin name.
        /// </summary>
        public const string PLUGIN_VERSION = "1.6.0";
    }

    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    public class Plugin : BasePlugin
    {
        /// <summary>
        /// Null until Load runs; anything that logs earlier than Load would fail.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        // The same log under the name the Steam and network code uses.
        internal static BepInEx.Logging.ManualLogSource StaticLog => Log;

        /// <summary>
        /// During the match each player only uses their own device; P1 keeps keyboard and mouse
        /// only when P1 is on the keyboard.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> SplitGamepads;
        /// <summary>
        /// P1's movement and aim are read straight from P1's gamepad, ignoring other controllers.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> OverrideP1Movement;
        // Every player collects XP crystals and their XP goes to a single shared level.
        internal static BepInEx.Configuration.ConfigEntry<bool> SharedXp;
        // Most XP crystals on the ground at once; past it a new crystal's value goes
        // straight to the team instead of a new object. Saves processing; 0 = no limit.
        internal static BepInEx.Configuration.ConfigEntry<int> XpCrystalsMax;
        // Blue minor soulstones go straight into each hero's soulstones instead of
        // flying across as a crystal first (same amount); off = the game's own.
        internal static BepInEx.Configuration.ConfigEntry<bool> DirectSoulstones;
        // TESTING AID (owner, 04/11): in a match, switch the blue soulstones between
        // the game's own and this mod's every this many seconds (10-20), on every PC
        // at once, logging the fps at each switch. 0 = off.
        internal static BepInEx.Configuration.ConfigEntry<int> TestSoulstoneSwitchSeconds;
        // TESTING AID: extra one-time log lines for checking a feature at work
        // (e.g. the first wave enemy moved next to another player). Off by default.
        internal static BepInEx.Configuration.ConfigEntry<bool> Debug;
        // The match doesn't pause on lost focus so the world keeps running while you
        // are away; off by default.
        internal static BepInEx.Configuration.ConfigEntry<bool> KeepRunningUnfocused;
        // Extra regular enemies for the 2nd player (elites: EliteIncreasePerExtraPlayer;
        // the 3rd player adds 2/3 of it, the 4th half of it: 1.5 gives 2.5x with 2 players,
        // 3.5x with three, 4.25x with four); the alive-enemy target and limit grow by the
        // same factor.
        internal static BepInEx.Configuration.ConfigEntry<float> EnemyIncreasePerExtraPlayer;
        // Extra elites in the waves for each player beyond the first. Never more than
        // the regular enemy increase; never applied to the elites a map event spawns
        // (area tasks, chest guardians).
        internal static BepInEx.Configuration.ConfigEntry<float> EliteIncreasePerExtraPlayer;
        // Enemies spawn in turns around each living player.
        internal static BepInEx.Configuration.ConfigEntry<bool> SplitSpawns;
        // One level up at a time, in turns, with the picking player's controller.
        internal static BepInEx.Configuration.ConfigEntry<bool> CoopLevelUp;
        /// <summary>
        /// Before the match each player sets up their hero in turn; heroes can't repeat.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> CoopSetupTurns;
        // The mod's own minimap marks, one per co-op player (see CoopMinimap).
        internal static BepInEx.Configuration.ConfigEntry<bool> MinimapIcons;
        // A crosshair for each extra player, in the player's color (see CoopCrosshair).
        internal static BepInEx.Configuration.ConfigEntry<bool> ShowCrosshairs;

        // TEST ONLY: when co-op runs with one player, read P1 from a second controller.
        internal const bool TestMirrorP1 = false;
        // TEST ONLY: start straight at stage 2 so you can walk around and find the
        // portal, the switches, chests and unique enemies.
        internal const bool TestQuickStage = false;
        // Extra players: how long the manual aim (right stick or mouse) holds
        // after it stops, then back to auto-aim.
        internal static BepInEx.Configuration.ConfigEntry<float> MouseAimHoldSeconds;
        // Extra player on the keyboard: the mouse aim point is kept within this
        // distance (meters) of the hero, like the controllers' manual aim. 0 = no limit.
        internal static BepInEx.Configuration.ConfigEntry<float> MouseAimMaxDistance;
        // Lords added to each lord spawn per player beyond the first, up to
        // MaxExtraLords. See CoopSpawns.
        internal static BepInEx.Configuration.ConfigEntry<int> ExtraLordsPerPlayer;
        /// <summary>
        /// Cap on the lords co-op adds to one lord spawn, whatever ExtraLordsPerPlayer gives.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<int> MaxExtraLords;
        // Skill slots taken away for each player beyond the second (never fewer
        // than 1 slot). 0 = none. See CoopSkillSlots.
        internal static BepInEx.Configuration.ConfigEntry<int> SkillSlotsLessPerPlayerAbove2;
        // The mod's own diamond with the pending level-ups counter at the left of
        // the level row; the game's indicator is hidden.
        internal static BepInEx.Configuration.ConfigEntry<bool> OwnPendingIndicator;
        // In co-op every enemy is this many times tougher, the same with 2, 3 or 4
        // players. 1 = as tough as in the solo game.
        internal static BepInEx.Configuration.ConfigEntry<float> Toughness;
        // Extra toughness of regular wave enemies for every player beyond the second
        // (0.15 = +15% health with 3 players, +30% with 4). 0 = none.
        internal static BepInEx.Configuration.ConfigEntry<float> RegularToughnessPerPlayerAbove2;
        // While a final boss is alive (a titan, a final boss or a special boss), the
        // enemy and elite increase becomes (players - 1)/players.
        internal static BepInEx.Configuration.ConfigEntry<bool> SmallerIncreaseInBossFights;
        /// <summary>
        /// One camera frames every player and zooms out as they spread; at the maximum zoom nobody
        /// can leave the screen.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> SharedCamera;
        /// <summary>
        /// Added only to the expanded map's opacity; 0.1 means 10 points less transparent.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<float> ExpandedMapExtraOpacity;
        // A titan's card is offered to every player: each one picks their own card,
        // apart from the regular level ups.
        internal static BepInEx.Configuration.ConfigEntry<bool> TitanCardForEachPlayer;
        // On the main menu's Fight tab, B (controller) or Backspace (keyboard) asks to
        // go back to the title screen (CoopBackToTitle).
        internal static BepInEx.Configuration.ConfigEntry<bool> BackToTitleButton;

        internal static BepInEx.Configuration.ConfigEntry<bool> CoopDeathRules;
        internal static BepInEx.Configuration.ConfigEntry<float> ReviveBaseSeconds;
        internal static BepInEx.Configuration.ConfigEntry<float> ReviveIncrementSeconds;
        internal static BepInEx.Configuration.ConfigEntry<float> ReviveMaxSeconds;
        internal static BepInEx.Configuration.ConfigEntry<float> ReviveZoneRadius;
        internal static BepInEx.Configuration.ConfigEntry<float> ReviveZoneMultiplier;
        internal static BepInEx.Configuration.ConfigEntry<float> ReviveHealthFraction;
        internal static BepInEx.Configuration.ConfigEntry<float> ReviveInvulnerableSeconds;
        internal static BepInEx.Configuration.ConfigEntry<bool> ShowCoopHud;
        internal static BepInEx.Configuration.ConfigEntry<bool> ShowOverheadBars;
        internal static BepInEx.Configuration.ConfigEntry<float> OverheadBarHeight;
        internal static BepInEx.Configuration.ConfigEntry<float> HudX;
        internal static BepInEx.Configuration.ConfigEntry<float> HudY;
        internal static BepInEx.Configuration.ConfigEntry<bool> ShowReviveZone;
        internal static BepInEx.Configuration.ConfigEntry<string> ReviveZoneColor;
        internal static BepInEx.Configuration.ConfigEntry<float> ReviveZoneHeight;

        // A ring on the ground around each hero, in the player's color.
        internal static BepInEx.Configuration.ConfigEntry<bool> PlayerRings;
        // A short P1..P4 tag above each hero's head, in the player's color.
        internal static BepInEx.Configuration.ConfigEntry<bool> PlayerTags;
        // A copy of the game's bottom bar (health and skills) for each player.
        internal static BepInEx.Configuration.ConfigEntry<bool> PlayerBottomBars;
        // Level-up cards: a tint of the picking player's color toward their card and
        // their P1..P4 diamond (see CoopCardColors).
        internal static BepInEx.Configuration.ConfigEntry<bool> PlayerCardColors;
        // The top-left panel with every player's health (see CoopHud).
        internal static BepInEx.Configuration.ConfigEntry<bool> CornerPanel;
        // Move the pending level-up diamond from over the hero onto the XP bar's left edge.
        internal static BepInEx.Configuration.ConfigEntry<bool> MoveLevelUpIndicator;
        // Pickups that feed one hero's unique skill (each hero has their own
        // collectable, e.g. Elementalist orbs, Death Knight souls) require that
        // hero (see CoopUniquePickups).
        internal static BepInEx.Configuration.ConfigEntry<bool> UniquePickupsOwnerOnly;
        // Unique-skill items that drop from dead enemies: the drop chance is divided by the number of
        // players, so each hero gets about what their own share of the kills would give (see CoopUniqueDrops).
        internal static BepInEx.Configuration.ConfigEntry<bool> UniqueDropsSplitByPlayers;
        /// <summary>
        /// The limit applies per hero, not to the whole map.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<int> UniqueItemsMaxPerHero;
        // Dead enemies' bodies dissolve sooner with more players: the time they stay
        // is divided by the number of players. See CoopBodies.
        internal static BepInEx.Configuration.ConfigEntry<bool> FasterBodies;
        // A downed player's body thrown across the arena by the death physics is put
        // back where they fell (see CoopDeath).
        internal static BepInEx.Configuration.ConfigEntry<bool> KeepDownedBodyNear;
        // Titan Hunt: a player entering the boss room brings every other hero in next
        // to them (see CoopGather).
        internal static BepInEx.Configuration.ConfigEntry<bool> GatherForBossRoom;
        // Area task barriers let players outside walk in; once a player is inside,
        // the barrier holds them like the game does (see CoopGather).
        internal static BepInEx.Configuration.ConfigEntry<bool> OneWayBarriers;
        // Interaction circles fill when any hero stands on them, not only P1
        // (see CoopTriggers).
        internal static BepInEx.Configuration.ConfigEntry<bool> AnyPlayerTriggers;
        // Titan Hunt Void presence event: the arena's radius grows per extra player.
        internal static BepInEx.Configuration.ConfigEntry<float> ArenaGrowthPerExtraPlayer;
        // A health crystal heals every standing player, each with their own healing bonuses.
        internal static BepInEx.Configuration.ConfigEntry<bool> SharedHealing;
        // A gain from a skill one hero casts (not their unique skill) goes to every
        // other player too, while the group fits the shared screen (CoopSharing).
        internal static BepInEx.Configuration.ConfigEntry<bool> SharedBuffs;
        // Colored damage numbers: direct hits in the dealer's color (CoopDamageColors).
        internal static BepInEx.Configuration.ConfigEntry<bool> DamageColors;
        // Co-op enemy pace regulates itself: with few enemies alive, more extra
        // enemies and quicker waves; with many alive, fewer and slower (CoopSpawns).
        internal static BepInEx.Configuration.ConfigEntry<bool> AdaptiveSpawns;
        // Regulator options: the target fraction of the goal, and the team's average
        // health factor (70%+ keeps the goal; 60% -> 90%, 50% -> 80%, 40% -> 70%,
        // 30% or less -> 60%).
        internal static BepInEx.Configuration.ConfigEntry<float> SpawnFillTarget;
        /// <summary>
        /// Scales the adaptive goal by the team's average health.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> HealthAwareSpawns;
        // With 2 players, the screen splits into one view per player when the group
        // doesn't fit the shared camera (CoopScreen); 3-4 players: CameraManyPlayers.
        // SplitStyle: Fixed = parts by player number, Dynamic = parts by the way the
        // players spread.
        internal static BepInEx.Configuration.ConfigEntry<bool> SplitScreen;
        /// <summary>
        /// Read as a string, Fixed or Dynamic; it only applies with 2 players.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<string> SplitStyle;
        internal static BepInEx.Configuration.ConfigEntry<float> MaxZoomOut;
        internal static BepInEx.Configuration.ConfigEntry<float> SplitViewZoom;
        internal static BepInEx.Configuration.ConfigEntry<bool> LowQualityCameras;
        /// <summary>
        /// False means the recommended Interface values are applied again on the next start.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> GameDefaultsApplied;
        // CameraManyPlayers: the layout with 3 or 4 players - Leash, Fixed or
        // Dynamic (with 2 it is SplitStyle).
        internal static BepInEx.Configuration.ConfigEntry<string> CameraManyPlayers;
        // The split screen splits and joins at once instead of blending: each player
        // already starts in the middle of their part, nothing jumps.
        internal static BepInEx.Configuration.ConfigEntry<bool> SplitInstant;
        // Dynamic split screen with 2 players: the line between the halves can
        // lie at any angle; each player stays where the shared screen showed them,
        // one zoom, no re-framing (CoopScreen).
        internal static BepInEx.Configuration.ConfigEntry<bool> SplitVoronoi;
        // Online play through Steam (see Online/).
        internal static BepInEx.Configuration.ConfigEntry<bool> OnlineEnabled;
        // One-time repair: at the next main menu, take a hero out of this save's
        // unlocked heroes (CoopRelock); the entry empties after doing it.
        internal static BepInEx.Configuration.ConfigEntry<string> RelockHero;

        // ---- Line B: the one-player-per-PC sessions (CoopBehaviour, Net/, Lobby/, Steam lobby) ----

        /// <summary>
        /// The mod version both ends of a line-B session must share: the IP and Steam handshakes and
        /// the Steam lobby refuse any other, and the co-op panel shows it.
        /// </summary>
        internal const string HandshakeVersion = PluginInfo.PLUGIN_VERSION;
        // Launch options, read in Load from the command line; null (false) when not given.
        // "--test NAME": runs the test bridge and the test saves under that name.
        internal static string TestArg;
        // "--name NAME": the name partners see, instead of the Steam name.
        internal static string NameArg;
        // "--host": host over IP as soon as the co-op behaviour starts.
        internal static bool HostArg;
        // "--connect ADDRESS": join that address as soon as the co-op behaviour starts.
        internal static string ConnectAddressArg;

        /// <summary>
        /// Who may find the hosted Steam lobby. Public and Private map to Steam's types of those
        /// names; the rest are friends-only lobbies (see SteamLobby.LobbyTypeValue).
        /// </summary>
        internal enum SteamLobbyType { Public, FriendsOnly, InviteOnly, Private }

        // Host over IP at the main menu without pressing anything.
        internal static BepInEx.Configuration.ConfigEntry<bool> AutoHost;
        // Partners' positions and enemy snapshots timed by the sender's clock, not by arrival.
        internal static BepInEx.Configuration.ConfigEntry<bool> SenderClock;
        // Players in a hosted session, the host included; NetworkManager clamps it to 2-8 as well.
        internal static BepInEx.Configuration.ConfigEntry<int> MaxPlayers;
        internal static BepInEx.Configuration.ConfigEntry<SteamLobbyType> LobbyType;
        // Host: a partner who connects during the run is sent into it (RunSync).
        internal static BepInEx.Configuration.ConfigEntry<bool> AllowRejoin;
        // Forwarded hits miss while this player dashes or has just dashed (ClientIncomingDamage).
        internal static BepInEx.Configuration.ConfigEntry<bool> DashDodge;
        // A client that lost the host for good ends its run by itself (CoopLife).
        internal static BepInEx.Configuration.ConfigEntry<bool> EndRunWhenHostLeaves;
        // Host: extra enemy health in percent per partner in the run (EnemyHealthBonus).
        internal static BepInEx.Configuration.ConfigEntry<float> EnemyHealthBonus;
        // Host: alive-enemy numbers grow by this per player beyond the first (EnemyScaling, 0-2).
        internal static BepInEx.Configuration.ConfigEntry<float> EnemyScalePerPlayer;
        // Partners' casts are replayed only within this many meters; 0 = any distance (RemoteCaster).
        internal static BepInEx.Configuration.ConfigEntry<float> ReplicaCastRadius;
        // The co-op panel's Join box remembers the last address typed.
        internal static BepInEx.Configuration.ConfigEntry<string> LastAddress;

        public override void Load()
        {
            // This comes first because the config migration below and every Patch call log through
            // Log, which is null until this line runs.
            Log = base.Log;
            // The section and key strings, not the field names, are what the INI stores. Renaming
            // a key drops the saved value, and a section may reuse a key such as "Enabled" because
            // the section tells the entries apart.
            KeepRunningUnfocused = base.Config.Bind("Coop", "KeepRunningUnfocused", false, "The match doesn't pause (and the game keeps running) when the window loses focus, e.g. to use the internet meanwhile. Online rooms with two or more players never pause on focus, whatever this says.");
            // Only ever set to true here, never to false, so with the option off the game's own
            // runInBackground setting is kept.
            if (KeepRunningUnfocused.Value) UnityEngine.Application.runInBackground = true;
            SplitGamepads = Config.Bind("Input", "SplitGamepads", true, "During the match each player only uses their own device (P1 loses keyboard/mouse unless P1 is on the keyboard).");
            OverrideP1Movement = Config.Bind("Input", "OverrideP1Movement", true, "P1's movement/aim are read directly from P1's gamepad (other controllers are ignored).");
            SharedXp = Config.Bind("Coop", "SharedXp", true, "Every player picks up XP crystals and the XP goes to a single shared level.");
            DirectSoulstones = Config.Bind("Coop", "DirectSoulstones", true, "The blue minor soulstones a dead enemy gives each hero go straight into that hero's soulstones, with no flying crystal (same amount; saves processing with many players). Off = the game's own.");
            TestSoulstoneSwitchSeconds = Config.Bind("Testing", "TestSoulstoneSwitchSeconds", 0, "Testing aid (owner, 04/11): in a match, the blue soulstones switch between the game's own and DirectSoulstones every this many seconds (10-20), on every PC together, with fps logged at each switch ([SoulstoneAB]). 0 = off.");
            Debug = Config.Bind("Testing", "Debug", false, "Testing aid: extra one-time log lines that show a feature at work (e.g. the first wave enemy moved next to another player).");
            XpCrystalsMax = Config.Bind("Coop", "XpCrystalsMax", 400, "Most XP crystals on the ground at once (saves processing). Past it, a new crystal's XP goes straight to the team instead of dropping; nothing is lost (0 = no limit).");
            // Worked factors at 1.5: with 2 players 1 + 1.5 = 2.5x; the 3rd adds 2/3 of 1.5 = 1.0
            // for 3.5x; the 4th adds half of 1.5 = 0.75 for 4.25x.
            EnemyIncreasePerExtraPlayer = Config.Bind("Coop", "EnemyIncreasePerExtraPlayer", 1.5f, "Extra regular enemies for the 2nd player (elites: EliteIncreasePerExtraPlayer); the 3rd adds 2/3 of it and the 4th half of it (1.5 = 2.5x enemies with 2 players, 3.5x with 3, 4.25x with 4). The alive-enemy target and limit grow by the same factor.");
            // Worked factors at 0.5: 1 + 0.5 per extra player, giving 1.5x, 2x and 2.5x for 2, 3
            // and 4 players.
            EliteIncreasePerExtraPlayer = Config.Bind("Coop", "EliteIncreasePerExtraPlayer", 0.5f, "Extra elites in the waves for each player beyond the first (0.5 = 1.5x elites with 2 players, 2x with 3, 2.5x with 4). Never more than the regular enemy increase. Elites of map events (area tasks, chest guardians) are never multiplied.");
            // Counts only players past the second: at 0.15, 3 players give 1.15x and 4 players
            // give 1.30x health; 2 players give none.
            RegularToughnessPerPlayerAbove2 = Config.Bind("Coop", "RegularToughnessPerPlayerAbove2", 0f, "Extra toughness of regular wave enemies for each player beyond the second (0.15 = +15% health with 3 players, +30% with 4; 0 = none, the owner's choice on 2026-10-15).");
            TitanCardForEachPlayer = Config.Bind("Coop", "TitanCardForEachPlayer", true, "A titan's card is offered to every player: each one picks their own, right after the titan's soul is collected, apart from the regular level ups.");
            BackToTitleButton = Config.Bind("HUD", "BackToTitleButton", true, "On the main menu's Fight tab, B (controller) or Backspace (keyboard) asks to go back to the title screen, to redo who joins on the Co-op screen.");
            // The INI key is OwnPendingLevelUps, not the field's name.
            OwnPendingIndicator = Config.Bind("HUD", "OwnPendingLevelUps", true, "The pending level-ups counter is the mod's own diamond at the left of the level row; the game's indicator is hidden.");
            // At 1: 3 players lose one slot and 4 players lose two, never going below 1 slot.
            SkillSlotsLessPerPlayerAbove2 = Config.Bind("Coop", "SkillSlotsLessPerPlayerAbove2", 0, "Skill slots taken away for each player beyond the second (1 = one less with 3 players, two less with 4; never fewer than 1 slot). Fewer skills casting at once keeps the game lighter.");
            MaxExtraLords = Config.Bind("Coop", "MaxExtraLords", 2, "Most lords co-op adds to one lord spawn.");
            // The INI key is CoopToughness. At 1.05 every co-op enemy has 5% more toughness than
            // in solo, with 2, 3 or 4 players alike.
            Toughness = Config.Bind("Coop", "CoopToughness", 1.05f, "Difficulty: in co-op every enemy is this many times tougher, the same with 2, 3 or 4 players (1 = as tough as in the solo game; 1 to 1.5). More players get more enemies instead (EnemyIncreasePerExtraPlayer). Also in the game's settings, Co-op tab.");
            // The factor (players - 1)/players gives 1/2 with 2 players, 2/3 with 3 and 3/4 with
            // 4, which is the +50%, +66% and +75% in the text.
            SmallerIncreaseInBossFights = Config.Bind("Coop", "SmallerIncreaseInBossFights", true, "While a final boss (titan, final boss, special boss) is alive, the enemy and elite increase becomes (players-1)/players: +50% with 2 players, +66% with 3, +75% with 4.");
            // At 1 per extra player with MaxExtraLords at 2: 2 players add 1, 3 players add 2, and
            // 4 players would add 3 but are capped at 2.
            ExtraLordsPerPlayer = Config.Bind("Coop", "ExtraLordsPerPlayer", 1, "Lords added to each lord spawn per player beyond the first, after the game works out its own amount, up to MaxExtraLords (1 = +1 with 2 players, +2 with 3 or 4). Titans and final bosses are never added.");
            // The INI key is SplitSpawnsBetweenPlayers.
            SplitSpawns = Config.Bind("Coop", "SplitSpawnsBetweenPlayers", true, "Enemies spawn in turns around each living player (2 players = 50% near each).");
            // The INI key is SetupTurns. Turns go from P4 down to P1.
            CoopSetupTurns = Config.Bind("Coop", "SetupTurns", true, "Before the match each player (P4 → P1) uses the game's screens to set up their hero; P2+ confirm with Ready. Heroes are unique.");
            // The INI key is LevelUpTurns.
            CoopLevelUp = Config.Bind("Coop", "LevelUpTurns", true, "The skill panel only opens with one level up per player; each one picks 1, in turns, with their own controller.");
            MouseAimHoldSeconds = Config.Bind("Input", "MouseAimHoldSeconds", 3.0f, "Extra players: seconds the manual aim (right stick or mouse) holds after it stops, then back to auto-aim.");
            MouseAimMaxDistance = Config.Bind("Input", "MouseAimMaxDistance", 5.0f, "Extra player on the keyboard: maximum distance (m) of the mouse aim, like the controllers' manual aim (0 = no limit).");
            PlayerRings = Config.Bind("HUD", "PlayerRings", true, "A ring on the ground around each hero, in the player's color.");
            CornerPanel = Config.Bind("HUD", "CornerPanel", false, "The top-left panel with every player's health (hidden by default: the bottom bars show the same).");
            MoveLevelUpIndicator = Config.Bind("HUD", "MoveLevelUpIndicator", true, "Moves the pending level-ups indicator from over the hero to the left end of the XP bar (which gets shorter to make room).");
            PlayerBottomBars = Config.Bind("HUD", "PlayerBottomBars", true, "One copy of the game's bottom bar (health and skills) per player, side by side, P1 on the left.");
            PlayerCardColors = Config.Bind("HUD", "PlayerCardColors", true, "Level-up cards are tinted toward the picking player's color and show their P1..P4 diamond.");
            RelockHero = Config.Bind("Repair", "RelockHero", "", "One-time repair: a hero's id (e.g. Samurai) to take out of this save's unlocked heroes at the next main menu. Empties itself afterwards.");
            OnlineEnabled = Config.Bind("Online", "Enabled", true, "Online play through Steam (lobby, friend invites, P2P messages through Steam's relay). Off = the mod never touches Steam's online functions.");
            SharedHealing = Config.Bind("Coop", "SharedHealing", true, "A health crystal heals every standing player, each with their own healing bonuses (not only the one who picked it up).");
            AdaptiveSpawns = Config.Bind("Coop", "AdaptiveSpawns", true, "Co-op enemy pace regulates itself: with few enemies alive, more extra enemies and quicker waves; with many alive, fewer and slower.");
            // At 0.9 the regulator steers toward 90% of the co-op scaled alive-enemy target.
            // Intended range 0.5 to 1.
            SpawnFillTarget = Config.Bind("Coop", "SpawnFillTarget", 0.9f, "Adaptive pace: the fraction of the game's (co-op scaled) target of enemies alive it steers toward (0.5-1). Also in the game's settings, Co-op tab.");
            // The thresholds step down by 10 points of the goal for every 10 points of average
            // health below 70%, ending at 60% for 30% health or less. A downed player counts as 0
            // health.
            HealthAwareSpawns = Config.Bind("Coop", "HealthAwareSpawns", true, "Adaptive pace also looks at the team's health (average %, downed = 0): 70%+ keeps the enemy goal, 60% -> 90%, 50% -> 80%, 40% -> 70%, 30% or less -> 60%.");
            SharedBuffs = Config.Bind("Coop", "SharedBuffs", true, "While the group fits on the shared screen, buffs a player gains from their own cast skills (not unique skills) are given to the other players too. Also in the game's settings, Co-op tab.");
            PlayerTags = Config.Bind("HUD", "PlayerTags", true, "A short P1..P4 tag above each hero's head, in the player's color.");
            DamageColors = Config.Bind("HUD", "DamageColors", true, "Co-op: direct damage numbers in the color of the player who dealt them (light for a normal hit, strong for a critical). Burn, poison, doom, bleed, healing and damage taken keep the game's colors.");
            ExpandedMapExtraOpacity = Config.Bind("HUD", "ExpandedMapExtraOpacity", 0.1f, "Added to the game's map opacity on the expanded map only (0.1 = 10 points less transparent; 0 = off).");
            SharedCamera = Config.Bind("Camera", "SharedCamera", true, "The camera frames every player and zooms out as they spread apart; at the maximum zoom nobody can leave the screen.");
            SplitStyle = Config.Bind("Camera", "SplitStyle", "Dynamic", "Split screen style (with SplitScreen on): Fixed = parts by player number (2: P1 left, P2 right; 3: P1 left half, P2 and P3 on the right; 4: corners), no merging or swapping; Dynamic = sides by the way the players spread (2 and 3), corners that merge and swap with close neighbours (4).");
            SplitScreen = Config.Bind("Camera", "SplitScreen", true, "Camera with 2 players (3-4 players: CameraManyPlayers). When the group no longer fits the shared camera, the screen splits into one view per player; it joins again when they come back together. Off = the leash keeps everyone on one screen.");
            // 1.6 means the widest shared view is 60% wider than the game's.
            MaxZoomOut = Config.Bind("Camera", "MaxZoomOut", 1.6f, "How far the shared camera can zoom out (1.6 = a view 60% wider than the game's).");
            // Valid from 1 to 2. The same size is used whole or split, so splitting never changes
            // the zoom.
            SplitViewZoom = Config.Bind("Camera", "SplitViewZoom", 1.2f, "Split screen: the camera's view size, the same whether the screen is whole or split (1 = the solo game's view, 2 = twice as wide; 1 to 2). Also in the game's settings, Co-op tab (Camera zoom).");
            CameraManyPlayers = Config.Bind("Camera", "CameraManyPlayers", "Leash", "Camera style with 3 or 4 players: Leash, Fixed or Dynamic (see SplitStyle). SplitScreen and SplitStyle are the camera with 2 players. Also in the game's settings, Co-op tab.");
            LowQualityCameras = Config.Bind("Camera", "LowQualityCameras", false, "With 3 or 4 players and a split screen style: every player's view, P1's too, is drawn without shadows and post-processing effects. Recommended: high quality can cost a lot of performance with 3 or 4 views. With 2 players the views keep their full quality. Also in the game's settings, Co-op tab.");
            // Defaults to false, so the recommended Interface values are applied on the first
            // start. Setting it back to false applies them again on the next start.
            GameDefaultsApplied = Config.Bind("HUD", "GameDefaultsApplied", false, "The mod has put the game's Interface options to the co-op recommended values once (minimap in the corner at 70%, damage numbers on and summed, enemy health bars off, elite bars on, health overlay 70%). The player can change them afterwards in the game's settings; false = do it again on the next start.");
            SplitVoronoi = Config.Bind("Camera", "SplitVoronoi", true, "Dynamic split screen with 2 players: the line between the halves can lie at any angle (like the LEGO games); each player stays where the shared screen showed them, one zoom, no re-framing. Off = halves left/right or top/bottom.");
            SplitInstant = Config.Bind("Camera", "SplitInstant", true, "Split screen: the screen splits and joins at once instead of blending over a second or two (the split starts with each player already in the middle of their part, so nothing jumps).");
            // The INI key is PlayerCrosshairs.
            ShowCrosshairs = Config.Bind("HUD", "PlayerCrosshairs", true, "A crosshair for each extra player, in the player's color.");
            MinimapIcons = Config.Bind("HUD", "MinimapIcons", true, "An icon for each extra player on the minimap and map.");

            // The whole downed/revive system hangs on this entry; the Revive* values below only
            // matter while it is on.
            CoopDeathRules = Config.Bind("Death", "Enabled", true, "Shared extra lives, downed players with a revive zone, game over only when everyone is down.");
            // 20 s on your own the first time you go down, +2 per new death, capped at 30 s.
            // Older INI files that still say 10 for the increment (the old default) are
            // updated to 2 with a log line; anything else stays the player's choice.
            ReviveBaseSeconds = Config.Bind("Death", "ReviveBaseSeconds", 20f, "Time to get up on your own after the 1st death.");
            // Worked times with the defaults: 20 s the 1st time, 22 s the 2nd, 24 s the 3rd. The
            // 6th reaches 20 + 5 × 2 = 30 s, and later deaths stay at the 30 s cap.
            ReviveIncrementSeconds = Config.Bind("Death", "ReviveIncrementSeconds", 2f, "Extra seconds for each new death.");
            // A float can't be compared exactly, so a small tolerance is used. Only the old
            // default of 10 is changed, and any other value stays as set. Once the entry holds 2
            // the check no longer matches, so this runs on a single start.
            if (Math.Abs(ReviveIncrementSeconds.Value - 10f) < 0.0001f)
            {
                // Assigning Value changes the bound entry itself, so the new increment is used
                // this session and is written back to the INI.
                ReviveIncrementSeconds.Value = 2f;
                Log.LogInfo("[Config] ReviveIncrementSeconds: old default 10 updated to 2.");
            }
            // 0 turns the cap off, so the time keeps growing by the increment with each death.
            ReviveMaxSeconds = Config.Bind("Death", "ReviveMaxSeconds", 30f, "Longest time to get up on your own, however many deaths (0 = no limit).");
            ReviveZoneRadius = Config.Bind("Death", "ReviveZoneRadius", 3.0f, "Radius (m) of the revive zone around the body.");
            // At 4, the default 20 s timer runs out in 5 s while an ally stays in the zone.
            ReviveZoneMultiplier = Config.Bind("Death", "ReviveZoneMultiplier", 4.0f, "How many times faster the timer runs with an ally in the zone.");
            // 0.5 means getting up with half of max health.
            ReviveHealthFraction = Config.Bind("Death", "ReviveHealthFraction", 0.5f, "Fraction of max health when getting up.");
            ReviveInvulnerableSeconds = Config.Bind("Death", "ReviveInvulnerableSeconds", 1.0f, "Invulnerability (s) when getting up.");

            // A master switch over the overhead bars, the level-up turn label and the corner
            // panel.
            ShowCoopHud = Config.Bind("HUD", "Enabled", true, "The co-op HUD: the game's health bar over each player, the whose-pick label of the level-up turns and the corner panel (see CornerPanel).");
            ShowOverheadBars = Config.Bind("HUD", "OverheadBars", true, "The game's health bar over each player.");
            OverheadBarHeight = Config.Bind("HUD", "OverheadBarHeight", 2.4f, "Height (m) of the bar over the character.");
            // PanelX and PanelY are measured on a 1920x1080 reference, not in screen pixels.
            HudX = Config.Bind("HUD", "PanelX", 24f, "Distance from the panel to the left edge (in 1920x1080 pixels).");
            HudY = Config.Bind("HUD", "PanelY", 110f, "Distance from the panel to the top (in 1920x1080 pixels).");
            ReviveZoneColor = Config.Bind("Death", "ReviveZoneColor", "#33FF59", "Revive zone color (hexadecimal, e.g. #33FF59).");
            ReviveZoneHeight = Config.Bind("Death", "ReviveZoneHeight", 0.25f, "Height (m) of the zone above the ground (keeps it from hiding in the terrain).");
            ShowReviveZone = Config.Bind("Death", "ShowReviveZone", true, "Draws the revive zone on the ground around a downed player.");
            UniquePickupsOwnerOnly = Config.Bind("Coop", "UniquePickupsOwnerOnly", true, "Pickups that feed a hero's unique skill (e.g. the Death Knight's souls) can only be collected by that hero.");
            // Boss deaths keep the game's full chance.
            UniqueDropsSplitByPlayers = Config.Bind("Coop", "UniqueDropsSplitByPlayers", true, "Unique-skill items that drop from dead enemies (Elementalist orbs, Death Knight souls, dog food, Necromancer body parts...): the drop chance is divided by the number of players, so each hero gets about what their own share of the kills would give. Boss deaths are not divided. Off = the game's chance on every death (with more players, many more items).");
            // 0 means no limit. At the limit the new item replaces the one farthest from the hero,
            // so the count never goes past the cap.
            UniqueItemsMaxPerHero = Config.Bind("Coop", "UniqueItemsMaxPerHero", 30, "Most unique-skill items of one hero on the map at once; at the limit a new item takes the place of the one farthest from the hero (0 = no limit). Applies to the heroes whose items stay on the ground until picked up (e.g. Elementalist orbs, dog food, Necromancer body parts).");
            FasterBodies = Config.Bind("Coop", "FasterBodies", true, "Dead enemies' bodies dissolve sooner with more players: the time they stay on the ground is divided by the number of players.");
            KeepDownedBodyNear = Config.Bind("Death", "KeepDownedBodyNear", true, "A downed player's body thrown far by the death physics in the first seconds is put back where they fell (they get up there).");
            GatherForBossRoom = Config.Bind("Coop", "GatherForBossRoom", true, "Titan Hunt: when a player enters the boss room and its gate closes, every other player (standing or downed) is brought in next to them.");
            OneWayBarriers = Config.Bind("Coop", "OneWayBarriers", true, "Area task barriers let players outside walk in; once a player is inside, the barrier holds them like the game does.");
            AnyPlayerTriggers = Config.Bind("Coop", "AnyPlayerTriggers", true, "Any player can stand on an interaction circle (Titan Hunt events and other map tasks, reward objects, the boss room gate) to fill it, not only P1.");
            // Radius factor 1 + 0.25 × (players - 1): 1.25x, 1.5x and 1.75x for 2, 3 and 4
            // players.
            ArenaGrowthPerExtraPlayer = Config.Bind("Coop", "ArenaGrowthPerExtraPlayer", 0.25f, "Titan Hunt 'survive the Void presence' event: the arena's radius grows by this much per player beyond the first (0.25 = 1.25x with 2 players, 1.5x with 3, 1.75x with 4; 0 = off). Its ghosts also come once per player in the arena and chase all of them.");

            // Line B's entries. The ones the co-op panel's options change are in Coop, next to the
            // panel's own (PauseOnLevelUp, CameraZoomOut, LobbyPartners, PartyHud).
            AutoHost = Config.Bind("Network", "AutoHost", false, "Start hosting over IP (port 7777) as soon as the game reaches the main menu.");
            SenderClock = Config.Bind("Network", "SenderClock", true, "Partners' positions and the host's enemy snapshots are timed by the sender's clock (mapped onto ours), so uneven delivery doesn't make them stutter. false = by their arrival time.");
            LastAddress = Config.Bind("Network", "LastAddress", "", "The last address typed into the co-op panel's Join box; it is filled in again next time.");
            MaxPlayers = Config.Bind("Coop", "MaxPlayers", 8, new ConfigDescription("Most players in a session you host, you included (2-8).", new AcceptableValueRange<int>(2, 8)));
            LobbyType = Config.Bind("Coop", "LobbyType", SteamLobbyType.FriendsOnly, "Who can find the Steam lobby you host: Public, FriendsOnly, InviteOnly or Private.");
            AllowRejoin = Config.Bind("Coop", "AllowRejoin", true, "Host: a partner who connects while your run is going is sent into it. Off = they wait for the next run, and your Steam lobby takes no one new during a run.");
            DashDodge = Config.Bind("Coop", "DashDodge", true, "As a client: the hits the host sends you miss while you dash and for a moment after it (about your ping).");
            EndRunWhenHostLeaves = Config.Bind("Coop", "EndRunWhenHostLeaves", true, "If the host is lost mid-run and can't be reconnected, your run ends by itself a few seconds later. Off = you play on and end it when you want (surrender).");
            EnemyHealthBonus = Config.Bind("Coop", "EnemyHealthBonus", 0f, "Host: extra enemy health in percent for each partner in the run (25 = enemies take 1/1.25 of the damage with one partner, 1/1.5 with two). 0 = off.");
            EnemyScalePerPlayer = Config.Bind("Coop", "EnemyScalePerPlayer", 0f, new ConfigDescription("Host: more enemies alive at once, this much more for each player in the run beyond the first (0.5 = 1.5x with 2 players, 2x with 3). 0 = the game's own numbers.", new AcceptableValueRange<float>(0f, 2f)));
            ReplicaCastRadius = Config.Bind("Coop", "ReplicaCastRadius", 0f, "A partner's skills are replayed on your screen only while the partner is within this distance (m) of you. 0 = at any distance.");
            // A simulated bad link on what this game receives (NetSim), for tests: 0 everywhere is off.
            Net.NetSim.Configure(
                Config.Bind("NetSim", "LatencyMs", 0, "Simulated latency (ms) on what this game receives. 0 = off.").Value,
                Config.Bind("NetSim", "JitterMs", 0, "Simulated jitter (ms) on what this game receives. 0 = off.").Value,
                Config.Bind("NetSim", "LossPercent", 0, "Simulated loss (%) of what this game receives. 0 = off.").Value);
            Net.NetSim.LogBanner();

            // Line B's launch options: "--test NAME", "--name NAME", "--host", "--connect ADDRESS".
            string[] args = Environment.GetCommandLineArgs();
            TestArg = ArgAfter(args, "--test");
            NameArg = ArgAfter(args, "--name");
            HostArg = Array.IndexOf(args, "--host") >= 0;
            ConnectAddressArg = ArgAfter(args, "--connect");
            // The config of line B's own classes; LevelUpPolicy also binds LevelUpOverlay's entries.
            Net.LevelUpPolicy.Bind(Config);
            Lobby.LobbyPartners.Bind(Config);
            Ui.CameraZoom.Bind(Config);
            Ui.PartyHud.Bind(Config);

            // Each class is patched under its own Harmony id, and Patch catches its own
            // exceptions, so a class that fails to patch is logged and the rest still load. When
            // two classes patch the same method with equal priority, Harmony runs them in the
            // order they were applied here, so moving a line can change which prefix runs first.
            Patch(typeof(CoopBootWatch), "bootwatch");
            Patch(typeof(PlayerSpawner), "spawner");
            Patch(typeof(CoopInput), "input");
            // Inside typeof only types are looked up, so this names the SharedXp patch class, not
            // the config field of the same name declared above.
            Patch(typeof(SharedXp), "xp");
            Patch(typeof(CoopSoulstones), "soulstones");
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
            Patch(typeof(CoopArenaHeal), "arenaheal");
            Patch(typeof(CoopHeroXp), "heroxp");
            // CoopRelock takes a hero off the save's unlocked list at the main menu
            // (RelockHero in the mod's INI).
            Patch(typeof(CoopRelock), "relock");
            // The one Steam callback pump, for line B's Steam lobby as well as the online rooms.
            Patch(typeof(Steam.SteamRunCallbacksPatch), "online.dispatch");
            // Online play through Steam: only patched when OnlineEnabled is on. See Online/.
            if (OnlineEnabled.Value)
            {
                // The Online classes are only patched when OnlineEnabled is on, so with it off
                // none of their hooks run.
                Patch(typeof(Online.OnlineSession), "online.session");
                Patch(typeof(Online.OnlineFlow), "online.flow");
                Patch(typeof(Online.NetStart), "online.start");
                Patch(typeof(Online.NetEnemies), "online.enemies");
                Patch(typeof(Online.NetXp), "online.xp");
                Patch(typeof(Online.NetHurt), "online.hurt");
                Patch(typeof(Online.NetCopies), "online.copies");
                Patch(typeof(Online.NetPause), "online.pause");
                Patch(typeof(Online.NetPicks), "online.picks");
                Patch(typeof(Online.NetMapLock), "online.maplock");
                Patch(typeof(Online.NetObjectives), "online.objectives");
                Patch(typeof(Online.NetAscension), "online.ascension");
                Patch(typeof(Online.NetOwnItems), "online.ownitems");
                Patch(typeof(Online.NetChest), "online.chest");
                // CoopCursor sits inside the online block, so its patches are only applied when
                // OnlineEnabled is on.
                Patch(typeof(CoopCursor), "cursor");
                Patch(typeof(Online.NetCrusade), "online.crusade");
                Patch(typeof(Online.NetSigil), "online.sigil");
                Patch(typeof(Online.NetCutscene), "online.cutscene");
                Patch(typeof(Online.NetTasks), "online.tasks");
                Patch(typeof(Online.NetTaskGoals), "online.taskgoals");
                Patch(typeof(Online.NetDifficulty), "online.difficulty");
                Patch(typeof(Online.NetInviteButton), "online.invitebutton");
            }
            Patch(typeof(CoopWorldUi), "worldui");
            Patch(typeof(CoopDamageColors), "damagecolors");
            Patch(typeof(Loc), "loc");
            Patch(typeof(CoopSkillSlots), "skillslots");
            Patch(typeof(CoopWindow), "window");
            Patch(typeof(CoopBackToTitle), "backtotitle");
            Patch(typeof(CoopHitCheck), "hitcheck");
            Patch(typeof(CoopBosses), "bosses");
            Patch(typeof(CoopBossTransitions), "bosstransitions");
            Patch(typeof(CoopMasteryRitual), "masteryritual");
            Patch(typeof(CoopLevelTurns), "levelturns");
            Patch(typeof(CoopSkillModifierTarget), "skillmodtarget");
            Patch(typeof(CoopCamera), "camera");
            Patch(typeof(CoopVoices), "voices");
            Patch(typeof(CoopMapOpacity), "mapopacity");
            Patch(typeof(CoopMarkers), "markers");
            // The bottom bar copies (PlayerBottomBars).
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
            // The mod's tab buttons on the Options window; see CoopOptionsTab.
            Patch(typeof(CoopOptionsTab.TabButtons), "options.tabs");
            // Nested patch classes are patched on their own; PatchIfMissing skips them
            // when their probe method already has prefixes.
            PatchIfMissing(typeof(CoopVoices.PlayerLines), "voices.lines", AccessTools.Method(typeof(VoiceOverManager), "PlayLevelUpEnd"));
            // Loot has no probe, so it is always patched here, once per load.
            Patch(typeof(CoopUniquePickups.Loot), "pickups.loot");
            // Any prefix on the probe counts, whatever Harmony id it was applied under, so
            // P1SkillCallbacks is skipped whenever OnMainSkillStarted already has one.
            PatchIfMissing(typeof(CoopInput.P1SkillCallbacks), "input.skills", AccessTools.Method(typeof(PlayerSkillInputComponent), "OnMainSkillStarted"));
            // Line B: one player per PC, joined over IP (LiteNetLib) or a Steam lobby (CoopBehaviour,
            // Net/, Lobby/, ...). Its classes act only in a session (NetworkManager.Role) or with the
            // test bridge's launch option; EntryPatch makes CoopBehaviour, which ticks them.
            // Line B, the entry patches that make CoopBehaviour at the main menu, the guest's spawn
            // block and the test saves.
            Patch(typeof(ClientStartMatchPatch), "b.clientstartmatch");
            Patch(typeof(ClientResumeSpawningPatch), "b.clientresumespawning");
            Patch(typeof(ClientSpawnBossesPatch), "b.clientspawnbosses");
            Patch(typeof(ClientBossRoomSpawnPatch), "b.clientbossroomspawn");
            Patch(typeof(ClientMasterySpawnBossesPatch), "b.clientmasteryspawnbosses");
            Patch(typeof(ClientSpawnSpecificBossPatch), "b.clientspawnspecificboss");
            Patch(typeof(ClientSpawnEtherealPatch), "b.clientspawnethereal");
            Patch(typeof(ClientQuestManagerPatch), "b.clientquestmanager");
            Patch(typeof(ClientEntitySetupLeakPatch), "b.cliententitysetupleak");
            Patch(typeof(ClientMasterySpawnBossPatch), "b.clientmasteryspawnboss");
            Patch(typeof(CharacterAnimatorUpdateGuardPatch), "b.characteranimatorupdateguard");
            Patch(typeof(GameplayUIManagerSetupPatch), "b.gameplayuimanagersetup");
            Patch(typeof(MenuManagerAwakePatch), "b.menumanagerawake");
            Patch(typeof(TestSave), "b.testsave");
            // Line B, enemies: the host's enemies mirrored on the clients (Enemies/).
            Patch(typeof(Enemies.HostEnemyCastCapturePatch), "b.enemies.hostenemycastcapture");
            Patch(typeof(Enemies.ClientPuppetEffectDamageBlockPatch), "b.enemies.clientpuppeteffectdamageblock");
            Patch(typeof(Enemies.ClientPuppetStatusBlockPatch), "b.enemies.clientpuppetstatusblock");
            Patch(typeof(Enemies.ClientPuppetPushbackBlockPatch), "b.enemies.clientpuppetpushbackblock");
            Patch(typeof(Enemies.ClientPuppetProxyGodSkillBlockPatch), "b.enemies.clientpuppetproxygodskillblock");
            Patch(typeof(Enemies.EnemyHealthBonusPatch), "b.enemies.enemyhealthbonus");
            Patch(typeof(Enemies.EnemySyncEntityRecyclePatch), "b.enemies.enemysyncentityrecycle");
            Patch(typeof(Enemies.ClientPuppetHealthClampPatch), "b.enemies.clientpuppethealthclamp");
            Patch(typeof(Enemies.EnemySyncStartMatchPatch), "b.enemies.enemysyncstartmatch");
            Patch(typeof(Enemies.HostSpawnEnemyEntityPatch), "b.enemies.hostspawnenemyentity");
            Patch(typeof(Enemies.HostSummonCapturePatch), "b.enemies.hostsummoncapture");
            Patch(typeof(Enemies.HostPlaguebringerTierPatch), "b.enemies.hostplaguebringertier");
            Patch(typeof(Enemies.HostMasteryBossTierPatch), "b.enemies.hostmasterybosstier");
            Patch(typeof(Enemies.HostCurseBossTierPatch), "b.enemies.hostcursebosstier");
            Patch(typeof(Enemies.HostGodCastCapturePatch), "b.enemies.hostgodcastcapture");
            Patch(typeof(Enemies.GuestStatusCapturePatch), "b.enemies.gueststatuscapture");
            Patch(typeof(Enemies.GuestStunCapturePatch), "b.enemies.gueststuncapture");
            Patch(typeof(Enemies.GuestForceCapturePatch), "b.enemies.guestforcecapture");
            Patch(typeof(Enemies.HostEntitySetupPatch), "b.enemies.hostentitysetup");
            Patch(typeof(Enemies.HostLootProxyTeamPatch), "b.enemies.hostlootproxyteam");
            Patch(typeof(Enemies.HostPlayerSeekerPatch), "b.enemies.hostplayerseeker");
            Patch(typeof(Enemies.HostProxyDamagePatch), "b.enemies.hostproxydamage");
            Patch(typeof(Enemies.HostProxyStatusCapturePatch), "b.enemies.hostproxystatuscapture");
            Patch(typeof(Enemies.HostProxyStunCapturePatch), "b.enemies.hostproxystuncapture");
            Patch(typeof(Enemies.HostRecyclerPatch), "b.enemies.hostrecycler");
            Patch(typeof(Enemies.HostSpawnPointPatch), "b.enemies.hostspawnpoint");
            Patch(typeof(Enemies.TeamQueryGuardPatch), "b.enemies.teamqueryguard");
            // Line B, downed and revive rules of the session (Life/).
            Patch(typeof(Life.CoopLifeDownPatch), "b.life.cooplifedown");
            Patch(typeof(Life.CoopLifeInputBlockPatch), "b.life.cooplifeinputblock");
            Patch(typeof(Life.CoopLifeVictoryPatch), "b.life.cooplifevictory");
            Patch(typeof(Life.CoopLifeHomePortalPatch), "b.life.cooplifehomeportal");
            Patch(typeof(Life.CoopLifeCrusadeHomePortalPatch), "b.life.cooplifecrusadehomeportal");
            Patch(typeof(Life.CoopLifeBossRoomHomePortalPatch), "b.life.cooplifebossroomhomeportal");
            Patch(typeof(Life.CoopLifeSurrenderPatch), "b.life.cooplifesurrender");
            Patch(typeof(Life.HealOrbsFireToAllPatch), "b.life.healorbsfiretoall");
            // Line B, runs, portals, Mastery and Crusade followed together (Lobby/).
            Patch(typeof(Lobby.CrusadeLoadNextScenePatch), "b.lobby.crusadeloadnextscene");
            Patch(typeof(Lobby.CrusadePanelOpenPatch), "b.lobby.crusadepanelopen");
            Patch(typeof(Lobby.CrusadeUnstablePortalPatch), "b.lobby.crusadeunstableportal");
            Patch(typeof(Lobby.CrusadeMapPortalPatch), "b.lobby.crusademapportal");
            Patch(typeof(Lobby.CrusadeBloodPatch), "b.lobby.crusadeblood");
            Patch(typeof(Lobby.CrusadeClientSpawnBossesPatch), "b.lobby.crusadeclientspawnbosses");
            Patch(typeof(Lobby.CrusadeClientSpawnBossPatch), "b.lobby.crusadeclientspawnboss");
            Patch(typeof(Lobby.CrusadePrimordialPortalPatch), "b.lobby.crusadeprimordialportal");
            Patch(typeof(Lobby.CrusadePanelOptionsPatch), "b.lobby.crusadepaneloptions");
            Patch(typeof(Lobby.CrusadePanelClosePatch), "b.lobby.crusadepanelclose");
            Patch(typeof(Lobby.CrusadeItemPressPatch), "b.lobby.crusadeitempress");
            Patch(typeof(Lobby.CrusadeRerollPatch), "b.lobby.crusadereroll");
            Patch(typeof(Lobby.CrusadeGoblinPortalPatch), "b.lobby.crusadegoblinportal");
            Patch(typeof(Lobby.CrusadeTracePatch), "b.lobby.crusadetrace");
            Patch(typeof(Lobby.MasteryFinalePatch), "b.lobby.masteryfinale");
            Patch(typeof(Lobby.MasteryUpdateGuardPatch), "b.lobby.masteryupdateguard");
            Patch(typeof(Lobby.MasteryAdvanceCyclePatch), "b.lobby.masteryadvancecycle");
            Patch(typeof(Lobby.MasteryTracePatch), "b.lobby.masterytrace");
            Patch(typeof(Lobby.PortalEndlessPatch), "b.lobby.portalendless");
            Patch(typeof(Lobby.PortalBossRushPatch), "b.lobby.portalbossrush");
            Patch(typeof(Lobby.PortalBossRoomEndlessPatch), "b.lobby.portalbossroomendless");
            Patch(typeof(Lobby.PortalBossRoomBossRushPatch), "b.lobby.portalbossroombossrush");
            Patch(typeof(Lobby.PortalQuestPatch), "b.lobby.portalquest");
            Patch(typeof(Lobby.PortalMapDrawPatch), "b.lobby.portalmapdraw");
            Patch(typeof(Lobby.PortalSceneGonePatch), "b.lobby.portalscenegone");
            Patch(typeof(Lobby.SurvivorsFightPatch), "b.lobby.survivorsfight");
            Patch(typeof(Lobby.MasteryFightPatch), "b.lobby.masteryfight");
            Patch(typeof(Lobby.CrusadeFightPatch), "b.lobby.crusadefight");
            Patch(typeof(Lobby.CoopRestartPatch), "b.lobby.cooprestart");
            // Line B, loot, XP and quests shared (Loot/).
            Patch(typeof(Loot.ItemDiagFireAtPatch), "b.loot.itemdiagfireat");
            Patch(typeof(Loot.ItemDiagFirePatch), "b.loot.itemdiagfire");
            Patch(typeof(Loot.ItemDiagReachedPatch), "b.loot.itemdiagreached");
            Patch(typeof(Loot.ItemDiagAddPatch), "b.loot.itemdiagadd");
            Patch(typeof(Loot.LootSyncProcessLootPatch), "b.loot.lootsyncprocessloot");
            Patch(typeof(Loot.LootSyncSoulstoneCollectPatch), "b.loot.lootsyncsoulstonecollect");
            Patch(typeof(Loot.LootSyncBossDropperPatch), "b.loot.lootsyncbossdropper");
            Patch(typeof(Loot.LootSyncBossPortalPatch), "b.loot.lootsyncbossportal");
            Patch(typeof(Loot.LootSyncAddExperiencePatch), "b.loot.lootsyncaddexperience");
            Patch(typeof(Loot.QuestEggCollectedPatch), "b.loot.questeggcollected");
            Patch(typeof(Loot.QuestSoulstoneCollectedPatch), "b.loot.questsoulstonecollected");
            Patch(typeof(Loot.QuestlineGrantRewardsPatch), "b.loot.questlinegrantrewards");
            // Line B, pause sync (Net/).
            Patch(typeof(Net.GameplayUIFocusPausePatch), "b.net.gameplayuifocuspause");
            Patch(typeof(Net.TimeUtilSetTimePatch), "b.net.timeutilsettime");
            // Line B, partners' casts replayed (Skills/).
            Patch(typeof(Skills.LocalCastCapturePatch), "b.skills.localcastcapture");
            Patch(typeof(Skills.RemoteCasterDamageBlockPatch), "b.skills.remotecasterdamageblock");
            Patch(typeof(Skills.RemoteCasterStatusBlockPatch), "b.skills.remotecasterstatusblock");
            Patch(typeof(Skills.RemoteCasterPushbackBlockPatch), "b.skills.remotecasterpushbackblock");
            Patch(typeof(Skills.ReplicaCombatTextPatch), "b.skills.replicacombattext");
            // Line B, summons (Summons/).
            Patch(typeof(Summons.SummonOwnerCapturePatch), "b.summons.summonownercapture");
            // Line B, the co-op panel's camera zoom and level-up overlay (Ui/).
            Patch(typeof(Ui.CameraZoomPatch), "b.ui.camerazoom");
            Patch(typeof(Ui.GameLoopKeepSelectionPatch), "b.ui.gameloopkeepselection");
            Patch(typeof(Ui.LevelUpPanelOverlayPatch), "b.ui.leveluppaneloverlay");
            Patch(typeof(Ui.GameplayOverlayPanelPatch), "b.ui.gameplayoverlaypanel");
            Log.LogInfo($"{PluginInfo.PLUGIN_NAME} {PluginInfo.PLUGIN_VERSION} loaded.");
            // This runs after all patching, so its time adds to plugin load and not to the first
            // match.
            PrecompileAtStartup();
        }

        // Prepares every method and instance constructor of the plugin's types at
        // startup, so their JIT cost is paid before the match; the count and the time
        // taken are logged.
        private static void PrecompileAtStartup()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int done = 0, skipped = 0;
            try
            {
                // GetTypes throws if one type can't be loaded. The outer catch then ends the loop
                // early, and the counts logged below only cover the types done before that.
                foreach (var type in typeof(Plugin).Assembly.GetTypes())
                {
                    // An open generic type has no concrete code to prepare, so it is skipped along
                    // with all its members.
                    if (type.ContainsGenericParameters) continue;
                    // DeclaredOnly keeps methods inherited from base types out, so each method is
                    // prepared only from the type that declares it.
                    foreach (var m in type.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        // An abstract method has no body, and a generic method can't be prepared
                        // without type arguments.
                        if (m.IsAbstract || m.ContainsGenericParameters) continue;
                        try { System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(m.MethodHandle); done++; }
                        catch { skipped++; }     // one method that can't be precompiled is tolerated
                    }
                    // Only instance constructors are prepared here; static constructors are left
                    // out.
                    foreach (var ctor in type.GetConstructors(System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        try { System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(ctor.MethodHandle); done++; }
                        catch { skipped++; }
                    }
                }
            }
            catch (Exception ex) { Log.LogWarning($"[Startup] precompile: {ex.Message}"); }
            // Reached even after the outer catch, so a partial count is still logged.
            Log.LogInfo($"[Startup] {done} methods precompiled at startup in {sw.ElapsedMilliseconds} ms ({skipped} skipped).");
        }

        // The value after a launch flag ("--name Ana"), or null when the flag or its value is
        // missing. With the flag twice, the first one counts.
        private static string ArgAfter(string[] args, string flag)
        {
            int i = Array.IndexOf(args, flag);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        // Trace logging for guessing the game's internals: off in the shipped build;
        // enable with the COOP_TESTING symbol set.
        [System.Diagnostics.Conditional("COOP_TESTING")]
        internal static void Diag(string msg) => Log.LogInfo(msg);

        // Patches a nested patch class unless the probe method already has prefixes,
        // so its patches are never applied twice.
        private static void PatchIfMissing(Type nested, string id, System.Reflection.MethodBase probe)
        {
            try
            {
                // AccessTools.Method gives null when the method isn't found; a null probe leaves
                // info null, and the nested class is then patched with no check.
                var info = probe != null ? Harmony.GetPatchInfo(probe) : null;
                // Any existing prefix means the patches are skipped.
                if (info != null && info.Prefixes.Count > 0) return;
                // Patch already catches and logs its own failures, so the catch below covers the
                // GetPatchInfo lookup.
                Patch(nested, id);
                Log.LogInfo($"Applied nested patches: {nested.Name}");
            }
            catch (Exception ex) { Log.LogError($"Failed to apply patches for {nested.Name}: {ex}"); }
        }

        private static void Patch(Type type, string id)
        {
            // The id is built from this literal, not from PLUGIN_GUID, so renaming the GUID leaves
            // the Harmony ids as they are.
            try { Harmony.CreateAndPatchAll(type, "SoulstoneCoop." + id); }
            catch (Exception ex) { Log.LogError($"Failed to apply patches for {type.Name}: {ex}"); }
        }
    }
}
