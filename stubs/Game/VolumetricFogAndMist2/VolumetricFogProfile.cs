// Stand-in for VolumetricFogProfile of the game's fog asset (Assembly-CSharp, namespace
// VolumetricFogAndMist2): the settings of a fog volume, only the members the plug-in uses.
using System;
using UnityEngine;

namespace VolumetricFogAndMist2
{
    public class VolumetricFogProfile : ScriptableObject
    {
        public VolumetricFogProfile() { }
        public VolumetricFogProfile(IntPtr pointer) : base(pointer) { }

        public float density;
        public float distance;
        public float distanceFallOff;
        public float maxDistance;
        public float maxDistanceFallOff;
        public float distantFogStartDistance;
    }
}
