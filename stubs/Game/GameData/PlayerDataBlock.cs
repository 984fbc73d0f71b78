// Stand-in for the game's PlayerDataBlock and PlayerStamina's action costs: the player's run speed and stamina values.
namespace GameData
{
    public class PlayerDataBlock : GameDataBlockBase<PlayerDataBlock>
    {
        private static PlayerStamina.ActionCost Cost(float inCombat) => new() { baseStaminaCostInCombat = inCombat, baseStaminaCostOutOfCombat = inCombat / 2f };

        public float runMoveSpeed { get; set; } = 6f;
        public PlayerStamina.ActionCost StaminaJumpCost { get; set; } = Cost(0.15f);
        public PlayerStamina.ActionCost StaminaSneakCost { get; set; } = Cost(0.02f);
        public PlayerStamina.ActionCost StaminaWalkCost { get; set; } = Cost(0.03f);
        public PlayerStamina.ActionCost StaminaRunCost { get; set; } = Cost(0.12f);
        public PlayerStamina.ActionCost StaminaCrouchEnterCost { get; set; } = Cost(0.06f);
        public PlayerStamina.ActionCost StaminaQuickStrafeCost { get; set; } = Cost(0.09f);
        public float StaminaRegenRestingInCombat { get; set; } = 0.3f;
        public float StaminaRegenNotRestingInCombat { get; set; } = 0.15f;
        public float StaminaRegenRestingOutOfCombat { get; set; } = 0.6f;
        public float StaminaRegenNotRestingOutOfCombat { get; set; } = 0.3f;
    }
}

public class PlayerStamina
{
    public struct ActionCost
    {
        public float baseStaminaCostInCombat { get; set; }
        public float baseStaminaCostOutOfCombat { get; set; }
    }
}
