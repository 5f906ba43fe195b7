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
    // A spent charge's pip stays faintly shown, so the row keeps its length.
    private const float SpentAlpha = 0.25f;

    /// <summary>
    /// Keeps one player's dash row on their bar: one pip per dash charge the hero can hold,
    /// each fading toward full while its charge is ready and toward dim once it is spent.
    /// </summary>
    internal static void Update(WorldSpaceOverheadHealthBarItemReferences item, int slot, Entity player)
    {
        if (item == null || player == null) return;
        nint follow = player.transform.Pointer;
        // A pooled bar can be handed to another entity, and a slot can pass to another player
        // when someone leaves, so a row that no longer matches its bar and player is built again.
        if (_rows.TryGetValue(slot, out var row)
            && (row.Item != item.Pointer || row.Follow != follow || row.Root == null))
        {
            Remove(slot);
            row = null;
        }
        row ??= Build(item, slot, player);
        if (row == null) return;
        if (row.Character == null) row.Character = player._character;
        if (row.Character == null) return;

        int max = Math.Max(0, row.Character.MaxDashCharges);
        if (row.Pips.Count != max)
        {
            Fill(row, max);
            Plugin.Log.LogInfo($"[Dash] P{slot + 1}: {row.Pips.Count} dash pip(s) on the bar.");
        }

        int ready = Math.Clamp(row.Character.CurrentDashCharges, 0, row.Pips.Count);
        // Unscaled, like the rest of the HUD, so the pips settle while the game is paused too.
        float step = FadeSpeed * Time.unscaledDeltaTime;
        for (int i = 0; i < row.Pips.Count; i++)
        {
            var pip = row.Pips[i];
            if (pip == null) continue;
            var group = pip.GetComponent<CanvasGroup>();
            if (group == null) continue;
            group.alpha = Mathf.MoveTowards(group.alpha, i < ready ? 1f : SpentAlpha, step);
        }
    }

    /// <summary>
    /// Grows or cuts the row to count pips. New pips are copies of the game's own dash pip,
    /// set side by side one row-height apart and moved onto the row's layer.
    /// </summary>
    private static void Fill(Row row, int count)
    {
        while (row.Pips.Count > count)
        {
            var last = row.Pips[row.Pips.Count - 1];
            if (last != null) UnityEngine.Object.Destroy(last.gameObject);
            row.Pips.RemoveAt(row.Pips.Count - 1);
        }
        var template = GameManagerUtil.GameplayUIManager?.GameplayPanel?.DashChargePanel?
            .GetComponentInChildren<DashChargeItem>(true);
        // Without the game's pip there is nothing to copy; the row stays short and is filled on a
        // later frame.
        if (template == null) return;
        while (row.Pips.Count < count)
        {
            int i = row.Pips.Count;
            var go = UnityEngine.Object.Instantiate(template.gameObject, row.Root, false);
            go.name = $"CoopDashPip_{i + 1}";
            go.SetActive(true);
            var rect = go.GetComponent<RectTransform>();
            if (rect != null)
            {
                // Square pips as tall as the row, left to right from its pivot, a fifth of a pip
                // apart.
                rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
                rect.pivot = new Vector2(0f, 0.5f);
                rect.sizeDelta = new Vector2(Units, Units);
                rect.anchoredPosition = new Vector2(i * Units * 1.2f, 0f);
                rect.localScale = Vector3.one;
                rect.localRotation = Quaternion.identity;
            }
            // A new pip starts invisible and fades in.
            var group = go.GetComponent<CanvasGroup>() ?? go.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            // The world UI camera draws only the hull's layer; the copy comes from the screen HUD.
            SetLayer(go, row.Root.gameObject.layer);
            row.Pips.Add(go.GetComponent<DashChargeItem>());
        }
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
