// Stand-in for the game's PlayerCameraController (Assembly-CSharp): the match camera following its
// target; only the members the plug-in uses.
using System;
using UnityEngine;
using UnityEngine.InputSystem;

public class PlayerCameraController : MonoBehaviour
{
    public PlayerCameraController() { }
    public PlayerCameraController(IntPtr pointer) : base(pointer) { }

    public Camera Camera;
    public Transform Target;
    public Transform RotationTarget;

    public void UpdateAll() { }

    public void OnInteractAction(InputAction.CallbackContext context) { }
}
