/*
 * Moves kill rewards and experience between a host and its clients. On the host, CaptureOnHost
 * serializes every rolled drop to all peers. If a client stands nearest the kill, the host's own
 * experience is zeroed and the XP is tagged for that client. Clients parse drops in OnLootDrop and
 * either replay them at once or queue them until Tick finds the local game ready. Local experience
 * pickups are bracketed by OnLocalAddExperience and AfterLocalAddExperience, which must run as a
 * pair around the game's AddExperience. They move the raw gain into a shared pool that the host
 * scales by the team's average multiplier and broadcasts back. Tick must run every frame to drain
 * the queue, flush the pool and multiplier, and log telemetry, all through shared static fields.
 */
using System;
using System.Collections.Generic;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Enemies;
using SoulstoneCoop.Life;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using UnityEngine;
using UnityEngine.SceneManagement;
using static UnityEngine.Mathf;

namespace SoulstoneCoop.Loot
{
    // AUTHORITATIVE rewards. The host captures every loot drop it rolls. The kill's XP goes to the
    // player standing nearest the kill: when that is a client, the host's own drop loses it and the
    // client receives it. Prestige, currencies, items and power-ups go to every client, which
    // replays the drop locally.
    public static class LootSync
    {
        /// <summary>
        /// One item entry of a drop as sent on the wire. Chance is compared against a uniform roll
        /// in GiveItems, and Min and Max bound the quantity inclusively.
        /// </summary>
        private struct ItemMsg
        {
            public int Id;
            public float Chance;
            public int Min;
            public int Max;
        }

        /// <summary>
        /// One power-up request as sent on the wire. Lock and Banish travel packed as bits 1 and 2
        /// of a single byte.
        /// </summary>
        private struct PowerUpMsg
        {
            public int Level;
            public int Source;   // PowerUpSpecialSource
            public bool Lock;
            public bool Banish;
        }

        /// <summary>
        /// A parsed drop waiting to be replayed on a client. Xp is already zero unless this client
        /// owned the kill's experience.
        /// </summary>
        private sealed class LootMsg
        {
            public ushort NetId;
            public Vector3 Pos;
            public int Xp;
            public float Prestige;
            public bool Instant;
            public int Interval;
            /// <summary>
            /// Holds six values in the fixed order MinorSoulstones through RogueSoulstones, which
            /// both CaptureOnHost and Replay index by position.
            /// </summary>
            public int[] Currencies;            // null = none
            public readonly List<ItemMsg> Items = new();
            public readonly List<PowerUpMsg> PowerUps = new();
        }

        /// <summary>
        /// Client drops that arrived before Ready() held. They are drained oldest first by Tick and
        /// cleared on scene change or when no game manager exists.
        /// </summary>
        private static readonly List<LootMsg> Pending = new();
        /// <summary>
        /// Caps how many queued drops Tick replays in one frame, so a large backlog is spread
        /// across frames.
        /// </summary>
        private const int MaxReplaysPerFrame = 32;

        // --- host ------------------------------------------------------------------------

        // How busy the host and client drop-capture paths have been.
        private const float TelemetryInterval = 5f;
        /// <summary>
        /// Counts up with unscaled time. Every TelemetryInterval seconds LogTelemetry prints the
        /// counters and resets most of them.
        /// </summary>
        private static float _telemetryTimer;
        private static int _sent, _sentBytes, _sentItems, _sentPowerUps, _skippedPersonal, _captureErrors;
        private static long _sentXp;
        /// <summary>
        /// _dropped counts queued drops thrown away because the scene changed or the game manager
        /// was gone.
        /// </summary>
        private static int _recv, _replayed, _replayErrors, _dropped;
        private static long _recvXp;
        private static int _blockedPuppetLoot;
        private static int _blockedPortal;
        private static int _givenItems;

        /// <summary>
        /// Set only while Replay is inside LootUtil.ProcessLoot, and cleared in a finally block, so
        /// other code can tell a network replay from a native drop.
        /// </summary>
        internal static bool ReplayingNetworkLoot;
        /// <summary>
        /// While set, CaptureOnHost ignores drops entirely and only counts them as skipped.
        /// </summary>
        internal static bool InPersonalLoot;

