using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SoulstoneCoop;

internal static partial class CoopOptionsTab
{
    /// <summary>
    /// One row of our page: a clone of one of the General page's rows, with a checkbox, a slider or a button of its own.
    /// </summary>
    private sealed class Row
    {
        public GameObject Root;
        public TooltipReferences Tip;
        public Image Checkbox;   // the row's own checkbox, if the row has one
        public Button Button;    // checkbox row: toggles on click and on the south button too
        public Slider Slider;    // slider row
        public TextMeshProUGUI Value;
        public Func<bool> Get;   // checkbox rows
        public Action<bool> Set;
        public ConfigEntry<float> Number;   // slider rows
        public float Min, Max, Step;
        public string LogName;
        public Func<bool> Usable;       // null: always usable
        public CanvasGroup Fade;        // dims the row's label and value when the setting does nothing right now
        public Func<string> Details;    // the tooltip shown for this row: hover with a mouse, select with a gamepad
        public TextMeshProUGUI Label;   // the row's own name, kept in the new language
        public Func<string> Name;
        public string TipText;          // what the tooltip is showing, to do nothing while nothing changes
        // The style row selects with a dropdown: while one of them is expanded the page leaves the pad alone.
        public TMP_Dropdown Dropdown;

        /// <summary>
        /// A row with no Usable function counts as always usable.
        /// </summary>
        public bool IsUsable => Usable == null || Usable();

        /// <summary>How a slider row's number reads (a percentage by default).</summary>
        public Func<float, string> Format;
        /// <summary>What a slider row's face shows while it is not usable.</summary>
        public Func<float> Shown;
        /// <summary>The slider's value as text.</summary>
        public string Text(float v) => Format != null ? Format(v) : $"{Mathf.RoundToInt(v * 100f)}%";

        /// <summary>The part that takes the pad's selection: a dropdown is a Selectable, so pressing South opens its list.</summary>
        public Selectable Selectable => Slider != null ? Slider : Dropdown != null ? (Selectable)Dropdown : Button;

        /// <summary>The frame of the last toggle.</summary>
        public int ToggledFrame = -1;
    }
    static readonly List<Row> _rows = new();
    static readonly List<Button> _dropButtons = new();
    /// <summary>
    /// Slot 0 holds the 2-player style and slot 1 the 3-4 player style, matching StyleOf(p == 1).
    /// </summary>
    static readonly TMP_Dropdown[] _styleDds = new TMP_Dropdown[2]; // [0] the 2-player style dropdown, [1] the 3-4 one
    static int _dropOpenedFrame = -1;
    static readonly List<Transform> _tabColumn = new();
    static int _rowSel;
    static Sprite _checkOn, _checkOff;
    // The camera style's own row: a button and a list with one option per style.
    static Row _styleRow;
    static GameObject _styleButton;
    static GameObject _dropRoot;
    static bool _dropOpen;
    static int _dropSel;
    static Sprite _selectedSprite, _unselectedSprite;
    static string _rowsLang; // the language the clones' names are in
    static OptionsScreenPanel _panel;
    static GameObject _tab;
    static GameObject _page;
    static Button _lastTab;
    static OptionsType? _lastTabType;

