// Stand-in for the game's SpawnAreaEffectByDistanceOverDurationEffect (Assembly-CSharp): a skill
// effect, only the members the plug-in uses.
using System;

public class SpawnAreaEffectByDistanceOverDurationEffect : Il2CppSystem.Object
{
    public SpawnAreaEffectByDistanceOverDurationEffect() { }

    public void OnUpdate() { }
}
