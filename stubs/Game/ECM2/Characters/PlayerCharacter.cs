// Stand-in for the game's PlayerCharacter (the hero's character controller, in namespace ECM2.Characters
// of Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ECM2.Characters
{
    public class PlayerCharacter : ModifiedCharacter
    {
        public PlayerCharacter() { }
        public PlayerCharacter(IntPtr pointer) : base(pointer) { }

        public Entity Entity;
        public bool _isSetUp;
        public int DashCount;

        public void Setup() { _isSetUp = true; }
        public void Dash(bool fromMouse) { DashCount++; }

        // Input callbacks of the dash action.
        public void OnDash(InputAction.CallbackContext context) => Dash(false);
        public void OnMouseDash(InputAction.CallbackContext context) => Dash(true);

        // The game's per-frame update of every hero's character; counts its runs.
        public static int UpdateAllRuns;
        public static void UpdateAll() { UpdateAllRuns++; }
    }
}
