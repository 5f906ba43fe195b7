// Stand-in for the game's AbnormalStatusType (Assembly-CSharp): only the members src names, with the
// numbers src relies on (they match the status slots of SoulstoneCoop.Enemies.ProxyStatusForward).

public enum AbnormalStatusType
{
    Slow = 1,
    Fragility = 2,
    Brittle = 8,
}
