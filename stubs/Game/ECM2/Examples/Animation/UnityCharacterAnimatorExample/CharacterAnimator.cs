// Stand-in for the character animator of ECM2's animation example (namespace
// ECM2.Examples.Animation.UnityCharacterAnimatorExample, in Assembly-CSharp): only the members the
// plug-in uses.
using System;
using UnityEngine;

namespace ECM2.Examples.Animation.UnityCharacterAnimatorExample
{
    public class CharacterAnimator : MonoBehaviour
    {
        public CharacterAnimator() { }
        public CharacterAnimator(IntPtr pointer) : base(pointer) { }

        public bool HasStrafingMovement;

        public static void UpdateAll() { }
    }
}
