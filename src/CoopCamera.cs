using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SoulstoneCoop;

// The shared camera (Camera.SharedCamera): after the game's own camera update, one camera frames every player
// and zooms out as they spread apart, at most Camera.MaxZoomOut. With a split screen style the zoom is
// Camera.SplitViewZoom instead and CoopSplitScreen splits the screen when the group no longer fits. ClipMove
// keeps each hero inside the frame at the maximum zoom (the leash).
internal static class CoopCamera
{
    // The shared view zooms out once a player leaves the middle 80% of it.
    private const float FrameMargin = 0.8f;
    // At the maximum zoom a hero is held inside the middle 90% of the view (5% from each edge).
    private const float LeashMargin = 0.9f;
    // A move is checked this far ahead (world units), so it stops before the hero is past the edge.
    private const float Step = 0.5f;

    // The game's own camera this frame: its rotation, its distance to what it follows along its forward axis
    // and half its vertical view (as a tangent). HasFrame is false while the shared camera is off.
    internal static bool HasFrame;
    internal static Quaternion Rotation = Quaternion.identity;
    internal static float Distance;
    internal static float TanHalfFov;
    /// <summary>The middle of the group, and the shared camera's zoom (1 = the game's own distance).</summary>
    internal static Vector3 Focus;
    internal static float Zoom = 1f;
    internal static float Aspect => (float)Screen.width / Math.Max(1, Screen.height);

    // The players of this frame, by slot.
    private static readonly List<(int Slot, Vector3 Pos)> _players = new();
    private static readonly List<(int Slot, Vector3 Pos)> _ahead = new();

