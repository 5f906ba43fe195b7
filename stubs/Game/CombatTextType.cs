// Stand-in for the game's CombatTextType (Assembly-CSharp): the kinds of floating combat text the
// plug-in names.
public enum CombatTextType
{
    Default,
    Number,
    Text,
    Positive,
    Down,
    DamageOverTime,
    EnemyDamageOverTime,
    PoisonDamage,
    EnemyPoisonDamage,
}
