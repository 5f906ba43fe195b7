// Stand-in for the game's FontType (Assembly-CSharp): the kinds of font the interface uses, with the
// members the plug-in names.
public enum FontType
{
    _00,
    Regular,
    Body,
    BodySmall,
    Title,
    UIBold,
    FOT_SemiBold,
    NotoSans,
    GameDefaultFont,
}
