// Stand-in for the game's GameStats (Assembly-CSharp): the counters of one match, only the members the
// plug-in uses.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

public class GameStats : Il2CppSystem.Object
{
    public GameStats() { }

    public float MatchTime;
    public int EnemiesKilled;
    public int ElitesKilled;
    public int BossesKilled;
    public Il2CppSystem.Nullable<MatchResult> Result;

    // Damage per skill id: the arrays may be longer than their counts.
    public Il2CppReferenceArray<SkillIdValue> DamageDonePerSkillIdNew;
    public int DamageDonePerSkillIdNewCount;
    public Il2CppReferenceArray<SkillIdValue> TotalDamageDonePerSkillIdNew;
    public int TotalDamageDonePerSkillIdNewCount;

    public class SkillIdValue : Il2CppSystem.Object
    {
        public SkillIdValue() { }
        public string Id;
        public float FloatValue;
        public DamageOrHealType DamageOrHealType;
    }
}
