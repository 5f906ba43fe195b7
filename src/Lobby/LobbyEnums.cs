/*
 * Byte-backed enums for lobby place and portal kind, with explicit values.
 */
namespace SoulstoneCoop.Lobby;

public enum LobbyPlace : byte
{
    Menu = 0,
    Loading = 1,
    InRun = 2,
    Transition = 3,
}

public enum PortalKind : byte
{
    Endless = 0,
    BossRush = 1,
    Restart = 2,
    Quest = 3,
}
