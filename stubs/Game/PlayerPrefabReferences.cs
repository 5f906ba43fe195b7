// Stand-in for the game's PlayerPrefabReferences (Assembly-CSharp): only the members the plug-in uses. The references of a hero's model.
using System;
using UnityEngine;

public class PlayerPrefabReferences : MonoBehaviour
{
    public PlayerPrefabReferences() { }
    public PlayerPrefabReferences(IntPtr pointer) : base(pointer) { }

    public CharactersType SpawnedCharacterId;
    public string SpawnedCharacterSkinId = "";
    public WeaponDefinition WeaponDefinition;
    public GameObject MainWeaponInstance;
    public GameObject OffhandWeaponInstance;
    public ItemFollowBoneUtil ItemFollowBone;
    public AnimatorComponent AnimatorComponent;
    public Entity PlayerEntity;

    public void Setup(Entity playerEntity, WeaponDefinition weaponDefinition)
    {
        PlayerEntity = playerEntity;
        WeaponDefinition = weaponDefinition;
    }
}
