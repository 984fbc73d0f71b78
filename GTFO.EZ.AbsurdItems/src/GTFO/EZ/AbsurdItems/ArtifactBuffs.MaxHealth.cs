using GameData;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdItems;

// Bold's max-health bonus, on the local player only.
internal static partial class ArtifactBuffs
{
    /// <summary>
    /// Sets the local player's max health to its starting max plus BoldMaxHealthPercent of it per Bold artifact
    /// counted, healing what it gains. A new damage component (the player set up again) starts from its own max.
    /// </summary>
    internal static void ApplyMaxHealth()
    {
        var player = PlayerManager.GetLocalPlayerAgent();
        var damage = player?.Damage;
        if (damage == null)
            return;

        // The player set up again: its max is the game's again, with nothing of ours on it.
        if (_healthOwner != damage.Pointer)
        {
            _healthOwner = damage.Pointer;
            _baseMaxHealth = damage.HealthMax;
            _bonusApplied = 0f;
        }

        float bonus = _baseMaxHealth * BoldMaxHealthPercent.Value / 100f * Count(player, ArtifactCategory.Uncommon);
        float gain = bonus - _bonusApplied;
        if (gain == 0f)
            return;

        damage.HealthMax += gain;
        // The gain is healed too; a loss only takes health down to the new max.
        damage.Health = gain > 0f ? Mathf.Min(damage.HealthMax, damage.Health + gain) : Mathf.Min(damage.HealthMax, damage.Health);
        _bonusApplied = bonus;
        Plugin.Logger.LogInfo($"Artifact buffs: max health {damage.HealthMax:0.#} ({(bonus >= 0f ? "+" : "")}{bonus:0.#} from Bold).");
    }
}
