/*
 * Turns a skill cast into a LiteNetLib byte stream and back. Write sends fixed header fields, then
 * only the vectors whose flag bits are set, then a target kind and an id whose width depends on
 * that kind. Read takes the same fields in the same order, so any change to one method must be
 * made to the other, field for field.
 */
using LiteNetLib.Utils;
using UnityEngine;

namespace SoulstoneCoop.Skills;

/// Cast replication payload: which skill, charge level, transferred targeting data.
/// Targets are described as primitives.
public sealed class CastMessage
{
    /// <summary>
    /// Bits ORed into Flags. The first four each gate one Vector3 (12 bytes) on the wire. FChannel,
    /// FFrontFunc and FGroundFunc add no payload here and travel only as bits.
    /// </summary>
    public const byte FSource = 1;
    public const byte FGround = 2;
    public const byte FFront = 4;
    public const byte FDirection = 8;
    public const byte FChannel = 16;
    public const byte FFrontFunc = 32;
    public const byte FGroundFunc = 64;

    /// <summary>
    /// Chooses what follows TargetKind: Enemy adds a ushort TargetNetId, Player adds a byte
    /// TargetSlot, and None or Self add nothing.
    /// </summary>
    public const byte TargetNone = 0;
    public const byte TargetSelf = 1;
    public const byte TargetEnemy = 2;
    public const byte TargetPlayer = 3;

    public string Key = "";
    public int SkillType;
    public byte Level;
    public byte CountA;
    public byte CountB;
    public float Scale;
    public float Yaw;
    public byte Flags;
    public Vector3 Source;
    public Vector3 Ground;
    public Vector3 Front;
    public Vector3 Direction;
    public byte TargetKind;
    public ushort TargetNetId;
    public byte TargetSlot;

    public bool Has(byte flag) => (Flags & flag) != 0;

    public void Write(NetDataWriter w)
    {
        w.Put(Key);
        w.Put(SkillType);
        w.Put(Level);
        w.Put(CountA);
        w.Put(CountB);
        w.Put(Scale);
        w.Put(Yaw);
        w.Put(Flags);
        // Example: Flags = 10 (FGround | FDirection) writes Ground and then Direction, 24 bytes in
        // all. A vector whose bit is clear is not sent, whatever its value.
        if (Has(FSource)) PutV3(w, Source);
        if (Has(FGround)) PutV3(w, Ground);
        if (Has(FFront)) PutV3(w, Front);
        if (Has(FDirection)) PutV3(w, Direction);
        w.Put(TargetKind);
        if (TargetKind == TargetEnemy)
            w.Put(TargetNetId);
        else if (TargetKind == TargetPlayer)
            w.Put(TargetSlot);
    }

    public static CastMessage Read(NetDataReader r)
    {
        var m = new CastMessage
        {
            Key = r.GetString(),
            SkillType = r.GetInt(),
            Level = r.GetByte(),
            CountA = r.GetByte(),
            CountB = r.GetByte(),
            Scale = r.GetFloat(),
            Yaw = r.GetFloat(),
            Flags = r.GetByte()
        };
        if (m.Has(FSource)) m.Source = GetV3(r);
        if (m.Has(FGround)) m.Ground = GetV3(r);
        if (m.Has(FFront)) m.Front = GetV3(r);
        if (m.Has(FDirection)) m.Direction = GetV3(r);
        m.TargetKind = r.GetByte();
        // Any other kind byte reads nothing more, so TargetNetId and TargetSlot stay zero.
        if (m.TargetKind == TargetEnemy)
            m.TargetNetId = r.GetUShort();
        else if (m.TargetKind == TargetPlayer)
            m.TargetSlot = r.GetByte();
        return m;
    }

    private static void PutV3(NetDataWriter w, Vector3 v)
    {
        w.Put(v.x);
        w.Put(v.y);
        w.Put(v.z);
    }

    private static Vector3 GetV3(NetDataReader r)
    {
        // C# evaluates arguments left to right, so x, y and z are read in the order PutV3 writes
        // them.
        return new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat());
    }
}