        // --- shared XP ----------------------------------------------------------------------
        // Experience gains from every player are added to one pool on the host, scaled by the
        // team's average multiplier, and shared back to all clients. Gains and shares are
        // coalesced over one interval.
        internal static bool ApplyingSharedXp;
        /// <summary>
        /// Raw local gain collected since the last flush, at most ShareFlushInterval seconds old
        /// before it is sent or, on the host, pooled.
        /// </summary>
        private static float _shareOut;            // awaiting the next flush
        /// <summary>
        /// Experience owed to the local player. ApplyShareIn holds it while the player is missing,
        /// dead or downed, and drops it when there is no game manager.
        /// </summary>
        private static float _shareIn;             // received, not yet applied
        private static float _shareFlushTimer;
        /// <summary>
        /// Only the host fills this, and FlushShare sends it to all remotes as one gain message.
        /// </summary>
        private static float _gainOut;             // host: team-scaled gain total -> all remotes
        private const float ShareFlushInterval = 0.1f;
        private static int _sharePackets, _shareRecvPackets;
        private static double _shareSentSum, _shareRecvSum;
        /// <summary>
        /// Running total of pooled gain this run. The host reports it to a catching-up client, and
        /// the client compares it with its own to find what it missed.
        /// </summary>
        private static double _runGainTotal;
        internal static double CatchUpApplied;

        // The loss ledger: how much kill XP the host handed to clients or kept, and how much of
        // the shared pool was applied or discarded.
        private static long _xpToClient, _xpKeptHost;
        private static int _dropsToClient, _dropsKept;
        private static double _shareAppliedSum, _shareDiscardedSum;

        // Team multiplier plumbing. A remote's multiplier defaults to 1.0 until its own value
        // arrives; a client sends its own at most once per interval, and only when it changed.
        private const float MultiplierSendInterval = 1f;
        private static float _multiplierTimer;
        private static float _ownMultiplier = 1f;
        private static float _sentMultiplier = -1f;
        /// <summary>
        /// Host-side record of each remote slot's own multiplier, keyed by the sender slot. Entries
        /// are pruned once the slot no longer belongs to a remote.
        /// </summary>
        private static readonly Dictionary<byte, float> Multipliers = new();
        /// <summary>
        /// _pickupBefore and _pickupComp carry state from OnLocalAddExperience to
        /// AfterLocalAddExperience for a single call. They are only meaningful between that pair.
        /// </summary>
        private static float _pickupBefore;
        private static ExperienceComponent _pickupComp;
        /// <summary>
        /// Cumulative raw gain picked up while downed, reported in telemetry only. It is never
        /// reset by LogTelemetry.
        /// </summary>
        private static double _ownHeldWhileDown;

