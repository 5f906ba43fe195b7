using System;
using System.Collections.Generic;
using System.Reflection;
using ECM2.Characters;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using SoulstoneCoop.Online;

namespace SoulstoneCoop;

/// <summary>
/// Splits the controllers up by player. Player 1 is paired with their own devices, every other
/// local player's character is driven from their own pad or the keyboard and mouse, online
/// players' characters are driven from what their peer sends, and the button prompts follow
/// whoever's device is in charge.
/// </summary>
internal static partial class CoopInput
{
    static void Info(string msg) => Plugin.Log.LogInfo("[Input] " + msg);

    // Frame the cutscene state was last worked out on.
    private static int _cutsceneFrame = -1;

    internal static Gamepad GetPad(int index)
    {
        var all = Gamepad.all;
        // Out-of-range indexes, including -1 for the keyboard, give null.
        return index >= 0 && index < all.Count ? all[index] : null;
    }

    internal static InputManager GetInputManager()
    {
        var ui = MainUIManager.Instance;
        return ui != null ? ui.InputManager : null;
    }

    internal static bool InMatch()
    {
        try
        {
            // Any error while reading the game state counts as not in a match.
            return GameManagerUtil.HasGameManager
                && GameManagerUtil.PlayerEntities is { Count: > 0 };
        }
        catch { return false; }
    }

    private static bool _cutsceneNow;
    private static bool _lastCutscene;

    /// <summary>
    /// True while a cutscene is playing: a timeline, a boss name card or a held boss transition.
    /// </summary>
    internal static bool InCutscene()
    {
        // Many per-frame patches ask this. Work it out once per frame, not each time.
        if (Time.frameCount == _cutsceneFrame) return _cutsceneNow;
        _cutsceneFrame = Time.frameCount;
        bool now;
        // A throw here counts as no timeline.
        try { now = TimelineController.HasReference; } catch { now = false; }
        now |= BossPresentation();
        now |= CoopBossTransitions.CameraHeld;
        _cutsceneNow = now;
        if (now != _lastCutscene)
        {
            _lastCutscene = now;
            Plugin.Log.LogInfo($"[Cutscene] {(now ? "started" : "ended")}.");
        }
        return now;
    }

    // The boss presentation panel is on screen while a boss's name is being announced.
    private static bool _presentationShown;
    private static float _presentationSince;
    private static bool BossPresentation()
    {
        bool shown = false;
        try
        {
            // TargetVisibility, not gameObject.activeInHierarchy.
            var anim = GameManagerUtil.GameplayUIManager?.BossPresentationPanel?.Animation;
            shown = anim != null && anim.TargetVisibility > 0.5f;
        }
        catch { }
        if (shown != _presentationShown)
        {
            _presentationShown = shown;
            if (shown) _presentationSince = Time.unscaledTime;
            Plugin.Log.LogInfo($"[Cutscene] boss name card {(shown ? "shown" : "hidden")}.");
        }
        // A card that stays up counts as a cutscene for 12 seconds at most.
        return shown && Time.unscaledTime - _presentationSince < 12f;
    }

    // Every frame: keeps the button prompts and P1's device pairing in step with the match.
    [HarmonyPostfix, HarmonyPatch(typeof(GameLoop), nameof(GameLoop.Update))]
    static void GameLoopUpdate()
    {
        if (!Plugin.SplitGamepads.Value) return;
        try
        {
            if (CoopPlayers.Extras.Count > 0 || P1IsKeyboard) CheckGamepadIcons();

            bool match = InMatch();

            // In the lobby, show the prompts of whoever's turn it is.
            if (!match && CoopSetup.TurnSlot >= 0) PromptsFor(CoopSetup.TurnSlot, true);

            if (!match || !CoopPlayers.CoopEnabled || CoopPlayers.AloneOnThisPC)
            {
                // Not in a match with others here: undo the pairing.
                if (_pairedForMatch) Unpair();
                return;
            }

            // Re-check the pairing once a second.
            if (Time.unscaledTime >= _nextPairCheck)
            {
                _nextPairCheck = Time.unscaledTime + 1f;
                EnsureP1Paired();
            }
            if (!_pairedForMatch) return;

            if (CoopLevelUp.TurnSlot >= 0) PromptsFor(CoopLevelUp.TurnSlot);
            else if (!P1IsKeyboard)
            {
                // Keep the prompts on the gamepad for a controller P1.
                var im = GetInputManager();
                if (im != null && im.ActiveInputType != ActiveInputType.Gamepad) im.ActiveInputType = ActiveInputType.Gamepad;
            }
        }
        catch (Exception ex)
        {
            // After an error the pairing check waits 10 seconds instead of 1, so a repeating
            // failure doesn't log every frame.
            _nextPairCheck = Time.unscaledTime + 10f;
            Plugin.Log.LogError("[Input] error: " + ex);
        }
    }

