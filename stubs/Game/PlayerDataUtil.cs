// Stand-in for the game's PlayerDataUtil (Assembly-CSharp): reading and saving profiles through the
// provider, only the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;

public class PlayerDataUtil : Il2CppSystem.Object
{
    public PlayerDataUtil() { }

    public static PlayerDataUtil Default { get; set; }

    public Il2CppSystem.Object Provider;

    // Reading the slot is the game's: the stand-in's routine ends on its first step, leaving the
    // profile and lists as given.
    public Il2CppSystem.Collections.IEnumerator RequestReadOrCreateNewProfile(int slot, PlayerProfile profile,
        List<SaveFileKind> corruptedFiles, List<SaveFileKind> restoredFromBackup) => new Routine();

    public void RequestSaveAll(PlayerProfile profile) { }

    private sealed class Routine : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
    {
        public bool MoveNext() => false;
        public Il2CppSystem.Object Current => null;
        public void Reset() { }
    }
}
