// Stand-in for the game's ActivateBossRunesQuestAction (Assembly-CSharp): light every rune of the
// questline, only the members the plug-in uses.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

public class ActivateBossRunesQuestAction : QuestAction
{
    public ActivateBossRunesQuestAction() { }

    public static ActivateBossRunesQuestAction Instance { get; set; }

    public Il2CppReferenceArray<QuestBossRuneObject> Runes;
    public float RuneRange;
}