    /// <summary>Shows the button prompts of the given player's device.</summary>
    private static void PromptsFor(int slot, bool keyboardOnly = false)
    {
        var im = GetInputManager();
        if (im == null) return;
        int device = CoopPlayers.ControlDeviceOf(slot);
        if (device == -1)
        {
            // Device -1 is the keyboard. Only a gamepad-to-keyboard change is made, so a
            // keyboard-and-mouse state is never written again.
            if (im.ActiveInputType == ActiveInputType.Gamepad) im.ActiveInputType = ActiveInputType.KeyboardAndMouse;
        }
        else if (!keyboardOnly && im.ActiveInputType != ActiveInputType.Gamepad)
        {
            im.ActiveInputType = ActiveInputType.Gamepad;
            GamepadIcons(im, GetPad(device), refresh: true);
        }
    }

    private static bool _loggedIcons;
    private static float _nextIconCheck = 0f;
    private static Vector2? _virtualCursor;        // virtual cursor, in pixels
    private static Vector2 _cursorOffset;          // virtual cursor minus the keyboard player's screen position
    internal static Vector3? MouseAimPoint;        // where the keyboard player's cursor hit the ground this frame
    internal static bool P1IsKeyboard => CoopPlayers.DeviceOf(0) == -1;
    private static bool SplitActive => Plugin.SplitGamepads.Value && _pairedForMatch;

    /// <summary>
    /// Picks a controller icon set (Xbox, PlayStation, ...) when none is current, as when P1
    /// plays on the keyboard, and on refresh redraws every gamepad icon on screen.
    /// </summary>
    private static void GamepadIcons(InputManager im, Gamepad pad, bool refresh)
    {
        try
        {
            if (im.GetCurrentGamepadInputSprites() == null)
            {
                // With no icon set current, the type comes from the given pad, then
                // Gamepad.current. If that type has no sprites either, the first entry in the
                // sprite table is used.
                pad ??= Gamepad.current;
                if (pad == null) return;
                im.GamepadInputType = im.GetGamepadType(pad);
                if (im.GetCurrentGamepadInputSprites() == null)
                {
                    var sprites = im.GamepadInputSprites;
                    if (sprites == null || sprites.Length == 0 || sprites[0] == null) return;
                    im.GamepadInputType = sprites[0].GamepadType;
                }
                // A newly chosen icon set always forces a redraw.
                refresh = true;
                if (!_loggedIcons)
                {
                    _loggedIcons = true;
                    Plugin.Log.LogInfo($"[Input] controller icons: none set (P1 on the keyboard), now {im.GamepadInputType} from '{pad.displayName}'.");
                }
            }

            // Icons are only redrawn while gamepad prompts are showing.
            if (!refresh || im.ActiveInputType != ActiveInputType.Gamepad) return;
            // Icons already drawn keep the old art until something redraws them, so push the
            // current sprite out to every icon holder on screen.
            foreach (var spr in UnityEngine.Object.FindObjectsOfType<GamepadSpriteAdjuster>())
            {
                if (spr == null || spr.Image == null || string.IsNullOrEmpty(spr.Action)) continue;
                var sprite = im.GetGamepadSpritePerAction(spr.Action);
                if (sprite != null && spr.Image.sprite != sprite) spr.Image.sprite = sprite;
            }
        }
        catch (Exception ex)
        {
            if (!_loggedIcons) { _loggedIcons = true; Plugin.Log.LogWarning($"[Input] controller icons: {ex.Message}"); }
        }
    }

    private static void CheckGamepadIcons()
    {
        if (Time.unscaledTime < _nextIconCheck) return;
        // Checked at most twice a second.
        _nextIconCheck = Time.unscaledTime + 0.5f;
        var im = GetInputManager();
        if (im == null || im.ActiveInputType != ActiveInputType.Gamepad) return;
        GamepadIcons(im, null, refresh: false);
    }

