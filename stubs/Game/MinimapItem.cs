// Stand-in for the game's entry of one minimap icon (Assembly-CSharp): only the members the plug-in
// uses.
using System;
using UnityEngine;

public class MinimapItem : Il2CppSystem.Object
{
    public MinimapItem() { }
    public MinimapItem(IntPtr pointer) : base(pointer) { }

    public int ItemId;
    public MinimapIconType Type;
    public MinimapItemState State;
    public Transform TransformToFollow;
    public MinimapItemReferences References;
}
