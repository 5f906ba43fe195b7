// Stand-in for the game's MasteryBossComponent (Assembly-CSharp): the AI of a mastery boss, only the
// members the plug-in uses.
using System;
using UnityEngine;

public class MasteryBossComponent : BasicAIComponent
{
    public MasteryBossComponent() { }
    public MasteryBossComponent(IntPtr pointer) : base(pointer) { }

    public PhaseTransition InitialPhase;
    public PhaseTransition FinalPhase;
    public Phases CurrentState;
    public bool BossRegistered;

    public void SetupWithTier(Entity entity, int currentTier, int skillsTier, int lootTier) { }
}

// The mastery boss's phase, as MasteryBossComponent.CurrentState holds it; a boss starts in 0.
public enum Phases
{
    FullyDead = 1,
}
