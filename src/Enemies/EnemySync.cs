/*
 * Wire formats for enemy replication. EnemySpawnMsg writes a spawn packet that starts with its
 * packet-type byte, followed by fixed fields and two optional blocks, each guarded by a bool. Read
 * has to consume fields in exactly the order Write puts them. EnemySnapshotFormat packs many
 * enemies per message: it writes one header with a base position, then entries whose positions are
 * quantized offsets from that base.
 */
using BepInEx.Configuration;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LiteNetLib.Utils;
using SoulstoneCoop.Net;
using UnityEngine;

namespace SoulstoneCoop.Enemies;

/// <summary>
/// Spawn description for one enemy; the boss fields are meaningful only when HasBoss is set, and
/// PrefabType and the Data flags only when HasPrefabType is set.
/// </summary>
public struct EnemySpawnMsg
{
    public ushort NetId;
    public string Key;
    public sbyte Tier;
    public bool IsElite;
    public Vector3 Position;
    public float Yaw;
    public float MaxHealth;
    public float HealthPercent;
    public bool HasBoss;
    public sbyte BossTier;
    public sbyte BossSkillsTier;
    public sbyte BossLootTier;
    public float BossMultMaxHealth;
    public sbyte HostPendingBosses;
    public bool HostHasPendingBosses;
    public bool HasPrefabType;
    public int PrefabType;
    public bool DataIsElite;
    public bool DataIsEndless;

    public void Write(NetDataWriter w) {
        w.Put((byte)PacketType.EnemySpawn);
        w.Put(NetId);
        w.Put(Key);
        w.Put(Tier);
        w.Put(IsElite);
        w.Put(Position.x); w.Put(Position.y); w.Put(Position.z);
        w.Put(Yaw);
        w.Put(MaxHealth);
        w.Put(HealthPercent);
        w.Put(HasBoss);
        // The six boss fields are written only when HasBoss is true; Read checks the same flag, so
        // the two stay aligned.
        if (HasBoss) {
            w.Put(BossTier);
            w.Put(BossSkillsTier);
            w.Put(BossLootTier);
            w.Put(BossMultMaxHealth);
            w.Put(HostPendingBosses);
            w.Put(HostHasPendingBosses);
        }
        w.Put(HasPrefabType);
        // Without a prefab type the message ends right after this bool.
        if (!HasPrefabType) return;
        w.Put(PrefabType); w.Put(DataIsElite); w.Put(DataIsEndless);
    }

    /// <summary>
    /// Read does not consume the packet-type byte, so the reader must already be positioned past
    /// it.
    /// </summary>
    public static EnemySpawnMsg Read(NetDataReader r) {
        var msg = new EnemySpawnMsg {
            NetId = r.GetUShort(),
            Key = r.GetString(),
            Tier = r.GetSByte(),
            IsElite = r.GetBool(),
            Position = new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat()),
            Yaw = r.GetFloat(),
            MaxHealth = r.GetFloat(),
            HealthPercent = r.GetFloat(),
            HasBoss = r.GetBool()
        };
        if (msg.HasBoss) {
            msg.BossTier = r.GetSByte();
            msg.BossSkillsTier = r.GetSByte();
            msg.BossLootTier = r.GetSByte();
            msg.BossMultMaxHealth = r.GetFloat();
            msg.HostPendingBosses = r.GetSByte();
            msg.HostHasPendingBosses = r.GetBool();
        }
        msg.HasPrefabType = r.GetBool();
        if (msg.HasPrefabType) {
            msg.PrefabType = r.GetInt();
            msg.DataIsElite = r.GetBool();
            msg.DataIsEndless = r.GetBool();
        }
        return msg;
    }
}

/// <summary>Compact per-enemy movement snapshot. Entry 11 bytes:
/// u16 netId, i16 dX*32, i16 dZ*32, i16 dY*64, byte yaw (deg/360*256), u16 hp*65535.
/// Coordinates are relative to the packet's base position; the header also carries the host time in ms.
/// Slice layout per message: [byte kind][u16 seq][u32 hostMs][f32 baseX][f32 baseY][f32 baseZ][byte count][entries*11];
/// MaxPacketBytes keeps slices at most 89 entries large.</summary>
public static class EnemySnapshotFormat
{
    public const int HeaderBytes = 20;
    public const int EntryBytes = 11;
    public const int MaxPacketBytes = 1000;
    /// <summary>
    /// Header is 1+2+4+12+1 = 20 bytes; (1000-20)/11 = 89.09, so 89 entries fill 20+979 = 999
    /// bytes.
    /// </summary>
    public const int MaxEntriesPerSlice = 89; // (1000-20)/11
    const float XzScale = 32f, YScale = 64f;

    public static void WriteHeader(NetDataWriter w, ushort seq, uint hostMs, Vector3 basePos, byte count) {
        w.Put((byte)PacketType.EnemySnapshot);
        w.Put(seq);
        w.Put(hostMs);
        w.Put(basePos.x); w.Put(basePos.y); w.Put(basePos.z);
        w.Put(count);
    }

    public static void WriteEntry(NetDataWriter w, ushort netId, Vector3 pos, Vector3 basePos, float yaw, float hpPercent) {
        w.Put(netId);
        // At a scale of 32 an offset has 1/32-unit steps and saturates near ±1024 units; Y uses
        // 64, giving 1/64 steps within about ±512. The fields go out as X, Z, Y.
        w.Put(Quant(pos.x - basePos.x, XzScale));
        w.Put(Quant(pos.z - basePos.z, XzScale));
        w.Put(Quant(pos.y - basePos.y, YScale));
        // Yaw is wrapped into [0,360) and mapped to 256 steps, e.g. 90° becomes 64; values close
        // to 360 round to 256, which the mask wraps to 0.
        w.Put((byte)(Mathf.RoundToInt(Mathf.Repeat(yaw, 360f) / 360f * 256f) & 255));
        // Health fraction 0.25 becomes 16384; values outside 0..1 saturate at 0 or 65535.
        w.Put((ushort)Mathf.Clamp(Mathf.RoundToInt(hpPercent * 65535f), 0, 65535));
    }

    public static void ReadEntry(NetDataReader r, Vector3 basePos, out ushort netId, out Vector3 pos, out float yaw, out float hpPercent) {
        netId = r.GetUShort();
        // Reads the offsets in the same X, Z, Y order that WriteEntry writes them.
        float x = r.GetShort() / XzScale;
        float z = r.GetShort() / XzScale;
        float y = r.GetShort() / YScale;
        pos = new Vector3(basePos.x + x, basePos.y + y, basePos.z + z);
        // Inverse of the yaw byte: 64 × 1.40625 = 90°.
        yaw = r.GetByte() * (360f / 256f);
        hpPercent = r.GetUShort() / 65535f;
    }

    /// <summary>
    /// For example, 2.5 units at scale 32 becomes 80; results beyond the short range are clamped
    /// rather than allowed to wrap around.
    /// </summary>
    static short Quant(float v, float scale) => (short)Mathf.Clamp(Mathf.RoundToInt(v * scale), short.MinValue, short.MaxValue);
}
