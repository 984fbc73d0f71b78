/*
 * Adds a Stim Pack by cloning the I2-LP's data block once game data has initialised. A flag set
 * around the syringe's apply coroutine limits the change to our item: only then is AddHealth's
 * amount replaced by a share of the unraised max health and passed to Overheal, and the damage
 * boost timer starts. Prefixes on enemy-limb bullet and melee damage multiply the local player's
 * hits while the boost lasts. The local damage component's Update ticks Overheal, and its Setup
 * drops the raise first and resets the state afterwards.
 */
using System;
using BepInEx.Configuration;
using GameData;
using HarmonyLib;
using UnityEngine;

namespace GTFO.EZ.AbsurdItems;

/// <summary>
/// Stim Pack: a consumable of its own, cloned from the I2-LP injector. Its heal is
/// <see cref="HealPercent"/>% of the base max health and may go above max (see <see cref="Overheal"/>);
/// after an injection the local player's bullet and melee damage is boosted for a while.
/// </summary>
[HarmonyLib.HarmonyPatch]
internal static class StimPack
{
    internal const uint ItemId = 1204;
    private const uint SourceItemId = 140; // the I2-LP injector, which we clone

    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> HealPercent;
    internal static ConfigEntry<float> MaxHealthPercent;
    internal static ConfigEntry<float> DrainPercentPerSecond;
    internal static ConfigEntry<float> DamageBoostPercent;
    internal static ConfigEntry<float> DamageBoostSeconds;

    /// <summary>
    /// Set by the prefix and cleared by the finalizer around each MoveNext step, so AddHealth calls
    /// made outside that step are left alone.
    /// </summary>
    [ThreadStatic]
    private static bool applying;

