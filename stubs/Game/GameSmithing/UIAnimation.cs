// Stand-in for UIAnimation of the game's UI animation library (Assembly-CSharp, namespace GameSmithing): only
// the members the plug-in uses.
using System;
using UnityEngine;

namespace GameSmithing
{
    public class UIAnimation : MonoBehaviour
    {
        public UIAnimation() { }
        public UIAnimation(IntPtr pointer) : base(pointer) { }
    }
}
