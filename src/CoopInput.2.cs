using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;

namespace SoulstoneCoop;

/// <summary>
/// Pads, one per extra player.
/// 
/// While a co-op match runs, P1 is paired with its own pad (or keyboard and mouse), and
/// P1's movement and look values are read from that device only. Presses from any other
/// device do not dash or cast for P1.
/// 
/// Extra players are steered every frame from their own stick (or the keyboard and mouse),
/// relative to the camera, and dash through the game's own dash with the dash action's
/// bindings on their device.
/// </summary>
internal static partial class CoopInput
{
    private static bool _pairedForMatch;
    private static float _nextPairCheck;

    private static void Info(string msg) => Plugin.Log.LogInfo("[Input] " + msg);

    /// <summary>gamepad number <paramref name="index"/>, or null.</summary>
    internal static Gamepad GetPad(int index)
    {
        var all = Gamepad.all;
        return index >= 0 && index < all.Count ? all[index] : null;
    }

    /// <summary>P1 plays on keyboard and mouse.</summary>
    internal static bool P1IsKeyboard => CoopPlayers.DeviceOf(0) == -1;

    private static InputManager GetInputManager()
        => MainUIManager.Instance != null ? MainUIManager.Instance.InputManager : null;

    /// <summary>a match is running (the extra players stand in it).</summary>
    internal static bool InMatch()
    {
        try
        {
            return GameManagerUtil.HasGameManager
                && GameManagerUtil.PlayerEntities is { Count: > 0 };
        }
        catch { return false; }
    }

    private static int _cutsceneFrame = -1;
    private static bool _cutsceneNow, _lastCutscene;

    /// <summary>a timeline is playing or a boss's name card is up; answered once per frame.</summary>
    internal static bool InCutscene()
    {
        // Cached per frame: many callers may ask in one frame, and the state-change log fires only
        // once per change.
        if (Time.frameCount == _cutsceneFrame)
            return _cutsceneNow;
        _cutsceneFrame = Time.frameCount;

        bool now;
        try { now = TimelineController.HasReference; }
        catch { now = false; }
        now |= BossPresentation();

        _cutsceneNow = now;
        if (now != _lastCutscene)
        {
            _lastCutscene = now;
            Plugin.Log.LogInfo($"[Cutscene] {(now ? "started" : "ended")}.");
        }
        return now;
    }

    private static bool _presentationShown;
    private static float _presentationSince;

    /// <summary>a boss's name card panel is showing; the timer is a backstop for a panel that
    /// never hides.</summary>
    private static bool BossPresentation()
    {
        var shown = false;
        try
        {
            var panel = GameManagerUtil.GameplayUIManager?.BossPresentationPanel?.Animation;
            shown = panel != null && panel.TargetVisibility > 0.5f;
        }
        catch { }

        if (shown != _presentationShown)
        {
            _presentationShown = shown;
            if (shown) _presentationSince = Time.unscaledTime;
            Plugin.Log.LogInfo($"[Cutscene] boss name card {(shown ? "shown" : "hidden")}.");
        }

        // A card still shown after 12 seconds stops counting as a cutscene, so the players are not
        // held forever.
        return shown && Time.unscaledTime - _presentationSince < 12f;
    }

    /// <summary>once a frame: keep the prompts right, pair P1 during a match and unpair after it.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameLoop), nameof(GameLoop.Update))]
    private static void GameLoopUpdate()
    {
        if (!Plugin.SplitGamepads.Value)
            return;

        try
        {
            // The icon check runs when extra players exist or P1 is on the keyboard, since the
            // game may then have no gamepad type set.
            if (CoopPlayers.Extras.Count > 0 || P1IsKeyboard)
                CheckGamepadIcons();

            var inMatch = InMatch();
            // between matches: keyboard prompts for a setup turn held on the keyboard.
            if (!inMatch && CoopSetup.TurnSlot >= 0)
                PromptsFor(CoopSetup.TurnSlot, true);

            // Any frame outside a co-op match undoes the pairing, restoring the mouse actions and
            // the keyboard+mouse scheme.
            if (!inMatch || !CoopPlayers.CoopEnabled)
            {
                if (_pairedForMatch)
                    Unpair();
                return;
            }

            // Pairing is checked at most once a second; a pad plugged in late is picked up within
            // that second.
            if (Time.unscaledTime >= _nextPairCheck)
            {
                _nextPairCheck = Time.unscaledTime + 1.0f;
                EnsureP1Paired();
            }

            if (!_pairedForMatch)
                return;

            // During a level-up turn the prompts follow the player whose turn it is, not P1's
            // device.
            if (CoopLevelUp.TurnSlot >= 0)
                PromptsFor(CoopLevelUp.TurnSlot, false);
            else if (!P1IsKeyboard)
            {
                // P1 on a pad: keep the prompts on the gamepad's glyphs.
                var im = GetInputManager();
                if (im != null && im.ActiveInputType != ActiveInputType.Gamepad)
                    im.ActiveInputType = ActiveInputType.Gamepad;
            }
        }
        catch (Exception e)
        {
            // After an error the pairing check waits 10 seconds, so a failing call logs once per
            // 10 s instead of every frame.
            _nextPairCheck = Time.unscaledTime + 10f;
            Plugin.Log.LogError("[Input] error: " + e);
        }
    }