        internal static void CaptureOnHost(ref int experience, float prestige, PlayerProfileCurrencies currencies,
            Il2CppSystem.Collections.Generic.List<ItemDropRuntimeData> possibleItems,
            Il2CppSystem.Collections.Generic.List<PowerUpRequest> powerUps,
            Vector3 sourcePosition, bool instant, int experienceInterval)
        {
            // Without a connected peer the drop is left to the game untouched and nothing is sent.
            if (!NetworkManager.HasPeer) return;
            if (InPersonalLoot)
            {
                _skippedPersonal++;
                return;
            }

            int xp = 0;
            byte owner = 0;
            if (experience > 0)
            {
                // If a client owns the kill, experience is zeroed through the ref parameter so the
                // host's own drop grants none. The full amount is then sent for the owner to
                // replay. When the host owns it, xp stays 0 in the message and the host's drop
                // keeps it.
                owner = OwnerOfXp(sourcePosition);
                if (owner != 0)
                {
                    xp = experience;
                    experience = 0;
                    _xpToClient += xp;
                    _dropsToClient++;
                }
                else
                {
                    _xpKeptHost += experience;
                    _dropsKept++;
                }
            }

            int[] currencyValues = null;
            if (currencies != null)
            {
                currencyValues = new[]
                {
                    currencies.MinorSoulstones, currencies.CorruptedSoulstones, currencies.VileSoulstones,
                    currencies.WickedSoulstones, currencies.HatefulSoulstones, currencies.RogueSoulstones
                };
                // A drop whose six currency values are all zero or negative is treated as carrying
                // no currency, so the flag bit stays clear and no values are written.
                bool any = false;
                foreach (int value in currencyValues)
                {
                    if (value > 0)
                    {
                        any = true;
                        break;
                    }
                }
                if (!any) currencyValues = null;
            }

            var items = new List<ItemMsg>();
            if (possibleItems != null)
            {
                try
                {
                    // Counts are capped at 255 because each list's length is written as a single
                    // byte. Entries past the first 255 are dropped.
                    int count = Math.Min(possibleItems.Count, 255);
                    for (int i = 0; i < count; i++)
                    {
                        ItemDropRuntimeData drop = possibleItems[i];
                        ItemDefinition definition = drop.ItemDefinition;
                        if (definition != null)
                            items.Add(new ItemMsg { Id = (int)definition.ItemId, Chance = drop.Chance, Min = drop.QuantityMin, Max = drop.QuantityMax });
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged only for the first failure, because _captureErrors is
                    // not reset by LogTelemetry. Partly read items are discarded so the message
                    // never carries a half list.
                    if (_captureErrors++ == 0)
                        Plugin.StaticLog.LogError($"[SoulstoneCoop][loot] Reading possibleItems: {ex.Message}");
                    items.Clear();
                }
            }

            var ups = new List<PowerUpMsg>();
            if (powerUps != null)
            {
                int count = Math.Min(powerUps.Count, 255);
                for (int i = 0; i < count; i++)
                {
                    PowerUpRequest request = powerUps[i];
                    ups.Add(new PowerUpMsg { Level = request.PlayerLevel, Source = (int)request.SpecialSource, Lock = request.CanBeLocked, Banish = request.CanBeBanished });
                }
            }

            // A drop with nothing for clients, for example host-owned XP and no other reward,
            // produces no message.
            if (xp <= 0 && prestige <= 0f && currencyValues == null && items.Count == 0 && ups.Count == 0) return;

            // The write order below must match the read order in OnLootDrop field for field. Bit 1
            // of the flag byte marks an instant drop, and bit 2 marks that six currency ints
            // follow the interval.
            ushort netId = HostEnemySync.FindKilledAt(sourcePosition);
            var w = new NetDataWriter();
            w.Put((byte)0x10);
            w.Put(netId);
            w.Put(sourcePosition.x);
            w.Put(sourcePosition.y);
            w.Put(sourcePosition.z);
            w.Put(owner);
            w.Put(xp);
            w.Put(prestige);
            w.Put((byte)((instant ? 1 : 0) | (currencyValues != null ? 2 : 0)));
            w.Put(experienceInterval);
            if (currencyValues != null)
            {
                foreach (int value in currencyValues) w.Put(value);
            }
            w.Put((byte)items.Count);
            foreach (ItemMsg item in items)
            {
                w.Put(item.Id);
                w.Put(item.Chance);
                w.Put(item.Min);
                w.Put(item.Max);
            }
            w.Put((byte)ups.Count);
            foreach (PowerUpMsg up in ups)
            {
                w.Put(up.Level);
                w.Put(up.Source);
                w.Put((byte)((up.Lock ? 1 : 0) | (up.Banish ? 2 : 0)));
            }
            // The drop goes to every peer. Each client keeps the XP only if the owner byte equals
            // its own slot, and replays the rest regardless.
            NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);

            _sent++;
            _sentBytes += w.Length;
            _sentXp += xp;
            _sentItems += items.Count;
            _sentPowerUps += ups.Count;
        }

        // The living player closest to the kill; 0 is the host.
        private static byte OwnerOfXp(Vector3 pos)
        {
            byte owner = 0;
            float best = float.MaxValue;
            Entity local = GameState.LocalPlayerEntity;
            if (local != null && !(local._health != null && local._health.HasBeenKilled) && !CoopLife.LocalDowned)
                best = (local.transform.position - pos).sqrMagnitude;

            foreach (byte slot in Players.Others)
            {
                if (RemoteProxy.IsAlive(slot) && RemoteProxy.TryGetPosition(slot, out Vector3 position, out Quaternion _))
                {
                    float distance = (position - pos).sqrMagnitude;
                    if (distance < best)
                    {
                        best = distance;
                        owner = slot;
                    }
                }
            }
            return owner;
        }

