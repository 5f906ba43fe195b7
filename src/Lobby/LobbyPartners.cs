using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using SoulstoneCoop.Net;
using SoulstoneCoop.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoulstoneCoop.Lobby
{
    /// <summary>
    /// Shows the character every other player has chosen, standing next to yours in the main menu,
    /// captioned with their name, so partners can judge each other's choice before starting.
    /// Cosmetic only. A model that can't be built simply isn't shown, and is retried a little later.
    /// </summary>
    internal static class LobbyPartners
    {
        private const float NameSize = 44f;
        private const int MaxChars = 24;

        internal static ConfigEntry<bool> Enabled;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Coop", "LobbyPartners", true,
                "Experimental: show the connected players' chosen characters (with their names) " +
                "next to yours in the main menu.");
        }

        // Offsets from the menu character (x along its right, z towards the camera), two to each
        // side and one further back. Indexed by how many show, in player order.
        private static readonly Vector3[] Spots =
        {
            new Vector3( 1.30f, 0.00f,  0.15f),
            new Vector3(-1.30f, 0.00f,  0.15f),
            new Vector3( 2.20f, 0.00f, -0.60f),
            new Vector3(-2.20f, 0.00f, -0.60f),
            new Vector3( 0.00f, 0.00f, -1.80f),
        };

        /// <summary>
        /// One entry per remote slot, holding that player's model and name tag.
        /// </summary>
        private static readonly Dictionary<byte, Stand> Stands = new Dictionary<byte, Stand>();

        // The menu's own character model holder, looked up in the scene at most twice a second.
        private static CharacterModelHolder _holder;
        /// <summary>
        /// Starts far in the past so the first lookup isn't held back by the half-second limit.
        /// </summary>
        private static float _holderLookAt = -10f;

        public static void Tick()
        {
            try { Update(); }
            catch (Exception e)
            {
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop][lobby] Partners in the menu: {e.Message}");
                // Any failure drops every model and tag, and the next tick rebuilds them from
                // scratch.
                ClearAll();
            }
        }

        // A holder counts only while it is active and its spawned character is shown.
        private static bool Showing(CharacterModelHolder h) =>
            h != null && h.isActiveAndEnabled && h.SpawnedCharacter != null
                && h.SpawnedCharacter.gameObject.activeInHierarchy;

        private static CharacterModelHolder MenuHolder()
        {
            // The cached holder is kept only while it is still showing; otherwise a new scene
            // search runs, at most every half second.
            if (Showing(_holder)) return _holder;
            _holder = null;

            float now = Time.unscaledTime;
            if (now - _holderLookAt < 0.5f) return null;
            _holderLookAt = now;

            foreach (var h in UnityEngine.Object.FindObjectsOfType<CharacterModelHolder>())
                if (Showing(h)) return _holder = h;
            return null;
        }

        private static void Update()
        {
            // Partners appear only with the setting on, a peer connected and no game manager
            // present.
            var holder = Enabled.Value && NetworkManager.HasPeer && !GameManagerUtil.HasGameManager
                ? MenuHolder()
                : null;

            if (holder == null)
            {
                if (Stands.Count > 0) ClearAll();
                return;
            }

            // Gone players.
            foreach (byte slot in Stands.Keys.ToList())
                if (CoopSession.Remotes.All(r => r.Slot != slot)) Remove(slot);

            Camera cam = Camera.main;
            Vector3 origin = holder.ModelPlaceholder != null
                ? holder.ModelPlaceholder.position
                : holder.transform.position;

            // Everything lines up along the axis between the character and the camera.
            Vector3 toCamera = cam != null
                ? cam.transform.position - origin
                : -holder.transform.forward;
            // Flattened so figures stand upright and the offsets stay horizontal even when the
            // camera looks down.
            toCamera.y = 0f;
            // If the camera sits right above the character the direction is undefined, so a fixed
            // one is used.
            Vector3 forward = toCamera.sqrMagnitude > 0.001f ? toCamera.normalized : Vector3.back;
            // With forward pointing at the camera, this is the menu character's own right.
            Vector3 right = Vector3.Cross(Vector3.up, forward);

            int shown = 0;
            foreach (var r in CoopSession.Remotes.OrderBy(r => r.Slot))
            {
                // Players past the fifth share the last spot. The count also advances for players
                // with no model, so spots follow slot order.
                Vector3 rel = Spots[Mathf.Min(shown++, Spots.Length - 1)];

                if (!Stands.TryGetValue(r.Slot, out var s)) Stands[r.Slot] = s = new Stand();

                // The built model is keyed by what it was built from, so a change of character (or
                // a first sighting) is exactly "the model is gone, or the key moved".
                // A player who hasn't chosen anything yet (CharacterId 0): nothing worth showing.
                string key = r.Info.Known && r.Info.CharacterId != 0 ? VisualGhostFactory.KeyFor(r.Info) : "";

                Vector3 pos = origin + right * rel.x + forward * rel.z;
                Quaternion rot = Quaternion.LookRotation(forward)
                    * Quaternion.Euler(0f, rel.x > 0f ? -20f : rel.x < 0f ? 20f : 0f, 0f);

                // Rebuilt when the model is gone, including when it was destroyed elsewhere, or
                // when the key changed.
                if (s.Model == null || s.Key != key)
                {
                    if (s.Model != null) UnityEngine.Object.Destroy(s.Model);
                    s.Model = null;
                    s.Key = key;

                    // No choice yet, or a retry still pending: the slot stays empty and its tag is
                    // hidden.
                    if (key.Length == 0 || Time.unscaledTime < s.RetryAt) { HideTag(s); continue; }

                    s.Model = VisualGhostFactory.CreateModelOnly(r.Info, $"SoulstoneCoop_LobbyPartner{r.Slot}",
                        pos, rot, out string error);

                    if (s.Model == null)
                    {
                        // A failed build waits 5 seconds before the next try, instead of retrying
                        // and logging every frame.
                        s.RetryAt = Time.unscaledTime + 5f;
                        Plugin.StaticLog.LogWarning(
                            $"[SoulstoneCoop][lobby] Slot {r.Slot}'s character can't be shown in the menu: {error}.");
                        continue;
                    }

                    s.Height = BodyHeight(s.Model);
                    Plugin.StaticLog.LogInfo(
                        $"[SoulstoneCoop][lobby] {r.Name}'s character stands in the menu: {error}.");
                }

                // Placed every tick so it follows camera moves and changes in player order.
                s.Model.transform.SetPositionAndRotation(pos, rot);
                PlaceTag(s, r, cam);
            }

            // One line every 30 seconds, so the log shows who is actually standing there.
            _logTimer -= Time.unscaledDeltaTime;
            // The timer starts at zero, so the first line comes on the first tick that shows
            // partners.
            if (_logTimer <= 0f)
            {
                _logTimer = 30f;
                Plugin.StaticLog.LogInfo("[SoulstoneCoop][lobby] Menu partners: " +
                    string.Join(", ", Stands.Select(kv => $"{kv.Key}={(kv.Value.Model != null ? kv.Value.Key : "-")}")) + ".");
            }
        }

        private static float _logTimer;

        private sealed class Stand
        {
            public GameObject Model;
            public RectTransform Tag;
            public TextMeshProUGUI Name;
            public string Key = "";
            public float Height = 2.4f;
            public float RetryAt;
        }

        /// <summary>
        /// How tall the character is, so the name goes just over their head whichever class and
        /// animation they have. Taken from the skinned meshes' bounds above the root's height;
        /// an implausible result falls back to a fixed height.
        /// </summary>
        private static float BodyHeight(GameObject root)
        {
            // Bounds are in world space, so height is measured from the root. For example, root at
            // 0 and highest mesh at 1.9 gives 2.0; no meshes or a result outside 0.8 to 6 gives
            // 2.2.
            float feet = root.transform.position.y;
            float top = float.MinValue;
            foreach (var s in root.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                if (s != null) top = Mathf.Max(top, s.bounds.max.y);

            float height = top > float.MinValue ? top - feet : 0f;

            return (height < 0.8f || height > 6f) ? 2.2f : height + 0.1f;
        }

        private static void PlaceTag(Stand s, RemotePlayer r, Camera cam)
        {
            if (s.Model == null || cam == null) { HideTag(s); return; }

            if (s.Tag == null) BuildTag(s, r.Slot);
            if (s.Tag == null || s.Name == null) return;

            Vector3 head = s.Model.transform.position + Vector3.up * s.Height;
            Vector3 sp = cam.WorldToScreenPoint(head);
            // A head behind the camera would project to a mirrored point, so the tag is hidden
            // instead.
            if (sp.z <= 0f) { HideTag(s); return; }

            // Rounded to whole pixels so the text doesn't land between pixels.
            s.Tag.position = new Vector3(Mathf.Round(sp.x), Mathf.Round(sp.y), 0f);

            string name = r.Name;
            // For example, a 30-character name becomes its first 21 characters plus "...", 24 in
            // total.
            if (name.Length > MaxChars) name = name.Substring(0, MaxChars - 3) + "...";
            // Assigned only when different, so the text isn't rebuilt every frame.
            if (s.Name.text != name) s.Name.text = name;

            if (!s.Tag.gameObject.activeSelf) s.Tag.gameObject.SetActive(true);
        }

        private static void HideTag(Stand s)
        {
            if (s.Tag != null && s.Tag.gameObject.activeSelf)
                s.Tag.gameObject.SetActive(false);
        }

        private static GameObject _canvas;

        // The name is built in code: a screen-space canvas, the game's font, outlined, and
        // the same per-slot colour as the ghost labels so the two views of a player agree.
        private static void BuildTag(Stand s, byte slot)
        {
            if (_canvas == null)
            {
                _canvas = new GameObject("SoulstoneCoop_LobbyNames");
                // One canvas, kept across scene loads, holds every player's tag.
                UnityEngine.Object.DontDestroyOnLoad(_canvas);

                var canvas = _canvas.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Drawn beneath overlay canvases with a higher sorting order.
                canvas.sortingOrder = -100;

                var scaler = _canvas.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                // Text scales with the screen against 1920x1080, weighting width and height
                // equally.
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.matchWidthOrHeight = 0.5f;
            }

            var text = new GameObject($"Name{slot}");
            var rt = text.AddComponent<RectTransform>();
            rt.SetParent(_canvas.transform, false);
            rt.sizeDelta = new Vector2(360f, 40f);
            // A bottom-centre pivot puts the name just above the head point.
            rt.pivot = new Vector2(0.5f, 0f);

            var tmp = text.AddComponent<TextMeshProUGUI>();
            var font = CoopUi.GameFont;
            if (font != null) tmp.font = font;
            tmp.fontSize = NameSize;
            tmp.fontStyle = FontStyles.Bold;
            tmp.alignment = TextAlignmentOptions.Bottom;
            tmp.enableWordWrapping = false;
            tmp.richText = false;
            tmp.raycastTarget = false;
            tmp.color = GhostOverhead.ColorFor(slot);
            try
            {
                tmp.outlineWidth = 0.3f;
                tmp.outlineColor = new Color32(0, 0, 0, 255);
            }
            catch { }

            s.Tag = rt;
            s.Name = tmp;
        }

        private static void Remove(byte slot)
        {
            if (!Stands.TryGetValue(slot, out var s)) return;
            Stands.Remove(slot);
            // The tag's whole GameObject is destroyed, not just its RectTransform.
            if (s.Model != null) UnityEngine.Object.Destroy(s.Model);
            if (s.Tag != null) UnityEngine.Object.Destroy(s.Tag.gameObject);
        }

        private static void ClearAll()
        {
            // Iterates over a copy, since Remove changes Stands.
            foreach (byte s in Stands.Keys.ToList()) Remove(s);
        }
    }
}