    // ------------------------------------------------------------ gamepad icons --

    /// <summary>prompts for the player whose turn it is: keys for the keyboard holder, the
    /// gamepad's glyphs for a pad (unless <paramref name="keyboardOnly"/>).</summary>
    private static void PromptsFor(int slot, bool keyboardOnly = false)
    {
        var im = GetInputManager();
        if (im == null)
            return;
        if (CoopPlayers.ControlDeviceOf(slot) == -1)
        {
            if (im.ActiveInputType == ActiveInputType.Gamepad)
                im.ActiveInputType = ActiveInputType.KeyboardMouse;
        }
        else if (!keyboardOnly && im.ActiveInputType != ActiveInputType.Gamepad)
        {
            im.ActiveInputType = ActiveInputType.Gamepad;
            GamepadIcons(im, GetPad(CoopPlayers.ControlDeviceOf(slot)), true);
        }
    }

    /// <summary>sets the active gamepad type and refreshes the prompts already on screen from
    /// the game's own prompt sprites.</summary>
    private static void GamepadIcons(InputManager im, Gamepad pad, bool refresh)
    {
        try
        {
            // no sprites for the current gamepad type yet: take the type from the pad.
            if (im.GetCurrentGamepadInputSprites() == null)
            {
                pad ??= Gamepad.current;
                if (pad == null)
                    return;
                im.GamepadInputType = im.GetGamepadType(pad);
                // still none: fall back to the type of the first sprite set.
                if (im.GetCurrentGamepadInputSprites() == null)
                {
                    var forIcons = im.GamepadInputSprites;
                    if (forIcons != null && forIcons.Length > 0 && forIcons[0] != null)
                        im.GamepadInputType = forIcons[0].GamepadType;
                    else
                        return;
                }
                // A newly chosen type means every prompt on screen shows the old sprites, so they
                // are refreshed.
                refresh = true;
                if (!_loggedIcons)
                {
                    _loggedIcons = true;
                    Plugin.Log.LogInfo($"[Input] controller icons: none set (P1 on the keyboard), " +
                        $"now {im.GamepadInputType} from '{pad.displayName}'.");
                }
            }
            // refresh the prompts already on screen
            if (!refresh || im.ActiveInputType != ActiveInputType.Gamepad)
                return;
            // FindObjectsOfType scans the whole scene; CheckGamepadIcons calls this at most every
            // 0.5 s.
            foreach (var comp in UnityEngine.Object.FindObjectsOfType<GamepadSpriteAdjuster>())
            {
                if (comp == null || comp.Image == null || string.IsNullOrEmpty(comp.Action))
                    continue;
                var sprite = im.GetGamepadSpritePerAction(comp.Action);
                if (sprite != null && comp.Image.sprite != sprite)
                    comp.Image.sprite = sprite;
            }
        }
        catch (Exception e)
        {
            if (!_loggedIcons)
            {
                _loggedIcons = true;
                Plugin.Log.LogWarning("[Input] controller icons: " + e.Message);
            }
        }
    }

    private static void CheckGamepadIcons()
    {
        if (Time.unscaledTime < _nextIconCheck)
            return;
        _nextIconCheck = Time.unscaledTime + 0.5f;
        var im = GetInputManager();
        // only while the gamepad prompts are showing.
        if (im == null || im.ActiveInputType != ActiveInputType.Gamepad)
            return;
        GamepadIcons(im, null, false);
    }

