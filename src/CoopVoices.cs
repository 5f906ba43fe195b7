using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace SoulstoneCoop
{
    /// <summary>
    /// "Who is talking" for a match. When a voice line is played for a clone, the entity and hero
    /// handed to the game are swapped for the next speaker in the turn-taking.
    ///
    /// Players take turns in a shuffled round, and the order is re-shuffled whenever the round runs
    /// out. When the called-up player can't speak (knocked down) the turn passes; a match whose
    /// players are all out leaves the game its own speaker for that line.
    /// </summary>
    internal static class CoopVoices
    {
        private static readonly Random _rng = new();
        private static readonly List<int> _round = new();

        /// <summary>
        /// The next speaker in the turn-taking, or null to leave the call alone. Walks the round
        /// until it finds a player standing; a refilled round with no such player reports null.
        /// </summary>
        private static (Entity images, CharactersType hero)? NextSpeaker()
        {
            var players = GameManagerUtil.PlayerEntities;

            // Two passes cover a round left part-used from before: the first pass drains it, the
            // second refills once. If nobody is standing after the refill, null leaves the game's
            // own speaker.
            for (var pass = 0; pass < 2; pass++) // a refilled round gets one retry before giving up
            {
                // Refill with every player index, then Fisher–Yates shuffle. With 3 players the
                // round holds 0,1,2 in a random order.
                if (_round.Count == 0)
                {
                    for (var i = 0; i < players.Count; i++) _round.Add(i);
                    for (var i = _round.Count - 1; i > 0; i--)
                    {
                        // j is in 0..i inclusive, so every order is equally likely.
                        var j = _rng.Next(i + 1);
                        (_round[i], _round[j]) = (_round[j], _round[i]);
                    }
                }

                while (_round.Count > 0)
                {
                    var slot = _round[0];
                    // A turn is used up whether or not that player can speak, so a downed player
                    // loses their turn rather than holding up the round.
                    _round.RemoveAt(0);
                    // The team may have shrunk since the round was dealt, so a slot past the end
                    // is dropped.
                    if (slot < players.Count)
                    {
                        var player = players[slot];
                        if (CoopPlayers.IsStanding(player)) return (player, CoopPlayers.HeroPlayedBy(slot));
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A new match is a new round of turns.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.StartMatch))]
        private static void ResetForMatch() => _round.Clear();

        /// <summary>
        /// Every public static VoiceOverManager.Play* taking both a `characterId` and an `entity`:
        /// when the entity is a clone, the next speaker's entity and hero are handed over instead.
        /// </summary>
        [HarmonyPatch]
        internal static class PlayerLines
        {
            /// <summary>
            /// Matched by parameter name and type, so any Play* overload taking both a characterId
            /// and an entity is patched.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (var method in typeof(VoiceOverManager).GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    if (method.Name.StartsWith("Play"))
                    {
                        var parameters = method.GetParameters();
                        var names = false;
                        var entities = false;
                        foreach (var p in parameters)
                        {
                            if (p.Name == "characterId" && p.ParameterType == typeof(CharactersType)) names = true;
                            if (p.Name == "entity" && p.ParameterType == typeof(Entity)) entities = true;
                        }

                        if (names && entities) yield return method;
                    }
                }
            }

            private static void Prefix(MethodBase __originalMethod, object[] __args)
            {
                try
                {
                    // Outside co-op or outside a match, calls go through unchanged.
                    if (!CoopPlayers.CoopEnabled || !CoopInput.InMatch()) return;
                    var parameters = __originalMethod.GetParameters();
                    var idArg = -1;
                    var entityArg = -1;
                    // Positions are found again on each call because the patched overloads place
                    // the two parameters differently.
                    for (var i = 0; i < parameters.Length; i++)
                        if (parameters[i].Name == "characterId") idArg = i;
                        else if (parameters[i].Name == "entity") entityArg = i;
                    if (idArg < 0 || entityArg < 0) return;

                    var clone = __args[entityArg] as Entity;
                    // Only lines spoken for a player clone are reassigned; an entity with no slot,
                    // such as an enemy, keeps its own line.
                    if (clone == null || CoopPlayers.SlotOf(clone) < 0) return;

                    // A null result leaves both arguments as the game passed them.
                    if (NextSpeaker() is var (images, hero))
                    {
                        __args[entityArg] = images;
                        // Entity and hero are written together so the voice always matches the
                        // body chosen to speak.
                        __args[idArg] = hero;
                    }
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[Voice] " + ex.Message); }
            }
        }
    }
}
