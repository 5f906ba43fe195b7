/*
 * Shared static state holding the local player's entity.
 */
namespace SoulstoneCoop;

public static class GameState
{
    public static Entity? LocalPlayerEntity;
}
