using GameData;
using HarmonyLib;

namespace GTFO.EZ.Patches
{
    /// <summary>
    /// At the game's data start-up: keeps the vanilla level values once, then applies the level tweaks
    /// from the values in force. A reapply (the host's values arrived, or were dropped) puts the vanilla
    /// values back first, so tweaks never stack.
    /// </summary>
    [HarmonyPatch(typeof(GameDataInit), nameof(GameDataInit.Initialize))]
    internal static class GameDataInit_Initialize_Patch
    {
        private static LevelBlockSnapshot _snapshot;

        internal static bool LevelSnapshotTaken => _snapshot != null;

        /// <summary>LevelSettings.EffectiveSignature() as of the last apply.</summary>
        internal static ulong AppliedLevelSignature;

        [HarmonyPostfix]
        private static void Postfix()
        {
            _snapshot ??= LevelBlockSnapshot.Capture();
            LevelTweaks.Apply();
            AppliedLevelSignature = LevelSettings.EffectiveSignature();
        }

        internal static void ReapplyLevelTweaks(string why)
        {
            if (_snapshot == null) return;
            _snapshot.Restore();
            LevelTweaks.Apply();
            AppliedLevelSignature = LevelSettings.EffectiveSignature();
            Plugin.Logger.LogInfo($"Level settings: level tweaks applied again from {why}.");
            // AbsurdItems' kits were built on these tables after the tweaks at start-up: its postfix, found by owner, runs again.
            Harmony.GetPatchInfo(AccessTools.Method(typeof(GameDataInit), nameof(GameDataInit.Initialize)))?.Postfixes
                .FirstOrDefault(p => p.owner == "WelraDor.GTFO.EZ.AbsurdItems" && p.PatchMethod.DeclaringType?.Name == "ConsumablesAreKits")
                ?.PatchMethod.Invoke(null, null);
            // It rewrote the same loot tables after the tweaks at start-up, so it runs again too.
            GameDataInit_EmptyDisabledLoot_Patch.Postfix();
        }
    }
}
