using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Enemies;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Loot;
using SoulstoneCoop.Skills;
using SoulstoneCoop.Summons;
using SoulstoneCoop.Ui;

namespace SoulstoneCoop.Net;

/// <summary>
/// Dispatches a received packet. On the host a non-host packet is relayed (to the others)
/// before it is applied locally. Packets from the host are just applied.
/// </summary>
public static class PacketRouter
{
    /// <summary>Slot of the client whose packet is being dispatched (0 = host, set around Dispatch).</summary>
    public static byte From { get; private set; }

    /// <summary>
    /// Only these types are passed on to the other clients, with the delivery method given here.
    /// Null means the packet is applied on the host only and never forwarded.
    /// </summary>
    static DeliveryMethod? RelayMethod(PacketType type) => type switch
    {
        // Lobby + pause state + partner health and dash (small, must arrive).
        PacketType.Hello or PacketType.LobbyState => DeliveryMethod.ReliableOrdered,
        PacketType.PauseState or PacketType.PartnerHealth or PacketType.DashState => DeliveryMethod.ReliableOrdered,
        PacketType.SkillCast or PacketType.SkillChannelEnd => DeliveryMethod.ReliableOrdered,
        PacketType.SummonSpawn or PacketType.SummonDespawn => DeliveryMethod.ReliableOrdered,
        PacketType.SummonStates or PacketType.SkillChannelAim => DeliveryMethod.Sequenced,
        PacketType.PartyStatus => DeliveryMethod.ReliableOrdered,
        _ => null,            // enemy state etc. goes exactly where it is addressed
    };

    public static void Handle(NetDataReader reader, byte from)
    {
        // An empty packet has no type byte, so it is dropped before anything is counted.
        if (reader.AvailableBytes < 1) return;

        // Start and length are captured before any read, so the relay forwards the bytes unchanged
        // from the type byte on.
        int start = reader.Position;
        int span = reader.AvailableBytes;
        // Counted before any filtering, so packets dropped below still show up in the received
        // totals.
        NetworkManager.CountReceived(from, span);
        // Peeks the type without advancing the reader, because DispatchCore reads the type byte
        // itself.
        var type = (PacketType)reader.RawData[start];

        if (NetworkManager.Role == NetRole.Host)
        {
            // Only the host creates Relayed packets, so one arriving at the host is dropped
            // without being applied.
            if (type == PacketType.Relayed) return;          // a client sending a relayed packet is a bug

            // Forward the raw packet - no re-serialization cost.
            if (RelayMethod(type) is { } method && Players.OtherCount > 1)
                NetworkManager.Relay(from, reader.RawData, start, span, method);
        }
        else if (type == PacketType.Relayed)
        {
            // Relayed from another client. A client only ever receives relays addressed to it, and only from the host.
            if (span < 3) return;
            // After this and the origin read, the reader sits on the inner packet's type byte,
            // which is what Dispatch expects.
            reader.GetByte();                              // consume the Relayed tag
            byte origin = reader.GetByte();
            // Host packets arrive directly, never relayed, so origin 0 is dropped, as is an echo
            // of this machine's own slot or an invalid slot.
            if (origin == Players.MySlot || origin == 0 || !Players.IsValid(origin)) return;

            // Peeks the inner type without advancing the reader. The span check above guarantees
            // the byte exists.
            var inner = (PacketType)reader.RawData[reader.Position];
            // Lobby packets identify the sender themselves and are sometimes the first packet of a new client,
            // which we have not marked as joined yet. Everything else would be misattributed, so drop it.
            if (!Players.IsPresent(origin))
            {
                if (inner != PacketType.Hello && inner != PacketType.LobbyState) return;
                // The slot is marked joined before dispatch so the handler sees the player as
                // present.
                Players.MarkJoined(origin);
            }
            // The packet is attributed to the original sender, not to the host that forwarded it.
            Dispatch(reader, origin);
            return;
        }

        Dispatch(reader, from);
    }

    /// <summary>
    /// The previous sender is saved and restored, so a nested dispatch leaves the outer sender
    /// intact. The finally block restores it even when a handler throws.
    /// </summary>
    static void Dispatch(NetDataReader reader, byte from)
    {
        byte previous = From;
        From = from;
        try { DispatchCore(reader); }
        finally { From = previous; }
    }

