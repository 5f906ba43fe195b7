/*
 * Holds one player's lobby choices and writes or reads them as a LiteNetLib packet in a fixed
 * field order. Read marks the entry Known and accepts packets that end before the trailing
 * prestige value.
 */
using LiteNetLib;
using LiteNetLib.Utils;

namespace SoulstoneCoop.Lobby;

public sealed class PlayerInfo
{
    public bool Known;
    public string Name = "";
    public byte CharacterId;
    public string CharacterName = "";
    public string WeaponId = "";
    public string SkinId = "";
    public string WeaponSkinId = "";
    public string ModVersion = "";
    public short Prestige = -1;

    /// <summary>
    /// Ignores CharacterName, ModVersion and Known, so entries differing only in those count as
    /// equal.
    /// </summary>
    public bool SameAs(PlayerInfo o) =>
        Name == o.Name && CharacterId == o.CharacterId && WeaponId == o.WeaponId &&
        SkinId == o.SkinId && WeaponSkinId == o.WeaponSkinId && Prestige == o.Prestige;

    public void Write(NetDataWriter w)
    {
        w.Put(Name); w.Put(CharacterId); w.Put(CharacterName);
        w.Put(WeaponId); w.Put(SkinId); w.Put(WeaponSkinId); w.Put(ModVersion);
        // Prestige must stay last so Read can detect its absence from the remaining byte count.
        w.Put(Prestige);
    }

    public static PlayerInfo Read(NetDataReader r)
    {
        // Fields are read in exactly Write's order; reordering either side misaligns every later
        // field.
        var p = new PlayerInfo
        {
            Known = true,
            Name = r.GetString(),
            CharacterId = r.GetByte(),
            CharacterName = r.GetString(),
            WeaponId = r.GetString(),
            SkinId = r.GetString(),
            WeaponSkinId = r.GetString(),
            ModVersion = r.GetString()
        };
        if (r.AvailableBytes >= 2) p.Prestige = r.GetShort();   // older entry = -1
        return p;
    }
}
