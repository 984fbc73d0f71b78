using HarmonyLib;
using Player;

namespace WelraDor.GTFO.Shared;

[HarmonyPatch(typeof(Dam_PlayerDamageLocal))]
internal static class InfiniteToggles_Patches
{
    /// <summary>
    /// Tick runs after each Dam_PlayerDamageLocal.Update. A class of its own, because Harmony takes
    /// no single-target patch beside the TargetMethods below.
    /// </summary>
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.Update))]
    private static class UpdatePatch
    {
        [HarmonyPostfix]
        private static void AfterUpdate()
        {
            InfiniteToggles.Tick();
        }
    }

    // The 15 damage kinds BeforeDamage guards; Lib.Harmony patches only the last of stacked
    // [HarmonyPatch] names, so they are listed here.
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (var name in new[]
        {
            nameof(Dam_PlayerDamageLocal.ReceiveBulletDamage), nameof(Dam_PlayerDamageLocal.ReceiveExplosionDamage),
            nameof(Dam_PlayerDamageLocal.ReceiveMeleeDamage), nameof(Dam_PlayerDamageLocal.ReceivePushDamage),
            nameof(Dam_PlayerDamageLocal.ReceiveFireDamage), nameof(Dam_PlayerDamageLocal.ReceiveTentacleAttackDamage),
            nameof(Dam_PlayerDamageLocal.ReceiveTentacleTrapGrabDamage), nameof(Dam_PlayerDamageLocal.ReceiveParasiteTrapDamage),
            nameof(Dam_PlayerDamageLocal.ReceiveTentacleTankGrabDamage), nameof(Dam_PlayerDamageLocal.ReceiveShooterProjectileDamage),
            nameof(Dam_PlayerDamageLocal.ReceiveParasiteDamage), nameof(Dam_PlayerDamageLocal.ReceiveStickyDamage),
            nameof(Dam_PlayerDamageLocal.ReceiveFallDamage), nameof(Dam_PlayerDamageLocal.ReceiveNoAirDamage),
            nameof(Dam_PlayerDamageLocal.ReceiveSetDead),
        })
            yield return AccessTools.Method(typeof(Dam_PlayerDamageLocal), name);
    }

    [HarmonyPrefix]
    private static bool BeforeDamage(Dam_PlayerDamageLocal __instance)
    {
        // A Harmony prefix returning false skips the original method. The hit, including
        // ReceiveSetDead, then never lands.
        return InfiniteToggles.AllowDamage(__instance);
    }
}
