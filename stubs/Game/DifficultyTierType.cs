// Stand-in for the game's DifficultyTierType (Assembly-CSharp): the plug-in names no member, it
// only carries values.
public enum DifficultyTierType
{
}
