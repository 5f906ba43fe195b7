// Stand-in for the game's Team (Assembly-CSharp): a flag set. The values are those src shows: the
// players' team is 1, the enemies' 4 (with 8 for bosses); allied teams are the low bits (3), enemy
// teams the next two (12). Several names src uses stand for the same bit.
using System;

[Flags]
public enum Team
{
    Neutral = 0,
    Player = 1,
    Team1 = 1,
    AllyTeam1 = 1,
    Team2 = 2,
    COOP_COMPANION = 2,
    Enemy = 4,
    Mob = 4,
    EnemyTeam1 = 4,
    MONSTER = 4,
    Boss = 8,
}
