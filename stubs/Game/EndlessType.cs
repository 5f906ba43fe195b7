// Stand-in for the game's EndlessType (Assembly-CSharp): the members the plug-in names.
public enum EndlessType
{
    None = 0,
    Neverending,
    Daily,
    CrusadeEndless,
}