        /// <summary>
        /// Averages the local multiplier with every remote that is in the run or changing scene. A
        /// remote with no reported value counts as 1.0. Example: own 1.5 and one remote at 1.0
        /// gives (1.5 + 1.0) / 2 = 1.25.
        /// </summary>
        private static float TeamMultiplier()
        {
            float sum = _ownMultiplier;
            int count = 1;
            foreach (RemotePlayer remote in CoopSession.Remotes)
            {
                if (remote.InRun || remote.ChangingScene)
                {
                    sum += Multipliers.TryGetValue(remote.Slot, out float m) ? m : 1f;
                    count++;
                }
            }
            return sum / count;
        }

        // Host: forgets multipliers of slots no longer held by a remote.
        private static void PruneMultipliers()
        {
            // Stale slots are gathered into a separate list first, because removing keys while
            // enumerating the dictionary would throw.
            var live = new HashSet<byte>();
            foreach (RemotePlayer remote in CoopSession.Remotes) live.Add(remote.Slot);
            var stale = new List<byte>();
            foreach (byte slot in Multipliers.Keys)
            {
                if (!live.Contains(slot)) stale.Add(slot);
            }
            foreach (byte slot in stale) Multipliers.Remove(slot);
        }

        private static void FlushShare(float unscaledDeltaTime)
        {
            // The multiplier clock runs separately from the share clock. The host prunes on it,
            // and a client resends its multiplier only when it moved by more than 0.001 since the
            // last send.
            _multiplierTimer += unscaledDeltaTime;
            if (_multiplierTimer >= MultiplierSendInterval)
            {
                _multiplierTimer = 0f;
                if (CoopRole.IsHostSide && Multipliers.Count > 0) PruneMultipliers();
                if (CoopRole.IsClientSide && NetworkManager.HasPeer && Mathf.Abs(_ownMultiplier - _sentMultiplier) > 0.001f)
                {
                    var w = new NetDataWriter();
                    w.Put((byte)0x84);
                    w.Put(_ownMultiplier);
                    NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
                    _sentMultiplier = _ownMultiplier;
                }
            }

            _shareFlushTimer += unscaledDeltaTime;
            if (_shareFlushTimer < ShareFlushInterval) return;
            _shareFlushTimer = 0f;

            // Once the connection is gone, pending gain and remote multipliers are cleared.
            // Resetting _sentMultiplier to -1 makes the next connection send the current
            // multiplier again.
            if (!NetworkManager.HasPeer)
            {
                _shareOut = 0f;
                _gainOut = 0f;
                _sentMultiplier = -1f;
                Multipliers.Clear();
                return;
            }

            if (_shareOut > 0f)
            {
                // The host pools its own raw gain directly rather than sending it, so it is scaled
                // and shared exactly like a client's.
                if (CoopRole.IsHostSide)
                {
                    HostAddRaw(_shareOut);
                }
                else
                {
                    var w = new NetDataWriter();
                    w.Put((byte)0x11);
                    w.Put(_shareOut);
                    NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
                }
                _sharePackets++;
                _shareSentSum += _shareOut;
                _shareOut = 0f;
            }

            // Only the host broadcasts the scaled gain, one message per flush carrying everything
            // pooled since the last one.
            if (_gainOut > 0f && CoopRole.IsHostSide)
            {
                var w = new NetDataWriter();
                w.Put((byte)0x83);
                w.Put(_gainOut);
                NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
                _gainOut = 0f;
            }
        }

        private static void HostAddRaw(float raw)
        {
            // Scales one raw gain by the current team average. It then credits the scaled amount
            // to the run total, to the host's own pending share and to the next broadcast.
            // Example: raw 100 at team 1.25 adds 125 to each.
            float scaled = raw * TeamMultiplier();
            _runGainTotal += scaled;
            _shareIn += scaled;
            _gainOut += scaled;
            ApplyShareIn();
        }

        // Host: a client's raw gain for the pool.
        public static void OnXpShare(NetDataReader r)
        {
            // Non-positive amounts are ignored, as is any call on a side that is not the host.
            float amount = r.GetFloat();
            if (amount <= 0f || !CoopRole.IsHostSide) return;
            _shareRecvPackets++;
            _shareRecvSum += amount;
            HostAddRaw(amount);
        }

