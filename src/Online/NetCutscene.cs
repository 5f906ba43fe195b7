/*
 * Relays cutscene skips between PCs in an online lobby. A Harmony postfix on SkipTimeline sends a
 * one-byte skip message: the host sends it to every guest, a guest sends it to the host. Receive
 * lets the host forward it to the other members, then skips locally. A per-frame postfix on
 * GameLoop.Update lets local extra players skip by holding a button, which goes through the same
 * postfix.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SoulstoneCoop.Online
{
    // Skipping a cutscene is per PC: the skip travels with the other messages, so every PC past
    // it ends it together.
    internal static class NetCutscene
    {
        internal const byte MsgSkip = 39;
        /// <summary>
        /// True only while Receive calls SkipTimeline, so the postfix does not send a received skip
        /// back out and bounce it between PCs.
        /// </summary>
        static bool _applying;

        [HarmonyPatch(typeof(TimelineController), nameof(TimelineController.SkipTimeline)), HarmonyPostfix]
        static void Skipped()
        {
            if (_applying || !OnlineSession.InLobby || OnlineSession.Members.Count < 2) return;
            if (!CoopInput.InMatch()) return;
            try
            {
                byte[] b = { MsgSkip };
                if (OnlineSession.IsHost)
                    OnlineSession.SendGuests(b, true); // straight to each guest
                else
                    OnlineSession.SendTo(OnlineSession.HostId, b, true);
                Plugin.Log.LogInfo("[Cutscene] skipped here: sent to the other PCs.");
            }
            catch { }
        }

        // The first player's device skips natively. A local extra player holding skip for a
        // second skips here as well, and the skip travels to every other PC.
        static float _held;

        [HarmonyPatch(typeof(GameLoop), nameof(GameLoop.Update)), HarmonyPostfix]
        static void ExtrasSkip()
        {
            if (!CoopInput.InCutscene()) { _held = 0f; return; }
            try
            {
                bool pressed = false;
                // Starts at slot 1 and stops at the first device found pressing.
                for (int i = 1; i < CoopPlayers.Count && !pressed; i++)
                {
                    int d = CoopPlayers.DeviceOf(i);
                    if (CoopPlayers.IsNetDevice(d) || CoopPlayers.IsTestDevice(d)) continue;
                    // Device -1 reads the keyboard; a non-negative device indexes Gamepad.all; any
                    // other value never counts as pressed.
                    if (d == -1)
                    {
                        var k = Keyboard.current;
                        pressed = k != null && (k.spaceKey.isPressed || k.enterKey.isPressed || k.escapeKey.isPressed);
                    }
                    else if (d >= 0 && d < Gamepad.all.Count)
                    {
                        var g = Gamepad.all[d];
                        pressed = g != null && (g.buttonSouth.isPressed || g.startButton.isPressed);
                    }
                }
                // Unscaled time keeps counting under a paused or slowed clock; releasing resets to
                // zero, so at 60 fps about 60 held frames reach the one-second threshold.
                _held = pressed ? _held + Time.unscaledDeltaTime : 0f;
                if (_held < 1f) return;
                _held = 0f;
                Plugin.Log.LogInfo("[Cutscene] a local extra player held skip: skipped here (and on the other PCs).");
                TimelineController.SkipTimeline(); // the postfix fires and tells the others
            }
            catch { }
        }

        internal static void Receive(ulong from, byte[] b)
        {
            if (!CoopInput.InMatch()) return;
            // Guests send only to the host, so this forwarding is how one guest's skip reaches the
            // other guests.
            if (OnlineSession.IsHost)
                foreach (var m in OnlineSession.Members)
                    if (m.Id != OnlineSession.MyId && m.Id != from) OnlineSession.SendTo(m.Id, b, true);
            // The relay above runs before this check, so other PCs still get the skip when nothing
            // plays here.
            if (!CoopInput.InCutscene()) { Plugin.Log.LogInfo($"[Cutscene] {OnlineSession.Name(from)} skipped: no cutscene playing here."); return; }
            _applying = true;
            try { TimelineController.SkipTimeline(); Plugin.Log.LogInfo($"[Cutscene] {OnlineSession.Name(from)} skipped: skipped here too."); }
            catch (System.Exception e) { Plugin.Log.LogWarning("[Cutscene] skip: " + e.Message); }
            finally { _applying = false; }
        }
    }
}
