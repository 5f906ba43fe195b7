// Stand-in for UIDeltaTimeAnimationGroup of the game's UI animation library (Assembly-CSharp,
// namespace GameSmithing): a group of UI animations played forward or back, only the members the
// plug-in uses. The visibility it heads for and the time it has reached are values a caller sets.
using System;
using UnityEngine;

namespace GameSmithing
{
    public class UIDeltaTimeAnimationGroup : MonoBehaviour
    {
        public UIDeltaTimeAnimationGroup() { }
        public UIDeltaTimeAnimationGroup(IntPtr pointer) : base(pointer) { }

        public float TargetVisibility;
        public float CurrentTime;
    }
}