        // Client: the host's team-scaled gain.
        public static void OnXpGain(NetDataReader r)
        {
            // The amount arrives already team-scaled by the host, so it is applied as received.
            float amount = r.GetFloat();
            if (amount <= 0f || !CoopRole.IsClientSide) return;
            _shareRecvPackets++;
            _shareRecvSum += amount;
            _runGainTotal += amount;
            _shareIn += amount;
            ApplyShareIn();
        }

        // Host: the run's pool total so far, for a client catching up.
        internal static void SendXpTotal(byte slot)
        {
            if (!CoopRole.IsHostSide || _runGainTotal <= 0d) return;
            var w = new NetDataWriter();
            w.Put((byte)0x88);
            // _gainOut has not been broadcast yet and will still reach this client in the next
            // gain message. Subtracting it keeps the catch-up total from counting that part twice.
            w.Put(_runGainTotal - _gainOut);
            NetworkManager.SendTo(slot, w, DeliveryMethod.ReliableOrdered);
        }

        public static void OnXpTotal(NetDataReader r)
        {
            // Only a client in a run uses the total. A gap of 1 or less is ignored. Example: host
            // total 500 and local total 320 gives a missed amount of 180, which is applied and
            // makes 500 the new local total.
            double total = r.GetDouble();
            if (!CoopRole.IsClientSide || !CoopSession.LocalInRun) return;
            double missed = total - _runGainTotal;
            if (missed <= 1d) return;
            _runGainTotal = total;
            CatchUpApplied += missed;
            _shareIn += (float)missed;
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][loot] Client: {missed:F0} XP from the shared pool missed while away - applied.");
            ApplyShareIn();
        }

        /// <summary>
        /// Starts the run's pool total from zero, so later catch-up comparisons cover only the new
        /// run.
        /// </summary>
        internal static void ResetRunGain() => _runGainTotal = 0;

        // Host: records a client's own XP multiplier for its slot.
        public static void OnXpMultiplier(NetDataReader r)
        {
            // Accepted values lie in (0, 100]. Anything else leaves the slot's previous value or
            // its 1.0 default in place.
            float m = r.GetFloat();
            if (!CoopRole.IsHostSide || m <= 0f || m > 100f) return;     // zero or attacker-supplied junk would nuke one player's share
            Multipliers[PacketRouter.From] = m;
        }

        internal static string MultiplierInfo()
        {
            // Builds a one-line text of the team average followed by the local and each recorded
            // slot multiplier.
            var parts = new List<string> { $"me={_ownMultiplier:F3}" };
            foreach (var kv in Multipliers) parts.Add($"{kv.Key}={kv.Value:F3}");
            return $"xpMult team={TeamMultiplier():F3} ({string.Join(",", parts)})";
        }

        /// <summary>
        /// The local player's own XP gain, before AddExperience runs. With a peer connected the
        /// component's pending XP is noted, so the postfix can measure what the game made of the
        /// raw amount. Shared XP being applied, other components and solo play pass untouched.
        /// The original always runs.
        /// </summary>
        internal static bool OnLocalAddExperience(ExperienceComponent c, float amount)
        {
            // Cleared first, so a skipped call leaves no stale component for the postfix to act
            // on. Only the local player's own component, matched by native pointer, is tracked.
            _pickupComp = null;
            if (ApplyingSharedXp || !NetworkManager.HasPeer || c == null || amount <= 0f) return true;
            Entity player = GameState.LocalPlayerEntity;
            ExperienceComponent own = player != null ? player._experience : null;
            if (own == null || own.Pointer != c.Pointer) return true;
            _pickupComp = c;
            _pickupBefore = c._experienceToAdd;
            return true;
        }

