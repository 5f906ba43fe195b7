// Stand-in for the game's WorldSpaceOverheadCombatTextPanelManager (Assembly-CSharp): the world-space panel of floating combat text, one item per request;
// only the members the plug-in uses.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class WorldSpaceOverheadCombatTextPanelManager : MonoBehaviour
{
    public WorldSpaceOverheadCombatTextPanelManager() { }
    public WorldSpaceOverheadCombatTextPanelManager(IntPtr pointer) : base(pointer) { }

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

    // Each frame: every number is placed where the gameplay camera shows its point, on the world UI
    // camera's plane through this panel.
    public void OnUpdate()
    {
        if (GameplayCamera == null || WorldUICamera == null) return;
        for (int i = 0; i < ActiveItems.Count; i++)
        {
            var item = ActiveItems[i];
            if (item != null)
                item.transform.position = WorldSpaceOverheadHealthBarPanelManager.Place(GameplayCamera, WorldUICamera, transform, item.TransformToFollowPosition);
        }
    }
}
