// Stand-in for the game's set of button icons of one kind of gamepad (Assembly-CSharp): only the
// members the plug-in uses.
using System;

public class GamepadInputSprites : Il2CppSystem.Object
{
    public GamepadInputSprites() { }
    public GamepadInputSprites(IntPtr pointer) : base(pointer) { }

    public GamepadType GamepadType;
    // The button sprite of each input action, by the action's name.
    public Il2CppSystem.Collections.Generic.Dictionary<string, UnityEngine.Sprite> SpritePerAction = new();
}
