/*
 * Keeps objective progress, portal choices and home-portal exits in step across an online match.
 * On the host, Tick packs each progress objective and the main objective into one message for the
 * guests, and Receive writes those numbers into the guest's objectives. When there is no survivors
 * manager, both sides switch to a fixed "Mastery won" message instead: MasteryTick sends it and
 * MasteryReceive applies it. Harmony prefixes keep copies of other PCs' heroes out of the home
 * portal and leave the lobby before a home portal is handled. They also turn a guest's endless or
 * boss-rush portal into a request that the host carries out for everyone in ReceivePortal.
 */
using System;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SoulstoneCoop.Online
{
    /// <summary>
    /// Objectives are counted on the host only. The host writes them down once
    /// a second, and a guest writes the same numbers into his own objectives.
    /// </summary>
    internal static class NetObjectives
    {
        /// <summary>
        /// First byte of every objectives message, in both the full form and the Mastery form.
        /// </summary>
        internal const byte MsgObjectives = 25;
        /// <summary>
        /// Unscaled time before which Tick does nothing, so the host builds a message at most once
        /// a second, even while the game is paused.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Last message sent by either Tick or MasteryTick; an identical new message is held back
        /// until _again.
        /// </summary>
        private static byte[] _sent;
        /// <summary>
        /// Time after which an unchanged message goes out anyway; it is set five seconds past each
        /// send.
        /// </summary>
        private static float _again;

        internal static void Tick()
        {
            // Only the host counts objectives; on a guest this returns at once every time.
            if (!OnlineSession.IsHost || Time.unscaledTime < _next)
            {
                return;
            }
            _next = Time.unscaledTime + 1f;
            try
            {
                // With no survivors manager, the Mastery path is tried instead.
                var gm = GameManagerUtil.GameData?.SurvivorsGameManager;
                if (gm == null)
                {
                    MasteryTick();
                    return;
                }
                var progress = gm.ProgressObjectives;
                var main = gm.MainObjective;
                int count = progress?.Count ?? 0;
                int mains = main != null ? 1 : 0;
                // With no objectives there is nothing to send. More than 20 progress objectives
                // are not sent, which also keeps the count within the single byte at b[1].
                if (count + mains == 0 || count > 20)
                {
                    return;
                }
                // the same numbers again are sent at most every five seconds
                byte[] b = new byte[3 + (count + mains) * 12];
                // Layout is the type byte, the progress count, the main count (0 or 1), then 12
                // bytes per objective. For example, two progress objectives plus a main one give 3
                // + 3 × 12 = 39 bytes.
                b[0] = MsgObjectives;
                b[1] = (byte)count;
                b[2] = (byte)mains;
                int at = 3;
                for (int i = 0; i < count; i++)
                {
                    // A null progress entry is still written, as three zeros, so every entry keeps
                    // its position and the guest's index i matches the host's.
                    Put(b, ref at, progress[i]?.Current ?? 0, progress[i]?.Total ?? 0, progress[i]?.Starting ?? 0);
                }
                if (main != null)
                {
                    // The main objective has no starting value; its third field is filled with 0,
                    // and Receive never reads that field.
                    Put(b, ref at, main.Current, main.Total, 0);
                }
                float now = Time.unscaledTime;
                // Byte-by-byte comparison with the last message sent.
                bool same = _sent != null && _sent.AsSpan().SequenceEqual(b);
                if (same && now < _again)
                {
                    return;
                }
                _sent = b;
                _again = now + 5f;
                // The send is reliable only when the numbers changed; a five-second repeat of
                // unchanged numbers is sent unreliably.
                OnlineSession.SendGuests(b, !same);
            }
            catch
            {
            }
        }

        private static MasteryGameManager _mastery;
        private static float _nextMasteryLook;

        /// <summary>
        /// Returns the cached manager while its native object is alive. Otherwise it searches the
        /// scene at most once every five seconds and returns null between searches.
        /// </summary>
        private static MasteryGameManager Mastery()
        {
            // WasCollected turns true once the native object is gone, so a manager from an earlier
            // scene is not reused.
            if (_mastery != null && !_mastery.WasCollected)
            {
                return _mastery;
            }
            if (Time.unscaledTime < _nextMasteryLook)
            {
                return null;
            }
            _nextMasteryLook = Time.unscaledTime + 5f;
            _mastery = UnityEngine.Object.FindObjectOfType<MasteryGameManager>();
            return _mastery;
        }

        /// <summary>
        /// Sends the fixed message (no progress objectives, one main objective at 1 of 1). This
        /// happens only after the Mastery boss has finished spawning and the main objective is
        /// complete.
        /// </summary>
        private static void MasteryTick()
        {
            var g = Mastery();
            var main = g?.MainObjective;
            if (main == null || !g._bossSpawnFinished || !main.IsComplete())
            {
                return;
            }
            // Three header bytes plus one 12-byte entry.
            byte[] b = new byte[15];
            b[0] = MsgObjectives;
            b[1] = 0;
            b[2] = 1;
            int at = 3;
            Put(b, ref at, 1, 1, 0);
            float now = Time.unscaledTime;
            // Shares _sent and _again with Tick, so the same win is repeated at most every five
            // seconds, and always reliably.
            if (_sent != null && _sent.AsSpan().SequenceEqual(b) && now < _again)
            {
                return;
            }
            _sent = b;
            _again = now + 5f;
            OnlineSession.SendGuests(b, true);
            Plugin.Log.LogInfo("[Online] Mastery won on the host: sent to the guests.");
        }

        /// <summary>
        /// Warning counter shared by MasteryReceive and Receive: only the first three failures in
        /// total are logged.
        /// </summary>
        private static int _failed;

        /// <summary>
        /// Accepts only the Mastery shape (zero progress entries, one main entry). The numbers
        /// inside are ignored, and the local main objective is completed by raising Current to
        /// Total.
        /// </summary>
        private static void MasteryReceive(byte[] b)
        {
            if (b[1] != 0 || b[2] != 1)
            {
                return;
            }
            var g = Mastery();
            var main = g?.MainObjective;
            if (main == null)
            {
                if (_failed++ < 3)
                {
                    Plugin.Log.LogWarning("[Online] the host won the Mastery, but there is no main objective here.");
                }
                return;
            }
            // An objective that is already complete is left alone, so repeats of the same message
            // change nothing.
            if (main.IsComplete())
            {
                return;
            }
            main.Current = main.Total;
            Plugin.Log.LogInfo($"[Online] the host won the Mastery: objective '{main.Id}' completed here too (boss spawn finished here {g._bossSpawnFinished}).");
        }

        /// <summary>
        /// Writes current, total and starting as three 4-byte ints at offset at and moves at on by
        /// 12. Receive reads them back with ToInt32 at offsets 0, 4 and 8.
        /// </summary>
        private static void Put(byte[] b, ref int at, int current, int total, int starting)
        {
            BitConverter.TryWriteBytes(new Span<byte>(b, at, 4), current);
            BitConverter.TryWriteBytes(new Span<byte>(b, at + 4, 4), total);
            BitConverter.TryWriteBytes(new Span<byte>(b, at + 8, 4), starting);
            at += 12;
        }

        internal static void Receive(ulong from, byte[] b)
        {
            // Accepts only messages from the host that are long enough for every entry the header
            // counts. For example, b[1] = 2 and b[2] = 1 need at least 39 bytes.
            if (from != OnlineSession.HostId || b.Length < 3 || b.Length < 3 + (b[1] + b[2]) * 12)
            {
                return;
            }
            // Ignored outside a match, or before NetStart reports the match as started.
            if (!CoopInput.InMatch() || !NetStart.Started)
            {
                return;
            }
            try
            {
                var gm = GameManagerUtil.GameData?.SurvivorsGameManager;
                if (gm == null)
                {
                    // Mirrors the host: with no survivors manager here, the message is read in its
                    // Mastery form.
                    MasteryReceive(b);
                    return;
                }
                int at = 3;
                var progress = gm.ProgressObjectives;
                // at moves on for every entry, even one skipped because the local list is shorter
                // or holds a null, so it stays aligned with the host's layout and ends on the main
                // entry.
                for (int i = 0; i < b[1]; i++, at += 12)
                {
                    if (progress != null && i < progress.Count && progress[i] != null)
                    {
                        progress[i].Starting = BitConverter.ToInt32(b, at + 8);
                        progress[i].Total = BitConverter.ToInt32(b, at + 4);
                        progress[i].Current = BitConverter.ToInt32(b, at);
                    }
                }
                // Local objectives beyond the count the host sent get Current set to Starting plus
                // Total.
                for (int i = b[1]; progress != null && i < progress.Count; i++)
                {
                    if (progress[i] != null)
                    {
                        progress[i].Current = progress[i].Starting + progress[i].Total;
                    }
                }
                var main = gm.MainObjective;
                // The main entry is read only when the header counts exactly one; the local main
                // objective then takes the host's total and current.
                if (b[2] == 1 && main != null)
                {
                    main.Total = BitConverter.ToInt32(b, at + 4);
                    main.Current = BitConverter.ToInt32(b, at);
                }
            }
            catch (Exception e)
            {
                // The exception is logged at most three times (counting MasteryReceive's warnings)
                // and otherwise dropped.
                if (_failed++ < 3)
                {
                    Plugin.Log.LogWarning("[Online] host's objectives: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Only our own heroes use the home portal here: the copies of other
        /// PCs' heroes pass through it.
        /// </summary>
        private static bool Mine(Collider other)
        {
            // With no network peers, or no collider, the original trigger runs as usual.
            if (CoopPlayers.NetPeer.Count == 0 || other == null)
            {
                return true;
            }
            try
            {
                // Returning false makes Harmony skip the portal's trigger method for a copied
                // hero. A failed lookup returns true, so the original runs.
                return !NetCopies.IsCopy(other.GetComponentInParent<Entity>());
            }
            catch
            {
                return true;
            }
        }

        [HarmonyPatch(typeof(HomePortal), "OnTriggerEnter")]
        [HarmonyPrefix]
        private static bool PortalEnter(Collider other)
        {
            return Mine(other);
        }

        [HarmonyPatch(typeof(HomePortal), "OnTriggerStay")]
        [HarmonyPrefix]
        private static bool PortalStay(Collider other)
        {
            return Mine(other);
        }

        /// <summary>
        /// Throttles the guest's "host picks the portal" toast to once every five seconds.
        /// </summary>
        private static float _nextNotice;
        /// <summary>
        /// Portal request message: this byte, then the kind, where 1 means endless and 2 means boss
        /// rush.
        /// </summary>
        internal const byte MsgPortal = 27;
        /// <summary>
        /// Throttles a guest's portal requests to once every two seconds.
        /// </summary>
        private static float _nextAsk;

        /// <summary>
        /// Going home from a match played with others leaves the online lobby.
        /// </summary>
        private static void GoHomeAlone()
        {
            // Acts only in an online lobby, during a match, with at least one peer on another PC.
            // These prefixes return void, so the game's own portal handler still runs after the
            // lobby is left.
            if (!OnlineSession.InLobby || !CoopInput.InMatch() || CoopPlayers.NetPeer.Count == 0)
            {
                return;
            }
            OnlineSession.Leave();
        }

        [HarmonyPatch(typeof(SurvivorsGameManager), "OnPlayerEnterPortal")]
        [HarmonyPrefix]
        private static void HomeSurvivors()
        {
            GoHomeAlone();
        }

        [HarmonyPatch(typeof(SurvivorsBossRoomGameManager), "OnPlayerEnterPortal")]
        [HarmonyPrefix]
        private static void HomeBossRoom()
        {
            GoHomeAlone();
        }

        [HarmonyPatch(typeof(CrusadeGameManager), "OnPlayerEnterHomePortal")]
        [HarmonyPrefix]
        private static void HomeCrusade()
        {
            GoHomeAlone();
        }

        [HarmonyPatch(typeof(MasteryGameManager), "OnPlayerEnterPortal")]
        [HarmonyPrefix]
        private static void HomeMastery()
        {
            GoHomeAlone();
        }

        /// <summary>
        /// On a guest in a match, asks the host to take the portal and returns false, so the local
        /// handler is skipped. In any other case it returns true and the game handles the portal
        /// itself.
        /// </summary>
        private static bool AskHost(byte kind)
        {
            if (!OnlineSession.IsGuest || !CoopInput.InMatch())
            {
                return true;
            }
            // A guest standing in the portal reaches this repeatedly. The request goes out at most
            // every two seconds, and the local handler stays skipped in between.
            if (Time.unscaledTime >= _nextAsk)
            {
                _nextAsk = Time.unscaledTime + 2f;
                // two bytes every couple of seconds at most, reliable so the one
                // that asks is the one that is answered
                OnlineSession.SendTo(OnlineSession.HostId, new byte[] { MsgPortal, kind }, true);
            }
            return false;
        }

        // guests never turn a portal: the host decides
        [HarmonyPatch(typeof(SurvivorsGameManager), "OnPlayerEnterEndlessPortal")]
        [HarmonyPrefix]
        private static bool EndlessSurvivors()
        {
            return AskHost(1);
        }

        [HarmonyPatch(typeof(SurvivorsGameManager), "OnPlayerEnterBossRushPortal")]
        [HarmonyPrefix]
        private static bool RushSurvivors()
        {
            return AskHost(2);
        }

        [HarmonyPatch(typeof(SurvivorsBossRoomGameManager), "OnPlayerEnterEndlessPortal")]
        [HarmonyPrefix]
        private static bool EndlessBossRoom()
        {
            return AskHost(1);
        }

        [HarmonyPatch(typeof(SurvivorsBossRoomGameManager), "OnPlayerEnterBossRushPortal")]
        [HarmonyPrefix]
        private static bool RushBossRoom()
        {
            return AskHost(2);
        }

        internal static void ReceivePortal(ulong from, byte[] b)
        {
            // Acted on only by the host, during a match, for a sender that NetStart reports as up.
            if (!OnlineSession.IsHost || b.Length < 2 || !CoopInput.InMatch() || !NetStart.IsUp(from))
            {
                return;
            }
            try
            {
                Plugin.Log.LogInfo($"[Online] {OnlineSession.Name(from)} went into a portal ({b[1]}): everyone goes.");
                var survivors = GameManagerUtil.GameData?.SurvivorsGameManager;
                if (survivors != null)
                {
                    // Kind 1 means endless; any other kind is treated as boss rush.
                    if (b[1] == 1)
                    {
                        // This call passes through this class's own prefix, where AskHost returns
                        // true on the host, so the game's portal code runs.
                        survivors.OnPlayerEnterEndlessPortal();
                    }
                    else
                    {
                        survivors.OnPlayerEnterBossRushPortal();
                    }
                    return;
                }
                // Without a survivors manager, the boss room manager is looked up in the scene; if
                // neither exists, the request is dropped.
                var boss = UnityEngine.Object.FindObjectOfType<SurvivorsBossRoomGameManager>();
                if (boss != null)
                {
                    if (b[1] == 1)
                    {
                        boss.OnPlayerEnterEndlessPortal();
                    }
                    else
                    {
                        boss.OnPlayerEnterBossRushPortal();
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Online] guest's portal: " + e.Message);
            }
        }

        /// <summary>
        /// Guests do not take a portal on their own: the host picks it for
        /// everybody, and the guest is told so every few seconds.
        /// </summary>
        [HarmonyPatch(typeof(GameManagerUtil), "ProcessOnPlayerEnterPortal")]
        [HarmonyPrefix]
        private static bool GuestsFollowTheHost(ref bool __result)
        {
            // On the host, in solo play, or outside a match, the game's portal processing runs
            // unchanged.
            if (!OnlineSession.IsGuest || !CoopInput.InMatch())
            {
                return true;
            }
            // Reports that no portal was entered and skips the original, so nothing happens for
            // the guest here.
            __result = false;
            if (Time.unscaledTime >= _nextNotice)
            {
                _nextNotice = Time.unscaledTime + 5f;
                NetNotice.Toast(Loc.T("The host picks the portal", "O host escolhe o portal"));
            }
            return false;
        }
    }
}
