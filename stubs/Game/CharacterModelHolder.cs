// Stand-in for the game's CharacterModelHolder (Assembly-CSharp): only the members the plug-in uses. It shows a hero's model in the menus.
using System;
using UnityEngine;

public class CharacterModelHolder : MonoBehaviour
{
    public CharacterModelHolder() { }
    public CharacterModelHolder(IntPtr pointer) : base(pointer) { }

    public Transform ModelPlaceholder;
    public PlayerPrefabReferences SpawnedCharacter;
    public CharacterDefinition SpawnedCharacterDefinition;

    public void SpawnCharacterAndWeapon(CharacterDefinition characterDefinition, WeaponDefinition weaponDefinition, bool playAnimation,
        bool playVoice, bool instant, string characterSkinId, string weaponSkinId, bool isPreview)
    {
        SpawnedCharacterDefinition = characterDefinition;
    }

    /// <summary>Puts the weapons of the skin on the model; the routine has no steps here.</summary>
    public static Il2CppSystem.Collections.IEnumerator SpawnWeaponsAsyncRoutine(SkinData skinData, bool isPreview,
        PlayerPrefabReferences playerPrefabReferences, bool instant) => new _SpawnWeaponsAsyncRoutine_d__0();

    public sealed class _SpawnWeaponsAsyncRoutine_d__0 : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public bool MoveNext() { __1__state = -1; return false; }
        public Il2CppSystem.Object Current => null;
        public void Reset() { }
    }
}
