/*
 * Adds a Hand Grenade consumable by cloning the Glowstick's item data block when game data
 * initialises, giving it the id 1203, a name and a pickup count. The other Harmony patches spot
 * the item by that persistentID and take the glowstick's behaviour over at each stage. A wielded
 * grenade's throw object is reskinned and its throw sound can be replaced, throws are made
 * stronger, and grenades lying in the level are reskinned. A thrown instance has its glow switched
 * off, is reskinned and gets a HandGrenadeFuse, and its collisions only play a limited bounce
 * sound. A separate patch raises the local player's consumable ammo cap to MaxCarried while the
 * grenade is in that slot. The static added flag tells a re-run of initialisation apart from
 * another mod holding the same id.
 */
using System;
using BepInEx.Configuration;
using GameData;
using HarmonyLib;
using LevelGeneration;
using Localization;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdItems;

// A grenade: the Glowstick's item and prefab, cloned under its own ItemID, thrown harder and reskinned into a
// frag grenade, armed with a fuse once it is thrown.
[HarmonyPatch]
internal static class HandGrenade
{
    /// <summary>
    /// Every check that a block, item or instance is the grenade compares against this id, and
    /// ConsumablesAreKits uses it for the loot mix.
    /// </summary>
    internal const uint ItemId = 1203;

    internal static ConfigEntry<float> FuseSeconds = null!;
    internal static ConfigEntry<float> BlastRadius = null!;
    internal static ConfigEntry<float> BlastDamage = null!;
    internal static ConfigEntry<float> BlastEdgeFraction = null!;
    internal static ConfigEntry<float> BlastStagger = null!;
    internal static ConfigEntry<int> PickupCount = null!;
    internal static ConfigEntry<int> MaxCarried = null!;
    internal static ConfigEntry<float> ThrowForceMultiplier = null!;
    internal static ConfigEntry<bool> Enabled = null!;

    // Set once the item is added.
    private static bool added;

