// What the H1 tests share: the game's per-frame character update, which the stand-in game lacks,
// and a way to put back what a test changed.
using System;
using UnityEngine;

namespace SoulstoneCoop.Tests
{
    internal static class H1Scene
    {
        /// <summary>The game's per-frame update of the player characters, for the match's scene.</summary>
        internal static void CharacterUpdates() => new GameObject("CharacterUpdates").AddComponent<CharacterUpdater>();

        /// <summary>Puts back what a test changed when disposed.</summary>
        internal sealed class Undo : IDisposable
        {
            private readonly Action _undo;
            public Undo(Action undo) { _undo = undo; }
            public void Dispose() => _undo();
        }

        private sealed class CharacterUpdater : MonoBehaviour
        {
            private void Update() => ECM2.Characters.PlayerCharacter.UpdateAll();
        }
    }
}
