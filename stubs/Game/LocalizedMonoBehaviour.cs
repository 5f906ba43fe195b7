// Stand-in for the game's LocalizedMonoBehaviour (Assembly-CSharp): the base of the components that
// put localized text on the interface; the plug-in only names it.
using System;
using UnityEngine;

public class LocalizedMonoBehaviour : MonoBehaviour
{
    public LocalizedMonoBehaviour() { }
    public LocalizedMonoBehaviour(IntPtr pointer) : base(pointer) { }
}
