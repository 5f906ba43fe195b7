// Stand-in for the game's SpecialBossInfo (Assembly-CSharp): the boss spawner's record of the
// special (main) boss, only the members the plug-in uses.
using System;

public class SpecialBossInfo : Il2CppSystem.Object
{
    public SpecialBossInfo() { }

    public Entity Entity;
    public BasicAIComponent BasicAIComponent;
}
