using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace SoulstoneCoop
{
    // Na pausa, fora de uma luta, B ou Backspace pergunta se se volta ao menu inicial. Confirmado,
    // a tela escurece, a cena ativa é carregada de novo e o pano só levanta quando o título aparece.
    internal static class CoopBackToTitle
    {
        static MainMenuState? _state;
        static float _stateSince;

        static GameObject _canvas;
        static GameObject _hint;
        static GameObject _dialog;
        static Image _black;

        // O EventSystem e a opção que estava selecionada quando a pergunta abriu, para a devolver.
        static EventSystem _disabledEvents;
        static GameObject _previousSelected;

        static bool _asking;
        static bool _leaving;
        static float _fade;
        static float _waitTitleUntil;
        static float _nextTitleSearch;
        static int _phase;
        const int FadingOut = 0;
        const int WaitingForTitle = 1;
        const int FadingIn = 2;
        const float FadeOut = 0.4f;
        const float FadeIn = 0.5f;
        const float TitleTimeout = 10f;

        const string Diag = "[BackToTitle] ";
        static void Info(string msg)
        {
            Plugin.Log.LogInfo(Diag + msg);
        }

        // =====================================================================
        // Que janela está aberta
        // =====================================================================

        [HarmonyPostfix]
        [HarmonyPatch(typeof(MenuManager), nameof(MenuManager.OpenState))]
        static void Opened(MainMenuState state)
        {
            _state = state;
            _stateSince = Time.unscaledTime;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(MenuManager), nameof(MenuManager.CloseState))]
        static void Closed(MainMenuState state)
        {
            if (_state == state)
            {
                _state = null;
            }
        }

        // =====================================================================
        // Os overlays próprios do jogo, que não passam pelo MenuManager
        // =====================================================================

        static OptionsScreenPanel _options;
        static QuitScreenPanel _quit;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(OptionsScreenPanel), nameof(OptionsScreenPanel.Open))]
        static void OptionsOpened(OptionsScreenPanel __instance) { _options = __instance; }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(QuitScreenPanel), nameof(QuitScreenPanel.Open))]
        static void QuitOpened(QuitScreenPanel __instance) { _quit = __instance; }

        static bool OverlayOpen()
        {
            try
            {
                if (_options != null && !_options.WasCollected &&
                    _options.AnimationGroup != null && _options.AnimationGroup.TargetVisibility > 0.5f)
                {
                    return true;
                }
                if (_quit != null && !_quit.WasCollected &&
                    _quit.AnimationGroup != null && _quit.AnimationGroup.TargetVisibility > 0.5f)
                {
                    return true;
                }
            }
            catch { }
            return false;
        }

        // =====================================================================
        // Teclas e tela
        // =====================================================================

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameLoop), nameof(GameLoop.LateUpdate))]
        static void Tick()
        {
            try
            {
                if (_leaving)
                {
                    UpdateLeaving();
                    return;
                }

                bool pauseState = _state == MainMenuState.PAUSE ||
                    _state == MainMenuState.CONTROLS && CoopSetup.TurnSlot >= 0;
                if (!(!CoopInput.InMatch() && pauseState &&
                      !OverlayOpen() && Plugin.BackToTitleButton.Value))
                {
                    if (_asking)
                    {
                        CloseDialog();
                    }
                    if (_hint != null && _hint.activeSelf)
                    {
                        _hint.SetActive(false);
                    }
                    return;
                }

                EnsureUi();
                if (_hint.activeSelf == _asking)
                {
                    _hint.SetActive(!_asking);
                }

                if (Time.unscaledTime - _stateSince < 0.3f)
                {
                    return;
                }

                if (_asking)
                {
                    // Com a pergunta aberta, nenhuma opção do menu fica selecionada.
                    EventSystem es = EventSystem.current;
                    if (es != null && es.currentSelectedGameObject != null)
                    {
                        es.SetSelectedGameObject(null);
                    }

                    bool yes = ConfirmPressed();
                    bool no = !yes && BackPressed();
                    if (yes)
                    {
                        CloseDialog();
                        StartLeaving();
                    }
                    else if (no)
                    {
                        CloseDialog();
                        Info("cancelled.");
                    }
                }
                else if (BackPressed())
                {
                    OpenDialog();
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning(Diag + ex.Message);
            }
        }

        // Backspace no teclado, ou East em qualquer pad.
        static bool BackPressed()
        {
            Keyboard kb = Keyboard.current;
            if (kb != null && kb.backspaceKey.wasPressedThisFrame)
            {
                return true;
            }
            foreach (Gamepad pad in Gamepad.all)
            {
                if (pad != null && pad.buttonEast.wasPressedThisFrame)
                {
                    return true;
                }
            }
            return false;
        }

        static bool ConfirmPressed()
        {
            Keyboard kb = Keyboard.current;
            if (kb != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame ||
                kb.spaceKey.wasPressedThisFrame))
            {
                return true;
            }
            foreach (Gamepad pad in Gamepad.all)
            {
                if (pad != null && (pad.buttonSouth.wasPressedThisFrame || pad.startButton.wasPressedThisFrame))
                {
                    return true;
                }
            }
            return false;
        }

        [System.Diagnostics.Conditional("COOP_TESTING")]
        static void LogPresses(bool confirm, bool back)
        {
            Keyboard kb = Keyboard.current;
            if (kb != null && kb.anyKey.wasPressedThisFrame)
            {
                foreach (KeyControl key in kb.allKeys)
                {
                    if (key != null && key.wasPressedThisFrame)
                    {
                        Info($"key {key.name} pressed (confirm {confirm}, cancel {back}).");
                    }
                }
            }
            foreach (Gamepad pad in Gamepad.all)
            {
                if (pad == null)
                {
                    continue;
                }
                ButtonControl[] buttons = {
                    pad.buttonSouth, pad.buttonEast, pad.buttonWest, pad.buttonNorth, pad.startButton, pad.selectButton,
                };
                foreach (ButtonControl button in buttons)
                {
                    if (button != null && button.wasPressedThisFrame)
                    {
                        Info($"'{pad.displayName}' {button.name} pressed (confirm {confirm}, cancel {back}).");
                    }
                }
            }
        }

        // =====================================================================
        // Pergunta e saída
        // =====================================================================

        static void OpenDialog()
        {
            _asking = true;
            _dialog.SetActive(true);
            EventSystem es = EventSystem.current;
            if (es != null)
            {
                _disabledEvents = es;
                _previousSelected = es.currentSelectedGameObject;
                es.SetSelectedGameObject(null);
            }
            Info("asked.");
        }

        static void CloseDialog()
        {
            _asking = false;
            if (_dialog != null)
            {
                _dialog.SetActive(false);
            }
            if (_disabledEvents != null)
            {
                try
                {
                    if (_previousSelected != null)
                    {
                        _disabledEvents.SetSelectedGameObject(_previousSelected);
                    }
                }
                catch { }
                _disabledEvents = null;
                _previousSelected = null;
            }
        }

        static void StartLeaving()
        {
            _leaving = true;
            _fade = 0f;
            if (_hint != null)
            {
                _hint.SetActive(false);
            }
            _black.gameObject.SetActive(true);
            Info("fading out.");
        }

        static void UpdateLeaving()
        {
            float dt = Time.unscaledDeltaTime;
            if (_phase == FadingOut)
            {
                _fade = System.Math.Min(1f, _fade + dt / FadeOut);
                SetBlack(_fade);
                if (_fade < 1f)
                {
                    return;
                }

                _phase = WaitingForTitle;
                Global.ClearPlayerProfileOnMenuManagerLoad = true;
                string scene = SceneManager.GetActiveScene().name;
                _state = null;
                _waitTitleUntil = Time.unscaledTime + TitleTimeout;
                Info("loading '" + scene + "' again (title screen).");
                SceneManager.LoadScene(scene);
                return;
            }
            if (_phase == WaitingForTitle)
            {
                // Enquanto o título não volta, a tela fica preta.
                if (Time.unscaledTime < _nextTitleSearch)
                {
                    return;
                }
                _nextTitleSearch = Time.unscaledTime + 0.25f;
                SplashScreenPanel splash = Object.FindObjectOfType<SplashScreenPanel>();
                if (splash == null || !splash.isActiveAndEnabled)
                {
                    if (Time.unscaledTime < _waitTitleUntil)
                    {
                        return;
                    }
                    // Passado o prazo, o pano levanta mesmo assim para não ficar eterno.
                }
                _phase = FadingIn;
                return;
            }

            _fade = System.Math.Max(0f, _fade - dt / FadeIn);
            SetBlack(_fade);
            if (_fade > 0f)
            {
                return;
            }
            _black.gameObject.SetActive(false);
            _leaving = false;
            _phase = FadingOut;
            Info("back on the title screen.");
        }

        static void SetBlack(float a)
        {
            if (_black != null)
            {
                _black.color = new Color(0f, 0f, 0f, a);
            }
        }

        // =====================================================================
        // As telas (Canvas 32000, fonte do jogo, outline)
        // =====================================================================

        static void EnsureUi()
        {
            if (_canvas != null)
            {
                return;
            }

            _canvas = new GameObject("CoopBackToTitle");
            Object.DontDestroyOnLoad(_canvas);
            Canvas canvas = _canvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32000;
            CanvasScaler scaler = _canvas.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            _hint = new GameObject("Hint");
            RectTransform hint = _hint.AddComponent<RectTransform>();
            hint.SetParent(_canvas.transform, false);
            hint.pivot = new Vector2(0f, 0f);
            hint.anchorMin = hint.anchorMax = new Vector2(0f, 0f);
            hint.anchoredPosition = new Vector2(36f, 30f);
            hint.sizeDelta = new Vector2(700f, 48f);
            float hx = 0f;
            hx = Key(hint, "B", hx, 44f, true) + 8f;
            hx = Text(hint, "/", hx, 20f, 26f, new Color(1f, 1f, 1f, 0.8f), false) + 8f;
            hx = Key(hint, "Backspace", hx, 140f, false) + 14f;
            Text(hint, Loc.T("Back to the title screen", "Voltar ao menu inicial"), hx, 400f, 26f, Color.white, false);
            _hint.SetActive(false);

            _dialog = new GameObject("Question");
            RectTransform box = _dialog.AddComponent<RectTransform>();
            box.SetParent(_canvas.transform, false);
            box.pivot = new Vector2(0.5f, 0.5f);
            box.anchorMin = box.anchorMax = new Vector2(0.5f, 0.5f);
            box.sizeDelta = new Vector2(820f, 260f);
            _dialog.AddComponent<Image>().color = new Color(0.05f, 0.05f, 0.08f, 0.92f);

            TextMeshProUGUI q = Label(box, Loc.T("Back to the title screen?", "Voltar ao menu inicial?"),
                new Vector2(0f, 70f), 40, new Color(1f, 0.85f, 0.4f));
            q.fontStyle = FontStyles.Bold;
            Label(box, Loc.T("You can redo who joins on the Co-op screen there.",
                "Lá você pode refazer a entrada dos jogadores no Co-op."),
                new Vector2(0f, 10f), 24, new Color(1f, 1f, 1f, 0.85f));
            Label(box,
                Loc.T("[A] / [Enter]  Confirm        [B] / [Backspace]  Cancel",
                    "[A] / [Enter]  Confirmar        [B] / [Backspace]  Cancelar"),
                new Vector2(0f, -70f), 24, Color.white);
            _dialog.SetActive(false);

            // O pano preto por cima de tudo, sem receber cliques.
            GameObject screen = new GameObject("Black");
            RectTransform full = screen.AddComponent<RectTransform>();
            full.SetParent(_canvas.transform, false);
            full.anchorMin = Vector2.zero;
            full.anchorMax = Vector2.one;
            full.offsetMax = full.offsetMin = Vector2.zero;
            _black = screen.AddComponent<Image>();
            _black.raycastTarget = false;
            SetBlack(0f);
            screen.SetActive(false);
        }

        // Uma tecla pintada: caixa escura com contorno e o nome ao centro.
        static float Key(RectTransform parent, string key, float x, float width, bool round)
        {
            GameObject go = new GameObject("Key_" + key);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(x, 0f);
            rt.sizeDelta = new Vector2(width, 40f);
            Image bg = go.AddComponent<Image>();
            bg.color = new Color(0.12f, 0.12f, 0.14f, 0.95f);
            bg.raycastTarget = false;
            Outline outline = go.AddComponent<Outline>();
            outline.effectColor = new Color(1f, 1f, 1f, 0.55f);
            outline.effectDistance = new Vector2(2f, -2f);
            Text(rt, key, 0f, width, round ? 28f : 22f, Color.white, true);
            return x + width;
        }

        static float Text(RectTransform parent, string text, float x, float width, float size, Color color, bool center = false)
        {
            GameObject go = new GameObject("Text");
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(x, 0f);
            rt.sizeDelta = new Vector2(width, 44f);
            TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
            Loc.ApplyGameFont(tmp, FontType.Title);
            tmp.text = text;
            tmp.fontSize = size;
            tmp.fontStyle = FontStyles.Bold;
            tmp.color = color;
            tmp.alignment = center ? TextAlignmentOptions.Center : TextAlignmentOptions.MidlineLeft;
            tmp.enableWordWrapping = false;
            tmp.raycastTarget = false;
            tmp.outlineWidth = 0.15f;
            tmp.outlineColor = new Color32(0, 0, 0, 220);
            if (!center)
            {
                tmp.ForceMeshUpdate(false, false);
                return x + System.Math.Min(width, tmp.preferredWidth);
            }
            return x + width;
        }

        static TextMeshProUGUI Label(RectTransform parent, string text, Vector2 pos, float size, Color color)
        {
            GameObject go = new GameObject("Label");
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(800f, 50f);
            TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
            Loc.ApplyGameFont(tmp, FontType.Title);
            tmp.text = text;
            tmp.fontSize = size;
            tmp.color = color;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.enableWordWrapping = false;
            tmp.raycastTarget = false;
            return tmp;
        }
    }
}