    private static float _nextIconCheck;
    private static bool _loggedIcons;

    // ------------------------------------------------------------- P1 pairing --

    /// <summary>pair P1 to its pad (or keyboard+mouse) whenever a match is running.</summary>
    private static void EnsureP1Paired()
    {
        var im = GetInputManager();
        var pi = im?.PlayerInput;
        if (pi == null)
            return;

        BlockP1MouseIfKeyboardTaken(im);

        if (P1IsKeyboard)
        {
            // keyboard+mouse player: pair those two once per match.
            if (_pairedForMatch)
                return;
            // Without this the game would jump P1's scheme to whatever device was touched last,
            // including another player's pad.
            pi.neverAutoSwitchControlSchemes = true;
            var keyboardMouse = new Il2CppReferenceArray<InputDevice>(2);
            keyboardMouse[0] = Keyboard.current;
            keyboardMouse[1] = Mouse.current;
            pi.SwitchCurrentControlScheme(keyboardMouse);
            _pairedForMatch = true;
            return;
        }

        var pad = GetPad(CoopPlayers.DeviceOf(0));
        if (pad == null)
            return;
        var devices = pi.devices;
        // Checking _pairedForMatch too means a fresh match re-runs the switch even if the device
        // already matches, so neverAutoSwitchControlSchemes is set again.
        if (devices.Count == 1 && devices[0].deviceId == pad.deviceId && _pairedForMatch)
            return; // already paired

        pi.neverAutoSwitchControlSchemes = true;
        var only = new Il2CppReferenceArray<InputDevice>(1);
        only[0] = pad;
        pi.SwitchCurrentControlScheme(only);
        _pairedForMatch = true;
    }

    // ------------------------------------------------------------- input override --

    private static bool SplitActive => Plugin.SplitGamepads.Value && _pairedForMatch;

    /// <summary>P1's movement, whichever device it is actually on.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(InputManager), nameof(InputManager.GetMovementValue))]
    private static void GetMovementValue(ref Vector2 __result)
    {
        if (!SplitActive || !Plugin.OverrideP1Movement.Value)
            return;

        if (P1IsKeyboard)
            __result = KeyboardMove();
        else
        {
            var pad = GetPad(CoopPlayers.DeviceOf(0));
            if (pad != null)
                __result = pad.leftStick.ReadValue();
        }

        // P1 is held to the camera the same way the others are.
        __result = LeashP1(__result);
    }

    /// <summary>the stick relative to where the camera is looking, one component each way —
    /// driven into something, the flat part along the surface still comes through.</summary>
    private static Vector2 LeashP1(Vector2 stick)
    {
        if (stick.sqrMagnitude < 0.0001f)
            return stick;
        try
        {
            var cam = GameManagerUtil.PlayerCamera?.Camera;
            var entity = GameManagerUtil.PlayerEntities[0];
            if (cam == null || entity == null)
                return stick;
            var cr = cam.transform.right;
            Vector3 right = Vector3.ProjectOnPlane(cr, Vector3.up).normalized;
            Vector3 fwd = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized;
            // ClipMove trims the move against what is in the way; projecting back onto right and
            // forward turns it into a stick value the game reads.
            var world = CoopCamera.ClipMove(entity, right * stick.x + fwd * stick.y);
            return new Vector2(Vector3.Dot(world, right), Vector3.Dot(world, fwd));
        }
        catch { return stick; }
    }

    /// <summary>the game's own move keys, same plane.</summary>
    private static Vector2 KeyboardMove()
    {
        var kb = Keyboard.current;
        if (kb == null)
            return Vector2.zero;
        float x = (kb.dKey.isPressed || kb.rightArrowKey.isPressed ? 1f : 0f)
                - (kb.aKey.isPressed || kb.leftArrowKey.isPressed ? 1f : 0f);
        float y = (kb.wKey.isPressed || kb.upArrowKey.isPressed ? 1f : 0f)
                - (kb.sKey.isPressed || kb.downArrowKey.isPressed ? 1f : 0f);
        return Vector2.ClampMagnitude(new Vector2(x, y), 1f);
    }

