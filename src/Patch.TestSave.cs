using System;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;

namespace SoulstoneCoop
{
    /// <summary>
    /// TEST ISOLATION (only active while a test argument is set and the real save is not requested):
    /// Init() redirects the provider's persistent path to a dedicated folder per test profile,
    /// so tests never touch the real saves. If that folder holds no profiles yet, it is
    /// seeded from a pristine template on first use. Everything else stays the game's doing.
    /// </summary>
    [HarmonyPatch(typeof(StandalonePlayerDataProvider), nameof(StandalonePlayerDataProvider.Init))]
    public static class TestSave
    {
        internal static bool UseRealSave;
        internal static string Folder;

        private static string TestFolder()
        {
            if (Plugin.TestArg == null || UseRealSave) return null;
            string profiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "soulstone-uitest");
            string folder = Path.Combine(profiles, "saves", Plugin.TestArg);
            // Only the first call creates and seeds the folder; Folder caches the result, so later
            // calls skip the copy.
            if (Folder == null)
            {
                Directory.CreateDirectory(folder);
                string template = Path.Combine(profiles, "save-template");
                // Seeding happens only when no playerProfile-* file exists, so saves left by
                // earlier test runs survive.
                if (Directory.GetFiles(folder, "playerProfile-*").Length == 0 && Directory.Exists(template))
                {
                    foreach (var src in Directory.GetFiles(template))
                        File.Copy(src, Path.Combine(folder, Path.GetFileName(src)), true);
                    Plugin.StaticLog.LogInfo($"[SoulstoneCoop][test] Test save {folder} seeded from {template}.");
                }
                Folder = folder;
            }
            return folder;
        }

        /// <summary>
        /// Redirecting both before and after Init keeps the test folder in place even if Init
        /// assigns PersistentDataPath itself.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(StandalonePlayerDataProvider __instance) => Redirect(__instance);

        [HarmonyPostfix]
        public static void Postfix(StandalonePlayerDataProvider __instance) => Redirect(__instance);

        private static void Redirect(StandalonePlayerDataProvider p)
        {
            // On failure the error is logged and Init proceeds with the path it already has.
            try
            {
                var folder = TestFolder();
                // Skipping an unchanged path keeps the second call from logging again.
                if (folder == null || p.PersistentDataPath == folder) return;
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop][test] Save folder {p.PersistentDataPath ?? "-"} -> {folder}");
                p.PersistentDataPath = folder;
            }
            catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop][test] Save redirect failed: {e}"); }
        }

        internal static string Info(string[] args)
        {
            var provider = PlayerDataUtil.Default?.Provider;
            // TryCast yields null for any other provider type, which is reported as "other
            // provider".
            var p = (provider as Il2CppObjectBase)?.TryCast<StandalonePlayerDataProvider>();
            return $"provider={(p != null ? p.PersistentDataPath : (provider != null ? "other provider" : "none"))} test={Folder ?? "-"} real={UnityEngine.Application.persistentDataPath}";
        }
    }
}
