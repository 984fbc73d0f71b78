using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using Gear;
using GTFO.API;
using WelraDor.GTFO.Shared;
using Il2CppInterop.Runtime.Attributes;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// The toggle key switches Absurd Weapons on, snapshotting your gear and health, or off, putting them back.
/// While on, pressing the key of the weapon slot you already wield cycles that slot through the level's own
/// gear and our added weapons.
/// </summary>
/// <remarks>
/// Only the main, special, tool and melee slots cycle. Each weapon's clip and reserve ammo are remembered
/// per gear category, so a weapon you come back to keeps its rounds.
/// </remarks>
internal sealed class GearCycler : MonoBehaviour
{
    /// <summary>
    /// Read every frame, so a rebind applies on the next key press.
    /// </summary>
    private static ConfigEntry<KeyCode> toggleKey = null!;       // Absurd Weapons on/off, with a gear and health snapshot
    // The slot keys that cycle a slot when pressed while that slot is wielded.
    private static readonly (InputAction action, Player.InventorySlot slot)[] SlotKeys =
    {
        (InputAction.SelectMelee, Player.InventorySlot.GearMelee),
        (InputAction.SelectStandard, Player.InventorySlot.GearStandard),
        (InputAction.SelectSpecial, Player.InventorySlot.GearSpecial),
        (InputAction.SelectTool, Player.InventorySlot.GearClass),
    };

    /// <summary>
    /// The ammo a weapon was carrying: its clip when it is a bullet weapon, and the reserve for the main,
    /// special and tool slots.
    /// </summary>
    private sealed class SavedAmmo
    {
        /// <summary>
        /// Null when the carried item is not a bullet weapon, so no clip is set on return.
        /// </summary>
        public int? Clip;
        /// <summary>
        /// Null for the melee slot, which has no reserve; then no reserve is restored either.
        /// </summary>
        public AmmoType? AmmoType;
        public float Reserve;
    }

    // Per slot, the gear held when Absurd Weapons was switched on (or when the slot was first cycled).
    private readonly Dictionary<Player.InventorySlot, Gear.GearIDRange> starting = new();
    // Saved ammo, per gear category id.
    private readonly Dictionary<uint, SavedAmmo> ammo = new();

    /// <summary>
    /// The slot to wield once pending swaps finish; None means wield nothing.
    /// </summary>
    private Player.InventorySlot wieldSlot;
    /// <summary>
    /// Slot to the category id just equipped but not yet built and given its ammo.
    /// </summary>
    private readonly Dictionary<Player.InventorySlot, uint> pending = new();
    /// <summary>
    /// Shared by all pending slots, and every Equip pushes both forward, so the wait runs from the
    /// latest swap.
    /// </summary>
    private float pendingFrom, pendingGiveUpAt;
    private bool active;              // our weapons on, or off - off is the game's gear
    /// <summary>
    /// Null while off, or when the player had no Damage component at switch-on; then health is not
    /// restored.
    /// </summary>
    private float? startingHealth;

    // Our own network event, telling the team when someone switches Absurd Weapons on or off.
    private const string ToggleEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.AbsurdToggle.v2";

    /// <summary>
    /// Both ends must share this layout, so changing its fields needs a new event name.
    /// </summary>
    private readonly struct ToggleMessage
    {
        public readonly ulong Player;  // who, as a `WhoFired` lookup
        public readonly byte On;       // nonzero: on; zero: off - revert to the game's loadout

        /// <summary>
        /// Sent as a byte, 1 or 0, rather than a bool.
        /// </summary>
        public ToggleMessage(ulong player, bool on) { Player = player; On = (byte)(on ? 1 : 0); }
    }

    public GearCycler(IntPtr ptr) : base(ptr) { }

    internal static void Bind(ConfigFile config) =>
        toggleKey = config.Bind("Gear Cycling", "ToggleAbsurdWeaponsKey", KeyCode.End,
            "Switches Absurd Weapons on (and snapshots your current gear and health) or, pressed again, off - " +
            "putting every swapped slot and your health back to that snapshot. Off at the start of every level.");

    /// <summary>Registers the handler that shows a teammate's toggle.</summary>
    [HideFromIl2Cpp]
    internal static void Init() => Wire.Register<ToggleMessage>(ToggleEvent, (sender, message) =>
    {
        string who = PlayerName(Wire.Actor(message.Player, sender));
        string line = message.On != 0
            ? $"{who}: Absurd Weapons ON"
            : $"{who}: Absurd Weapons OFF - starting loadout and health restored";
        MessageHelper.Show(line, MessageType.EventLog, 5f);
        Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons: {line}");
    });

