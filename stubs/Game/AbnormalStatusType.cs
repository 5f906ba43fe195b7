// Stand-in for the game's AbnormalStatusType (Assembly-CSharp): the enemies' statuses, only the
// members the plug-in names.

public enum AbnormalStatusType
{
    Slow = 1,
    Fragility = 2,
    Brittle = 8,
}
