// CoopCamera: the shared camera frames every player after the game's camera update and zooms out as
// they spread, at most MaxZoomOut; at that zoom ClipMove keeps a hero inside the frame.
using ECM2.Characters;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopCameraTests
    {
        private static readonly Vector3 GamePose = new Vector3(0f, 15f, -12f);

        [Fact]
        public void TheSharedCameraFramesTheGroupAndZoomsOutAsTheySpread()
        {
            Leash(() =>
            {
                Host.Match(2);
                Host.Player(2).transform.position = new Vector3(40f, 0f, 0f);
                var cam = Host.GameUpdates();

                Host.Seconds(3f);

                // The middle of the two at x 20; the view 20% past P2 needs about 1.27 times the game's distance.
                Assert.Equal(20f, cam.transform.position.x, 2);
                Assert.InRange(CoopCamera.Zoom, 1.25f, 1.29f);
                Assert.Equal(CoopCamera.Distance * CoopCamera.Zoom, Vector3.Distance(cam.transform.position, new Vector3(20f, 0f, 0f)), 2);
            });
        }

        [Fact]
        public void TheZoomStopsAtMaxZoomOut()
        {
            Leash(() =>
            {
                Host.Match(2);
                Host.Player(2).transform.position = new Vector3(150f, 0f, 0f);
                Host.GameUpdates();

                Host.Seconds(4f);

                Assert.InRange(CoopCamera.Zoom, 1.59f, 1.6f);
            });
        }

        [Fact]
        public void WithTheOptionOffTheGamesCameraStaysOnP1()
        {
            Leash(() =>
            {
                Host.Match(2);
                Host.Player(2).transform.position = new Vector3(40f, 0f, 0f);
                var cam = Host.GameUpdates();
                Host.Seconds(0.5f);
                bool was = Plugin.SharedCamera.Value;
                Plugin.SharedCamera.Value = false;
                try { Host.Seconds(0.5f); }
                finally { Plugin.SharedCamera.Value = was; }

                Assert.Equal(GamePose, cam.transform.position);
                Assert.False(CoopCamera.HasFrame);
                Assert.True(Host.Logged("[Camera] shared camera off."));
            });
        }

        [Fact]
        public void ClipMoveKeepsAHeroInsideTheFrameAtMaximumZoom()
        {
            Leash(() =>
            {
                Host.Match(2);
                var p2 = Host.Player(2);
                p2.transform.position = new Vector3(60f, 0f, 0f);
                Host.GameUpdates();
                var pc = p2.GetComponent<PlayerCharacter>();
                var stick = Host.Pads[1].leftStick;
                try
                {
                    // Out past the right edge: that part goes; forward along the edge stays.
                    stick.Set(new Vector2(1f, 1f).normalized);
                    Host.Frames(1);
                    Assert.Equal(0f, pc.MovementDirection.x, 3);
                    Assert.Equal(0.707f, pc.MovementDirection.z, 3);

                    // Back toward the group: untouched.
                    stick.Set(new Vector2(-1f, 0f));
                    Host.Frames(1);
                    Assert.Equal(new Vector3(-1f, 0f, 0f), pc.MovementDirection);
                }
                finally { stick.Set(Vector2.zero); }
            });
        }

        [Fact]
        public void WithASplitScreenStyleNobodyIsHeldInTheFrame()
        {
            Host.Match(2);
            var p2 = Host.Player(2);
            p2.transform.position = new Vector3(60f, 0f, 0f);
            Host.GameUpdates();
            var stick = Host.Pads[1].leftStick;
            try
            {
                stick.Set(new Vector2(1f, 0f));
                Host.Frames(1);
                Assert.Equal(new Vector3(1f, 0f, 0f), p2.GetComponent<PlayerCharacter>().MovementDirection);
            }
            finally { stick.Set(Vector2.zero); }
        }

        // The camera with 2 players set to the leash (split screen off) for the test.
        private static void Leash(System.Action test)
        {
            Host.Load();
            bool was = Plugin.SplitScreen.Value;
            Plugin.SplitScreen.Value = false;
            try { test(); }
            finally { Plugin.SplitScreen.Value = was; }
        }
    }
}
