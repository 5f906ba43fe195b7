// Stand-in for the game's AutomatedTestsUtils (Assembly-CSharp): only the members the plug-in uses.
// The player prefab is what the host registers; the setups record what they were given.
using UnityEngine;

public static class AutomatedTestsUtils
{
    public static Entity PlayerPrefab { get; set; }

    public static Entity GetPlayerPrefab() => PlayerPrefab;

    public static void EarlySetupPlayerCharacter(Entity player) { }

    /// <summary>What the last SetupPlayerCharacter was given.</summary>
    public static (Entity Player, CharactersType Hero, string WeaponId, CharacterSkinData Skin) LastSetup;

    public static void SetupPlayerCharacter(Entity player, CharactersType characterType, string weaponId, CharacterSkinData skin,
        PlayerCameraController playerCamera, AutomatedTestsGroupTestData testData)
    {
        LastSetup = (player, characterType, weaponId, skin);
        // The game sets the hero up as a player entity (its components found and filled).
        player.Setup();
        if (testData?.SpawnPoint != null) player.transform.SetPositionAndRotation(testData.SpawnPoint.position, testData.SpawnPoint.rotation);
    }
}
