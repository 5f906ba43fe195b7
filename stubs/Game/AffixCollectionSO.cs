// Stand-in for the game's affix (curse) collection behind Global.AffixCollection (Assembly-CSharp):
// only the members the plug-in uses.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class AffixCollectionSO : ScriptableObject
{
    public AffixCollectionSO() { }
    public AffixCollectionSO(IntPtr pointer) : base(pointer) { }

    public Il2CppReferenceArray<AffixTierData> AffixTiers;

    // Counts the tier's affixes and those of them in the selection; all are required.
    public void CheckIfRequiredAffixesPerTierAreSelected(AffixTierData affixTier, List<string> selectedAffixes,
        out bool areRequiredAffixesSelected, out int selectedAffixesAmount, out int requiredAffixesAmount)
    {
        selectedAffixesAmount = 0;
        requiredAffixesAmount = affixTier?.Affixes?.Count ?? 0;
        for (int i = 0; i < requiredAffixesAmount; i++)
            if (selectedAffixes != null && selectedAffixes.Contains(affixTier.Affixes[i])) selectedAffixesAmount++;
        areRequiredAffixesSelected = selectedAffixesAmount == requiredAffixesAmount;
    }
}
