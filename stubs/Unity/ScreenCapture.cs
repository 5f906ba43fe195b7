// Stand-in for UnityEngine.ScreenCapture (UnityEngine.ScreenCaptureModule): screenshots to a file;
// rendering does nothing here, so no file is written.
namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) { }
    }
}
