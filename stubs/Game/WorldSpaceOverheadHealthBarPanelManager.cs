// Stand-in for the game's WorldSpaceOverheadHealthBarPanelManager (Assembly-CSharp): the world-space
// panel of health bars over entities; only the members the plug-in uses.
using System;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class WorldSpaceOverheadHealthBarPanelManager : MonoBehaviour
{
    public WorldSpaceOverheadHealthBarPanelManager() { }
    public WorldSpaceOverheadHealthBarPanelManager(IntPtr pointer) : base(pointer) { }

    public Camera WorldUICamera;
    public List<WorldSpaceOverheadHealthBarItemReferences> ActiveItems = new List<WorldSpaceOverheadHealthBarItemReferences>();

    // A bar over the transform, at the offset above it, in the match interface's panel.
    public static void RequestHealthBar(Transform transformToFollow, Vector3 offset, HealthComponentReference health,
        AbnormalStatusComponentReference abnormalStatus, BuffStatusComponentReference buffStatus, RagdollComponentReference ragdoll,
        StunnableComponentReference stunnable, Team team, bool isElite)
    {
        var panel = GameManagerUtil.GameplayUIManager != null ? GameManagerUtil.GameplayUIManager.WorldSpaceHealthBarPanel : null;
        if (panel == null || transformToFollow == null) return;
        var go = new GameObject("HealthBar");
        go.transform.SetParent(panel.transform, false);
        var item = go.AddComponent<WorldSpaceOverheadHealthBarItemReferences>();
        item.TransformToFollow = transformToFollow;
        item.Offset = offset;
        panel.ActiveItems.Add(item);
    }

    public void OnUpdate() { }
}
