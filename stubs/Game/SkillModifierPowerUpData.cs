// Stand-in for the game's SkillModifierPowerUpData (Assembly-CSharp): a card that modifies one skill,
// only the members the plug-in uses.
using System;
using UnityEngine;

public class SkillModifierPowerUpData : PowerUpData
{
    public SkillModifierPowerUpData() { }
    public SkillModifierPowerUpData(IntPtr pointer) : base(pointer) { }

    public SkillReference SkillToModify;
    public Il2CppSystem.Nullable<int> TargetPlayerSkillSlotIndex;

    // Applying the card is the game's; the stand-in changes nothing.
    public void Apply(Entity entity) { }

    // The skill the card modifies, and its data.
    public class SkillReference : Il2CppSystem.Object
    {
        public SkillReference() { }
        public SkillData Data;
        public SkillData GetData() => Data;
    }

    public class SkillData : Il2CppSystem.Object
    {
        public SkillData() { }
        public string Id;
    }
}
