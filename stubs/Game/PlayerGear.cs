// Stand-in for the game's player parts the weapons use: position, wield sync, the first-person item holder,
// locomotion, health sync, ammo reads and the local gear the loadout equips.
using System.Runtime.CompilerServices;
using Agents;
using Gear;
using UnityEngine;

public enum FPItemStateName { Idle, Wield, PutAway, PutDown, Aim, Sprint }

namespace Player
{
    /// <summary>The wield the player asks for: the slot's item is wielded, and the holder shows it.</summary>
    public partial class PlayerSync
    {

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WantsToWieldSlot(InventorySlot slot, bool broadcastOnly = false)
        {
            if (!PlayerBackpackManager.TryGetBackpack(_owner.Owner, out var backpack) || !backpack!.TryGetBackpackItem(slot, out var item)) return;
            _owner.Inventory.Wield(slot, item!.Instance);
            item.Instance?.OnWield();
        }
    }

    public partial class InventorySlotAmmo
    {
        public bool IsFull => AmmoInPack >= AmmoMaxCap;
    }

    public partial class BackpackItem
    {
        public GearIDRange? GearIDRange { get; set; }
        public bool IsLoaded => Instance != null;
    }

    public partial class PlayerAmmoStorage
    {
        public float GetAmmoInPack(AmmoType ammoType) => _ammo.TryGetValue(ammoType, out var a) ? a.AmmoInPack : 0f;
        public void UpdateSlotAmmoUI(InventorySlotAmmo ammo, int clip = 0) => UIRefreshes++;
    }

    public static class PlayerGear
    {
        /// <summary>The parts of a new player the weapons use, and the first gear row of each weapon slot the data holds.</summary>
        public static void Setup(PlayerAgent agent, PlayerBackpack backpack)
        {
            foreach (var slot in new[] { InventorySlot.GearStandard, InventorySlot.GearSpecial, InventorySlot.GearClass, InventorySlot.GearMelee })
            {
                var gear = GameData.PlayerOfflineGearDataBlock.GetAllBlocks().Select(b => new GearIDRange(b.GearJSON)).FirstOrDefault(g => g.Slot == slot);
                if (gear == null) continue;
                if (backpack.TryGetBackpackItem(slot, out var old) && old?.Instance != null) Object.Destroy(old.Instance.gameObject);
                backpack.Slots[slot] = new BackpackItem { GearIDRange = gear, Instance = GearManager.MakeItem(gear, agent) };
            }
        }
    }

    public static partial class PlayerBackpackManager
    {
        /// <summary>Puts the gear into the local backpack's slot for it, and makes its item.</summary>
        public static void EquipLocalGear(GearIDRange gear)
        {
            var local = PlayerManager.GetLocalPlayerAgent();
            if (local == null || LocalBackpack is not { } backpack) return;
            var slot = gear.Slot;
            if (backpack.TryGetBackpackItem(slot, out var old) && old?.Instance != null) Object.Destroy(old.Instance.gameObject);
            backpack.Slots[slot] = new BackpackItem { GearIDRange = gear, Instance = GearManager.MakeItem(gear, local) };
        }
    }
}

public partial class FPSCamera
{
    public Camera? m_itemCamera { get; set; }
}
