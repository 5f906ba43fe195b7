// Stand-in for the game's Global (Assembly-CSharp): the game-wide state and the loaded collections,
// only the members the plug-in uses. Each holds what the game (here: the host) set.
using System;

public static class Global
{
    public static PlayerProfile PlayerProfile { get; set; }
    public static GamePreferences GamePreferences { get; set; }
    public static GamePropertiesSO GameProperties { get; set; }
    public static BossRushPropertiesSO BossRushProperties { get; set; }

    public static GameModes SelectedGameMode { get; set; }
    public static DifficultyTierType MasteryDifficultyTier { get; set; }
    public static int MasteryDynamicLevel { get; set; }
    public static SigilDifficultyTierType CrusadeDifficultyTier { get; set; }
    public static int CrusadeDynamicLevel { get; set; }
    public static bool CrusadeIsFinalBossMap { get; set; }

    public static bool ForceCleanEventSystemSelectedObjectKeyboard { get; set; }
    public static bool ClearPlayerProfileOnMenuManagerLoad { get; set; }

    public static MapCollectionSO MapCollection { get; set; }
    public static WeaponCollectionSO WeaponCollection { get; set; }
    public static CharacterCollectionSO CharacterCollection { get; set; }
    public static CharacterSkinCollectionSO CharacterSkinCollection { get; set; }
    public static RuneCollectionSO RuneCollection { get; set; }
    public static AffixCollectionSO AffixCollection { get; set; }
    public static AchievementCollectionSO AchievementCollection { get; set; }
    public static SkillTreeCollectionBundleSO SkillTreeCollectionBundle { get; set; }
    public static EnemyPrefabCollectionSO EnemyPrefabs { get; set; }
    public static BossPrefabCollectionSO BossPrefabs { get; set; }
    public static VoidHunterPrefabCollectionSO VoidHunterPrefabs { get; set; }

    // Writing the preferences to disk is the game's; here it does nothing.
    public static void SaveGamePreferences() { }
}
