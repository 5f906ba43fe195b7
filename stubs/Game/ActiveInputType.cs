// Stand-in for the game's ActiveInputType (Assembly-CSharp): the kind of device the interface takes
// input from, with the members the plug-in names.
public enum ActiveInputType
{
    KeyboardAndMouse,
    Gamepad,
}
