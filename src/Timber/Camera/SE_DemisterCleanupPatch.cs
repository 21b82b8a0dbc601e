/*
 * Before a demister removes its effects, this passes its ball instance to
 * SE_DemisterCameraPatch.CleanupBall.
 */
using HarmonyLib;

namespace Timber.Camera;

[HarmonyPatch(typeof(SE_Demister), nameof(SE_Demister.RemoveEffects))]
public static class SE_DemisterCleanupPatch
{
    [HarmonyPrefix]
    public static void RemoveEffects_Prefix(SE_Demister __instance)
    {
        SE_DemisterCameraPatch.CleanupBall(__instance.m_ballInstance);
    }
}
