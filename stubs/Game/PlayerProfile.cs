// Stand-in for the game's PlayerProfile (Assembly-CSharp): a save slot's data, one part per save file,
// only the members the plug-in uses.
using System;

public class PlayerProfile : Il2CppSystem.Object
{
    public PlayerProfile() { }

    public PlayerProfileCurrencies Currencies;
    public PlayerProfileSelectedCharacter SelectedCharacter;
    public PlayerProfileUnlockedCharacters UnlockedCharacters;
    public PlayerProfileUnlockedWeapons UnlockedWeapons;
    public PlayerProfileSelectedWeaponPerCharacter SelectedWeaponPerCharacter;
    public PlayerProfileSelectedSkinPerCharacter SelectedSkinPerCharacter;
    public PlayerProfileInventory Inventory;
    public PlayerProfileSkillTree SkillTree;
    public PlayerProfileMapProgression MapProgression;
    public PlayerProfileCharacterProgression CharacterProgression;
    public PlayerProfileAchievementProgression AchievementProgression;
    public PlayerProfileRunesPresets RunesPresets;
    public PlayerProfileMasteryProgression MasteryProgression;
    public PlayerProfileResourcesStates PlayerProfileResourcesStates;
    public PlayerProfileTrackableUnlocks TrackableUnlocks;
}
