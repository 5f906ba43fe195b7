// Stand-in for the game's LevelUpPanelManager (Assembly-CSharp): the level-up popup with its option
// cards, its skill replace step and its buttons; only the members the plug-in uses.
using System;
using GameSmithing;
using Il2CppSystem.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LevelUpPanelManager : MonoBehaviour
{
    public LevelUpPanelManager() { }
    public LevelUpPanelManager(IntPtr pointer) : base(pointer) { }

    public Entity PlayerEntity;
    public List<PowerUpRequest> PowerUpRequests = new List<PowerUpRequest>();
    public List<PowerUpData> PowerUpList = new List<PowerUpData>();
    public List<LevelUpPanelItem> Items = new List<LevelUpPanelItem>();
    public List<LevelUpPanelReplaceableSkillItem> ReplaceableSkillItems = new List<LevelUpPanelReplaceableSkillItem>();
    public LevelUpPanelReplaceableSkillItem ReplacingSkillItem;
    public Skill SkillToEquip;

    public bool IgnoreActiveSkills;
    public Toggle IgnoreActiveSkillsToggle;
    public float TimeOptionsWereSetUp;
    public int SelectedLevelUpPanelItemIndex;
    public int SelectedLevelUpSkillReplaceableIndex;

    private bool _fullOfSkills;

    public Canvas Canvas;
    public UIDeltaTimeAnimationGroup PowerUpAnimation;
    public UIDeltaTimeAnimationGroup ReplaceSkillsAnimation;
    public Button SkipButton;
    public Button LockButton;
    public Button BanishButton;
    public TextMeshProUGUI RerollCount;
    public TextMeshProUGUI BanishCount;
    public TextMeshProUGUI LocksCount;
    public TextMeshProUGUI PowerUpSkillPointsLabel;
    public TextMeshProUGUI SkillPointsLabel;

    /// <summary>How many times the panel opened.</summary>
    public int OpenCount;

    // The popup is shown when it opens, and hidden when it is closed or the last waiting pick is
    // made (the pick's own request is still queued then).
    public void OpenPopup() { OpenCount++; Show(1f); }

    public void SetupPopup(bool ignoreSkills, bool reroll, bool keepSelection) { }

    public void ForceClosePopUp() => Show(0f);

    public void OnUpdate(bool isPaused, bool endGamePanelActive) { }

    public void OnOptionSelected(PowerUpData powerUpCollected) { if (PowerUpRequests.Count <= 1) Show(0f); }

    private void Show(float visibility) { if (PowerUpAnimation != null) PowerUpAnimation.TargetVisibility = visibility; }

    public void OnToggleIgnoreActiveSkills() => IgnoreActiveSkills = !IgnoreActiveSkills;

    public void AdjustPowerUpSelectableOptions() { }

    public bool IsFullOfSkills() => _fullOfSkills;

    public void OnRerollPressed() { }

    public void OnBanishPressed() { }

    public void OnLockPressed() { }

    public void OnSkipPressed() { }

    public void SetSelectedLevelUpPanelItemIndex(int index) => SelectedLevelUpPanelItemIndex = index;

    public void SetSelectedReplaceableItemIndex(int index) => SelectedLevelUpSkillReplaceableIndex = index;
}
