// Stand-in for the game's GameModes (Assembly-CSharp): the members the plug-in names. Survivors is
// 0 (the plug-in keeps a constant of that value for it).
public enum GameModes
{
    Survivors = 0,
    Normal,
    Mastery,
    Crusade,
    CrusadeAugmentation,
    Boss,
}
