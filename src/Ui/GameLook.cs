using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SoulstoneCoop.Ui
{
    /// <summary>
    /// The game's own interface, borrowed instead of invented: its buttons, text and
    /// text fields.
    /// </summary>
    internal static class GameLook
    {
        internal enum Style
        {
            /// <summary>The game's fight button.</summary>
            Primary,
            Secondary,
            Close,
            /// <summary>No panel: the game's menu text button.</summary>
            Text,
        }

        static Dictionary<string, Sprite> _sprites;
        static GameObject _buttonTemplate;
        static TMP_InputField _inputTemplate;

        internal static TMP_FontAsset Font;

        /// <summary>
        /// After this, the next Sprite call rescans every loaded object. Button falls back to plain
        /// buttons and CloneInput returns null until SetTemplates is called again.
        /// </summary>
        internal static void Reset()
        {
            _sprites = null;
            _buttonTemplate = null;
            _inputTemplate = null;
        }

        /// <summary>
        /// A null argument keeps the template already held, so either one can be set alone.
        /// </summary>
        internal static void SetTemplates(GameObject tab, TMP_InputField input)
        {
            if (tab != null) _buttonTemplate = tab;
            if (input != null) _inputTemplate = input;
        }

        // The game's sprites, found among all loaded objects.

        internal static Sprite Sprite(string name)
        {
            if (_sprites == null) LoadSprites();
            // A cached sprite that has since been destroyed compares equal to null and is returned
            // as null. It is not looked up again until Reset clears the cache.
            return _sprites.TryGetValue(name, out Sprite s) && s != null ? s : null;
        }

        static void LoadSprites()
        {
            // The map is assigned before the scan, so if the scan throws, the sprites found so far
            // stay cached. No rescan happens until Reset.
            _sprites = new Dictionary<string, Sprite>();
            try
            {
                foreach (var obj in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Sprite>()))
                {
                    var s = obj.TryCast<Sprite>();
                    if (s == null) continue;
                    string name = s.name;
                    // Several sprites can share a name: the first 128x128 one wins, else the first one found.
                    if (_sprites.TryGetValue(name, out Sprite existing) && existing != null)
                    {
                        bool existingFull = Mathf.Approximately(existing.rect.width, 128f) && Mathf.Approximately(existing.rect.height, 128f);
                        bool full = Mathf.Approximately(s.rect.width, 128f) && Mathf.Approximately(s.rect.height, 128f);
                        if (existingFull || !full)
                            continue;
                    }
                    _sprites[name] = s;
                }
            }
            catch (Exception ex)
            {
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop][ui] Loading the game's sprites: {ex.Message}");
            }
        }

        /// <summary>The game's portrait for a character, by its sprite name ("Corgi", "Cat", ...).</summary>
        internal static Sprite CharacterIcon(string characterName)
        {
            return string.IsNullOrEmpty(characterName) ? null : Sprite(characterName);
        }

        /// <summary>A character's proper name, as the game itself shows it.</summary>
        internal static string CharacterDisplayName(string characterName)
        {
            // A null or empty name gives an empty string, never null.
            if (string.IsNullOrEmpty(characterName)) return "";
            try
            {
                string name = LocalizationManager.GetLocalizedStringOrDefaultToKey(characterName);
                // An empty localized result falls through to the raw name.
                if (!string.IsNullOrEmpty(name)) return name;
            }
            catch
            {
                // Nothing loaded yet.
            }
            // When localization fails or returns nothing, the sprite name itself is shown.
            return characterName;
        }


        /// <summary>A sprite image that ignores clicks. Falls back to a flat tint if the art is not there yet.</summary>
        internal static Image Img(Transform parent, string name, string sprite,
            Image.Type? type = null, Color? fallback = null)
        {
            var rt = Rect(parent, name);
            var image = rt.gameObject.AddComponent<Image>();
            var s = Sprite(sprite);
            if (s != null)
            {
                image.sprite = s;
                // A sprite with a border is drawn nine-sliced so its frame keeps its thickness; a
                // borderless one is stretched whole.
                image.type = type ?? (s.border.sqrMagnitude > 0f ? Image.Type.Sliced : Image.Type.Simple);
            }
            else
            {
                // Default fallback: a near-black, slightly transparent tint.
                image.color = fallback ?? new Color(0.06f, 0.05f, 0.08f, 0.94f);
            }
            // Decoration must not swallow clicks meant for the controls beneath it.
            image.raycastTarget = false;
            return image;
        }

        static (string normal, string pressed) Skin(Style s)
        {
            switch (s)
            {
                case Style.Primary: return ("Fight_Button1", "Fight_Button");
                case Style.Close: return ("Close_Button", "Close_Button_HL");
                // Secondary and Text share this skin; Text drops the sprite again further down.
                default: return ("Button", "Button_Selected");
            }
        }

        /// <summary>A button the game itself makes, label and hover sound and all.</summary>
        internal static Button Button(Transform parent, string name, Style style, string label,
            Action onClick, float fontSize, string sound = "MenuClick")
        {
            Button btn = null;
            if (_buttonTemplate != null)
            {
                try { btn = CloneButton(parent, name); }
                catch (Exception ex) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][ui] Cloning a game button: {ex.Message}"); }
            }
            if (btn == null) btn = PlainButton(parent, name);

            // A cloned template may have no Image, so every use below checks for null.
            var image = btn.GetComponent<Image>();
            var (normal, pressed) = Skin(style);
            var s1 = Sprite(normal);
            var s2 = Sprite(pressed);
            if (image != null && s1 != null)
            {
                image.sprite = s1;
                image.type = Image.Type.Simple;
                image.color = Color.white;
                btn.transition = Selectable.Transition.SpriteSwap;
                var ss = btn.spriteState;
                // Hover and selection both show the pressed sprite; no pressed sprite is set.
                ss.highlightedSprite = s2;
                ss.selectedSprite = s2;
                btn.spriteState = ss;
            }
            else if (image != null)
            {
                // Without the game's art the button gets a flat dark red and tints instead of
                // swapping sprites.
                image.sprite = null;
                image.color = new Color(0.3f, 0.12f, 0.12f, 1f);
                btn.transition = Selectable.Transition.ColorTint;
            }
            // Mouse-driven: never let a stray focus paint a button as "selected".
            btn.navigation = new Navigation { mode = Navigation.Mode.None };

            // A fresh event drops every listener the template carried, so clicking the copy never
            // runs the game's own handler.
            btn.onClick = new Button.ButtonClickedEvent();
            btn.onClick.AddListener((Action)(() =>
            {
                // A failing handler is logged with the button's name and does not propagate into
                // the event system.
                try { onClick(); }
                catch (Exception ex) { Plugin.StaticLog.LogError($"[SoulstoneCoop][ui] {name}: {ex}"); }
            }));

            // The game's own buttons make a sound. Ours too.
            var sound_comp = btn.GetComponent<UIButtonSound>();
            if (sound_comp != null) sound_comp.soundEvent = sound;

            // The label: the prefab's own if it brought one, else a new one.
            var txt = btn.GetComponentInChildren<TextMeshProUGUI>(true);
            if (style == Style.Close)
            {
                if (txt != null) txt.gameObject.SetActive(false);   // the X is the painting
            }
            else
            {
                if (txt == null) txt = Text(btn.transform, "Label", "", fontSize, TextAlignmentOptions.Center);
                txt.gameObject.SetActive(true);
                txt.text = label;
                txt.fontSize = fontSize;
                txt.enableAutoSizing = true;
                txt.fontSizeMax = fontSize;
                // Floor at 55% of the intended size: readable when it fits, noticeable when it must shrink.
                txt.fontSizeMin = Mathf.Round(fontSize * 0.55f);
                txt.alignment = TextAlignmentOptions.Center;
                txt.enableWordWrapping = false;
                txt.raycastTarget = false;

                var rt = txt.rectTransform;
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.pivot = new Vector2(0.5f, 0.5f);
                // The painted bezel takes the corners: the first and last letters must clear it.
                float inset = style == Style.Primary ? 0.13f : 0.11f;
                // Offsets are zeroed so the anchors alone set the label box.
                rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
                if (style == Style.Text) inset = 0f;
                // For example, Primary spans 13% to 87% of the width: on a 200-wide button the
                // label gets 148. Vertically it always spans 10% to 90%.
                rt.anchorMin = new Vector2(inset, 0.1f);
                rt.anchorMax = new Vector2(1f - inset, 0.9f);
            }

            // Words are not buttons: no panel behind them, the text itself changes colour.
            if (style == Style.Text && image != null && txt != null)
            {
                image.sprite = null;
                image.color = Color.clear;
                btn.transition = Selectable.Transition.ColorTint;
                // The text is the target graphic, so the tint colours the words, not the cleared
                // panel.
                btn.targetGraphic = txt;

                var colors = btn.colors;
                colors.normalColor = Color.white;
                colors.highlightedColor = new Color(1f, 0.78f, 0f, 1f);
                colors.selectedColor = colors.highlightedColor;
                colors.pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f);
                colors.disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f);
                btn.colors = colors;
            }
            return btn;
        }

        /// <summary>A copy of one of the game's own buttons, board and all, with everything that would fight it removed.</summary>
        static Button CloneButton(Transform parent, string name)
        {
            var go = UnityEngine.Object.Instantiate<GameObject>(_buttonTemplate, parent, false);
            go.name = name;
            // Strip runs before SetActive(true), so the stripped components are gone by the time
            // the copy is shown.
            Strip(go);
            // The template's canvas group and layout element would carry the game menu's fade and
            // sizing onto the copy.
            foreach (var cg in go.GetComponents<CanvasGroup>())
                UnityEngine.Object.DestroyImmediate(cg);
            foreach (var le in go.GetComponents<LayoutElement>())
                UnityEngine.Object.DestroyImmediate(le);
            // A layout group on the template would lay out the children itself, ignoring our anchors.
            foreach (var hg in go.GetComponents<HorizontalLayoutGroup>())
                UnityEngine.Object.DestroyImmediate(hg);
            go.SetActive(true);
            var rt = go.GetComponent<RectTransform>();
            // The template may carry a scale or rotation from its own menu; the copy starts
            // neutral.
            rt.localScale = Vector3.one;
            rt.localRotation = Quaternion.identity;
            // A template without a Button yields null here, and the caller then builds a plain
            // button.
            return go.GetComponent<Button>();
        }

        /// <summary>A plain button, for when there is no game button to copy.</summary>
        static Button PlainButton(Transform parent, string name)
        {
            var rt = Rect(parent, name);
            var image = rt.gameObject.AddComponent<Image>();
            var btn = rt.gameObject.AddComponent<Button>();
            btn.targetGraphic = image;
            // The button still works without the sound component.
            try { rt.gameObject.AddComponent<UIButtonSound>(); }
            catch { }
            Text(rt, "Label", "", 30f, TextAlignmentOptions.Center);
            return btn;
        }

        /// <summary>Removes the components that animate, relocalize or badge a cloned UI element.</summary>
        internal static void Strip(GameObject go)
        {
            // Localized components would overwrite our text; the animation components
            // would play the game's own animations on our copy.
            foreach (var c in go.GetComponentsInChildren<LocalizedMonoBehaviour>(true))
                UnityEngine.Object.DestroyImmediate(c);
            foreach (var c in go.GetComponentsInChildren<GameSmithing.UIAnimation>(true))
                UnityEngine.Object.DestroyImmediate(c);
            foreach (var c in go.GetComponentsInChildren<GameSmithing.UIDeltaTimeAnimationGroup>(true))
                UnityEngine.Object.DestroyImmediate(c);
            // The controller badges travel with controller-button prefabs.
            var extras = new List<GameObject>();
            foreach (var c in go.GetComponentsInChildren<GamepadSpriteAdjuster>(true))
                extras.Add(c.gameObject);
            // Only direct children are matched by name, case-sensitively and by substring.
            for (int i = 0; i < go.transform.childCount; i++)
            {
                var child = go.transform.GetChild(i);
                if (child.name.Contains("Notification") || child.name.Contains("Controller"))
                    extras.Add(child.gameObject);
            }
            foreach (var child in extras)
                if (child != null && child != go)
                    UnityEngine.Object.DestroyImmediate(child);
        }

        /// <summary>A copy of the game's text field, as dark and as rough as it is.</summary>
        internal static TMP_InputField CloneInput(Transform parent, string name, string placeholder, float fontSize)
        {
            // Callers get null when no field template was given, and also when cloning throws.
            if (_inputTemplate == null) return null;
            try
            {
                var go = UnityEngine.Object.Instantiate<GameObject>(_inputTemplate.gameObject, parent, false);
                go.name = name;
                // The copy stays inactive until it is fully rewired.
                go.SetActive(false);
                Strip(go);
                // The template's canvas group belongs to the game's menu, not to this copy.
                foreach (var cg in go.GetComponents<CanvasGroup>())
                    UnityEngine.Object.DestroyImmediate(cg);

                var input = go.GetComponent<TMP_InputField>();
                // Fresh events keep listeners on the template's field from firing for the copy.
                input.onEndEdit = new TMP_InputField.SubmitEvent();
                input.onSubmit = new TMP_InputField.SubmitEvent();
                input.onValueChanged = new TMP_InputField.OnChangeEvent();
                input.onSelect = new TMP_InputField.SelectionEvent();
                input.onDeselect = new TMP_InputField.SelectionEvent();
                // Mouse-driven, like the buttons: no navigation.
                input.contentType = TMP_InputField.ContentType.Standard;
                input.lineType = TMP_InputField.LineType.SingleLine;
                // Input stops at 64 characters.
                input.characterLimit = 64;
                input.navigation = new Navigation { mode = Navigation.Mode.None };
                input.pointSize = fontSize;

                // A placeholder that is not a TextMeshProUGUI casts to null and is skipped.
                foreach (TMP_Text t in new TMP_Text[] { input.textComponent,
                                                        input.placeholder?.TryCast<TextMeshProUGUI>() })
                {
                    if (t == null) continue;
                    t.enableAutoSizing = false;
                    t.fontSize = fontSize;
                    t.alignment = TextAlignmentOptions.MidlineLeft;
                    // No wrapping here: the viewport clips, and a second line is a second way out of it.
                    t.enableWordWrapping = false;
                }
                var ph = input.placeholder?.TryCast<TextMeshProUGUI>();
                if (ph != null) ph.text = placeholder;

                var selectionHighlight = go.transform.Find("SelectionHighlight")?.GetComponent<RectTransform>();
                if (selectionHighlight != null)
                    Stretch(selectionHighlight, -7f, -7f, -7f, -7f);

                // The viewport is how far the text shows.
                if (input.textViewport != null)
                {
                    var vp = input.textViewport;
                    vp.anchorMin = Vector2.zero; vp.anchorMax = Vector2.one;
                    // Text is kept 16 units from the left and right edges and 4 from the top and
                    // bottom.
                    vp.offsetMin = new Vector2(16f, 4f);
                    vp.offsetMax = new Vector2(-16f, -4f);
                }
                go.SetActive(true);
                return input;
            }
            catch (Exception ex)
            {
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop][ui] Cloning the game's text field: {ex.Message}");
                return null;
            }
        }

        internal static RectTransform Rect(Transform parent, string name)
        {
            var go = new GameObject(name);
            var rt = go.AddComponent<RectTransform>();
            // False keeps the new rect's local values rather than its world position.
            rt.SetParent(parent, false);
            return rt;
        }

        internal static TextMeshProUGUI Text(Transform parent, string name, string text, float size,
            TextAlignmentOptions align)
        {
            var t = Rect(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
            // Without a Font set, TextMeshPro's own default font is used.
            if (Font != null) t.font = Font;
            t.fontSize = size;
            t.alignment = align;
            t.color = Color.white;
            t.enableWordWrapping = false;
            t.richText = true;
            t.raycastTarget = false;
            t.text = text;
            return t;
        }

        /// <summary>Lets a label shrink to fit its box, down to the given fraction of its size.</summary>
        internal static void AutoSize(TextMeshProUGUI t, float size, float min = 0.55f)
        {
            t.enableAutoSizing = true;
            t.fontSizeMax = size;
            t.fontSizeMin = Mathf.Round(size * min);
        }

        /// <summary>A top-left anchored rect: anchoredPosition is then the distance from the parent's corner.</summary>
        internal static void TopLeft(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = new Vector2(0.0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // Y is negated because the anchor is the top edge; for example, (10, 20) sits 10 right
            // of and 20 below the parent's top-left corner.
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        internal static void Stretch(RectTransform rt, float l, float b, float r, float t)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            // All four values are insets from the parent's edges: positive moves inward, negative
            // reaches outward.
            rt.offsetMin = new Vector2(l, b);
            rt.offsetMax = new Vector2(-r, -t);
        }
    }
}
