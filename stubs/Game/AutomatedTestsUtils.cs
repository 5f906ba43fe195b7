// Stand-in for the game's AutomatedTestsUtils (Assembly-CSharp): only the members the plug-in uses.
// The player prefab is what the host registers; the setups record what they were given.
using UnityEngine;

public static class AutomatedTestsUtils
{
    public static Entity PlayerPrefab { get; set; }

    public static Entity GetPlayerPrefab() => PlayerPrefab;

    public static void EarlySetupPlayerCharacter(Entity player) { }

    public static void SetupPlayerCharacter(Entity player, CharactersType characterType, string weaponId, CharacterSkinData skin,
        PlayerCameraController playerCamera, AutomatedTestsGroupTestData testData)
    {
        if (testData?.SpawnPoint != null) player.transform.SetPositionAndRotation(testData.SpawnPoint.position, testData.SpawnPoint.rotation);
    }
}
