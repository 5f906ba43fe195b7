using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SoulstoneCoop
{
    /// <summary>
    /// Marks every player of a co-op match on the minimap. Each player gets an extra
    /// enemy-type icon that follows his entity, tinted in his colour. The game's own icon
    /// of P1 is found among the enemy-type icons that are not ours, and its graphics are
    /// kept disabled.
    ///
    /// With two or more players the map starts the match in its corner rather than on the
    /// big screen. The big map is centred on the player.
    ///
    /// Tinted pictures are coloured copies of the game's sprites, kept by sprite and colour.
    /// Everything is logged. If anything goes wrong, the extra icons are switched off.
    /// </summary>
    internal static partial class CoopMinimap
    {
        private static float _nextCheck;
        private static bool _failed;
        private static int _scene;
        private static int _gameTries;
        private static float _nextState;
        /// <summary>The big map's offset per unit of scale, measured per axis; 0 until measured.</summary>
        private static float _bigA, _bigB;
        private static bool _loggedBig;

        /// <summary>Our extra icon of each player, by the player entity's pointer.</summary>
        private static readonly System.Collections.Generic.Dictionary<nint, int> _iconIds = new System.Collections.Generic.Dictionary<nint, int>();
        /// <summary>
        /// Ids of icons already tinted, so that each one is coloured only once per room.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> _tinted = new System.Collections.Generic.HashSet<int>();
        /// <summary>The id of the game's own icon of P1, or -1.</summary>
        private static int _gameIcon = -1;
        /// <summary>The graphics of the game's icon of P1, kept disabled.</summary>
        private static readonly System.Collections.Generic.List<Graphic> _hidden = new System.Collections.Generic.List<Graphic>();
        /// <summary>The coloured copies of the icons' pictures, by the picture's pointer and the colour.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, Sprite> _baked = new System.Collections.Generic.Dictionary<string, Sprite>();
        private static readonly System.Collections.Generic.Dictionary<nint, (Sprite sprite, string key)> _bakedOf = new System.Collections.Generic.Dictionary<nint, (Sprite, string)>();
        private static bool _loggedNeutral;

        private readonly struct Item
        {
            internal readonly int Id;
            internal readonly MinimapIconType Type;
            internal readonly nint Follow;
            internal readonly nint References;

            internal Item(int id, MinimapIconType type, nint follow, nint refs)
            { Id = id; Type = type; Follow = follow; References = refs; }
        }

        private static readonly System.Collections.Generic.List<Item> _items = new System.Collections.Generic.List<Item>();
        private static readonly System.Collections.Generic.Dictionary<int, float> _nextMiss = new System.Collections.Generic.Dictionary<int, float>();

        /// <summary>
        /// The MinimapManager's icon entries as they are now, read into _items: id, type, the
        /// pointer of the followed transform and of the picture, Zero where there is none. The
        /// same list is refilled on every call.
        /// </summary>
        private static System.Collections.Generic.List<Item> Items()
        {
            _items.Clear();
            var list = MinimapManager._items;
            var elements = list?._elements;
            // Only the first Count entries of the backing array are in use.
            for (int i = 0; elements != null && i < list.Count && i < elements.Length; i++)
            {
                var it = elements[i];
                if (it == null) continue;
                _items.Add(new Item(it.ItemId, it.Type,
                    it.TransformToFollow != null ? it.TransformToFollow.Pointer : IntPtr.Zero,
                    it.References != null ? it.References.Pointer : IntPtr.Zero));
            }
            return _items;
        }

        /// <summary>
        /// Keeps the collected graphics of the game's icon of P1 disabled, every frame,
        /// and drops those that have been destroyed.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(GameLoop), nameof(GameLoop.LateUpdate))]
        private static void KeepGameIconOff()
        {
            // The loop walks backwards so that RemoveAt does not skip the next entry.
            for (int i = _hidden.Count - 1; i >= 0; i--)
            {
                var g = _hidden[i];
                // Unity's overloaded null check also catches graphics that have been destroyed.
                if (g == null)
                {
                    _hidden.RemoveAt(i);
                    continue;
                }
                // This runs every frame whatever the setting or _failed say, because the game may
                // enable the graphics again.
                if (g.enabled) g.enabled = false;
            }
        }

        /// <summary>
        /// Collects every graphic of the game's icon of P1, so that KeepGameIconOff keeps
        /// them disabled.
        /// </summary>
        private static void HideGameIcon()
        {
            if (_gameIcon < 0) return;
            foreach (var it in Items())
            {
                if (it.Id != _gameIcon || it.References == IntPtr.Zero) continue;
                var rt = new MinimapItemReferences(it.References).RectTransform;
                // With nothing collected, Tick calls this again on its next check.
                if (rt == null) return;
                _hidden.Clear();
                // The true argument includes inactive children, so graphics the game turns on
                // later are disabled as well.
                foreach (var g in rt.GetComponentsInChildren<Graphic>(true))
                    _hidden.Add(g);
                return;
            }
        }

        /// <summary>
        /// What the map shows of the players, in the log at most once every ten seconds:
        /// the mode, which holder is active, and for each enemy-type icon which player it
        /// follows and the state and colour of its graphics.
        /// </summary>
        private static void LogState(Il2CppSystem.Collections.Generic.List<Entity> list)
        {
            // The state is logged at most once every ten seconds of unscaled time.
            if (Time.unscaledTime < _nextState) return;
            _nextState = Time.unscaledTime + 10f;
            try
            {
                string mode = "?";
                try { mode = Global.GamePreferences.MinimapScreenPosition.ToString(); } catch { }
                var panel = MinimapManager._activeMinimap;
                string where = panel == null ? "no panel" :
                    $"corner {panel.CornerHolder != null && panel.CornerHolder.gameObject.activeInHierarchy}, " +
                    $"center {panel.CenterHolder != null && panel.CenterHolder.gameObject.activeInHierarchy}";
                var sb = new System.Text.StringBuilder($"[Minimap] state: mode {mode} ({where}); game icon {_gameIcon}, hidden {_hidden.Count}; players' icons:");
                foreach (var it in Items())
                {
                    if (it.Type != MinimapIconType.Enemy || it.References == IntPtr.Zero) continue;
                    string who = it.Follow == IntPtr.Zero ? "-" : "?";
                    for (int i = 0; i < list.Count; i++)
                        if (list[i] != null && list[i].transform.Pointer == it.Follow) who = "P" + (i + 1);
                    var rt = new MinimapItemReferences(it.References).RectTransform;
                    if (rt == null) { sb.Append($" [{it.Id} {who} no picture]"); continue; }
                    foreach (var g in rt.GetComponentsInChildren<Graphic>(true))
                        sb.Append($" [{it.Id} {who} on {g.gameObject.activeInHierarchy}/{g.enabled} {g.color.r:0.0},{g.color.g:0.0},{g.color.b:0.0}]");
                }
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[Minimap] state: " + e.Message); }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(GameLoop), nameof(GameLoop.LateUpdate))]
        private static void Tick()
        {
            if (!Plugin.MinimapIcons.Value || _failed) return;
            try
            {
                if (!CoopInput.InMatch())
                {
                    _iconIds.Clear();
                    _tinted.Clear();
                    _hidden.Clear();
                    _gameIcon = -1;
                    _gameTries = 0;
                    return;
                }
                // All the work below runs at most once per second of unscaled time.
                if (Time.unscaledTime < _nextCheck) return;
                _nextCheck = Time.unscaledTime + 1f;

                // A new room (or match) means new objects: start counting afresh.
                int scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
                if (scene != _scene)
                {
                    _scene = scene;
                    _iconIds.Clear();
                    _tinted.Clear();
                    _hidden.Clear();
                    _gameIcon = -1;
                    _gameTries = 0;
                }

                var list = GameManagerUtil.PlayerEntities;
                // With fewer than two players, nothing is added and nothing is cleared.
                if (list.Count < 2) return;
                for (int i = 0; i < list.Count; i++)
                {
                    var e = list[i];
                    if (e == null) continue;
                    if (!_iconIds.TryGetValue(e.Pointer, out int id))
                    {
                        // This must run before our own icon for P1 is requested and recorded, so
                        // the search cannot pick up our fresh icon.
                        if (i == 0) _gameIcon = GameIconOf(e.transform);
                        id = MinimapManager.RequestIcon(MinimapIconType.Enemy, e.transform, e.transform.position);
                        _iconIds[e.Pointer] = id;
                    }
                    // A tint that fails is tried again on the next check, one second later.
                    if (!_tinted.Contains(id) && TryTint(id, CoopPlayers.ColorOf(i), true))
                        _tinted.Add(id);
                }
                // The game's icon of P1, found once he is drawn: off, and kept off.
                if (_gameIcon < 0 && list[0] != null && _gameTries++ < 10) _gameIcon = GameIconOf(list[0].transform);
                // Once KeepGameIconOff has dropped all destroyed graphics, the list is empty again
                // and is collected anew.
                if (_gameIcon >= 0 && _hidden.Count == 0) HideGameIcon();
                LogState(list);
            }
            catch (System.Exception e)
            {
                // _failed is never cleared here, so after one error the extra icons stay off for
                // the rest of the session.
                _failed = true;
                Plugin.Log.LogError("[Minimap] error, extra icons disabled: " + e);
            }
        }

        /// <summary>
        /// Centres the big map on the player. The offset per unit of scale is measured once
        /// per axis from the position the game gave the map, then the map is placed as if
        /// the player stood at one half of the map's bounds.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(MinimapManager), nameof(MinimapManager.OnUpdate))]
        private static void CentreBigMap()
        {
            try
            {
                if (!CoopPlayers.CoopEnabled || CoopPlayers.Extras.Count == 0 || !CoopInput.InMatch()) return;
                var panel = MinimapManager._activeMinimap;
                if (panel == null || panel.MinimapImage == null || panel.CenterHolder == null) return;
                var map = panel.MinimapImage;
                if (!panel.CenterHolder.gameObject.activeInHierarchy ||
                    !map.transform.IsChildOf(panel.CenterHolder)) { _bigA = _bigB = 0f; return; }
                var player = GameManagerUtil.PlayerEntity;
                if (player == null) return;
                var rt = panel.CenterHolder;
                var min = MinimapManager._minWorldPosition;
                var max = MinimapManager._maxWorldPosition;
                var p = player.transform.position;
                // u and v are the player's fraction of the map's bounds. The 0.01 floor avoids
                // dividing by zero when the bounds collapse on an axis.
                float u = (p.x - min.x) / System.Math.Max(0.01f, max.x - min.x);
                float v = (p.z - min.z) / System.Math.Max(0.01f, max.z - min.z);
                var scale = rt.localScale;
                var pos = rt.anchoredPosition;
                // Measured only where the player is not at the far edge of an axis and the
                // scale is not zero.
                if (_bigA == 0f && System.Math.Abs(1f - u) > 0.1f && System.Math.Abs(scale.x) > 1e-4f)
                    _bigA = pos.x / ((1f - u) * scale.x);
                if (_bigB == 0f && System.Math.Abs(1f - v) > 0.1f && System.Math.Abs(scale.y) > 1e-4f)
                    _bigB = pos.y / ((1f - v) * scale.y);
                // Once measured, these values are not measured again while the big map stays up.
                // From then on, the position read back is the one set below, not the game's.
                if (_bigA == 0f || _bigB == 0f) return;
                rt.anchoredPosition = new Vector2((0.5f * _bigA) * scale.x, (0.5f * _bigB) * scale.y);
                if (!_loggedBig)
                {
                    _loggedBig = true;
                    Plugin.Log.LogInfo($"[Minimap] big map centred on the map (A {_bigA:0}, B {_bigB:0}; image {rt.rect.width:0}x{rt.rect.height:0}; P1 at {u:0.00},{v:0.00}).");
                }
            }
            catch (System.Exception e)
            {
                // This shares the flag with the success message, so at most one of the two lines
                // is ever logged.
                if (!_loggedBig) { _loggedBig = true; Plugin.Log.LogWarning("[Minimap] big map: " + e.Message); }
            }
        }

        /// <summary>
        /// With two or more players, a match that would start with the map on the big
        /// screen starts with it in its corner.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.StartMatch))]
        private static void CornerAtStart()
        {
            try
            {
                if (!CoopPlayers.CoopEnabled || CoopPlayers.Count < 2) return;
                var prefs = Global.GamePreferences;
                // Only the big-screen mode is changed. This writes the preference itself, so it
                // stays on the corner after the match.
                if (prefs == null || prefs.MinimapScreenPosition != MinimapScreenPosition.BigScreen) return;
                prefs.MinimapScreenPosition = MinimapScreenPosition.Corner;
                // Without an active panel, the new preference is left to take effect when the map
                // is shown.
                if (MinimapManager._activeMinimap != null) MinimapManager.ShowOnPreferedPosition();
                Plugin.Log.LogInfo("[Minimap] match starts with the minimap in its corner (it was on the big map).");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[Minimap] corner at start: " + e.Message); }
        }

        /// <summary>
        /// A copy of a sprite in the given colour. Each pixel's brightness, relative to the
        /// brightest opaque pixel, scales the colour; the alpha is kept. The copy has the
        /// sprite's full size, with the packed picture at its offset. Copies are kept by the
        /// sprite's pointer and the colour.
        /// </summary>
        private static Sprite Baked(Sprite orig, Color color, out string key)
        {
            // Two colours that round to the same hundredths share one copy, because the key keeps
            // only two decimals of each channel.
            key = $"{orig.Pointer}:{color.r:0.00}:{color.g:0.00}:{color.b:0.00}";
            // Unity's null check also matches a destroyed sprite, so a copy that was destroyed is
            // made again.
            if (_baked.TryGetValue(key, out var cached) && cached != null) return cached;

            var source = orig.texture;
            var packed = orig.textureRect;
            var full = orig.rect;
            var offset = orig.textureRectOffset;

            // The texture need not be readable: it is drawn into a render texture and read back.
            var render = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(source, render);
            // ReadPixels reads from the active render texture. The previous one is put back so
            // that later rendering is not redirected.
            var previous = RenderTexture.active;
            RenderTexture.active = render;
            var readable = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
            readable.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(render);

            int srcX = (int)packed.x, srcY = (int)packed.y;
            int picWidth = (int)packed.width, picHeight = (int)packed.height;
            var pixels = readable.GetPixels(srcX, srcY, picWidth, picHeight);
            UnityEngine.Object.Destroy(readable);

            // Starting above zero keeps the division below finite. If no pixel is more than half
            // opaque, nearly every pixel gets the full colour.
            float brightest = 0.0001f;
            for (int i = 0; i < pixels.Length; i++)
            {
                var px = pixels[i];
                if (px.a > 0.5f)
                    brightest = System.Math.Max(brightest, 0.299f * px.r + 0.587f * px.g + 0.114f * px.b);
            }

            // The copy is never smaller than the packed picture, even when the sprite's full rect
            // is.
            int width = System.Math.Max(picWidth, (int)full.width);
            int height = System.Math.Max(picHeight, (int)full.height);
            // New Color entries are all zero, so everything outside the packed picture stays fully
            // transparent.
            var colored = new Color[width * height];
            int offX = (int)offset.x, offY = (int)offset.y;
            for (int row = 0; row < picHeight; row++)
            {
                for (int col = 0; col < picWidth; col++)
                {
                    var px = pixels[row * picWidth + col];
                    // For example, with a brightest luminance of 0.8, a pixel of luminance 0.4
                    // gets level 0.5, so red (1,0,0) becomes (0.5,0,0) with the pixel's own alpha.
                    float level = System.Math.Min(1f, (0.299f * px.r + 0.587f * px.g + 0.114f * px.b) / brightest);
                    int x = col + offX, y = row + offY;
                    // Pixels that the offset pushes outside the copy are dropped.
                    if (x < 0 || x >= width || y < 0 || y >= height) continue;
                    colored[y * width + x] = new Color(level * color.r, level * color.g, level * color.b, px.a);
                }
            }

            var copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
            copy.filterMode = source.filterMode;
            copy.SetPixels(colored);
            copy.Apply();
            var sprite = Sprite.Create(copy, new Rect(0f, 0f, width, height),
                new Vector2(orig.pivot.x / width, orig.pivot.y / height), orig.pixelsPerUnit);
            _baked[key] = sprite;
            Plugin.Log.LogInfo($"[Minimap] colored copy of '{orig.name}' made: {width}x{height} (picture {picWidth}x{picHeight} at {offX},{offY}; the game's {full.width:0}x{full.height:0}), color {color.r:0.0},{color.g:0.0},{color.b:0.0}.");
            return sprite;
        }

        /// <summary>
        /// The game's own icon of a player: an enemy-type icon that is not one of ours,
        /// the one following the given transform if there is one, else the last such icon;
        /// -1 if none.
        /// </summary>
        private static int GameIconOf(Transform t)
        {
            int found = -1;
            foreach (var it in Items())
            {
                // Our own icons are skipped, so only the game's enemy-type icons are left.
                if (it.Type != MinimapIconType.Enemy || _iconIds.ContainsValue(it.Id)) continue;
                // An icon that follows the given transform wins over one that was merely found
                // earlier in the list.
                if (it.Follow == t.Pointer) return it.Id;
                found = it.Id;
            }
            return found;
        }

        private static bool TryTint(int id, Color color, bool log)
        {
            System.Collections.Generic.List<Item> items = Items();
            foreach (Item item in items)
            {
                if (item.Id != id) continue;
                // The item exists but its view is not created yet; the next second's tick retries.
                if (item.References == IntPtr.Zero) { Miss(id, $"item found (type {item.Type}) but no picture yet"); return false; }

                var refs = new MinimapItemReferences(item.References);
                RectTransform rt = refs.RectTransform;
                if (rt == null) { Miss(id, "no picture yet"); return false; }

                int n = 0;
                System.Collections.Generic.List<string> changed = log ? new() : null;
                foreach (Graphic graphic in rt.GetComponentsInChildren<Graphic>(includeInactive: true))
                {
                    // A picture with a sprite shows the sprite's coloured copy, drawn in white; the
                    // game's sprite is kept, so a copy is never made of a copy.
                    var tint = color;
                    var image = graphic.TryCast<Image>();
                    if (image != null && image.sprite != null)
                    {
                        var orig = _bakedOf.TryGetValue(image.Pointer, out var was) && _baked.TryGetValue(was.key, out var mine) && image.sprite == mine
                            ? was.sprite : image.sprite;
                        image.sprite = Baked(orig, color, out string key);
                        _bakedOf[image.Pointer] = (orig, key);
                        tint = Color.white;
                        if (!_loggedNeutral) { _loggedNeutral = true; Plugin.Log.LogInfo("[Minimap] pictures with a sprite show its colored copy, drawn in white."); }
                    }
                    // Only the colour is replaced, so faded or hidden parts of the icon stay as the
                    // asset made them.
                    Color c = new(tint.r, tint.g, tint.b, graphic.color.a);  // the alpha stays the asset's
                    if (graphic.color != c) graphic.color = c;
                    n++;
                    changed?.Add($"'{graphic.name}' {graphic.GetIl2CppType().Name}{(graphic.gameObject.activeInHierarchy ? "" : " (off)")}");
                }
                if (log) Plugin.Log.LogInfo($"[Minimap] icon {id} tinted: {n} picture(s) {string.Join(", ", changed!)}.");
                // Success needs at least one graphic; an icon with none is retried each tick.
                return n > 0;
            }
            Miss(id, $"not among the {items.Count} minimap items");
            return false;
        }

        /// <summary>Logs that an icon was not tinted, at most once every ten seconds per icon.</summary>
        private static void Miss(int id, string why)
        {
            // The entries in _nextMiss are never removed, so each icon id keeps its ten-second
            // window.
            if (_nextMiss.TryGetValue(id, out float next) && Time.unscaledTime < next) return;
            _nextMiss[id] = Time.unscaledTime + 10f;
            Plugin.Log.LogInfo($"[Minimap] icon {id} not tinted: {why}.");
        }
    }
}