    /// <summary>The page in the General page's own style: clones of its first checkbox row and of its cooldown slider row,
    /// placed in a column of eight. False (nothing built) when the General page's rows are not found.</summary>
    static bool BuildRows(OptionsScreenPanel panel)
    {
        _rows.Clear();
        try
        {
            var general = panel.GeneralPanel;
            var check = general?.AutoLevelUpItem;
            if (general == null || check == null || check.Checkbox == null)
            {
                Plugin.Log.LogWarning("[Options] General rows not found: big buttons instead.");
                return false;
            }
            var gt = general.transform;
            // The rows are clones of General's first checkbox row and of its cooldown slider row.
            Canvas.ForceUpdateCanvases();
            _checkOn = general.CheckboxSelectedSprite;
            _checkOff = general.CheckboxUnselectedSprite;
            var checkRoot = RowRoot(check.transform, gt,
                t => NameLabel(t, check.Tooltip?.transform, check.Checkbox.transform) != null, t => t.GetComponentsInChildren<OptionsCheckboxItem>(true).Length == 1);
            if (checkRoot == null)
            {
                Plugin.Log.LogWarning("[Options] checkbox row not found: big buttons instead. " + Chain(check.transform, gt));
                return false;
            }
            Transform sliderRoot = null;
            if (general.CooldownSlider != null)
                sliderRoot = RowRoot(general.CooldownSlider.transform, gt,
                    t => NameLabel(t, general.CooldownSlider.transform, general.CooldownLabel != null ? general.CooldownLabel.transform : null) != null,
                    t => t.GetComponentsInChildren<Slider>(true).Length == 1);
            // The page's row places, measured from the game's own checkbox rows.
            var ys = new List<float>();
            foreach (var item in general.GetComponentsInChildren<OptionsCheckboxItem>(true))
            {
                // Each checkbox's own row: the nearest parent with a name that holds no other checkbox.
                var root = RowRoot(item.transform, gt,
                    t => NameLabel(t, item.Tooltip?.transform, item.Checkbox?.transform) != null,
                    t => t.GetComponentsInChildren<OptionsCheckboxItem>(true).Length == 1);
                if (root == null) continue;
                var y = gt.InverseTransformPoint(root.position).y;
                // Checkboxes within one unit of a y already seen count as the same row. This keeps
                // items that share a line from adding a pitch of zero.
                if (!ys.Exists(v => Math.Abs(v - y) < 1f)) ys.Add(y);
            }
            // Sorted from the highest y down, so ys[0] is the top row and every pitch ys[i-1] -
            // ys[i] is positive.
            ys.Sort((a, b) => b.CompareTo(a));
            Plugin.Log.LogInfo($"[Options] General rows at y {string.Join(", ", ys.ConvertAll(v => v.ToString("0")))} (checkbox row '{checkRoot.name}').");
            // At least three row places are needed, which gives two or more pitches for the
            // median. With fewer, the simpler page is built.
            if (ys.Count < 3)
            {
                Plugin.Log.LogWarning("[Options] General row places not found: big buttons instead. " + Chain(check.transform, gt));
                return false;
            }
            // The new page copies the General page's anchors, size and scale, so positions
            // measured in General's space map onto it one to one.
            var gtr = gt.TryCast<RectTransform>();
            var page = new GameObject("CoopOptionsPage");
            var pr = page.AddComponent<RectTransform>();
            pr.SetParent(gtr.parent, false);
            pr.anchorMin = gtr.anchorMin; pr.anchorMax = gtr.anchorMax; pr.pivot = gtr.pivot;
            pr.anchoredPosition = gtr.anchoredPosition; pr.sizeDelta = gtr.sizeDelta;
            pr.localScale = gtr.localScale;
            pr.SetAsLastSibling();
            // The rows from the first place down, the camera style's first.
            var slot = 0;
            float top, gap;
            float Y(int i) => top - gap * i;

            // A checkbox row: General's first checkbox row with its name, setting and tooltip.
            Row RowCheckBox(Func<string> name, Func<bool> get, Action<bool> set, Func<string> details)
            {
                var row = CloneRow(checkRoot, page.transform, gt, Y(slot++), name, check.Tooltip?.transform, check.Checkbox.transform);
                row.Tip = Counterpart<TooltipReferences>(checkRoot, row.Root.transform, check.Tooltip);
                row.Checkbox = Counterpart<Image>(checkRoot, row.Root.transform, check.Checkbox);
                row.Button = row.Checkbox != null ? (row.Checkbox.GetComponent<Button>() ?? row.Checkbox.GetComponentInParent<Button>()) : null;
                if (row.Button == null) row.Button = row.Root.GetComponentInChildren<Button>(true);
                row.Get = get;
                row.Set = set;
                row.Details = details;
                if (row.Button != null)
                {
                    // A fresh event drops the listeners cloned from the game's row. Without this,
                    // clicking our row would also change the game's own setting.
                    row.Button.onClick = new Button.ButtonClickedEvent();
                    var captured = row;
                    row.Button.onClick.AddListener((UnityEngine.Events.UnityAction)(() => Toggle(captured)));
                }
                _rows.Add(row);
                return row;
            }

            // A slider row: General's cooldown slider row, its slider bound to a setting. Null without a slider to copy.
            Row RowSlider(Func<string> name, string logName, ConfigEntry<float> entry, float min, float max, float step, Func<string> details)
            {
                if (sliderRoot == null) return null;
                var row = CloneRow(sliderRoot, page.transform, gt, Y(slot++), name, general.CooldownSlider.transform,
                    general.CooldownLabel != null ? general.CooldownLabel.transform : null);
                row.Slider = Counterpart<Slider>(sliderRoot, row.Root.transform, general.CooldownSlider);
                row.Value = general.CooldownLabel != null ? Counterpart<TextMeshProUGUI>(sliderRoot, row.Root.transform, general.CooldownLabel) : null;
                row.Tip = general.CooldownTooltip != null ? Counterpart<TooltipReferences>(sliderRoot, row.Root.transform, general.CooldownTooltip) : null;
                row.Details = details;
                row.Number = entry;
                row.Min = min;
                row.Max = max;
                row.Step = step;
                row.LogName = logName;
                if (row.Slider != null)
                {
                    // The cloned slider's listeners are dropped for the same reason. This slider's
                    // value is read back each frame in RowsUpdate instead of through events.
                    row.Slider.onValueChanged = new Slider.SliderEvent();
                    // Whole numbers are turned off because the ranges here span 1 or less, such as
                    // 0.5 to 1. Whole-number steps would allow only the two ends.
                    row.Slider.wholeNumbers = false;
                    row.Slider.minValue = min;
                    row.Slider.maxValue = max;
                    row.Slider.SetValueWithoutNotify(entry.Value);
                    _rows.Add(row);
                    return row;
                }
                // A slider row whose slider was not found is removed and never enters _rows, so
                // every slider row in _rows has a Slider.
                UnityEngine.Object.Destroy(row.Root);
                return null;
            }

            // The game's own spacing: the median pitch between its rows.
            var diffs = new List<float>();
            for (var i = 1; i < ys.Count; i++) diffs.Add(ys[i - 1] - ys[i]);
            diffs.Sort();
            // The median pitch between neighbouring General rows is used, so that one uneven gap
            // does not decide the spacing. With rows at y 300, 240, 180 and 110 the sorted pitches
            // are 60, 60 and 70, and index 3 / 2 = 1 gives a gap of 60.
            gap = diffs[diffs.Count / 2];
            top = ys[0];
            // The interface page's minimap position row, measured like the General rows (its tooltip and dropdown skipped).
            var interfacePanel = panel.InterfacePanel;
            var mapDd = interfacePanel != null ? interfacePanel.MinimapScreenPositionDropdown : null;
            Transform mapRoot = null;
            if (mapDd != null)
            {
                var ifaceT = interfacePanel.transform;
                var mapTipT = interfacePanel.MinimapScreenPositionTooltip != null ? interfacePanel.MinimapScreenPositionTooltip.transform : null;
                mapRoot = RowRoot(mapDd.transform, ifaceT,
                    t => NameLabel(t, mapTipT, mapDd.transform) != null || WordLabel(t, mapDd.transform) != null,
                    t => t.GetComponentsInChildren<TMP_Dropdown>(true).Length == 1 && t.GetComponentsInChildren<Slider>(true).Length == 0
                         && t.GetComponentsInChildren<OptionsCheckboxItem>(true).Length == 0);
                if (mapRoot != null) top = gt.InverseTransformPoint(mapRoot.position).y;
                // A map row too far from General's first row is not used.
                if (Math.Abs(top - ys[0]) > gap * 4f) top = ys[0];
            }
            // At most eight rows, sharing the page's height.
            const int maxRows = 8;
            var pageRect = gtr.rect;
            // A touch roomier than the game's own spacing, as long as the rows fit in 90% of the page.
            gap = Math.Min(gap * 1.2f, pageRect.height * 0.9f / Math.Max(1, maxRows));
            var middle = pageRect.center.y;
            var middleSource = "page middle";
            // The rows centre on the Status Effects page's checkboxes where there are any.
            try
            {
                var fxPanel = panel.StatusEffectsPanel;
                if (fxPanel != null)
                {
                    var lo = float.MaxValue; var hi = float.MinValue; var n = 0;
                    foreach (var fxCb in fxPanel.GetComponentsInChildren<OptionsCheckboxItem>(true))
                    {
                        var y = gt.InverseTransformPoint(fxCb.transform.position).y;
                        lo = Math.Min(lo, y); hi = Math.Max(hi, y); n++;
                    }
                    // At least two Status Effects checkboxes are needed, spread over more than
                    // half a gap, before their midpoint replaces the page's middle. A single
                    // checkbox, or several on one line, would give no usable centre.
                    if (n >= 2 && hi - lo > gap * 0.5f) { middle = (lo + hi) * 0.5f; middleSource = $"Status Effects rows ({n}, {lo:0}..{hi:0})"; }
                }
            }
            catch { }
            // The first row sits 3.5 gaps above the middle, which spreads the eight slots evenly
            // around it. With a middle of 0 and a gap of 45, slot 0 is at 157.5 and slot 7 at
            // -157.5.
            top = middle + gap * (maxRows - 1) * 0.5f;
            // KeepCentred later moves this same y onto the middle of the tab column, so it must be
            // the middle used for the slots.
            _rowsMiddle = middle;
            Plugin.Log.LogInfo($"[Options] Co-op rows from y {top:0} every {gap:0}, centred on {middle:0} ({middleSource}; page {pageRect.yMin:0}..{pageRect.yMax:0}; General's first row {ys[0]:0}; map visibility row {(mapRoot != null ? "found" : "not found")}).");
            if (mapRoot == null && mapDd != null)
                Plugin.Log.LogInfo("[Options] map visibility row: " + Chain(mapDd.transform, interfacePanel.transform));
            var camButton = panel.CameraPanel != null ? panel.CameraPanel.KeyboardButtonImage : null;
            if (camButton != null)
            {
                // The camera style's row first: a copy of the map row's dropdown where that works, else our own button and list.
                var styleY = Y(slot++);
                // StyleDropdownRow is tried first for the 2-player style. Only if it succeeds is
                // it called again for the 3-4 player style, in the next slot. If it fails, the
                // button-and-list row stands in for the 2-player style alone.
                if (mapRoot == null || !StyleDropdownRow(false, page.transform, interfacePanel.transform, mapRoot, mapDd,
                        interfacePanel.MinimapScreenPositionTooltip, styleY, check.Checkbox.rectTransform))
                    StyleRow(page.transform, gt, checkRoot, check, camButton.gameObject, styleY, panel.CameraPanel);
                else StyleDropdownRow(true, page.transform, interfacePanel.transform, mapRoot, mapDd,
                    interfacePanel.MinimapScreenPositionTooltip, Y(slot++), check.Checkbox.rectTransform);
            }
            // Camera zoom: it only does something with a split screen camera.
            var zoom = RowSlider(() => Loc.T("Camera zoom", "Zoom da câmera"), "camera zoom", Plugin.SplitViewZoom, 1f, 2f, 0.05f,
                () => Loc.T("Split screen: how far the camera is, the same whether the screen is whole or split. 100% = the solo game's distance; 200% = twice as far.", "Tela dividida: a distância da câmera, a mesma com a tela inteira ou dividida. 100% = a distância do jogo solo; 200% = o dobro.") + (AnySplit() ? "" : Loc.T("\n\nOnly with a split screen camera.", "\n\nSó com uma câmera de tela dividida.")));
            if (zoom != null)
            {
                // Zoom is usable only while one of the two camera styles can split. Otherwise
                // RowsUpdate dims and locks it.
                zoom.Usable = AnySplit;
                // The CanvasGroup dims the whole row. An existing one is reused rather than a
                // second being added.
                zoom.Fade = zoom.Root.GetComponent<CanvasGroup>() ?? zoom.Root.AddComponent<CanvasGroup>();
            }
            RowCheckBox(() => Loc.T("Low quality cameras", "Câmeras em qualidade baixa"), () => Plugin.LowQualityCameras.Value, v => ChooseLowQuality(v),
                () => Loc.T("On: with 3 or 4 players and a split screen camera, every player's screen, P1's too, is drawn without shadows and image effects.\n\nOff: high quality, which can cost a lot of performance with 3 or 4 screens. With 2 players the screens always keep their full quality.", "Ligado: com 3 ou 4 jogadores e uma câmera de tela dividida, a tela de cada jogador, inclusive a do P1, é desenhada sem sombras e sem efeitos de imagem.\n\nDesligado: qualidade alta, que pode pesar muito no desempenho com 3 ou 4 telas. Com 2 jogadores as telas sempre ficam em qualidade total.") + (AnySplit() ? "" : Loc.T("\n\nOnly with a split screen camera.", "\n\nSó com uma câmera de tela dividida.")));
            RowCheckBox(() => Loc.T("Shared buffs", "Buffs compartilhados"), () => Plugin.SharedBuffs.Value, v => ChooseBuffs(v),
                () => Loc.T("On: with everyone on screen, the buffs of your skills count for the whole group (unique skills excepted).\n\nOff: each player keeps the buffs of their own skills.", "Ligado: com todos na tela, os buffs das suas habilidades valem para o grupo todo (menos as habilidades únicas).\n\nDesligado: cada jogador fica só com os buffs das próprias habilidades."));
            // Enemies on screen, 50% to 100% of the game's own target.
            RowSlider(() => Loc.T("Enemies on screen", "Inimigos na tela"), "enemies on screen", Plugin.SpawnFillTarget, 0.5f, 1f, 0.05f,
                () => Loc.T("How many enemies the game tries to keep alive, compared to its own target (50% to 100%). Lower = lighter matches.", "Quantos inimigos o jogo tenta manter vivos, em relação ao alvo dele (50% a 100%). Menos = partidas mais leves."));
            // How tough every enemy is, 1x to 1.5x.
            var toughness = RowSlider(() => Loc.T("Difficulty", "Dificuldade"), "difficulty", Plugin.Toughness, 1f, 1.5f, 0.05f,
                () => Loc.T("How tough every enemy is in co-op, the same with 2, 3 or 4 players. 1x = as tough as in the solo game; 1.05x (recommended) = 5% tougher. More players already bring more enemies.", "O quanto todos os inimigos ficam mais resistentes no co-op, igual com 2, 3 ou 4 jogadores. 1x = igual ao jogo solo; 1,05x (recomendado) = 5% mais resistentes. Mais jogadores já trazem mais inimigos."));
            // The difficulty reads as a multiplier, such as 1.05x, instead of the default
            // percentage.
            if (toughness != null) toughness.Format = v => $"{v:0.00}x";
            if (camButton != null)
                RestoreRow(page.transform, gt, checkRoot, check, camButton.gameObject, Y(slot++));
            // The style list draws over every row.
            if (_dropRoot != null) _dropRoot.transform.SetAsLastSibling();
            // No automatic navigation: the pad moves between the rows itself.
            foreach (var r in _rows) if (r.Selectable != null) r.Selectable.navigation = new Navigation { mode = Navigation.Mode.None };
            // A slider's left and right stay on the slider, which steps its value.
            foreach (var r in _rows) if (r.Slider != null) r.Slider.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnLeft = r.Slider, selectOnRight = r.Slider, selectOnUp = r.Slider, selectOnDown = r.Slider };
            _page = page;
            page.SetActive(false);
            Plugin.Log.LogInfo($"[Options] Co-op page: {_rows.Count} row(s) in the General page's style.");
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[Options] rows: " + ex.Message + " (big buttons instead)");
            // Any rows built before the failure are destroyed, so the simpler page does not draw
            // over half-built rows.
            foreach (var r in _rows) if (r.Root != null) UnityEngine.Object.Destroy(r.Root);
            _rows.Clear();
            return false;
        }
    }
    /// <summary>The rows' middle in the page, which KeepCentred moves onto the tab column's middle.</summary>
    internal static float _rowsMiddle;

    /// <summary>True when either camera style (2 players, 3-4 players) may split the screen.</summary>
    static bool AnySplit() => CoopSplitScreen.StyleOf(false) != CoopSplitScreen.CameraStyle.Leash || CoopSplitScreen.StyleOf(true) != CoopSplitScreen.CameraStyle.Leash;

    static string StyleDetails(bool many) => many
        ? Loc.T("Camera with 3 or 4 players.\nLeash (recommended): one shared screen, nobody can leave it; the lightest.\nFixed split: when someone goes too far the screen splits into parts by player number (3: P1 on the left half; 4: corners).\nDynamic split: the parts follow the way the players spread; with 4, close neighbours merge and swap places.\n\nA split screen draws one picture per player and can cost a lot of performance.",
              "Câmera com 3 ou 4 jogadores.\nColeira (recomendada): uma tela só, ninguém sai dela; a mais leve.\nDividida fixa: quando alguém se afasta demais a tela se divide em partes pelo número do jogador (3: P1 na metade esquerda; 4: os cantos).\nDividida dinâmica: as partes seguem a direção em que os jogadores se afastam; com 4, vizinhos próximos se fundem e trocam de lugar.\n\nA tela dividida desenha uma imagem por jogador e pode pesar muito no desempenho.")
        : Loc.T("Camera with 2 players.\nLeash: one shared screen, nobody can leave it.\nFixed split: when someone goes too far the screen splits in two, P1 on the left.\nDynamic split (recommended): when someone goes too far the screen splits along a line that follows where each player is, at any angle.",
              "Câmera com 2 jogadores.\nColeira: uma tela só, ninguém sai dela.\nDividida fixa: quando alguém se afasta demais a tela se divide em duas, com o P1 à esquerda.\nDividida dinâmica (recomendada): quando alguém se afasta demais a tela se divide por uma linha que segue a posição de cada jogador, em qualquer ângulo.");

    /// <summary>The style list's options, in order.</summary>
    static string StyleName(CoopSplitScreen.CameraStyle s) => s switch
    {
        CoopSplitScreen.CameraStyle.Leash => Loc.T("Leash", "Coleira"),
        CoopSplitScreen.CameraStyle.Fixed => Loc.T("Fixed split", "Dividida fixa"),
        _ => Loc.T("Dynamic split", "Dividida dinâmica"),
    };

    /// <summary>
    /// The 2-player camera style's row: General's checkbox row with a copy of the camera page's button in place of its
    /// checkbox, and a list of the three styles under it.
    /// </summary>
    static void StyleRow(Transform page, Transform general, Transform checkRoot, OptionsCheckboxItem check, GameObject template, float y, CameraOptionsScreenPanel cp)
    {
        _selectedSprite = cp != null ? cp.SelectedButtonSprite : null;
        _unselectedSprite = cp != null ? cp.UnselectedButtonSprite : null;
        var row = CloneRow(checkRoot, page, general, y,
            () => Loc.T("Camera (2 players)", "Câmera (2 jogadores)"),
            check.Tooltip?.transform, check.Checkbox.transform);
        row.Tip = Counterpart<TooltipReferences>(checkRoot, row.Root.transform, check.Tooltip);
        var cb = Counterpart<Image>(checkRoot, row.Root.transform, check.Checkbox);
        var dd = UnityEngine.Object.Instantiate(template, row.Root.transform, false);
        dd.name = "CoopStyleButton";
        var ddRt = dd.GetComponent<RectTransform>();
        var checkScale = 1f; var ddHeight = 40f;
        if (cb != null && ddRt != null)
        {
            var cbRt = cb.rectTransform;
            // The button 1.4 times the checkbox's height, its right edge at the checkbox's.
            checkScale = cbRt.rect.height * 1.4f / Math.Max(1f, ddRt.rect.height);
            ddRt.localScale = new Vector3(checkScale, checkScale, 1f);
            ddRt.pivot = new Vector2(1f, 0.5f);
            // A pivot on the right edge, placed at the checkbox's right-middle point, lines the
            // button's right edge up with where the checkbox was.
            ddRt.position = cbRt.TransformPoint(new Vector3(cbRt.rect.xMax, cbRt.rect.center.y, 0f));
            cb.gameObject.SetActive(false);
            if (row.Tip != null) row.Tip.gameObject.SetActive(false);
            // The button's own height, unscaled.
            ddHeight = ddRt.rect.height;
        }
        _styleButton = dd;
        row.Button = dd.GetComponent<Button>() ?? dd.GetComponentInChildren<Button>(true);
        // The tooltip is cleared after being hidden, so UpdateTooltip never shows one for this
        // row.
        row.Tip = null;
        // Clicking the row opens or closes its list.
        row.Get = () => _dropOpen;
        row.Set = open => SetDrop(open);
        row.Details = () => StyleDetails(false);
        if (row.Button != null)
        {
            row.Button.onClick = new Button.ButtonClickedEvent();
            var captured = row;
            row.Button.onClick.AddListener((UnityEngine.Events.UnityAction)(() => Toggle(captured)));
        }
        _styleRow = row;
        _rows.Add(row);

        // The style list: a column of options under the row.
        _dropRoot = new GameObject("CoopStyleList");
        var droot = _dropRoot.AddComponent<RectTransform>();
        droot.SetParent(page, false);
        droot.SetAsLastSibling();
        var back = new GameObject("Back").AddComponent<Image>();
        back.color = new Color(0, 0, 0, 0.85f);
        back.raycastTarget = true;
        back.rectTransform.SetParent(droot, false);

        _dropButtons.Clear();
        // Each option sits 1.15 button heights below the one above it, in the button's own
        // unscaled units. TransformVector applies the scale.
        var stepDown = ddHeight * 1.15f;
        // The options one under another below the button.
        var min = Vector3.positiveInfinity; var max = Vector3.negativeInfinity;
        for (var i = 0; i < 3; i++)
        {
            var op = UnityEngine.Object.Instantiate(template, droot, false);
            op.name = "CoopStyleOption" + i;
            var rt = op.GetComponent<RectTransform>();
            rt.pivot = ddRt != null ? ddRt.pivot : new Vector2(1f, 0.5f);
            rt.localScale = new Vector3(checkScale, checkScale, 1f);
            // The first option is one step below the button, not on top of it.
            if (ddRt != null) rt.position = ddRt.position + ddRt.TransformVector(new Vector3(0f, -stepDown * (i + 1), 0f));
            // The option's index is cast to the style, so option i must match enum value i, as
            // StyleName and the clamps to 0..2 also assume.
            var style = (CoopSplitScreen.CameraStyle)i;
            SetText(op, StyleName(style));
            var b = op.GetComponent<Button>() ?? op.GetComponentInChildren<Button>(true);
            if (b != null)
            {
                b.onClick = new Button.ButtonClickedEvent();
                b.onClick.AddListener((UnityEngine.Events.UnityAction)(() => PickStyle(false, style)));
                b.navigation = new Navigation { mode = Navigation.Mode.None };
            }
            _dropButtons.Add(b);
            var corners = new Il2CppStructArray<Vector3>(4);
            rt.GetWorldCorners(corners);
            for (var c = 0; c < 4; c++) { min = Vector3.Min(min, corners[c]); max = Vector3.Max(max, corners[c]); }
        }
        // One dark back behind the three, 4% larger on each side.
        var pad = (max - min) * 0.04f;
        var bottomLeft = droot.InverseTransformPoint(min - pad);
        var topRight = droot.InverseTransformPoint(max + pad);
        var bRect = back.rectTransform;
        bRect.anchorMin = bRect.anchorMax = new Vector2(0.5f, 0.5f);
        // A bottom-left pivot lets the lower corner converted into the list's space be used
        // directly as the position.
        bRect.pivot = Vector2.zero;
        bRect.anchoredPosition = new Vector2(bottomLeft.x, bottomLeft.y);
        bRect.sizeDelta = new Vector2(topRight.x - bottomLeft.x, topRight.y - bottomLeft.y);
        // The back is moved first among its siblings so it draws behind the options.
        back.transform.SetAsFirstSibling();
        _dropRoot.SetActive(false);
        _dropOpen = false;
        UpdateStyleLabels();
    }

    /// <summary>
    /// A camera style's row (2 players, or 3-4 with many): a copy of the Interface page's minimap position row, its
    /// dropdown listing the three styles, its right edge lined up with the checkboxes of the rows below. False (nothing
    /// left behind) when the copy has no dropdown.
    /// </summary>
    static bool StyleDropdownRow(bool many, Transform page, Transform interfacePanel, Transform mapRoot, TMP_Dropdown mapDd, TooltipReferences tip, float y, RectTransform checkbox)
    {
        var row = CloneRow(mapRoot, page, interfacePanel, y,
            () => many ? Loc.T("Camera (3-4 players)", "Câmera (3-4 jogadores)") : Loc.T("Camera (2 players)", "Câmera (2 jogadores)"),
            tip != null ? tip.transform : null, mapDd.transform);
        var dd = Counterpart<TMP_Dropdown>(mapRoot, row.Root.transform, mapDd);
        if (dd == null)
        {
            UnityEngine.Object.Destroy(row.Root);
            return false;
        }
        row.Tip = Counterpart<TooltipReferences>(mapRoot, row.Root.transform, tip);
        // A fresh event drops the listeners cloned from the game's row, which would change the minimap's position.
        dd.onValueChanged = new TMP_Dropdown.DropdownEvent();
        dd.options.Clear();
        // Option i is style i, as StyleName and the clamps to 0..2 assume.
        for (var i = 0; i < 3; i++) dd.options.Add(new TMP_Dropdown.OptionData(StyleName((CoopSplitScreen.CameraStyle)i)));
        dd.SetValueWithoutNotify((int)CoopSplitScreen.StyleOf(many));
        dd.RefreshShownValue();
        dd.onValueChanged.AddListener((UnityEngine.Events.UnityAction<int>)((int v) => PickStyle(many, (CoopSplitScreen.CameraStyle)Mathf.Clamp(v, 0, 2))));
        AlignRight(row, dd, checkbox, true);
        row.Dropdown = dd;
        row.Details = () => StyleDetails(many);
        _styleDds[many ? 1 : 0] = dd;
        _rows.Add(row);
        return true;
    }

    /// <summary>
    /// Lines a dropdown's right edge up with the checkbox's, with the row's layout turned off, and moves the row's tooltip
    /// icon to just left of the dropdown.
    /// </summary>
    static void AlignRight(Row row, TMP_Dropdown dd, RectTransform checkbox, bool moveTip)
    {
        // The row's layout would pull the moved parts back.
        foreach (var lg in row.Root.GetComponentsInChildren<LayoutGroup>(true)) lg.enabled = false;
        foreach (var csf in row.Root.GetComponentsInChildren<ContentSizeFitter>(true)) csf.enabled = false;
        if (checkbox == null) return;
        var corners = new Il2CppStructArray<Vector3>(4);
        checkbox.GetWorldCorners(corners);
        // corners[2] is the top-right corner, so this is the checkbox's right edge. The dropdown
        // is shifted until its own right edge matches it.
        var left = corners[2].x;
        var ddrt = dd.GetComponent<RectTransform>();
        ddrt.GetWorldCorners(corners);
        var shift = left - corners[2].x;
        ddrt.position += new Vector3(shift, 0, 0);
        // This is the dropdown's left edge after the shift, where the tooltip icon is placed
        // against.
        var after = corners[0].x + shift;
        if (row.Tip == null || !moveTip) return;
        var tip = row.Tip.GetComponent<RectTransform>();
        // An icon inside the dropdown moves with it and is left alone.
        if (tip == null || tip.IsChildOf(ddrt)) return;
        tip.GetWorldCorners(corners);
        // The icon ends a quarter of its own width left of the dropdown. A 40-wide icon gets a
        // 10-wide gap.
        var width = (corners[2].x - corners[0].x) * 0.25f; // a quarter of the icon's width as the gap
        tip.position += new Vector3(after - width - corners[2].x, 0, 0);
    }

    /// <summary>Shows or hides the style list, the pad's choice starting on the current style.</summary>
    static void SetDrop(bool open)
    {
        // The frame it opens on, so the press that opened it does not also pick.
        if (open && !_dropOpen) _dropOpenedFrame = Time.frameCount;
        // The list only counts as open when it exists. Without it, SetDrop(true) leaves _dropOpen
        // false, and the row's Get keeps returning false.
        _dropOpen = open && _dropRoot != null;
        if (_dropRoot != null) _dropRoot.SetActive(_dropOpen);
        // The pad's choice restarts on the current 2-player style each time the list opens or
        // closes. This relies on the style enum's values running 0 to 2 in the list's order.
        _dropSel = (int)CoopSplitScreen.StyleOf(false);
        UpdateStyleLabels();
    }

    /// <summary>Picks a style, closes the list and redraws.</summary>
    static void PickStyle(bool many, CoopSplitScreen.CameraStyle style)
    {
        CoopSplitScreen.SetStyle(many, style);
        Plugin.Log.LogInfo($"[Options] camera style with {(many ? "3-4" : "2")} players: {style}.");
        SetDrop(false);
        Refresh();
    }

    /// <summary>The style dropdowns' values, or, without them, the style button's text and each option's sprite and size.</summary>
    static void UpdateStyleLabels()
    {
        var synced = false;
        for (var p = 0; p < 2; p++)
        {
            var dd = _styleDds[p];
            if (dd == null) continue;
            synced = true;
            var v = (int)CoopSplitScreen.StyleOf(p == 1);
            if (dd.value != v) dd.SetValueWithoutNotify(v);
        }
        // When style dropdowns exist they show the style themselves, and the button-and-list parts
        // are not touched.
        if (synced) return; // the dropdowns show the style themselves
        if (_styleButton != null) SetText(_styleButton, StyleName(CoopSplitScreen.StyleOf(false)));
        for (var i = 0; i < _dropButtons.Count; i++)
        {
            var b = _dropButtons[i];
            if (b == null) continue;
            var img = b.GetComponent<Image>();
            if (img != null && _selectedSprite != null) img.sprite = i == (int)CoopSplitScreen.StyleOf(false) ? _selectedSprite : _unselectedSprite;
            // The option under the pad's choice is drawn 8% larger, on top of the button's own
            // scale.
            var s = (_dropOpen && i == _dropSel) ? 1.08f : 1f; // the pad's choice a little larger
            b.transform.localScale = new Vector3((_styleButton != null ? _styleButton.transform.localScale.x : 1f) * s,
                (_styleButton != null ? _styleButton.transform.localScale.x : 1f) * s, 1f);
        }
    }

    /// <summary>The pad on the open style list: up/down moves the choice, the south button picks. True takes the frame
    /// (the list is open, or it just opened and the press that did it must not do more).</summary>
    static bool DropController(Gamepad gp)
    {
        if (!_dropOpen) return false;
        // On the frame the list opened, the south press that opened it is still "pressed this
        // frame". The frame is swallowed here so that press does not also pick the first option.
        if (Time.frameCount == _dropOpenedFrame) { UpdateStyleLabels(); return true; }
        if (gp.dpad.up.wasPressedThisFrame || gp.leftStick.up.wasPressedThisFrame) _dropSel = Math.Max(0, _dropSel - 1);
        if (gp.dpad.down.wasPressedThisFrame || gp.leftStick.down.wasPressedThisFrame) _dropSel = Math.Min(2, _dropSel + 1);
        if (gp.buttonSouth.wasPressedThisFrame) PickStyle(false, (CoopSplitScreen.CameraStyle)_dropSel);
        else UpdateStyleLabels();
        // While the list is open the page holds still.
        return true;
    }

    /// <summary>
    /// The "Restore recommended" row: a copy of the camera page's button in place of General's checkbox, putting this
    /// page's settings back to their defaults.
    /// </summary>
    static void RestoreRow(Transform page, Transform general, Transform checkRoot, OptionsCheckboxItem check, GameObject template, float y)
    {
        var row = CloneRow(checkRoot, page, general, y, () => Loc.T("Restore recommended", "Restaurar recomendados"), check.Tooltip?.transform, check.Checkbox.transform);
        row.Tip = Counterpart<TooltipReferences>(checkRoot, row.Root.transform, check.Tooltip);
        var cb = Counterpart<Image>(checkRoot, row.Root.transform, check.Checkbox);
        var button = UnityEngine.Object.Instantiate(template, row.Root.transform, false);
        button.name = "CoopRestoreButton";
        _restoreButton = button;
        SetText(button, Loc.T("Restore", "Restaurar"));
        var restoreRt = button.GetComponent<RectTransform>();
        if (cb != null && restoreRt != null)
        {
            var cbRt = cb.rectTransform;
            // 1.4 times the checkbox's height, like the style button.
            var scale = cbRt.rect.height * 1.4f / Math.Max(1f, restoreRt.rect.height);
            restoreRt.localScale = new Vector3(scale, scale, 1f);
            restoreRt.pivot = new Vector2(1f, 0.5f);
            restoreRt.position = cbRt.TransformPoint(new Vector3(cbRt.rect.xMax, cbRt.rect.center.y, 0f));
            cb.gameObject.SetActive(false);
            if (row.Tip != null) row.Tip.gameObject.SetActive(false);
        }
        row.Button = button.GetComponent<Button>() ?? button.GetComponentInChildren<Button>(true);
        row.Tip = null;
        row.Get = () => false;
        row.Set = _ => RestoreRecommended();
        row.Details = () => Loc.T("Puts every option of this page back to the recommended values: dynamic split screen with 2 players, leash with 3-4, camera zoom 120%, low quality cameras off, shared buffs on, enemies on screen 90%, difficulty 1.05x.",
            "Volta todas as opções desta aba para os valores recomendados: tela dividida dinâmica com 2 jogadores, coleira com 3-4, zoom da câmera 120%, câmeras em qualidade baixa desligadas, buffs compartilhados ligados, inimigos na tela 90%, dificuldade 1,05x.");
        if (row.Button != null)
        {
            row.Button.onClick = new Button.ButtonClickedEvent();
            var captured = row;
            row.Button.onClick.AddListener((UnityEngine.Events.UnityAction)(() => Toggle(captured)));
        }
        _rows.Add(row);
    }
    static GameObject _restoreButton;
    /// <summary>Every setting of this page back to its default, and the sliders redrawn.</summary>
    static void RestoreRecommended()
    {
        // Every setting this page, or the simpler page, can change goes back to its default,
        // including ones with no row here. Null entries are skipped.
        foreach (var c in new ConfigEntryBase[] { Plugin.SplitScreen, Plugin.SplitStyle, Plugin.SplitViewZoom, Plugin.CameraManyPlayers,
            Plugin.LowQualityCameras, Plugin.PlayerTags, Plugin.SharedBuffs, Plugin.SpawnFillTarget, Plugin.Toughness })
            if (c != null) c.BoxedValue = c.DefaultValue;
        Plugin.Log.LogInfo("[Options] Co-op options restored to the recommended values.");
        foreach (var r in _rows)
            if (r.Number != null && r.Slider != null) r.Slider.SetValueWithoutNotify(r.Number.Value);
    }

    /// <summary>Where an item sits: each parent with its name, child count, and screen-independent position in the page.</summary>
    static string Chain(Transform item, Transform page)
    {
        var sb = new System.Text.StringBuilder("Parents: ");
        // The walk stops above the page, so the page itself is listed last. Only the first four
        // texts under each parent are logged.
        for (var t = item; t != null && t != page.parent; t = t.parent)
        {
            var texts = new List<string>();
            foreach (var label in t.GetComponentsInChildren<TextMeshProUGUI>(true)) { if (texts.Count < 4) texts.Add(label.text); }
            sb.Append($"'{t.name}' (children {t.childCount}, checkboxes {t.GetComponentsInChildren<OptionsCheckboxItem>(true).Length}, " +
                      $"y {page.InverseTransformPoint(t.position).y:0}, layout {t.GetComponent<LayoutGroup>() != null}, texts [{string.Join(" | ", texts)}]) < ");
        }
        return sb.ToString();
    }

    /// <summary>
    /// The row an item belongs to: the nearest parent below the page with a name of its own, as long as every parent on the
    /// way holds only this one item.
    /// </summary>
    static Transform RowRoot(Transform start, Transform page, Func<Transform, bool> hasName, Func<Transform, bool> single)
    {
        for (var t = start; t != null && t != page; t = t.parent)
        {
            // The single-item test comes before the name test. A parent that holds a second
            // matching item ends the search with null, instead of returning a row that holds two
            // settings.
            if (!single(t)) return null;
            if (hasName(t)) return t;
        }
        return null;
    }

    /// <summary>The row's first text outside the two skipped subtrees: its name.</summary>
    static TextMeshProUGUI NameLabel(Transform row, Transform skip1, Transform skip2)
    {
        foreach (var t in row.GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            var tt = t.transform;
            if (skip1 != null && (tt == skip1 || tt.IsChildOf(skip1))) continue;
            if (skip2 != null && (tt == skip2 || tt.IsChildOf(skip2))) continue;
            return t;
        }
        return null;
    }

    /// <summary>The row's first text outside the skipped subtree with three letters or more: digits alone are not a row's name.</summary>
    static TextMeshProUGUI WordLabel(Transform row, Transform skip)
    {
        foreach (var t in row.GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            var tt = t.transform;
            if (skip != null && (tt == skip || tt.IsChildOf(skip))) continue;
            var letters = 0; var s = t.text?.Trim() ?? "";
            foreach (var ch in s) if (char.IsLetter(ch)) letters++;
            if (letters >= 3) return t;
        }
        return null;
    }

    /// <summary>Copies a stock row and places it at a fixed point under the page (attached by position, not anchors: the
    /// clone's own size is used as-is). The game's localization components are turned off and the name put in from Loc.</summary>
    static Row CloneRow(Transform template, Transform page, Transform general, float y, Func<string> name, Transform skip1, Transform skip2)
    {
        var go = UnityEngine.Object.Instantiate(template.gameObject, page, false);
        go.name = "CoopOptionRow";
        go.SetActive(true);
        var local = general.InverseTransformPoint(template.position);
        // The clone keeps the template's x and depth measured in the General page, and takes the
        // slot's y in the page's space. Its anchors are left untouched.
        go.transform.position = page.TransformPoint(new Vector3(local.x, y, local.z));
        foreach (var c in go.GetComponentsInChildren<MonoBehaviour>(true))
            if (c.GetIl2CppType().Name.Contains("Localized")) c.enabled = false;
        var label = NameLabel(template, skip1, skip2);
        // A row without a tooltip to skip could have a number as its first text. A text with three
        // or more letters is preferred, with the first text as the fallback.
        if (skip1 == null) label = WordLabel(template, skip2) ?? label; // with no tooltip to skip, a text with letters comes first
        var nameText = label != null ? Counterpart<TextMeshProUGUI>(template, go.transform, label) : null;
        if (nameText != null) nameText.text = name();
        _rowsLang = Loc.Current;
        return new Row { Root = go, Label = nameText, Name = name };
    }

    /// <summary>Puts the rows' names in the current language when it changed.</summary>
    internal static void FollowLanguage()
    {
        var lang = Loc.Current;
        if (lang == _rowsLang) return;
        _rowsLang = lang;
        foreach (var r in _rows)
            if (r.Label != null && !r.Label.WasCollected && r.Name != null)
            {
                var text = r.Name();
                if (r.Label.text != text) r.Label.text = text;
            }
        if (_restoreButton != null && !_restoreButton.WasCollected) SetText(_restoreButton, Loc.T("Restore", "Restaurar"));
        UpdateStyleLabels();
        Refresh();
    }

    /// <summary>The clone's counterpart of a part of the template row, found by its path below the row.</summary>
    static T Counterpart<T>(Transform template, Transform copy, Component original) where T : Component
    {
        if (original == null) return null;
        // The original's path from below the row's root: the part may sit deeper than the first level of the clone.
        var names = new List<string>();
        // The path is built from the original up to, but not including, the template's root. When
        // the original is the template itself the path is empty, and the copy itself is used.
        for (var t = original.transform; t != null && t != template; t = t.parent) names.Insert(0, t.name);
        // A path lookup finds the part at any depth, but a sibling with the same name earlier in
        // the hierarchy would be found instead.
        var ctt = names.Count == 0 ? copy : copy.Find(string.Join("/", names));
        return ctt != null ? ctt.GetComponent<T>() : null;
    }

    /// <summary>Select or Enter: flips the setting and redraws.</summary>
    static void Toggle(Row row)
    {
        if (row.Get == null || row.Set == null) return;
        // One toggle per frame: a click and the south button can both arrive.
        if (row.ToggledFrame == Time.frameCount) return;
        row.ToggledFrame = Time.frameCount;
        row.Set(!row.Get());
        Refresh();
    }

    /// <summary>Reads every row's setting back onto its face (a sibling screen, or the style, can change it).</summary>
    static void RefreshRows()
    {
        foreach (var r in _rows)
        {
            if (r.Checkbox != null && r.Get != null && _checkOn != null)
                r.Checkbox.sprite = r.Get() ? _checkOn : _checkOff;
            // The style row's face comes from the style settings, not from a checkbox.
            if (r == _styleRow) UpdateStyleLabels(); // redraws the open option's selected styling too
            if (r.Number != null)
            {
                // While not usable, a row shows its Shown value.
                var v = !r.IsUsable && r.Shown != null ? r.Shown() : r.Number.Value;
                if (r.Slider != null && Math.Abs(r.Slider.value - v) > 0.001f) r.Slider.SetValueWithoutNotify(v);
                if (r.Value != null) r.Value.text = r.Text(v);
            }
        }
    }

    /// <summary>Per frame on our page: the sliders write their settings, the pad moves, the tooltips follow.</summary>
    static void RowsUpdate(bool pad)
    {
        foreach (var r in _rows)
        {
            if (r.Number == null || r.Slider == null) continue;
            // An unusable row is dimmed and locked.
            var usable = r.IsUsable;
            if (r.Fade != null) r.Fade.alpha = usable ? 1f : 0.4f;
            if (r.Slider.interactable != usable) r.Slider.interactable = usable;
            // The slider's raw value is snapped to the row's step and kept inside its range. With
            // a step of 0.05, a drag to 1.23 gives 24.6, which rounds to 25 and becomes 1.25. An
            // unusable row writes back its stored value unchanged.
            var v = usable ? Mathf.Clamp(Mathf.Round(r.Slider.value / r.Step) * r.Step, r.Min, r.Max) : r.Number.Value;
            // The setting is written, and the change logged, only when it moved by more than
            // 0.001. This stops a save and a log line on every frame.
            if (Math.Abs(v - r.Number.Value) > 0.001f)
            {
                r.Number.Value = v;
                Plugin.Log.LogInfo($"[Options] {r.LogName}: {r.Text(v)}.");
            }
            // The value is saved first and only then swapped for the Shown value. The face of an
            // unusable row can then differ from the setting without overwriting it.
            if (!usable && r.Shown != null) v = r.Shown();
            if (Math.Abs(r.Slider.value - v) > 0.001f) r.Slider.SetValueWithoutNotify(v);
            if (r.Value != null) r.Value.text = r.Text(v);
        }
        if (pad) RowsController();
        foreach (var r in _rows) UpdateTooltip(r);
    }

    /// <summary>The pad on our rows: D-pad up/down moves between them, left/right steps a slider row, the south button
    /// toggles a checkbox row.</summary>
    static void RowsController()
    {
        var gp = Gamepad.current;
        if (gp == null || _rows.Count == 0) return;
        // The open style list takes the pad first. While it is open, or on the frame it opened,
        // the rows do not move.
        if (DropController(gp)) return; // its options are open (the page holds still)
        // While a style dropdown's list is open the pad belongs to it.
        foreach (var d in _styleDds) if (d != null && d.IsExpanded) return;
        var was = _rowSel;
        if (gp.dpad.up.wasPressedThisFrame || gp.leftStick.up.wasPressedThisFrame) _rowSel = Math.Max(0, _rowSel - 1);
        if (gp.dpad.down.wasPressedThisFrame || gp.leftStick.down.wasPressedThisFrame) _rowSel = Math.Min(_rows.Count - 1, _rowSel + 1);
        // The clamp keeps the index valid when the rows were rebuilt with fewer entries than
        // before.
        _rowSel = Math.Min(_rowSel, _rows.Count - 1);
        var row = _rows[_rowSel];
        var es = EventSystem.current;
        // The row is selected again only when the choice moved or something else took the
        // selection, such as a mouse click elsewhere.
        if (es != null && row.Selectable != null && (_rowSel != was || es.currentSelectedGameObject != row.Selectable.gameObject))
            es.SetSelectedGameObject(row.Selectable.gameObject);
        if (row.Slider != null)
        {
            // Left and right on a locked slider do nothing, so the setting cannot change while
            // dimmed.
            if (!row.IsUsable) return; // an unusable slider does not step
            if (gp.dpad.left.wasPressedThisFrame || gp.leftStick.left.wasPressedThisFrame) row.Slider.value = Math.Max(row.Slider.minValue, row.Slider.value - row.Step);
            if (gp.dpad.right.wasPressedThisFrame || gp.leftStick.right.wasPressedThisFrame) row.Slider.value = Math.Min(row.Slider.maxValue, row.Slider.value + row.Step);
        }
        else if (row.Dropdown == null && gp.buttonSouth.wasPressedThisFrame) Toggle(row); // checkbox row
    }

    /// <summary>Shows a row's details in the game's own tooltip while the game says its tooltip should show, and removes it
    /// otherwise.</summary>
    static void UpdateTooltip(Row r)
    {
        if (r.Tip == null || r.Details == null) return;
        try
        {
            // The text is null whenever the game says no tooltip should show. This null both
            // clears the tooltip and is what TipText holds while none is shown.
            var text = UIUtil.CheckShouldShowTooltip(r.Tip, true) ? r.Details() : null;
            // Nothing is redrawn while the wanted text stays the same. Without this check the
            // tooltip would be removed and shown again every frame.
            if (text == r.TipText) return;
            if (r.TipText != null) UIUtil.ForceRemoveTooltip(r.Tip);
            r.TipText = null;
            if (text != null) { UIUtil.ShowTooltipAlreadyLocalized(r.Tip, text); r.TipText = text; }
        }
        catch (Exception ex) { r.Details = null; Plugin.Log.LogWarning("[Options] tooltip: " + ex.Message); }
    }

    /// <summary>Closes the page's own tooltips and lists (tab changed, screen closed).</summary>
    static void RemoveTooltips()
    {
        // A list cannot be left open when our page closes.
        if (_dropOpen) SetDrop(false);
        // A failure to hide one dropdown does not stop the others, or the tooltips below, from
        // being closed.
        foreach (var dd in _styleDds) { try { if (dd != null && dd.IsExpanded) dd.Hide(); } catch { } }
        foreach (var r in _rows)
        {
            if (r.TipText == null || r.Tip == null) continue;
            try { UIUtil.ForceRemoveTooltip(r.Tip); } catch { }
            r.TipText = null;
        }
    }

    [HarmonyPostfix, HarmonyPatch(typeof(OptionsScreenPanel), nameof(OptionsScreenPanel.Open))]
    static void AfterOpen(OptionsScreenPanel __instance)
    {
        var sw = Stopwatch.StartNew();
        try { Ensure(__instance); Show(false); }
        catch (Exception ex) { Plugin.Log.LogWarning("[Options] " + ex); }
        // The timing is logged only when the mod took over 50 ms, split into the tab search and
        // the tab copy.
        if (sw.ElapsedMilliseconds > 50) Plugin.Log.LogInfo($"[Options] settings screen opening: the mod took {sw.ElapsedMilliseconds} ms " +
            $"(tabs search {_msTabs} ms, tab copy {_msCopy} ms).");
    }

    [HarmonyPostfix, HarmonyPatch(typeof(OptionsScreenPanel), nameof(OptionsScreenPanel.Close))]
    static void AfterClose() => Show(false);

    /// <summary>
    /// Before the game's own update: a hidden screen closes our page, and the shoulders decide whether the game's update runs.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(OptionsScreenPanel), nameof(OptionsScreenPanel.OnUpdate))]
    static bool BeforeUpdate(OptionsScreenPanel __instance)
    {
        if (!IsOurs(__instance)) return true;
        // A screen that is fading out or hidden closes our page but keeps the game's update
        // running.
        if (!Shown(__instance)) { if (_open) Show(false); return true; }
        return Shoulders(__instance);
    }

    /// <summary>On our page the left shoulder goes back to the game's current page; on the game's last page the right
    /// shoulder opens ours.</summary>
    static bool Shoulders(OptionsScreenPanel panel)
    {
        try
        {
            if (_tab == null || _lastTab == null || _lastTabType == null) return true;
            var input = MainUIManager.Instance?.InputManager;
            var gp = Gamepad.current;
            var left = input?.ShoulderLeftAction?.WasPerformedThisFrame() == true || gp != null && gp.leftShoulder.wasPressedThisFrame;
            var right = input?.ShoulderRightAction?.WasPerformedThisFrame() == true || gp != null && gp.rightShoulder.wasPressedThisFrame;
            if (_open)
            {
                // While our page is open, returning false skips the game's own update for this
                // frame. Its navigation and shoulder handling then cannot act on the hidden page
                // underneath.
                if (!left && !right) return false;
                if (left) // back to the game's own page
                {
                    Show(false);
                    panel.OpenOptionsType(panel.CurrentOptionsType);
                    try { EventSystem.current?.SetSelectedGameObject(_lastTab.gameObject); } catch { }
                }
                // The left shoulder hides our page and reopens the game's current page. The game's
                // update is still skipped for this frame, so the same press is not handled twice.
                return false;
            }
            // The right shoulder opens our page only from the game's last tab. This makes our tab
            // behave like the next tab in the row.
            if (right && panel.CurrentOptionsType == _lastTabType.Value)
            {
                OpenOurs();
                return false;
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[Options] LB/RB: " + ex.Message); }
        return true;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(OptionsScreenPanel), nameof(OptionsScreenPanel.OnUpdate))]
    static void AfterUpdate(OptionsScreenPanel __instance)
    {
        // The game's pointer is moved onto our tab along the tab row's direction: its x for
        // horizontal tabs, its y for vertical ones.
        if (!_open || !IsOurs(__instance) || !Shown(__instance) || __instance.Pointer == null || _tab == null) return;
        var p = __instance.Pointer.position;
        var t = _tab.transform.position;
        __instance.Pointer.position = _horizontalTabs ? new Vector3(t.x, p.y, p.z) : new Vector3(p.x, t.y, p.z);
        try
        {
            var gp = UsingGamepad();
            // With rows built, the row page runs. With none, the simpler page runs, and only the
            // pad moves its choice.
            if (_rows.Count > 0) { FollowLanguage(); KeepCentred(); RowsUpdate(gp); }
            else { if (gp) ControllerInput(); MarkSelected(gp); } // the big buttons' page
        }
        catch { }
    }

    static bool IsOurs(OptionsScreenPanel panel) => panel != null && _panel != null && panel == _panel;
    static bool Shown(OptionsScreenPanel panel)
    {
        var group = panel.AnimationGroup;
        // A screen fading out is not shown.
        return group != null && group.TargetVisibility > 0f;
    }
    static bool UsingGamepad()
    {
        var input = MainUIManager.Instance?.InputManager;
        return input != null && input.ActiveInputType == ActiveInputType.Gamepad;
    }
    static void Ensure(OptionsScreenPanel panel)
    {
        if (panel == null) return;
        // For the same screen with a tab already added, only a redraw is needed. A different
        // screen resets the page, the tab and the rows, and everything is built again.
        if (_panel != null && _panel == panel && _tab != null) { Refresh(); return; }
        _panel = panel; _page = null; _tab = null; _rows.Clear();
        Button last = null, before = null;
        var search = Stopwatch.StartNew();
        foreach (var b in panel.GetComponentsInChildren<Button>(true))
        {
            var e = b.onClick;
            for (var i = 0; e != null && i < e.GetPersistentEventCount(); i++)
            {
                var m = e.GetPersistentMethodName(i);
                // A tab is a button whose persistent click method is named On...Selected. Only
                // active buttons that share the first match's parent count, and the last one found
                // becomes the template for our tab.
                if (m != null && m.StartsWith("On") && m.EndsWith("Selected") && b.gameObject.activeSelf
                    && (last == null || b.transform.parent == last.transform.parent)) { before = last; last = b; }
            }
        }
        if (last == null || panel.CameraPanel == null) { Plugin.Log.LogWarning("[Options] tabs not found."); return; }
        _lastTab = last; _lastTabType = TabType(last); _msTabs = search.ElapsedMilliseconds; search.Restart();
        // The tab column, to centre our page on.
        _tabColumn.Clear();
        foreach (var b in last.transform.parent.GetComponentsInChildren<Button>(false))
            if (b.transform.parent == last.transform.parent) _tabColumn.Add(b.transform);
        var tab = UnityEngine.Object.Instantiate(last.gameObject, last.transform.parent, false);
        tab.name = "CoopOptionsTab";
        tab.SetActive(true);
        tab.transform.SetSiblingIndex(last.transform.GetSiblingIndex() + 1);
        // The clone's event triggers are destroyed because they would act for the original tab.
        foreach (var trig in tab.GetComponents<EventTrigger>()) UnityEngine.Object.Destroy(trig); // per-instance handlers pointing at the original
        if (before != null)
        {
            if (tab.transform.parent.GetComponent<LayoutGroup>() == null)
                tab.transform.localPosition = last.transform.localPosition + (last.transform.localPosition - before.transform.localPosition);
            var step = last.transform.position - before.transform.position;
            // The tab row counts as horizontal when the last two tabs differ more in x than in y.
            // With only one tab it stays at its last value.
            _horizontalTabs = Math.Abs(step.x) >= Math.Abs(step.y);
        }
        SetText(tab, Loc.CoopName);
        // Follows live language changes (the tab row is never rebuilt, so the game's own localization would leave the clone behind).
        foreach (var label in tab.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true))
            Loc.Live(label, () => Loc.CoopName);
        var btn = tab.GetComponent<Button>();
        btn.onClick = new Button.ButtonClickedEvent();
        btn.onClick.AddListener((UnityEngine.Events.UnityAction)(() => OpenOurs()));
        _tab = tab;
        _tabColumn.Add(tab.transform);
        _msCopy = search.ElapsedMilliseconds;
        Refresh();
        Plugin.Log.LogInfo($"[Options] Co-op tab added ({(_horizontalTabs ? "horizontal" : "vertical")} tabs).");
    }
    static void BuildPage(CameraOptionsScreenPanel camera)
    {
        var camTT = camera.transform.TryCast<RectTransform>();
        var page = new GameObject("CoopOptionsPage");
        var rt = page.AddComponent<RectTransform>();
        rt.SetParent(camTT.parent, false);
        rt.anchorMin = camTT.anchorMin; rt.anchorMax = camTT.anchorMax;
        rt.pivot = camTT.pivot; rt.anchoredPosition = camTT.anchoredPosition;
        rt.sizeDelta = camTT.sizeDelta; rt.localScale = camTT.localScale;
        rt.SetAsLastSibling();
        var font = camera.GetComponentInChildren<TextMeshProUGUI>(true);
        var image = camera.KeyboardButtonImage != null ? camera.KeyboardButtonImage.gameObject : null;
        Title(rt, font, Loc.T("Co-op camera", "Câmera do co-op"), -25f);
        if (image != null)
        {
            _leashButton = Option(rt, image, Loc.T("Leash", "Coleira"), -170f, -80f, "CoopOptionLeash", () => Choose(false));
            _splitButton = Option(rt, image, Loc.T("Split screen", "Tela dividida"), 170f, -80f, "CoopOptionSplit", () => Choose(true));
        }
        _description = Description(rt, font, -108f);
        Title(rt, font, Loc.T("Shared buffs", "Buffs compartilhados"), -170f);
        if (image != null)
        {
            _buffsOnButton = Option(rt, image, Loc.T("On", "Ligado"), -170f, -225f, "CoopOptionBuffsOn", () => ChooseBuffs(true));
            _buffsOffButton = Option(rt, image, Loc.T("Off", "Desligado"), 170f, -225f, "CoopOptionBuffsOff", () => ChooseBuffs(false));
        }
        _buffsDescription = Description(rt, font, -253f);
        Title(rt, font, Loc.T("Enemies on screen", "Inimigos na tela"), -315f);
        Image fillLess = null, fillMore = null;
        if (image != null)
        {
            fillLess = Option(rt, image, "-", -170f, -370f, "CoopOptionFillLess", () => ChangeFill(-0.05f));
            fillMore = Option(rt, image, "+", 170f, -370f, "CoopOptionFillMore", () => ChangeFill(0.05f));
        }
        // Big-button grid for the pad: row 0 = Leash/Split, 1 = shared buffs, 2 = the enemy count (no automatic navigation).
        _grid = new Button[3, 2];
        _grid[0, 0] = Btn(_leashButton);
        // Without a split button, both cells of row 0 point to Leash, so moving right on that row
        // does nothing.
        _grid[0, 1] = _splitButton != null ? Btn(_splitButton) : Btn(_leashButton);
        _grid[1, 0] = Btn(_buffsOnButton);
        _grid[1, 1] = Btn(_buffsOffButton);
        _grid[2, 0] = Btn(fillLess);
        _grid[2, 1] = Btn(fillMore);
        // Automatic navigation is off here too, because ControllerInput moves the choice over the
        // grid.
        foreach (var b in _grid) if (b != null) b.navigation = new Navigation { mode = Navigation.Mode.None };
        _fillValue = Label(rt, font, "", 34f, -370f, 50f);
        _fillValue.rectTransform.sizeDelta = new Vector2(150f, 50f);
        _fillDescription = Description(rt, font, -398f);
        _page = page;
        page.SetActive(false);
    }
    /// <summary>The Button behind a big button's image, on it or on a parent.</summary>
    static Button Btn(Image img)
    {
        if (img == null) return null;
        return img.GetComponent<Button>() ?? img.GetComponentInParent<Button>();
    }

    static Button[,] _grid;
    static int _selRow, _selCol;
    /// <summary>The pad's choice grows 12%, like the game's own focused buttons.</summary>
    static void MarkSelected(bool show)
    {
        if (_grid == null) return;
        for (var r = 0; r < _grid.GetLength(0); r++)
            for (var c = 0; c < _grid.GetLength(1); c++)
            {
                var b = _grid[r, c];
                if (b == null) continue;
                var s = show && r == _selRow && c == _selCol ? 1.12f : 1f;
                if (Math.Abs(b.transform.localScale.x - s) > 0.001f) b.transform.localScale = new Vector3(s, s, 1f);
            }
    }

    static void ControllerInput()
    {
        var gp = Gamepad.current;
        if (gp == null || _grid == null) return;
        var rows = _grid.GetLength(0); var cols = _grid.GetLength(1);
        if (gp.dpad.up.wasPressedThisFrame || gp.leftStick.up.wasPressedThisFrame) _selRow = Math.Max(0, _selRow - 1);
        if (gp.dpad.down.wasPressedThisFrame || gp.leftStick.down.wasPressedThisFrame) _selRow = Math.Min(rows - 1, _selRow + 1);
        if (gp.dpad.left.wasPressedThisFrame || gp.leftStick.left.wasPressedThisFrame) _selCol = Math.Max(0, _selCol - 1);
        if (gp.dpad.right.wasPressedThisFrame || gp.leftStick.right.wasPressedThisFrame) _selCol = Math.Min(cols - 1, _selCol + 1);
        // A missing button in the chosen cell makes South do nothing.
        if (gp.buttonSouth.wasPressedThisFrame) _grid[_selRow, _selCol]?.onClick?.Invoke();
    }
    static Image Option(RectTransform page, GameObject template, string text, float x, float y, string name, Action onClick)
    {
        var go = UnityEngine.Object.Instantiate(template, page, false);
        go.name = name;
        var rt = go.GetComponent<RectTransform>();
        // Anchored to the page's top centre.
        rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(x, y);
        SetText(go, text);
        var button = go.GetComponent<Button>() ?? go.GetComponentInParent<Button>();
        if (button != null)
        {
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener((UnityEngine.Events.UnityAction)onClick);
        }
        return go.GetComponent<Image>();
    }
    static void Title(RectTransform page, TextMeshProUGUI font, string text, float y) => Label(page, font, text, 36f, y, 50f);
    static TextMeshProUGUI Description(RectTransform page, TextMeshProUGUI font, float top)
    {
        var label = Label(page, font, "", 26f, top, 60f);
        var rt = label.rectTransform;
        rt.sizeDelta = new Vector2(640f, 60f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(0f, top);
        label.alignment = TMPro.TextAlignmentOptions.Top;
        return label;
    }
    static TextMeshProUGUI Label(RectTransform page, TextMeshProUGUI font, string text, float size, float y, float height)
    {
        var go = new GameObject("CoopOptionsLabel");
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(page, false);
        rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 1f);
        rt.sizeDelta = new Vector2(760f, height);
        rt.anchoredPosition = new Vector2(0f, y);
        var tmp = go.AddComponent<TextMeshProUGUI>();
        if (font != null)
        {
            tmp.font = font.font;
            tmp.fontSharedMaterial = font.fontSharedMaterial;
            tmp.color = font.color;
        }
        tmp.text = text;
        tmp.fontSize = size;
        tmp.alignment = TMPro.TextAlignmentOptions.Center;
        tmp.enableWordWrapping = true;
        tmp.raycastTarget = false;
        return tmp;
    }
    static void OpenOurs()
    {
        if (_panel == null) return;
        if (_page == null)
        {
            var sw = Stopwatch.StartNew();
            // The page is built on the first opening only. If the General rows cannot be cloned,
            // the simpler page is built instead.
            if (!BuildRows(_panel)) BuildPage(_panel.CameraPanel);
            Plugin.Log.LogInfo($"[Options] Co-op page built in {sw.ElapsedMilliseconds} ms.");
        }
        // If both builds failed, the game's page stays open and nothing more happens.
        if (_page == null) return;
        // The game's current page is closed before ours shows, so the two do not draw on top of
        // each other.
        try { _panel.CloseOptionsType(_panel.CurrentOptionsType); } catch { }
        Show(true);
        _rowSel = 0;
        // With a gamepad the first row is selected, otherwise our tab.
        var first = _rows.Count > 0 && UsingGamepad() ? _rows[0].Selectable : null;
        try { EventSystem.current?.SetSelectedGameObject(first != null ? first.gameObject : _tab); } catch { }
    }

    /// <summary>
    /// Keeps the rows' middle on the tab column's middle, every frame, with vertical tabs.
    /// </summary>
    static void KeepCentred()
    {
        // Centring applies only with vertical tabs and at least two tabs, ours included.
        if (_page == null || _horizontalTabs || _tabColumn.Count < 2) return;
        var lo = float.MaxValue; var hi = float.MinValue;
        foreach (var t in _tabColumn)
        {
            if (t == null || !t.gameObject.activeInHierarchy) continue;
            var rt = t.TryCast<RectTransform>();
            if (rt == null) continue;
            rt.GetWorldCorners(_corners);
            // corners[0] is the bottom-left corner and corners[1] the top-left, so lo and hi bound
            // the active tabs vertically.
            lo = Math.Min(lo, _corners[0].y); hi = Math.Max(hi, _corners[1].y);
        }
        if (hi <= lo) return;
        var middle = (lo + hi) * 0.5f;
        // Where the rows sit now, in world terms.
        var current = _page.transform.TransformPoint(new Vector3(0f, _rowsMiddle, 0f)).y;
        var shift = middle - current;
        // Shifts under half a unit are skipped, so the page does not keep nudging from rounding.
        if (Math.Abs(shift) < 0.5f) return; // under half a unit: nothing to do
        var p = _page.transform.position;
        _page.transform.position = new Vector3(p.x, p.y + shift, p.z);
        if (!_loggedCentre) { _loggedCentre = true; Plugin.Log.LogInfo($"[Options] Co-op rows moved {shift:0} px to the tab column's middle."); }
    }
    static bool _loggedCentre;
    /// <summary>Shows or hides our page; hiding also closes its tooltips and lists.</summary>
    static void Show(bool open)
    {
        _open = open;
        // Hiding also closes the lists and the tooltips, so none stay on screen over the game's
        // page.
        if (!open) RemoveTooltips();
        // The page is only toggled when its state differs, and a page destroyed along with the
        // screen is ignored.
        try { if (_page != null && _page.activeSelf != open) _page.SetActive(open); } catch { }
        if (open) Refresh();
    }

    static void Choose(bool split)
    {
        Plugin.SplitScreen.Value = split;
        Plugin.Log.LogInfo($"[Options] camera: {(split ? "split screen" : "leash")}.");
        Refresh();
    }

    static void ChangeFill(float step)
    {
        // The value is rounded to the nearest 1/20 after the step is added, so repeated ±0.05
        // presses cannot drift through float error. 0.85 + 0.05 gives 18 / 20 = 0.9, and the
        // result stays within 0.5 to 1.
        var v = Mathf.Clamp(Mathf.Round((Plugin.SpawnFillTarget.Value + step) * 20f) / 20f, 0.5f, 1f);
        Plugin.SpawnFillTarget.Value = v;
        Plugin.Log.LogInfo($"[Options] enemies on screen: {v:P0}.");
        Refresh();
    }

    static void ChooseTags(bool on)
    {
        Plugin.PlayerTags.Value = on;
        Plugin.Log.LogInfo($"[Options] player tags: {(on ? "shown" : "hidden")}.");
        Refresh();
    }

    static void ChooseBuffs(bool on)
    {
        Plugin.SharedBuffs.Value = on;
        Plugin.Log.LogInfo($"[Options] shared buffs: {(on ? "on" : "off")}.");
        Refresh();
    }

    static void ChooseLowQuality(bool on)
    {
        Plugin.LowQualityCameras.Value = on;
        Plugin.Log.LogInfo($"[Options] low quality cameras: {(on ? "on" : "off")}.");
        Refresh();
    }

    /// <summary>Redraws the rows and the big buttons' page off the settings.</summary>
    static void Refresh()
    {
        RefreshRows();
        var buffs = Plugin.SharedBuffs.Value;
        var split = CoopSplitScreen.Enabled;
        var cp = _panel?.CameraPanel;
        if (cp != null)
        {
            if (_buffsOnButton != null) _buffsOnButton.sprite = buffs ? cp.SelectedButtonSprite : cp.UnselectedButtonSprite;
            if (_buffsOffButton != null) _buffsOffButton.sprite = buffs ? cp.UnselectedButtonSprite : cp.SelectedButtonSprite;
            if (_leashButton != null) _leashButton.sprite = split ? cp.UnselectedButtonSprite : cp.SelectedButtonSprite;
            if (_splitButton != null) _splitButton.sprite = split ? cp.SelectedButtonSprite : cp.UnselectedButtonSprite;
        }
        if (_buffsDescription != null)
            _buffsDescription.text = buffs
                ? Loc.T("With everyone on screen, your skills' buffs count for the whole group (not unique skills).", "Com todos na tela, os buffs das suas habilidades valem para o grupo (menos as únicas).")
                : Loc.T("Each player keeps the buffs of their own skills.", "Cada jogador fica só com os buffs das próprias habilidades.");
        if (_description != null)
            _description.text = split
                ? Loc.T("When the group no longer fits, the screen splits into one view per player.", "Se o grupo não cabe na tela, ela se divide em uma vista por jogador.")
                : Loc.T("One shared screen that zooms out; at the maximum zoom nobody can leave it.", "Uma tela só, que afasta o zoom; no zoom máximo ninguém sai dela.");
        if (_fillValue != null) _fillValue.text = $"{Mathf.RoundToInt(Plugin.SpawnFillTarget.Value * 100f)}%";
        if (_fillDescription != null)
            _fillDescription.text = Loc.T("How full the game keeps the map, compared to its own enemy target.", "Quantos inimigos o jogo tenta manter vivos, em relação ao alvo dele.");
    }

    static Image _leashButton, _splitButton;
    static TextMeshProUGUI _description;
    static TextMeshProUGUI _buffsDescription;
    static TextMeshProUGUI _fillValue, _fillDescription;
    static Image _buffsOnButton, _buffsOffButton;
    static bool _open;
    static bool _horizontalTabs;
    static long _msTabs, _msCopy;
    /// <summary>
    /// One four-corner array is reused by KeepCentred every frame, instead of a new one being made
    /// each call.
    /// </summary>
    static readonly Il2CppStructArray<Vector3> _corners = new Il2CppStructArray<Vector3>(4);

    [HarmonyPatch]
    internal static class TabButtons
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // Harmony patches every public, parameterless On...Selected method declared on the
            // options screen. These are the tab handlers matched by name above.
            foreach (var m in typeof(OptionsScreenPanel).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                if (m.Name.StartsWith("On") && m.Name.EndsWith("Selected") && m.GetParameters().Length == 0) yield return m;
        }
        [HarmonyPostfix]
        static void Postfix(OptionsScreenPanel __instance, MethodBase __originalMethod)
        {
            // Only a tab change on our own screen, with our page open, needs to close our page.
            if (!_open || !IsOurs(__instance)) return;
            try
            {
                Show(false);
                // The tab's own page opened under ours: opened again, now that ours is hidden.
                var opens = TypeFromMethod(__originalMethod.Name);
                // The tab's handler has already opened its page while ours was still showing. It
                // is opened again only when the game's current type is the one this tab opens.
                if (opens.HasValue && opens.Value == __instance.CurrentOptionsType) __instance.OpenOptionsType(opens.Value);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Options] tab change: " + ex.Message); }
        }
    }

    /// <summary>The game page a tab button opens, from the methods its click calls.</summary>
    static OptionsType? TabType(Button b)
    {
        var e = b.onClick;
        for (var i = 0; e != null && i < e.GetPersistentEventCount(); i++)
        {
            // The first persistent method that names a game page decides the tab's type. A tab
            // with none gives null, and the shoulder logic then stays off.
            var type = TypeFromMethod(e.GetPersistentMethodName(i));
            if (type.HasValue) return type;
        }
        return null;
    }

    /// <summary>The game page an OnXSelected method opens: matched by name against its OptionsType values.</summary>
    static OptionsType? TypeFromMethod(string m)
    {
        if (m == null || !m.StartsWith("On") || !m.EndsWith("Selected")) return null;
        // The text between "On" and "Selected" is taken, so "OnCameraSelected" gives "Camera". An
        // enum value that only starts with that text also matches, and the first match in enum
        // order wins.
        var name = m.Substring(2, m.Length - 2 - "Selected".Length);
        foreach (OptionsType type in Enum.GetValues(typeof(OptionsType)))
            if (string.Equals(type.ToString(), name, StringComparison.OrdinalIgnoreCase) || type.ToString().StartsWith(name, StringComparison.OrdinalIgnoreCase))
                return type;
        return null;
    }

    static void SetText(GameObject go, string text)
    {
        // The localization components are disabled first so the game does not put back its own
        // text. Every text under the object gets the same string.
        foreach (var c in go.GetComponentsInChildren<MonoBehaviour>(true))
            if (c.GetIl2CppType().Name.Contains("Localized")) c.enabled = false;
        foreach (var tmp in go.GetComponentsInChildren<TextMeshProUGUI>(true)) tmp.text = text;
    }
}
