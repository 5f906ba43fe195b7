// Stand-in for the game's HealthBarType (Assembly-CSharp): the kinds of overhead health bar the
// plug-in names.
public enum HealthBarType
{
    HEALTH_BAR_TYPE_BODY,
}
