using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoulstoneCoop;

// HUD for the whole party. The corner panel has a row per player with name, hit
// points and skill icons, plus the shared extra lives. At the top it shows whose
// level-up pick it is. It is built on a Canvas of its own. The game's overhead
// bars over the players are recolored in each player's color.
internal static partial class CoopHud
{
    private const float RowH = 82f;
    private const float IconSize = 28f;
    private const int MaxIcons = 8;
    private const float BarWidth = 230f;

    private static readonly Color[] PlayerColors = CoopPlayers.Colors;
    private sealed class Row
    {
        public TextMeshProUGUI Label;
        public Image Fill;
        public readonly List<Image> Icons = new();
    }

    private static readonly Dictionary<string, Sprite> _iconCache = new();
    private static readonly List<Row> _rows = new();
    private static float _nextIconRefresh;
    private static GameObject _root;
    private static GameObject _panel;
    private static TextMeshProUGUI _livesLabel, _turnLabel;

    // Under each hero we ask for the game's own overhead bar. It is not
    // "recolored" in place. We build a NEW texture from the game's one in the
    // player's color, leaving the alpha untouched so the shape holds. It goes
    // in through a MaterialPropertyBlock, so the shared material stays as the
    // game has it.
    private static readonly Dictionary<nint, float> _nextBarCheck = new();
    private static readonly nint[] _playerTransforms = new nint[4];
    private readonly struct PlayerBar
    {
        public readonly WorldSpaceOverheadHealthBarItemReferences Item;
        public readonly nint Follow;     // the bar's follow transform at the time we saw it
        public readonly int Slot;
        public PlayerBar(WorldSpaceOverheadHealthBarItemReferences item, nint follow, int slot)
        {
            Item = item;
            Follow = follow;
            Slot = slot;
        }
    }
    private static readonly List<PlayerBar> _playerBars = new();
    private static int _playerBarsFrame = -1;
    private static readonly Dictionary<nint, Color> _barGameColor = new();
    private static readonly Dictionary<int, Texture2D> _barTextures = new();  // one per player, built from the game's bar
    private static readonly Dictionary<nint, Texture> _barGameTexture = new();  // what the game had before recoloring
    private static int _barTextureId = -1, _alphaId = -1, _percentId = -1;
    private static readonly HashSet<string> _loggedIcons = new();
    private static readonly Dictionary<nint, bool> _personSprite = new();     // does this buff icon show a player?
    private static readonly Dictionary<nint, (nint Follow, int Slot)> _barOwner = new();

    private static MaterialPropertyBlock _block;
    private static bool _loggedShader;
    private static bool _loggedPlace;
    private static float _nextIconLog;
    private static int _loggedBars;
    private static PlayerHealthBarPanelReferences _p1Panel;

