/*
 * Draws a dark veil, a coloured border and a P-number tag over each hero in the selection panel
 * that CoopSetup.TakenHeroes maps to a slot, and hides them when the hero is freed. Tick polls
 * every 0.2 s of unscaled time, finds the panel, and calls Show or Hide for each active list item.
 * Build creates each overlay once per item, and it is cached by the item's native pointer. The
 * icon colour seen at build time is cached with it so the tint can be undone.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoulstoneCoop
{
    /// <summary>
    /// Marks the heroes already taken by other players on the hero selection screen.
    /// </summary>
    internal static partial class CoopHeroMarks
    {
        /// <summary>
        /// Thickness of each border edge, in UI units.
        /// </summary>
        private const float Border = 4f;
        private static float _next;
        private static CharacterScreenPanel _panel;
        private static bool _loggedItems;

        /// <summary>
        /// Keyed by native pointer. Entries stay after Hide, so a hero taken again reuses its
        /// overlay.
        /// </summary>
        private static readonly Dictionary<nint, Mark> _marks = new Dictionary<nint, Mark>();

        internal static void Tick()
        {
            if (Time.unscaledTime < _next)
                return;
            _next = Time.unscaledTime + 0.2f;
            try
            {
                Dictionary<CharactersType, int> taken = CoopSetup.TakenHeroes;
                // With no taken heroes and no overlays built there is nothing to show or hide. If
                // overlays exist, the pass still runs so they get hidden.
                if (taken == null && _marks.Count == 0)
                    return;
                // The panel is cached and searched for again only when it is unset or its native
                // object is gone.
                if (_panel == null || _panel.WasCollected)
                    _panel = UnityEngine.Object.FindObjectOfType<CharacterScreenPanel>();
                if (_panel == null || !_panel.gameObject.activeInHierarchy)
                    return;

                // Only active items are returned, so hidden heroes keep whatever state their
                // overlay had.
                var items = _panel.GetComponentsInChildren<CharacterScreenListItem>(false);
                if (!_loggedItems)
                {
                    _loggedItems = true;
                    Plugin.Log.LogInfo($"[Setup] hero screen: {items.Length} hero items found.");
                }
                for (int i = 0; i < items.Length; i++)
                {
                    CharacterScreenListItem item = items[i];
                    if (item == null)
                        continue;
                    if (taken != null && taken.TryGetValue(item.CharacterId, out int slot))
                        Show(item, slot);
                    else
                        Hide(item);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Setup] hero marks: " + ex.Message);
                // After an error the next pass waits five seconds instead of 0.2, so a repeating
                // failure is logged less often.
                _next = Time.unscaledTime + 5f;
            }
        }

        private static void Show(CharacterScreenListItem item, int slot)
        {
            // A mark is built the first time its item is taken, and again when Unity has destroyed
            // the old one with the screen.
            if (!_marks.TryGetValue(item.Pointer, out Mark mark) || mark.Root == null || mark.Root.WasCollected)
            {
                mark = Build(item);
                _marks[item.Pointer] = mark;
            }
            // The edges, the tag and the icon take the colour of the slot holding the hero; the
            // icon is tinted from its saved colour, so showing again never tints it twice.
            Color color = CoopPlayers.ColorOf(slot);
            foreach (Image edge in mark.Edges)
                edge.color = color;
            // Slots are shown one-based, so slot 0 reads P1.
            mark.Tag.text = $"P{slot + 1}";
            mark.Tag.color = color;
            // This is a halfway blend: a white icon for a red slot becomes (1, 0.5, 0.5).
            if (item.CharacterIcon != null)
                item.CharacterIcon.color = Color.Lerp(mark.IconColor, color, 0.5f);
            // Logs only when the overlay turns on, not on every pass.
            if (!mark.Root.activeSelf)
            {
                mark.Root.SetActive(true);
                Plugin.Log.LogInfo($"[Setup] hero screen: {item.CharacterId} marked as taken by P{slot + 1}.");
            }
        }

        private static void Hide(CharacterScreenListItem item)
        {
            if (!_marks.TryGetValue(item.Pointer, out Mark mark))
                return;
            // An overlay that is already hidden or destroyed is left alone, so the icon is
            // restored once per hide.
            if (mark.Root != null && !mark.Root.WasCollected && mark.Root.activeSelf)
            {
                mark.Root.SetActive(false);
                // The icon gets back the colour it had before the mark tinted it.
                if (item.CharacterIcon != null)
                    item.CharacterIcon.color = mark.IconColor;
                Plugin.Log.LogInfo($"[Setup] hero screen: {item.CharacterId} mark removed.");
            }
        }

        private static Mark Build(CharacterScreenListItem item)
        {
            var mark = new Mark
            {
                IconColor = item.CharacterIcon != null ? item.CharacterIcon.color : Color.white
            };
            // The overlay sits on the button when there is one, so it covers the button's area.
            Transform parent = item.CharacterButton != null
                ? item.CharacterButton.transform
                : item.transform;
            RectTransform root = new GameObject("CoopTaken").AddComponent<RectTransform>();

            // Each edge is anchored along one side of root. On the axis where both anchors match,
            // the pivot sits on that side and sizeDelta gives the thickness. On the stretched
            // axis, a zero sizeDelta fills the full length. For the left edge, min (0,0) and max
            // (0,1) give pivot (0, 0.5), a width of 4 and the full height.
            void Edge(Vector2 min, Vector2 max, Vector2 size)
            {
                Image edge = new GameObject("Edge").AddComponent<Image>();
                // Clicks pass through the overlay to the hero button.
                edge.raycastTarget = false;
                RectTransform rect = edge.rectTransform;
                rect.SetParent(root, false);
                rect.anchorMin = min;
                rect.anchorMax = max;
                rect.pivot = new Vector2(min.x == max.x ? min.x : 0.5f, min.y == max.y ? min.y : 0.5f);
                rect.anchoredPosition = Vector2.zero;
                rect.sizeDelta = size;
                mark.Edges.Add(edge);
            }

            // Zero offsets with anchors from 0 to 1 stretch root exactly over the parent, and
            // moving it to the last sibling draws it above the item's other children.
            root.SetParent(parent, false);
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;
            root.SetAsLastSibling();
            mark.Root = root.gameObject;
            // Built hidden: Show turns it on and logs it.
            mark.Root.SetActive(false);

            Image veil = new GameObject("Veil").AddComponent<Image>();
            veil.raycastTarget = false;
            // Black at 60% opacity dims the hero behind it.
            veil.color = new Color(0f, 0f, 0f, 0.6f);
            RectTransform veilRect = veil.rectTransform;
            veilRect.SetParent(root, false);
            veilRect.anchorMin = Vector2.zero;
            veilRect.anchorMax = Vector2.one;
            veilRect.offsetMin = Vector2.zero;
            veilRect.offsetMax = Vector2.zero;

            Edge(new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(Border, 0f));
            Edge(new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(Border, 0f));
            Edge(new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, Border));
            Edge(new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, Border));

            TextMeshProUGUI tag = new GameObject("Tag").AddComponent<TextMeshProUGUI>();
            tag.raycastTarget = false;
            RectTransform tagRect = tag.rectTransform;
            tagRect.SetParent(root, false);
            Vector2 topLeft = new Vector2(0f, 1f);
            tagRect.pivot = topLeft;
            tagRect.anchorMin = topLeft;
            tagRect.anchorMax = topLeft;
            // Pinned to the top-left corner, 6 units in and 4 down, with room for a short tag.
            tagRect.anchoredPosition = new Vector2(6f, -4f);
            tagRect.sizeDelta = new Vector2(60f, 30f);
            tag.fontSize = 22f;
            tag.fontStyle = FontStyles.Bold;
            tag.alignment = TextAlignmentOptions.TopLeft;
            tag.enableWordWrapping = false;
            Loc.ApplyGameFont(tag, default(FontType));
            // The black outline keeps the coloured tag readable over the veil.
            tag.outlineWidth = 0.25f;
            tag.outlineColor = new Color32(0, 0, 0, 255);
            mark.Tag = tag;
            return mark;
        }

        /// <summary>
        /// One overlay per item: the root to toggle, the tag and edges to recolour, and the icon's
        /// original colour.
        /// </summary>
        private sealed class Mark
        {
            internal GameObject Root;
            internal TextMeshProUGUI Tag;
            internal Color IconColor;
            internal readonly List<Image> Edges = new List<Image>();
        }
    }
}
