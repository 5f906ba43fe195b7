// Stand-in for the game's PlayerSkillInputComponent (Assembly-CSharp): the local player's skill input
// callbacks; only the members the plug-in uses.
using System;
using UnityEngine;
using UnityEngine.InputSystem;

public class PlayerSkillInputComponent : MonoBehaviour
{
    public PlayerSkillInputComponent() { }
    public PlayerSkillInputComponent(IntPtr pointer) : base(pointer) { }

    /// <summary>How many main-skill presses reached the component.</summary>
    public int MainSkillStarts;

    public void OnMainSkillStarted(InputAction.CallbackContext context) { MainSkillStarts++; }
    public void OnOffSkillStarted(InputAction.CallbackContext context) { }
    public void OnSelectSkill1(InputAction.CallbackContext context) { }
    public void OnSelectSkill2(InputAction.CallbackContext context) { }
    public void OnSelectSkill3(InputAction.CallbackContext context) { }
    public void OnSelectSkill4(InputAction.CallbackContext context) { }
    public void OnQuickCastOffSkill(InputAction.CallbackContext context) { }
    public void OnQuickCastSkill1(InputAction.CallbackContext context) { }
    public void OnQuickCastSkill2(InputAction.CallbackContext context) { }
    public void OnQuickCastSkill3(InputAction.CallbackContext context) { }
    public void OnQuickCastSkill4(InputAction.CallbackContext context) { }
}