        /// <summary>
        /// After the local player's AddExperience: the gain it added becomes the player's own
        /// multiplier (gain / raw) and is taken back off, and the raw amount goes into the shared
        /// pool, from which every player gets it scaled by the team's multiplier. A gain made
        /// while downed is counted; the pool holds the player's share until they are up.
        /// </summary>
        internal static void AfterLocalAddExperience(ExperienceComponent c, float amount)
        {
            ExperienceComponent comp = _pickupComp;
            _pickupComp = null;
            if (comp == null || c == null || comp.Pointer != c.Pointer) return;
            // Example: pending was 40 before the call and is 70 after it with amount 20, so gained
            // is 30 and the multiplier becomes 1.5. Pending is then restored to 40 and the raw 20
            // goes to the pool.
            float gained = c._experienceToAdd - _pickupBefore;
            // A gain of zero (or one the game turned down) says nothing about the multiplier.
            if (gained > 0f) _ownMultiplier = gained / amount;
            // Removing the game's own gain means the player receives this pickup only through the
            // shared pool, scaled like every other player's.
            c._experienceToAdd = _pickupBefore;
            _shareOut += amount;
            // This only tallies the amount for telemetry. The raw gain still enters the pool, and
            // ApplyShareIn keeps the player's returned share held until they are up.
            if (CoopLife.LocalDowned) _ownHeldWhileDown += amount;
        }

        // Held while there is no living local player; discarded outside a game.
        private static void ApplyShareIn()
        {
            // Called every Tick and after each pool update, so held experience is delivered on the
            // first frame the player is alive and up.
            if (_shareIn <= 0f) return;
            if (!GameManagerUtil.HasGameManager)
            {
                _shareDiscardedSum += _shareIn;
                _shareIn = 0f;
                return;
            }
            Entity player = GameState.LocalPlayerEntity;
            ExperienceComponent experience = player != null ? player._experience : null;
            if (experience == null) return;
            if ((player._health != null && player._health.HasBeenKilled) || CoopLife.LocalDowned) return;

            float amount = _shareIn;
            _shareIn = 0f;
            // Adds to the component's pending experience rather than calling AddExperience, so
            // this path never passes back through the pickup hooks.
            experience._experienceToAdd += amount;
            _shareAppliedSum += amount;
        }

        // --- client -------------------------------------------------------------------------

        public static void OnLootDrop(NetDataReader r)
        {
            // Fields are read in the exact order CaptureOnHost wrote them. The whole message is
            // consumed before the role check, so the reader never stops partway through.
            var msg = new LootMsg
            {
                NetId = r.GetUShort(),
                Pos = new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat())
            };
            byte owner = r.GetByte();
            int xp = r.GetInt();
            // The XP is kept only when this client is the owner. Every other client replays the
            // same drop with zero XP.
            msg.Xp = owner == Players.MySlot ? xp : 0;
            msg.Prestige = r.GetFloat();
            byte flags = r.GetByte();
            msg.Instant = (flags & 1) != 0;
            msg.Interval = r.GetInt();
            if ((flags & 2) != 0)
            {
                msg.Currencies = new int[6];
                for (int i = 0; i < 6; i++) msg.Currencies[i] = r.GetInt();
            }
            int itemCount = r.GetByte();
            for (int i = 0; i < itemCount; i++)
                msg.Items.Add(new ItemMsg { Id = r.GetInt(), Chance = r.GetFloat(), Min = r.GetInt(), Max = r.GetInt() });
            int powerUpCount = r.GetByte();
            for (int i = 0; i < powerUpCount; i++)
            {
                int level = r.GetInt();
                int source = r.GetInt();
                byte upFlags = r.GetByte();
                msg.PowerUps.Add(new PowerUpMsg { Level = level, Source = source, Lock = (upFlags & 1) != 0, Banish = (upFlags & 2) != 0 });
            }

