/*
 * Scales sprint speed, stamina costs and stamina regen once, right after the game's data
 * initialization finishes. Bind creates the four config entries during plugin load. The postfix
 * reads them later, fetches player data block 1 and edits its fields in place, so the game sees
 * the changed values from then on. Each switch and multiplier gates only its own group of fields.
 * Any exception is caught and logged so it doesn't escape from data loading.
 */
using BepInEx.Configuration;
using GameData;
using HarmonyLib;

namespace GTFO.EZ.AbsurdMoves
{
    // Run speed and stamina both live on PlayerDataBlock 1. Once the game data has been initialized, that block's
    // sprint speed is multiplied, every stamina action cost is divided and every stamina regen rate is multiplied by
    // the configured values. Only vanilla fields change - same game, faster movement.
    [HarmonyPatch(typeof(GameDataInit), nameof(GameDataInit.Initialize))]
    internal static class RunAndStamina
    {
        internal static ConfigEntry<bool> RunSpeedEnabled;
        internal static ConfigEntry<float> RunSpeedMultiplier;
        internal static ConfigEntry<bool> StaminaEnabled;
        internal static ConfigEntry<float> StaminaMultiplier;

        internal static void Bind(ConfigFile config)
        {
            RunSpeedEnabled = config.Bind("Run Speed", "Run Speed Enabled", true, "Turns the faster sprint on or off. Off: vanilla sprint speed. Takes effect on restart.");
            RunSpeedMultiplier = config.Bind("Run Speed", "Max Run Speed Multiplier", 1.25f, "Multiplies top sprint speed. 1.25 = 25% faster. Stacks with GTFO.EZ's Run Speed Multiplier if both are installed. Takes effect on restart.");
            StaminaEnabled = config.Bind("Stamina", "Stamina Enabled", true, "Turns the extra stamina on or off. Off: vanilla stamina. Takes effect on restart.");
            StaminaMultiplier = config.Bind("Stamina", "Stamina Multiplier", 1.5f, "How much further stamina goes: every action's stamina cost (sprinting, jumping, walking, crouching, strafing) is divided by this and stamina regen is multiplied by it. 1.5 = half as much again. Takes effect on restart.");
        }

        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                var block = GameDataBlockBase<PlayerDataBlock>.GetBlock(1u); // datablock 1
                if (block == null)
                {
                    Plugin.Logger.LogWarning("PlayerDataBlock (id 1) not found; run speed and stamina left at vanilla.");
                    return;
                }

                // A multiplier of zero or below is skipped, so speed is never zeroed or reversed;
                // at 1.25 a run speed of 4 becomes 5.
                if (RunSpeedEnabled.Value && RunSpeedMultiplier.Value > 0.0f)
                    block.runMoveSpeed *= RunSpeedMultiplier.Value;

                float staminaMult = StaminaMultiplier.Value;
                // The same positive check also keeps Cheaper from dividing by zero. At 1.5, a cost
                // of 3 becomes 2 and a regen rate of 2 becomes 3.
                if (StaminaEnabled.Value && staminaMult > 0.0f)
                {
                    block.StaminaJumpCost = Cheaper(block.StaminaJumpCost, staminaMult);
                    block.StaminaSneakCost = Cheaper(block.StaminaSneakCost, staminaMult);
                    block.StaminaWalkCost = Cheaper(block.StaminaWalkCost, staminaMult);
                    block.StaminaRunCost = Cheaper(block.StaminaRunCost, staminaMult);
                    block.StaminaCrouchEnterCost = Cheaper(block.StaminaCrouchEnterCost, staminaMult);
                    block.StaminaQuickStrafeCost = Cheaper(block.StaminaQuickStrafeCost, staminaMult);
                    block.StaminaRegenRestingInCombat *= staminaMult;
                    block.StaminaRegenNotRestingInCombat *= staminaMult;
                    block.StaminaRegenRestingOutOfCombat *= staminaMult;
                    block.StaminaRegenNotRestingOutOfCombat *= staminaMult;
                }
            }
            catch (System.Exception e)
            {
                // Fields changed before an exception keep their new values, and the rest stay
                // vanilla.
                Plugin.Logger.LogError($"{Plugin.NAME} couldn't apply run speed / stamina: {e}");
            }
        }

        /// <summary>
        /// Divides both the in-combat and out-of-combat base cost of one action and returns the
        /// result, which the caller writes back to the block.
        /// </summary>
        private static PlayerStamina.ActionCost Cheaper(PlayerStamina.ActionCost cost, float mult)
        {
            cost.baseStaminaCostInCombat /= mult;
            cost.baseStaminaCostOutOfCombat /= mult;
            return cost;
        }
    }
}
