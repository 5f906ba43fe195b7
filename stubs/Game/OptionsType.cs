// Stand-in for the game's OptionsType (Assembly-CSharp): the pages of the options screen, one per
// page the plug-in reads.
public enum OptionsType
{
    General,
    Interface,
    StatusEffects,
    Camera,
}
