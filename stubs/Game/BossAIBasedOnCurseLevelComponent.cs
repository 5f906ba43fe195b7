// Stand-in for the game's BossAIBasedOnCurseLevelComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class BossAIBasedOnCurseLevelComponent : MonoBehaviour
{
    public BossAIBasedOnCurseLevelComponent() { }
    public BossAIBasedOnCurseLevelComponent(IntPtr pointer) : base(pointer) { }

    public void SetupWithTier(Entity entity, int currentTier, int skillsTier, int lootTier) { }
}
