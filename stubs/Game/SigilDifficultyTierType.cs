// Stand-in for the game's SigilDifficultyTierType (Assembly-CSharp): the plug-in names no member,
// it only carries values in one byte.
public enum SigilDifficultyTierType : byte
{
}
