// Stand-in for the game's StandalonePlayerDataProvider (Assembly-CSharp): where the saves live on this
// machine, only the members the plug-in uses.
using System;
using UnityEngine;

public class StandalonePlayerDataProvider : Il2CppSystem.Object
{
    public StandalonePlayerDataProvider() { }

    public string PersistentDataPath;

    public void Init()
    {
        if (PersistentDataPath == null) PersistentDataPath = Application.persistentDataPath;
    }
}