    /// <summary>P1's look, from the same device as P1's move.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(InputManager), nameof(InputManager.GetLookValue))]
    private static void GetLookValue(ref Vector2 __result)
    {
        if (!SplitActive)
            return;

        if (P1IsKeyboard)
            __result = Vector2.zero;
        else
        {
            var pad = GetPad(CoopPlayers.DeviceOf(0));
            if (pad != null)
                __result = pad.rightStick.ReadValue();
        }
    }

    /// <summary>does this dash/swing come from a pad other than P1's? (applying it would dash
    /// or swing P1 himself.)</summary>
    private static bool FromOtherGamepad(InputAction.CallbackContext context)
    {
        if (!SplitActive)
            return false;
        try
        {
            var device = context.control?.device;
            if (device == null)
                return false;
            var pad = device.TryCast<Gamepad>();
            if (pad == null)
                return CoopPlayers.KeyboardSlot > 0; // keyboard: P1's only while it holds the keyboard

            var p1 = GetPad(CoopPlayers.DeviceOf(0));
            // With P1's pad gone, every pad press is treated as another player's.
            return p1 == null || device.deviceId != p1.deviceId;
        }
        catch { return false; }
    }

    private static readonly List<InputAction> _blockedMouseActions = new();

    /// <summary>another player holds the keyboard and mouse: P1's mouse actions stay off
    /// until <see cref="Unpair"/>.</summary>
    private static void BlockP1MouseIfKeyboardTaken(InputManager im)
    {
        // Runs once per match: the list being non-empty means the actions are already off, and
        // Unpair empties it.
        if (CoopPlayers.KeyboardSlot <= 0 || _blockedMouseActions.Count > 0)
            return;
        var actions = new List<InputAction>
        {
            im.GameplayCursorInputAction,
            im.MouseClickMovement,
            im.MouseDashInputAction,
        };
        foreach (var action in actions)
        {
            // Only actions that were enabled are recorded, so Unpair turns back on just those.
            if (action != null && action.enabled)
            {
                action.Disable();
                _blockedMouseActions.Add(action);
            }
        }
    }

    /// <summary>back to keyboard+mouse for P1 once the match is over.</summary>
    private static void Unpair()
    {
        foreach (var action in _blockedMouseActions)
        {
            try { action.Enable(); } catch { }
        }
        _blockedMouseActions.Clear();
        // the aim targets belong to their match
        foreach (var t in _aimTargets.Values)
        {
            try { if (t != null) UnityEngine.Object.Destroy(t.gameObject); } catch { }
        }
        _aimTargets.Clear();
        _lastManualAim.Clear();
        // The dash button cache is keyed by device id, which may belong to another device in the
        // next match.
        _dashButtons.Clear();
        _pairedForMatch = false;
        var pi = GetInputManager()?.PlayerInput;
        if (pi != null)
        {
            pi.neverAutoSwitchControlSchemes = false;
            try
            {
                var back = new Il2CppReferenceArray<InputDevice>(2);
                back[0] = Keyboard.current;
                back[1] = Mouse.current;
                pi.SwitchCurrentControlScheme(back);
            }
            catch (Exception e)
            {
                Info("Could not switch back to keyboard+mouse: " + e.Message);
            }
        }
    }

    // ------------------------------------------------------------------- extra players --

