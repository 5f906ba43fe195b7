// Stand-in for the game's PhaseTransitionState (Assembly-CSharp): the plug-in names no member, it
// only compares with the default (not started).
public enum PhaseTransitionState
{
}
