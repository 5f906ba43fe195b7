/*
 * Builds and drives a top-left party panel of up to seven rows while the local player is in a
 * co-op run. Build creates the whole hierarchy once and leaves it hidden. Tick then runs each
 * frame but does its work at most every 0.1 s: it hooks the join and leave events once, decides
 * whether to show, gathers one RowData per remote partner plus recently disconnected ones, and
 * pushes each onto a pre-built Row. A per-row text key means text is rebuilt only when the shown
 * values change, while bars are resized through Fill on every pass. An exception in Build or Tick
 * sets _failed, and the panel then stays off for the session.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Life;
using SoulstoneCoop.Net;

namespace SoulstoneCoop.Ui;

/// <summary>
/// While a co-op run is active, a panel in the top left shows each remote
/// player's health, level, XP, revives left and state (down, dead, away,
/// disconnected).
/// </summary>
internal static class PartyHud
{
    /// <summary>
    /// Starts null and is set only by Bind, so Bind must run before any Tick reaches ShouldShow.
    /// </summary>
    internal static ConfigEntry<bool> Enabled = null!;

    /// <summary>
    /// Offset of the first row from the top-left corner. Row i sits at Top + i * (RowH + Gap), so
    /// row 2 is at 64 + 2 * 58 = 180.
    /// </summary>
    private const float Left = 18f, Top = 64f;
    private const float RowW = 360f;
    private const float RowH = 54f;
    private const float Gap = 4f;
    /// <summary>
    /// X where the name, health bar and XP bar start, just right of the 48-unit character frame
    /// placed at x 9 (it ends at 57).
    /// </summary>
    private const float BarX = 64f;
    /// <summary>The rows are slightly see-through, so the screen never reads as covered.</summary>
    private const float Opacity = 0.90f;
    /// <summary>
    /// Rows are built once to this count. Collect drops any entry past it after sorting by slot.
    /// </summary>
    private const int MaxRows = 7;
    /// <summary>How long a left partner's last seen state is kept (disconnecting is
    /// silent, so a row fed by broadcasts would otherwise be frozen on whatever the
    /// last one said and read as still alive).</summary>
    private const float GoneSeconds = 30f;

    /// <summary>
    /// Apply picks the fill colour from the health fraction: above 0.5 is high, above 0.25 is mid,
    /// anything lower is low. HpLow also tints the name of a partner who is down or dead.
    /// </summary>
    private static readonly Color HpHigh = new Color(0.24f, 0.62f, 0.24f, 1f);
    private static readonly Color HpMid = new Color(0.78f, 0.56f, 0.10f, 1f);
    private static readonly Color HpLow = new Color(0.78f, 0.22f, 0.18f, 1f);
    private static readonly Color DownBg = new Color(0.22f, 0.02f, 0.02f, 0.9f);
    private static readonly Color BarBg = new Color(0f, 0f, 0f, 0.75f);
    private static readonly Color ReviveColor = new Color(0.72f, 0.45f, 0.04f, 1f);
    private static readonly Color XpColor = new Color(0.45f, 0.72f, 1f, 1f);
    /// <summary>
    /// Hex values used inside TextMeshPro rich-text color tags.
    /// </summary>
    private const string Gold = "#FFC700";
    private const string Muted = "#BEB4A5";
    private const string Bad = "#FF8080";

    /// <summary>
    /// Alive, Down and Dead come from the partner's health. Away means connected but outside the
    /// run. Gone marks an entry kept in GoneList after a disconnect.
    /// </summary>
    internal enum State : byte { Alive, Down, Dead, Gone, Away }

    /// <summary>
    /// A per-row snapshot rebuilt on every Collect. HpKnown and StatusKnown say whether the health
    /// and level/XP/revive fields hold received values. Progress is the revive fraction, read only
    /// while Down. Xp is used directly as the XP bar fraction, which Fill clamps to 0..1.
    /// </summary>
    internal sealed class RowData
    {
        /// <summary>
        /// Indexes LastInRun (eight entries) and orders the rows.
        /// </summary>
        public byte Slot;
        public State State;
        public string Name = "", CharName = "", AwayText = "";
        public bool HpKnown;
        public float Hp, MaxHp;
        public bool StatusKnown;
        public int Level;
        public int Revives;
        public float Xp;
        public float Progress;
        public bool Unstable;
        /// <summary>Their skill-tree prestige, or -1 when a partner has not shared it.</summary>
        public int Prestige = -1;
    }

    /// <summary>UI debug preview: rows to display straight away, no network needed.</summary>
    internal static List<RowData>? DebugRows;

    /// <summary>How many star marks may ride one row.</summary>
    private const int MaxStars = 5;
    private const float StarSize = 13f;

    /// <summary>
    /// The reusable UI of one row. Key holds the text key last applied, and setting it to empty
    /// forces Apply to rebuild the text.
    /// </summary>
    private sealed class Row
    {
        public RectTransform Rt = null!;
        public CanvasGroup Group = null!;
        public Image Strip = null!;
        public Image Icon = null!;
        public Image HpBg = null!;
        public Image HpFill = null!;
        public Image XpFill = null!;
        public Image RevIcon = null!;
        public RectTransform HpFillRt = null!;
        public RectTransform ReviveFillRt = null!;
        public RectTransform XpFillRt = null!;
        public TextMeshProUGUI Name = null!;
        public TextMeshProUGUI Level = null!;
        public TextMeshProUGUI Revives = null!;
        public TextMeshProUGUI BarText = null!;
        public Image? Frame;
        /// <summary>The star marks under the frame, hidden until a prestige arrives;
        /// ShownPrestige holds -2 meaning "not set yet" (0 is a real prestige).</summary>
        public readonly List<Image> Stars = new List<Image>();
        public int ShownPrestige = -2;
        public string Key = "";
    }

    /// <summary>
    /// Captured when a partner leaves, so his row can still be drawn once his session entry is
    /// gone. Since drives the 30 s timeout, and RunStart ties the entry to the run he left.
    /// </summary>
    private sealed class Gone
    {
        public byte Slot;
        public float Since;
        public float RunStart;
        public string Name = "";
        public string CharName = "";
    }

    /// <summary>The prestige sprites, taken from the game's own config asset. A failed
    /// lookup is retried at most every five seconds.</summary>
    private static PrestigeConfigSO? _prestige;
    /// <summary>
    /// Starts far in the past so the first lookup is never throttled.
    /// </summary>
    private static float _prestigeLookAt = -100f;

    /// <summary>
    /// Returns the cached config if there is one. Otherwise it scans all loaded instances, but at
    /// most once per five seconds of unscaled time, and returns null between tries.
    /// </summary>
    private static PrestigeConfigSO? PrestigeConfig()
    {
        if (_prestige != null) return _prestige;
        if (Time.unscaledTime - _prestigeLookAt < 5f) return null;
        _prestigeLookAt = Time.unscaledTime;
        foreach (var found in Resources.FindObjectsOfTypeAll<PrestigeConfigSO>())
            if (found != null) { _prestige = found; break; }
        if (_prestige != null)
            Plugin.StaticLog.LogInfo("[SoulstoneCoop][party] Prestige stars from the game's PrestigeConfigSO.");
        return _prestige;
    }

    /// <summary>
    /// A level of -1 hides every star without needing the config. The number of stars comes from
    /// the config and is clamped to 0..MaxStars. A throwing lookup or a missing sprite shows no
    /// stars.
    /// </summary>
    private static void SetPrestige(Row row, int level)
    {
        // ShownPrestige starts at -2, so even a first call with -1 runs once and hides the stars.
        if (row.ShownPrestige == level) return;
        PrestigeConfigSO? config = level < 0 ? null : PrestigeConfig();
        // ShownPrestige is left unchanged here, so the next Apply tries again once the config can
        // be found.
        if (level >= 0 && config == null) return;
        row.ShownPrestige = level;

        int count = 0;
        Sprite? sprite = null;
        if (config != null)
        {
            try
            {
                count = Mathf.Clamp(config.GetStarCountPerLevel(level), 0, MaxStars);
                sprite = config.GetStarSpritePerLevel(level);
            }
            catch (System.Exception ex)
            {
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop][party] Prestige {level}: {ex.Message}");
                count = 0;
            }
        }
        // Without a sprite nothing is drawn, whatever count the config gave.
        if (sprite == null) count = 0;

        // Centred under the character frame.
        float startX = 33f - count * StarSize * 0.5f;
        // Stars are centred on x 33, the frame's centre (9 + 48 / 2). For 3 stars, startX = 33 - 3
        // * 13 * 0.5 = 13.5, placing them at 13.5, 26.5 and 39.5.
        for (int i = 0; i < row.Stars.Count; i++)
        {
            var star = row.Stars[i];
            bool on = i < count;
            star.gameObject.SetActive(on);
            if (!on) continue;
            star.sprite = sprite;
            GameLook.TopLeft(star.rectTransform, startX + i * StarSize, 40f, StarSize, StarSize);
        }
    }

    /// <summary>When each slot was last seen in the run, so "Gone" can tell a
    /// disconnect from a partner who merely left the run for the menu or a reload.</summary>
    private static readonly float[] LastInRun = new float[8];

    /// <summary>A player's character icon, one per character the game ships.</summary>
    private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();

    private static readonly List<Row> Rows = new List<Row>();
    private static readonly List<RowData> Data = new List<RowData>();
    private static readonly List<Gone> GoneList = new List<Gone>();
    /// <summary>
    /// Stays null until Build succeeds. Tick and Visible treat null as not built.
    /// </summary>
    private static GameObject? _root;
    /// <summary>
    /// Once set, Tick returns at once for the rest of the session.
    /// </summary>
    private static bool _failed;
    private static bool _hooked;
    private static bool _shownLogged;
    /// <summary>
    /// Counts down by the frame delta, so the refresh runs about ten times per second.
    /// </summary>
    private static float _refreshTimer;
    private static float _telemetryTimer;
    /// <summary>
    /// The pointer of the UI manager whose sprites were last read. A different pointer means a new
    /// scene.
    /// </summary>
    private static nint _sceneSprites;
    /// <summary>
    /// Kept across scenes when a later search finds no sprite.
    /// </summary>
    private static Sprite? _revSprite;

    /// <summary>A partner who has been out of the run this long is not listed as disconnected when he leaves.</summary>
    private const float GoneWindow = 20f;

    internal static void Bind(ConfigFile cfg)
    {
        // Adds the "PartyHud" key in section "Coop", defaulting to on.
        Enabled = cfg.Bind("Coop", "PartyHud", true,
            "In a run, show a panel top left with each partner's health, level, XP, revives left and state (down, dead, disconnected).");
    }

    /// <summary>Whether the panel is on screen.</summary>
    internal static bool Visible => _root != null && _root.activeSelf;

    /// <summary>
    /// Creates a full-screen child with its own canvas, sorted at order -90 so canvases with a
    /// higher order draw over it. Its CanvasGroup fades everything to Opacity and blocks no
    /// raycasts, so clicks pass through. _root is assigned last, so a failure part-way leaves it
    /// null and Tick stays idle.
    /// </summary>
    internal static void Build(RectTransform parent)
    {
        try
        {
            var root = GameLook.Rect(parent, "PartyHud");
            GameLook.Stretch(root, 0f, 0f, 0f, 0f);
            var canvas = root.gameObject.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = -90;
            var rootFade = root.gameObject.AddComponent<CanvasGroup>();
            rootFade.alpha = Opacity;
            rootFade.interactable = false;
            rootFade.blocksRaycasts = false;
            // Clearing first means a second Build does not keep rows from the earlier hierarchy.
            Rows.Clear();
            for (int i = 0; i < MaxRows; i++)
                Rows.Add(MakeRow(root, i));
            KeepCharacterIcons(root);
            root.gameObject.SetActive(false);
            _root = root.gameObject;
        }
        catch (System.Exception e)
        {
            _failed = true;
            Plugin.StaticLog.LogError($"[SoulstoneCoop][party] Party panel could not be built: {e}");
        }
    }

    /// <summary>
    /// Row i is placed at Top + i * (RowH + Gap). Its own CanvasGroup lets Apply fade each row by
    /// state. The revive icon (x 254), the revive count (x 276) and the level (x 302 = RowW - 58)
    /// use fixed positions along the top line.
    /// </summary>
    private static Row MakeRow(RectTransform parent, int i)
    {
        var row = new Row();
        var panel = GameLook.Img(parent, $"Partner-{i + 1}", "Craft_Background_List_Frame", Image.Type.Simple,
            new Color(0f, 0f, 0f, 0.55f));
        row.Rt = panel.rectTransform;
        GameLook.TopLeft(row.Rt, Left, Top + i * (RowH + Gap), RowW, RowH);
        row.Group = row.Rt.gameObject.AddComponent<CanvasGroup>();

        // Player colour strip down the left edge.
        row.Strip = GameLook.Img(row.Rt, "Color", "-", Image.Type.Simple, Color.white);
        GameLook.TopLeft(row.Strip.rectTransform, 2f, 4f, 4f, RowH - 8f);

        var frameImg = GameLook.Img(row.Rt, "Icon-Frame", "Skill_Tree_Character_BGFrame", Image.Type.Simple,
            new Color(0f, 0f, 0f, 0.6f));
        GameLook.TopLeft(frameImg.rectTransform, 9f, 3f, RowH - 6f, RowH - 6f);
        row.Frame = frameImg;
        row.Icon = GameLook.Img(frameImg.rectTransform, "Icon", "-", Image.Type.Simple,
            Color.white);
        row.Icon.preserveAspect = true;
        GameLook.Stretch(row.Icon.rectTransform, 3f, 3f, 3f, 3f);

        row.Name = GameLook.Text(row.Rt, "Name", "", 25f, TextAlignmentOptions.MidlineLeft);
        GameLook.AutoSize(row.Name, 25f, 0.7f);
        row.Name.overflowMode = TextOverflowModes.Ellipsis;
        // The name gets 360 - 64 - 110 = 186 units, ending at 250, just before the revive icon.
        GameLook.TopLeft(row.Name.rectTransform, BarX, 0f, RowW - BarX - 110f, 26f);

        // The run HUD's revive sprite before the level; a small gold "+n" only
        // when that sprite could not be found.
        row.RevIcon = GameLook.Img(row.Rt, "Revives-Icon", "-", Image.Type.Simple, Color.white);
        row.RevIcon.preserveAspect = true;
        GameLook.TopLeft(row.RevIcon.rectTransform, 254f, 4f, 21f, 21f);
        row.Revives = GameLook.Text(row.Rt, "Revives", "", 20f, TextAlignmentOptions.MidlineLeft);
        GameLook.TopLeft(row.Revives.rectTransform, 276f, 0f, 26f, 26f);
        row.Level = GameLook.Text(row.Rt, "Level", "", 21f, TextAlignmentOptions.MidlineRight);
        GameLook.AutoSize(row.Level, 21f, 0.7f);
        GameLook.TopLeft(row.Level.rectTransform, RowW - 58f, 0f, 52f, 26f);

        // Both bars are 360 - 64 - 8 = 288 units wide.
        float barW = RowW - BarX - 8f;
        row.HpBg = GameLook.Img(row.Rt, "Health", "-", Image.Type.Simple, BarBg);
        var hpRt = row.HpBg.rectTransform;
        GameLook.TopLeft(hpRt, BarX, 27f, barW, 18f);
        row.HpFill = GameLook.Img(hpRt, "Fill", "-", Image.Type.Simple, HpHigh);
        row.HpFillRt = row.HpFill.rectTransform;
        // Health starts full, while the revive and XP fills start at zero, which Fill hides.
        Fill(row.HpFillRt, 1f);
        // Created after HpFill under the same background, so the revive fill draws over the health
        // fill.
        var revIcon = GameLook.Img(hpRt, "Revive", "-", Image.Type.Simple, ReviveColor);
        row.ReviveFillRt = revIcon.rectTransform;
        Fill(row.ReviveFillRt, 0f);
        // The bar's label sits in its OWN child above both fills, so the rising
        // revive progress never hides the mode or the health number.
        row.BarText = GameLook.Text(hpRt, "Text", "", 17f, TextAlignmentOptions.Center);
        GameLook.AutoSize(row.BarText, 17f, 0.7f);
        GameLook.Stretch(row.BarText.rectTransform, 2f, -2f, 2f, -2f);
        // Outline failures are swallowed so the row still builds, just without an outline.
        try
        {
            row.BarText.outlineWidth = 0.25f;
            row.BarText.outlineColor = new Color32(0, 0, 0, 255);
        }
        catch { }

        var xpBg = GameLook.Img(row.Rt, "Experience", "-", Image.Type.Simple, BarBg);
        GameLook.TopLeft(xpBg.rectTransform, BarX, 47f, barW, 5f);
        row.XpFill = GameLook.Img(xpBg.rectTransform, "Fill", "-", Image.Type.Simple, XpColor);
        row.XpFillRt = row.XpFill.rectTransform;
        Fill(row.XpFillRt, 0f);

        // Star marks under the frame, sized to the level's star count.
        for (int s = 0; s < MaxStars; s++)
        {
            var star = GameLook.Img(row.Rt, $"Prestige-Star-{s + 1}", "-", Image.Type.Simple, Color.white);
            star.preserveAspect = true;
            // Stars stay hidden until SetPrestige shows some.
            star.gameObject.SetActive(false);
            row.Stars.Add(star);
        }

        // Rows stay hidden until Apply gives them data.
        row.Rt.gameObject.SetActive(false);
        return row;
    }

    /// <summary>
    /// Each character icon is copied into a parked, hidden node and kept for as
    /// long as the panel lives.
    /// </summary>
    private static void KeepCharacterIcons(RectTransform parent)
    {
        // The holder is inactive, so the parked Images never draw but keep a reference to each
        // sprite. Icons is keyed by CharactersType enum name, which IconOf matches against a
        // partner's character name.
        var holder = GameLook.Rect(parent, "Icons");
        holder.gameObject.SetActive(false);
        foreach (string c in System.Enum.GetNames(typeof(CharactersType)))
        {
            Sprite? s = GameLook.CharacterIcon(c);
            if (s == null) continue;
            Icons[c] = s;
            var node = GameLook.Rect(holder, c);
            var img = node.gameObject.AddComponent<Image>();
            img.sprite = s;
        }
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][party] Party panel built, {Icons.Count} character icons kept.");
    }

    /// <summary>
    /// Uses the kept sprite first, then falls back to a fresh lookup for names not kept or a sprite
    /// Unity reports as destroyed.
    /// </summary>
    private static Sprite? IconOf(string character)
    {
        if (Icons.TryGetValue(character, out var s) && s != null) return s;
        return GameLook.CharacterIcon(character);
    }

    /// <summary>
    /// Sizes a bar by its anchors. anchorMax.x is the fraction of the parent's width, with a 1-unit
    /// inset, plus a right inset only when full; for example 0.4 spans the left 40 %. Zero hides
    /// the object. The early return skips rect changes when the fraction and active state already
    /// match.
    /// </summary>
    private static void Fill(RectTransform rt, float frac)
    {
        frac = Mathf.Clamp01(frac);
        if (rt.anchorMin.x == 0f && Mathf.Approximately(rt.anchorMax.x, frac)
            && rt.gameObject.activeSelf == frac > 0f)
            return;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = new Vector2(frac, 1f);
        rt.pivot = new Vector2(0f, 0.5f);
        rt.offsetMin = new Vector2(1f, 1f);
        rt.offsetMax = new Vector2(frac >= 1f ? -1f : 0f, -1f);
        rt.gameObject.SetActive(frac > 0f);
    }

    internal static void Tick(float dt)
    {
        if (_failed || _root == null) return;
        try
        {
            EnsureHooked();
            _refreshTimer -= dt;
            if (_refreshTimer > 0f) return;
            // Reset to a fixed 0.1 s rather than added to, so a long frame does not trigger
            // catch-up refreshes.
            _refreshTimer = 0.1f;

            bool visible = ShouldShow();
            if (visible) Collect();
            // Even when allowed to show, the panel stays hidden with no rows.
            visible &= Data.Count > 0;
            if (_root.activeSelf != visible) _root.SetActive(visible);
            if (!visible) return;

            TakeSceneSprites();
            for (int i = 0; i < Rows.Count; i++)
                Apply(Rows[i], i < Data.Count ? Data[i] : null);
            if (!_shownLogged)
            {
                _shownLogged = true;
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][party] Party panel shown: {Data.Count} row(s), revive icon={_revSprite?.name ?? "-"}, " +
                    $"screen {Screen.width}x{Screen.height}.");
            }
            Telemetry(dt);
        }
        catch (System.Exception e)
        {
            // Any error turns the panel off for good rather than retrying every tick.
            _failed = true;
            Plugin.StaticLog.LogError($"[SoulstoneCoop][party] Party panel disabled: {e}");
            if (_root != null) _root.SetActive(false);
        }
    }

    /// <summary>
    /// Subscribes once, on the first Tick after Build. On leave, a Gone entry replaces any earlier
    /// one for that slot, but only if the local player is in the run and the partner was in the run
    /// or seen in it within GoneWindow. For example, a partner who went to the menu 25 s ago and
    /// then disconnects gives 25 &gt;= 20, so no row is added. Joining again removes the slot's
    /// entry.
    /// </summary>
    private static void EnsureHooked()
    {
        if (_hooked) return;
        _hooked = true;
        Players.Left += slot =>
        {
            var remote = CoopSession.Get(slot);
            if (remote == null || !CoopSession.LocalInRun
                || (!remote.InRun && Time.unscaledTime - LastInRun[slot] >= GoneWindow))
                return;
            GoneList.RemoveAll(g => g.Slot == slot);
            GoneList.Add(new Gone
            {
                Slot = slot,
                Name = remote.Name,
                CharName = remote.Info.CharacterName,
                Since = Time.unscaledTime,
                RunStart = CoopSession.LocalRunStartTime,
            });
        };
        Players.Joined += slot => GoneList.RemoveAll(g => g.Slot == slot);
    }

    private static bool ShouldShow()
    {
        // Checked first so a disabled panel does no other work.
        if (!Enabled.Value) return false;
        if (!CoopSession.LocalInRun || CoopSession.StageTransition
            || GameState.LocalPlayerEntity == null) return false;
        // Nobody else is connected and nobody recently left: nothing to show.
        if (DebugRows == null && Players.OtherCount == 0 && GoneList.Count == 0) return false;
        // Errors reading the UI manager are ignored, and the panel then shows.
        try
        {
            var ui = GameManagerUtil.GameplayUIManager;
            if (ui != null && ui.ForceHideGameplayElements) return false;
        }
        catch { }
        return true;
    }

    /// <summary>
    /// Debug rows replace all live data, capped at MaxRows. Otherwise the code prunes GoneList of
    /// entries older than GoneSeconds, entries from another run start, and slots present again. It
    /// then builds one row per remote and appends the remaining Gone entries.
    /// </summary>
    private static void Collect()
    {
        Data.Clear();
        if (DebugRows != null)
        {
            for (int i = 0; i < DebugRows.Count && i < MaxRows; i++) Data.Add(DebugRows[i]);
            return;
        }

        float now = Time.unscaledTime;
        GoneList.RemoveAll(g => now - g.Since > GoneSeconds
            || !Mathf.Approximately(g.RunStart, CoopSession.LocalRunStartTime) || Players.IsPresent(g.Slot));

        foreach (var remote in CoopSession.Remotes)
        {
            var d = new RowData
            {
                Slot = remote.Slot,
                Name = remote.Name,
                CharName = remote.Info.CharacterName,
                Unstable = NetworkManager.IsUnstable(remote.Slot),
                Prestige = remote.Info.Prestige,
            };
            // Updated only while Collect runs, which is only while ShouldShow allows the panel.
            if (remote.InRun) LastInRun[remote.Slot] = now;

            // A partner outside the run shows where he is instead of his health.
            if (!remote.InRun)
            {
                d.State = State.Away;
                d.AwayText = remote.ChangingScene
                    ? Loc.T(remote.Place == LobbyPlace.Transition ? "place.transition" : "place.loading")
                    : Loc.T("place.menu");
                Data.Add(d);
                continue;
            }

            var health = SoulstoneCoop.Life.PartnerHealth.Of(remote.Slot);
            d.HpKnown = health.Known;
            d.Hp = health.Health;
            d.MaxHp = health.MaxHealth;
            // Dead wins. Down comes from the health data, or from CoopLife when no health is
            // known. For example, unknown health combined with a CoopLife down gives Down.
            d.State = health.Dead ? State.Dead
                : health.Down || (CoopLife.IsRemoteDown(remote.Slot) && !health.Known) ? State.Down
                : State.Alive;
            if (d.State == State.Down) d.Progress = CoopLife.ProgressOf(remote.Slot);
            var st = SoulstoneCoop.Life.PartyStatus.Of(remote.Slot);
            d.StatusKnown = st.Known;
            d.Level = st.Level;
            d.Xp = st.Xp;
            d.Revives = st.Revives;
            Data.Add(d);
        }
        foreach (var g in GoneList)
            Data.Add(new RowData { Slot = g.Slot, Name = g.Name, CharName = g.CharName, State = State.Gone });

        // Sorting by slot keeps each partner on a stable row as entries come and go.
        Data.Sort((a, b) => a.Slot.CompareTo(b.Slot));
        if (Data.Count > MaxRows) Data.RemoveRange(MaxRows, Data.Count - MaxRows);
    }

    /// <summary>
    /// Null data hides the row and clears its key, so a reused row always rebuilds its text. The
    /// fade is 0.6 for Dead, 0.5 for Gone, 0.65 for Away and 1 otherwise.
    /// </summary>
    private static void Apply(Row row, RowData? d)
    {
        var go = row.Rt.gameObject;
        if (d == null)
        {
            if (go.activeSelf) go.SetActive(false);
            row.Key = "";
            return;
        }
        if (!go.activeSelf) go.SetActive(true);

        bool present = d.State is State.Alive or State.Down or State.Dead;
        float alpha = d.State == State.Dead ? 0.6f : d.State == State.Gone ? 0.5f : d.State == State.Away ? 0.65f : 1f;
        if (!Mathf.Approximately(row.Group.alpha, alpha)) row.Group.alpha = alpha;

        // Rebuild text only when something changed (text layout is the expensive part).
        string key = $"{d.Slot}|{d.Name}|{d.CharName}|{d.State}|{d.AwayText}|{d.Unstable}|{(d.HpKnown ? Mathf.CeilToInt(d.Hp) : -1)}|" +
                     $"{Mathf.RoundToInt(d.MaxHp)}|{(d.StatusKnown ? d.Level : -1)}|{d.Revives}|{Mathf.RoundToInt(d.Progress * 100f)}|{Loc.Version}";
        if (key != row.Key)
        {
            row.Key = key;
            var pc = GhostOverhead.ColorFor(d.Slot);
            // The slot colour, faded to 0.4 alpha for rows whose partner is not in the run.
            row.Strip.color = d.State is State.Gone or State.Away ? new Color(pc.r, pc.g, pc.b, 0.4f) : pc;
            var icon = IconOf(d.CharName);
            row.Icon.sprite = icon;
            row.Icon.enabled = icon != null;
            row.Icon.color = d.State is State.Dead or State.Gone ? new Color(0.45f, 0.45f, 0.45f, 1f) : Color.white;
            string pcHex = ColorUtility.ToHtmlStringRGB(d.State == State.Down || d.State == State.Dead ? HpLow : pc);
            string unstable = d.Unstable && d.State != State.Gone
                ? $" <size=70%><color={Bad}>{Loc.T("st.unstable_tag")}</color></size>" : "";
            row.Name.text = $"<color=#{pcHex}>{d.Name}</color>{unstable}";
            row.Level.text = present && d.StatusKnown ? $"<color={Gold}>{Loc.T("party.level", ("n", d.Level))}</color>" : "";
            bool showRevives = present && d.StatusKnown && d.Revives > 0;
            // The icon needs the scene sprite; without it the count falls back to the gold "+n"
            // text.
            row.RevIcon.gameObject.SetActive(showRevives && _revSprite != null);
            row.Revives.gameObject.SetActive(showRevives);
            if (showRevives)
                row.Revives.text = _revSprite != null ? $"x{d.Revives}" : $"<color={Gold}>+{d.Revives}</color>";
            // A Down partner with progress above 0.5 % shows the revive percentage, otherwise the
            // down label. Alive shows ceiled health over rounded max, or "-" when health is
            // unknown.
            row.BarText.text = d.State switch
            {
                State.Down when d.Progress > 0.005f => Loc.T("party.reviving", ("pct", Mathf.RoundToInt(d.Progress * 100f))),
                State.Down => $"<color={Bad}>{Loc.T("party.down")}</color>",
                State.Dead => $"<color={Bad}>{Loc.T("party.dead")}</color>",
                State.Gone => $"<color={Muted}>{Loc.T("party.gone")}</color>",
                State.Away => $"<color={Muted}>{d.AwayText}</color>",
                _ => d.HpKnown ? $"{Mathf.CeilToInt(d.Hp)} / {Mathf.RoundToInt(d.MaxHp)}" : "-",
            };
        }
        // A disconnected partner's row shows no prestige stars.
        SetPrestige(row, d.State == State.Gone ? -1 : d.Prestige);

        // Only alive partners with a known, positive max fill the health bar. For example, 30 /
        // 100 gives 0.3, which is the mid colour. Every other state gives 0, and Fill hides the
        // fill.
        float hpFrac = d.State == State.Alive && d.HpKnown && d.MaxHp > 0f ? d.Hp / d.MaxHp : 0f;
        row.HpBg.color = d.State == State.Down ? DownBg : BarBg;
        row.HpFill.color = hpFrac > 0.5f ? HpHigh : hpFrac > 0.25f ? HpMid : HpLow;
        Fill(row.HpFillRt, hpFrac);
        // While Down, the revive fill grows over the health background from Progress.
        Fill(row.ReviveFillRt, d.State == State.Down ? d.Progress : 0f);
        Fill(row.XpFillRt, present && d.StatusKnown ? d.Xp : 0f);
    }

    /// <summary>
    /// The revive sprite out of the run's own death guard panel, re-read whenever
    /// the UI manager (so the scene) changes, then pushed to every row. The first
    /// sprite whose name does not look like a frame or backdrop wins.
    /// </summary>
    private static void TakeSceneSprites()
    {
        // The pointer is recorded before the search, so a failing search is not retried until the
        // UI manager changes again.
        var ui = GameManagerUtil.GameplayUIManager;
        if (ui == null || ui.Pointer == _sceneSprites) return;
        _sceneSprites = ui.Pointer;

        try
        {
            var panel = Object.FindObjectOfType<DeathGuardPanelReferences>(true);
            Sprite? pick = null;
            if (panel != null)
            {
                foreach (var img in panel.GetComponentsInChildren<Image>(true))
                {
                    var s = img != null ? img.sprite : null;
                    if (s == null) continue;
                    string n = s.name;
                    Plugin.StaticLog.LogInfo($"[SoulstoneCoop][party] Death guard panel image '{img.name}': sprite '{n}' {s.rect.width:F0}x{s.rect.height:F0}.");
                    // Every image is logged, but only the first sprite passing the name filter is
                    // picked.
                    if (pick == null && !n.Contains("Frame") && !n.Contains("Background") && !n.Contains("BG"))
                        pick = s;
                }
            }
            if (pick != null) _revSprite = pick;
            // Rebuild every row's revive icon on the next Apply pass.
            foreach (var row in Rows)
            {
                // Set even when no sprite was ever found. Clearing Key makes the next Apply
                // rebuild the text, so the icon or "+n" fallback matches.
                row.RevIcon.sprite = _revSprite;
                row.Key = "";
            }
        }
        catch (System.Exception e)
        {
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][party] Reading the run HUD's sprites: {e.Message}");
        }
    }

    /// <summary>
    /// Tick calls this once per refresh with the frame delta. Counting each call as at least 0.1 s
    /// keeps the log line at about one every five seconds, holding the local player's status and
    /// every row's state.
    /// </summary>
    private static void Telemetry(float dt)
    {
        _telemetryTimer += Mathf.Max(dt, 0.1f);
        if (_telemetryTimer < 5f) return;
        _telemetryTimer = 0f;
        var parts = new List<string>();
        foreach (var d in Data)
            parts.Add($"{d.Slot}:{d.State} hp={(d.HpKnown ? $"{d.Hp:F0}/{d.MaxHp:F0}" : "?")} lv={(d.StatusKnown ? d.Level.ToString() : "?")} " +
                      $"xp={d.Xp:F2} rev={d.Revives}{(d.State == State.Down ? $" prog={d.Progress:F2}" : "")}");
        string local = SoulstoneCoop.Life.PartyStatus.ReadLocal(out int mlevel, out float mxp, out int mrev)
            ? $"me lv={mlevel} xp={mxp:F2} rev={mrev}" : "me ?";
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][party] {local} | {string.Join(" | ", parts)} {SoulstoneCoop.Life.PartyStatus.TakeStats()}{(DebugRows != null ? " (fake rows)" : "")}");
    }
}
