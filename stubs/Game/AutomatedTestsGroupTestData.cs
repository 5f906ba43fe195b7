// Stand-in for the game's AutomatedTestsGroupTestData (Assembly-CSharp): only the members the plug-in uses.
using UnityEngine;

public class AutomatedTestsGroupTestData : Il2CppSystem.Object
{
    public Transform SpawnPoint;
    public Transform DummySpawnPoint;
}
