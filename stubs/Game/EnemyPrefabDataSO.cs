// Stand-in for one entry of the game's enemy prefab collection (Assembly-CSharp): only the members the
// plug-in uses.
using System;
using UnityEngine;

public class EnemyPrefabDataSO : ScriptableObject
{
    public EnemyPrefabDataSO() { }
    public EnemyPrefabDataSO(IntPtr pointer) : base(pointer) { }

    public EnemyPrefabData Data;
}
