/*
 * Runs a scripted UI capture of the main menu when a flag file exists in the user's home folder.
 * Init reads the flag's option lines once, clears old PNGs and done.txt from the output folder,
 * and queues named steps, each a function that reports whether it finished plus a delay to wait
 * afterwards. Tick is called each frame and counts that delay down with unscaled time only while
 * inMenu and uiBuilt are both true. It then runs the step at the head of the queue, retrying every
 * quarter second while the step returns false. The last step, Finish, writes done.txt.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace SoulstoneCoop.Ui;

/// <summary>
/// Visual iteration tool — active only while the flag file ~/.soulstone-uitest exists.
/// Drives the main menu through a scripted sequence: press Play, cycle the co-op panel
/// through its states, screenshot each one and dump the UI hierarchy tree.
/// Everything lands in ~/soulstone-uitest: hub.png, panel-&lt;state&gt;.png etc.,
/// ui-dump.txt, done.txt. When the flag contains "quit" the game exits afterwards.
/// </summary>
public static class UiProbe
{
    private static readonly string Flag = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".soulstone-uitest");
    private static readonly string OutDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "soulstone-uitest");
    /// <summary>
    /// Null until the first Tick runs Init. After that it is true only while the flag file was
    /// present and no step has failed or finished, so Init never runs twice.
    /// </summary>
    private static bool? _enabled;
    private static string[] _opts = Array.Empty<string>();
    /// <summary>
    /// Each entry is a step name for logs, a function returning true once the step is done, and the
    /// seconds to wait before the next step starts.
    /// </summary>
    private static readonly Queue<(string name, Func<bool> run, float after)> _steps = new();
    /// <summary>
    /// Gives the menu 6 seconds of in-menu, UI-built time before the first step runs, because the
    /// countdown pauses whenever Tick returns early.
    /// </summary>
    private static float _timer = 6f;
    /// <summary>
    /// Counts retries of the current step in quarter-second units, not real time. 160 failed
    /// attempts reach the 40 limit below.
    /// </summary>
    private static float _stepTime;

    public static void Tick(bool inMenu, bool uiBuilt)
    {
        if (_enabled == null) Init();
        if (_enabled != true || !inMenu || !uiBuilt) return;

        // Unscaled time keeps the countdown running even if the game's time scale is paused or
        // slowed.
        _timer -= Time.unscaledDeltaTime;
        if (_timer > 0f) return;

        // An empty queue means Finish or an error has already run. Both also clear _enabled, so
        // this is only a guard.
        if (_steps.Count == 0) return;
        var (name, run, after) = _steps.Peek();
        try
        {
            // Added before the step runs, so Watch can zero it from inside run() and never reach
            // the limit.
            _stepTime += 0.25f;
            if (!run())
            {
                // not ready yet — retry shortly (bounded, a step that never succeeds must not hang forever)
                if (_stepTime > 40f) throw new Exception($"step '{name}' timed out");
                // The step stays at the head of the queue, because it is only dequeued on success,
                // and is retried after 0.25 s.
                _timer = 0.25f;
                return;
            }
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][uitest] step '{name}' ok");
            _steps.Dequeue();
            _stepTime = 0f;
            // Starts the delay for the next step, for example 1.2 s after opening a panel state so
            // it can settle before its screenshot.
            _timer = after;
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][uitest] {e}");
            // Disabling makes every later Tick return at once, so the remaining queued steps are
            // abandoned and done.txt records the error instead of "ok".
            _enabled = false; // never retry a broken step per frame
            File.WriteAllText(Path.Combine(OutDir, "done.txt"), "error: " + e.Message);
            if (_opts.Contains("quit")) Application.Quit();
        }
    }

    private static void Init()
    {
        _enabled = File.Exists(Flag);
        if (_enabled != true) return;

        // Blank lines are dropped and each option is trimmed, so the checks below compare whole
        // trimmed lines.
        _opts = File.ReadAllLines(Flag).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        // Flag file format: one option per line. states=idle,room-of-3 picks the co-op
        // panel states to capture; dump/hover/ref are toggles; the rest are commands
        // (quit exits the game afterward, watch polls a request file for interactive
        // screenshots while the game keeps running).
        var states = (_opts.FirstOrDefault(o => o.StartsWith("states=")) is { } s ? s[7..] : "idle")
                     .Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

        // The output folder must exist before the old screenshots and the previous done.txt are
        // deleted. Then a stale done.txt cannot be mistaken for this run's result.
        Directory.CreateDirectory(OutDir);
        foreach (var old in Directory.GetFiles(OutDir, "*.png")) File.Delete(old);
        File.Delete(Path.Combine(OutDir, "done.txt"));
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][uitest] on: {string.Join(" | ", _opts)}");

        // The steps run in the order they are queued: play, wait for the co-op tab, the hub shot,
        // the optional dump and sprite export, per-state open and shot pairs, the optional hover,
        // close, the optional reference popup, watch, then finish.
        _steps.Enqueue(("press play", PressPlay, 1f));
        _steps.Enqueue(("tab visible", () => CoopUi.TestTabVisible, 2f));
        _steps.Enqueue(("hub shot", () => Shoot("hub"), 0.5f));
        if (_opts.Contains("dump")) _steps.Enqueue(("dump", () => { Dump(); return true; }, 0.2f));
        // The [8..] slice drops the 8-character "sprites=" prefix, so "sprites=a,b" exports
        // sprites named a and b.
        if (_opts.FirstOrDefault(o => o.StartsWith("sprites=")) is { } spr)
            _steps.Enqueue(("sprites", () => { ExportSprites(spr[8..].Split(',')); return true; }, 0.2f));

        // With "states=idle,room-of-3" this queues open idle, shot idle, open room-of-3 and shot
        // room-of-3. Without a states option it only captures idle.
        foreach (var st in states)
        {
            _steps.Enqueue(($"open {st}", () => { CoopUi.TestState = st; CoopUi.TestOpen(true); return true; }, 1.2f));
            _steps.Enqueue(($"shot {st}", () => Shoot($"panel-{st}"), 0.5f));
        }

        if (_opts.Contains("hover"))
        {
            _steps.Enqueue(("open hover", () => { CoopUi.TestState = "idle"; CoopUi.TestOpen(true); return true; }, 0.8f));
            _steps.Enqueue(("hover", () => { CoopUi.TestHoverAndNotice(); return true; }, 0.8f));
            _steps.Enqueue(("shot hover", () => Shoot("panel-hover"), 0.5f));
        }

        // Clearing TestState before closing leaves the panel out of its forced test state for
        // later steps and normal use.
        _steps.Enqueue(("close", () => { CoopUi.TestState = null; CoopUi.TestOpen(false); return true; }, 0.5f));

        if (_opts.Contains("ref"))
        {
            _steps.Enqueue(("ref popup", OpenReferencePopup, 1.5f));
            _steps.Enqueue(("ref shot", () => Shoot("ref-popup"), 0.5f));
        }

        // Placed just before finish, so Finish only runs once Watch receives "quit".
        if (_opts.Contains("watch"))
            _steps.Enqueue(("watch", Watch, 0f));

        _steps.Enqueue(("finish", Finish, 0f));
    }

    /// <summary>Interactive mode: polls request.txt for commands and writes reply.txt, game keeps running.</summary>
    private static bool Watch()
    {
        // Tick adds 0.25 before each call, so resetting here keeps the counter under the 40 limit
        // no matter how long the wait lasts.
        _stepTime = 0f; // the wait is deliberate — never time it out
        var req = Path.Combine(OutDir, "request.txt");
        if (!File.Exists(req)) return false;
        var cmd = File.ReadAllText(req).Trim();
        // The request is deleted before it is handled, so each command runs once even though this
        // step is polled again and again.
        File.Delete(req);
        string reply;
        if (cmd.StartsWith("shot "))
        {
            Shoot(cmd[5..].Trim());
            reply = "shot " + cmd[5..].Trim();
        }
        else if (cmd == "quit") return true;
        else if (cmd == "field")
            reply = $"field '{CoopUi.TestFieldText}' focused={CoopUi.IsTyping}";
        else reply = "unknown " + cmd;
        // Every command except quit writes a reply. Returning false keeps the watch step queued so
        // the next request can be polled.
        File.WriteAllText(Path.Combine(OutDir, "reply.txt"), reply);
        return false;
    }

    private static bool PressPlay()
    {
        var splash = UnityEngine.Object.FindObjectOfType<SplashScreenPanel>();
        // If the co-op tab already shows, the menu is past the splash screen and there is nothing
        // to press.
        if (CoopUi.TestTabVisible) return true;
        if (splash == null || splash.PlayButton == null || !splash.PlayButton.gameObject.activeInHierarchy) return false;
        var go = splash.PlayButton.gameObject;
        var data = new PointerEventData(EventSystem.current);
        // Sends a synthetic pointer click straight to the button's click handlers. It returns true
        // without waiting, and the next step waits for the tab to appear.
        ExecuteEvents.Execute(go, data, ExecuteEvents.pointerClickHandler);
        return true;
    }

    private static bool OpenReferencePopup()
    {
        // The true argument includes inactive objects, which is why the panel is activated before
        // Open is called.
        var panel = UnityEngine.Object.FindObjectOfType<ConfirmationPanel>(true);
        if (panel == null) return true; // nothing to capture; move on
        panel.gameObject.SetActive(true);
        panel.Open("Options_Reset_Title", "Options_Reset_Description", "Options_Reset_Confirm", "Options_Reset_Cancel");
        return true;
    }

    private static bool Finish()
    {
        File.WriteAllText(Path.Combine(OutDir, "done.txt"), "ok");
        Plugin.StaticLog.LogInfo("[SoulstoneCoop][uitest] done.");
        // Stops further Ticks. The queue still holds this step, but it is never looked at again.
        _enabled = false;
        if (_opts.Contains("quit")) Application.Quit();
        return true;
    }

    private static bool Shoot(string name)
    {
        var path = Path.Combine(OutDir, name + ".png");
        ScreenCapture.CaptureScreenshot(path);
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][uitest] shot {path} ({Screen.width}x{Screen.height})");
        return true;
    }

    private static void ExportSprites(string[] names)
    {
        var dir = Path.Combine(OutDir, "sprites");
        Directory.CreateDirectory(dir);
        // Names are trimmed so "a, b" matches sprites a and b.
        var want = new HashSet<string>(names.Select(n => n.Trim()));
        foreach (var sprite in Resources.FindObjectsOfTypeAll<Sprite>())
        {
            if (sprite == null) continue;
            // Remove returns false for unwanted names and for names already exported, so only the
            // first sprite found with each name is written. Whatever is left in the set is logged
            // as not found.
            if (!want.Remove(sprite.name)) continue;
            var tex = sprite.texture;
            if (tex == null) continue;
            // Read pixels through a temporary RenderTexture — non-readable textures otherwise.
            var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            Graphics.Blit(tex, rt);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var rect = sprite.textureRect;
            var crop = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGBA32, false);
            // The read rectangle is measured from the texture's opposite edge. For a 512-high
            // texture and a rect at y 100 with height 50, pixels are read starting at row 362.
            crop.ReadPixels(new Rect(rect.x, tex.height - rect.y - rect.height, rect.width, rect.height), 0, 0);
            crop.Apply();
            // Restores the previous render target before releasing the temporary one, so other
            // rendering is not left drawing into it.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            File.WriteAllBytes(Path.Combine(dir, sprite.name + ".png"), ImageConversion.EncodeToPNG(crop));
            UnityEngine.Object.Destroy(crop);
        }
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][uitest] sprites exported; not found: {string.Join(",", want)}");
    }

    private static void Dump()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"screen {Screen.width}x{Screen.height}");
        var sprites = new Dictionary<string, string>();
        foreach (var canvas in UnityEngine.Object.FindObjectsOfType<Canvas>(true))
        {
            // Only root canvases are walked. Nested canvases still appear as children in their
            // root's tree.
            if (canvas == null || !canvas.isRootCanvas) continue;
            var scaler = canvas.GetComponent<CanvasScaler>();
            sb.AppendLine($"\n=== CANVAS {canvas.name} mode={canvas.renderMode} order={canvas.sortingOrder} ref={scaler?.referenceResolution} match={scaler?.matchWidthOrHeight}");
            Walk(canvas.transform, 0, sb, sprites);
        }
        sb.AppendLine("\n=== SPRITES (name: texture size, rect, border, ppu)");
        foreach (var kv in sprites.OrderBy(k => k.Key)) sb.AppendLine($"{kv.Key}: {kv.Value}");
        File.WriteAllText(Path.Combine(OutDir, "ui-dump.txt"), sb.ToString());
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][uitest] dump written ({sb.Length} chars)");
    }

    private static void Walk(Transform t, int depth, StringBuilder sb, Dictionary<string, string> sprites)
    {
        // Depth 0 is the canvas itself, so nodes more than 14 levels below it, and their children,
        // are left out of the dump.
        if (depth > 14) return;
        var line = new StringBuilder();
        line.Append(new string(' ', depth * 2)).Append(t.gameObject.activeSelf ? "" : "(off) ").Append(t.name);
        var rt = t.GetComponent<RectTransform>();
        if (rt != null)
            line.Append($" [{rt.rect.width:0}x{rt.rect.height:0} @{rt.anchoredPosition.x:0},{rt.anchoredPosition.y:0}]");
        var img = t.GetComponent<Image>();
        if (img != null)
        {
            var sp = img.sprite;
            line.Append($" IMG({(sp != null ? sp.name : "-")} {img.type} c={Hex(img.color)}{(img.raycastTarget ? "" : " noray")})");
            // A sprite is recorded in the SPRITES section only the first time its name is seen.
            if (sp != null && !sprites.ContainsKey(sp.name))
                sprites[sp.name] = $"{sp.texture?.name} {sp.rect.width:0}x{sp.rect.height:0} border={sp.border} ppu={sp.pixelsPerUnit:0}";
        }
        if (t.GetComponent<Button>() != null) line.Append(" BTN");
        var tmp = t.GetComponent<TextMeshProUGUI>();
        if (tmp != null)
        {
            var txt = tmp.text ?? "";
            // Text is cut to 40 characters and newlines are escaped so each node stays on one dump
            // line.
            if (txt.Length > 40) txt = txt.Substring(0, 40);
            line.Append($" TMP('{txt.Replace("\n", "\\n")}' {tmp.font?.name} {tmp.fontSize:0} {tmp.fontStyle} c={Hex(tmp.color)} {tmp.alignment})");
        }
        // other components worth knowing
        foreach (var c in t.GetComponents<Component>())
        {
            // Uses the component's IL2CPP type name. Components already reported above, plus
            // CanvasRenderer, are skipped.
            var n = c.GetIl2CppType().Name;
            if (n is "RectTransform" or "Image" or "Button" or "TextMeshProUGUI" or "CanvasRenderer") continue;
            line.Append(' ').Append(n);
        }
        sb.AppendLine(line.ToString());
        for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), depth + 1, sb, sprites);
    }

    /// <summary>
    /// Each channel is scaled from 0–1 to 0–255 and truncated, so (1, 0.5, 0, 1) becomes #FF7F00FF.
    /// </summary>
    private static string Hex(Color c) =>
        $"#{(int)(c.r * 255):X2}{(int)(c.g * 255):X2}{(int)(c.b * 255):X2}{(int)(c.a * 255):X2}";
}
