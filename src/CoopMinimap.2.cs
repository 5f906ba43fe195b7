using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SoulstoneCoop;

/// <summary>
/// Gives the extra players a marker on the minimap. Player 1 keeps the icon the game made for
/// it, and every other player gets a player icon requested from the game. Each icon is tinted
/// in that player's colour.
/// It also centres the opened big map on Player 1 and puts the minimap back in its corner when a
/// co-op match starts.
/// </summary>
internal static partial class CoopMinimap
{
    // The dictionary is keyed on the object's address. It is a plain number here, so no
    // managed wrapper has to be hashed every tick, and no reference to the object is held.
    /// <summary>Minimap icon ids per player object. They are stored because icons take a couple of ticks to show.</summary>
    private static readonly Dictionary<IntPtr, int> _iconIds = new();
    /// <summary>Icons whose tint has already been logged.</summary>
    private static readonly HashSet<int> _tinted = new();

    private static readonly Color[] Colors = CoopPlayers.Colors;
    private static float _nextCheck;
    private static bool _failed;
    private static readonly List<Item> _items = new();

    // --- big map: centring on P1 ---
    private static float _bigA;   // anchoredPosition.x = 0.5 * A * localScale.x
    private static float _bigB;   // ... and .y = 0.5 * B * localScale.y
    private static bool _loggedBig;

    // --- one message per icon per 10 seconds (a waiting picture mustn't flood the log) ---
    private static readonly Dictionary<int, float> _nextMiss = new();

    private readonly struct Item(int id, MinimapIconType type, IntPtr follow, IntPtr refs)
    {
        internal readonly int Id = id;
        internal readonly MinimapIconType Type = type;
        internal readonly IntPtr Follow = follow;
        internal readonly IntPtr References = refs;
    }

