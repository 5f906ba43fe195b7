// Stand-in for the game's GameplayUIManager (Assembly-CSharp): the match's interface, holding its
// panels; only the members the plug-in uses.
using System;
using UnityEngine;

public class GameplayUIManager : MonoBehaviour
{
    public GameplayUIManager() { }
    public GameplayUIManager(IntPtr pointer) : base(pointer) { }

    public Entity PlayerEntity;
    public Camera GameplayCamera;
    public bool ForceHideGameplayElements;

    public GameplayPanelManager GameplayPanel;
    public LevelUpPanelManager LevelUpPanel;
    public PausePanelManager PausePanel;
    public EndGamePanelManager EndGamePanel;
    public CrusadeMapSelectionPanel CrusadeMapSelection;
    public TutorialHintPanelReferences TutorialHintPanel;
    public VisibilityInformationPanel VisibilityInformationHintPanel;
    public BossPresentationPanelReferences BossPresentationPanel;
    public RectTransform PowerUpPanel;
    public WorldSpaceOverheadHealthBarPanelManager WorldSpaceHealthBarPanel;
    public WorldSpaceOverheadCombatTextPanelManager WorldSpaceOverheadCombatTextPanel;
    public WorldSpaceOverheadCombatTextPanelManagerStacked WorldSpaceOverheadCombatTextPanelStacked;
    public GPUIndirectWorldSpaceOverheadCombatTextPanelManager GPUIndirectWorldSpaceOverheadCombatTextPanel;

    public void Setup(Entity playerEntity, Camera gameplayCamera)
    {
        PlayerEntity = playerEntity;
        GameplayCamera = gameplayCamera;
    }

    // True while one of the panels drawn over the match is up.
    public bool HasOverlayPanel()
    {
        return (EndGamePanel != null && EndGamePanel.AnimationGroup != null && EndGamePanel.AnimationGroup.TargetVisibility > 0f)
            || (PausePanel != null && PausePanel.IsPaused)
            || (CrusadeMapSelection != null && CrusadeMapSelection.IsOpen)
            || (TutorialHintPanel != null && TutorialHintPanel.IsOpen)
            || (LevelUpPanel != null && LevelUpPanel.PowerUpAnimation != null && LevelUpPanel.PowerUpAnimation.TargetVisibility > 0f);
    }

    public Il2CppSystem.Collections.IEnumerator TutorialHintSetupRoutine() => new _TutorialHintSetupRoutine_d__0 { __4__this = this };

    private void OnApplicationFocus(bool focus) { }

    // The coroutine behind TutorialHintSetupRoutine: puts a hint panel under the interface.
    public sealed class _TutorialHintSetupRoutine_d__0 : Il2CppSystem.Object, Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public GameplayUIManager __4__this;

        public Il2CppSystem.Object Current => null;

        public bool MoveNext()
        {
            if (__1__state != 0) return false;
            __1__state = -1;
            if (__4__this.TutorialHintPanel == null)
            {
                var go = new GameObject("TutorialHintPanel");
                go.transform.SetParent(__4__this.transform, false);
                __4__this.TutorialHintPanel = go.AddComponent<TutorialHintPanelReferences>();
            }
            return false;
        }

        public void Reset() { }
    }
}
