using System;
using GameData;
using UnityEngine;

namespace GTFO.EZ.AbsurdItems;

/// <summary>
/// While in a level, hands the local player's consumable ammo to <see cref="HandGrenade.Uncap"/> every frame.
/// </summary>
internal sealed class HandGrenadeSupply : MonoBehaviour
{
    public HandGrenadeSupply(IntPtr ptr) : base(ptr)
    {
    }

    private void Update()
    {
        try
        {
            // Outside a level there is no backpack to uncap, so nothing runs.
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel)
                return;

            HandGrenade.Uncap(Player.PlayerBackpackManager.LocalBackpack?.AmmoStorage?.ConsumableAmmo);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdItems Hand Grenade cap failed: {ex.Message}");
        }
    }
}
