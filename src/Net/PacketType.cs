using LiteNetLib.Utils;

namespace SoulstoneCoop.Net;

/// <summary>
/// The first byte of every game packet. PacketRouter dispatches on it, and the senders that write a
/// raw byte instead of a member write these same values. 40-45 are never used: on Steam channel 0
/// that range is the transport's own Hello..Pong.
/// </summary>
public enum PacketType : byte
{
    // --- players ---
    PlayerInput = 1,         // no handler: ignored
    PlayerState = 2,         // client -> host: own position
    PlayersState = 3,        // host -> clients: every position
    WorldSnapshot = 4,       // no handler: ignored
    Revive = 5,
    DashState = 6,
    PauseState = 7,
    PauseOverride = 8,
    LevelUpChoice = 9,       // no handler: ignored
    PartnerHealth = 10,
    ClientDamage = 11,       // client -> host: damage to puppets
    DamageToClient = 12,     // host -> client: hits on its stand-in
    ClientState = 13,        // client -> host: life, health, resistances
    SkillCast = 14,
    SkillChannelEnd = 15,
    LootDrop = 0x10,
    XpShare = 0x11,
    CoopLife = 18,
    RunEnd = 19,
    RunEndRequest = 20,
    EnemyCast = 21,

    // --- enemies ---
    EnemySpawn = 22,
    EnemyDespawn = 23,
    EnemyDied = 24,
    EnemySnapshot = 25,
    EnemyFlags = 26,
    GodCast = 27,
    ObjectiveSync = 28,
    HealOrb = 29,

    // --- lobby and run ---
    Hello = 30,
    LobbyState = 31,
    RunStart = 32,
    RunStartRefused = 33,
    ChestSpawn = 34,
    ChestState = 35,
    TaskStage = 36,

    SummonSpawn = 51,
    SummonDespawn = 52,
    SummonStates = 53,
    ProxyStatus = 71,
    PortalTransition = 90,   // also carries the host's restart (kind 2)
    PortalRequest = 91,

    // --- NetworkManager's own ---
    Relayed = 100,           // host -> client: origin slot, then the inner packet
    Welcome = 102,
    PlayerLeft = 103,

    SkillChannelAim = 123,
    GuestEffect = 124,
    StatueSync = 125,
    MasteryEvent = 127,
    CrusadeEvent = 128,
    PartyStatus = 129,
    EnemyChannelEnd = 130,
    XpGain = 0x83,
    XpMultiplier = 0x84,
    QuestReward = 133,
    QuestState = 134,
    QuestAction = 135,
    XpTotal = 0x88,
    BossVisual = 138,
}

/// <summary>
/// Writes a packet type as its one byte, the way the other senders write <c>(byte)PacketType.X</c>.
/// </summary>
public static class PacketTypeWriter
{
    public static void Put(this NetDataWriter writer, PacketType type) => writer.Put((byte)type);
}
