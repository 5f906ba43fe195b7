// Stand-in for the game's Questline (Assembly-CSharp): a chain of quests and its rewards, only the
// members the plug-in uses.
using System;
using UnityEngine;

public class Questline : MonoBehaviour
{
    public Questline() { }
    public Questline(IntPtr pointer) : base(pointer) { }

    public Il2CppSystem.Collections.Generic.List<Quest> Quests = new Il2CppSystem.Collections.Generic.List<Quest>();
    public Il2CppSystem.Collections.Generic.List<QuestlineReward> Rewards = new Il2CppSystem.Collections.Generic.List<QuestlineReward>();
    public QuestState _questlineState;
    public int _currentQuestIndex;

    public void GrantRewards()
    {
        foreach (var r in Rewards) r?.GrantReward();
    }
}
