// Stand-in for the game's MasteryBossSpawner (Assembly-CSharp): the portal that starts a mastery
// boss fight when a player stands in it, only the members the plug-in uses.
using System;
using UnityEngine;

public class MasteryBossSpawner : MonoBehaviour
{
    public MasteryBossSpawner() { }
    public MasteryBossSpawner(IntPtr pointer) : base(pointer) { }

    public Collider TriggerCollider;
    public float TimeToEnter;
    public float _currentTimer;
    public bool _triggered;
    public Il2CppSystem.Action OnPlayerTriggerSpawn;

    public void EnterOnTriggerVFXState() { }
}
