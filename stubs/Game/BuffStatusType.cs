// Stand-in for the game's kind of buff shown on an overhead health bar (Assembly-CSharp); the plug-in
// names no member.
public enum BuffStatusType
{
}