    // This runs after the game's LateUpdate, so the rows read this frame's health.
    [HarmonyPatch(typeof(GameLoop), nameof(GameLoop.LateUpdate))]
    [HarmonyPostfix]
    private static void LateUpdate()
    {
        // After any exception the HUD stays off for the rest of the session, because _failed is
        // never reset.
        if (_failed) return;
        try
        {
            if (!Plugin.ShowCoopHud.Value || !CoopInput.InMatch() || GameManagerUtil.PlayerEntities.Count < 2)
            {
                // The rows are cleared together with the root, so the next match rebuilds them
                // from scratch and never indexes rows that were destroyed.
                if (_root != null) { UnityEngine.Object.Destroy(_root); _root = null; _rows.Clear(); }
                _nextBarCheck.Clear();   // don't carry the "can't ask yet" from one match to the next
                _barOwner.Clear();
                _barGameColor.Clear();
                _barGameTexture.Clear();
                CoopDashPips.Clear();    // matches can toggle dash between 1 and 2 pips
                return;
            }

            var list = GameManagerUtil.PlayerEntities;
            // The HUD is rebuilt when a player joins or leaves. Indexing _rows[i] below relies on
            // there being exactly one row per player.
            if (_root == null || _rows.Count != list.Count) Build(list.Count);

            bool panel = Plugin.CornerPanel.Value;
            for (int i = 0; i < list.Count; i++)
            {
                var e = list[i];
                var health = e?._health;
                // A player without health gets no bar request and no row update this frame. Its
                // row keeps its last values.
                if (health == null) continue;

                // Over the hero: ask the game for a bar if this player lacks one.
                RequestOverheadBar(e);

                if (panel)
                {
                    float max = CoopPlayers.MaxHealth(e);
                    // Dividing by MaxHealth gives infinity or NaN when max is 0; Clamp01 holds a
                    // positive overflow at 1, so the fill width stays within 0..BarWidth.
                    float t = Mathf.Clamp01(health.CurrentHealth / max);
                    Row row = _rows[i];
                    // We keep a FIXED width for the box and change how far the fill
                    // is filled. Red when low, green when full.
                    row.Fill.rectTransform.sizeDelta = new Vector2(BarWidth * t, row.Fill.rectTransform.sizeDelta.y);
                    row.Fill.color = health.HasBeenKilled
                        ? Color.gray
                        : Color.Lerp(new Color(0.85f, 0.15f, 0.1f), new Color(0.2f, 0.85f, 0.25f), t);
                    // The number is current/max, the same as on the game's own bar.
                    string hp = $"{Mathf.CeilToInt(health.CurrentHealth)}/{Mathf.CeilToInt(max)}";
                    // While a player is downed, the hit points are replaced by the revive
                    // countdown, rounded up and never below 0. The zone multiplier is added while
                    // an ally stands in the zone.
                    if (CoopDeath.States.TryGetValue(e.Pointer, out var coopState) && coopState.Downed)
                        hp = Loc.T("DOWN", "CAÍDO") + $" {Mathf.CeilToInt(Math.Max(0f, coopState.ReviveRemaining))}s"
                            + (coopState.AllyInZone ? $" x{Plugin.ReviveZoneMultiplier.Value:0}" : "");
                    row.Label.text = $"{Loc.T("Player", "Jogador")} {i + 1}   <size=80%>{hp}</size>";
                }
            }

            TintOverheadBars(list);
            HideP1NativeStatus();

            // Icons are refreshed once a second on unscaled time, so they still refresh while the
            // game is paused.
            if (panel && Time.unscaledTime >= _nextIconRefresh)
            {
                _nextIconRefresh = Time.unscaledTime + 1f;
                for (int i = 0; i < list.Count; i++) RefreshIcons(list[i], _rows[i]);
            }

            if (panel) _livesLabel.text = $"{Loc.ExtraLivesName()}: {CoopDeath.SharedExtraLives()}";

            // The corner panel follows its config switch.
            if (_panel != null && _panel.activeSelf != Plugin.CornerPanel.Value)
                _panel.SetActive(Plugin.CornerPanel.Value);

            int turn = CoopLevelUp.TurnSlot;
            // TurnSlot below 0 means no pick is pending, and the label is hidden.
            _turnLabel.gameObject.SetActive(turn >= 0);
            if (turn >= 0)
            {
                _turnLabel.text = Loc.F("Player {0}'s pick", "Escolha do Jogador {0}", turn + 1);
                // The modulo keeps the color index in range when there are more players than
                // colors.
                _turnLabel.color = PlayerColors[turn % PlayerColors.Length];
            }
        }
        catch (Exception ex)
        {
            _failed = true;
            Plugin.Log.LogError("[HUD] error, HUD disabled: " + ex);
        }
    }

    private static bool _failed;

