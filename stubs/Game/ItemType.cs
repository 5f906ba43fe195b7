// Stand-in for the game's ItemType (Assembly-CSharp): the plug-in names no member, it only prints it.

public enum ItemType
{
}
