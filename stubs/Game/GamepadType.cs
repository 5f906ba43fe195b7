// Stand-in for the game's kind of gamepad (Assembly-CSharp) whose button icons the interface shows;
// the plug-in names no member.
public enum GamepadType
{
}
