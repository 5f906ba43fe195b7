using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SoulstoneCoop
{
    /// <summary>
    /// Level-up cards in co-op: each card's face is tinted toward the colour of the player who picks, and the
    /// card shows his P1..P4 diamond at its top edge. The tint always starts from the game's own colour of the
    /// face, so turns don't add up, and with one player the cards are left as the game made them.
    /// </summary>
    internal static class CoopCardColors
    {
        // How far a card's face goes toward the player's colour.
        private const float Tint = 0.35f;

        // The game's colour of each card face and the colour put on it here, by the face's pointer.
        private static readonly Dictionary<nint, (Color Game, Color Set)> _faces = new Dictionary<nint, (Color, Color)>();
        // Each card's diamond and the slot it shows, by the card's pointer.
        private static readonly Dictionary<nint, (RectTransform Badge, int Slot)> _badges = new Dictionary<nint, (RectTransform, int)>();
        private static int _loggedSlot = -1;

        private static void Info(string msg) => Plugin.Log.LogInfo($"[Cards] {msg}");

        /// <summary>Once the game has set the cards up: tinted and marked for the player whose pick it is.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(LevelUpPanelManager), nameof(LevelUpPanelManager.SetupPopup))]
        private static void AfterSetup(LevelUpPanelManager __instance)
        {
            try
            {
                var cards = __instance.Items;
                if (cards == null) return;
                bool on = Plugin.PlayerCardColors.Value && GameManagerUtil.PlayerEntities.Count >= 2;
                // The picker is the player whose turn it is, else the one the panel is for (P1 when
                // he isn't found).
                int slot = CoopLevelUp.TurnSlot >= 0 ? CoopLevelUp.TurnSlot : Math.Max(0, CoopPlayers.SlotOf(__instance.PlayerEntity));
                for (int i = 0; i < cards.Count; i++)
                    if (cards[i] != null) Paint(cards[i], on ? slot : -1);
                // Logged when the picker changes, not on every reroll.
                if (on && slot != _loggedSlot)
                {
                    _loggedSlot = slot;
                    Info($"level-up cards in P{slot + 1}'s color ({cards.Count} card(s)).");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Cards] {e.Message}"); }
        }

        /// <summary>One card for a slot, or back to the game's look for -1.</summary>
        private static void Paint(LevelUpPanelItem card, int slot)
        {
            var face = card.Button != null ? card.Button.targetGraphic : null;
            if (face != null)
            {
                // A colour other than the one set here last is the game's own new one.
                if (!_faces.TryGetValue(face.Pointer, out var was) || face.color != was.Set)
                    was.Game = face.color;
                Color c = slot < 0 ? was.Game : Color.Lerp(was.Game, CoopPlayers.ColorOf(slot), Tint);
                c.a = was.Game.a;                                // the alpha stays the game's
                face.color = c;
                _faces[face.Pointer] = (was.Game, c);
            }

            // A diamond of another player (or any, with one player) goes; the picker's is made once.
            _badges.TryGetValue(card.Pointer, out var badge);
            if (badge.Badge != null && badge.Slot != slot)
            {
                UnityEngine.Object.Destroy(badge.Badge.gameObject);
                badge.Badge = null;
            }
            if (slot < 0)
            {
                _badges.Remove(card.Pointer);
                return;
            }
            if (badge.Badge != null) return;
            var rt = CoopBottomBars.Badge(card.transform, slot, "CoopCardBadge_P" + (slot + 1));
            // Centred on the card's top edge.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.anchoredPosition = Vector2.zero;
            _badges[card.Pointer] = (rt, slot);
        }
    }
}
