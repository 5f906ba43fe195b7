using HarmonyLib;
using UnityEngine;
using UnityEngine.Video;

namespace SoulstoneCoop
{
    // O jogo abre tocando um vídeo, no Bootstrap.Setup: o estado 1 prepara o VideoPlayer e espera
    // isPrepared, o estado 4 toca e espera que isPlaying acabe. Se a preparação não vier em 10 s,
    // ou o vídeo não acabar em 30, dá-se o vídeo por pronto e terminado e o jogo segue.
    internal static class CoopBootWatch
    {
        const float PrepareLimit = 10f;
        const float PlayLimit = 30f;

        static int _state = -2;
        static float _since;
        static bool _skip;
        static bool _done;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Bootstrap._Setup_d__19), nameof(Bootstrap._Setup_d__19.MoveNext))]
        static void Step(Bootstrap._Setup_d__19 __instance)
        {
            if (_done)
            {
                return;
            }
            try
            {
                int state = __instance.__1__state;
                if (state != _state)
                {
                    _state = state;
                    _since = Time.realtimeSinceStartup;
                    return;
                }
                float waited = Time.realtimeSinceStartup - _since;
                if (_skip)
                {
                    return;
                }
                if ((state == 1 && waited > PrepareLimit) || (state == 4 && waited > PlayLimit))
                {
                    _skip = true;
                    Plugin.Log.LogWarning($"[Boot] the opening video held the game {waited:0} s (step {state}): skipped, the game goes on.");
                }
            }
            catch { }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Bootstrap._Setup_d__19), nameof(Bootstrap._Setup_d__19.MoveNext))]
        static void StepDone(bool __result)
        {
            if (!__result)
            {
                _done = true;
            }
        }

        // Enquanto se salta e a abertura não terminou, o vídeo dá-se por preparado e parado.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(VideoPlayer), nameof(VideoPlayer.isPrepared), MethodType.Getter)]
        static void Prepared(ref bool __result)
        {
            if (_skip && !_done)
            {
                __result = true;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(VideoPlayer), nameof(VideoPlayer.isPlaying), MethodType.Getter)]
        static void Playing(ref bool __result)
        {
            if (_skip && !_done)
            {
                __result = false;
            }
        }
    }
}