    // The reskinned grenade, named so a second Reskin on the same object reuses it instead of stacking a second one on.
    private const string ModelName = "GTFO.EZ.AbsurdItems Hand Grenade Model";

    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("Hand Grenade", "Hand Grenade Enabled", true, "Adds the Hand Grenade (the glowstick's item, cloned) at all. It only spawns as loot through [Loot] Loot Mix Enabled, which adds it to the kit loot (Consumables Are Kits). Takes effect on restart.");
        FuseSeconds = NonNegative.Bind(config, "Hand Grenade", "FuseSeconds", 3f, "Seconds from the throw until it explodes.");
        BlastRadius = NonNegative.Bind(config, "Hand Grenade", "BlastRadius", 6f, "Metres the blast reaches.");
        BlastDamage = NonNegative.Bind(config, "Hand Grenade", "BlastDamage", 60f, "Damage at the blast's center, before damage boosts (Aggressive artifacts, a Stim Pack).");
        BlastEdgeFraction = NonNegative.Bind(config, "Hand Grenade", "BlastEdgeFraction", 0.25f, "Share of damage left at the blast's edge.");
        BlastStagger = NonNegative.Bind(config, "Hand Grenade", "BlastStagger", 6f, "Blast stagger multiplier.");
        MaxCarried = AtLeastOne.Bind(config, "Hand Grenade", "MaxCarried", 6, "The most Hand Grenades you can carry.");
        PickupCount = AtLeastOne.Bind(config, "Hand Grenade", "PickupCount", 1, "How many Hand Grenades one loot pickup holds. Takes effect on restart.");
        ThrowForceMultiplier = NonNegative.Bind(config, "Hand Grenade", "ThrowForceMultiplier", 2f, "Multiplies the glowstick's own wind-up throw strength, so it lobs much farther.");
    }

    /// <summary>
    /// A block matches only when its persistentID is the grenade's id, which rules out the
    /// glowstick source even though it shares the grenade's prefabs.
    /// </summary>
    internal static bool IsOurs(ItemDataBlock? block) => block != null && block.persistentID == ItemId;

    internal static void Uncap(InventorySlotAmmo? ammo)
    {
        // A configured value below 1 is raised to 1, so the cap never drops to zero.
        int max = Mathf.Max(1, MaxCarried.Value);
        // Returns early when the cap already equals max, which makes repeated calls harmless, and
        // when the local consumable slot holds some other item, so other consumables keep their
        // caps.
        if (ammo == null || ammo.BulletsMaxCap == max || !InLocalConsumableSlot())
        {
            return;
        }

        // The cap is held as total ammo, so it is the per-item cost times max, with a tiny floor
        // on the cost so that a zero cost can't produce a zero cap. For example, a cost of 0.2 and
        // a MaxCarried of 6 give an AmmoMaxCap of 1.2 and a BulletsMaxCap of 6.
        ammo.AmmoMaxCap = Mathf.Max(0.0001f, ammo.CostOfBullet) * max;
        ammo.BulletsMaxCap = max;
    }

    private static bool InLocalConsumableSlot()
    {
        var backpack = PlayerBackpackManager.LocalBackpack;
        if (backpack != null && backpack.TryGetBackpackItem(InventorySlot.Consumable, out var item) && item != null)
        {
            // The item's own ItemID is checked first, and the instance's data block is checked as
            // a fallback, so a match on either one is enough.
            return item.ItemID == ItemId || IsOurs(item.Instance?.ItemDataBlock);
        }
        return false;
    }

    // Raises the local consumable magazine's cap to MaxCarried whenever its ammo type is set up.
    [HarmonyPatch(typeof(PlayerAmmoStorage), nameof(PlayerAmmoStorage.SetupAmmoType))]
    [HarmonyPostfix]
    private static void AfterSetupAmmoType(PlayerAmmoStorage __instance, AmmoType type)
    {
        try
        {
            var local = PlayerBackpackManager.LocalBackpack?.AmmoStorage;
            // Comparing native pointers limits the cap to the local player's own storage, because
            // SetupAmmoType also runs for other players' storage.
            if (type == AmmoType.ClassConsumable && local != null && local.Pointer == __instance.Pointer)
            {
                Uncap(__instance.ConsumableAmmo);
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems couldn't set the Hand Grenade cap: {e.Message}");
        }
    }

    [HarmonyPatch(typeof(GameDataInit), nameof(GameDataInit.Initialize))]
    [HarmonyPostfix]
    [HarmonyAfter("WelraDor.GTFO.EZ")]
    private static void AddItem()
    {
        try
        {
            if (!Enabled.Value)
            {
                Plugin.Logger.LogInfo("GTFO.EZ.AbsurdItems: Hand Grenade disabled in the config - not adding it.");
                return;
            }

            // GameDataInit can run again - the block is only added once, and only complained about if it
            // wasn't ours.
            if (GameDataBlockBase<ItemDataBlock>.HasBlock(ItemId))
            {
                // If added is still false when the id is already taken, another data block owns
                // it. If added is true, this is a re-run and the grenade from the first run is
                // kept.
                if (!added)
                {
                    Plugin.Logger.LogError($"GTFO.EZ.AbsurdItems: item id {ItemId} is already taken by another mod's datablock - not adding the Hand Grenade.");
                }
                return;
            }

            // If no glowstick is found, the grenade is never added, and the loot mix's HasBlock
            // check will then leave it out of the loot.
            ItemDataBlock? source = FindGlowstick();
            if (source == null)
            {
                Plugin.Logger.LogError("GTFO.EZ.AbsurdItems: couldn't find the glowstick's item datablock - not adding the Hand Grenade.");
                return;
            }

            // The clone keeps the glowstick's slot, prefabs and other settings, and only the
            // fields set below are changed.
            var block = DataBlocks.Clone(source);
            block.persistentID = ItemId;
            block.name = "HandGrenade";
            // Plain text, not a numeric Localization id.
            block.publicName = Formulas.DisplayName("Hand Grenade");
            block.LocalizedName = new LocalizedText { Id = 0, UntranslatedText = Formulas.DisplayName("Hand Grenade") };
            block.terminalItemLongName = new LocalizedText { Id = 0, UntranslatedText = "Hand Grenade" };
            block.terminalItemShortName = "HAND_GRENADE";
            // Setting the minimum and the maximum to the same value makes every pickup hold
            // exactly PickupCount grenades.
            block.ConsumableAmmoMin = PickupCount.Value;
            block.ConsumableAmmoMax = PickupCount.Value;
            GameDataBlockBase<ItemDataBlock>.AddBlock(block, -1);
            // This is set only after AddBlock returns, so a failed add leaves it false.
            added = true;

            Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdItems added the Hand Grenade (consumable; item id {ItemId}, cloned from '{source.name}' {source.persistentID}; sync id {block.syncID} vs source {source.syncID}).");
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdItems failed to add the Hand Grenade: {e}");
        }
    }

    private static ItemDataBlock? FindGlowstick()
    {
        ItemDataBlock? best = null;
        int bestScore = -1;
        foreach (var block in GameDataBlockBase<ItemDataBlock>.GetAllBlocks())
        {
            // Our own id is skipped so that the clone can never be chosen as its own source, and
            // only items that fit the consumable slot are considered.
            if (block == null || block.persistentID == ItemId || block.inventorySlot != InventorySlot.Consumable)
            {
                continue;
            }

            // The block's name or any of its prefabs marks it as a glowstick.
            bool isGlowstick = Contains(block.name, "glowstick");
            var prefabs = block.InstancePrefabs;
            if (prefabs != null)
            {
                for (int i = 0; i < prefabs.Count; i++)
                {
                    if (Contains(prefabs[i], "glowstick"))
                    {
                        isGlowstick = true;
                    }
                }
            }
            if (!isGlowstick)
            {
                continue;
            }

            // Blocks whose names contain christmas, halloween or yellow score 0, so these variants
            // are used only when no other glowstick exists. Because the comparison below is
            // strict, the first block seen wins among blocks with the same score.
            int score = Contains(block.name, "christmas") || Contains(block.name, "halloween") || Contains(block.name, "yellow") ? 0 : 1;
            if (score > bestScore)
            {
                best = block;
                bestScore = score;
            }
        }
        return best;
    }

    private static bool Contains(string? text, string part) => text != null && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

    // The throw's wind-up strength, scaled in place.
    [HarmonyPatch(typeof(ThrowingWeapon), nameof(ThrowingWeapon.Throw))]
    [HarmonyPrefix]
    private static void BeforeThrow(ThrowingWeapon __instance, ref float strength)
    {
        // The multiplier applies only to the grenade. For example, a factor of 2 doubles the
        // wind-up strength, and 0 makes the throw strength zero.
        if (IsOurs(((Item)__instance).ItemDataBlock))
        {
            strength *= ThrowForceMultiplier.Value;
        }
    }

    // --- Reskin ------------------------------------------------------------------------------------

    // A held grenade: the thrown copy gets the reskin, and the throw sound is swapped if one is configured.
    [HarmonyPatch(typeof(ThrowingWeapon), nameof(ThrowingWeapon.OnWield))]
    [HarmonyPostfix]
    private static void AfterWield(ThrowingWeapon __instance)
    {
        try
        {
            if (!IsOurs(((Item)__instance).ItemDataBlock))
            {
                return;
            }

            // m_movingThrowObj is the object that gets thrown, so it is reskinned in advance and
            // already looks like a grenade when it leaves the hand.
            var ball = __instance.m_movingThrowObj;
            if (ball != null)
            {
                Reskin(ball.gameObject);
            }

            // A blank or whitespace setting keeps the glowstick's own throw sound, and a set value
            // is trimmed before use.
            if (!string.IsNullOrWhiteSpace(Sounds.HandGrenadeThrow.Value))
            {
                __instance.m_throwSoundEvent = Sounds.HandGrenadeThrow.Value.Trim();
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems couldn't reskin the held Hand Grenade: {e.Message}");
        }
    }

    // Directly on the ground (an ItemInLevel - dropped items, loot) gets the same reskin.
    [HarmonyPatch(typeof(ItemInLevel), nameof(ItemInLevel.Setup))]
    [HarmonyPostfix]
    private static void AfterPickupSetup(ItemInLevel __instance, ItemDataBlock data)
    {
        try
        {
            // The data argument identifies the item, so every other pickup is left untouched.
            if (!IsOurs(data))
            {
                return;
            }

            Reskin(__instance.gameObject);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems couldn't reskin a dropped Hand Grenade: {e.Message}");
        }
    }

    [HarmonyPatch(typeof(GlowstickInstance), nameof(GlowstickInstance.OnCollisionEnter))]
    [HarmonyPrefix]
    private static bool BeforeCollision(GlowstickInstance __instance)
    {
        try
        {
            // Other glowstick instances return true and so still run the game's own collision
            // handler.
            if (!IsOurs(((Item)__instance).ItemDataBlock))
            {
                return true;
            }

            // One clink per bounce - OnCollisionEnter runs per collider it touches. Limited per instance.
            Sounds.PlayLimited($"hand-grenade:{__instance.Pointer}", 0.15f, Sounds.HandGrenadeBounce.Value, __instance.transform.position, true);
            // Returning false skips the glowstick's OnCollisionEnter for the grenade entirely.
            return false;
        }
        catch (Exception)
        {
            // If the sound fails, the original handler runs rather than the collision being
            // swallowed.
            return true;
        }
    }

    // The thrown instance: its own glow and light stay off, it gets the reskin and the fuse, once.
    [HarmonyPatch(typeof(GlowstickInstance), nameof(GlowstickInstance.Setup))]
    [HarmonyPostfix]
    private static void AfterInstanceSetup(GlowstickInstance __instance, ItemDataBlock data)
    {
        try
        {
            // An existing fuse marks an instance that has already been armed, so running Setup
            // again neither reskins nor arms it a second time.
            if (!IsOurs(data) || __instance.GetComponent<HandGrenadeFuse>() != null)
            {
                return;
            }

            ((Behaviour)__instance).enabled = false;
            // The light is switched off separately, as disabling the GlowstickInstance component
            // does not disable its Light.
            if (__instance.m_light != null)
            {
                ((Behaviour)__instance.m_light).enabled = false;
            }

            Reskin(__instance.gameObject);
            // The fuse is added last, after the glow is switched off and the model is in place.
            __instance.gameObject.AddComponent<HandGrenadeFuse>();
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdItems couldn't arm a Hand Grenade: {e}");
        }
    }

    // Hides the glowstick's own renderers and lights and adds the grenade model as a child on the same layer.
    internal static void Reskin(GameObject go)
    {
        // A child with the model's name means this object was already reskinned, so nothing is
        // hidden again and no second model is added.
        if (go.transform.Find(ModelName) != null)
        {
            return;
        }

        // Passing true also catches inactive children, which keeps glowstick parts hidden even if
        // they are turned on later.
        foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = false;
        }
        foreach (var light in go.GetComponentsInChildren<Light>(true))
        {
            light.enabled = false;
        }
        foreach (var fl in go.GetComponentsInChildren<EffectLight>(true))
        {
            fl.enabled = false;
        }
        GameObject model = new GameObject(ModelName);
        // Passing false for worldPositionStays makes the model's zero local transform place it at
        // the object's own origin, rotation and scale.
        model.transform.SetParent(go.transform, false);
        GrenadeModel.Build(model.transform);
        // Every part of the model is put on the object's layer, because cameras and physics filter
        // by layer, and a newly created GameObject starts on the default layer.
        foreach (var t in model.GetComponentsInChildren<Transform>(true))
        {
            t.gameObject.layer = go.layer;
        }
    }
}
