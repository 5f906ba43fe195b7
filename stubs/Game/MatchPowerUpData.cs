// Stand-in for the game's MatchPowerUpData (Assembly-CSharp): a player's deck of power-up cards in a
// match, only the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;

public class MatchPowerUpData : Il2CppSystem.Object
{
    public MatchPowerUpData() { }

    // Building the deck from the weapon and character is the game's; the stand-in keeps the character.
    public MatchPowerUpData(Entity player, string weaponId, CharactersType characterId) { CharacterId = characterId; }

    public CharactersType CharacterId;
    public WeaponDefinition WeaponDefinition;

    public List<PowerUpData> SpecialSourcePowerUps = new List<PowerUpData>();
    public List<PowerUpData> SkillPowerUps = new List<PowerUpData>();
    public List<PowerUpData> LegendaryPowerUps = new List<PowerUpData>();
    public List<PowerUpData> EpicPowerUps = new List<PowerUpData>();
    public List<PowerUpData> RarePowerUps = new List<PowerUpData>();
    public List<PowerUpData> UncommonPowerUps = new List<PowerUpData>();
    public List<PowerUpData> CommonPowerUps = new List<PowerUpData>();
    public List<PowerUpData> StoredSpecialSourcePowerUps = new List<PowerUpData>();
    public List<PowerUpData> StoredSkillPowerUps = new List<PowerUpData>();
    public List<PowerUpData> StoredLegendaryPowerUps = new List<PowerUpData>();
    public List<PowerUpData> StoredEpicPowerUps = new List<PowerUpData>();
    public List<PowerUpData> StoredRarePowerUps = new List<PowerUpData>();
    public List<PowerUpData> StoredUncommonPowerUps = new List<PowerUpData>();
    public List<PowerUpData> StoredCommonPowerUps = new List<PowerUpData>();
    public List<PowerUpData> BanishedCollection = new List<PowerUpData>();

    // The card with this id in any of the deck's lists, or null.
    public PowerUpData GetPowerUpDataById(string id)
    {
        foreach (var list in new[] { SpecialSourcePowerUps, SkillPowerUps, LegendaryPowerUps, EpicPowerUps, RarePowerUps,
                     UncommonPowerUps, CommonPowerUps, StoredSpecialSourcePowerUps, StoredSkillPowerUps,
                     StoredLegendaryPowerUps, StoredEpicPowerUps, StoredRarePowerUps, StoredUncommonPowerUps,
                     StoredCommonPowerUps })
            foreach (var p in list)
                if (p != null && p.Id == id) return p;
        return null;
    }

    public void ProcessPowerUpCollected(PowerUpData powerUp) { }

    public void ProcessPowerUpRemoved(PowerUpData powerUp) { }

    public void BanishPowerUp(PowerUpData powerUp) => BanishedCollection.Add(powerUp);
}
