// Stand-in for TextMesh Pro (com.unity.textmeshpro, namespace TMPro): text components, font assets,
// the input field and dropdown. They store what they are given; drawing does nothing.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    // Horizontal flags (1 left, 2 center, 4 right) or'ed with vertical ones (256 top, 512 middle,
    // 1024 bottom, 4096 midline), as TMP numbers them.
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, Left = 513, Center = 514, Right = 516, Bottom = 1026,
        MidlineLeft = 4097, MidlineRight = 4100,
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3 }

    public class TMP_FontAsset : ScriptableObject
    {
        public TMP_FontAsset() { }
        public TMP_FontAsset(IntPtr pointer) : base(pointer) { }
        public Material material { get; set; }
        /// <summary>
        /// TryAddCharacters below always returns true and keeps every character given, where TMP
        /// returns false when the source font lacks some. HasCharacter ignores searchFallbacks and
        /// tryAddCharacter, so only this set answers.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<char> _characters = new();
        /// <summary>The characters the font's atlas holds (the host gives them).</summary>
        public bool TryAddCharacters(string characters) { _characters.UnionWith(characters); return true; }
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => _characters.Contains(character);
    }

    public class TMP_Settings : ScriptableObject
    {
        public TMP_Settings() { }
        public TMP_Settings(IntPtr pointer) : base(pointer) { }
        /// <summary>The project's default font (the host sets it).</summary>
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string _text = "";

        protected TMP_Text() { }
        protected TMP_Text(IntPtr pointer) : base(pointer) { }

        public virtual string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }
        public float lineSpacing { get; set; }
        public Color32 outlineColor { get; set; } = new(0, 0, 0, 255);
        public float outlineWidth { get; set; }
        public Material fontSharedMaterial { get => _shared ?? font?.material; set => _shared = value; }
        private Material _shared;
        /// <summary>This text's own copy of the font material, made on first use as TMP does.</summary>
        public Material fontMaterial
        {
            get => _own ??= fontSharedMaterial != null ? new Material(fontSharedMaterial) : null;
            set { _own = value; _shared = value; }
        }
        private Material _own;

        // No font metrics here: a glyph counts as half the font size wide and a line as the font
        // size high, rich-text tags left out.
        public float preferredWidth => Lines().Select(l => l.Length).DefaultIfEmpty(0).Max() * fontSize * 0.5f + margin.x + margin.z;
        private string[] Lines()
        {
            var t = richText ? System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", "") : text;
            return t.Length == 0 ? Array.Empty<string>() : t.Split('\n');
        }

        /// <summary>
        /// In TMP this rebuilds the text mesh and its layout data. Here the body is empty, so
        /// nothing is recomputed.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        public TextMeshProUGUI() { }
        public TextMeshProUGUI(IntPtr pointer) : base(pointer) { }
    }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard = 0 }
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }

        private string _text = "";

        public TMP_InputField() { }
        public TMP_InputField(IntPtr pointer) : base(pointer) { }

        public string text { get => _text; set => Set(value, true); }
        private void Set(string value, bool notify)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == _text) return;
            _text = value;
            if (textComponent != null) textComponent.text = value;
            if (notify) onValueChanged?.Invoke(value);
        }

        public TMP_Text textComponent { get; set; }
        public RectTransform textViewport { get; set; }
        /// <summary>The font of the text and placeholder; setting it sets theirs.</summary>
        public TMP_FontAsset fontAsset
        {
            get => textComponent != null ? textComponent.font : _fontAsset;
            set
            {
                _fontAsset = value;
                if (textComponent != null) textComponent.font = value;
                if (placeholder is TMP_Text p) p.font = value;
            }
        }
        private TMP_FontAsset _fontAsset;
        public bool customCaretColor { get; set; }
        public Graphic placeholder { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public Color caretColor { get; set; } = new(0.19607843f, 0.19607843f, 0.19607843f, 1f);
        public Color selectionColor { get; set; } = new(0.65882355f, 0.80784315f, 1f, 0.7529412f);
        /// <summary>The text component's font size.</summary>
        public float pointSize
        {
            get => textComponent != null ? textComponent.fontSize : _pointSize;
            set { _pointSize = value; if (textComponent != null) textComponent.fontSize = value; }
        }
        private float _pointSize = 14f;
        public bool isFocused { get; private set; }

        public OnChangeEvent onValueChanged { get; set; } = new();
        public SubmitEvent onSubmit { get; set; } = new();
        public SubmitEvent onEndEdit { get; set; } = new();
        public SelectionEvent onSelect { get; set; } = new();
        public SelectionEvent onDeselect { get; set; } = new();

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            isFocused = true;
            onSelect?.Invoke(_text);
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            base.OnDeselect(eventData);
            if (isFocused) { isFocused = false; onEndEdit?.Invoke(_text); }
            onDeselect?.Invoke(_text);
        }
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData : Il2CppSystem.Object
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }

        public class DropdownEvent : UnityEvent<int> { }

        private int _value;

        public TMP_Dropdown() { }
        public TMP_Dropdown(IntPtr pointer) : base(pointer) { }

        public Il2CppSystem.Collections.Generic.List<OptionData> options { get; set; } = new();
        public DropdownEvent onValueChanged { get; set; } = new();
        public bool IsExpanded { get; private set; }

        public int value { get => _value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);
        private void Set(int v, bool notify)
        {
            v = options.Count == 0 ? 0 : Mathf.Clamp(v, 0, options.Count - 1);
            if (v == _value) return;
            _value = v;
            if (notify) onValueChanged?.Invoke(v);
        }

        public void Hide() => IsExpanded = false;
        /// <summary>Redraws the caption from the current option (drawing does nothing here).</summary>
        public void RefreshShownValue() { }
    }
}
