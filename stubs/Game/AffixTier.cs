// Stand-in for the game's AffixTier (Assembly-CSharp): the plug-in names no member, it only
// carries values.
public enum AffixTier
{
}
