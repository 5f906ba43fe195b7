namespace SoulstoneCoop.Net;

/// <summary>
/// Why a player's game is paused, sent as one byte in PauseState. None is 0, so a cleared slot
/// reads as not paused.
/// </summary>
public enum PauseReason : byte
{
    None,
    /// <summary>The game's own Esc pause menu.</summary>
    Pause,
    /// <summary>A level-up popup that still pauses (co-op pause policy).</summary>
    LevelUp,
    /// <summary>A level-up popup that no longer pauses, while the card is being picked.</summary>
    Choosing,
    /// <summary>The host's cutscene.</summary>
    Cutscene,
    Soulstone,
    Map,
}
