// Stand-in for the game's InputManager (Assembly-CSharp): the input actions of the interface and of
// gameplay, and the device kind in use; only the members the plug-in uses.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.InputSystem;

public class InputManager : MonoBehaviour
{
    public InputManager() { }
    public InputManager(IntPtr pointer) : base(pointer) { }

    public PlayerInput PlayerInput;
    public InputActionMap GameplayMap;
    public InputActionMap UIMap;
    public InputActionMap PlayerActions;
    public ActiveInputType ActiveInputType;
    public GamepadType GamepadInputType;
    public Il2CppReferenceArray<GamepadInputSprites> GamepadInputSprites = new Il2CppReferenceArray<GamepadInputSprites>(0);

    public InputAction SelectPowerup1;
    public InputAction SelectPowerup2;
    public InputAction SelectPowerup3;
    public InputAction SelectPowerup4;
    public InputAction SelectPowerup5;
    public InputAction SelectPowerup6;
    public InputAction SelectPowerup7;
    public InputAction RerollKey;
    public InputAction BanishKey;
    public InputAction LockSkillKey;
    public InputAction SkipKey;
    public InputAction FilterKey;
    public InputAction SubmitAction;
    public InputAction CancelAction;
    public InputAction NavigationAction;
    public InputAction PauseMenuInputAction;
    public InputAction ShoulderLeftAction;
    public InputAction ShoulderRightAction;
    public InputAction GameplayCursorInputAction;
    public InputAction MouseClickMovement;
    public InputAction MouseDashInputAction;
    public InputAction DashInputAction;

    private Vector2 _movementValue;
    private Vector2 _lookValue;

    public Vector2 GetMovementValue() => _movementValue;

    public Vector2 GetLookValue() => _lookValue;

    public void SwitchToGameplayMap()
    {
        if (UIMap != null) UIMap.Disable();
        if (GameplayMap != null) GameplayMap.Enable();
    }

    // The icon set of the gamepad kind in use, or null when there is none for it.
    public GamepadInputSprites GetCurrentGamepadInputSprites()
    {
        foreach (var sprites in GamepadInputSprites)
            if (sprites != null && sprites.GamepadType == GamepadInputType) return sprites;
        return null;
    }

    public GamepadType GetGamepadType(Gamepad gamepad) => GamepadInputType;

    // The current icon set's sprite of the action's button, or null.
    public Sprite GetGamepadSpritePerAction(string actionName)
    {
        var sprites = GetCurrentGamepadInputSprites();
        return sprites != null && actionName != null && sprites.SpritePerAction.TryGetValue(actionName, out var sprite) ? sprite : null;
    }
}
