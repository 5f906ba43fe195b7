// Stand-in for the game's PrestigeConfigSO (Assembly-CSharp): the prestige stars per level, only the
// members the plug-in uses. The per-level tables hold what the caller put there.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public class PrestigeConfigSO : ScriptableObject
{
    public PrestigeConfigSO() { }
    public PrestigeConfigSO(IntPtr pointer) : base(pointer) { }

    public Il2CppStructArray<int> StarCountPerLevel = new Il2CppStructArray<int>(0);
    public Il2CppReferenceArray<Sprite> StarSpritePerLevel = new Il2CppReferenceArray<Sprite>(0);

    public int GetStarCountPerLevel(int level) =>
        level >= 0 && level < StarCountPerLevel.Length ? StarCountPerLevel[level] : 0;

    public Sprite GetStarSpritePerLevel(int level) =>
        level >= 0 && level < StarSpritePerLevel.Length ? StarSpritePerLevel[level] : null;
}
