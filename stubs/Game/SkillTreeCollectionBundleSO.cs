// Stand-in for the game's SkillTreeCollectionBundleSO (Assembly-CSharp): the global skill tree and each
// hero's; only the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class SkillTreeCollectionBundleSO : ScriptableObject
{
    public SkillTreeCollectionBundleSO() { }
    public SkillTreeCollectionBundleSO(IntPtr pointer) : base(pointer) { }

    public SkillTreeCollectionSO GlobalSkillTree;
    public Dictionary<CharactersType, SkillTreeCollectionSO> SkillTreeCollectionLookupTable = new Dictionary<CharactersType, SkillTreeCollectionSO>();

    public void ApplyPlayerProfileSkillTreeToEntity(Entity entity, CharactersType characterId, PlayerProfileSkillTree skillTree) { }

    public void RemovePlayerProfileSkillTreeItems(Entity entity, CharactersType characterId, PlayerProfileSkillTree skillTree) { }
}
