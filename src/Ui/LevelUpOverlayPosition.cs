namespace SoulstoneCoop.Ui;

/// <summary>
/// Where the compact level-up panel sits (Coop/LevelUpPanelPosition): the upper middle, or right
/// above the health bar in the middle, on the left or on the right.
/// </summary>
public enum LevelUpOverlayPosition
{
    Top,
    Bottom,
    BottomLeft,
    BottomRight,
}
