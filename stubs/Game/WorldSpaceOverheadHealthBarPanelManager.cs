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

    // Each frame: every bar is placed over what it follows (at its offset), where the gameplay camera
    // shows that point, on the world UI camera's plane through this panel.
    public void OnUpdate()
    {
        var gameplay = GameManagerUtil.GameplayUIManager != null ? GameManagerUtil.GameplayUIManager.GameplayCamera : null;
        if (gameplay == null || WorldUICamera == null) return;
        for (int i = 0; i < ActiveItems.Count; i++)
        {
            var item = ActiveItems[i];
            if (item != null && item.TransformToFollow != null)
                item.transform.position = Place(gameplay, WorldUICamera, transform, item.TransformToFollow.position + item.Offset);
        }
    }

    // The point of the world UI camera's plane through the panel that shows where the gameplay
    // camera shows the world point.
    internal static Vector3 Place(Camera gameplay, Camera worldUi, Transform panel, Vector3 world)
    {
        var screen = gameplay.WorldToScreenPoint(world);
        float depth = Vector3.Dot(panel.position - worldUi.transform.position, worldUi.transform.forward);
        return worldUi.ScreenToWorldPoint(new Vector3(screen.x, screen.y, depth));
    }
}
