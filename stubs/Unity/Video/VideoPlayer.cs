// Stand-in for UnityEngine.Video.VideoPlayer (UnityEngine.VideoModule): the states the player reports;
// no video is decoded.
using System;

namespace UnityEngine.Video
{
    public sealed class VideoPlayer : Behaviour
    {
        private bool _prepared, _playing;

        public VideoPlayer() { }
        public VideoPlayer(IntPtr pointer) : base(pointer) { }

        public bool isPrepared => _prepared;
        public bool isPlaying => _playing;
    }
}
