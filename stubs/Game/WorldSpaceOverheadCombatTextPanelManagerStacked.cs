// Stand-in for the game's WorldSpaceOverheadCombatTextPanelManagerStacked (Assembly-CSharp): the world-space panel of stacked floating combat text (hit counts);
// only the members the plug-in uses.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class WorldSpaceOverheadCombatTextPanelManagerStacked : MonoBehaviour
{
    public WorldSpaceOverheadCombatTextPanelManagerStacked() { }
    public WorldSpaceOverheadCombatTextPanelManagerStacked(IntPtr pointer) : base(pointer) { }

    public Camera GameplayCamera;
    public Camera WorldUICamera;
    public List<WorldSpaceOverheadCombatTextItemReferences> RegularPool;
    public List<WorldSpaceOverheadCombatTextItemReferences> ActiveItems = new List<WorldSpaceOverheadCombatTextItemReferences>();
    public Il2CppReferenceArray<ColorPerCombatTextType> ColorPerCombatTextTypes = new Il2CppReferenceArray<ColorPerCombatTextType>(0);

    // Takes the cameras and makes the pool of items.
    public void Setup(Camera gameplayCamera, Camera worldUICamera)
    {
        GameplayCamera = gameplayCamera;
        WorldUICamera = worldUICamera;
        RegularPool = new List<WorldSpaceOverheadCombatTextItemReferences>();
    }

    public void RequestCombatText(CombatTextType type, Transform transform, bool isCritical) { }

    public void RequestCombatTextWithString(CombatTextType type, Transform transform, string text, bool isCritical) { }

    public void OnUpdate() { }
}
