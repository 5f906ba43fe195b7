// Stand-in for HarmonyX's Harmony.CreateAndPatchAll(Type, string) (BepInEx ships HarmonyX; this build
// uses Lib.Harmony, which does the patching): a new Harmony instance applies the class's patches. As in
// HarmonyX, each complete [HarmonyPatch(type, name)] of a method is a target of its own, patched once;
// Lib.Harmony merges them into one, so the targets it leaves out are patched here.
using System;
using System.Linq;
using System.Reflection;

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
                foreach (var method in AccessTools.GetDeclaredMethods(type))
                {
                    var targets = method.GetCustomAttributes<HarmonyPatch>().Select(a => a.info)
                        .Where(t => t.declaringType != null && t.methodName != null).ToList();
                    if (targets.Count < 2) continue;
                    var patch = new HarmonyMethod(method);
                    foreach (var t in targets)
                    {
                        var original = AccessTools.Method(t.declaringType, t.methodName, t.argumentTypes);
                        var info = Harmony.GetPatchInfo(original);
                        if (info != null && info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers)
                            .Any(p => p.PatchMethod == method)) continue;
                        harmony.Patch(original,
                            Is<HarmonyPrefix>(method, "Prefix") ? patch : null,
                            Is<HarmonyPostfix>(method, "Postfix") ? patch : null,
                            Is<HarmonyTranspiler>(method, "Transpiler") ? patch : null,
                            Is<HarmonyFinalizer>(method, "Finalizer") ? patch : null);
                    }
                }
                return harmony;
            }
        }

        // The kind of a patch method: its attribute, or else its name.
        private static bool Is<T>(MethodInfo method, string name) where T : Attribute =>
            method.IsDefined(typeof(T)) || method.Name == name;
    }
}