    /// <summary>Tells the team about the toggle.</summary>
    [HideFromIl2Cpp]
    private static void BroadcastToggle(PlayerAgent player, bool on)
    {
        try
        {
            // A failed send is only logged; the toggle still takes effect locally.
            NetworkAPI.InvokeEvent(ToggleEvent, new ToggleMessage(Wire.LookupOf(player), on), SNetwork.SNet_ChannelType.GameNonCritical);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons couldn't tell the team about the toggle: {e.Message}");
        }
    }

    /// <summary>A player's name, or "A teammate" when it can't be found.</summary>
    [HideFromIl2Cpp]
    private static string PlayerName(ulong lookup)
    {
        try
        {
            // Any failure in the lookup falls through to the generic name.
            if (SNetwork.SNet.TryGetPlayer(lookup, out SNetwork.SNet_Player sender) && sender != null &&
                !string.IsNullOrWhiteSpace(sender.NickName))
                return sender.NickName;
        }
        catch (Exception) { }
        return "A teammate";
    }

    private void Update()
    {
        try
        {
            // Outside a level everything resets: Absurd Weapons is off at the start of every level.
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel)
            {
                // Clearing the saved ammo means our weapons start full again in the next level.
                starting.Clear(); ammo.Clear(); pending.Clear(); wieldSlot = Player.InventorySlot.None;
                active = false;
                startingHealth = null;
                return;
            }
            // Runs before the focus check, so a swap started just before a menu opened still gets
            // its ammo and wield.
            if (pending.Count > 0)
                FinishPending();

            if (FocusStateManager.CurrentState != eFocusState.FPS)
                return;

            // Returning here stops the same frame from also cycling a slot.
            if (Input.GetKeyDown(toggleKey.Value)) { ToggleActive(); return; }
            // While off, the slot keys keep their normal behaviour.
            if (!active)
                return;

            // The key of the slot you already wield advances that slot to its next weapon.
            if (SlotKeyPressedAgain())
                Cycle(+1);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons gear cycling failed: {e}");
        }
    }

    /// <summary>Our weapons on/off: on snapshots your current gear and health; off puts them back.</summary>
    private void ToggleActive()
    {
        var player = PlayerManager.GetLocalPlayerAgent();
        if (player == null || !player.Alive)
            return;

        if (!active)
        {
            active = true;
            // Only slots holding gear are snapshotted; an empty slot is never restored.
            starting.Clear();
            foreach ((var _, Player.InventorySlot slot) in SlotKeys)
            {
                Gear.GearIDRange current = GearIn(slot);
                if (current != null)
                    starting[slot] = current;
            }
            startingHealth = player.Damage?.Health;
            Announce("Absurd Weapons: ON");
            BroadcastToggle(player, true);
            return;
        }

        // Must run before starting is cleared, since Restore walks that snapshot.
        Restore(player);
        active = false;
        starting.Clear();
        startingHealth = null;
        Announce("Absurd Weapons: OFF - starting loadout restored");
        BroadcastToggle(player, false);
    }

    /// <summary>Puts the starting loadout - gear and health - back.</summary>
    /// <remarks>
    /// A slot still mid-swap (pending) reverts too, and the slot you were wielding is wielded again once
    /// the swapped gear's ammo is set.
    /// </remarks>
    private void Restore(PlayerAgent player)
    {
        // Equip sets wieldSlot to each swapped slot; this value puts it back to the slot wielded
        // before the restore.
        Player.InventorySlot wasWielded = player.Inventory.WieldedSlot;
        foreach ((Player.InventorySlot slot, Gear.GearIDRange gear) in starting)
        {
            uint original = gear.GetCompID(Gear.eGearComponent.Category);
            // A pending category counts as held, because the backpack may still show the old gear.
            uint holding = pending.TryGetValue(slot, out uint p) ? p : CategoryIn(slot);
            if (holding != original)
            {
                if (!pending.ContainsKey(slot))
                    SaveAmmo(slot);  // a slot still mid-swap keeps its own ammo
                Equip(slot, gear);
            }
        }
        if (wasWielded != Player.InventorySlot.None)
            wieldSlot = wasWielded;
        // Health comes back only when a snapshot was taken at switch-on.
        if (startingHealth != null && player.Damage != null)
            player.Damage.SendSetHealth(startingHealth.Value);
    }

    /// <summary>Steps the slot you wield to the next (+1) or previous (-1) weapon - your gear's own, then ours.</summary>
    private void Cycle(int step)
    {
        var player = PlayerManager.GetLocalPlayerAgent();
        if (player == null || !player.Alive)
            return;

        Player.InventorySlot slot = player.Inventory.WieldedSlot;
        // Other slots, such as consumables, never cycle.
        if (slot is not (Player.InventorySlot.GearStandard or Player.InventorySlot.GearSpecial
            or Player.InventorySlot.GearClass or Player.InventorySlot.GearMelee))
        {
            Show("Hold a main, special, tool or melee weapon to cycle it");
            return;
        }

        // a slot cycled for the first time is snapshotted first
        var ours = new List<Gear.GearIDRange>();
        foreach (Gear.GearIDRange gear in GearManager.GetAllGearForSlot(slot))
            if (IsOurs(gear.GetCompID(Gear.eGearComponent.Category)))
                ours.Add(gear);
        // Checked before snapshotting, so a slot with none of our weapons is never recorded in
        // starting.
        if (ours.Count == 0)
        {
            Show("No GTFO.EZ.AbsurdWeapons weapons for this slot");
            return;
        }

        // Pending first, so quick repeated presses step from the last choice rather than from gear
        // not yet rebuilt.
        uint current = pending.TryGetValue(slot, out uint p) ? p : CategoryIn(slot);
        if (!starting.ContainsKey(slot))
        {
            Gear.GearIDRange inSlot = GearIn(slot);
            if (inSlot != null)
                starting[slot] = inSlot;
        }

        // For example, level gear plus three of ours gives four entries, and the level gear shows
        // as [1/4].
        var entries = new List<Gear.GearIDRange>();
        // the series passes through the level's own gear - unless it's ours
        if (starting.TryGetValue(slot, out Gear.GearIDRange original) && !IsOurs(original.GetCompID(Gear.eGearComponent.Category)))
            entries.Add(original);
        entries.AddRange(ours);

        // FindIndex gives -1 when the held category is not in the series. entries is never empty
        // here, since ours holds at least one.
        int index = Formulas.CycleIndex(entries.FindIndex(g => g.GetCompID(Gear.eGearComponent.Category) == current), step, entries.Count);
        Gear.GearIDRange chosen = entries[index];
        uint chosenId = chosen.GetCompID(Gear.eGearComponent.Category);

        // before the equip: the old weapon's ammo, or a shared backpack slot would read the new one's
        if (!pending.ContainsKey(slot))
            SaveAmmo(slot);
        Equip(slot, chosen);

        // Falls back to "weapon" when the category block or its name is missing; the index is
        // shown counting from 1.
        string name = GameData.GameDataBlockBase<GameData.GearCategoryDataBlock>.GetBlock(chosenId)?.PublicName?.UntranslatedText;
        Show($"{name ?? "weapon"}  [{index + 1}/{entries.Count}]");
    }

    /// <summary>True when one of the slot keys was pressed while wielding the slot it selects.</summary>
    private static bool SlotKeyPressedAgain()
    {
        // With no player this is None, which matches no entry, so the result is false.
        Player.InventorySlot wielded = PlayerManager.GetLocalPlayerAgent()?.Inventory?.WieldedSlot ?? Player.InventorySlot.None;
        foreach ((InputAction action, Player.InventorySlot slot) in SlotKeys)
            if (slot == wielded && InputMapper.GetButtonDownKeyMouse(action, eFocusState.FPS))
                return true;
        return false;
    }

    /// <summary>Equips `gear` into the local slot and wields `slot` once its ammo is set.</summary>
    private void Equip(Player.InventorySlot slot, Gear.GearIDRange gear)
    {
        PlayerBackpackManager.EquipLocalGear(gear);
        // A second swap into the same slot before the build finishes replaces the wanted category.
        pending[slot] = gear.GetCompID(Gear.eGearComponent.Category);
        wieldSlot = slot;
        // FinishPending checks nothing for 0.4 s and stops waiting 5 s after this swap.
        pendingFrom = Time.time + 0.4f;
        pendingGiveUpAt = Time.time + 5f;
    }

    /// <summary>Remembers the carried weapon's ammo, per gear category.</summary>
    private void SaveAmmo(Player.InventorySlot slot)
    {
        PlayerBackpack backpack = PlayerBackpackManager.LocalBackpack;
        // Nothing is saved for an empty slot, so that category later gets the new-weapon treatment
        // or keeps what the game gave.
        if (backpack == null || !backpack.TryGetBackpackItem(slot, out BackpackItem item) || item?.GearIDRange == null)
            return;

        var saved = new SavedAmmo();
        if (item.Instance?.TryCast<Gear.BulletWeapon>() is Gear.BulletWeapon weapon)
            saved.Clip = weapon.GetCurrentClip();
        if (slot is Player.InventorySlot.GearStandard or Player.InventorySlot.GearSpecial or Player.InventorySlot.GearClass)
        {
            // The reserve is read from the slot's ammo type but stored under the weapon's
            // category, so weapons sharing a slot keep separate reserves.
            var ammoType = PlayerAmmoStorage.GetAmmoTypeFromSlot(slot);
            saved.AmmoType = ammoType;
            saved.Reserve = backpack.AmmoStorage.GetAmmoInPack(ammoType);
        }
        // Overwrites any earlier save for the same category.
        ammo[item.GearIDRange.GetCompID(Gear.eGearComponent.Category)] = saved;
    }

    /// <summary>Once the swapped gear is built, sets its ammo and wields the slot.</summary>
    private void FinishPending()
    {
        if (Time.time < pendingFrom)
            return;
        PlayerBackpack backpack = PlayerBackpackManager.LocalBackpack;
        if (backpack == null)
            return;

        // Ready only when every pending slot is built, has an instance and holds the wanted
        // category.
        bool ready = true;
        foreach (var (slot, wanted) in pending)
        {
            if (!backpack.TryGetBackpackItem(slot, out BackpackItem item) || item == null || !item.IsLoaded || item.Instance == null)
            { ready = false; continue; }
            Gear.GearIDRange gearID = item.GearIDRange;
            if (gearID == null || gearID.GetCompID(Gear.eGearComponent.Category) != wanted)
                ready = false;
        }
        // wait for the gear to build, up to the give-up time
        if (!ready && Time.time < pendingGiveUpAt)
            return;
        if (!ready)
            Plugin.Logger.LogWarning("GTFO.EZ.AbsurdWeapons: swapped gear took too long to build; setting its ammo anyway.");

        PlayerAmmoStorage ammo = backpack.AmmoStorage;
        foreach (var (slot, wanted) in pending)
        {
            backpack.TryGetBackpackItem(slot, out BackpackItem item);
            // After the give-up, a slot still holding other gear is skipped and gets no ammo;
            // pending is cleared regardless, so it is not retried.
            if (item?.GearIDRange == null || item.GearIDRange.GetCompID(Gear.eGearComponent.Category) != wanted)
                continue;

            // a weapon carried before gets its saved ammo back; one of ours new to this level starts full
            Gear.BulletWeapon gun = item?.Instance?.TryCast<Gear.BulletWeapon>();
            bool hasAmmo = slot is Player.InventorySlot.GearStandard or Player.InventorySlot.GearSpecial or Player.InventorySlot.GearClass;
            // A saved state wins over the fill, and level gear with no save keeps the ammo the
            // game gave it.
            if (this.ammo.TryGetValue(wanted, out SavedAmmo savedAmmo))
            {
                if (savedAmmo.AmmoType is AmmoType type)
                    ammo.SetAmmo(type, savedAmmo.Reserve);
                if (savedAmmo.Clip is int savedClip && gun != null)
                    gun.SetCurrentClip(savedClip);
            }
            else if (IsOurs(wanted))
            {
                if (hasAmmo)
                {
                    InventorySlotAmmo held = ammo.GetInventorySlotAmmo(slot);
                    if (held != null)
                        ammo.SetAmmo(held.AmmoType, held.AmmoMaxCap);
                }
                if (gun != null)
                    gun.SetCurrentClip(gun.ClipSize);
            }
            // refresh the slot's ammo display with its current clip
            if (hasAmmo)
            {
                InventorySlotAmmo slotAmmo = ammo.GetInventorySlotAmmo(slot);
                ItemEquippable toUpdate = item?.Instance?.TryCast<ItemEquippable>();
                if (slotAmmo != null && toUpdate != null)
                    ammo.UpdateSlotAmmoUI(slotAmmo, toUpdate.GetCurrentClip());
            }
        }
        ammo.UpdateAllAmmoUI();
        // Set once after all slots, so one sync carries every change.
        ammo.NeedsSync = true;        // sync to the other clients
        pending.Clear();

        // Wielding waits until after the ammo is set.
        if (wieldSlot != Player.InventorySlot.None)
            PlayerManager.GetLocalPlayerAgent()?.Sync?.WantsToWieldSlot(wieldSlot, false);
        wieldSlot = Player.InventorySlot.None;
    }

    private static Gear.GearIDRange GearIn(Player.InventorySlot slot)
    {
        PlayerBackpack backpack = PlayerBackpackManager.LocalBackpack;
        return backpack != null && backpack.TryGetBackpackItem(slot, out var item) ? item?.GearIDRange : null;
    }

    /// <summary>
    /// 0 when the slot is empty or there is no backpack.
    /// </summary>
    private static uint CategoryIn(Player.InventorySlot slot) => GearIn(slot)?.GetCompID(Gear.eGearComponent.Category) ?? 0;

    private static bool IsOurs(uint categoryId) => DataBlocks.AddedCategories.Contains(categoryId);

    internal static void Show(string message)
    {
        // Logged instead when the message can't be shown on screen.
        if (!MessageHelper.Show(message, MessageType.Center, 3f))
            Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons: {message}");
    }

    /// <summary>On-screen, in the event log - and in the log.</summary>
    private static void Announce(string message)
    {
        Show(message);
        MessageHelper.Show(message, MessageType.EventLog, 5f);
        Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons: {message}");
    }
}
