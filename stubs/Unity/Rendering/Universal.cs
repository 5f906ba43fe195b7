// Stand-in for the Universal Render Pipeline package (UnityEngine.Rendering.Universal): the plug-in
// imports the namespace but uses none of its types; the camera's pipeline data stands for it.
using System;

namespace UnityEngine.Rendering.Universal
{
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public UniversalAdditionalCameraData() { }
        public UniversalAdditionalCameraData(IntPtr pointer) : base(pointer) { }

        public bool renderShadows { get; set; } = true;
        public bool renderPostProcessing { get; set; }
    }
}
