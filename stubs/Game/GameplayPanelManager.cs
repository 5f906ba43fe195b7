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

    // The holder of the unique-skill (ascension) panels.
    public RectTransform AscensionUIContainer;

    // Builds the entity's unique-skill panel: one container under the holder.
    public void SetupUniqueSkillsUI(Entity entity)
    {
        if (AscensionUIContainer == null || entity == null) return;
        var panel = new GameObject("UniqueSkills_" + entity.name);
        panel.AddComponent<RectTransform>().SetParent(AscensionUIContainer, false);
    }

    public void OnUpdate() { }
}
