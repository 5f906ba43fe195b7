// Stand-in for the game's PlaguebringerComponent (Assembly-CSharp): the AI of the plaguebringer
// boss, only the members the plug-in uses.
using System;
using UnityEngine;

public class PlaguebringerComponent : BasicAIComponent
{
    public PlaguebringerComponent() { }
    public PlaguebringerComponent(IntPtr pointer) : base(pointer) { }

    public bool HealthBarRegistered;

    public void SetupWithTier(Entity entity, int currentTier, int skillsTier, int lootTier) { }
}
