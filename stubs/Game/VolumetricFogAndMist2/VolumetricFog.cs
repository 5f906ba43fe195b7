// Stand-in for VolumetricFog of the game's fog asset (Assembly-CSharp, namespace
// VolumetricFogAndMist2): a fog volume, only the members the plug-in uses. Enabled volumes are
// listed in volumetricFogs; rendering does nothing.
using System;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace VolumetricFogAndMist2
{
    public class VolumetricFog : MonoBehaviour
    {
        public VolumetricFog() { }
        public VolumetricFog(IntPtr pointer) : base(pointer) { }

        public static List<VolumetricFog> volumetricFogs = new List<VolumetricFog>();

        public VolumetricFogProfile profile;
        public bool profileIsInstanced;
        public bool enableFade;
        public float fadeDistance;

        public void UpdateMaterialProperties() { }

        private void OnEnable() { if (!volumetricFogs.Contains(this)) volumetricFogs.Add(this); }
        private void OnDisable() => volumetricFogs.Remove(this);
    }
}
