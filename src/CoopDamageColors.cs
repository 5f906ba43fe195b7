using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace SoulstoneCoop
{
    // Under co-op, each player's damage numbers show in that player's own color. The game's number
    // requests are matched to the hit that caused them, and the numbers are drawn with per-player
    // variants of the game's materials. On any error the feature turns itself off.
    internal static partial class CoopDamageColors
    {
        // Per player: the normal and the critical number colors.
        private static readonly Color[] Normal =
        {
            new Color(0.300f, 0.680f, 1.000f), new Color(1.000f, 0.400f, 0.400f),
            new Color(0.400f, 0.950f, 0.400f), new Color(1.000f, 0.450f, 0.880f),
        };
        private static readonly Color[] Critical =
        {
            new Color(0.050f, 0.350f, 1.000f), new Color(0.950f, 0.050f, 0.050f),
            new Color(0.050f, 0.750f, 0.120f), new Color(0.950f, 0.100f, 0.700f),
        };

        // Who did the hit, until the number asks, keyed by the damaged transform's instance id.
        private static readonly Dictionary<int, (int Slot, bool Crit, float Time, CombatTextType Kind)> _hitBy =
            new Dictionary<int, (int Slot, bool Crit, float Time, CombatTextType Kind)>();

        // What the game drew for its last number: the color of each kind.
        private static readonly Dictionary<CombatTextType, Color> _gameColors = new();

        // The last player to hit a transform, for the damage over time numbers on it.
        private static readonly Dictionary<int, (int Slot, float Time)> _lastPlayer =
            new Dictionary<int, (int Slot, float Time)>();

        // Our own numbers' materials and color, by item.
        private static readonly Dictionary<nint, (Material Normal, Color Color, Material Crit)> _items =
            new Dictionary<nint, (Material Normal, Color Color, Material Crit)>();
        private static readonly Dictionary<(nint Prefab, int Slot, bool Crit), Material> _materials =
            new Dictionary<(nint, int, bool), Material>();

        /// <summary>
        /// Everything is off after the first failure, when the option is off, or with no extra
        /// co-op players.
        /// </summary>
        private static bool On => !_failed && Plugin.DamageColors.Value && CoopPlayers.Extras.Count > 0;
        private static Entity _attacker;
        private static Entity _target;
        private static int _hitFrame = -1;
        // Which player hit a transform this frame, keyed by its transform: a weapon's trigger and
        // its damage help are separate hits, each found by the transform the number is drawn on.
        private static readonly Dictionary<int, int> _frameHits = new Dictionary<int, int>();
        private static int _frameHitsFrame = -1;
        // What was asked for, by where: the next numbers are for those, whatever holder they are on.
        private struct Asked
        {
            public Vector3 Pos;
            public int Slot, LastSlot, Frame;
            public bool Crit;
            public CombatTextType Kind;
        }
        private static readonly List<Asked> _asked = new List<Asked>();
        // How long an item had left, to tell a new number from a running one being redrawn.
        private static readonly Dictionary<nint, float> _remain = new Dictionary<nint, float>();
        private static readonly List<int> _old = new List<int>();
        private static float _nextPrune;
        private static bool _failed;
        private static bool _loggedFirst;
        private static int _noted;

        // How the first damage numbers were matched, logged once.
        private const int Requests = 300;
        private static int _reqPlayer, _reqOther, _reqNone, _reqEarlier;

        // Striped variants of the game's materials per kind, and their textures.
        private static readonly Dictionary<(nint Game, CombatTextType Kind), Material> _striped =
            new Dictionary<(nint, CombatTextType), Material>();
        private static readonly Dictionary<CombatTextType, Texture2D> _stripeTex =
            new Dictionary<CombatTextType, Texture2D>();
        private const float StripeLightness = 0.55f;
        private static bool _textPanels, _gameDisabled;

        // Logs the game's number options and, under co-op, turns the text panels on.
        [HarmonyPrefix, HarmonyPatch(typeof(GameplayUIManager), nameof(GameplayUIManager.Setup))]
        private static void BeforeUiSetup()
        {
            try
            {
                var p = Global.GamePreferences;
                if (p != null)
                    Plugin.Log.LogInfo($"[DamageColors] game options: damage numbers {(p.DamageNumbersEnabled ? "on" : "off")}, colors by kind {(p.DamageNumberColorsEnabled ? "on" : "off")}, {(p.UseIndividualDamageNumbers ? "individual" : "stacked")} numbers, all combat text {(p.HideAllCombatText ? "hidden" : "shown")}.");
            }
            catch { }
            // Text panels on under co-op, off otherwise.
            if (CoopPlayers.CoopEnabled) TextPanels(true, null);
            else TextPanels(false, null);
        }

        // Once co-op players are in a match, the text panels are set up there.
        [HarmonyPostfix, HarmonyPatch(typeof(GameLoop), nameof(GameLoop.Update))]
        private static void UseTextPanels()
        {
            // Once set up, or after a failure, or with no extra players, the per-frame check
            // returns at once.
            if (_textPanels || _failed || CoopPlayers.Extras.Count == 0) return;
            try { TextPanels(true, GameManagerUtil.GameplayUIManager); } catch (Exception ex) { Fail(ex); }
        }

        private static void TextPanels(bool want, GameplayUIManager setUp)
        {
            // Asking for the state already in place does nothing, which keeps the saved game
            // setting from being overwritten.
            if (want == _textPanels || _failed) return;
            try
            {
                if (want && setUp != null)
                {
                    var cam = setUp.GameplayCamera;
                    var worldCam = setUp.WorldSpaceHealthBarPanel != null ? setUp.WorldSpaceHealthBarPanel.WorldUICamera : null;
                    // Returning before _textPanels is set leaves the request pending, so the game
                    // loop postfix tries again on a later frame.
                    if (cam == null || worldCam == null) return;      // the match's not ready: next time
                    var stacked = setUp.WorldSpaceOverheadCombatTextPanelStacked;
                    // A panel whose pool already exists is left as the game set it up; only an
                    // unset panel is set up here.
                    if (stacked != null && stacked.RegularPool == null)
                        stacked.Setup(cam, worldCam);
                    var regular = setUp.WorldSpaceOverheadCombatTextPanel;
                    if (regular != null && regular.RegularPool == null)
                        regular.Setup(cam, worldCam);
                }
                if (want)
                {
                    // Indirect drawing off while ours is on; the game's setting comes back afterwards.
                    _gameDisabled = CombatTextUtil._disableIndirectArgs;
                    CombatTextUtil._disableIndirectArgs = true;
                }
                else CombatTextUtil._disableIndirectArgs = _gameDisabled;
                _textPanels = want;
                Plugin.Log.LogInfo($"[DamageColors] the game's numbers drawn {(want ? "as text items (co-op)" : "its own way again")} ({(setUp != null ? "in the match, text panels set up by the mod" : "before the interface setup")}; indirect supported {CombatTextUtil._supportsIndirectArgs}).");
            }
            catch (Exception ex) { Fail(ex); }
        }

        // Who is hitting whom, just before the health changes.
        [HarmonyPrefix, HarmonyPatch(typeof(UnitUtil), nameof(UnitUtil.ChangeEntityHealth))]
        private static void BeforeHealthChange(Entity attackerEntity, Entity targetEntity)
        {
            if (!On) return;
            int frame = Time.frameCount;
            _attacker = attackerEntity;
            _target = targetEntity;
            _hitFrame = frame;
            // Whose hit the target's transform took this frame, found again from where its number is drawn.
            try
            {
                if (targetEntity == null) return;
                // The table only holds the current frame's hits; the first hit of a new frame
                // empties it.
                if (_frameHitsFrame != frame) { _frameHits.Clear(); _frameHitsFrame = frame; }
                _frameHits[targetEntity.transform.GetInstanceID()] = attackerEntity != null ? CoopPlayers.SlotOf(attackerEntity) : -1;
            }
            catch { }
        }


        // A number is drawn on the damaged transform or one of its children, up to four levels down.
        private static int FrameHitOn(Transform t)
        {
            // -2 means no hit found; -1 is kept for a hit by someone who is not a player, so
            // callers tell the two apart.
            if (_frameHitsFrame != Time.frameCount || _frameHits.Count == 0) return -2;
            // At most four transforms are tried: the one drawn on and three parents.
            for (int i = 0; t != null && i < 4; i++, t = t.parent)
                if (_frameHits.TryGetValue(t.GetInstanceID(), out int slot)) return slot;
            return -2;
        }

        // What the game asks for as a number, where from, and as what: noted before the game draws it.
        [HarmonyPrefix, HarmonyPatch(typeof(WorldSpaceOverheadCombatTextPanelManager), nameof(WorldSpaceOverheadCombatTextPanelManager.RequestCombatText))]
        private static void Request(CombatTextType type, Transform transform, bool isCritical) { Note(type, transform, isCritical); }

        [HarmonyPrefix, HarmonyPatch(typeof(WorldSpaceOverheadCombatTextPanelManagerStacked), nameof(WorldSpaceOverheadCombatTextPanelManagerStacked.RequestCombatText))]
        private static void RequestStacked(CombatTextType type, Transform transform, bool isCritical) { Note(type, transform, isCritical); }

        // The same requests with a text of their own.
        [HarmonyPrefix, HarmonyPatch(typeof(WorldSpaceOverheadCombatTextPanelManager), nameof(WorldSpaceOverheadCombatTextPanelManager.RequestCombatTextWithString))]
        private static void RequestText(CombatTextType type, Transform transform, bool isCritical) { Note(type, transform, isCritical); }

        [HarmonyPrefix, HarmonyPatch(typeof(WorldSpaceOverheadCombatTextPanelManagerStacked), nameof(WorldSpaceOverheadCombatTextPanelManagerStacked.RequestCombatTextWithString))]
        private static void RequestTextStacked(CombatTextType type, Transform transform, bool isCritical) { Note(type, transform, isCritical); }

        private static bool IsDot(CombatTextType t) => t == CombatTextType.DamageOverTime || t == CombatTextType.EnemyDamageOverTime || t == CombatTextType.PoisonDamage || t == CombatTextType.EnemyPoisonDamage;

        // Damage over time is remembered with the last player to hit the transform; a default hit
        // with the player who dealt it.
        private static void Note(CombatTextType type, Transform transform, bool isCritical)
        {
            if (!On || transform == null) return;
            if (IsDot(type))
            {
                try
                {
                    int dotId = transform.GetInstanceID();
                    // No attacker of its own: the last player to hit the transform goes along.
                    _hitBy[dotId] = (-1, isCritical, Time.time, type);
                    int persisted = _lastPlayer.TryGetValue(dotId, out var lp) ? lp.Slot : -1;
                    Remember(transform.position, -1, isCritical, type, persisted);
                }
                catch (Exception ex) { Fail(ex); }
                return;
            }
            // Other kinds, such as heals, are never noted, so their numbers keep the game's
            // colors.
            if (type != CombatTextType.Default) return;      // only the hit's own numbers color
            try
            {
                // A hit of this frame on the target itself or on one of its children.
                bool own = _attacker != null && !_attacker.WasCollected && _hitFrame == Time.frameCount
                           && _target != null && !_target.WasCollected
                           && (transform.Pointer == _target.transform.Pointer || transform.IsChildOf(_target.transform));
                int slot = own ? CoopPlayers.SlotOf(_attacker) : -1;
                // Otherwise one of the frame's earlier hits, found by where the number is drawn.
                if (!own)
                {
                    int onIt = FrameHitOn(transform);
                    // A slot of -1 found here still counts as owned, so the number is then handled
                    // as someone else's hit.
                    if (onIt > -2) { own = true; slot = onIt; _reqEarlier++; }
                }
                if (slot >= 0) _reqPlayer++; else if (own) _reqOther++; else _reqNone++;
                // Equality rather than a threshold, so the summary is logged once, at exactly the
                // three hundredth counted request.
                if (_reqPlayer + _reqOther + _reqNone == Requests)
                    Plugin.Log.LogInfo($"[DamageColors] first {Requests} damage numbers: {_reqPlayer} by a player, {_reqOther} by someone else, {_reqNone} with no hit found ({_reqEarlier} found among the frame's earlier hits).");
                // No hit found: the game's own number stays as it is.
                if (!own) return;
                int id = transform.GetInstanceID();
                if (slot >= 0)
                {
                    _hitBy[id] = (slot, isCritical, Time.time, CombatTextType.Default);
                    _lastPlayer[id] = (slot, Time.time);
                    Remember(transform.position, slot, isCritical, CombatTextType.Default, slot);
                    // Counted only up to 200 and only while no number has matched, so the warning
                    // appears at most once.
                    if (++_noted == 200 && !_loggedFirst)
                        Plugin.Log.LogWarning("[DamageColors] 200 players' hits noted but no number matched them (target id mismatch?).");
                }
                else _hitBy.Remove(id);              // a hit by someone else than a player
            }
            catch (Exception ex) { Fail(ex); }
        }

        // After the panel's update: the game's colors logged once, then ours painted over its items.
        [HarmonyPostfix, HarmonyPatch(typeof(WorldSpaceOverheadCombatTextPanelManager), nameof(WorldSpaceOverheadCombatTextPanelManager.OnUpdate))]
        private static void Paint(WorldSpaceOverheadCombatTextPanelManager __instance)
        {
            // Whichever panel updates first logs the colors; the flag is shared by both panels.
            if (!_loggedGame)                                    // the game's own colors, once logged
            {
                _loggedGame = true;
                try { LogColors(__instance.ColorPerCombatTextTypes); } catch (Exception ex) { Plugin.Log.LogWarning("[DamageColors] game colors: " + ex.Message); }
            }
            // Painting continues while own items remain even after the feature goes off, so those
            // items can still be handled.
            if (On || _items.Count > 0) PaintAll(__instance.ActiveItems, regular: true);
        }

        // The same for the stacked panel.
        [HarmonyPostfix, HarmonyPatch(typeof(WorldSpaceOverheadCombatTextPanelManagerStacked), nameof(WorldSpaceOverheadCombatTextPanelManagerStacked.OnUpdate))]
        private static void PaintStacked(WorldSpaceOverheadCombatTextPanelManagerStacked __instance)
        {
            if (!_loggedGame) LogGameColors(__instance);
            if (On || _items.Count > 0) PaintAll(__instance.ActiveItems, regular: false);
        }

        // The game's own color for each kind of number, logged; the stripes are made from them.
        private static void LogGameColors(WorldSpaceOverheadCombatTextPanelManagerStacked panel)
        {
            _loggedGame = true;
            try { LogColors(panel.ColorPerCombatTextTypes); }
            catch (Exception ex) { Plugin.Log.LogWarning("[DamageColors] game colors: " + ex.Message); }
        }

        private static void LogColors<T>(T colors) where T : System.Collections.Generic.IEnumerable<ColorPerCombatTextType>
        {
            if (colors == null) return;
            var text = new System.Text.StringBuilder("[DamageColors] the game's colors:");
            foreach (var c in colors)
            {
                // Only non-critical entries fill the per-kind colors that the stripes use; a later
                // entry of the same kind replaces an earlier one.
                if (!c.IsCritical) _gameColors[c.Type] = c.Color;
                // Materials without a face color log as clear rather than throwing.
                Color face = c.FontMaterial != null && c.FontMaterial.HasProperty("_FaceColor") ? c.FontMaterial.GetColor("_FaceColor") : Color.clear;
                text.Append($" {c.Type}{(c.IsCritical ? " crit" : "")} #{ColorUtility.ToHtmlStringRGB(c.Color)} (font '{(c.FontMaterial != null ? c.FontMaterial.name : "-")}' face #{ColorUtility.ToHtmlStringRGB(face)});");
            }
            Plugin.Log.LogInfo(text.ToString());
        }
        private static bool _loggedGame;

        // The panel's active numbers, after its update. A number is new when its item wasn't seen yet
        // or has more time left than last frame. A new one is matched to what was asked for on its spot
        // and drawn with the hitting player's material, or with a striped one for damage over time on
        // something a player hit. Ours keep their material while they run. An item that shows a new
        // number, and every item once the feature is off, gets the game's look back.
        private static void PaintAll(Il2CppSystem.Collections.Generic.List<WorldSpaceOverheadCombatTextItemReferences> items, bool regular)
        {
            if (items == null) return;
            try
            {
                if (Time.time >= _nextPrune)
                {
                    _nextPrune = Time.time + 5f;
                    Prune();
                }
                for (int i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    if (item == null) continue;
                    var text = item.GetComponentInChildren<TMPro.TMP_Text>();
                    if (text == null) continue;
                    nint ptr = item.Pointer;
                    float left = item.TimeRemaining;
                    bool fresh = !_remain.TryGetValue(ptr, out float before) || left > before;
                    _remain[ptr] = left;

                    // Per item: Normal and Color are the game's look of it, Crit the material put on
                    // it here (the player's normal or critical variant, or a striped one).
                    if (_items.TryGetValue(ptr, out var look))
                    {
                        if (fresh || !On)
                        {
                            // Only a look the game hasn't replaced by itself is given back.
                            if (text.fontSharedMaterial == look.Crit)
                            {
                                text.fontSharedMaterial = look.Normal;
                                text.color = look.Color;
                            }
                            _items.Remove(ptr);
                        }
                        else
                        {
                            // A running number of ours: our material back if the game drew its own,
                            // and the vertex color white at the game's alpha.
                            if (text.fontSharedMaterial != look.Crit) text.fontSharedMaterial = look.Crit;
                            var vc = text.color;
                            if (vc.r != 1f || vc.g != 1f || vc.b != 1f) text.color = new Color(1f, 1f, 1f, vc.a);
                            continue;
                        }
                    }
                    if (!fresh || !On || !TakeAsked(item.TransformToFollowPosition, out var asked)) continue;

                    Material game = text.fontSharedMaterial;
                    Material mine = null;
                    if (asked.Kind == CombatTextType.Default && asked.Slot >= 0) mine = Ours(game, asked.Slot, asked.Crit);
                    else if (IsDot(asked.Kind) && asked.LastSlot >= 0) mine = Striped(game, asked.Kind);
                    if (mine == null) continue;                // someone else's hit: the game's number
                    _items[ptr] = (game, text.color, mine);
                    text.fontSharedMaterial = mine;
                    // The vertex color multiplies the face color, so it goes white (at the game's
                    // alpha) and the material's color shows as it is.
                    text.color = new Color(1f, 1f, 1f, text.color.a);
                    if (!_loggedFirst)
                    {
                        _loggedFirst = true;
                        Plugin.Log.LogInfo($"[DamageColors] first number in a player's color: {asked.Kind}{(asked.Crit ? " crit" : "")} of P{(asked.Slot >= 0 ? asked.Slot : asked.LastSlot) + 1} ({(regular ? "regular" : "stacked")} panel, material '{mine.name}').");
                    }
                }
            }
            catch (Exception ex) { Fail(ex); }
        }

        // What was asked for, kept for ten frames (at most 512), so the number the game's panel
        // draws for it is found whenever that is.
        private static void Remember(Vector3 pos, int slot, bool crit, CombatTextType kind, int lastSlot)
        {
            int frame = Time.frameCount;
            int drop = 0;
            while (drop < _asked.Count && frame - _asked[drop].Frame > 10) drop++;
            if (_asked.Count - drop > 512) drop = _asked.Count - 512;
            if (drop > 0) _asked.RemoveRange(0, drop);
            _asked.Add(new Asked { Pos = pos, Slot = slot, LastSlot = lastSlot, Frame = frame, Crit = crit, Kind = kind });
        }

        // The not-yet-used request this number belongs to: the nearest recent request on the same spot.
        private static bool TakeAsked(Vector3 pos, out Asked found)
        {
            found = default;
            int best = -1;
            int frame = Time.frameCount;
            // Only x and z are compared, so a number drawn above the hit's spot still matches; 4
            // is 2 squared.
            const float threshold = 4f;                    // within 2 units, squared
            float bestD = threshold;
            // Newest first, so the break at the first stale entry skips only older ones, which are
            // stale too.
            for (int i = _asked.Count - 1; i >= 0; i--)    // newest first
            {
                var a = _asked[i];
                if (frame - a.Frame > 10) break;           // and then not older ones, newest first
                float dx = a.Pos.x - pos.x, dz = a.Pos.z - pos.z;
                float d = dx * dx + dz * dz;               // horizontal only
                // Strictly nearer only: on a tie the newer request, found first, wins.
                if (d >= bestD) continue;
                bestD = d; best = i;
            }
            if (best < 0) return false;
            found = _asked[best];
            // Each request is used once, so two numbers on one spot take two requests rather than
            // one twice.
            _asked.RemoveAt(best);
            return true;
        }

        private static Material Ours(Material game, int slot, bool crit)
        {
            if (game == null) return null;
            // The slot wraps over the four colors, so a fifth player would reuse the first
            // player's colors.
            var key = (game.Pointer, slot % Normal.Length, crit);
            // A cached variant whose native object was collected is made again instead of being
            // returned.
            if (_materials.TryGetValue(key, out var m) && m != null && !m.WasCollected) return m;
            // The copy keeps the game material's shader and settings; only the face color changes,
            // and only where the shader has it.
            m = new Material(game) { name = $"{game.name} (P{slot + 1}{(crit ? " crit" : "")})" };
            Color c = crit ? Critical[key.Item2] : Normal[key.Item2];
            if (m.HasProperty("_FaceColor")) m.SetColor("_FaceColor", c);
            _materials[key] = m;
            // Logged now and then, so the variants are checked rather than assumed.
            if (_materials.Count <= 2 || _materials.Count % 8 == 0)
                Plugin.Log.LogInfo($"[DamageColors] material '{m.name}' made from '{game.name}' (face color {(m.HasProperty("_FaceColor") ? "set" : "missing")}); {_materials.Count} so far.");
            return m;
        }

        // A variant of one game material per number kind, striped in the kind's color and a lighter mix.
        private static Material Striped(Material game, CombatTextType kind)
        {
            if (game == null) return null;
            var key = (game.Pointer, kind);
            if (_striped.TryGetValue(key, out var m) && m != null && !m.WasCollected) return m;
            m = new Material(game) { name = $"{game.name} ({kind}, striped)" };
            bool tex = m.HasProperty("_FaceTex");
            bool haveGame = _gameColors.TryGetValue(kind, out var color) && m.HasProperty("_FaceColor");
            // Without a known game color, or without a face color, the stripes fall back to white.
            if (!haveGame) color = Color.white;
            // With StripeLightness 0.55, a pure red kind color gives a light of (1, 0.55, 0.55)
            // and the band channel ratio 1 / 0.55 clamped to 1, 0 / 0.55 = 0.
            Color light = Color.Lerp(color, Color.white, StripeLightness);
            if (tex)
            {
                m.SetTexture("_FaceTex", Stripes(kind, color, light));         // one texture per kind
                m.SetTextureScale("_FaceTex", Vector2.one);
            }
            // With a stripe texture the face color is the light mix, so white texels show the
            // light color and band texels multiply back to the kind's color; without one the
            // kind's color is used plainly.
            if (m.HasProperty("_FaceColor")) m.SetColor("_FaceColor", tex ? light : color);
            _striped[key] = m;
            Plugin.Log.LogInfo($"[DamageColors] striped material for {kind} from '{game.name}' (shader '{game.shader?.name}', face texture {(tex ? "set" : "MISSING: no stripes")}, color {(haveGame ? "#" + ColorUtility.ToHtmlStringRGB(color) : "the game's")}).");
            return m;
        }

        // A 64x64 face texture of diagonal bands: white between them, and in the bands the kind's
        // color relative to the lighter face color the material multiplies it with.
        private static Texture2D Stripes(CombatTextType kind, Color color, Color light)
        {
            // The band color is the kind's color divided by the light face color, because the
            // material multiplies them back; a near-zero light channel gives 1 so nothing is
            // divided by it.
            static float Ratio(float k, float l) => l > 0.001f ? Mathf.Clamp01(k / l) : 1;
            if (_stripeTex.TryGetValue(kind, out var t) && t != null && !t.WasCollected) return t;
            t = new Texture2D(64, 64, TextureFormat.RGBA32, mipChain: false)
            {
                name = "CoopStripes_" + kind, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear
            };
            // Kept across scene loads, and the per-kind cache returns it again while it lives, so
            // it is made once per kind.
            UnityEngine.Object.DontDestroyOnLoad(t);        // kept across scene loads
            // The band color, times the light face color, gives the kind's own color, at full alpha.
            Color stripe = new Color(Ratio(color.r, light.r), Ratio(color.g, light.g), Ratio(color.b, light.b), 1);
            var pixels = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // A slanted band with smooth edges.
                    float v = ((x + y) % 64) / 64f;
                    // v runs 0..1 along the diagonal; f is 0 where |v-0.5| <= 0.22 and reaches 1
                    // by 0.345, so each tile has one white stretch around its middle and the band
                    // across its edges, for example v=0.5 gives white and v=0 gives the band
                    // color.
                    float f = Mathf.SmoothStep(0, 1, Mathf.Clamp01((System.Math.Abs(v - 0.5f) - 0.22f) * 8));
                    pixels[y * 64 + x] = Color.Lerp(Color.white, stripe, f);
                }
            t.SetPixels32(pixels);
            // Made no longer readable after upload, so its pixels cannot be read or changed on the
            // CPU afterwards.
            t.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            _stripeTex[kind] = t;
            return t;
        }

        // Hits older than 5 seconds and last players older than 15 go; the item caches are
        // emptied once they grow past 2000.
        private static void Prune()
        {
            float now = Time.time;
            _old.Clear();
            foreach (var kv in _hitBy)
                if (now - kv.Value.Time > 5f) _old.Add(kv.Key);
            foreach (int id in _old) _hitBy.Remove(id);
            _old.Clear();
            foreach (var kv in _lastPlayer)
                if (now - kv.Value.Time > 15f) _old.Add(kv.Key);
            foreach (int id in _old) _lastPlayer.Remove(id);
            // The caches are emptied whole past 2000 entries rather than trimmed, so any item
            // dropped there simply gets its entry made again.
            if (_items.Count > 2000) _items.Clear();
            if (_remain.Count > 2000) _remain.Clear();
        }

        internal static void Clear()
        {
            _hitBy.Clear();
            _items.Clear();
            // Own material variants are destroyed here, since they are made with new Material and
            // nothing else frees them.
            foreach (var m in _materials.Values)
                if (m != null && !m.WasCollected) UnityEngine.Object.Destroy(m);
            _materials.Clear();
            _attacker = null;
        }

        private static void Fail(Exception ex)
        {
            // Only the first error is logged; later ones are ignored once the feature is off.
            if (_failed) return;
            _failed = true;
            Plugin.Log.LogWarning($"[DamageColors] off: {ex.Message}");
        }
    }
}