    // We ask the game for an overhead bar only for players that are standing
    // and have none yet. This never happens during a cutscene.
    private static void RequestOverheadBar(Entity e)
    {
        if (!Plugin.ShowOverheadBars.Value || !CoopPlayers.IsStanding(e) || CoopInput.InCutscene()) return;

        // Once per second per player, not every frame.
        float now = Time.unscaledTime;
        // The time is stored before the request is tried, so a request that fails or throws is not
        // retried every frame.
        if (_nextBarCheck.TryGetValue(e.Pointer, out var next) && now < next) return;
        _nextBarCheck[e.Pointer] = now + 1f;

        try
        {
            var items = GameManagerUtil.GameplayUIManager?.WorldSpaceHealthBarPanel?.ActiveItems;
            if (items == null) return;

            var follow = e.transform.Pointer;
            // The first body bar's offset, if there is one; null while none was found.
            Vector3? offset = null;
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var ft = item?.TransformToFollow;
                if (ft == null) continue;
                // This player already has a bar, so nothing is requested. The one-second throttle
                // above has already been set, so the next check waits a full second.
                if (ft.Pointer == follow) return;
                // Only the first body bar's offset is taken, so the new bar sits at the same
                // height as the ones already on screen.
                if (item.Type == HealthBarType.HEALTH_BAR_TYPE_BODY && offset == null)
                    offset = item.Offset;
            }

            // Above its head, following the entity's transform. The height
            // comes from a body bar's offset when there is one. Without one,
            // the configured height is used.
            WorldSpaceOverheadHealthBarPanelManager.RequestHealthBar(
                e.transform,
                offset ?? new Vector3(0, Plugin.OverheadBarHeight.Value, 0),
                e.Health, e.AbnormalStatus, e.BuffStatus,
                e.Ragdoll, e.Stunnable, Team.COOP_COMPANION, false);
            Plugin.Log.LogInfo($"[HUD] {e.name} had no bar over the hero: requested.");
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[HUD] RequestHealthBar failed: " + ex.Message); }
    }

    // Fills a row's icons from the player's skill slots, left to right.
    private static void RefreshIcons(Entity e, Row row)
    {
        var slots = e?._playerSkillSlots?.Slots;
        int n = 0;
        for (int s = 0; slots != null && s < slots.Count && n < MaxIcons; s++)
        {
            var skill = slots[s];
            if (skill == null) continue;
            var sprite = IconFor(e, skill.SkillName);
            // A skill with no sprite is skipped rather than given an empty slot, so the icons that
            // are shown stay packed to the left.
            if (sprite == null) continue;          // unreadable skill: don't leave an empty spot
            row.Icons[n].sprite = sprite;
            row.Icons[n].gameObject.SetActive(true);
            n++;
        }
        // Slots past the last filled icon are hidden, which clears icons left over from skills
        // that are gone.
        for (int i = n; i < MaxIcons; i++) row.Icons[i].gameObject.SetActive(false);
    }

    // The skill name is looked up as a PowerUpData id. Without data, the
    // sprite is loaded by the name alone.
    internal static Sprite IconFor(Entity e, string skillName)
    {
        if (string.IsNullOrEmpty(skillName)) return null;
        // Only sprites that were found are cached, so a skill that failed to load is looked up
        // again on each refresh.
        if (_iconCache.TryGetValue(skillName, out var cached)) return cached;
        Sprite sprite = null;
        try
        {
            var pud = CoopLevelUp.PowerUpDataOf(e)?.GetPowerUpDataById(skillName);
            if (pud != null) sprite = PowerUpUtil.GetOrLoadPowerUpSprite(pud);
        }
        catch { /* unreadable skill: the bar shows without icon*/ }
        if (sprite == null)
        {
            try { sprite = PowerUpUtil.GetOrLoadPowerUpSprite(skillName, PowerUpUtil.SkillIconFallback.Placeholder); }
            catch { }
        }
        if (sprite != null) _iconCache[skillName] = sprite;
        return sprite;
    }

