// CoopBootWatch: an opening video that holds the boot too long is taken as prepared and done. The
// watch ends with the boot's coroutine, so only one boot can be watched in a test process.
using UnityEngine;
using UnityEngine.Video;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopBootWatchTests
    {
        [Fact]
        public void AVideoThatNeverGetsPreparedIsSkippedAfterTenSeconds()
        {
            Host.MainMenu();
            var go = new GameObject("Bootstrap");
            var boot = go.AddComponent<Bootstrap>();
            boot.VideoPlayer = go.AddComponent<VideoPlayer>();
            var setup = (Bootstrap._Setup_d__19)boot.Setup();
            setup.__1__state = 1;                   // the step that prepares the video
            boot.StartCoroutine(setup);

            Host.Seconds(9f);
            Assert.Equal(1, setup.__1__state);
            Assert.False(boot.VideoPlayer.isPrepared);

            Host.Seconds(2f);
            Assert.True(Host.Logged("[Boot] the opening video held the game 10 s (step 1): skipped"));
            Assert.Equal(-1, setup.__1__state);     // the boot went on
            Assert.False(boot.VideoPlayer.isPrepared);   // once the boot is done, the video is its own again
            Object.Destroy(go);
        }
    }
}
