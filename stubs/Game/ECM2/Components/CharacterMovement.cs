// Stand-in for ECM2's CharacterMovement (namespace ECM2.Components, in Assembly-CSharp): only the
// members the plug-in uses.
using System;
using UnityEngine;

namespace ECM2.Components
{
    public class CharacterMovement : MonoBehaviour
    {
        public CharacterMovement() { }
        public CharacterMovement(IntPtr pointer) : base(pointer) { }

        public LayerMask _collisionMask;
    }
}
