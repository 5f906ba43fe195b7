// Stand-in for the game's SaveVersioning (Assembly-CSharp): the base of every save file's data, only
// the members the plug-in uses.
using System;

public class SaveVersioning : Il2CppSystem.Object
{
    public SaveVersioning() { }

    public int Version;
}
