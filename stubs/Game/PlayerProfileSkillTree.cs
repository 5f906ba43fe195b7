// Stand-in for the game's PlayerProfileSkillTree (Assembly-CSharp): the skill tree nodes a save has
// unlocked, only the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;

public class PlayerProfileSkillTree : SaveVersioning
{
    public PlayerProfileSkillTree() { }

    public List<PlayerProfileSkillTreeItem> UnlockedItems = new List<PlayerProfileSkillTreeItem>();

    // The tree's items by id, as Add was given them; an entry added without one reads as null.
    private readonly System.Collections.Generic.Dictionary<string, SkillTreeItemSO> _items = new();

    public List<PlayerProfileSkillTreeItem> GetAllUnlockedItems() => UnlockedItems;

    public int GetCount() => UnlockedItems?.Count ?? 0;

    public bool TryGetIndex(int index, ref int level, ref SkillTreeItemSO item)
    {
        if (UnlockedItems == null || index < 0 || index >= UnlockedItems.Count || UnlockedItems[index] == null) return false;
        var entry = UnlockedItems[index];
        level = entry.Level;
        item = entry.Id != null && _items.TryGetValue(entry.Id, out var so) ? so : null;
        return true;
    }

    public void Add(int level, SkillTreeItemSO item)
    {
        if (item?.Id != null) _items[item.Id] = item;
        UnlockedItems.Add(new PlayerProfileSkillTreeItem { Id = item?.Id, Level = level });
    }

    public void RemoveAt(int index) => UnlockedItems.RemoveAt(index);

    public class PlayerProfileSkillTreeItem : Il2CppSystem.Object
    {
        public PlayerProfileSkillTreeItem() { }
        public string Id;
        public int Level;
    }
}
