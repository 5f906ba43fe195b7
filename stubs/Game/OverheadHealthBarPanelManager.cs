// Stand-in for the game's OverheadHealthBarPanelManager (Assembly-CSharp): where the game asks for
// health bars over entities; only the members the plug-in uses.
using System;
using UnityEngine;

public class OverheadHealthBarPanelManager : MonoBehaviour
{
    public OverheadHealthBarPanelManager() { }
    public OverheadHealthBarPanelManager(IntPtr pointer) : base(pointer) { }

    public Camera GameplayCamera;
    public Sprite AllyHealthBarSprite;

    // Hands the request to the world-space panel of the match interface.
    public static void RequestHealthBar(Transform transformToFollow, Vector3 offset, HealthComponentReference health,
        AbnormalStatusComponentReference abnormalStatus, BuffStatusComponentReference buffStatus, RagdollComponentReference ragdoll,
        StunnableComponentReference stunnable, Team team, bool isElite)
    {
        WorldSpaceOverheadHealthBarPanelManager.RequestHealthBar(transformToFollow, offset, health, abnormalStatus, buffStatus,
            ragdoll, stunnable, team, isElite);
    }
}
