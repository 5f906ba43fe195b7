/*
 * Forwards status effects and stuns that land on the host's proxy bodies for other players' slots
 * to the peer in that slot, and replays them on that peer's local player. On the host, Tick keeps
 * maps from each proxy's status and stun component pointers to its slot, which the capture patches
 * query; OnHostAbnormal and OnHostStun encode a message, limited per slot per second, and send it
 * reliably. On the peer, OnProxyStatus decodes the message and calls the game's own ApplyEffects
 * or SetToRagdoll on the local player. Tick also refills budgets each second and logs and clears
 * counters every five seconds.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Net;
using SoulstoneCoop.Skills;
using UnityEngine;

namespace SoulstoneCoop.Enemies
{
    public static partial class ProxyStatusForward
    {
        /// <summary>
        /// The kind byte follows the leading tag byte and picks the payload; OnProxyStatus drops
        /// any other value after reading the applier id.
        /// </summary>
        private const byte KindAbnormal = 0;
        private const byte KindStun = 1;

        // flagy ApplyEffects ulane w jednym bajcie
        private const byte FIgnoreWounds = 1;
        /// <summary>
        /// Bit values so both flags fit one byte: ignoreWounds alone gives 1, both give 3.
        /// </summary>
        private const byte FIgnoreSynergies = 2;

        /// <summary>
        /// Sends allowed per slot per second, shared by status and stun messages; TakeBudget spends
        /// one per send and Tick refills each watched slot at every full second.
        /// </summary>
        private const int MaxPerSecond = 40;
        private const float TelemetryInterval = 5f;

        /// <summary>
        /// Wire ids of the fourteen status kinds; the encoders and Set must map each id to the same
        /// apply-data field on both ends or stacks land on the wrong status.
        /// </summary>
        private const byte SShattered = 0;
        private const byte SSlow = 1;
        private const byte SFragility = 2;
        private const byte SWeakness = 3;
        private const byte SDazed = 4;
        private const byte SDisoriented = 5;
        private const byte SExposed = 6;
        private const byte SDistracted = 7;
        private const byte SBrittle = 8;
        private const byte SDebilitated = 9;
        private const byte SCrippled = 10;
        private const byte SDisarray = 11;
        private const byte SWound = 12;
        private const byte SCondemned = 13;

        /// <summary>
        /// Same value as SBrittle, exposed to other code in the assembly.
        /// </summary>
        internal const byte BrittleSlot = 8;

        /// <summary>
        /// Host record for one slot: native pointers of the proxy body and its two components, zero
        /// when absent, plus the sends left in the current second.
        /// </summary>
        private sealed class Watched
        {
            public nint ProxyPtr;
            public nint AbnormalPtr;
            public nint StunnablePtr;
            public int Budget = MaxPerSecond;
        }

        private static readonly Dictionary<byte, Watched> BySlot = new Dictionary<byte, Watched>();
        /// <summary>
        /// Reverse maps let a patch identify a proxy component with one lookup; Unmap and
        /// RefreshWatched keep them in step with BySlot.
        /// </summary>
        private static readonly Dictionary<nint, byte> SlotByAbnormal = new Dictionary<nint, byte>();
        private static readonly Dictionary<nint, byte> SlotByStunnable = new Dictionary<nint, byte>();
        /// <summary>
        /// Shared buffer used by CountStatuses and OnHostAbnormal to avoid allocating; its contents
        /// are valid only until the next call of either.
        /// </summary>
        private static readonly List<(byte Slot, int Stacks)> Scratch = new List<(byte, int)>();
        /// <summary>
        /// Slots to drop are collected here because BySlot cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<byte> GoneSlots = new List<byte>();

        /// <summary>
        /// True only while OnProxyStatus is inside ApplyEffects on the client; the finally block
        /// clears it even when that call throws.
        /// </summary>
        internal static bool ApplyingNetworkStatus;

        /// <summary>
        /// Created on the first applied message and reused as the modifiers argument for every
        /// later network apply.
        /// </summary>
        private static SkillModifiers _emptyModifiers;

        private static float _budgetTimer;
        private static float _telemetryTimer;

        // Licz bez szumu pustych tickaow.
        private static int _sentAbnormal;
        private static int _sentStun;
        private static int _throttled;
        private static int _onlyDot;
        private static int _noApplier;
        private static int _captureErrors;
        private static int _recv;
        private static int _applied;
        private static int _stuns;
        private static int _noPuppet;
        private static int _ignored;
        private static int _errors;

        /// <summary>
        /// Matching is by native pointer, so a component matches only while RefreshWatched has it
        /// mapped; a replaced or dropped proxy stops matching at the next Tick.
        /// </summary>
        internal static bool IsProxyAbnormal(AbnormalStatusComponent c, out byte slot) =>
            SlotByAbnormal.TryGetValue(c.Pointer, out slot);
        internal static bool IsProxyStunnable(StunnableComponent c, out byte slot) =>
            SlotByStunnable.TryGetValue(c.Pointer, out slot);
        internal static void CountCaptureError() => _captureErrors++;

        /// <summary>
        /// Uses unscaled time, so game time scaling does not stretch the one-second budget window
        /// or the log interval; with no role it returns before any timer advances.
        /// </summary>
        public static void Tick(float unscaledDeltaTime)
        {
            if (NetworkManager.Role == NetRole.None) return;
            try
            {
                if (CoopRole.IsHostSide)
                {
                    RefreshWatched();
                }
                else if (BySlot.Count > 0)
                {
                    // Off the host side the maps are emptied, so the patches find no proxy and
                    // nothing is sent from here.
                    BySlot.Clear();
                    SlotByAbnormal.Clear();
                    SlotByStunnable.Clear();
                }
                _budgetTimer += unscaledDeltaTime;
                if (_budgetTimer >= 1f)
                {
                    // Reset to zero rather than reduced by one second, so 1.3 s of accumulated
                    // time gives a single refill and the extra 0.3 s is dropped.
                    _budgetTimer = 0f;
                    foreach (var w in BySlot.Values) w.Budget = MaxPerSecond;
                }
            }
            catch (Exception ex)
            {
                _errors++;
                // Capped at three logs per telemetry interval, since _errors is cleared with the
                // other counters every five seconds.
                if (_errors <= 3) SoulstoneCoop.Plugin.StaticLog.LogError($"[SoulstoneCoop][status] Tick: {ex}");
            }

            _telemetryTimer += unscaledDeltaTime;
            if (_telemetryTimer < TelemetryInterval) return;
            _telemetryTimer = 0f;
            // Logs only when one of these counters is nonzero; all counters are cleared afterwards
            // whether or not a line was written.
            if (_sentAbnormal + _sentStun + _throttled + _noApplier + _captureErrors + _recv + _errors > 0)
                SoulstoneCoop.Plugin.StaticLog.LogInfo(
                    $"[SoulstoneCoop][status] {NetworkManager.Role}: sent={_sentAbnormal} stunsSent={_sentStun} throttled={_throttled} onlyDot={_onlyDot} " +
                    $"noApplier={_noApplier} captureErrors={_captureErrors} recv={_recv} applied={_applied} stuns={_stuns} noPuppet={_noPuppet} " +
                    $"ignored={_ignored} errors={_errors}");
            _captureErrors = _noApplier = _onlyDot = _throttled = _sentStun = _sentAbnormal = _errors = _ignored = _noPuppet = _stuns = _applied = _recv = 0;
        }

        /// <summary>
        /// Host: one watch entry per remote slot with a proxy body, mapping that body's status
        /// and stun components back to the slot. A new body for a slot replaces the old pointers;
        /// slots whose proxy is gone are dropped.
        /// </summary>
        private static void RefreshWatched()
        {
            foreach (byte slot in Players.Others)
            {
                Entity proxy = RemoteProxy.ProxyOf(slot);
                if (proxy == null) continue;
                // A new entry starts with the full per-second budget.
                if (!BySlot.TryGetValue(slot, out var w)) BySlot[slot] = w = new Watched();
                // Same body as on the last tick: nothing to remap, so the per-tick refresh costs
                // one comparison per slot.
                if (w.ProxyPtr == proxy.Pointer) continue;
                // The old body's pointers are removed first so they no longer resolve to this slot
                // once the body is replaced.
                Unmap(w);
                w.ProxyPtr = proxy.Pointer;
                // A missing component is stored as 0 and never entered in the maps, so that kind
                // of hit is not captured for this slot.
                w.AbnormalPtr = proxy._abnormalStatus != null ? proxy._abnormalStatus.Pointer : 0;
                w.StunnablePtr = proxy._stunnable != null ? proxy._stunnable.Pointer : 0;
                if (w.AbnormalPtr != 0) SlotByAbnormal[w.AbnormalPtr] = slot;
                if (w.StunnablePtr != 0) SlotByStunnable[w.StunnablePtr] = slot;
                SoulstoneCoop.Plugin.StaticLog.LogInfo($"[SoulstoneCoop][status] Host: watching proxy {slot} (status={w.AbnormalPtr != 0}, stun={w.StunnablePtr != 0}).");
            }

            GoneSlots.Clear();
            foreach (var kv in BySlot)
                if (!Players.IsPresent(kv.Key) || RemoteProxy.ProxyOf(kv.Key) == null) GoneSlots.Add(kv.Key);
            foreach (byte slot in GoneSlots)
            {
                Unmap(BySlot[slot]);
                BySlot.Remove(slot);
            }
        }

        // The pointer maps lose a watch entry's components.
        private static void Unmap(Watched w)
        {
            if (w.AbnormalPtr != 0) SlotByAbnormal.Remove(w.AbnormalPtr);
            if (w.StunnablePtr != 0) SlotByStunnable.Remove(w.StunnablePtr);
            // Zeroing ProxyPtr also means a later RefreshWatched call never skips this entry as
            // unchanged.
            w.ProxyPtr = w.AbnormalPtr = w.StunnablePtr = 0;
        }

        /// <summary>
        /// Resolves the applier to the id used for synced enemies; a null applier or a RemoteCaster
        /// returns false without counting, while a missing or zero id counts as noApplier.
        /// </summary>
        private static bool TryApplierNetId(Entity applier, out ushort netId)
        {
            netId = 0;
            if (applier == null || RemoteCaster.IsCaster(applier)) return false;
            if (HostEnemySync.TryGetNetId(applier, out netId) && netId != 0) return true;
            _noApplier++;
            return false;
        }

        private static bool TakeBudget(byte slot)
        {
            // A slot absent from BySlot counts as throttled as well, so nothing is sent for an
            // unwatched slot.
            if (!BySlot.TryGetValue(slot, out var w) || w.Budget <= 0)
            {
                _throttled++;
                return false;
            }
            w.Budget--;
            return true;
        }

        // --- przechwyt hosta ---

        internal static List<(byte Slot, int Stacks)> CountStatuses(in AbnormalStatusApplyData d)
        {
            Scratch.Clear();
            Add(SShattered, d.ShatteredApplyData.StacksToApply);
            Add(SSlow, d.SlowApplyData.StacksToApply);
            Add(SFragility, d.FragilityApplyData.StacksToApply);
            Add(SWeakness, d.weaknessApplyData.StacksToApply);
            Add(SDazed, d.DazedApplyData.StacksToApply);
            Add(SDisoriented, d.DisorientedApplyData.StacksToApply);
            Add(SExposed, d.ExposedApplyData.StacksToApply);
            Add(SDistracted, d.DistractedApplyData.StacksToApply);
            Add(SBrittle, d.BrittleApplyData.StacksToApply);
            Add(SDebilitated, d.DebilitatedApplyData.StacksToApply);
            Add(SCrippled, d.CrippledApplyData.StacksToApply);
            Add(SDisarray, d.DisarrayApplyData.StacksToApply);
            Add(SWound, d.WoundApplyData.StacksToApply);
            Add(SCondemned, d.CondemnedApplyData.StacksToApply);
            return Scratch;
        }
        /// <summary>
        /// Lets other code fill one status field by wire id, with the same mapping the receiver
        /// uses.
        /// </summary>
        internal static void SetStatus(ref AbnormalStatusApplyData d, byte slot, int stacks) => Set(ref d, slot, stacks);

        internal static void OnHostAbnormal(byte slot, Entity applier, in AbnormalStatusApplyData d, bool ignoreWounds, bool ignoreSynergies)
        {
            Scratch.Clear();
            Add(SShattered, d.ShatteredApplyData.StacksToApply);
            Add(SSlow, d.SlowApplyData.StacksToApply);
            Add(SFragility, d.FragilityApplyData.StacksToApply);
            Add(SWeakness, d.weaknessApplyData.StacksToApply);
            Add(SDazed, d.DazedApplyData.StacksToApply);
            Add(SDisoriented, d.DisorientedApplyData.StacksToApply);
            Add(SExposed, d.ExposedApplyData.StacksToApply);
            Add(SDistracted, d.DistractedApplyData.StacksToApply);
            Add(SBrittle, d.BrittleApplyData.StacksToApply);
            Add(SDebilitated, d.DebilitatedApplyData.StacksToApply);
            Add(SCrippled, d.CrippledApplyData.StacksToApply);
            Add(SDisarray, d.DisarrayApplyData.StacksToApply);
            Add(SWound, d.WoundApplyData.StacksToApply);
            Add(SCondemned, d.CondemnedApplyData.StacksToApply);
            // An apply with no positive stacks has nothing this code forwards; it is counted as
            // onlyDot and not sent.
            if (Scratch.Count == 0) { _onlyDot++; return; }
            // The applier check runs before TakeBudget, so an unresolvable applier does not spend
            // the slot's budget.
            if (!TryApplierNetId(applier, out ushort appNetId) || !TakeBudget(slot)) return;

            // Layout: tag byte, kind, applier net id (ushort), flags byte, pair count byte, then
            // an id byte and int stacks per pair, then the Brittle extra-damage float only if
            // Brittle is among the pairs.
            var w = new NetDataWriter();
            w.Put((byte)71);
            w.Put(KindAbnormal);
            w.Put(appNetId);
            w.Put((byte)((ignoreWounds ? FIgnoreWounds : 0) | (ignoreSynergies ? FIgnoreSynergies : 0)));
            // At most fourteen entries, one per status id, so the count always fits a byte.
            w.Put((byte)Scratch.Count);
            bool hasBrittle = false;
            foreach (var (s, st) in Scratch) { w.Put(s); w.Put(st); hasBrittle |= s == SBrittle; }
            if (hasBrittle) w.Put(d.BrittleApplyData.ExtraDamageToTake);
            // Reliable delivery without ordering, so a peer gets every message but two sent close
            // together may arrive in either order.
            NetworkManager.SendTo(slot, w, DeliveryMethod.ReliableUnordered);
            _sentAbnormal++;
        }
        private static void Add(byte slot, int stacks) { if (stacks > 0) Scratch.Add((slot, stacks)); }

        internal static void OnHostStun(byte slot, float duration, bool penetrateSoftImmunity)
        {
            // A zero or negative duration is never sent and spends no budget.
            if (duration <= 0f || !TakeBudget(slot)) return;
            var w = new NetDataWriter();
            w.Put((byte)71);
            w.Put(KindStun);
            // Stuns carry no applier; the receiver uses this id only in its error log.
            w.Put((ushort)0); // nadawca = host
            w.Put(duration);
            w.Put(penetrateSoftImmunity);
            NetworkManager.SendTo(slot, w, DeliveryMethod.ReliableUnordered);
            _sentStun++;
        }

        // --- peer ---

        public static void OnProxyStatus(NetDataReader r)
        {
            byte kind = r.GetByte();
            ushort applierNetId = r.GetUShort();

            if (kind == KindStun)
            {
                float duration = r.GetFloat();
                bool penetrate = r.GetBool();
                if (CoopRole.IsClientSide) ApplyStun(applierNetId, duration, penetrate);
                return;
            }
            if (kind != KindAbnormal) return;

            byte flags = r.GetByte();
            int count = r.GetByte();
            // Starts from a default apply data, so only the received statuses carry stacks and
            // every other field keeps its default.
            var data = new AbnormalStatusApplyData();
            bool hasBrittle = false;
            for (int i = 0; i < count; i++)
            {
                byte slot = r.GetByte();
                int stacks = r.GetInt();
                // An id outside the table is still read off the wire but sets nothing.
                Set(ref data, slot, stacks);
                hasBrittle |= slot == SBrittle;
            }
            // Read under the same Brittle condition the host used when writing, which keeps the
            // reader aligned with the payload.
            if (hasBrittle) data.BrittleApplyData.ExtraDamageToTake = r.GetFloat();

            if (!CoopRole.IsClientSide) return;
            _recv++;
            var player = GameState.LocalPlayerEntity;
            var abnormal = player != null ? player._abnormalStatus : null;
            var health = player != null ? player._health : null;
            // Dropped as ignored when the local player, its status or health component is missing,
            // the player is dead, or the match has not started.
            if (abnormal == null || health == null || health.HasBeenKilled || !ClientPuppets.MatchStarted)
            { _ignored++; return; }

            // The applier must be a live client puppet for the host's net id; otherwise the status
            // is not applied and noPuppet is counted.
            var applier = ClientPuppets.TryGetLivePuppet(applierNetId);
            if (applier == null) { _noPuppet++; return; }

            try
            {
                if (_emptyModifiers == null) _emptyModifiers = new SkillModifiers();
                ApplyingNetworkStatus = true;
                // The numeric arguments are passed as zero and the final flag as false; only the
                // apply data and the two decoded flags come from the host.
                abnormal.ApplyEffects(applier, _emptyModifiers, 0f, 0f, 0, 0, 0, data, (flags & FIgnoreWounds) != 0, (flags & FIgnoreSynergies) != 0, false);
                _applied++;
            }
            catch (Exception ex)
            {
                _errors++;
                // Capped at five logs per telemetry interval, as Tick clears _errors every five
                // seconds.
                if (_errors <= 5) SoulstoneCoop.Plugin.StaticLog.LogError($"[SoulstoneCoop][status] Client: applying a status from #{applierNetId}: {ex.Message}");
            }
            finally
            {
                ApplyingNetworkStatus = false;
            }
        }

        private static void Set(ref AbnormalStatusApplyData d, byte slot, int stacks)
        {
            // Unknown ids fall through without changing the data.
            switch (slot)
            {
                case SShattered: d.ShatteredApplyData.StacksToApply = stacks; break;
                case SSlow: d.SlowApplyData.StacksToApply = stacks; break;
                case SFragility: d.FragilityApplyData.StacksToApply = stacks; break;
                case SWeakness: d.weaknessApplyData.StacksToApply = stacks; break;
                case SDazed: d.DazedApplyData.StacksToApply = stacks; break;
                case SDisoriented: d.DisorientedApplyData.StacksToApply = stacks; break;
                case SExposed: d.ExposedApplyData.StacksToApply = stacks; break;
                case SDistracted: d.DistractedApplyData.StacksToApply = stacks; break;
                case SBrittle: d.BrittleApplyData.StacksToApply = stacks; break;
                case SDebilitated: d.DebilitatedApplyData.StacksToApply = stacks; break;
                case SCrippled: d.CrippledApplyData.StacksToApply = stacks; break;
                case SDisarray: d.DisarrayApplyData.StacksToApply = stacks; break;
                case SWound: d.WoundApplyData.StacksToApply = stacks; break;
                case SCondemned: d.CondemnedApplyData.StacksToApply = stacks; break;
            }
        }

        /// <summary>
        /// Counts as received even when the stun is then ignored; netId appears only in the error
        /// log.
        /// </summary>
        private static void ApplyStun(ushort netId, float duration, bool penetrate)
        {
            _recv++;
            var player = GameState.LocalPlayerEntity;
            var stun = player != null ? player._stunnable : null;
            var health = player != null ? player._health : null;
            // Same drop conditions as status messages, except that no applier puppet is needed.
            if (stun == null || health == null || health.HasBeenKilled || !ClientPuppets.MatchStarted)
            { _ignored++; return; }
            try
            {
                stun.SetToRagdoll(duration, penetrate);
                _stuns++;
            }
            catch (Exception ex)
            {
                _errors++;
                if (_errors <= 5) SoulstoneCoop.Plugin.StaticLog.LogError($"[SoulstoneCoop][status] Client: stun ({duration:F2} s) from #{netId}: {ex.Message}");
            }
        }
    }
}
