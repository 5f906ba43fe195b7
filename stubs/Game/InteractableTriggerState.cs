// Stand-in for the game's InteractableTriggerState (Assembly-CSharp): only the members the plug-in uses.

public enum InteractableTriggerState
{
    IDLE,
    ASSIGNED,
    Working,
    TRIGGERED,
    Opened,
    NotInteractable,
    BecameInactive,
}