    /// <summary>every frame an extra player is in a match: move it along the camera's axes from
    /// its stick or keys, aim it, and let its own dash press through.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ECM2.Characters.PlayerCharacter), nameof(ECM2.Characters.PlayerCharacter.UpdateAll))]
    private static void PlayerCharacterUpdateAll()
    {
        if (!Plugin.SplitGamepads.Value)
            return;
        try
        {
            if (CoopPlayers.Extras.Count == 0)
                return;

            Camera cam = null;
            try { cam = GameManagerUtil.PlayerCamera?.Camera; }
            catch { return; }
            Vector3 fwd = Vector3.forward, right = Vector3.right;
            if (cam != null)
            {
                var t = cam.transform;
                fwd = Vector3.ProjectOnPlane(t.forward, Vector3.up).normalized;
                right = Vector3.ProjectOnPlane(t.right, Vector3.up).normalized;
            }

            var dash = GetInputManager()?.DashInputAction;
            var allowed = false;
            for (var s = 0; s < CoopPlayers.Extras.Count; s++)
            {
                var entity = CoopPlayers.Extras[s];
                if (entity == null)
                    continue;
                var ch = entity.GetComponent<ECM2.Characters.PlayerCharacter>();
                if (ch == null || !ch.enabled)
                    continue;

                // the keyboard holder steers by keys and mouse, everyone else by its own pad.
                var slot = CoopPlayers.SlotOf(entity);
                // allowed is never set, so only the slot's control device decides keyboard or pad
                // here; -1 means that slot holds the keyboard and mouse.
                var keyboard = allowed || CoopPlayers.ControlDeviceOf(slot) == -1;
                Gamepad pad = keyboard ? null : CoopPlayers.ControlPadOf(slot);

                var role = CoopPlayers.RoleOf(slot);
                var sign = role == CoopPlayers.TestRole.Inverse ? -1f : 1f;
                var still = role == CoopPlayers.TestRole.Still;
                var stick = still ? Vector2.zero
                    : keyboard ? KeyboardMove()
                    : pad != null ? pad.leftStick.ReadValue() : Vector2.zero;
                // A dead zone of 0.2 on the stick: 0.04 is 0.2 squared, so a resting stick at 0.15
                // gives no drift. Inverse players get the stick flipped only after this test.
                if (stick.sqrMagnitude < 0.04f)
                    stick = Vector2.zero;
                else
                    stick *= sign;
                // ClampMagnitude keeps a diagonal at most 1: stick (1,1) gives a world vector of
                // length about 1.41, clamped to 1.
                ch.MovementDirection = CoopCamera.ClipMove(entity,
                    Vector3.ClampMagnitude(right * stick.x + fwd * stick.y, 1f));

                var look = still ? Vector2.zero
                    : keyboard ? MouseLook(entity, cam, fwd, right)
                    : pad != null ? pad.rightStick.ReadValue() * sign : Vector2.zero;
                AimExtra(entity, slot, keyboard, ch, look, fwd, right);

                var from = still ? null : keyboard ? (InputDevice)Keyboard.current : pad;
                // The flag lets IsExtraChar pass this one call, so the OnDash and OnMouseDash
                // prefixes don't block it; finally clears it even if Dash throws, or every later
                // extra-player dash press would reach P1's callbacks too.
                if (from != null && WasPressedOnDevice(dash, from))
                {
                    _allowExtraDash = true;
                    try { ch.Dash(false); }
                    finally { _allowExtraDash = false; }
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[Input] error on extra players: " + e.Message);
        }
    }

    /// <summary>how long the keyboard keeps the extra players after its last use —
    /// see <see cref="DroneKeyboard"/>.</summary>
    private const float DroneGrace = 0.3f;
    private static float _droneKeyboardAt = -100f;
    private static bool _droneWasKeyboard;

    /// <summary>is the keyboard in use? A key, a mouse button or a mouse movement counts, and
    /// keeps counting for <see cref="DroneGrace"/> seconds.</summary>
    private static bool DroneKeyboard()
    {
        var kb = Keyboard.current;
        var mouse = Mouse.current;
        if (kb != null && kb.anyKey.isPressed
         || mouse != null && (mouse.leftButton.isPressed || mouse.rightButton.isPressed
          || mouse.delta.ReadValue().sqrMagnitude > 1f))
            _droneKeyboardAt = Time.unscaledTime;

        // The keyboard keeps counting for 0.3 s after its last use: a key released at t=5.0 still
        // counts at t=5.25, not at t=5.3.
        var keyboard = Time.unscaledTime - _droneKeyboardAt < DroneGrace;
        if (keyboard != _droneWasKeyboard)
        {
            _droneWasKeyboard = keyboard;
            Info(keyboard ? "[Drone] keyboard took the extra players."
                          : "[Drone] the extra players are back with P1.");
        }
        return keyboard;
    }

    private static float _lastMouseMove = -100f;
    /// <summary>the cursor used for aiming: the real pointer, or, while the cursor is locked,
    /// the player's screen position plus the mouse movement carried since.</summary>
    private static Vector2? _virtualCursor;
    private static Vector2 _cursorOffset;
    /// <summary>where <see cref="MouseLook"/> last put its player's aim, in the world, or null.</summary>
    internal static Vector3? MouseAimPoint;

    /// <summary>the keyboard holder's aim from the mouse: the cursor's point on the ground plane
    /// through the player, as a direction along the camera's axes.</summary>
    private static Vector2 MouseLook(Entity p, Camera cam, Vector3 fwd, Vector3 right)
    {
        MouseAimPoint = null;
        var mouse = Mouse.current;
        if (mouse == null || cam == null)
            return Vector2.zero;
        // Mouse movement over 1 pixel squared per frame, or holding the right button, keeps the
        // aim alive.
        if (mouse.delta.ReadValue().sqrMagnitude > 1f || mouse.rightButton.isPressed)
            _lastMouseMove = Time.unscaledTime;
        var locked = Cursor.lockState != CursorLockMode.None;

        // locked, the pointer cannot be asked: carry the mouse movement from the player's
        // screen position; open, the real cursor is used.
        var carried = Vector2.zero;
        // With the cursor locked the pointer position is unusable, so the offset is built from
        // deltas around the player's screen spot.
        if (locked)
        {
            var heldAt = CoopSplitScreen.WorldToScreen(p, cam, p.transform.position);
            // z of 0 or less means the player is behind the camera, so no screen point exists.
            if (heldAt.z <= 0f)
                return Vector2.zero;
            carried = heldAt;
            _cursorOffset += mouse.delta.ReadValue();
            _virtualCursor = carried + _cursorOffset;
        }
        else
            _virtualCursor = mouse.position.ReadValue();

        // the mouse left still for too long: no aim.
        if (Time.unscaledTime - _lastMouseMove > Plugin.MouseAimHoldSeconds.Value)
            return Vector2.zero;

        var ray = CoopSplitScreen.ScreenRay(p, cam, _virtualCursor.Value);
        // on the ground plane through the player.
        var plane = new Plane(Vector3.up, p.transform.position);
        if (!plane.Raycast(ray, out var d))
            return Vector2.zero; // the ray parallel to the ground
        var hit = ray.GetPoint(d);
        var dir = hit - p.transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.01f)
            return Vector2.zero;
        // held further out than the limit, the aim stops there, and a carried cursor is pulled
        // back to that point.
        var max = Plugin.MouseAimMaxDistance.Value;
        // A limit of 0 or less means no limit.
        if (max > 0f && dir.magnitude > max)
        {
            dir = dir.normalized * max;
            hit = p.transform.position + dir;
            if (locked)
            {
                var pulled = CoopSplitScreen.WorldToScreen(p, cam, hit);
                if (pulled.z > 0f)
                    _cursorOffset = (Vector2)pulled - carried;
            }
        }
        MouseAimPoint = hit;
        dir.Normalize();
        return new Vector2(Vector3.Dot(dir, right), Vector3.Dot(dir, fwd));
    }

    /// <summary>disables every pad but the player's own, and with <c>lockMouse</c> the keyboard
    /// and mouse too when another player holds them; <paramref name="disabled"/> collects them
    /// for <see cref="EnableAgain"/>.</summary>
    internal static void DisableAllBut(int slot, bool lockMouse, List<InputDevice> disabled)
    {
        var keep = CoopPlayers.ControlDeviceOf(slot);
        var pads = Gamepad.all;
        var off = new List<InputDevice>();
        // Index i here is the pad number used by ControlDeviceOf, so a keep of -1 turns every pad
        // off.
        for (var i = 0; i < pads.Count; i++)
            if (i != keep)
                off.Add(pads[i]);
        // The keyboard and mouse go off only when this slot is on a pad and another slot holds
        // them.
        if (lockMouse && keep != -1 && CoopPlayers.KeyboardSlot >= 0
            && CoopPlayers.KeyboardSlot != slot)
        {
            if (Keyboard.current != null) off.Add(Keyboard.current);
            if (Mouse.current != null) off.Add(Mouse.current);
        }
        foreach (var d in off)
        {
            InputSystem.DisableDevice(d);
            disabled.Add(d);
        }
    }

    /// <summary>re-enables the devices <see cref="DisableAllBut"/> turned off.</summary>
    internal static void EnableAgain(List<InputDevice> disabled)
    {
        foreach (var d in disabled)
        {
            try { if (d != null) InputSystem.EnableDevice(d); } catch { }
        }
        disabled.Clear();
    }

    /// <summary>aim targets of the extra players, destroyed when the match ends.</summary>
    private static readonly Dictionary<nint, Transform> _aimTargets = new();

    private static readonly Dictionary<nint, (Vector3, float)> _lastManualAim = new();

    /// <summary>the dash action's bound buttons per device, looked up from the binding paths and
    /// kept for a few seconds.</summary>
    private static readonly Dictionary<int, DashButtons> _dashButtons = new();

    private static bool WasPressedOnDevice(InputAction action, InputDevice pad)
    {
        if (action == null || pad == null)
            return false;
        // Bindings are looked up again after 3 seconds, so a rebound dash key is picked up within
        // that time.
        if (!_dashButtons.TryGetValue(pad.deviceId, out var cached) || Time.unscaledTime >= cached.Until)
        {
            cached ??= new DashButtons();
            cached.Buttons.Clear();
            cached.Until = Time.unscaledTime + 3f;
            var bindings = action.bindings;
            for (var i = 0; i < bindings.Count; i++)
            {
                var path = bindings[i].effectivePath;
                // only paths that name a device layout
                if (string.IsNullOrEmpty(path) || !path.StartsWith("<"))
                    continue;
                var control = InputControlPath.TryFindControl(pad, path)?.TryCast<ButtonControl>();
                if (control != null)
                    cached.Buttons.Add(control);
            }
            _dashButtons[pad.deviceId] = cached;
        }
        foreach (var button in cached.Buttons)
        {
            if (button.wasPressedThisFrame)
                return true;
        }
        return false;
    }

    private sealed class DashButtons
    {
        /// <summary>the action's bound buttons on that device.</summary>
        public readonly List<ButtonControl> Buttons = new();
        public float Until;
    }

    private enum AimSource
    {
        None = 0,
        Manual = 1,
        AutoAim = 2,
        Movement = 3,
    }

    private static bool _allowExtraDash;

    /// <summary>the game's dash callbacks only dash P1, and only from P1's own device.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ECM2.Characters.PlayerCharacter), nameof(ECM2.Characters.PlayerCharacter.OnDash))]
    private static bool OnDash(ECM2.Characters.PlayerCharacter __instance,
        InputAction.CallbackContext context)
        => !IsExtraChar(__instance) && !FromOtherGamepad(context);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(ECM2.Characters.PlayerCharacter), nameof(ECM2.Characters.PlayerCharacter.OnMouseDash))]
    private static bool OnMouseDash(ECM2.Characters.PlayerCharacter __instance,
        InputAction.CallbackContext context)
        => !IsExtraChar(__instance) && !FromOtherGamepad(context);

    /// <summary>the skill and interact callbacks: a press that comes from another player's
    /// device is that player's, not P1's.</summary>
    [HarmonyPatch]
    internal static class P1SkillCallbacks
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var skillInput = typeof(PlayerSkillInputComponent);
            foreach (var name in new[]
            {
                "OnMainSkillStarted",
                "OnOffSkillStarted",
                "OnSelectSkill1",
                "OnSelectSkill2",
                "OnSelectSkill3",
                "OnSelectSkill4",
                "OnQuickCastOffSkill",
                "OnQuickCastSkill1",
                "OnQuickCastSkill2",
                "OnQuickCastSkill3",
                "OnQuickCastSkill4",
            })
            {
                var m = HarmonyLib.AccessTools.Method(skillInput, name,
                    new[] { typeof(InputAction.CallbackContext) });
                if (m != null)
                    yield return m;
            }

            var camCtrl = HarmonyLib.AccessTools.Method(typeof(PlayerCameraController),
                "OnInteractAction", new[] { typeof(InputAction.CallbackContext) });
            if (camCtrl != null)
                yield return camCtrl;
        }

        private static bool Prefix(InputAction.CallbackContext context) => !FromOtherGamepad(context);
    }

    /// <summary>
    /// While _allowExtraDash is set, an extra player's character counts as P1's, so the game's own
    /// dash path runs for it during that single call.
    /// </summary>
    private static bool IsExtraChar(ECM2.Characters.PlayerCharacter ch)
        => !_allowExtraDash
        && ch != null && CoopPlayers.IsExtra(ch.Entity);
}
