// Stand-in for the game's GameplayPanelManager (Assembly-CSharp): the match's HUD and its parts; only
// the members the plug-in uses.
using System;
using UnityEngine;

public class GameplayPanelManager : MonoBehaviour
{
    public GameplayPanelManager() { }
    public GameplayPanelManager(IntPtr pointer) : base(pointer) { }

    public RectTransform BottomHolder;
    public PlayerHealthBarPanelReferences PlayerHealthBarPanel;
    public SkillBarPanelReferencesSurvivors SkillBarPanelSurvivors;
    public RectTransform SkillBarPanel;
    public RectTransform ArtifactPowerPanel;
    public RectTransform LevelPanel;
    public RectTransform ExperiencePanel;
    public DashChargePanelReferences DashChargePanel;
    public CrosshairPanelReferences CrosshairPanel;
    public TimeAlivePanelReferences TimeAlivePanel;

    public Texture2D CursorTextureInUse;
    public float CursorColorInUse;

    public void SetupUniqueSkillsUI(Entity entity) { }

    public void OnUpdate() { }
}
