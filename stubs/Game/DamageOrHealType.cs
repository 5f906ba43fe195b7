// Stand-in for the game's DamageOrHealType (Assembly-CSharp): the plug-in names no member, it only
// prints it.

public enum DamageOrHealType
{
}