    [HarmonyPatch(typeof(GameLoop), nameof(GameLoop.LateUpdate))]
    [HarmonyPostfix]
    private static void Tick()
    {
        if (!Plugin.MinimapIcons.Value || _failed) return;
        try
        {
            // Outside a match the stored ids belong to icons that no longer exist, so they are
            // dropped before the next match.
            if (!CoopInput.InMatch())
            {
                _iconIds.Clear();  // Main menu: the previous match's icons are gone by now
                _tinted.Clear();
                return;
            }

            // Once a second.
            if (Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 1f;

            Il2CppSystem.Collections.Generic.List<Entity> players = GameManagerUtil.PlayerEntities;
            // With one player there is nothing to add; P1 keeps the game's untouched icon.
            if (players.Count < 2) return;

            for (int i = 0; i < players.Count; i++)
            {
                Entity player = players[i];
                if (player == null) continue;

                if (!_iconIds.TryGetValue(player.Pointer, out int id))
                {
                    // i == 0 is P1: it uses the icon the game made for it.
                    if (i == 0)
                    {
                        id = GameIconOf(player.transform);
                        if (id < 0)
                        {
                            Miss(-1, "P1's own icon not found");
                            continue;
                        }
                    }
                    else
                        id = MinimapManager.RequestIcon(MinimapIconType.PLAYER,
                                                        player.transform,
                                                        player.transform.position);
                    // The id is stored even before the icon is drawn, so a later tick never
                    // requests a second icon for the same player.
                    _iconIds[player.Pointer] = id;
                }

                // The full log is written only until the icon is tinted once; after that it is
                // retinted every second quietly, since the game may reset its colour.
                if (TryTint(id, Colors[i % Colors.Length], log: !_tinted.Contains(id)))
                    _tinted.Add(id);
            }
        }
        catch (Exception ex)
        {
            // After one exception the tick stays off for the rest of the session so a repeating
            // error cannot flood the log every frame.
            _failed = true;
            Plugin.Log.LogError("[Minimap] error, extra icons disabled: " + ex);
        }
    }

    /// <summary>
    /// While the big map is open, this centres it on Player 1. It works out the holder's scale
    /// factors from where the game put it and then sets the holder's position from them.
    /// </summary>
    [HarmonyPatch(typeof(MinimapManager), nameof(MinimapManager.OnUpdate))]
    [HarmonyPostfix]
    private static void CentreBigMap()
    {
        try
        {
            if (!CoopPlayers.CoopEnabled || CoopPlayers.Extras.Count == 0 || !CoopInput.InMatch()) return;
            MinimapPanelReferences panel = MinimapManager._activeMinimap;
            if (panel == null || panel.MinimapImage == null || panel.CenterHolder == null) return;

            Image image = panel.MinimapImage;
            // Only when the big map is open, i.e. the image sits in the active centre holder.
            // Otherwise the measures are reset.
            if (!panel.CenterHolder.gameObject.activeInHierarchy
                || !image.transform.IsChildOf(panel.CenterHolder)) { _bigA = _bigB = 0; return; }

            Entity player1 = GameManagerUtil.PlayerEntity;
            if (player1 == null) return;

            RectTransform holder = panel.CenterHolder;
            Vector3 min = MinimapManager._minWorldPosition;
            Vector3 max = MinimapManager._maxWorldPosition;
            Vector3 p1 = player1.transform.position;
            // P1's place as a fraction of the world bounds: 0 at the minimum, 1 at the maximum;
            // the 0.01 floor keeps a flat or inverted range from dividing by zero.
            float ax = (p1.x - min.x) / Math.Max(0.01f, max.x - min.x);
            // The map is drawn from above, so the world z axis is the map's vertical axis.
            float ay = (p1.z - min.z) / Math.Max(0.01f, max.z - min.z);
            Vector3 scale = holder.localScale;

            // The measures are taken once, from the position the game gave the holder.
            Vector2 pos = holder.anchoredPosition;
            // The game places the holder at 0.5·A·scale before this postfix runs, so A = pos.x /
            // ((1 − ax)·scale.x); for example pos.x 300, ax 0.25, scale 2 gives A 200. It is
            // skipped when P1 stands within 0.1 of the far edge, where the divisor nears zero, and
            // waits for a later frame.
            if (_bigA == 0f && Math.Abs(1f - ax) > .1f && Math.Abs(scale.x) > 0.0001f)
                _bigA = pos.x / ((1f - ax) * scale.x);
            if (_bigB == 0f && Math.Abs(1f - ay) > .1f && Math.Abs(scale.y) > 0.0001f)
                _bigB = pos.y / ((1f - ay) * scale.y);
            // Until both measures are known the game's own placement is left alone; zero doubles
            // as "not yet measured", so a real measure of exactly zero would be taken again each
            // frame.
            if (_bigA == 0f || _bigB == 0f) return;

            // With both measures known this is the game's placement for a player at 0.5, the
            // middle of the world bounds; for example A 200 and scale 2 gives x 200.
            holder.anchoredPosition = new Vector2(0.5f * _bigA * scale.x, 0.5f * _bigB * scale.y);

            if (_loggedBig) return;
            _loggedBig = true;
            Plugin.Log.LogInfo(
                $"[Minimap] big map centred on the map (A {_bigA:0}, B {_bigB:0}; image {holder.rect.width:0}x{holder.rect.height:0}; P1 at {ax:0.00},{ay:0.00}).");
        }
        catch (Exception ex)
        {
            // One message per session is enough here; the centring keeps being retried each
            // update.
            if (_loggedBig) return;
            _loggedBig = true;
            Plugin.Log.LogWarning("[Minimap] big map: " + ex.Message);
        }
    }

    /// <summary>A co-op match starts with the minimap in its corner, not on the big map.</summary>
    [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.StartMatch))]
    [HarmonyPostfix]
    private static void CornerAtStart()
    {
        try
        {
            if (!CoopPlayers.CoopEnabled || CoopPlayers.Count < 2) return;
            GamePreferences prefs = Global.GamePreferences;
            if (prefs is null || prefs.MinimapScreenPosition != MinimapScreenPosition.BigMap) return;
            // Only the preference is changed; the game's own call then moves the shown minimap,
            // and is skipped when no minimap exists yet.
            prefs.MinimapScreenPosition = MinimapScreenPosition.Corner;
            if (MinimapManager._activeMinimap != null)
                MinimapManager.ShowOnPreferedPosition();
            Plugin.Log.LogInfo("[Minimap] match starts with the minimap in its corner (it was on the big map).");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[Minimap] corner at start: " + ex.Message);
        }
    }

    private static int GameIconOf(Transform t)
    {
        int any = -1;
        foreach (Item item in Items())
        {
            // Icons already claimed by any player are skipped, so two players never share one icon
            // id.
            if (item.Type != MinimapIconType.PLAYER || _iconIds.ContainsValue(item.Id)) continue;
            // An icon that follows this very transform beats any free player icon found earlier or
            // later.
            if (item.Follow == t.Pointer) return item.Id;  // the right one, even if another is left free already
            any = item.Id;
        }
        // With no exact follower, the last free player icon is used as a guess; -1 when there is
        // none.
        return any;
    }

    private static bool TryTint(int id, Color color, bool log)
    {
        List<Item> items = Items();
        foreach (Item item in items)
        {
            if (item.Id != id) continue;
            // The item exists but its view is not created yet; the next second's tick retries.
            if (item.References == IntPtr.Zero) { Miss(id, $"item found (type {item.Type}) but no picture yet"); return false; }

            var refs = new MinimapItemReferences(item.References);
            RectTransform rt = refs.RectTransform;
            if (rt == null) { Miss(id, "no picture yet"); return false; }

            int n = 0;
            List<string> changed = log ? new() : null;
            foreach (Graphic graphic in rt.GetComponentsInChildren<Graphic>(includeInactive: true))
            {
                // Only the colour is replaced, so faded or hidden parts of the icon stay as the
                // asset made them.
                Color c = new(color.r, color.g, color.b, graphic.color.a);  // the alpha stays the asset's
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

    private static void Miss(int id, string why)
    {
        // Each icon id has its own 10-second window; the id -1 is shared by the missing P1 icon.
        if (_nextMiss.TryGetValue(id, out float next) && Time.unscaledTime < next) return;  // first one always passes
        _nextMiss[id] = Time.unscaledTime + 10f;
        Plugin.Log.LogInfo($"[Minimap] icon {id} not tinted: {why}.");
    }
}
