// Stand-in for the game's QuestManager (Assembly-CSharp): holds the level's active questline, only
// the members the plug-in uses.
using System;
using UnityEngine;

public class QuestManager : MonoBehaviour
{
    public QuestManager() { }
    public QuestManager(IntPtr pointer) : base(pointer) { }

    public Questline ActiveQuestline;
    public bool HasActiveQuestline => ActiveQuestline != null;

    // Spawning the level's quest entities is the game's; the stand-in spawns nothing.
    public void Setup() { }
}
