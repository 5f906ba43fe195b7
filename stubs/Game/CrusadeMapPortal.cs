// Stand-in for the type of CrusadeGameManager.TargetPortal (Assembly-CSharp): the exit portal of a
// crusade map, only the members the plug-in uses.
using System;
using UnityEngine;

public class CrusadeMapPortal : MonoBehaviour
{
    public CrusadeMapPortal() { }
    public CrusadeMapPortal(IntPtr pointer) : base(pointer) { }

    public void EnablePortal() => gameObject.SetActive(true);
}
