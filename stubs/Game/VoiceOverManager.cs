// Stand-in for the game's VoiceOverManager (Assembly-CSharp): the heroes' voice lines; only the
// members the plug-in uses.
public static class VoiceOverManager
{
    public static void PlayLevelUpEnd(CharactersType characterId, Entity entity) { }
}
