// Stand-in for the game's LootUtil (Assembly-CSharp): the funnel of loot rolls, only the members the
// plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public static class LootUtil
{
    // Rolling and spawning loot is the game's; the stand-in only keeps what the last call was given.
    public static void ProcessLoot(int experience, float prestige, PlayerProfileCurrencies currencies,
        List<ItemDropRuntimeData> possibleItems, List<PowerUpRequest> powerUps, Vector3 sourcePosition,
        bool instant, int experienceInterval)
    {
        LastExperience = experience;
        LastCurrencies = currencies;
    }

    public static int LastExperience;
    public static PlayerProfileCurrencies LastCurrencies;

    public static void AddItemToEntity(Entity entity, ItemId itemId, int amount) { }
}
