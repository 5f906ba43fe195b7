// Stand-in for the game's ItemId (Assembly-CSharp): the plug-in names no member, it only converts
// to and from int.

public enum ItemId
{
}
