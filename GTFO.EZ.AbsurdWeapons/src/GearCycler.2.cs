using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using GameData;
using Gear;
using WelraDor.GTFO.Shared;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

// Built-in weapon cycling: the toggle key (Home by default) switches the mode on and
// snapshots the gear in every slot plus the player's health. While it is on, pressing a
// slot's select key with that slot already wielded swaps to the next weapon of the slot -
// the starting weapon first, then the module's own versions - and snapshots each one's
// ammo, so switching away and back keeps what was loaded. Equipping goes through the
// backpack, like grabbing gear. Pressing the toggle key again puts every swapped slot
// and the health back to the snapshot. Only active in a level; leaving it resets all.
internal sealed class GearCycler : MonoBehaviour {
    private static ConfigEntry<KeyCode> toggleKey = null;

    // slot select key plus the inventory slot it wields
    private static readonly (InputAction Search, InventorySlot Slot)[] SlotKeys = new (InputAction, InventorySlot)[] {
        (InputAction.SelectMelee, InventorySlot.GearMelee),
        (InputAction.SelectStandard, InventorySlot.GearStandard),
        (InputAction.SelectSpecial, InventorySlot.GearSpecial),
        (InputAction.SelectTool, InventorySlot.GearClass)
    };

    private sealed class SavedAmmo {
        public int? Clip;
        public AmmoType? AmmoType;
        public float Reserve;
    }

    private InventorySlot wieldSlot;
    private float pendingFrom;
    private float pendingGiveUpAt;
    private readonly Dictionary<InventorySlot, GearIDRange> starting = new();
    private bool active;
    private float? startingHealth;
    private readonly Dictionary<uint, SavedAmmo> ammo = new(); // by gear category id
    private readonly Dictionary<InventorySlot, uint> pending = new(); // equipped categories awaiting ammo application

    public GearCycler(IntPtr ptr) : base(ptr) {
    }

    internal static void Bind(ConfigFile config) {
        toggleKey = config.Bind(
            "Gear Cycling", "ToggleAbsurdWeaponsKey", KeyCode.Home,
            "Switches Absurd Weapons on (and snapshots your current gear and health) or, pressed" +
            " again, off - putting every swapped slot and your health back to that snapshot." +
            " Off at the start of every level.");
    }