    /// <summary>
    /// Pairs P1's PlayerInput with the keyboard and mouse for a keyboard P1, or with exactly
    /// P1's gamepads for a controller P1, and stops it switching schemes on its own.
    /// </summary>
    private static void EnsureP1Paired()
    {
        var im = GetInputManager();
        var pi = im?.PlayerInput;
        if (pi == null) return;
        BlockP1MouseIfKeyboardTaken(im);

        if (P1IsKeyboard)
        {
            // A keyboard P1 is paired once per match and not checked again until Unpair.
            if (_pairedForMatch) return;
            // Set before switching, so PlayerInput doesn't move P1 back to another scheme when
            // other players' devices send input.
            pi.neverAutoSwitchControlSchemes = true;
            pi.SwitchCurrentControlScheme(new Il2CppReferenceArray<InputDevice>(2)
            {
                [0] = Keyboard.current,
                [1] = Mouse.current,
            });
            _pairedForMatch = true;
            return;
        }

        var want = P1Pads();
        // With no pads for a controller P1 the pairing stays off, so GameLoopUpdate stops before
        // the prompt handling and retries a second later.
        if (want.Count == 0) return;

        // Already exactly right: leave it alone.
        var devs = pi.devices;
        // Equal counts plus every paired device appearing in the wanted list means the same set. A
        // keyboard still paired makes the counts differ.
        bool same = devs.Count == want.Count;
        for (int i = 0; same && i < devs.Count; i++)
            same = want.Exists(p => p.deviceId == devs[i].deviceId);
        // Even a matching set is switched once per match, so neverAutoSwitchControlSchemes is set
        // before _pairedForMatch goes true.
        if (same && _pairedForMatch) return;

        pi.neverAutoSwitchControlSchemes = true;
        var arr = new Il2CppReferenceArray<InputDevice>(want.Count);
        for (int i = 0; i < want.Count; i++) arr[i] = want[i];
        pi.SwitchCurrentControlScheme(arr);

        if (!_pairedForMatch)
        {
            var names = new List<string>();
            var all = Gamepad.all;
            for (int i = 0; i < all.Count; i++)
                names.Add($"#{i + 1} {all[i].displayName} (id {all[i].deviceId}{(IsP1Pad(all[i]) ? ", P1's" : "")})");
            Info("P1's controllers: " + string.Join("; ", names) + ".");
        }
        _pairedForMatch = true;
    }

    private static List<Gamepad> P1Pads()
    {
        var pads = new List<Gamepad>();
        var all = Gamepad.all;
        for (int i = 0; i < all.Count; i++) if (IsP1Pad(all[i])) pads.Add(all[i]);
        return pads;
    }

    /// <summary>
    /// Is this one of P1's gamepads? P1's own assigned pad, or any pad that no other
    /// player holds. Players' devices are positions in Unity's gamepad list.
    /// </summary>
    private static bool IsP1Pad(Gamepad pad)
    {
        if (pad == null || P1IsKeyboard) return false;
        var all = Gamepad.all;
        int index = -1;
        for (int i = 0; i < all.Count; i++)
        {
            if (all[i].deviceId == pad.deviceId) { index = i; break; }
        }
        if (index < 0) return false;
        // Only slots 1 and up are checked, so a pad nobody else holds always falls to P1. The
        // index is the pad's position in Gamepad.all, not its deviceId.
        if (index == CoopPlayers.DeviceOf(0)) return true;
        for (int i = 1; i < CoopPlayers.Count; i++)
            if (CoopPlayers.DeviceOf(i) == index) return false;
        return true;
    }

    /// <summary>The strongest reading of the left or right stick across all of P1's pads.</summary>
    internal static Vector2 P1Stick(bool right)
    {
        var best = Vector2.zero;
        var all = Gamepad.all;
        for (int i = 0; i < all.Count; i++)
        {
            if (!IsP1Pad(all[i])) continue;
            var v = right ? all[i].rightStick.ReadValue() : all[i].leftStick.ReadValue();
            // The strongest pad wins, so an idle second pad can't cancel the one in use. On a tie
            // the first pad found keeps it.
            if (v.sqrMagnitude > best.sqrMagnitude) best = v;
        }
        return best;
    }

    /// <summary>P1's movement, read straight off the hardware instead of Unity's.</summary>
    [HarmonyPostfix, HarmonyPatch(typeof(InputManager), nameof(InputManager.GetMovementValue))]
    static void GetMovementValue(ref Vector2 __result)
    {
        if (!SplitActive || !Plugin.OverrideP1Movement.Value) return;
        if (P1IsKeyboard) __result = KeyboardMove();
        else __result = P1Stick(false);
        __result = LeashP1(__result);
    }

    /// <summary>
    /// Passes P1's movement through CoopCamera.ClipMove, so P1 can't walk away from the
    /// players they're with.
    /// </summary>
    private static Vector2 LeashP1(Vector2 stick)
    {
        // Sticks under 0.01 long are returned unchanged without touching the camera.
        if (stick.sqrMagnitude < 0.0001f) return stick;
        try
        {
            var cam = GameManagerUtil.PlayerCamera?.Camera;
            var me = GameManagerUtil.PlayerEntities[0];
            if (cam == null || me == null) return stick;

            // The stick's axes as directions on the ground, relative to the camera.
            var right = Vector3.ProjectOnPlane(cam.transform.right, Vector3.up).normalized;
            var fwd = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized;
            var dir = CoopCamera.ClipMove(me, right * stick.x + fwd * stick.y);
            // right and fwd are unit vectors on the ground, so the dot products turn the clipped
            // world direction back into stick axes the game expects.
            return new Vector2(Vector3.Dot(dir, right), Vector3.Dot(dir, fwd));
        }
        catch { return stick; }
    }

    /// <summary>WASD and the arrow keys, for a keyboard player.</summary>
    internal static Vector2 KeyboardMove()
    {
        var k = Keyboard.current;
        if (k == null) return Vector2.zero;
        float x = (k.dKey.isPressed || k.rightArrowKey.isPressed ? 1f : 0f)
                - (k.aKey.isPressed || k.leftArrowKey.isPressed ? 1f : 0f);
        float y = (k.wKey.isPressed || k.upArrowKey.isPressed ? 1f : 0f)
                - (k.sKey.isPressed || k.downArrowKey.isPressed ? 1f : 0f);
        // Clamped so a diagonal, (1, 1), has length 1 like a straight press.
        return Vector2.ClampMagnitude(new Vector2(x, y), 1f);
    }

    /// <summary>P1's look, read straight off the hardware instead of Unity's.</summary>
    [HarmonyPostfix, HarmonyPatch(typeof(InputManager), nameof(InputManager.GetLookValue))]
    static void GetLookValue(ref Vector2 __result)
    {
        if (!SplitActive) return;
        // A keyboard P1's look is zeroed, and their aim comes from elsewhere.
        if (P1IsKeyboard) { __result = Vector2.zero; return; }
        __result = P1Stick(true);
    }

    /// <summary>
    /// Did this input come from a device that isn't P1's: another player's gamepad, or the
    /// keyboard while another player holds it?
    /// </summary>
    private static bool FromOtherGamepad(InputAction.CallbackContext context)
    {
        if (!SplitActive) return false;
        try
        {
            var device = context.control?.device;
            if (device == null) return false;
            var pad = device.TryCast<Gamepad>();
            // A keyboard or mouse press counts as another player's only when a slot other than
            // P1's holds the keyboard. KeyboardSlot 0 means P1 holds it.
            if (pad == null) return CoopPlayers.KeyboardSlot > 0;
            return !IsP1Pad(pad);
        }
        catch { return false; }
    }

    private static bool _pairedForMatch;   // paired with their own devices for this match
    private static float _nextPairCheck;   // throttle for the pairing job

    // When the mouse last moved or had its right button held.
    private static float _lastMouseMove = -100f;

    // Last manual aim point per character, with the time it was set.
    private static readonly Dictionary<nint, (Vector3 point, float at)> _lastManualAim = new();

    // Each device's dash buttons, looked up again from the dash action's bindings every 3 seconds.
    private static readonly Dictionary<int, DashButtons> _dashButtons = new();

    private sealed class DashButtons
    {
        public float Until;
        public readonly List<ButtonControl> Buttons = new();
    }

    /// <summary>
    /// While another player holds the keyboard, turns off P1's mouse cursor, click-to-move
    /// and mouse dash actions.
    /// </summary>
    private static void BlockP1MouseIfKeyboardTaken(InputManager im)
    {
        // Runs once per pairing. The non-empty list stops repeats until Unpair empties it, and
        // only actions that were enabled get recorded, so Unpair turns back on exactly what was
        // turned off here.
        if (CoopPlayers.KeyboardSlot <= 0 || _blockedMouseActions.Count > 0) return;
        foreach (var action in new[] { im.GameplayCursorInputAction, im.MouseClickMovement, im.MouseDashInputAction })
        {
            if (action == null || !action.enabled) continue;
            action.Disable();
            _blockedMouseActions.Add(action);
        }
    }

    private static readonly List<InputAction> _blockedMouseActions = new();

    // Aim target objects of the extra players' characters, removed on unpairing.
    private static readonly Dictionary<nint, Transform> _aimTargets = new();

    /// <summary>Undoes everything the pairing set up and hands P1 the keyboard and mouse again.</summary>
    private static void Unpair()
    {
        foreach (var action in _blockedMouseActions)
        {
            try { action.Enable(); } catch { }
        }
        _blockedMouseActions.Clear();
        foreach (var target in _aimTargets.Values)
        {
            try { if (target != null) UnityEngine.Object.Destroy(target.gameObject); }
            catch { }
        }
        _aimTargets.Clear();
        _lastManualAim.Clear();
        _dashButtons.Clear();
        _pairedForMatch = false;
        var pi = GetInputManager()?.PlayerInput;
        if (pi != null)
        {
            // Back to auto-switching before handing back the keyboard and mouse.
            pi.neverAutoSwitchControlSchemes = false;
            try
            {
                pi.SwitchCurrentControlScheme(new Il2CppReferenceArray<InputDevice>(2)
                {
                    [0] = Keyboard.current,
                    [1] = Mouse.current,
                });
            }
            catch (Exception ex) { Info("Could not switch back to keyboard+mouse: " + ex.Message); }
        }
    }

    /// <summary>
    /// Drives every other player's character after the game's own update: online players
    /// from what their peer sends (or as puppets on a client), local players from their own
    /// pad or the keyboard and mouse.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(PlayerCharacter), nameof(PlayerCharacter.UpdateAll))]
    static void PlayerCharacterUpdateAll()
    {
        if (!Plugin.SplitGamepads.Value) return;
        try
        {
            if (CoopPlayers.Extras.Count == 0) return;
            Camera cam = null;
            // If the camera lookup throws, every extra player is skipped this frame. A null camera
            // falls back to world axes.
            try { cam = GameManagerUtil.PlayerCamera?.Camera; }
            catch { return; }
            var fwd = Vector3.forward;
            var right = Vector3.right;
            if (cam != null)
            {
                var t = cam.transform;
                fwd = Vector3.ProjectOnPlane(t.forward, Vector3.up).normalized;
                right = Vector3.ProjectOnPlane(t.right, Vector3.up).normalized;
            }
            var dash = GetInputManager()?.DashInputAction;

            for (int i = 0; i < CoopPlayers.Extras.Count; i++)
            {
                var e = CoopPlayers.Extras[i];
                if (e == null) continue;
                var pc = e.GetComponent<PlayerCharacter>();
                if (pc == null || !pc.enabled) continue;
                int slot = CoopPlayers.SlotOf(e);
                int device = CoopPlayers.DeviceOf(slot);

                if (CoopPlayers.IsNetDevice(device) && CoopPlayers.NetPeer.TryGetValue(device, out ulong peer))
                {
                    // A client drives other players as puppets. During a boss transition hold only
                    // their crosshair is cleared.
                    if (!OnlineSession.IsHost)
                    {
                        if (CoopBossTransitions.Holding)
                        {
                            CoopCrosshair.Set(e, slot, null);
                        }
                        else
                        {
                            NetSync.DrivePuppet(e, pc, peer, fwd, right, out Vector2 puppetLook);
                            AimExtra(e, slot, false, pc, puppetLook, fwd, right);
                            CoopCrosshair.Set(e, slot, null);
                        }
                        continue;
                    }

                    var state = NetInput.Of(peer);
                    bool holding = CoopBossTransitions.Holding;
                    // Without a reported position, or during a hold, the peer's stick is used
                    // instead, and a hold zeroes it.
                    if (state.HasPos && !holding)
                    {
                        // Follow the peer's reported position, predicted at most a quarter second ahead.
                        float ahead = Mathf.Min(Time.unscaledTime - state.Time + 0.05f, 0.25f);
                        var target = state.Pos + state.Vel * ahead;
                        var gap = target - e.transform.position;
                        // More than 5 units off (25 is the squared distance) snaps straight to the
                        // target. Anything smaller eases in by 1 - exp(-15 * dt) of the gap per
                        // frame, about 22% at 60 fps, so the catch-up rate doesn't depend on frame
                        // rate.
                        if (gap.sqrMagnitude > 25f)
                            pc.Teleport(target);
                        else if (gap.sqrMagnitude > 0.0001f)
                            pc.Teleport(Vector3.Lerp(e.transform.position, target, 1f - Mathf.Exp(-15f * Time.unscaledDeltaTime)));
                        var vel = state.Vel;
                        vel.y = 0f;
                        // Speeds under 0.5 count as standing still. Otherwise the velocity is
                        // scaled by 1/6 and capped at length 1, so a speed of 3 gives a
                        // half-length direction and 6 or more gives full length.
                        pc.MovementDirection = vel.sqrMagnitude < 0.25f ? Vector3.zero : Vector3.ClampMagnitude(vel / 6f, 1f);
                    }
                    else
                    {
                        var netMove = state.Move;
                        // A stick under 0.2 long (0.04 squared) counts as centred.
                        if (netMove.sqrMagnitude < 0.04f) netMove = Vector2.zero;
                        pc.MovementDirection = holding
                            ? Vector3.zero
                            : CoopCamera.ClipMove(e, Vector3.ClampMagnitude(right * netMove.x + fwd * netMove.y, 1f));
                    }
                    AimExtra(e, slot, false, pc, state.Look, fwd, right);
                    // TakeDash is called every frame, whether or not a hold is on.
                    if (state.TakeDash() && !holding)
                    {
                        // While this is set, IsExtraChar returns false, so the OnDash and
                        // OnMouseDash prefixes don't block anything reached from this Dash call.
                        // The finally clears it even if Dash throws.
                        _allowExtraDash = true;
                        try { pc.Dash(false); }
                        finally { _allowExtraDash = false; }
                    }
                    continue;
                }

                bool keyboard = CoopPlayers.ControlDeviceOf(slot) == -1;
                var pad = keyboard ? null : CoopPlayers.ControlPadOf(slot);
                var role = CoopPlayers.RoleOf(slot);
                // The Inverse role flips move and look, and Still zeroes move, look and dash.
                float sign = role == CoopPlayers.TestRole.Inverse ? -1f : 1f;
                bool still = role == CoopPlayers.TestRole.Still;
                // A player on the same pad as P1 reads all of P1's pads.
                bool sharesP1Pad = !keyboard && !P1IsKeyboard && CoopPlayers.ControlDeviceOf(slot) == CoopPlayers.DeviceOf(0);

                var move = still ? Vector2.zero
                    : keyboard ? KeyboardMove()
                    : sharesP1Pad ? P1Stick(false)
                    : pad != null ? pad.leftStick.ReadValue()
                    : Vector2.zero;
                if (move.sqrMagnitude < 0.04f) move = Vector2.zero;
                move *= sign;
                pc.MovementDirection = CoopCamera.ClipMove(e, Vector3.ClampMagnitude(right * move.x + fwd * move.y, 1f));

                var look = still ? Vector2.zero
                    : keyboard ? MouseLook(e, cam, fwd, right)
                    : sharesP1Pad ? P1Stick(true) * sign
                    : pad != null ? pad.rightStick.ReadValue() * sign
                    : Vector2.zero;
                AimExtra(e, slot, keyboard, pc, look, fwd, right);

                // The keyboard player's dash is read from the keyboard only, never from the mouse.
                InputDevice dashDevice = still ? null : keyboard ? (InputDevice)Keyboard.current : pad;
                if (dashDevice != null && WasPressedOnDevice(dash, dashDevice) && !CoopBossTransitions.Holding)
                {
                    // Same guard as the online dash: the flag lets this dash past the OnDash
                    // prefixes and is always cleared afterwards.
                    _allowExtraDash = true;
                    try { pc.Dash(false); }
                    finally { _allowExtraDash = false; }
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("[Input] error on extra players: " + ex.Message);
        }
    }

    /// <summary>
    /// The keyboard player's aim from the mouse: where the cursor meets the ground around their
    /// character, as a direction in stick terms. With the cursor locked, a virtual cursor is
    /// kept at an offset from the character on screen. Goes quiet once the mouse has been
    /// still for the configured hold time.
    /// </summary>
    private static Vector2 MouseLook(Entity p, Camera cam, Vector3 fwd, Vector3 right)
    {
        // Cleared first so an early return never leaves last frame's aim point behind.
        MouseAimPoint = null;
        var mouse = Mouse.current;
        if (mouse == null || cam == null) return Vector2.zero;
        // Movement of more than 1 pixel (squared length over 1) or a held right button restarts
        // the hold timer.
        if (mouse.delta.ReadValue().sqrMagnitude > 1f || mouse.rightButton.isPressed) _lastMouseMove = Time.unscaledTime;

        bool locked = Cursor.lockState != CursorLockMode.None;
        var origin = Vector2.zero;
        if (locked)
        {
            var onScreen = CoopSplitScreen.WorldToScreen(p, cam, p.transform.position);
            // z at or below 0 means the character is behind the camera.
            if (onScreen.z <= 0f) return Vector2.zero;
            origin = onScreen;
            // With the cursor locked, the deltas build up an offset from the character's screen
            // position, so the virtual cursor travels with the character.
            _cursorOffset += mouse.delta.ReadValue();
            _virtualCursor = origin + _cursorOffset;
        }
        else
        {
            _virtualCursor = mouse.position.ReadValue();
        }

        // Checked after the cursor update, so the offset keeps building while the aim is quiet.
        if (Time.unscaledTime - _lastMouseMove > Plugin.MouseAimHoldSeconds.Value) return Vector2.zero;

        var ray = CoopSplitScreen.ScreenRay(p, cam, _virtualCursor.Value);
        // The ground plane is at the character's own height, so slopes and floors at other heights
        // don't shift the aim.
        var ground = new Plane(Vector3.up, p.transform.position);
        if (!ground.Raycast(ray, out float dist)) return Vector2.zero;
        var hit = ray.GetPoint(dist);
        var dir = hit - p.transform.position;
        dir.y = 0f;
        // A cursor within 0.1 units of the character gives no aim.
        if (dir.sqrMagnitude < 0.01f) return Vector2.zero;

        float max = Plugin.MouseAimMaxDistance.Value;
        // A max of 0 or less turns the clamp off. With max 8, a hit 10 units away is pulled back
        // to 8 along the same direction.
        if (max > 0f && dir.magnitude > max)
        {
            dir = dir.normalized * max;
            hit = p.transform.position + dir;
            if (locked)
            {
                // Pull the virtual cursor back in to the clamped point.
                var clamped = CoopSplitScreen.WorldToScreen(p, cam, hit);
                // Resets the offset to the clamped point so the locked cursor can't run off past
                // the limit and need dragging back.
                if (clamped.z > 0f) _cursorOffset = (Vector2)clamped - origin;
            }
        }
        MouseAimPoint = hit;
        dir.Normalize();
        return new Vector2(Vector3.Dot(dir, right), Vector3.Dot(dir, fwd));
    }

    // The controllers' manual aim sits this far out along the stick; Input.MouseAimMaxDistance
    // holds the keyboard's aim to the same reach by default.
    private const float StickAimReach = 5f;
    // Auto-aim turns toward the nearest enemy within this distance of the hero.
    private const float AutoAimRange = 12f;

    /// <summary>
    /// Aims an extra player's character and places their crosshair. The manual aim (their stick,
    /// their peer's look, or the mouse through MouseLook) comes first, and it holds for
    /// Input.MouseAimHoldSeconds after it stops; then the nearest enemy (auto-aim); then the way
    /// the character walks. The character turns toward a manual or auto aim through its own aim
    /// target, and with its movement otherwise.
    /// </summary>
    private static void AimExtra(Entity e, int slot, bool keyboard, PlayerCharacter pc, Vector2 look, Vector3 fwd, Vector3 right)
    {
        nint key = pc.Pointer;
        Vector3 pos = e.transform.position;
        float now = Time.unscaledTime;

        if (keyboard)
        {
            // MouseLook has already kept the mouse's point within MouseAimMaxDistance and for the
            // hold time; once it gives none, the manual aim is over.
            if (MouseAimPoint != null) _lastManualAim[key] = (MouseAimPoint.Value, now);
            else _lastManualAim.Remove(key);
        }
        else if (look.sqrMagnitude >= 0.04f)
        {
            // A stick under 0.2 long counts as centred, as for the movement.
            var dir = right * look.x + fwd * look.y;
            dir.y = 0f;
            _lastManualAim[key] = (pos + dir.normalized * StickAimReach, now);
        }

        AimSource source = AimSource.None;
        Vector3 point = pos;
        if (_lastManualAim.TryGetValue(key, out var manual) && now - manual.at <= Plugin.MouseAimHoldSeconds.Value)
        {
            source = AimSource.Manual;
            point = manual.point;
        }
        else if (AIUtil.TryGetEntityByDistanceCondition(pos, Team.Enemy | Team.Boss, AutoAimRange, out Entity target) && target != null)
        {
            source = AimSource.AutoAim;
            point = target.transform.position;
        }
        else
        {
            var walk = pc.MovementDirection;
            walk.y = 0f;
            if (walk.sqrMagnitude > 0.0001f)
            {
                source = AimSource.Movement;
                point = pos + walk.normalized * StickAimReach;
            }
        }

        if (source == AimSource.Manual || source == AimSource.AutoAim)
        {
            // One aim target per character, made on first use and again after its scene unloaded
            // it; a new one is handed to the character even if it is already turning to a target.
            bool made = false;
            if (!_aimTargets.TryGetValue(key, out var aimAt) || aimAt == null)
            {
                aimAt = new GameObject($"CoopAimTarget_P{slot + 1}").transform;
                _aimTargets[key] = aimAt;
                made = true;
            }
            aimAt.position = new Vector3(point.x, pos.y, point.z);
            if (made || pc._rotationMode != RotationMode.OrientToTarget) pc.SetRotationMode(RotationMode.OrientToTarget, aimAt);
        }
        else if (pc._rotationMode != RotationMode.OrientToMovement)
            pc.SetRotationMode(RotationMode.OrientToMovement, null);

        CoopCrosshair.Set(e, slot, source == AimSource.None ? null : point);
    }

    /// <summary>
    /// Turns off every gamepad but the given player's (for a test device, only pads some
    /// player holds), and with lockMouse the keyboard and mouse too when another player holds
    /// them. Everything turned off is added to the list.
    /// </summary>
    internal static void DisableAllBut(int slot, bool lockMouse, List<InputDevice> disabled)
    {
        // keep is a pad index, or -1 for the keyboard, in which case every pad is turned off.
        int keep = CoopPlayers.ControlDeviceOf(slot);
        var all = Gamepad.all;
        var off = new List<InputDevice>();
        bool test = CoopPlayers.IsTestDevice(CoopPlayers.DeviceOf(slot));
        for (int i = 0; i < all.Count; i++)
        {
            if (i == keep) continue;
            // For a test device only pads some player holds are turned off, so unassigned pads
            // keep working.
            if (!test || CoopPlayers.SlotOfDevice(i) >= 0) off.Add(all[i]);
        }
        // The keyboard and mouse are only locked for a player on a pad while another slot holds
        // them.
        if (lockMouse && keep != -1 && CoopPlayers.KeyboardSlot >= 0 && CoopPlayers.KeyboardSlot != slot)
        {
            if (Keyboard.current != null) off.Add(Keyboard.current);
            if (Mouse.current != null) off.Add(Mouse.current);
        }
        foreach (var d in off)
        {
            InputSystem.DisableDevice(d, false);
            disabled.Add(d);
        }
    }

    /// <summary>Turns the devices from DisableAllBut back on and empties the list.</summary>
    internal static void EnableAgain(List<InputDevice> disabled)
    {
        foreach (var d in disabled)
        {
            // Devices that are gone or fail to enable are skipped so the rest still come back. The
            // list is always emptied.
            try { if (d != null) InputSystem.EnableDevice(d); }
            catch { }
        }
        disabled.Clear();
    }

    /// <summary>Was one of the action's bound buttons on this device pressed this frame?</summary>
    private static bool WasPressedOnDevice(InputAction action, InputDevice pad)
    {
        if (action == null || pad == null) return false;
        // Each device's buttons are cached by deviceId for 3 seconds, and the same entry is reused
        // when refreshed.
        if (!_dashButtons.TryGetValue(pad.deviceId, out var entry) || Time.unscaledTime >= entry.Until)
        {
            entry ??= new DashButtons();
            entry.Buttons.Clear();
            entry.Until = Time.unscaledTime + 3f;
            var bindings = action.bindings;
            for (int i = 0; i < bindings.Count; i++)
            {
                string path = bindings[i].effectivePath;
                // Only layout paths such as "<Gamepad>/..." are resolved. Bindings to other path
                // forms are skipped.
                if (string.IsNullOrEmpty(path) || !path.StartsWith("<")) continue;
                // Resolved against this device only, so bindings for other layouts find nothing
                // and are left out.
                var button = InputControlPath.TryFindControl(pad, path, 0)?.TryCast<ButtonControl>();
                if (button != null) entry.Buttons.Add(button);
            }
            _dashButtons[pad.deviceId] = entry;
        }
        foreach (var button in entry.Buttons)
            if (button.wasPressedThisFrame) return true;
        return false;
    }

    // Set while we make an extra player's character dash ourselves.
    private static bool _allowExtraDash;

    /// <summary>
    /// Stops the game's own dash handling on extra players' characters, and for presses
    /// from devices that aren't P1's.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(PlayerCharacter), nameof(PlayerCharacter.OnDash))]
    private static bool OnDash(PlayerCharacter __instance, InputAction.CallbackContext context)
    {
        // Returning false skips the game's handler.
        return !IsExtraChar(__instance) && !FromOtherGamepad(context);
    }

    [HarmonyPrefix, HarmonyPatch(typeof(PlayerCharacter), nameof(PlayerCharacter.OnMouseDash))]
    private static bool OnMouseDash(PlayerCharacter __instance, InputAction.CallbackContext context)
    {
        return !IsExtraChar(__instance) && !FromOtherGamepad(context);
    }

    private static bool IsExtraChar(PlayerCharacter ch)
    {
        return !_allowExtraDash && ch != null && CoopPlayers.IsExtra(ch.Entity);
    }

    /// <summary>
    /// P1's skill and interact callbacks ignore presses from devices that aren't P1's.
    /// </summary>
    [HarmonyPatch]
    internal static class P1SkillCallbacks
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            var type = typeof(PlayerSkillInputComponent);
            foreach (var name in new[]
            {
                "OnMainSkillStarted", "OnOffSkillStarted",
                "OnSelectSkill1", "OnSelectSkill2", "OnSelectSkill3", "OnSelectSkill4",
                "OnQuickCastOffSkill",
                "OnQuickCastSkill1", "OnQuickCastSkill2", "OnQuickCastSkill3", "OnQuickCastSkill4",
            })
            {
                var method = AccessTools.Method(type, name, new[] { typeof(InputAction.CallbackContext) });
                // Methods not found are left out, so the remaining callbacks are still patched.
                if (method != null) yield return method;
            }
            var interact = AccessTools.Method(typeof(PlayerCameraController), "OnInteractAction", new[] { typeof(InputAction.CallbackContext) });
            if (interact != null) yield return interact;
        }

        /// <summary>
        /// Returning false skips the callback for presses from other players' devices.
        /// </summary>
        static bool Prefix(InputAction.CallbackContext context) => !FromOtherGamepad(context);
    }

    private enum AimSource
    {
        None,
        Manual,
        AutoAim,
        Movement,
    }
}
