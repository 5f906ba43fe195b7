using System;
using System.Collections.Generic;
using ECM2.Characters;
using UnityEngine;

namespace SoulstoneCoop;

/// <summary>
/// Gives each co-op player their own dash indicator on their healthbar.
/// Each player gets a world-space row parented to their healthbar hull and sorted
/// just above it.
/// </summary>
internal static class CoopDashPips
{
    private sealed class Row
    {
        public nint Item;                       // WorldSpaceOverheadHealthBarItemReferences (native)
        public nint Follow;                     // player transform (native)
        public RectTransform Root;
        public ModifiedCharacter Character;     // set once the player exists
        public readonly List<DashChargeItem> Pips = new();
    }

    private static readonly Dictionary<int, Row> _rows = new();

    private const float FadeSpeed = 4f;
    private const float Units = 100f;

    private static bool _loggedSize;

    /// <summary>Creates a world-space dash row for one co-op player.</summary>
    private static Row Build(WorldSpaceOverheadHealthBarItemReferences item, int slot, Entity player)
    {
        var hull = item.SpriteRenderer;
        // Without a sprite there is nothing to size against, so no row is built or registered.
        if (hull == null || hull.sprite == null) return null;

        // World sprite height, used to scale the row and place it just past the hull's right edge
        var bb = hull.sprite.bounds;
        // Despite the name, this is the full sprite height, clamped so a zero-height sprite still
        // gives a nonzero scale.
        float halfH = Math.Max(0.01f, bb.size.y);

        var go = new GameObject($"CoopDashRow_P{slot + 1}") { layer = hull.gameObject.layer };
        var rect = go.AddComponent<RectTransform>();
        // Passing false keeps local values, so the position and scale set below are relative to
        // the hull.
        rect.SetParent(hull.transform, false);

        // Own canvas sorted just above the hull so pips read in front of the bar
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.overrideSorting = true;
        canvas.sortingLayerID = hull.sortingLayerID;
        canvas.sortingOrder = hull.sortingOrder + 1;

        rect.pivot = new Vector2(0f, 0.5f);
        rect.sizeDelta = new Vector2(800f, Units);
        // Maps the 100-unit canvas height onto the sprite height; a 0.5-high sprite gives scale
        // 0.005, so the 800x100 row is 4 x 0.5 world units.
        rect.localScale = Vector3.one * (halfH / Units);
        // The left-middle pivot makes the row grow rightward from a gap of 0.3 sprite heights past
        // the hull's edge, centred vertically on it.
        rect.localPosition = new Vector3(bb.max.x + halfH * 0.3f, bb.center.y, 0f);
        rect.localRotation = Quaternion.identity;

        if (!_loggedSize)
        {
            _loggedSize = true;
        }

        var row = new Row
        {
            Item = item.Pointer,
            Follow = ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)player.transform).Pointer,
            Root = rect
        };
        _rows[slot] = row;
        return row;
    }
    private static void SetLayer(GameObject go, int layer)
    {
        go.layer = layer;
        for (int i = 0; i < go.transform.childCount; i++)
            SetLayer(go.transform.GetChild(i).gameObject, layer);
    }

    private static void Remove(int slot)
    {
        if (!_rows.TryGetValue(slot, out var row)) return;
        // Any exception from Destroy is swallowed so the slot is still dropped from the
        // dictionary.
        try { if (row.Root != null) UnityEngine.Object.Destroy(row.Root.gameObject); } catch { }
        _rows.Remove(slot);
    }

    internal static void Clear()
    {
        // Copies the keys first, since Remove changes the dictionary during the loop.
        foreach (var k in new List<int>(_rows.Keys)) Remove(k);
    }

    internal static void HideGamePanel()
    {
        var cg = GameManagerUtil.GameplayUIManager?.GameplayPanel?.DashChargePanel?.CanvasGroup;
        // Writes only when the alpha is not already zero, so repeated calls leave it untouched.
        if (cg != null && cg.alpha != 0f) cg.alpha = 0f;
    }
}