    /// <summary>
    /// -1 means no boost, since Time.time is never below it.
    /// </summary>
    private static float boostUntil = -1f;

    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("Stim Pack", "Stim Pack Enabled", true,
            "Adds the Stim Pack, a consumable of its own (the I2-LP is left as it is). Takes effect on restart.");
        HealPercent = NonNegative.Bind(config, "Stim Pack", "HealPercent", 33f,
            "Health a Stim Pack gives, as a percent of max health.");
        MaxHealthPercent = NonNegative.Bind(config, "Stim Pack", "MaxHealthPercent", 200f,
            "How high a Stim Pack can take your health, as a percent of max health.");
        DrainPercentPerSecond = NonNegative.Bind(config, "Stim Pack", "DrainPercentPerSecond", 1f,
            "How fast health above max drains back down to max, in percent of max health per second.");
        DamageBoostPercent = NonNegative.Bind(config, "Stim Pack", "DamageBoostPercent", 33f,
            "Extra damage dealt (guns, melee and Hand Grenades) while the Stim Pack's boost runs, in percent.");
        DamageBoostSeconds = NonNegative.Bind(config, "Stim Pack", "DamageBoostSeconds", 15f,
            "How long the damage boost lasts after a Stim Pack.");
    }

    /// <summary>True while the boost runs and the damage comes from the local player.</summary>
    private static bool Boosting(Agents.Agent source)
    {
        if (Time.time >= boostUntil || source == null)
            return false;
        var local = Player.PlayerManager.GetLocalPlayerAgent();
        return local != null && source.Pointer == local.Pointer;
    }

    /// <summary>
    /// Example: 33% gives 1.33, so a 30-damage bullet deals 39.9.
    /// </summary>
    private static float Boost => 1f + DamageBoostPercent.Value / 100f;

    [HarmonyLib.HarmonyPatch(typeof(Dam_EnemyDamageLimb), "BulletDamage")]
    [HarmonyLib.HarmonyPrefix]
    private static void BoostBullet(ref float dam, Agents.Agent sourceAgent)
    {
        // The prefix changes dam through ref before the original method runs.
        if (Boosting(sourceAgent))
            dam *= Boost;
    }

    [HarmonyLib.HarmonyPatch(typeof(Dam_EnemyDamageLimb), "MeleeDamage")]
    [HarmonyLib.HarmonyPrefix]
    private static void BoostMelee(ref float dam, Agents.Agent sourceAgent)
    {
        if (Boosting(sourceAgent))
            dam *= Boost;
    }

    internal static bool IsOurs(ItemDataBlock block) => block != null && block.persistentID == ItemId;

    [HarmonyLib.HarmonyPatch(typeof(GameDataInit), "Initialize")]
    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyAfter(Plugin.GtfoEzGuid)]
    private static void AddItem()
    {
        try
        {
            // When id 1204 already exists the add is skipped, so a repeated Initialize can't add
            // the block twice.
            if (!Enabled.Value || GameDataBlockBase<ItemDataBlock>.HasBlock(ItemId))
                return;

            var source = GameDataBlockBase<ItemDataBlock>.GetBlock(SourceItemId);
            if (source == null)
            {
                Plugin.Logger.LogError($"GTFO.EZ.AbsurdItems: couldn't find the I2-LP (item {SourceItemId}) - not adding the Stim Pack.");
                return;
            }

            // The clone is edited, so the I2-LP itself stays unchanged.
            var block = DataBlocks.Clone(source);
            var name = Formulas.DisplayName("Stim Pack");
            block.persistentID = ItemId;
            block.name = "StimPack";
            block.publicName = name;
            block.LocalizedName = new Localization.LocalizedText { Id = 0u, UntranslatedText = name };
            block.terminalItemLongName = new Localization.LocalizedText { Id = 0u, UntranslatedText = "Stim Pack" };
            block.terminalItemShortName = "STIM_PACK";
            GameDataBlockBase<ItemDataBlock>.AddBlock(block, -1);

            Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdItems added the Stim Pack (consumable; item id {ItemId}, cloned from the I2-LP).");
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdItems failed to add the Stim Pack: {ex}");
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(SyringeFirstPerson._ApplySyringe_d__18), "MoveNext")]
    [HarmonyLib.HarmonyPrefix]
    private static void BeforeApply(SyringeFirstPerson._ApplySyringe_d__18 __instance)
    {
        var syringe = __instance.__4__this;
        // Recomputed on each step, and true only when the syringe's block id is 1204.
        applying = syringe != null && IsOurs(syringe.ItemDataBlock);
    }

    [HarmonyLib.HarmonyPatch(typeof(SyringeFirstPerson._ApplySyringe_d__18), "MoveNext")]
    [HarmonyLib.HarmonyFinalizer]
    private static void AfterApply()
    {
        // A finalizer runs even if MoveNext throws, so the flag can't stay set.
        applying = false;
    }

    [HarmonyLib.HarmonyPatch(typeof(Dam_SyncedDamageBase), "AddHealth")]
    [HarmonyLib.HarmonyPrefix]
    private static void BeforeAddHealth(Dam_SyncedDamageBase __instance, ref float addHealth)
    {
        if (!applying)
            return;

        // The heal is sized on the unraised max, so it doesn't grow with the overheal. Example:
        // base 100 raised to 150 at 33% heals 33, not 49.5.
        var baseMax = Overheal.BaseMax(__instance);
        addHealth = baseMax * HealPercent.Value / 100f;
        Overheal.Grant(__instance, addHealth);
        // Each injection restarts the full boost duration; time left over from an earlier boost
        // isn't added on.
        boostUntil = Time.time + DamageBoostSeconds.Value;
    }

    [HarmonyLib.HarmonyPatch(typeof(Dam_PlayerDamageLocal), "Update")]
    [HarmonyLib.HarmonyPostfix]
    private static void Tick(Dam_PlayerDamageLocal __instance)
    {
        Overheal.Tick(__instance);
    }

    [HarmonyLib.HarmonyPatch(typeof(Dam_PlayerDamageLocal), "Setup")]
    [HarmonyLib.HarmonyPrefix]
    private static void BeforeSetup(Dam_PlayerDamageLocal __instance)
    {
        // The raise comes off HealthMax before Setup runs, so the component doesn't go through
        // Setup still raised.
        Overheal.DropRaise(__instance);
    }

    [HarmonyLib.HarmonyPatch(typeof(Dam_PlayerDamageLocal), "Setup")]
    [HarmonyLib.HarmonyPostfix]
    private static void Setup(Dam_PlayerDamageLocal __instance)
    {
        var player = __instance.Owner?.Owner;
        // Bots' Setup leaves both the overheal state and the boost untouched.
        if (player is not null && player.IsBot)
            return;

        Overheal.Clear(__instance);
        boostUntil = -1f;
    }
}
