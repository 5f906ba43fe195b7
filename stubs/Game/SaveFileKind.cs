// Stand-in for the game's SaveFileKind (Assembly-CSharp): one file of a save slot, only the members the
// plug-in uses.

public enum SaveFileKind
{
    Metadata,
    PlayerSettings,
    Currencies,
    UnlockedCharacters,
    UnlockedWeapons,
    SelectedWeaponPerCharacter,
    SelectedSkinPerCharacter,
    Inventory,
    SkillTree,
    CompletedCharacterSkillTrees,
    MapProgression,
    GameStats,
    GameStatsMatchHistory,
    CharacterProgression,
    AchievementProgression,
    RunesPresets,
    MasteryProgression,
    WeaponsLevel,
    TrackableUnlocks,
    ResourcesStates,
    ProgressCheckpoint,
    PlayedVoiceOverTriggerId,
    CrusadeProgression,
}
