// Stand-in for HarmonyX's Harmony.CreateAndPatchAll(Type, string) (BepInEx ships HarmonyX; this build
// uses Lib.Harmony, which does the patching): a new Harmony instance applies the class's patches.
using System;

namespace HarmonyLib
{
    public static class HarmonyXCompat
    {
        extension(Harmony)
        {
            public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId = null)
            {
                var harmony = new Harmony(harmonyInstanceId ?? $"harmony-auto-{Guid.NewGuid()}");
                harmony.CreateClassProcessor(type).Patch();
                return harmony;
            }
        }
    }
}
