// Stand-in for ECM2's RotationMode (the character controller package in Assembly-CSharp): only the members the plug-in uses.

namespace ECM2.Characters
{
    public enum RotationMode
    {
        OrientToMovement,
        OrientToTarget,
    }
}
