// What the tests share: a way to put back what a test changed.
using System;

namespace SoulstoneCoop.Tests
{
    internal static class TestScene
    {
        /// <summary>Puts back what a test changed when disposed.</summary>
        internal sealed class Undo : IDisposable
        {
            private readonly Action _undo;
            public Undo(Action undo) { _undo = undo; }
            public void Dispose() => _undo();
        }
    }
}
