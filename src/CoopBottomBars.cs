using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SoulstoneCoop
{
    // Co-op bottom bars: one health bar + one skill bar per player, side by side, UI-scale invariant.
    internal static partial class CoopBottomBars
    {
        private sealed class Card
        {
            public RectTransform Health, Skills, Tag;             // the original's instances
            public RectTransform HealthFill, HealthGreen;         // inside Health
            public TMPro.TextMeshProUGUI HealthValue;
            public Color Color;
            public bool LoggedOverflow;
            public int Max = 6;                                   // slots this bar was built with (6 + rune slots)
            public readonly List<SkillBarItemReferencesSurvivors> Items = new(); // the bar's slot instances
        }

        private sealed class Pieces
        {
            public float Center;
            public readonly List<(RectTransform rt, Vector2 pos, Vector3 scale)> List = new();
        }

        private static GameplayPanelManager _gpm;
        private static Transform _bottom;
        private static RectTransform _healthSrc, _skillsSrc, _dash, _deathGuard, _ascension;
        private static Vector2 _deathGuardHome;
        private static float _nextSkills, _nextBuild;
        private static bool _failed;

        // ---- layout constants ----------------------------------------------------------------
        private const float CardWidth = 610f;          // minimum card width
        private const float HealthWidth = 530f;        // full width of the health fill
        private const float Lift = 16f;                // how far the cards sit above the bottom edge
        internal static readonly Color[] Colors = CoopPlayers.Colors;
        private static float[] _widths = Array.Empty<float>(); // per-player card width: max(610, its bar)
        private static float _slotPitch = 86.09f;      // skill slot x-spacing in the bar (measured at build)
        private static float _slotPad = 5f;            // slack left in the bar after its slots
        private static int[] _builtMax = Array.Empty<int>(); // slot count each card was built with (for rebuild-on-change)
        private const float Gap = 40f;                 // between two cards
        private const float ScreenWidth = 1880f;       // target width of the card row on screen
        // Gap between the cards that holds the shared Death Guard piece.
        private const float DividerWidth = 120f;
        private static bool _loggedHealthColors;
        // Player number badge at the left end of each health bar; the bar is shortened to make room.
        private const float BadgeSlot = 74f;           // width of the badge's slot inside the bar's left edge
        private const float BadgeDiagonal = 56f;       // diagonal of the badge itself
        private static readonly List<Card> _cards = new();
        private static RectTransform _autoAim;
        private static Vector2 _autoAimHome;
        private static Vector3 _autoAimScale;
        private static float _nextPieces;
        // The Ascension panel's containers: the game builds one set per SetupUniqueSkillsUI call, so each
        // extra player gets his own set, placed on his own card.
        private static Dictionary<nint, int> _uniqueOwner = new(); // container pointer -> owner (0 = player 1)
        private static Dictionary<nint, (Vector2 pos, Vector3 scale)> _ascensionHome = new(); // pointer -> original's home
        private static readonly Dictionary<nint, Pieces> _pieces = new(); // container pointer -> its laid-out pieces
        private static bool _uniqueDone;
        private static readonly HashSet<nint> _panelAsked = new(); // copies PanelFor has seen
        private static float _nextRunes;
        private static RectTransform _sideButtons;            // Collected-Resources-Holder: Inventory and Powers
        private static Vector2 _sideButtonsHome;
        private static bool _loggedSide;
        private static float _nextHudMeasure;
        private static bool _loggedHud;
        // How high (as a fraction of the screen height, measured from the bottom edge) the co-op HUD reaches,
        // so other text can be lifted clear of the bars.
        internal static float HudTop { get; private set; } = 0.14f;
        private static int _hudPieces;
        private static float _nextSide;
        private static Vector2? _sideTarget; // side buttons' anchoredPosition to re-stamp between measurements
        private static readonly List<RectTransform> _sideButtonParts = new(); // sub-panels whose world edges set the bottom
        private static readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> _corners = new(4);
        // the original XP row: Level frame, XP bar background, and insight-spike markers
        private static Home _level, _xp, _xpSpikes;
        private sealed class Home                     // element's home, captured once
        {
            public RectTransform Rt;
            public Vector2 Pos;
            public Vector3 Scale;
            public float Width;
        }
        // the original gameplay's pending-level-ups indicator, kept level with the XP/level row
        private static RectTransform _pending;
        private static Vector3 _pendingScale;
        private static bool _loggedPending;
        private static RectTransform _ownPending;       // our own counter in place of the original's
        private static TMPro.TextMeshProUGUI _ownPendingLabel;
        private static CanvasGroup _pendingHider;        // hides the original's counter without deactivating it
        private static float _nextPendingFx;
        private static bool _loggedPendingFx;
        private static readonly HashSet<nint> _offFx = new();
        private static bool _built;

        // Divider position: after card 1 at 2 players, after all three cards at 3, otherwise in the middle.
        private static int DividerAfter(int n) => n == 3 ? 3 : (n + 1) / 2;

        private static float W(int i) => i < _widths.Length ? _widths[i] : CardWidth;

        private static float SumW(int n)
        {
            float s = 0;
            for (int i = 0; i < n; i++) s += W(i);
            return s;
        }

        // Cards + divider scaled to fit the target row width, at most 0.85.
        private static float Scale(int n) => Mathf.Min(0.85f, (ScreenWidth - n * Gap) / (SumW(n) + DividerWidth));
        private static float TotalWidth(int n, float s) => s * (SumW(n) + DividerWidth) + n * Gap;

        private static float CardX(int i, int n, float s)
        {
            float left = -TotalWidth(n, s) * 0.5f;
            for (int k = 0; k < i; k++) left += W(k) * s + Gap;
            if (i >= DividerAfter(n)) left += DividerWidth * s + Gap;
            return left + W(i) * s * 0.5f;
        }

        private static float DividerX(int n, float s)
        {
            float left = -TotalWidth(n, s) * 0.5f;
            for (int k = 0; k < DividerAfter(n); k++) left += W(k) * s + Gap;
            return left + DividerWidth * s * 0.5f;
        }

        // The player's slot cap: base slots (game property) + rune slot change, and at least the slots
        // already filled.
        private static int MaxSlots(Entity e, out int baseSlots, out int runeChange)
        {
            baseSlots = 6; runeChange = 0;
            try { baseSlots = Global.GameProperties.SurvivorsSkillSlots; } catch { }
            try { if (e._runes != null) runeChange = e._runes.ChangeNumberOfSkillSlots; } catch { }
            int filled = 0;
            try { filled = e._playerSkillSlots?.Slots?.Count ?? 0; } catch { }
            return Math.Max(Math.Max(1, baseSlots + runeChange), filled);
        }
        private static int MaxSlots(Entity e) { return MaxSlots(e, out _, out _); }

        // Bar width for n slots at the measured pitch, plus the bar's slack.
        private static float SkillsWidth(int slots) { return slots * _slotPitch + _slotPad; }

        private static bool SlotsChanged(Il2CppSystem.Collections.Generic.List<Entity> list)
        {
            if (_builtMax.Length != list.Count) return true;
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null && MaxSlots(list[i]) != _builtMax[i]) return true;
            return false;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(GameLoop), nameof(GameLoop.LateUpdate))]
        private static void LateUpdate()
        {
            if (_failed || !Plugin.PlayerBottomBars.Value) return;
            try
            {
                if (!CoopInput.InMatch() || GameManagerUtil.PlayerEntities.Count < 2)
                {
                    if (_built) Reset();
                    return;
                }
                var ents = GameManagerUtil.PlayerEntities;
                float now = Time.unscaledTime;
                // Rebuild is needed when the panel manager is gone, the player count no longer
                // matches the cards, or a card's health bar was destroyed with its scene; in that
                // state the per-frame sync below must not run on stale cards.
                bool rebuildNow = _gpm == null || _cards.Count != ents.Count || _cards.Exists(c => c.Health == null);
                // Builds are throttled by _nextBuild; the slot-count check also waits for the
                // skills tick so MaxSlots is not evaluated for every player every frame.
                if (now >= _nextBuild && (rebuildNow || (now >= _nextSkills && SlotsChanged(ents))))
                {
                    // rebuild at most every 2 s, also when a player's slot count changes mid-game
                    _nextBuild = now + 2f;
                    Build(ents.Count);
                }
                else if (rebuildNow) return;
                if (!_cards.Any()) return;

                // Cards are indexed by player position, so _cards[i] relies on the build above
                // having made exactly ents.Count cards.
                int n = ents.Count;
                float s = Scale(n);
                // Skill slots refresh on a 0.15 s tick; health updates every frame.
                bool skills = Time.unscaledTime >= _nextSkills;
                if (skills) _nextSkills = Time.unscaledTime + 0.15f;
                for (int i = 0; i < n; i++)
                {
                    Entity ent = ents[i];
                    Card c = _cards[i];
                    if (ent == null) continue;
                    UpdateHealth(c, ent);
                    if (skills) UpdateSkills(c, ent);
                }
                KeepOriginalsHidden();                     // hide the originals the cards were copied from
                // The Ascension panels are built only once the extra players exist, since
                // SetupUniqueSkillsUI is called with their entities.
                if (CoopPlayers.Extras.Count >= n - 1) EnsureUniquePanels(ents); // each player's Ascension panel
                PlaceShared(n, s);

                HideRunes();                               // hide the power-up panel's rune pieces
                RaiseSideButtons();                        // keep the side buttons clear of the bars
                MeasureHudTop();
                if (Plugin.MoveLevelUpIndicator.Value) UpdateLevelRow();
            }
            catch (Exception e) { _failed = true; Plugin.Log.LogError("[Bars] error, bottom bars disabled: " + e); Reset(); }
        }

        // ----------------------------------------------------------------------------- build ----

        private static void Build(int n)
        {
            // Build always starts from a full teardown, so it can be called again whenever the
            // slot count changes; during a match the unique-skill panels and their owners are
            // kept, because they were made by the game and cannot be made twice.
            Reset(keepUniquePanels: _uniqueDone); _built = true; // tear down without losing the unique-skill panels we keep
            _gpm = GameManagerUtil.GameplayUIManager?.GameplayPanel ?? UnityEngine.Object.FindObjectOfType<GameplayPanelManager>();
            if (_gpm == null) return;
            _bottom = _gpm.transform.Find("Bottom-Holder");
            if (_bottom == null) { Plugin.Log.LogWarning("[Bars] Bottom-Holder not found."); return; }
            _healthSrc  = FindRect(_bottom, "Health-Bar-Holder/Health-Bar-Frame");
            _skillsSrc  = FindRect(_bottom, "Skill-Bar-Holder");
            _dash       = FindRect(_bottom, "Skill-Frame-Dash");
            _deathGuard = FindRect(_bottom, "Skill-Frame-Death-Guard");
            _ascension  = FindRect(_bottom, "AscensionUIContainer");
            _autoAim    = FindRect(_bottom, "Health-Bar-Holder/Auto-Aim-Toggle");
            if (_autoAim != null)
            {
                _autoAimHome = _autoAim.anchoredPosition;
                _autoAimScale = _autoAim.localScale;
            }
            if (_healthSrc == null || _skillsSrc == null) { Plugin.Log.LogWarning("[Bars] health/skill bar not found."); return; }
            if (_deathGuard != null) _deathGuardHome = _deathGuard.anchoredPosition;

            var items = _skillsSrc.GetComponentsInChildren<SkillBarItemReferencesSurvivors>(true);
            int activeSlots = 0;
            foreach (var ci in items) if (ci.gameObject.activeSelf) activeSlots++;
            // slot pitch measured from the first two slot instances
            if (items.Length >= 2)
            {
                var firstRect = items[0].GetComponent<RectTransform>();
                var secondRect = items[1].GetComponent<RectTransform>();
                float gap = Math.Abs(secondRect.anchoredPosition.x - firstRect.anchoredPosition.x);
                if (gap > 10f)
                    _slotPitch = gap;
            }
            if (activeSlots > 0)
            {
                // The slack never drops below zero, even when the active slots are wider than the
                // bar.
                float container = 0; // slack left inside the skill bar after its active slots
                var srcRt = _skillsSrc.rect;
                // Example: a 522-unit bar with 6 active slots at 86.09 gives 522 - 516.54 = 5.46
                // units of slack.
                _slotPad = Math.Max(container, srcRt.width - activeSlots * _slotPitch);
            }

            var list = GameManagerUtil.PlayerEntities;
            _builtMax = new int[n];
            _widths = new float[n];
            for (int i = 0; i < n; i++)
            {
                Entity inst = i < list.Count ? list[i] : null;
                int baseSlots = 6, runeChange = 0;
                // A missing entity gets the default of 6 slots, matching the Card default.
                _builtMax[i] = inst != null ? MaxSlots(inst, out baseSlots, out runeChange) : 6;
                // Example: 8 slots at 86.09 with 5 slack give 693.72, so that card is 693.72 wide;
                // 6 slots give 521.54, so the card stays at 610.
                _widths[i] = Math.Max(CardWidth, SkillsWidth(_builtMax[i])); // never shrink a card below 610; wide bars grow their own card
                Plugin.Log.LogInfo($"[Bars] P{i + 1} skill slots: {_builtMax[i]} (game {baseSlots}, runes {runeChange:+0;-0;0}), bar width {_widths[i]:0}.");
            }

            float s = Scale(n);
            for (int i = 0; i < n; i++)
            {
                float x = CardX(i, n, s);
                var c = new Card { Color = Colors[i % Colors.Length], Max = _builtMax[i] };
                // Health and skill copies share the same x, so each player's pair is stacked on
                // one column.
                c.Health = Copy(_healthSrc, "CoopHealth_P" + (i + 1), x, s);
                c.HealthFill  = FindRect(c.Health, "Health-Bar");
                c.HealthGreen = FindRect(c.Health, "Health-Bar-Green");
                c.HealthValue = c.Health.Find("Health-Bar-Value")?.GetComponent<TMPro.TextMeshProUGUI>();
                var healHalo = c.Health.Find("VFX_Heal"); // the heal effect stays off on the copies
                if (healHalo != null) healHalo.gameObject.SetActive(false);
                TintHealth(c, i);

                // One copy of the skill bar per player; the copy's panel script is switched off.
                c.Skills = Copy(_skillsSrc, "CoopSkills_P" + (i + 1), x, s);
                var runeItem = c.Skills.Find("Skill-Frame-Survivors-Rune")?.GetComponent<SkillBarItemReferencesSurvivors>();
                // The panel script is switched off on the copy, leaving UpdateSkills as the only
                // writer of its slots.
                foreach (var mb in c.Skills.GetComponents<MonoBehaviour>())
                    if (mb.GetIl2CppType().Name == "SkillBarPanelReferencesSurvivors") mb.enabled = false;
                // the slots in order, the rune slot last; each cleared so it gets filled fresh
                foreach (var r in c.Skills.GetComponentsInChildren<SkillBarItemReferencesSurvivors>(true))
                {
                    // Pointers are compared because two interop wrappers can refer to the same
                    // native object; the rune slot is held back here so that it comes last.
                    if (runeItem == null || r.Pointer != runeItem.Pointer) { c.Items.Add(r); r.SlotSkill = null; r.LastSkilLevel = -1; }
                }
                if (runeItem != null) { c.Items.Add(runeItem); runeItem.SlotSkill = null; runeItem.LastSkilLevel = -1; }
                // Extra slots are cloned from the first slot until the rune-adjusted count is met;
                // the Count > 0 guard stops the loop when the bar holds no slot to clone.
                while (c.Items.Count < c.Max && c.Items.Count > 0) // extra slots for rune-added skill slots
                {
                    var copy = UnityEngine.Object.Instantiate(c.Items[0].gameObject, c.Skills).GetComponent<SkillBarItemReferencesSurvivors>();
                    copy.name = "CoopSkillSlot_" + (c.Items.Count + 1);
                    copy.transform.SetAsLastSibling();
                    copy.SlotSkill = null; copy.LastSkilLevel = -1;
                    c.Items.Add(copy);
                }
                for (int k = 0; k < c.Items.Count; k++)
                    c.Items[k].gameObject.SetActive(k < c.Max); // only as many slots as the player has
                foreach (var tip in c.Skills.GetComponentsInChildren<TooltipReferences>(true)) tip.enabled = false;
                // The copies are display-only: tooltips and buttons are switched off so they
                // cannot act on the original's data.
                foreach (var b in c.Skills.GetComponentsInChildren<Button>(true)) b.interactable = false;

                c.Tag = MakeBadge(i, c);
                _cards.Add(c);
            }
            Plugin.Log.LogInfo($"[Bars] {n} bottom bars built (scale {s:0.00}).");
        }

        private static RectTransform Copy(RectTransform src, string name, float x, float s)
        {
            var go = UnityEngine.Object.Instantiate(src.gameObject, _bottom, false);
            go.name = name; go.SetActive(true);
            var rt = go.GetComponent<RectTransform>();
            var pos = src.anchoredPosition;
            // When the source sits under an intermediate parent, that parent's offset is added so
            // the copy, placed straight under Bottom-Holder, lands at the same spot; this assumes
            // the parent has scale 1.
            if (src.parent != _bottom && src.parent.TryCast<RectTransform>() != null)
                pos += src.parent.TryCast<RectTransform>().anchoredPosition; // parent at scale 1 here
            rt.anchorMin = rt.anchorMax = src.anchorMin;
            // cards sit a little above the bottom edge
            rt.anchoredPosition = new Vector2(x + pos.x * s, pos.y * s + Lift);
            rt.localScale = src.localScale * s;
            return rt;
        }

        // Shortens the health bar from the left, keeping its right end, and puts the player's badge
        // in the freed slot, vertically centered on the bar.
        private static RectTransform MakeBadge(int i, Card card)
        {
            var src = card.Health;                          // the card's health bar
            Color color = Colors[i % Colors.Length];
            // Sizes are in the bar's parent space: rect size times local scale.
            float cardW = src.rect.width * src.localScale.x, cardH = src.rect.height * src.localScale.y;
            // The badge slot uses the y scale because the x scale is about to be reduced below.
            float slot = BadgeSlot * src.localScale.y;
            float x0 = src.anchoredPosition.x - cardW * src.pivot.x; // bar's left edge
            float cy = src.anchoredPosition.y + (0.5f - src.pivot.y) * cardH; // bar's vertical center
            // Example: a 530-wide bar with a 74-wide slot at scale 1 keeps 456/530 ≈ 0.86 of its
            // width.
            float ihp = (cardW - slot) / cardW;             // the rest of the bar, keeping its right end
            src.localScale = new Vector3(src.localScale.x * ihp, src.localScale.y, src.localScale.z);
            // Moving by slot × (1 - pivot.x) keeps the right edge where it was for any pivot: with
            // pivot 0 the bar moves the full slot, with pivot 1 it does not move.
            src.anchoredPosition = new Vector2(src.anchoredPosition.x + slot * (1 - src.pivot.x), src.anchoredPosition.y);
            if (card.HealthValue != null)                   // keep the value text undistorted
            {
                var rtv = card.HealthValue.rectTransform;
                var parentScale = rtv.localScale;
                // Dividing by the bar's x factor cancels the parent's horizontal squeeze on the
                // value text.
                rtv.localScale = new Vector3(parentScale.x / ihp, parentScale.y, parentScale.z);
            }
            var fill = src.GetComponent<Image>();           // the frame takes the player color
            if (fill != null) fill.color = color;

            var badge = Badge(_bottom, i, "CoopBarBadge_P" + (i + 1));
            badge.anchorMin = badge.anchorMax = src.anchorMin;
            badge.anchoredPosition = new Vector2(x0 + slot * 0.5f, cy);
            // The badge uses the bar's y scale so it matches the bar's height without the x
            // squeeze.
            badge.localScale = Vector3.one * src.localScale.y;
            return badge;
        }

        // A badge of three stacked diamonds (dark edge, colored fill, dark inner) with the colored player
        // number on top; callers position and scale it.
        internal static RectTransform Badge(Transform parent, int i, string name)
        {
            Color color = Colors[i % Colors.Length];
            var holder = new GameObject(name);
            var rt = holder.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.sizeDelta = new Vector2(BadgeDiagonal, BadgeDiagonal);
            // Each diamond is rotated 45°, so its on-screen diagonal is side × √2; 39.6 × 1.414 ≈
            // 56, which is BadgeDiagonal.
            const float innerDiag = 39.598362f;               // diamond side length
            Diamond(rt, "Edge", innerDiag, new Color(color.r * 0.2f, color.g * 0.2f, color.b * 0.2f, 1));
            Diamond(rt, "Fill", innerDiag - 5f, color);
            Diamond(rt, "Inner", innerDiag - 12f, new Color(0.08f, 0.08f, 0.1f, 0.92f));

            var labelObj = new GameObject("Label");
            var labelRt = labelObj.AddComponent<RectTransform>();
            labelRt.SetParent(rt, false);
            labelRt.sizeDelta = new Vector2(BadgeDiagonal, BadgeDiagonal);
            labelRt.anchoredPosition = new Vector2(1f, 0f);  // nudged 1 unit right
            var label = labelObj.AddComponent<TMPro.TextMeshProUGUI>();
            Loc.ApplyGameFont(label, FontType.NotoSans);
            label.text = "P" + (i + 1);
            label.fontSize = 22f;
            label.fontStyle = TMPro.FontStyles.Bold;
            label.alignment = TMPro.TextAlignmentOptions.Center;
            label.margin = Vector4.zero;
            label.enableWordWrapping = false;
            label.raycastTarget = false;
            label.color = color; // colored number with a black outline
            label.outlineWidth = 0.15f;
            label.outlineColor = new Color32(0, 0, 0, 255);
            return rt;
        }

        private static void Diamond(RectTransform parent, string name, float side, Color color)
        {
            var holder = new GameObject(name);
            var rt = holder.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.sizeDelta = new Vector2(side, side);
            rt.localRotation = Quaternion.Euler(0, 0, 45);
            var image = holder.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
        }

        // Both health fill bars get the player color at 80% brightness.
        private static void TintHealth(Card card, int i)
        {
            var c = Colors[i % Colors.Length];
            var fill = new Color(c.r * 0.8f, c.g * 0.8f, c.b * 0.8f, 1f);
            foreach (var bar in new[] { card.HealthFill, card.HealthGreen })
            {
                var image = bar != null ? bar.GetComponent<Image>() : null;
                if (image == null) continue;
                // Alpha is kept from the existing color, so only the hue changes and the bar's own
                // fading keeps working.
                image.color = new Color(fill.r, fill.g, fill.b, image.color.a); // keep the animation alpha
            }
            _loggedHealthColors = true;
        }

        // -------------------------------------------------------------------- per-frame sync --

        private static void UpdateHealth(Card card, Entity e)
        {
            var h = e._health;
            if (h == null) return;
            float max = CoopPlayers.MaxHealth(e);
            // A killed player always shows an empty bar. Clamp01 keeps overheal and negative
            // health inside the 0..HealthWidth range.
            float ratio = h.HasBeenKilled ? 0f : Mathf.Clamp01(h.CurrentHealth / max);
            if (card.HealthFill != null)  card.HealthFill .SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, HealthWidth * ratio);
            if (card.HealthGreen != null) card.HealthGreen.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, HealthWidth * ratio);
            // Health is rounded up, so a player at 0.3 health still shows 1, and a negative value
            // shows 0.
            if (card.HealthValue != null) card.HealthValue.text = Mathf.CeilToInt(Math.Max(0f, h.CurrentHealth)).ToString();
        }

        // Each slot of the card shows the player's own skill in the same place of their skill slots
        // (the slots a rune adds come after the base ones, so the rune slot takes the first of
        // them): its icon when the skill or its level changes, its cooldown on every tick, and the
        // frame in the player's colour. Slots past the player's skills are emptied.
        private static void UpdateSkills(Card c, Entity e)
        {
            var slots = e._playerSkillSlots?.Slots;
            int count = slots?.Count ?? 0;
            // More skills than the card was built for: the card is built again on the next check,
            // and until then the skills past its end aren't shown.
            if (count > c.Max && !c.LoggedOverflow)
            {
                c.LoggedOverflow = true;
                Plugin.Log.LogWarning($"[Bars] P{_cards.IndexOf(c) + 1} has {count} skills, the bar shows {c.Max}.");
            }
            for (int k = 0; k < c.Items.Count && k < c.Max; k++)
            {
                var item = c.Items[k];
                if (item == null) continue;
                Skill skill = k < count ? slots[k] : null;
                int level = skill != null ? skill.SkillLevel : -1;
                // Pointers are compared, since two wrappers can stand for the same skill.
                nint had = item.SlotSkill != null ? item.SlotSkill.Pointer : IntPtr.Zero;
                nint now = skill != null ? skill.Pointer : IntPtr.Zero;
                if (had != now || item.LastSkilLevel != level)
                {
                    item.SlotSkill = skill;
                    item.LastSkilLevel = level;
                    if (item.SkillIcon != null)
                    {
                        var sprite = skill != null ? CoopHud.IconFor(e, skill.SkillName) : null;
                        item.SkillIcon.sprite = sprite;
                        item.SkillIcon.enabled = sprite != null;
                    }
                }
                if (item.CooldownFill != null)
                    item.CooldownFill.fillAmount = skill != null && skill.Cooldown > 0f
                        ? Mathf.Clamp01(skill.RemainingCooldown / skill.Cooldown) : 0f;
                TintSlot(item, c.Color);
            }
        }

        private static void TintSlot(SkillBarItemReferencesSurvivors item, Color c)
        {
            var icon = item.GetComponent<Image>();
            if (icon != null && icon.color != c) icon.color = c;
            var sel = item.transform.Find("Selection")?.GetComponent<Image>();
            if (sel != null && sel.color != c) sel.color = c;
        }

        // ---------------------------------------------------------------- originals + shared ---

        private static void KeepOriginalsHidden()
        {
            // The original health bar, skill bar and dash frame stay hidden while the cards are shown.
            if (_healthSrc  != null && _healthSrc.gameObject.activeSelf)  _healthSrc.gameObject.SetActive(false);
            if (_skillsSrc  != null && _skillsSrc.gameObject.activeSelf)  _skillsSrc.gameObject.SetActive(false);
            if (_dash       != null && _dash.gameObject.activeSelf)       _dash.gameObject.SetActive(false);
        }

        private static void PlaceShared(int n, float s)
        {
            // the auto-aim toggle stays hidden
            if (_autoAim != null && _autoAim.gameObject.activeSelf) _autoAim.gameObject.SetActive(false);

            // the Death Guard sits on the divider, scaled with the cards but not below 0.75
            if (_deathGuard != null)
            {
                SetPos(_deathGuard, new Vector2(DividerX(n, s),
                    (_deathGuardHome.y + 45f) * s + Lift));
                // The 0.75 floor keeps the Death Guard readable when many or wide cards drive s
                // low.
                SetScale(_deathGuard, Vector3.one * Math.Max(0.75f, s));
            }

            if (_ascension == null) return;
            // each Ascension container is centered on its owner's health bar
            bool scan = Time.unscaledTime >= _nextPieces;
            if (scan) _nextPieces = Time.unscaledTime + 1f; // container contents can be rebuilt: re-scan every second
            for (int k = 0; k < _ascension.childCount; k++)
            {
                var cont = _ascension.GetChild(k);
                // Containers with no recorded owner belong to player 1; Math.Min keeps an owner
                // index inside the current card count.
                int owner = _uniqueOwner.TryGetValue(cont.Pointer, out var o) ? o : 0;
                int owner_i = Math.Min(owner, n - 1);
                float cx = CardX(owner_i, n, s);
                var cardRt = owner_i < _cards.Count ? _cards[owner_i].Health : null; // x of the health card center
                // The measured centre of the health bar replaces the computed card x, because
                // MakeBadge has shifted and narrowed the bar.
                if (cardRt != null) cx = cardRt.anchoredPosition.x + (0.5f - cardRt.pivot.x) * cardRt.rect.width * cardRt.localScale.x;

                // A container's pieces are collected once and refreshed every second; between
                // scans the cached list is reused.
                if (scan || !_pieces.TryGetValue(cont.Pointer, out var pieces))
                {
                    // every bottom-center-anchored piece whose parent stretches over its whole parent
                    pieces = new Pieces();
                    foreach (var prt in cont.GetComponentsInChildren<RectTransform>(true))
                    {
                        if (prt == null || prt.anchorMin != new Vector2(0.5f, 0) || prt.anchorMax != new Vector2(0.5f, 0)) continue;
                        var prp = prt.parent.TryCast<RectTransform>();
                        if (prp == null || prp.anchorMin != Vector2.zero || prp.anchorMax != Vector2.one) continue;
                        // A piece's home is captured the first time it is seen and never
                        // overwritten, so later scans read the original placement and not
                        // positions this method has already moved.
                        if (!_ascensionHome.TryGetValue(prt.Pointer, out var home)) _ascensionHome[prt.Pointer] = home = (prt.anchoredPosition, prt.localScale);
                        pieces.List.Add((prt, home.pos, home.scale));
                        // Pieces are placed relative to their mean home x, so the group as a whole
                        // centres on cx while the pieces keep their spacing.
                        pieces.Center += home.pos.x;
                    }
                    if (pieces.List.Count > 0) pieces.Center /= pieces.List.Count;
                    _pieces[cont.Pointer] = pieces;
                }
                foreach (var (drt, pos, scale) in pieces.List)
                {
                    if (drt == null) continue;
                    SetPos(drt, new Vector2(cx + (pos.x - pieces.Center) * s, pos.y * s + Lift));
                    SetScale(drt, scale * s);
                }
            }
        }

        // same-value assignments still mark the Canvas dirty; write only on a real layout change
        private static void SetPos(RectTransform rt, Vector2 v) { if ((rt.anchoredPosition - v).sqrMagnitude > 0.0001f) rt.anchoredPosition = v; }
        private static void SetScale(Transform t, Vector3 v) { if ((t.localScale - v).sqrMagnitude > 1e-6f) t.localScale = v; }

        // Gives each extra player his own Ascension containers, once per match: the game's SetupUniqueSkillsUI
        // for that player adds them, and the new ones are recorded as his. If player 1 is left without any
        // container afterwards, his are built again the same way.
        private static void EnsureUniquePanels(Il2CppSystem.Collections.Generic.List<Entity> list)
        {
            if (_uniqueDone || _ascension == null || _gpm == null) return;
            // The flag is set before the work starts, so a throw part way through does not retry
            // every frame and create duplicate panels.
            _uniqueDone = true;
            try
            {
                // Every container present before any extra call is treated as the original's and
                // given to player 1.
                foreach (var p in Children(_ascension)) _uniqueOwner[p] = 0; // the original's: player 1's
                for (int i = 1; i < list.Count; i++)
                {
                    if (list[i] == null) continue;
                    var before = Children(_ascension);
                    _gpm.SetupUniqueSkillsUI(list[i]);
                    int added = 0;
                    // New containers are found by comparing the pointer sets before and after the
                    // call.
                    foreach (var p in Children(_ascension)) if (!before.Contains(p)) { _uniqueOwner[p] = i; added++; }
                    Plugin.Log.LogInfo($"[Bars] unique-skill panel for P{i + 1}: {added} new panel(s).");
                }
                // SetupUniqueSkillsUI for another player may replace player 1's containers; this
                // check catches that case.
                bool hasP1 = false;
                foreach (var p in Children(_ascension))
                    if (_uniqueOwner.TryGetValue(p, out var o) && o == 0) hasP1 = true;
                if (!hasP1 && list[0] != null)
                {
                    // player 1 has no container left: build his again and mark the new ones his
                    var known = Children(_ascension);
                    _gpm.SetupUniqueSkillsUI(list[0]);
                    foreach (var p in Children(_ascension)) if (!known.Contains(p)) _uniqueOwner[p] = 0;
                    Plugin.Log.LogInfo("[Bars] P1's unique-skill panel was rebuilt.");
                }
                Plugin.Log.LogInfo($"[Bars] unique-skill panels: {_ascension.childCount}");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Bars] unique-skill panels: " + ex.Message); }
        }

        // A guest's copy of an online player that came in after the match's unique-skill panels were
        // made gets its own panel the same way, once per copy.
        internal static void PanelFor(Entity e)
        {
            if (e == null || !_uniqueDone || _ascension == null || _gpm == null) return;
            if (!_panelAsked.Add(e.Pointer)) return;
            int slot = CoopPlayers.SlotOf(e);
            // Player 1's panel is the original's; a slot that already owns one keeps it.
            if (slot <= 0 || _uniqueOwner.ContainsValue(slot)) return;
            try
            {
                var before = Children(_ascension);
                _gpm.SetupUniqueSkillsUI(e);
                int added = 0;
                foreach (var p in Children(_ascension)) if (!before.Contains(p)) { _uniqueOwner[p] = slot; added++; }
                Plugin.Log.LogInfo($"[Bars] unique-skill panel for P{slot + 1}: {added} new panel(s).");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Bars] unique-skill panel: " + ex.Message); }
        }

        private static HashSet<nint> Children(Transform t)
        {
            var set = new HashSet<nint>();
            for (int i = 0; i < t.childCount; i++) set.Add(t.GetChild(i).Pointer);
            return set;
        }

        // Hides the power-up panel's rune pieces, twice a second.
        private static void HideRunes()
        {
            if (Time.unscaledTime < _nextRunes) return;
            _nextRunes = Time.unscaledTime + 0.5f;
            var holder = GameManagerUtil.GameplayUIManager?.PowerUpPanel;
            if (holder == null) return;
            foreach (Transform t in holder.GetComponentsInChildren<Transform>(true))
                if (t != null && t.name.Contains("Rune") && t.gameObject.activeSelf) t.gameObject.SetActive(false);
        }

        private static void MeasureHudTop()
        {
            if (Time.unscaledTime < _nextHudMeasure || _cards.Count == 0) return;
            _nextHudMeasure = Time.unscaledTime + 1f;
            float bars = 0f;
            foreach (var card in _cards)
            {
                if (card.Health == null || !card.Health.gameObject.activeInHierarchy) continue;
                card.Health.GetWorldCorners(_corners);
                // Corner 1 is the top-left in world space; the screen y of the highest bar top is
                // taken.
                bars = Math.Max(bars, RectTransformUtility.WorldToScreenPoint(CanvasCamera(card.Health), _corners[1]).y); // top-left
            }
            if (bars <= 0 || Screen.height <= 0) return;
            // Anything of the Ascension panel reaching above the bars counts too, effects excluded,
            // and never below the bars' measure.
            float top = bars; string topOwner = "health bars";
            var above = new List<string>();
            if (_ascension != null && _ascension.gameObject.activeInHierarchy)
                foreach (var g in _ascension.GetComponentsInChildren<Graphic>(false))
                {
                    // The description list is built up to 40 entries but not used further in this
                    // method.
                    if (g != null && above.Count < 40)
                    {
                        g.rectTransform.GetWorldCorners(_corners);
                        float gt = RectTransformUtility.WorldToScreenPoint(CanvasCamera(g.rectTransform), _corners[1]).y;
                        above.Add($"{g.name} ({g.GetIl2CppType().Name}, a {g.color.a:0.00}, on {g.enabled}, top {gt / Screen.height:P1})");
                    }
                    if (g == null || !g.enabled || g.color.a < 0.05f) continue;
                    // Anything under 2 units tall is left out of the height measure.
                    if (g.rectTransform.rect.height < 2f) continue; // dividers, connectors, lines
                    string n = g.name;
                    if (n.Contains("Glow") || n.Contains("VFX") || n.Contains("Vfx") || n.Contains("Shine") || n.Contains("Flare")
                        || n.Contains("Particle") || n.Contains("Fx") || g.GetIl2CppType().Name.Contains("Particle")) continue; // effects, not parts
                    g.rectTransform.GetWorldCorners(_corners);
                    float t = RectTransformUtility.WorldToScreenPoint(CanvasCamera(g.rectTransform), _corners[1]).y;
                    if (t > top) { top = t; topOwner = g.name; }
                }
            // A margin of 5% is added above bare bars and 2% above an Ascension piece; the result
            // is clamped to 5–40% of the screen height.
            float frac = Mathf.Clamp(top / Screen.height + (topOwner == "health bars" ? 0.05f : 0.02f), 0.05f, 0.4f);
            // The log line is written once and then only when the value moves by more than half a
            // percent.
            if (!_loggedHud || Math.Abs(frac - HudTop) > 0.005f)
            {
                _loggedHud = true;
                Plugin.Log.LogInfo($"[Bars] HUD top at {frac:P1} of the screen height ({_cards.Count} players; health bars {bars / Screen.height:P1}, highest piece '{topOwner}').");
            }
            HudTop = frac;
        }

        private static void RaiseSideButtons()
        {
            if (_cards.Count == 0 || _cards[0].Health == null) return;
            if (_sideButtons == null)
            {
                // the Collected-Resources holder: Inventory and Powers buttons move together
                var holder = GameManagerUtil.GameplayUIManager?.PowerUpPanel;
                _sideButtons = holder != null ? FindRect(holder.transform, "Collected-Resources-Holder") : null;
                if (_sideButtons == null) return;
                _sideButtonsHome = _sideButtons.anchoredPosition;
            }
            // between measurements (every half second) re-stamp the last target against the game's own layout
            if (Time.unscaledTime < _nextSide) { if (_sideTarget.HasValue) SetPos(_sideButtons, _sideTarget.Value); return; }
            _nextSide = Time.unscaledTime + 0.5f;
            // The holder is measured from its home, so each shift is computed from the rest
            // position and does not build up over earlier raises.
            _sideButtons.anchoredPosition = _sideButtonsHome; // rest position, then measure
            var cam = CanvasCamera(_sideButtons);
            float top = float.MaxValue;                      // bottom edge of the buttons, on screen
            if (_sideButtonParts.Count == 0)
                foreach (var name in new[] { "Button-Materials-Inventory", "Button-PowerUps-Inventory" })
                {
                    var rt = FindRect(_sideButtons, name);
                    if (rt != null) _sideButtonParts.Add(rt);
                }
            foreach (var rt in _sideButtonParts)
            {
                if (rt == null || !rt.gameObject.activeInHierarchy) continue;
                rt.GetWorldCorners(_corners);
                // Corner 0 is bottom-left; the lowest bottom edge among the active buttons is
                // taken.
                top = Math.Min(top, RectTransformUtility.WorldToScreenPoint(cam, _corners[0]).y); // bottom-left
            }
            _sideTarget = null;
            if (top == float.MaxValue) return;
            _cards[0].Health.GetWorldCorners(_corners);
            float bars = RectTransformUtility.WorldToScreenPoint(CanvasCamera(_cards[0].Health), _corners[1]).y;   // card top
            // A positive shift means the buttons' bottom edge is below P1's bar top plus 6 px;
            // they stay at home otherwise.
            float shift = bars + 6f - top;                                  // clear, measured from the bar tops
            if (shift <= 0) return;
            var parent = _sideButtons.parent?.TryCast<RectTransform>();
            if (parent == null) return;
            // The shift is applied in screen space and converted back into the parent's plane, so
            // it holds across canvas modes and UI scales.
            var p = RectTransformUtility.WorldToScreenPoint(cam, _sideButtons.position) + new Vector2(0, shift);
            if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, p, cam, out var world)) return;
            _sideButtons.position = world;
            _sideTarget = _sideButtons.anchoredPosition;    // re-stamped on the next frames
            if (!_loggedSide) { _loggedSide = true; Plugin.Log.LogInfo($"[Bars] side buttons raised {shift:0} px above P1's bar."); }
        }

        // -------------- the original XP/level row: level frame, XP bar, spikes ---

        private static Home Remember(string path)
        {
            var rt = FindRect(_bottom, path);
            if (rt == null) return null;
            return new Home { Rt = rt, Pos = rt.anchoredPosition, Scale = rt.localScale, Width = rt.rect.width };
        }

        private static void UpdateLevelRow()
        {
            if (_level == null) { _level = Remember("Level-Frame"); }
            if (_xp == null) { _xp = Remember("Xp-Bar-Background"); }
            if (_xpSpikes == null) { _xpSpikes = Remember("Xp-Bar-Divisors_Spike"); }
            if (_level?.Rt == null) return;
            // The level frame moves right by its own width plus 12; the XP bar and spikes lose the
            // same width on their left.
            float shift = _level.Width + 12f;               // the frame's width plus a 12-unit gap
            SetPos(_level.Rt, _level.Pos + new Vector2(shift, 0));          // the bar and spikes start after it

            Shorten(_xp, shift);                            // the XP bar background
            Shorten(_xpSpikes, shift);                      // its spike markers

            // The game's pending level-ups indicator: the parent of the skill-points label.
            if (_pending == null)
            {
                var label = GameManagerUtil.GameplayUIManager?.LevelUpPanel?.SkillPointsLabel;
                _pending = label != null ? label.transform.parent?.TryCast<RectTransform>() : null;
                if (_pending == null) return;
                _pendingScale = _pending.localScale;
            }
            // own counter instead of the game's when so configured
            if (Plugin.OwnPendingIndicator.Value) { UpdateOwnPending(); return; }
            if (!_pending.gameObject.activeInHierarchy) return;
            var camB = CanvasCamera(_level.Rt);
            var camT = CanvasCamera(_pending);               // the indicator's canvas (null for overlay canvases)
            var corners = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(4);
            _level.Rt.GetWorldCorners(corners); // (bottom-left, top-left, top-right, bottom-right)
            var s0 = RectTransformUtility.WorldToScreenPoint(camB, corners[0]);
            var s1 = RectTransformUtility.WorldToScreenPoint(camB, corners[1]);
            // The point sits at half the level frame's left screen x, i.e. midway between the
            // screen's left edge and the frame.
            var p = new Vector2(s0.x * 0.5f, (s0.y + s1.y) * 0.5f); // halfway to the level frame's left edge, vertically centered
            float levelH = ScreenHeight(_level.Rt, camB);
            var parent = _pending.parent.TryCast<RectTransform>();
            if (parent == null || !RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, p, camT, out var world)) return;
            _pending.position = world;
            // The indicator is scaled to 1.15 times the level frame's on-screen height.
            _pending.localScale = _pendingScale; // measure at the game's own scale, not our last adjusted one
            float counterH = ScreenHeight(_pending, camT);
            // Measurements under half a pixel are skipped, since dividing by them would blow up
            // the scale.
            if (counterH > 0.5f) _pending.localScale = _pendingScale * (levelH / counterH * 1.15f);
            if (!_loggedPending)
            {
                _loggedPending = true;
                var cv = _pending.GetComponentInParent<Canvas>();
                Plugin.Log.LogInfo($"[Bars] pending level-ups indicator '{_pending.name}' on canvas '{cv?.name}' ({cv?.renderMode}): " +
                    $"screen {p}, level frame {levelH:0} px tall, indicator {counterH:0} px tall.");
            }
        }

        // Our own counter: a diamond badge centered on the level frame, showing the original's number;
        // the original stays active but invisible.
        private static void UpdateOwnPending()
        {
            var label = GameManagerUtil.GameplayUIManager?.LevelUpPanel?.SkillPointsLabel;
            if (_pendingHider == null && _pending != null)
                _pendingHider = _pending.GetComponent<CanvasGroup>() ?? _pending.gameObject.AddComponent<CanvasGroup>();
            if (_pendingHider != null && _pendingHider.alpha != 0) _pendingHider.alpha = 0; // stays active
            HideGamePendingEffects();
            if (_ownPending == null)
            {
                // gold by default, the indicator's own color when it has one
                var color = new Color(1f, 0.8f, 0.25f);
                var fillImg = _pending != null ? _pending.GetComponent<Image>() : null;
                // A plain white image counts as having no color of its own and keeps the gold
                // default.
                if (fillImg != null && (fillImg.color.r < 0.99f || fillImg.color.g < 0.99f || fillImg.color.b < 0.99f))
                    color = fillImg.color;
                var sz = _level.Rt.rect;
                float unit = sz.height * _level.Scale.y; // the level frame's height
                var holder = new GameObject("CoopPendingLevels");
                _ownPending = holder.AddComponent<RectTransform>();
                _ownPending.SetParent(_level.Rt.parent, false);    // the level frame's parent
                _ownPending.anchorMin = _level.Rt.anchorMin;       // the level frame's anchors
                _ownPending.anchorMax = _level.Rt.anchorMax;
                _ownPending.pivot = new Vector2(0.5f, 0.5f);
                _ownPending.sizeDelta = new Vector2(unit, unit);
                // The diamond is rotated 45°, so side = height / √2 gives a diagonal equal to the
                // frame height.
                float inner = unit / 1.4142f;                      // diamond whose diagonal is the frame height
                Diamond(_ownPending, "Edge", inner, new Color(color.r * 0.25f, color.g * 0.25f, color.b * 0.25f, 1));
                Diamond(_ownPending, "Fill", inner - 5f, color);
                Diamond(_ownPending, "Inner", inner - 12f, new Color(0.08f, 0.08f, 0.1f, 0.92f));
                var txt = new GameObject("Label");
                var rt = txt.AddComponent<RectTransform>();
                rt.SetParent(_ownPending, false);
                rt.sizeDelta = new Vector2(unit, unit);
                _ownPendingLabel = txt.AddComponent<TMPro.TextMeshProUGUI>();
                Loc.ApplyGameFont(_ownPendingLabel, FontType.NotoSans);
                _ownPendingLabel.fontSize = unit * 0.42f;
                _ownPendingLabel.fontStyle = TMPro.FontStyles.Bold;
                _ownPendingLabel.alignment = TMPro.TextAlignmentOptions.Center;
                _ownPendingLabel.enableWordWrapping = false;
                _ownPendingLabel.raycastTarget = false;
                _ownPendingLabel.color = color;
                _ownPendingLabel.outlineWidth = 0.15f;
                _ownPendingLabel.outlineColor = new Color32(0, 0, 0, 255);
                Plugin.Log.LogInfo($"[Bars] own pending level-ups counter: {unit:0} units, color {color}.");
            }
            var lv = _level.Rt;                                    // the level frame's center
            SetPos(_ownPending, _level.Pos + new Vector2(
                (0.5f - lv.pivot.x) * lv.rect.width * _level.Scale.x,
                (0.5f - lv.pivot.y) * lv.rect.height * _level.Scale.y));
            // The badge is shown only while the game's own indicator is active, so it follows the
            // game's show and hide.
            bool showOwn = _pending != null && _pending.gameObject.activeInHierarchy && label != null;
            if (_ownPending.gameObject.activeSelf != showOwn) _ownPending.gameObject.SetActive(showOwn);
            if (showOwn && _ownPendingLabel.text != label.text) _ownPendingLabel.text = label.text;
        }

        // The game's own effects around the pending level-ups indicator keep drawing even while the indicator is
        // invisible; they are switched off, at most every quarter second. Logged once: what was switched off,
        // or the parts found when there was none.
        private static void HideGamePendingEffects()
        {
            if (_pending == null || Time.unscaledTime < _nextPendingFx) return;
            _nextPendingFx = Time.unscaledTime + 0.25f;
            try
            {
                // The search widens to the parent when that parent's name contains "Gameplay", to
                // reach effects that sit beside the indicator.
                var root = _pending.parent != null && _pending.parent.name.Contains("Gameplay") ? _pending.parent : _pending;
                int off = 0;
                var ts = root.GetComponentsInChildren<Transform>(true);
                foreach (var t in ts)
                {
                    if (t == null || !IsEffectObject(t)) continue;
                    // Anything holding a text object is skipped, so the counter's number is never
                    // switched off.
                    if (t.GetComponentInChildren<TMPro.TextMeshProUGUI>(true) != null) continue; // holder: the counter's number
                    bool named = IsEffectName(t.name);
                    var comps = t.GetComponents<Component>();
                    foreach (var t2 in comps) {
                        if (t2 == null) continue;
                        var beh = t2.TryCast<Behaviour>();
                        // A Graphic is switched off only on an object with an effect name;
                        // particle and trail components are switched off wherever they are found.
                        if (beh != null && beh.enabled && (IsDrawing(t2) || (named && t2.TryCast<Graphic>() != null))) { beh.enabled = false; off++; _offFx.Add(t2.Pointer); continue; }
                        var rend = t2.TryCast<Renderer>();
                        if (rend != null && rend.enabled) { rend.enabled = false; off++; _offFx.Add(t2.Pointer); }
                    }
                }
                if (_loggedPendingFx) return;
                if (off > 0)
                {
                    _loggedPendingFx = true;
                    Plugin.Log.LogInfo($"[Bars] game's pending level-ups effects switched off ({_offFx.Count} part(s)) under '{root.name}'.");
                }
                else if (_pending.gameObject.activeInHierarchy && _offFx.Count == 0)
                {
                    _loggedPendingFx = true; // logged once the indicator is shown
                    var cam = CanvasCamera(root);
                    var sb = new System.Text.StringBuilder($"[Bars] pending level-ups indicator, no effect found. Parts of '{root.name}':");
                    foreach (var t in ts)
                    {
                        if (t == null) continue;
                        var sp = RectTransformUtility.WorldToScreenPoint(cam, t.position);
                        sb.Append($" {t.name}{(t.gameObject.activeInHierarchy ? "" : " (off)")} @{sp.x:0},{sp.y:0} [");
                        foreach (var c2 in t.GetComponents<Component>()) if (c2 != null) sb.Append(c2.GetIl2CppType().Name).Append(' ');
                        sb.Append("];");
                    }
                    Plugin.Log.LogInfo(sb.ToString());
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Bars] pending effects: " + ex.Message); }
        }

        private static bool IsEffectObject(Transform t)
        {
            if (IsEffectName(t.name)) return true;
            foreach (var c in t.GetComponents<Component>())
                if (c != null && IsDrawing(c)) return true;
            return false;
        }

        private static bool IsEffectName(string n)
        {
            return n.StartsWith("VFX", StringComparison.OrdinalIgnoreCase) || n.Contains("Glow") || n.Contains("Shine") || n.Contains("Flare");
        }

        private static bool IsDrawing(Component c)
        {
            string name = c.GetIl2CppType().Name;  // "ParticleSystem", "ParticleSystemRenderer", "TrailRenderer"
            // Particle attractors are left out: they do not draw.
            return (name.Contains("Particle") && !name.Contains("Attractor")) || name.Contains("Trail");
        }

        // The camera a RectTransform's canvas renders through (null for screen-space overlay canvases).
        private static Camera CanvasCamera(Transform t)
        {
            var c = t.GetComponentInParent<Canvas>();
            if (c == null) return null;
            c = c.rootCanvas;
            return c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera;
        }

        // On-screen height of a RectTransform, between its bottom-left and top-left corners.
        private static float ScreenHeight(RectTransform rt, Camera cam)
        {
            var corners = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(4);
            rt.GetWorldCorners(corners);
            var bl = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
            var tl = RectTransformUtility.WorldToScreenPoint(cam, corners[1]);
            return Vector2.Distance(bl, tl);
        }

        // shortens from the left, keeping the original's right edge in place; pos.y untouched
        private static void Shorten(Home h, float shift)
        {
            // Elements no wider than the shift are left as they are, since the factor would be
            // zero or negative.
            if (h?.Rt == null || h.Width <= shift) return;
            float f = (h.Width - shift) / h.Width;
            SetScale(h.Rt, new Vector3(h.Scale.x * f, h.Scale.y, h.Scale.z));
            SetPos(h.Rt, new Vector2(h.Pos.x + shift * (1f - h.Rt.pivot.x), h.Pos.y));
        }

        private static RectTransform FindRect(Transform root, string path)
        {
            var t = root?.Find(path);
            return t != null ? t.TryCast<RectTransform>() : null;
        }

        // ------------------------------------------------------------------------------ reset ---

        // keepUniquePanels: re-creating the bottom bars while a match goes on (the slot count changed) keeps the
        // unique-skill panels of the extra players and their bookkeeping; a full reset forgets them.
        private static void Reset(bool keepUniquePanels = false)
        {
            foreach (var c in _cards)
            {
                if (c.Health != null) UnityEngine.Object.Destroy(c.Health.gameObject);
                if (c.Skills != null) UnityEngine.Object.Destroy(c.Skills.gameObject);
                if (c.Tag != null) UnityEngine.Object.Destroy(c.Tag.gameObject);
            }
            _cards.Clear();
            try
            {
                if (_healthSrc  != null) _healthSrc.gameObject.SetActive(true);
                if (_skillsSrc  != null) _skillsSrc.gameObject.SetActive(true);
                if (_dash       != null) _dash.gameObject.SetActive(true);
                // The Death Guard's scale goes back to one, not to a captured value.
                if (_deathGuard != null) { _deathGuard.anchoredPosition = _deathGuardHome; _deathGuard.localScale = Vector3.one; }
                if (_sideButtons != null) _sideButtons.anchoredPosition = _sideButtonsHome;
                if (_autoAim != null) { _autoAim.anchoredPosition = _autoAimHome; _autoAim.localScale = _autoAimScale; _autoAim.gameObject.SetActive(true); }
                foreach (var h in new[] { _level, _xp, _xpSpikes })
                    if (h?.Rt != null) { h.Rt.anchoredPosition = h.Pos; h.Rt.localScale = h.Scale; }
                if (_pending != null) _pending.localScale = _pendingScale;
                if (_pendingHider != null) _pendingHider.alpha = 1;
                if (_ownPending != null) UnityEngine.Object.Destroy(_ownPending.gameObject);
            }
            catch { }
            _autoAim = null; _ascension = null;
            _deathGuard = null; _dash = null; _skillsSrc = null; _healthSrc = null;
            // The sources are cleared so the next Build finds them again from a fresh
            // Bottom-Holder.
            if (!keepUniquePanels) { _ascensionHome.Clear(); _uniqueOwner.Clear(); _panelAsked.Clear(); _uniqueDone = false; }
            _xpSpikes = null; _xp = null; _level = null; _pieces.Clear(); _sideButtonParts.Clear(); _sideTarget = null; _nextSide = 0;
            _pending = null; _ownPending = null; _ownPendingLabel = null; _pendingHider = null; _sideButtons = null;
            _gpm = null; _bottom = null; _built = false;
        }
    }
}