    // The players' overhead bars, in each player's color. They are hidden
    // during a cutscene.
    private static void TintOverheadBars(Il2CppSystem.Collections.Generic.List<Entity> list)
    {
        FindPlayerBars(GameManagerUtil.GameplayUIManager?.WorldSpaceHealthBarPanel?.ActiveItems, list);
        if (CoopInput.InCutscene())
        {
            foreach (var b in _playerBars) HideWorldBar(b.Item);
            // The dash pips' positions belong to the bars, so they are cleared while the bars are
            // hidden.
            CoopDashPips.Clear();   // their Positions go away with the bar
            return;
        }
        foreach (var b in _playerBars)
            if (StillFollows(b))
            {
                TintWorldBar(b.Item, PlayerColors[b.Slot % PlayerColors.Length], b.Slot);
                // Only the first dash failure is logged, so a repeating error does not flood the
                // log every frame. The bars are still tinted after it.
                try { CoopDashPips.Update(b.Item, b.Slot, list[b.Slot]); }
                catch (Exception ex) { if (!_dashFailed) { _dashFailed = true; Plugin.Log.LogWarning("[Dash] " + ex); } }
            }
        CoopDashPips.HideGamePanel();
    }

    private static bool _dashFailed;

    // The bars that follow a player's transform, with that player's slot. Worked out once a frame,
    // since both the panel's update and our LateUpdate ask for it. A bar we tinted that now
    // follows someone else gets the game's look back.
    private static void FindPlayerBars(Il2CppSystem.Collections.Generic.List<WorldSpaceOverheadHealthBarItemReferences> items,
        Il2CppSystem.Collections.Generic.List<Entity> players)
    {
        if (_playerBarsFrame == Time.frameCount) return;
        _playerBarsFrame = Time.frameCount;
        _playerBars.Clear();
        if (items == null || players == null) return;

        // One transform per slot; the players past the fourth get no bar of their own.
        for (int s = 0; s < _playerTransforms.Length; s++)
        {
            var p = s < players.Count ? players[s] : null;
            _playerTransforms[s] = p != null ? p.transform.Pointer : IntPtr.Zero;
        }

        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var ft = item?.TransformToFollow;
            if (ft == null) continue;
            nint follow = ft.Pointer;
            int slot = Array.IndexOf(_playerTransforms, follow);
            if (slot < 0)
            {
                // A pooled bar handed on to an enemy or an ally keeps none of our colour.
                if (_barOwner.Remove(item.Pointer)) UntintWorldBar(item);
                continue;
            }
            _playerBars.Add(new PlayerBar(item, follow, slot));
            if (_barOwner.TryGetValue(item.Pointer, out var owner) && owner.Follow == follow && owner.Slot == slot) continue;
            // The bar changed hands between players: the texture of the one before goes.
            if (owner.Follow != IntPtr.Zero) UntintWorldBar(item);
            _barOwner[item.Pointer] = (follow, slot);
            // The first bars found are logged, then no more, so a long match doesn't fill the log.
            if (_loggedBars < 8)
            {
                _loggedBars++;
                Plugin.Log.LogInfo($"[HUD] P{slot + 1}'s overhead bar found.");
            }
        }
    }

    // A hero out of the match: the bars over it lose our colour and are hidden, and it is
    // forgotten as their owner. Also used for the last hero left, whose co-op bar goes too.
    internal static void DropBarOf(Entity e)
    {
        if (e == null) return;
        try
        {
            _nextBarCheck.Remove(e.Pointer);
            nint follow = e.transform.Pointer;
            var items = GameManagerUtil.GameplayUIManager?.WorldSpaceHealthBarPanel?.ActiveItems;
            int dropped = 0;
            for (int i = 0; items != null && i < items.Count; i++)
            {
                var item = items[i];
                var ft = item?.TransformToFollow;
                if (ft == null || ft.Pointer != follow) continue;
                UntintWorldBar(item);
                HideWorldBar(item);
                _barOwner.Remove(item.Pointer);
                dropped++;
            }
            // Bars no longer in the panel are forgotten too.
            var gone = new List<nint>();
            foreach (var kv in _barOwner)
                if (kv.Value.Follow == follow) gone.Add(kv.Key);
            foreach (var k in gone) _barOwner.Remove(k);
            // The list of this frame may still hold the hero's bar: it is found again.
            _playerBarsFrame = -1;
            Plugin.Log.LogInfo($"[HUD] {e.name}'s overhead bar dropped ({dropped}).");
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[HUD] drop bar: " + ex.Message); }
    }

    // A hero back in the match: its bar is owned again under the hero's present slot and shown,
    // and a hero without one may ask for a bar at once.
    internal static void RestoreBarOf(Entity e)
    {
        if (e == null) return;
        try
        {
            _nextBarCheck.Remove(e.Pointer);
            int slot = CoopPlayers.SlotOf(e);
            nint follow = e.transform.Pointer;
            var items = GameManagerUtil.GameplayUIManager?.WorldSpaceHealthBarPanel?.ActiveItems;
            for (int i = 0; slot >= 0 && items != null && i < items.Count; i++)
            {
                var item = items[i];
                var ft = item?.TransformToFollow;
                if (ft == null || ft.Pointer != follow) continue;
                _barOwner[item.Pointer] = (follow, slot);
                item.Alpha = 1f;
                item.TweenTime = 5f;
            }
            _playerBarsFrame = -1;
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[HUD] restore bar: " + ex.Message); }
    }

    // A pooled bar can be handed to another entity. We only paint it while it
    // still follows the transform we saw it on.
    private static bool StillFollows(PlayerBar b)
    {
        // A pooled item can be handed to another entity. Comparing the follow pointer keeps the
        // player's color off an enemy's bar.
        var t = b.Item.TransformToFollow;
        return t != null && t.Pointer == b.Follow;
    }

    // The game's bar in our color is a NEW texture, one per player. Each pixel
    // keeps its alpha and its brightness (the largest channel) but takes the
    // player's color.
    private static Texture2D PlayerBarTexture(int slot, Texture source, Color color)
    {
        // The texture is cached per slot and not per source. The first bar texture seen for a
        // player serves all of that player's bars.
        if (_barTextures.TryGetValue(slot, out var existing) && existing != null) return existing;
        if (source == null) return null;

        RenderTexture rt = null;
        var prev = RenderTexture.active;
        try
        {
            int w = source.width, h = source.height;
            rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // A Blit into a readable RenderTexture followed by ReadPixels lets the game's texture
            // be copied even when it was not imported as readable, since GetPixels cannot be
            // called on it directly.
            Graphics.Blit(source, rt);
            RenderTexture.active = rt;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = source.wrapMode, filterMode = source.filterMode };
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);

            var px = tex.GetPixels();
            for (int i = 0; i < px.Length; i++)
            {
                var p = px[i];
                // Brightness is the largest channel, so a white pixel takes the full player color
                // and a pixel at (0.2, 0.5, 0.1) takes half of it. The alpha is copied unchanged,
                // so the bar keeps its outline.
                float v = Math.Max(p.r, Math.Max(p.g, p.b));
                px[i] = new Color(color.r * v, color.g * v, color.b * v, p.a);
            }
            tex.SetPixels(px);
            tex.Apply(false, false);

            tex.name = $"CoopHealthBar_P{slot + 1}";
            _barTextures[slot] = tex;
            Plugin.Log.LogInfo($"[HUD] P{slot + 1}'s bar texture made from '{source.name}' ({w}x{h}).");
            return tex;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[HUD] bar texture: " + ex.Message);
            // A null is stored on failure, and the cache check above only returns a non-null
            // entry, so the build is tried again on the next call.
            _barTextures[slot] = null;
            return null;
        }
        finally
        {
            // RenderTexture.active is put back and the temporary texture released on every path,
            // including failure, so later rendering does not read from our target.
            RenderTexture.active = prev;
            if (rt != null) RenderTexture.ReleaseTemporary(rt);
        }
    }

    // Our texture, full alpha and the player's health percent go in through a
    // MaterialPropertyBlock. The game's original texture is remembered per
    // item.
    private static void TintWorldBar(WorldSpaceOverheadHealthBarItemReferences item, Color color, int slot)
    {
        var sr = item.SpriteRenderer;
        if (sr == null) return;
        try
        {
            var mat = sr.sharedMaterial;
            if (mat == null) return;
            if (_barTextureId < 0) _barTextureId = Shader.PropertyToID("_BarTexture");
            if (!mat.HasProperty(_barTextureId)) return;

            _block ??= new MaterialPropertyBlock();
            // The existing block is read first so that properties already set on this renderer
            // survive alongside ours.
            sr.GetPropertyBlock(_block);
            // The game's texture is read from the shared material only the first time an item is
            // seen. Later frames would return the same texture, since our own texture sits only in
            // the property block.
            if (!_barGameTexture.ContainsKey(item.Pointer))
                _barGameTexture[item.Pointer] = mat.GetTexture(_barTextureId);
            var tex = PlayerBarTexture(slot, _barGameTexture[item.Pointer], color);
            if (tex == null) return;
            _block.SetTexture(_barTextureId, tex);

            if (_alphaId < 0) _alphaId = Shader.PropertyToID("_Alpha");
            // Alpha 1 and a long TweenTime keep the game from fading the bar while the player is
            // standing.
            var players = GameManagerUtil.PlayerEntities;
            bool hidden = CoopPortal.Entered
                || (slot < players.Count && CoopDeath.IsDowned(players[slot]));
            if (!hidden)
            {
                item.Alpha = 1f;
                item.TweenTime = 5f;
                _block.SetFloat(_alphaId, 1f);
            }

            if (_percentId < 0) _percentId = Shader.PropertyToID("_Percent");
            // Bounds are checked here because the slot comes from a bar found earlier and the
            // player list can shrink between frames.
            var e = slot < GameManagerUtil.PlayerEntities.Count ? GameManagerUtil.PlayerEntities[slot] : null;
            if (e?._health != null)
            {
                float max = CoopPlayers.MaxHealth(e);
                _block.SetFloat(_percentId, Mathf.Clamp01(e._health.CurrentHealth / max));
            }
            sr.SetPropertyBlock(_block);
            HidePlayerIcon(item, slot);
        }
        catch (Exception ex)
        {
            if (!_loggedShader)
            {
                _loggedShader = true;
                Plugin.Log.LogWarning("[HUD] world bar texture: " + ex.Message);
            }
        }
    }

    // Hides a bar through the item (its alpha and tween) and through the
    // shader's _Alpha.
    private static void HideWorldBar(WorldSpaceOverheadHealthBarItemReferences item)
    {
        try
        {
            item.Alpha = 0f;
            item.TweenTime = 0f;
            var sr = item.SpriteRenderer;
            if (sr == null) return;
            if (_alphaId < 0) _alphaId = Shader.PropertyToID("_Alpha");
            _block ??= new MaterialPropertyBlock();
            sr.GetPropertyBlock(_block);
            _block.SetFloat(_alphaId, 0f);
            sr.SetPropertyBlock(_block);
        }
        catch { }
    }

    // Before the panel's own update, the players' bars are kept shown, except
    // while downed. Once through the portal, they are hidden.
    [HarmonyPatch(typeof(WorldSpaceOverheadHealthBarPanelManager), nameof(WorldSpaceOverheadHealthBarPanelManager.OnUpdate))]
    [HarmonyPrefix]
    private static void KeepPlayerBars(WorldSpaceOverheadHealthBarPanelManager __instance)
    {
        // Nothing is done when there are no extra players, so a solo game keeps the game's own bar
        // behaviour.
        if (!Plugin.ShowOverheadBars.Value || CoopPlayers.Extras.Count == 0 || CoopInput.InCutscene()) return;
        try
        {
            var list = GameManagerUtil.PlayerEntities;
            FindPlayerBars(__instance.ActiveItems, list);
            // After the portal is entered, every player bar is hidden and none is forced back on.
            if (CoopPortal.Entered)
            {
                foreach (var s in _playerBars) HideWorldBar(s.Item);
                return;
            }
            foreach (var b in _playerBars)
                if (!CoopDeath.IsDowned(list[b.Slot])) { b.Item.Alpha = 1f; b.Item.TweenTime = 5f; }
        }
        catch { }
    }

    // Hides the buff icons on a player's bar that show a person. Each sprite
    // is judged once, by its name.
    private static void HidePlayerIcon(WorldSpaceOverheadHealthBarItemReferences item, int slot)
    {
        var buffs = item.BuffStatusItems;
        for (int i = 0; buffs != null && i < buffs.Count; i++)
        {
            var buff = buffs[i];
            var icon = buff?.IconSpriteRenderer;
            if (icon == null) continue;
            var sprite = icon.sprite;
            // A missing sprite shares the zero key, so every empty icon gets a single judgement.
            nint key = sprite != null ? sprite.Pointer : IntPtr.Zero;
            if (!_personSprite.TryGetValue(key, out var person))
            {
                string name = sprite != null ? sprite.name : "-";
                _loggedIcons.Add(buff.Type.ToString() + "|" + name);
                // A sprite counts as a person when its name contains any of these words, ignoring
                // case. The result is cached per sprite pointer, so each sprite is judged only
                // once.
                person = name.IndexOf("player", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("ally", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("person", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("ancestry", StringComparison.OrdinalIgnoreCase) >= 0;
                _personSprite[key] = person;
            }
            // The check on activeSelf avoids calling SetActive every frame on an icon that is
            // already hidden.
            if (person && buff.gameObject.activeSelf) buff.gameObject.SetActive(false);
        }
    }

    // Puts the game's color and texture back on a bar we tinted.
    private static void UntintWorldBar(WorldSpaceOverheadHealthBarItemReferences item)
    {
        try
        {
            var sr = item.SpriteRenderer;
            if (sr == null) return;
            // The color is restored only when one was recorded. Both entries are removed either
            // way, so a later tint records the game's values again.
            if (_barGameColor.TryGetValue(item.Pointer, out var gameColor)) sr.color = gameColor;
            _barGameColor.Remove(item.Pointer);
            // The game's texture is restored only when it was recorded and the property id is
            // known, meaning TintWorldBar has run at least once.
            if (_barGameTexture.TryGetValue(item.Pointer, out var gameTex) && gameTex != null && _barTextureId >= 0)
            {
                _block ??= new MaterialPropertyBlock();
                sr.GetPropertyBlock(_block);
                _block.SetTexture(_barTextureId, gameTex);
                sr.SetPropertyBlock(_block);
            }
            _barGameTexture.Remove(item.Pointer);
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[HUD] world bar untint: " + ex.Message); }
    }

    // The buff and status rows on player 1's own health panel are hidden.
    private static void HideP1NativeStatus()
    {
        // The panel is looked up once and then cached. FindObjectOfType is the fallback when the
        // UI manager has no gameplay panel.
        if (_p1Panel == null)
        {
            var gameplay = GameManagerUtil.GameplayUIManager?.GameplayPanel ?? UnityEngine.Object.FindObjectOfType<GameplayPanelManager>();
            _p1Panel = gameplay?.PlayerHealthBarPanel;
        }
        if (_p1Panel == null) return;
        // Alpha 0 hides these rows but keeps their objects active, so the game can go on updating
        // them.
        if (_p1Panel.BuffStatusCanvasGroup != null) _p1Panel.BuffStatusCanvasGroup.alpha = 0f;
        if (_p1Panel.AbnormalStatusCanvasGroup != null) _p1Panel.AbnormalStatusCanvasGroup.alpha = 0f;
    }

    // A revived player may ask for a bar again right away.
    internal static void OnRevived(Entity e)
    {
        _nextBarCheck.Remove(e.Pointer);
    }

    private static void Build(int players)
    {
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _rows.Clear();

        _root = new GameObject("SoulstoneCoopHud");
        UnityEngine.Object.DontDestroyOnLoad(_root);
        var canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Order -2 draws this canvas under the game's HUD at 0. The turn label sets its own higher
        // order below.
        canvas.sortingOrder = -2;   // below the game HUD (0)
        var scaler = _root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);

        // HudY is negated because the panel is anchored at the top-left corner, where y grows
        // downward. The height is 38 plus RowH for each player, so 3 players give 38 + 246 = 284.
        var panel = NewRect("Panel", _root.transform, new Vector2(Plugin.HudX.Value, -Plugin.HudY.Value), new Vector2(254, 38 + players * RowH));
        _panel = panel.gameObject;
        panel.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.45f);

        for (int i = 0; i < players; i++)
        {
            // Each row starts RowH lower than the one before it: row 0 at -8, row 1 at -90.
            float y = -8 - i * RowH;
            var label = NewText($"Label{i}", panel, new Vector2(12, y), new Vector2(240, 26), 22);
            label.color = PlayerColors[i % PlayerColors.Length];

            var frame = NewRect($"BarBg{i}", panel, new Vector2(12, y - 29), new Vector2(BarWidth, 10));
            frame.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.75f);
            var fillRect = NewRect($"Fill{i}", frame, Vector2.zero, new Vector2(BarWidth, 10));
            var fill = fillRect.gameObject.AddComponent<Image>();

            // The row's skill icons, left to right. They stay hidden until
            // RefreshIcons fills them.
            var row = new Row { Label = label, Fill = fill };
            for (int s = 0; s < MaxIcons; s++)
            {
                // The icons are spaced IconSize + 2 = 30 apart, so 8 icons reach 12 + 7·30 + 28 =
                // 250. That fits inside the 254-wide panel.
                var iconRect = NewRect($"Icon{i}_{s}", panel, new Vector2(12 + s * (IconSize + 2), y - 44), new Vector2(IconSize, IconSize));
                var icon = iconRect.gameObject.AddComponent<Image>();
                icon.raycastTarget = false;
                icon.preserveAspect = true;
                iconRect.gameObject.SetActive(false);
                row.Icons.Add(icon);
            }
            _rows.Add(row);
        }

        // Whose turn is next — at the top, big, so nobody misses it.
        var turnRect = NewRect("Turn", _root.transform, Vector2.zero, new Vector2(700, 50));
        turnRect.anchorMin = turnRect.anchorMax = new Vector2(0.5f, 1f);
        turnRect.pivot = new Vector2(0.5f, 1f);
        turnRect.anchoredPosition = new Vector2(0, -40);
        // A nested canvas of its own, so it draws above the game HUD.
        var turnCanvas = turnRect.gameObject.AddComponent<Canvas>();
        turnCanvas.overrideSorting = true;
        // overrideSorting lets the nested canvas leave the root's -2 order and draw at 500, above
        // the game's HUD.
        turnCanvas.sortingOrder = 500;
        _turnLabel = turnRect.gameObject.AddComponent<TextMeshProUGUI>();
        Loc.ApplyGameFont(_turnLabel, FontType.Body);
        _turnLabel.fontSize = 40;
        _turnLabel.alignment = TextAlignmentOptions.Center;
        _turnLabel.enableWordWrapping = false;
        _turnLabel.raycastTarget = false;
        _turnLabel.gameObject.SetActive(false);

        // The lives label sits just below the last row, inside the extra 38 of panel height.
        _livesLabel = NewText("Lives", panel, new Vector2(12, -8 - players * RowH), new Vector2(240, 26), 20);
        _livesLabel.color = new Color(1f, 0.9f, 0.5f);
    }

    private static RectTransform NewRect(string name, Transform parent, Vector2 pos, Vector2 size)
    {
        var go = new GameObject(name);
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0, 1);   // top-left corner
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return rt;
    }

    private static TextMeshProUGUI NewText(string name, Transform parent, Vector2 pos, Vector2 size, float fontSize)
    {
        var tmp = NewRect(name, parent, pos, size).gameObject.AddComponent<TextMeshProUGUI>();
        Loc.ApplyGameFont(tmp, FontType.BodySmall);
        tmp.fontSize = fontSize;
        tmp.fontStyle = FontStyles.Bold;
        tmp.enableWordWrapping = false;
        tmp.raycastTarget = false;
        tmp.outlineWidth = 0.15f;
        tmp.outlineColor = new Color32(0, 0, 0, 200);
        return tmp;
    }
}
