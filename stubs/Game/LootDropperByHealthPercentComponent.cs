// Stand-in for the game's LootDropperByHealthPercentComponent (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public class LootDropperByHealthPercentComponent : MonoBehaviour
{
    public LootDropperByHealthPercentComponent() { }
    public LootDropperByHealthPercentComponent(IntPtr pointer) : base(pointer) { }

    public static void UpdateAll() { }
}
