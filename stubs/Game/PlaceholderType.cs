// Stand-in for the game's PlaceholderType (Assembly-CSharp): the points of an entity's model; only the
// members src names.

public enum PlaceholderType
{
    Default,
    RootTransform,
    PROGRESS_BAR_ENTITY,
}
