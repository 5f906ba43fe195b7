// Stand-in for the game's InventoryComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class InventoryComponent : MonoBehaviour
{
    public InventoryComponent() { }
    public InventoryComponent(IntPtr pointer) : base(pointer) { }

    public InventoryData InventoryData;
    public VfxReferences DeathGuardVfx;
    /// <summary>An extra life (death guard) is used up.</summary>
    public void ProcDeathGuard() { }
}