    private void Update() {
        try {
            // Outside a level, everything resets, so the mode always starts off in a new level.
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel) {
                starting.Clear();
                ammo.Clear();
                pending.Clear();
                wieldSlot = InventorySlot.None;
                active = false;
                startingHealth = null;
                return;
            }

            // This runs before the focus check so a swap still finishes its ammo while a menu or
            // map is open.
            if (pending.Count > 0) {
                FinishPending();
            }

            if (FocusStateManager.CurrentState != eFocusState.FPS) {
                return;
            }

            // The toggle returns at once, so the same frame can't also cycle.
            if (Input.GetKeyDown(toggleKey.Value)) {
                ToggleActive();
                return;
            }

            if (!active) {
                return;
            }

            if (SlotKeyPressedAgain()) {
                Cycle(1);
            }
        }
        catch (Exception ex) {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons gear cycling failed: {ex}");
        }
    }

    // a slot key while one of its weapons is wielded means "next one of those"
    private static bool SlotKeyPressedAgain() {
        // Only a press for the slot already wielded counts; the first press just wields the slot
        // as usual.
        InventorySlot wielded = PlayerManager.GetLocalPlayerAgent()?.Inventory?.WieldedSlot ?? InventorySlot.None;
        foreach ((InputAction search, InventorySlot slot) in SlotKeys) {
            if (slot == wielded && InputMapper.GetButtonDownKeyMouse(search, eFocusState.FPS)) {
                return true;
            }
        }

        return false;
    }

    private void ToggleActive() {
        PlayerAgent player = PlayerManager.GetLocalPlayerAgent();
        if (player == null || !player.Alive) {
            return;
        }

        if (!active) {
            active = true;
            starting.Clear();
            // snapshot whatever each slot holds right now
            foreach ((_, InventorySlot slot) in SlotKeys) {
                if (GearIn(slot) is { } gear) {
                    starting[slot] = gear;
                }
            }

            startingHealth = player.Damage?.Health;
            Announce("Absurd Weapons: ON");
        }
        else {
            Restore(player);
            active = false;
            starting.Clear();
            startingHealth = null;
            Announce("Absurd Weapons: OFF - starting loadout restored");
        }
    }

    // every slot that no longer holds its snapshot gets it back, and health is reset
    private void Restore(PlayerAgent player) {
        InventorySlot wielded = player.Inventory.WieldedSlot;
        foreach ((InventorySlot slot, GearIDRange gear) in starting) {
            // While a swap is pending the backpack may still hold the old item, so the equipped
            // category counts instead.
            uint wearing = pending.TryGetValue(slot, out uint pendingCategory) ? pendingCategory : CategoryIn(slot);
            if (wearing != gear.GetCompID(eGearComponent.Category)) {
                // With a swap pending, the earlier weapon's ammo was already saved, and the
                // backpack may still hold it.
                if (!pending.ContainsKey(slot)) {
                    SaveAmmo(slot);
                }

                Equip(slot, gear);
            }
        }

        // The slot held when restoring is wielded again once the gear has built.
        if (wielded != InventorySlot.None) {
            wieldSlot = wielded;
        }

        if (startingHealth.HasValue && player.Damage != null) {
            player.Damage.SendSetHealth(startingHealth.Value);
        }
    }

    private void Cycle(int step) {
        PlayerAgent player = PlayerManager.GetLocalPlayerAgent();
        if (player == null || !player.Alive) {
            return;
        }

        InventorySlot slot = player.Inventory.WieldedSlot;
        if (slot is not InventorySlot.GearStandard and not InventorySlot.GearSpecial and not InventorySlot.GearClass
            and not InventorySlot.GearMelee) {
            Show("Hold a main, special, tool or melee weapon to cycle it");
            return;
        }

        List<GearIDRange> weapons = [];
        foreach (GearIDRange gear in GearManager.GetAllGearForSlot(slot)) {
            if (IsOurs(gear.GetCompID(eGearComponent.Category))) {
                weapons.Add(gear);
            }
        }

        if (weapons.Count == 0) {
            Show("No GTFO.EZ.AbsurdWeapons weapons for this slot");
            return;
        }

        uint current = pending.TryGetValue(slot, out uint pendingCategory) ? pendingCategory : CategoryIn(slot);

        // the slot's starting weapon heads the cycle, unless it is one of the module's own
        if (!starting.ContainsKey(slot) && GearIn(slot) is { } inSlot) {
            starting[slot] = inSlot;
        }

        List<GearIDRange> cycle = [];
        if (starting.TryGetValue(slot, out GearIDRange baseline) && !IsOurs(baseline.GetCompID(eGearComponent.Category))) {
            cycle.Add(baseline);
        }

        cycle.AddRange(weapons);

        // FindIndex gives -1 when the current category is in neither the baseline nor the module's
        // list.
        int index = Formulas.CycleIndex(cycle.FindIndex(g => g.GetCompID(eGearComponent.Category) == current), step, cycle.Count);
        GearIDRange next = cycle[index];

        uint nextCategory = next.GetCompID(eGearComponent.Category);
        if (!pending.ContainsKey(slot)) {
            // park the loaded clip and reserve under the previous category before swapping
            // away (once per pending swap; extra presses must not overwrite the saved state)
            SaveAmmo(slot);
        }

        Equip(slot, next);

        string weaponName = GameDataBlockBase<GearCategoryDataBlock>.GetBlock(nextCategory)?.PublicName?.UntranslatedText;
        Show($"{weaponName ?? "weapon"}  [{index + 1}/{cycle.Count}]");
    }

    private void Equip(InventorySlot slot, GearIDRange gear) {
        PlayerBackpackManager.EquipLocalGear(gear);
        // Only the latest category per slot is kept, so repeated presses replace the earlier swap.
        pending[slot] = gear.GetCompID(eGearComponent.Category);
        wieldSlot = slot;
        // Ammo is applied no sooner than 0.4 s later, and waiting for the build ends after 5 s.
        // Every Equip restarts both timers.
        pendingFrom = Time.time + 0.4f;
        pendingGiveUpAt = Time.time + 5f;
    }

    private void SaveAmmo(InventorySlot slot) {
        PlayerBackpack backpack = PlayerBackpackManager.LocalBackpack;
        if (backpack == null || !backpack.TryGetBackpackItem(slot, out BackpackItem item) || item?.GearIDRange == null) {
            return;
        }

        SavedAmmo saved = new();
        BulletWeapon bw = item.Instance?.TryCast<BulletWeapon>();
        if (bw != null) {
            saved.Clip = bw.GetCurrentClip();
        }

        // Only these slots draw on reserve ammo; melee keeps just a clip, and only if it is a
        // BulletWeapon.
        if (slot == InventorySlot.GearStandard || slot == InventorySlot.GearSpecial || slot == InventorySlot.GearClass) {
            AmmoType type = PlayerAmmoStorage.GetAmmoTypeFromSlot(slot);
            saved.AmmoType = type;
            saved.Reserve = backpack.AmmoStorage.GetAmmoInPack(type);
        }

        ammo[item.GearIDRange.GetCompID(eGearComponent.Category)] = saved;
    }

    // the backpack item is replaced asynchronously once the new gear has built, so the
    // ammo can only be applied once the new instance shows up in the backpack
    private void FinishPending() {
        if (Time.time < pendingFrom) {
            return;
        }

        PlayerBackpack backpack = PlayerBackpackManager.LocalBackpack;
        if (backpack == null) {
            return;
        }

        bool built = true;
        foreach ((InventorySlot slot, uint category) in pending) {
            // A slot counts as built only once it is loaded, has an instance and carries the
            // category that was equipped.
            if (backpack.TryGetBackpackItem(slot, out BackpackItem item)
                && item is { IsLoaded: true, Instance: not null }
                && item.GearIDRange?.GetCompID(eGearComponent.Category) == category) {
                continue;
            }

            built = false;
        }

        if (!built && Time.time < pendingGiveUpAt) {
            return;
        }

        if (!built) {
            Plugin.Logger.LogWarning("GTFO.EZ.AbsurdWeapons: swapped gear took too long to build; setting its ammo anyway.");
        }

        PlayerAmmoStorage storage = backpack.AmmoStorage;
        foreach ((InventorySlot slot, uint category) in pending) {
            backpack.TryGetBackpackItem(slot, out BackpackItem item);
            // An empty slot is not skipped; the null-aware calls below just do nothing for it.
            if (item?.GearIDRange != null && item.GearIDRange.GetCompID(eGearComponent.Category) != category) {
                continue; // the slot holds other gear by now
            }

            BulletWeapon bw = item?.Instance?.TryCast<BulletWeapon>();
            bool isAmmoSlot = slot == InventorySlot.GearStandard || slot == InventorySlot.GearSpecial || slot == InventorySlot.GearClass;

            // Saved ammo comes first. Module weapons with nothing saved start full, and vanilla
            // weapons with nothing saved keep the game's values.
            if (ammo.TryGetValue(category, out SavedAmmo saved)) {
                if (saved.AmmoType != null) {
                    storage.SetAmmo(saved.AmmoType.Value, saved.Reserve);
                }
                if (saved.Clip != null && bw != null) {
                    bw.SetCurrentClip(saved.Clip.Value);
                }
            }
            else if (IsOurs(category)) {
                // fresh copies of our own weapons start fully loaded
                if (isAmmoSlot) {
                    InventorySlotAmmo slotAmmo = storage.GetInventorySlotAmmo(slot);
                    if (slotAmmo != null) {
                        storage.SetAmmo(slotAmmo.AmmoType, slotAmmo.AmmoMaxCap);
                    }
                }

                if (bw != null) {
                    bw.SetCurrentClip(bw.ClipSize);
                }
            }

            if (isAmmoSlot) {
                // refresh the slot's ammo counter
                InventorySlotAmmo slotAmmo = storage.GetInventorySlotAmmo(slot);
                ItemEquippable equippable = item?.Instance?.TryCast<ItemEquippable>();
                if (slotAmmo != null && equippable != null) {
                    storage.UpdateSlotAmmoUI(slotAmmo, equippable.GetCurrentClip());
                }
            }
        }

        storage.UpdateAllAmmoUI();
        storage.NeedsSync = true;
        // Pending is cleared only after every slot has had its ammo applied.
        pending.Clear();

        if (wieldSlot != InventorySlot.None) {
            PlayerManager.GetLocalPlayerAgent()?.Sync?.WantsToWieldSlot(wieldSlot, false);
        }

        wieldSlot = InventorySlot.None;
    }

    private static GearIDRange GearIn(InventorySlot slot) {
        PlayerBackpack backpack = PlayerBackpackManager.LocalBackpack;
        if (backpack == null || !backpack.TryGetBackpackItem(slot, out BackpackItem item)) {
            return null;
        }

        return item?.GearIDRange;
    }

    /// <summary>
    /// Gives 0 when the slot is empty or there is no backpack.
    /// </summary>
    private static uint CategoryIn(InventorySlot slot) => GearIn(slot)?.GetCompID(eGearComponent.Category) ?? 0;

    private static bool IsOurs(uint categoryId) => DataBlocks.AddedCategories.Contains(categoryId);

    internal static void Show(string message) {
        // When the message can't be shown on screen, it goes to the log instead.
        if (!MessageHelper.Show(message, MessageType.Center, 3.0F)) {
            Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons: {message}");
        }
    }

    private static void Announce(string message) {
        Show(message);
        Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons: {message}");
    }
}
