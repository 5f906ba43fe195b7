// Stand-in for the game's VoiceOverManager (Assembly-CSharp): the heroes' voice lines; only the
// members the plug-in uses.
public static class VoiceOverManager
{
    /// <summary>The hero voice and the entity of the line played last.</summary>
    public static CharactersType LastCharacterId;
    public static Entity LastEntity;

    public static void PlayLevelUpEnd(CharactersType characterId, Entity entity) { LastCharacterId = characterId; LastEntity = entity; }
}
