// Stand-in for the game's state of a minimap icon (Assembly-CSharp): the members the plug-in names.
public enum MinimapItemState
{
    Enabled,
    Active,
}
