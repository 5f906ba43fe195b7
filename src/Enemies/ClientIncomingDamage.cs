using System;
using LiteNetLib.Utils;
using SoulstoneCoop.Life;
using SoulstoneCoop.Net;
using SoulstoneCoop.Skills;
using UnityEngine;

namespace SoulstoneCoop.Enemies
{
    /// <summary>
    /// Client side of damage to the local player. The host forwards hits aimed at this player's stand-in, and they are applied
    /// to the local player entity through the game's own health path, so local resistances and immunity still count.
    /// The client also reports its life state, health and resistances back to the host.
    /// </summary>
    public static class ClientIncomingDamage
    {
        /// <summary>
        /// True only while a forwarded hit runs through ChangeEntityHealth. The finally block
        /// clears it even when that call throws.
        /// </summary>
        internal static bool ApplyingNetworkDamage;
        private static float _telemetryTimer;
        private static int _hits, _applied, _immune, _ignored, _dodged;
        private static double _damage, _effective;
        private static float _stateTimer;
        private static byte _lastSentLife;

        public static void OnDamageToClient(NetDataReader reader)
        {
            // Both fields are read before the role check, so the whole message is consumed
            // whatever the role.
            float healthChange = reader.GetFloat();
            ushort sourceNetId = reader.GetUShort();
            if (!CoopRole.IsClientSide)
                return;
            _hits++;
            // Damage arrives negative, so subtracting keeps the total positive: -10 adds 10. Hits
            // that end up ignored or dodged are still counted here.
            _damage -= healthChange;
            Entity local = GameState.LocalPlayerEntity;
            HealthComponent health = local != null ? local._health : null;
            // Only negative, non-NaN changes are applied. Zero, healing and NaN count as ignored,
            // as do hits before the match starts or after the local player is killed.
            if (local == null || health == null || health.HasBeenKilled || !ClientPuppets.MatchStarted || healthChange >= 0f || float.IsNaN(healthChange))
            {
                _ignored++;
                return;
            }
            if (Plugin.DashDodge.Value && IsDodging(local))
            {
                _dodged++;
                return;
            }
            // Id 0 means no source. An id with no live puppet also leaves the source null.
            Entity source = sourceNetId != 0 ? ClientPuppets.TryGetLivePuppet(sourceNetId) : null;
            try
            {
                ApplyingNetworkDamage = true;
                UnitUtil.ChangeEntityHealth(source, local, healthChange, false, out float effective, out _, out bool immune);
                if (immune) _immune++;
                else { _applied++; _effective -= effective; }
            }
            catch (Exception ex) { Plugin.StaticLog.LogError($"[SoulstoneCoop][damage] Client: applying {healthChange:F1} from #{sourceNetId}: {ex.Message}"); }
            finally { ApplyingNetworkDamage = false; }
        }

        private static bool IsDodging(Entity local)
        {
            var c = local._character;
            if (c != null && c.IsDashing()) return true;
            // Grace window after this client's own dash ended: hits sent by the host up to a ping ago
            // may only arrive now.
            float window = Mathf.Clamp((NetworkManager.PingMs > 0 ? NetworkManager.PingMs : 0) / 1000f + 0.05f, 0.05f, 0.30f);
            return Time.unscaledTime - PlayerSync.LastLocalDashEnd < window;
        }

        /// <summary>Console check: one hit just after a dash, one hit with no dash, through the same path as a network hit.</summary>
        internal static string TestDashDodge(string[] args)
        {
            Entity local = GameState.LocalPlayerEntity;
            HealthComponent health = local != null ? local._health : null;

            string Hit()
            {
                var w = new NetDataWriter();
                w.Put(-10f);
                w.Put((ushort)0);
                // This runs through every check a network hit does. Off a client, or before the
                // match starts, the hit is ignored and health stays the same.
                OnDamageToClient(new NetDataReader(w.CopyData()));
                return health.CurrentHealth.ToString("0.0");
            }

            if (health == null) return "no local health";
            string full = health.CurrentHealth.ToString("0.0");
            int dodgedBefore = _dodged;
            PlayerSync.LastLocalDashEnd = Time.unscaledTime;                 // = a dash just ended
            string during = Hit();
            PlayerSync.LastLocalDashEnd = -100f;                             // outside every window
            string outside = Hit();
            return $"hp {full} -> just after a dash {during} -> no dash {outside}; dodged +{_dodged - dodgedBefore}";
        }

        private static void SendState(float unscaledDeltaTime)
        {
            Entity local = GameState.LocalPlayerEntity;
            HealthComponent health = local != null ? local._health : null;
            StatsComponent stats = local != null ? local._stats : null;
            if (!NetworkManager.HasPeer || health == null || stats == null || stats.Stats == null || !ClientPuppets.MatchStarted) return;
            // 2 = killed, 1 = downed, 0 = alive. Killed takes priority over downed.
            byte life = health.HasBeenKilled ? (byte)2 : (CoopLife.LocalDowned ? (byte)1 : (byte)0);
            _stateTimer += unscaledDeltaTime;
            // Sends every 0.5 s, or at once when the life state changes. The timer only advances
            // while the checks above pass.
            if (_stateTimer < 0.5f && life == _lastSentLife) return;
            _stateTimer = 0f;
            _lastSentLife = life;
            var w = new NetDataWriter();
            // Field order must match what the host reads for ClientState.
            w.Put((byte)PacketType.ClientState);
            w.Put(life);
            w.Put(health.CurrentHealth);
            w.Put(stats.GetMaxHealth());
            // Resistances of the local player, for the host's view of this ally.
            w.Put(stats.Stats.ArmorModifier);
            w.Put(stats.Stats.DamageReduction);
            w.Put(stats.Stats.BlockChance);
            w.Put(stats.AbnormalStatusDampening);
            w.Put(stats.AbnormalStatusDampeningFactor);
            NetworkManager.Send(w, LiteNetLib.DeliveryMethod.ReliableOrdered);
        }

        public static void Tick(float unscaledDeltaTime)
        {
            if (!CoopRole.IsClientSide) return;
            try { SendState(unscaledDeltaTime); }
            catch (Exception ex) { Plugin.StaticLog.LogError($"[SoulstoneCoop][damage] Client SendState: {ex.Message}"); }
            _telemetryTimer += unscaledDeltaTime;
            // Logs at most every 5 s and only if hits arrived. All counters reset each window
            // either way.
            if (_telemetryTimer < 5f) return;
            _telemetryTimer = 0f;
            if (_hits > 0)
            {
                HealthComponent health = GameState.LocalPlayerEntity?._health;
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][damage] Client: incoming hits={_hits} damage={_damage:F0} applied={_applied} effective={_effective:F0} " +
                    $"immune={_immune} ignored={_ignored} dodged={_dodged} localHP={(health != null ? health.CurrentHealth : -1f):F0} dead={health != null && health.HasBeenKilled}");
            }
            _hits = _applied = _immune = _ignored = _dodged = 0;
            _damage = _effective = 0;
        }
    }
}