    // What the game had set on its camera, put back before its next update so that it works from its own values.
    private static Transform _moved;
    private static Vector3 _movedFrom;
    private static Camera _fovCam;
    private static float _fovFrom;
    private static int _framed;
    private static bool _failed;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerCameraController), nameof(PlayerCameraController.UpdateAll))]
    private static void Before()
    {
        try { Restore(); } catch { }
    }

    // After the game has placed its camera on P1, the camera is moved onto the group and zoomed out.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerCameraController), nameof(PlayerCameraController.UpdateAll))]
    private static void After(PlayerCameraController __instance)
    {
        if (_failed) return;
        try
        {
            var cam = __instance.Camera;
            Players(_players);
            HasFrame = Plugin.SharedCamera.Value && cam != null && _players.Count >= 2 && !CoopInput.InCutscene() && Measure(__instance, cam);
            if (!HasFrame)
            {
                Zoom = 1f;
                CoopSplitScreen.End();
                if (_framed != 0) { _framed = 0; Plugin.Log.LogInfo("[Camera] shared camera off."); }
                return;
            }

            Focus = Middle(_players);
            bool leash = CoopSplitScreen.StyleOf(_players.Count > 2) == CoopSplitScreen.CameraStyle.Leash;
            // The leash zooms out as far as the group needs, up to MaxZoomOut; a split style keeps its one zoom,
            // whole or split.
            float want = leash
                ? Mathf.Clamp(NeededZoom(_players, Focus, TanHalfFov, Aspect, FrameMargin), 1f, Plugin.MaxZoomOut.Value)
                : Mathf.Clamp(Plugin.SplitViewZoom.Value, 1f, 2f);
            // Eased at 1 - exp(-4 dt) of the gap per frame, so the zoom doesn't jump.
            Zoom = Mathf.Lerp(Zoom, want, 1f - Mathf.Exp(-4f * Time.unscaledDeltaTime));

            _moved = cam.transform;
            _movedFrom = _moved.position;
            _fovCam = cam;
            _fovFrom = cam.fieldOfView;
            _moved.position = PoseFor(Focus, Zoom);
            if (_framed != _players.Count)
            {
                _framed = _players.Count;
                Plugin.Log.LogInfo($"[Camera] shared camera framing {_framed} players ({(leash ? $"leash, zoom up to {Plugin.MaxZoomOut.Value:0.0}x" : $"split screen, zoom {want:0.00}x")}).");
            }

            CoopSplitScreen.Frame(cam, _players);
        }
        catch (Exception ex)
        {
            _failed = true;
            Plugin.Log.LogWarning($"[Camera] shared camera off: {ex.Message}");
        }
    }

    // The game's camera back where the game had it. Cleared, so it is put back once.
    private static void Restore()
    {
        if (_moved != null) _moved.position = _movedFrom;
        if (_fovCam != null) _fovCam.fieldOfView = _fovFrom;
        _moved = null;
        _fovCam = null;
    }

    // The game's camera as the game placed it: what it follows sits on its forward axis at Distance.
    private static bool Measure(PlayerCameraController controller, Camera cam)
    {
        var target = controller.Target != null ? controller.Target : GameManagerUtil.PlayerEntities[0]?.transform;
        if (target == null) return false;
        var t = cam.transform;
        Rotation = t.rotation;
        Distance = Vector3.Dot(target.position - t.position, t.forward);
        TanHalfFov = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        return Distance > 0.1f;
    }

    private static void Players(List<(int Slot, Vector3 Pos)> into)
    {
        into.Clear();
        var list = GameManagerUtil.PlayerEntities;
        for (int i = 0; list != null && i < list.Count; i++)
            if (list[i] != null && !list[i].WasCollected) into.Add((i, list[i].transform.position));
    }

    /// <summary>Where the camera stands to look at focus at this zoom.</summary>
    internal static Vector3 PoseFor(Vector3 focus, float zoom) => focus - Rotation * Vector3.forward * (Distance * zoom);

    /// <summary>The middle of the players' box on the ground, along the camera's right and forward.</summary>
    internal static Vector3 Middle(List<(int Slot, Vector3 Pos)> players)
    {
        Vector3 r = Flat(Rotation * Vector3.right), f = Flat(Rotation * Vector3.forward);
        float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue, y = 0f;
        foreach (var (_, p) in players)
        {
            float x = Vector3.Dot(p, r), z = Vector3.Dot(p, f);
            x0 = Math.Min(x0, x); x1 = Math.Max(x1, x);
            z0 = Math.Min(z0, z); z1 = Math.Max(z1, z);
            y += p.y;
        }
        return r * ((x0 + x1) * 0.5f) + f * ((z0 + z1) * 0.5f) + Vector3.up * (y / Math.Max(1, players.Count));
    }

    /// <summary>
    /// The zoom at which every player is inside the given share of the view (margin 0.8 = the middle 80%) of a
    /// camera looking at focus. tan is half the view's height as a tangent, aspect its width over height.
    /// </summary>
    internal static float NeededZoom(List<(int Slot, Vector3 Pos)> players, Vector3 focus, float tan, float aspect, float margin)
    {
        Vector3 r = Rotation * Vector3.right, u = Rotation * Vector3.up, f = Rotation * Vector3.forward;
        float need = 0f;
        foreach (var (_, p) in players)
        {
            var v = p - focus;
            float x = Math.Abs(Vector3.Dot(v, r)), y = Math.Abs(Vector3.Dot(v, u)), z = Vector3.Dot(v, f);
            // At zoom s the point is at depth z + Distance * s, where the view's half width is tan * aspect times
            // that: |x| <= margin * tan * aspect * (z + Distance * s), and the same for y without aspect.
            need = Math.Max(need, (x / (margin * tan * aspect) - z) / Distance);
            need = Math.Max(need, (y / (margin * tan) - z) / Distance);
        }
        return need;
    }

    /// <summary>Where a camera standing at camPos shows the point, in 0..1 of its view.</summary>
    internal static Vector2 Viewport(Vector3 camPos, Vector3 world, float tan, float aspect)
    {
        var v = world - camPos;
        float z = Vector3.Dot(v, Rotation * Vector3.forward);
        return new Vector2(0.5f + 0.5f * Vector3.Dot(v, Rotation * Vector3.right) / (z * tan * aspect),
            0.5f + 0.5f * Vector3.Dot(v, Rotation * Vector3.up) / (z * tan));
    }

    private static Vector3 Flat(Vector3 v) => Vector3.ProjectOnPlane(v, Vector3.up).normalized;

    /// <summary>
    /// A hero's move (a flat direction, length up to 1) without the part that would take them past the edge of
    /// the shared view at the maximum zoom; the part along the edge still comes through. Only with the leash.
    /// </summary>
    internal static Vector3 ClipMove(Entity e, Vector3 move)
    {
        if (!HasFrame || e == null || move.sqrMagnitude < 1e-6f) return move;
        if (CoopSplitScreen.StyleOf(_players.Count > 2) != CoopSplitScreen.CameraStyle.Leash) return move;
        int slot = CoopPlayers.SlotOf(e);
        if (slot < 0) return move;

        // The group as it would be with this hero a step ahead, framed at the maximum zoom.
        var ahead = e.transform.position + move * Step;
        _ahead.Clear();
        foreach (var (s, p) in _players) _ahead.Add((s, s == slot ? ahead : p));
        var at = Viewport(PoseFor(Middle(_ahead), Plugin.MaxZoomOut.Value), ahead, TanHalfFov, Aspect);

        // Past an edge and still going out: that axis of the move is dropped.
        float edge = (1f - LeashMargin) * 0.5f;
        Vector3 r = Flat(Rotation * Vector3.right), f = Flat(Rotation * Vector3.forward);
        float mx = Vector3.Dot(move, r), mz = Vector3.Dot(move, f);
        if ((at.x < edge && mx < 0f) || (at.x > 1f - edge && mx > 0f)) move -= r * mx;
        if ((at.y < edge && mz < 0f) || (at.y > 1f - edge && mz > 0f)) move -= f * mz;
        return move;
    }
}
