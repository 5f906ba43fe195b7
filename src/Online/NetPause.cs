using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SoulstoneCoop.Online
{
    /// <summary>
    /// Every device reports whether it is picking a card or sitting in the
    /// pause menu. A menu anywhere holds the match for everybody; a player who
    /// picks a card while the others play keeps the match running for himself,
    /// and his hero takes no hits meanwhile. Losing the window's focus does not
    /// stop the game while somebody else is around.
    /// </summary>
    internal static class NetPause
    {
        internal const byte MsgPause = 16;
        /// <summary>
        /// States as sent on the wire, one byte per device.
        /// </summary>
        internal const byte None = 0;
        // picking an upgrade card
        internal const byte Picking = 1;
        internal const byte Menu = 2;
        private static readonly Dictionary<ulong, Entry> _states = new Dictionary<ulong, Entry>();
        private static void Info(string msg)
        {
            Plugin.Log.LogInfo("[Online] " + msg);
            OnlineLog.Write(msg);
        }

        private static byte _mine;
        // what was last sent to the others
        private static byte _sentMine = 255;
        private static float _nextSend;
        private static readonly Dictionary<ulong, float> _pickedAt = new Dictionary<ulong, float>();
        private static bool _wasHeld;
        private static bool _wasAlone;

        /// <summary>
        /// Who holds the match in the menu right now, or null.
        /// </summary>
        internal static string HeldBy { get; private set; }

        private static int _shielded;

        /// <summary>
        /// The window losing its focus (alt-tab, another monitor, the Steam
        /// overlay) is the game's own way of stopping itself. With the setting
        /// on, the window always keeps running; without it, it keeps running
        /// while somebody is with us in the lobby.
        /// </summary>
        [HarmonyPatch(typeof(GameplayUIManager), "OnApplicationFocus")]
        [HarmonyPrefix]
        private static bool NoFocusPause()
        {
            // True runs the game's focus pause. It runs only with the setting off and fewer than
            // two lobby members.
            return !Plugin.KeepRunningUnfocused.Value
                && (!OnlineSession.InLobby || OnlineSession.Members.Count < 2);
        }

        /// <summary>
        /// What this device is doing right now, if anything worth holding the
        /// others for.
        /// </summary>
        private static byte Mine()
        {
            try
            {
                // Level-up is checked first, so a device picking a card while also paused reports
                // Picking.
                if (TimeUtil.LevelUpTime < 0.5f) return Picking;
                if (TimeUtil.PauseTime < 0.5f) return Menu;
            }
            catch
            {
            }
            return None;
        }

        /// <summary>
        /// Runs every frame. Reports this device's state, holds the match while
        /// another player is in the menu, and keeps it running for a lone picker.
        /// </summary>
        internal static void Tick()
        {
            _mine = Mine();
            float now = Time.unscaledTime;
            bool change = _mine != _sentMine;
            // A change is sent at once and reliably. Otherwise the state is repeated once a second
            // unreliably, since others drop a device not heard from for 3 seconds.
            if (change || now >= _nextSend)
            {
                _nextSend = now + 1f;
                _sentMine = _mine;
                if (OnlineSession.IsHost)
                {
                    SendAll(change);
                }
                else
                {
                    OnlineSession.SendTo(OnlineSession.HostId,
                        Build(new List<(ulong, byte)> { (OnlineSession.MyId, _mine) }), change);
                }
            }
            // Refreshed every frame while picking; Shielded keeps the hero covered for one second
            // after the last refresh.
            if (_mine == Picking) _pickedAt[OnlineSession.MyId] = now;

            // what the others hold right now. A choice does not hold the others
            // still at all (the timeScale set below is only this device's own).
            string paused = null;
            string pausedBy = null;
            string choosing = null;
            bool allPicking = _mine == Picking;
            foreach (var kv in _states)
            {
                // Three seconds is about three missed heartbeats.
                if (kv.Key == OnlineSession.MyId || now - kv.Value.Heard > 3f) continue;
                if (kv.Value.State == Menu && paused == null)
                {
                    pausedBy = OnlineSession.Name(kv.Key);
                    paused = pausedBy + " (menu)";
                }
                if (kv.Value.State == Picking) choosing ??= OnlineSession.Name(kv.Key);
                // allPicking stays true only when every device heard from is picking too. Then the
                // game's own level-up stop is left in place.
                if (kv.Value.State != Picking) allPicking = false;
            }
            NetNotice.Status(pausedBy != null ? Loc.F("{0} paused the game", "{0} pausou o jogo", pausedBy)
                : choosing != null ? Loc.F("{0} is picking a card", "{0} está escolhendo uma carta", choosing) : null);
            HeldBy = paused;

            if (paused != null)
            {
                // Only other devices' menus force this; this device's own menu goes through the
                // game's own pause.
                Time.timeScale = 0f;
            }
            else if (_mine == Picking && !allPicking)
            {
                // A lone picker runs at the game's time scale minus the level-up factor, so the
                // match goes on for him.
                Time.timeScale = WithoutLevelUp();
            }

            // Logs and restores only when the hold changes, not every frame.
            if ((paused != null) != _wasHeld)
            {
                _wasHeld = paused != null;
                if (paused == null) { try { TimeUtil.SetTime(); } catch { } }
                Info(paused != null ? "match held: " + paused + "." : "match runs again.");
            }

            bool alone = _mine == Picking && !allPicking;
            if (alone != _wasAlone)
            {
                _wasAlone = alone;
                if (!alone && paused == null) { try { TimeUtil.SetTime(); } catch { } }
                Info(alone
                    ? "picking a card while the others play: match keeps running, my hero is shielded."
                    : "done picking alone.");
            }
        }

        /// <summary>
        /// The game's time scale without the level-up factor.
        /// </summary>
        private static float WithoutLevelUp()
        {
            try
            {
                return TimeUtil.PauseTime * TimeUtil.DeathGuardTime * TimeUtil.SlowMotionTime
                    * TimeUtil.ControllerDisconnectedTime * TimeUtil.CreditsTime * TimeUtil.PlayerDataTime;
            }
            catch
            {
                return 1f;
            }
        }

        /// <summary>
        /// A device counts as picking a card for a second after it was last seen
        /// picking: from this device's own state, or from another device's
        /// Picking report.
        /// </summary>
        internal static bool Shielded(ulong id)
        {
            float now = Time.unscaledTime;
            // A Picking report heard within 3 seconds refreshes the pick time. A report heard at
            // t=10 keeps the shield until t=14 at most.
            if (id != OnlineSession.MyId && _states.TryGetValue(id, out Entry e)
                && e.State == Picking && now - e.Heard <= 3f)
            {
                _pickedAt[id] = now;
            }
            return _pickedAt.TryGetValue(id, out float t) && now - t <= 1f;
        }

        /// <summary>
        /// On the host, a hit on the hero of a player who is picking a card is
        /// blocked.
        /// </summary>
        [HarmonyPatch(typeof(UnitUtil), "ChangeEntityHealth")]
        [HarmonyPriority(HarmonyLib.Priority.First)]
        [HarmonyPrefix]
        private static bool ShieldHit(Entity targetEntity, float healthChange)
        {
            // Heals, and everything off the host or outside a match, pass straight through.
            // Priority First lets this prefix run before other prefixes.
            if (healthChange >= 0f || targetEntity == null || NetHurt.Applying || (_pickedAt.Count == 0 && _states.Count == 0) || !OnlineSession.IsHost || !CoopInput.InMatch())
            {
                return true;
            }
            try
            {
                int slot = CoopPlayers.SlotOf(targetEntity);
                if (slot < 0)
                {
                    return true;
                }
                // Slot 0 is the host's own hero. Other slots are mapped through NetPeer; an
                // unmapped slot gives 0 and is not shielded.
                ulong owner = slot == 0 ? OnlineSession.MyId
                    : CoopPlayers.NetPeer.TryGetValue(CoopPlayers.DeviceOf(slot), out ulong s) ? s : 0UL;
                if (owner == 0 || !Shielded(owner))
                {
                    return true;
                }
                // Logs the 1st, 51st, 101st blocked hit and so on.
                if (_shielded++ % 50 == 0)
                {
                    Info($"{OnlineSession.Name(owner)} is picking a card: hit blocked ({_shielded} so far).");
                }
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// The last state heard from a device, and when.
        /// </summary>
        private sealed class Entry
        {
            internal byte State;
            internal float Heard;
        }

        private static void SendAll(bool reliable)
        {
            var list = new List<(ulong, byte)> { (OnlineSession.MyId, _mine) };
            float now = Time.unscaledTime;
            foreach (var kv in _states)
            {
                if (kv.Key != OnlineSession.MyId && now - kv.Value.Heard <= 3f)
                {
                    list.Add((kv.Key, kv.Value.State));
                }
            }
            OnlineSession.SendGuests(Build(list), reliable);
        }

        private static byte[] Build(List<(ulong id, byte state)> list)
        {
            // 2 header bytes, then 8 bytes of id and 1 of state per device: three devices make 2 +
            // 27 = 29 bytes.
            byte[] b = new byte[2 + list.Count * 9];
            b[0] = MsgPause;
            b[1] = (byte)list.Count;
            for (int i = 0; i < list.Count; i++)
            {
                System.BitConverter.TryWriteBytes(new System.Span<byte>(b, 2 + i * 9, 8), list[i].id);
                b[10 + i * 9] = list[i].state;
            }
            return b;
        }

        internal static void Receive(ulong from, byte[] b)
        {
            if (b.Length < 2) return;
            int count = b[1];
            if (b.Length < 2 + count * 9) return;
            float now = Time.unscaledTime;
            bool changed = false;
            for (int i = 0; i < count; i++)
            {
                ulong id = System.BitConverter.ToUInt64(b, 2 + i * 9);
                byte state = b[10 + i * 9];
                // from the host: what it knows about every device. From a
                // guest: that guest's own device only.
                bool ok = OnlineSession.IsHost ? id == from : from == OnlineSession.HostId;
                if (!ok) continue;
                if (!_states.TryGetValue(id, out Entry e)) _states[id] = e = new Entry();
                if (e.State != state) changed = true;
                e.State = state;
                e.Heard = now;
            }
            // relay what changed, so everybody stops/starts together
            if (changed && OnlineSession.IsHost) SendAll(true);
        }

        internal static void Clear()
        {
            _states.Clear();
            _pickedAt.Clear();
            // Resetting _sentMine forces a send on the next Tick; _nextSend is left as it is.
            _sentMine = 255;
            _wasHeld = false;
            _wasAlone = false;
            HeldBy = null;
            _shielded = 0;
        }
    }
}
