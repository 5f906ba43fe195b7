namespace SoulstoneCoop.Skills;

/// <summary>
/// RemoteCaster slots that belong to no player.
/// </summary>
public static class SkillCasters
{
    /// <summary>
    /// The God-Entity's stand-in caster, on which GodCasts replays the host's meteors. It is the
    /// first slot after the player slots 0-7, so no player's caster ever takes it.
    /// </summary>
    public const byte MeteorSlot = 8;
}