    static void DispatchCore(NetDataReader reader)
    {
        // Consumes the type byte; every handler below starts reading at the payload.
        var type = (PacketType)reader.GetByte();

        switch (type)
        {
            // --- Lobby / session ---
            case PacketType.Welcome: NetworkManager.OnWelcome(reader); break;
            case PacketType.PlayerLeft: NetworkManager.OnPlayerLeft(reader); break;
            case PacketType.PlayersState: PlayerSync.OnPlayersStateReceived(reader); break;
            case PacketType.PauseOverride: PauseSync.OnPauseOverride(reader); break;

            case PacketType.PlayerState: PlayerSync.OnPlayerStateReceived(reader); break;

            // Death / revive / run end
            case PacketType.Revive: Life.CoopLife.OnRevive(reader); break;
            case PacketType.CoopLife: Life.CoopLife.OnLife(reader); break;
            case PacketType.RunEnd: Life.CoopLife.OnRunEnd(reader); break;
            case PacketType.RunEndRequest: Life.CoopLife.OnRunEndRequest(reader); break;

            // Enemies: spawn / despawn / death
            case PacketType.EnemySpawn: ClientPuppets.OnSpawn(reader); break;
            case PacketType.EnemyDespawn: ClientPuppets.OnDespawn(reader); break;
            case PacketType.EnemyDied: ClientPuppets.OnDied(reader); break;

            // Enemy casts, objectives, god casts, heal orbs
            case PacketType.EnemyCast: EnemyCasts.OnEnemyCast(reader); break;
            case PacketType.EnemyChannelEnd: EnemyCasts.OnEnemyChannelEnd(reader); break;
            case PacketType.ObjectiveSync: ObjectiveSync.OnObjectiveSync(reader); break;
            case PacketType.GodCast: GodCasts.OnGodCast(reader); break;
            case PacketType.HealOrb: Life.HealOrbs.OnHealOrb(reader); break;

            // Chests
            case PacketType.ChestSpawn: ChestSync.OnChestSpawn(reader); break;

            // Co-op party status
            case PacketType.PartyStatus: Life.PartyStatus.OnPacket(reader); break;

            // Crusade events
            case PacketType.CrusadeEvent: CrusadeSync.OnEvent(reader, From); break;
            // Mastery events
            case PacketType.MasteryEvent: MasterySync.OnMasteryEvent(reader); break;
            // Task stage markers
            case PacketType.TaskStage: ChestSync.OnTaskStage(reader); break;
            // Statues
            case PacketType.StatueSync: StatueSync.OnStatueSync(reader); break;
            // Quest rewards
            case PacketType.QuestReward: QuestSync.OnQuestReward(reader); break;
            // Boss visual state
            case PacketType.BossVisual: BossVisualSync.OnBossVisual(reader); break;
            // Enemy flags
            case PacketType.EnemyFlags: ClientPuppets.OnEnemyFlags(reader); break;
            case PacketType.XpTotal: LootSync.OnXpTotal(reader); break;
            case PacketType.QuestState: QuestSync.OnQuestState(reader); break;
            case PacketType.QuestAction: QuestSync.OnQuestAction(reader); break;
            case PacketType.GuestEffect: GuestEffects.OnGuestEffect(reader); break;
            // Channel aim.
            case PacketType.SkillChannelAim: CastSync.OnSkillChannelAim(reader); break;
            // Chest state.
            case PacketType.ChestState: ChestSync.OnChestState(reader); break;
            // Proxy status.
            case PacketType.ProxyStatus: ProxyStatusForward.OnProxyStatus(reader); break;

            // --- Host authoritative enemy state ---
            case PacketType.EnemySnapshot: ClientPuppets.OnSnapshot(reader, reader.RawDataSize); break;
            case PacketType.ClientDamage: HostEnemySync.OnClientDamage(reader); break;
            case PacketType.DamageToClient: ClientIncomingDamage.OnDamageToClient(reader); break;
            case PacketType.ClientState: RemoteProxy.OnClientState(reader); break;

            // --- Co-op skills ---
            case PacketType.SkillCast: CastSync.OnSkillCast(reader); break;
            case PacketType.SkillChannelEnd: CastSync.OnSkillChannelEnd(reader); break;

            // --- Loot, XP, level-up ---
            case PacketType.LootDrop: LootSync.OnLootDrop(reader); break;
            case PacketType.XpShare: LootSync.OnXpShare(reader); break;
            case PacketType.XpGain: LootSync.OnXpGain(reader); break;
            case PacketType.XpMultiplier: LootSync.OnXpMultiplier(reader); break;

            // --- Lobby / run start / portal ---
            case PacketType.Hello: CoopSession.OnHello(reader); break;
            case PacketType.LobbyState: CoopSession.OnLobbyState(reader); break;
            case PacketType.RunStart: RunSync.OnRunStart(reader); break;
            case PacketType.RunStartRefused: RunSync.OnRunStartRefused(reader); break;
            case PacketType.PortalTransition: PortalSync.OnPortalTransition(reader); break;
            case PacketType.PortalRequest: PortalSync.OnPortalRequest(reader); break;

            // Instant actions.
            case PacketType.DashState:
                PlayerSync.OnDashStateReceived(reader);
                break;
            case PacketType.SummonSpawn:
                SummonSync.OnSpawn(reader);
                break;
            case PacketType.SummonDespawn:
                SummonSync.OnDespawn(reader);
                break;
            case PacketType.SummonStates:
                SummonSync.OnStates(reader);
                break;
            case PacketType.PartnerHealth:
                Life.PartnerHealth.OnPacket(reader);
                break;

            // --- Pause ---
            case PacketType.PauseState: PauseSync.OnPauseStateReceived(reader); break;

            // Known packets with no handler are ignored.
            case PacketType.PlayerInput:
            case PacketType.WorldSnapshot:
            case PacketType.LevelUpChoice:
                break;

            // Unrecognised types are logged and the rest of the packet is left unread.
            default:
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop] Unknown packet type {type}");
                break;
        }
    }
}