            // The message is fully parsed but ignored unless this side is a client.
            if (!CoopRole.IsClientSide) return;
            _recv++;
            _recvXp += Math.Max(0, msg.Xp);
            // Drops arriving before the game manager, match start and local player exist are
            // queued in arrival order.
            if (Ready())
            {
                Replay(msg);
                return;
            }
            Pending.Add(msg);
        }

        private static bool Ready()
        {
            return GameManagerUtil.HasGameManager && ClientPuppets.MatchStarted && GameState.LocalPlayerEntity != null;
        }

        /// <summary>
        /// Discards queued drops from the previous scene, because their positions and context no
        /// longer apply.
        /// </summary>
        internal static void DropPendingFromOldScene()
        {
            if (Pending.Count > 0)
            {
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][loot] Dropping {Pending.Count} pending loot replays from the host's old scene.");
                _dropped += Pending.Count;
                Pending.Clear();
            }
        }

        public static void Tick(float unscaledDeltaTime)
        {
            // Without a game manager the queue is emptied rather than kept. Otherwise, when
            // Ready() holds, up to MaxReplaysPerFrame drops are replayed oldest first. The
            // post-increment check lets exactly 32 through per frame.
            if (CoopRole.IsClientSide && Pending.Count > 0)
            {
                if (!GameManagerUtil.HasGameManager)
                {
                    _dropped += Pending.Count;
                    Pending.Clear();
                }
                else if (Ready())
                {
                    int replayed = 0;
                    while (Pending.Count > 0 && replayed++ < MaxReplaysPerFrame)
                    {
                        LootMsg msg = Pending[0];
                        Pending.RemoveAt(0);
                        Replay(msg);
                    }
                }
            }

            // Flushing comes before applying, so on the host its own flushed gain is pooled and
            // credited in the same frame.
            FlushShare(unscaledDeltaTime);
            ApplyShareIn();

            _telemetryTimer += unscaledDeltaTime;
            if (_telemetryTimer < TelemetryInterval) return;
            _telemetryTimer = 0f;
            LogTelemetry();
        }

        private static void Replay(LootMsg m)
        {
            // One failing drop is caught here so it cannot stop the rest of the queue. Only the
            // first five errors are logged, because _replayErrors is not reset by LogTelemetry.
            try
            {
                PlayerProfileCurrencies currencies = null;
                if (m.Currencies != null)
                {
                    currencies = new PlayerProfileCurrencies
                    {
                        MinorSoulstones = m.Currencies[0],
                        CorruptedSoulstones = m.Currencies[1],
                        VileSoulstones = m.Currencies[2],
                        WickedSoulstones = m.Currencies[3],
                        HatefulSoulstones = m.Currencies[4],
                        RogueSoulstones = m.Currencies[5]
                    };
                }
                // Items are rolled separately by GiveItems.
                Il2CppSystem.Collections.Generic.List<ItemDropRuntimeData> items = null;
                // A null list is passed when there are no power-ups, matching what CaptureOnHost
                // does on the host when none were rolled.
                Il2CppSystem.Collections.Generic.List<PowerUpRequest> powerUps = null;
                if (m.PowerUps.Count > 0)
                {
                    powerUps = new Il2CppSystem.Collections.Generic.List<PowerUpRequest>();
                    foreach (PowerUpMsg up in m.PowerUps)
                        powerUps.Add(new PowerUpRequest(up.Level, (PowerUpSpecialSource)up.Source, up.Lock, up.Banish));
                }

                ReplayingNetworkLoot = true;
                LootUtil.ProcessLoot(m.Xp, m.Prestige, currencies, items, powerUps, m.Pos, m.Instant, m.Interval);
                if (m.Items.Count > 0) GiveItems(m);
                _replayed++;
            }
            catch (Exception ex)
            {
                if (_replayErrors++ < 5)
                    Plugin.StaticLog.LogError($"[SoulstoneCoop][loot] Replay (netId {m.NetId}, xp {m.Xp}): {ex}");
            }
            finally
            {
                ReplayingNetworkLoot = false;
            }
        }

        /// <summary>
        /// Rolls each item on the client. The item is kept when a uniform roll is at most Chance,
        /// so a chance of 0.25 passes about one time in four. Instant drops go straight into the
        /// player, and other drops fly out as a projectile from the kill position.
        /// </summary>
        private static void GiveItems(LootMsg m)
        {
            Entity player = GameState.LocalPlayerEntity;
            if (player == null) return;
            foreach (ItemMsg item in m.Items)
            {
                if (UnityEngine.Random.value > item.Chance) continue;
                // Random.Range with ints excludes its upper bound, hence the +1. A Max below Min
                // is raised to Min, so Min 2 and Max 1 always gives 2.
                int quantity = UnityEngine.Random.Range(item.Min, Mathf.Max(item.Min, item.Max) + 1);
                if (quantity <= 0) continue;
                ItemId id = (ItemId)item.Id;
                if (m.Instant)
                    LootUtil.AddItemToEntity(player, id, quantity);
                else
                    ItemProjectile.FireProjectile(m.Pos, player, id, quantity);
                _givenItems += quantity;
            }
        }

        // --- telemetry ----------------------------------------------------------------------

        private static void LogTelemetry()
        {
            // The host or the client logs only when something happened in the window. All window
            // counters are reset afterwards, whether or not a line was printed.
            bool host = CoopRole.IsHostSide;
            bool client = CoopRole.IsClientSide;
            if (host && (_sent > 0 || _sharePackets > 0 || _shareRecvPackets > 0 || _skippedPersonal > 0 || _captureErrors > 0))
            {
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][loot] Host: sent={_sent} bytes={_sentBytes} xp={_sentXp} items={_sentItems} powerUps={_sentPowerUps} " +
                    $"skippedPersonal={_skippedPersonal} captureErrors={_captureErrors} xpDropsToClient={_dropsToClient} ({_xpToClient}xp) xpDropsToHost={_dropsKept} ({_xpKeptHost}xp) {ShareStats()} {LocalProgress()}");
            }
            else if (client && (_recv > 0 || _sharePackets > 0 || _shareRecvPackets > 0 || _blockedPuppetLoot > 0 || Pending.Count > 0 || _replayErrors > 0))
            {
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][loot] Client: recv={_recv} replayed={_replayed} pending={Pending.Count} dropped={_dropped} xp={_recvXp} " +
                    $"givenItems={_givenItems} errors={_replayErrors} blockedPuppetLoot={_blockedPuppetLoot} " +
                    $"blockedPortal={_blockedPortal} {ShareStats()} {LocalProgress()}");
            }

            _sent = _sentBytes = _sentItems = _sentPowerUps = _skippedPersonal = 0;
            _sentXp = 0;
            _recv = _replayed = _givenItems = _dropped = 0;
            _recvXp = 0;
            _blockedPuppetLoot = _blockedPortal = 0;
            _xpToClient = _xpKeptHost = 0;
            _dropsToClient = _dropsKept = 0;
            _shareAppliedSum = _shareDiscardedSum = 0;
            _sharePackets = _shareRecvPackets = 0;
            _shareSentSum = _shareRecvSum = 0;
        }

        private static string ShareStats()
        {
            // Sums are rounded to whole numbers. Held reports what is currently waiting in
            // _shareIn, not a window total.
            return $"xpShareSent={_shareSentSum:F0}/{_sharePackets}p xpShareRecv={_shareRecvSum:F0}/{_shareRecvPackets}p xpShareApplied={_shareAppliedSum:F0} xpShareHeld={_shareIn:F0} xpShareDiscarded={_shareDiscardedSum:F0} ownXpHeldWhileDown={_ownHeldWhileDown:F0}";
        }

        private static string LocalProgress()
        {
            // Reads level, pending experience and kill counts from the local player and game
            // stats. A dash stands for anything missing, and any exception becomes part of the
            // returned text instead of escaping.
            try
            {
                Entity player = GameState.LocalPlayerEntity;
                string level = "-";
                string kills = "-";
                string runeKills = "-";
                ExperienceComponent experience = player != null ? player._experience : null;
                if (experience != null)
                    level = $"{experience.Level} ({experience._experience:F0}+{experience._experienceToAdd:F0})";
                RunesComponent runes = player != null ? player._runes : null;
                if (runes != null)
                    runeKills = runes.KillCount.ToString();
                GameStats stats = GameManagerUtil.HasGameManager ? GameManagerUtil.GameStats : null;
                if (stats != null)
                    kills = $"{stats.EnemiesKilled}/{stats.ElitesKilled}/{stats.BossesKilled}";
                return $"level={level} kills={kills} runeKillCount={runeKills}";
            }
            catch (Exception ex)
            {
                return "progress=<" + ex.Message + ">";
            }
        }

        /// <summary>
        /// Counters that code elsewhere bumps when it blocks loot or a portal. They are reported
        /// per telemetry window and reset with it.
        /// </summary>
        internal static void CountBlockedPuppetLoot() => _blockedPuppetLoot++;

        internal static void CountBlockedPortal() => _blockedPortal++;
    }
}
