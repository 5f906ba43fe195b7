using BepInEx.Configuration;
using HarmonyLib;
using SoulstoneCoop.Lobby;
using UnityEngine;
using VolumetricFogAndMist2;

namespace SoulstoneCoop.Ui
{
    /// <summary>Zoom the co-op camera out by a configurable percentage.</summary>
    internal static partial class CameraZoom
    {
        internal static ConfigEntry<float> ZoomOut;
        internal static readonly float[] Steps = { 0f, 25f, 50f };
        internal static void Bind(ConfigFile cfg)
        {
            ZoomOut = cfg.Bind("Coop", "CameraZoomOut", 25f,
                new ConfigDescription(
                    "In co-op runs, zoom the camera out by this many percent of its normal distance " +
                    "(25 = 1.25x as far). Your screen only. 0 = the game's own camera.",
                    new AcceptableValueRange<float>(0f, 100f)));
        }
        static Transform _moved;
        static Vector3 _movedFrom;
        /// <summary>
        /// NaN never equals anything, so the first fog pass always takes the game's values as
        /// originals.
        /// </summary>
        static float _fogWroteStart = float.NaN, _fogWroteEnd = float.NaN;   // our last writes
        static float _fogStart, _fogEnd;                                      // the game's values
        static float _fogScale = 1f;
        static float _volumeTimer;
        static readonly System.Collections.Generic.Dictionary<System.IntPtr, (float original, float wrote)> _volumeFog
            = new System.Collections.Generic.Dictionary<System.IntPtr, (float, float)>();
        static UnityEngine.Camera _clipCam;
        static float _baseFar;
        static bool _logged;

        /// <summary>
        /// Clearing _moved makes a second call do nothing, so the saved position is put back at
        /// most once.
        /// </summary>
        internal static void Restore()
        {
            if (_moved != null) _moved.localPosition = _movedFrom;
            _moved = null;
        }

        /// <summary>
        /// After the game's camera update. In a co-op run the camera goes out to (100 + ZoomOut)%
        /// of its offset from its rig, and the far clip and the fog move out by as much; anywhere
        /// else the far clip and the fog are put back.
        /// </summary>
        internal static void Apply()
        {
            var cam = Camera.main;
            bool on = ZoomOut.Value > 0f && cam != null && CoopSession.Connected && CoopSession.LocalInRun;
            if (!on)
            {
                if (_clipCam != null) _clipCam.farClipPlane = _baseFar;
                _clipCam = null;
                ApplyFog(1f);
                return;
            }
            // 25 gives 1.25: the offset, and so the distance to what the rig follows, grows by a
            // quarter.
            float scale = 1f + ZoomOut.Value / 100f;
            // The game's own offset is kept; Restore puts it back before the game's next update.
            _moved = cam.transform;
            _movedFrom = _moved.localPosition;
            _moved.localPosition = _movedFrom * scale;
            // The far clip of a camera is taken as the base once, so it is scaled, not compounded.
            if (_clipCam != cam)
            {
                if (_clipCam != null) _clipCam.farClipPlane = _baseFar;
                _clipCam = cam;
                _baseFar = cam.farClipPlane;
            }
            cam.farClipPlane = _baseFar * scale;
            ApplyFog(scale);
            if (!_logged)
            {
                _logged = true;
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][ui] Camera zoomed out {ZoomOut.Value:0}% " +
                    $"(offset {_movedFrom} -> {_moved.localPosition}, far clip {_baseFar:0} -> {cam.farClipPlane:0}).");
            }
        }

        static void ApplyFog(float scale)
        {
            // Linear fog: scale the game's start and end distances.
            if (RenderSettings.fog)
            {
                // A value that differs from our last write came from the game, so it
                // becomes the new original; otherwise keep scaling the stored original.
                float gs = RenderSettings.fogStartDistance, ge = RenderSettings.fogEndDistance;
                if (gs != _fogWroteStart || ge != _fogWroteEnd)
                {
                    _fogStart = gs;
                    _fogEnd = ge;
                }
                _fogWroteStart = _fogStart * scale;
                _fogWroteEnd = _fogEnd * scale;
                // Writing only on change means a scale of 1 leaves the game's fog settings
                // untouched.
                if (gs != _fogWroteStart) RenderSettings.fogStartDistance = _fogWroteStart;
                if (ge != _fogWroteEnd) RenderSettings.fogEndDistance = _fogWroteEnd;
            }

            // Volumetric fog: set per profile, once a second unless the scale changes.
            _volumeTimer -= Time.unscaledDeltaTime;
            // A changed scale skips the wait, so a new zoom reaches the volumes in the same frame.
            if (_volumeTimer > 0f && scale == _fogScale) return;
            _volumeTimer = 1f;
            _fogScale = scale;
            var volumes = VolumetricFog.volumetricFogs;
            if (volumes == null) return;
            var e = volumes.GetEnumerator();
            while (e.MoveNext())
            {
                var v = e.Current;
                var p = v != null ? v.profile : null;
                if (p == null) continue;
                float maxD = p.maxDistance;
                // Our own record of what we wrote; if the game's value isn't that, the game
                // wrote (new profile settings) and that value is the new original.
                if (!_volumeFog.TryGetValue(p.Pointer, out var rec) || rec.wrote != maxD)
                    rec = (maxD, maxD);
                // Scale the original value, so repeated passes don't compound.
                float want = rec.original * scale;
                // Example: an original of 100 at scale 1.25 writes 125; the next pass reads 125,
                // matches the record and keeps 100 as the original.
                _volumeFog[p.Pointer] = (rec.original, want);
                if (maxD != want)
                {
                    p.maxDistance = want;
                    v.UpdateMaterialProperties();
                }
            }
        }
    }

    /// <summary>
    /// Harmony patch on the camera update:
    ///   Prefix  - put last frame's position back before the camera code runs;
    ///   Postfix - apply the zoom again.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCameraController), "UpdateAll")]
    internal static class CameraZoomPatch
    {
        static int _errors; // bounded: never spam, never throw into the frame
        /// <summary>
        /// Putting the position back first lets the camera code start from the game's own position
        /// each frame.
        /// </summary>
        static void Prefix() { try { CameraZoom.Restore(); } catch { } }
        static void Postfix()
        {
            try { CameraZoom.Apply(); } catch (System.Exception ex)
            {
                // Only the first three failures are logged; later ones are swallowed so a broken
                // frame never spams the log.
                if (_errors++ < 3) Plugin.StaticLog.LogWarning($"[SoulstoneCoop][ui] CameraZoom: {ex.Message}");
            }
        }
    }
}
