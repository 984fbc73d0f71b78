/*
 * Counts, per player and per artifact category, the artifacts each player currently holds, and
 * turns those counts into buffs. Harmony postfixes on the artifact's state sync feed
 * OnArtifactState, which adds or removes one count and remembers which artifact was credited to
 * whom. The damage and detection patches then read the counts through DamageMultiplier and
 * DetectionMultiplier on every call. Reset, run from the local player's damage setup, clears all
 * counts so a new level starts at zero.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Enemies;

namespace GTFO.EZ.AbsurdItems;

/// <summary>
/// Artifacts buff whoever picked them up, until the level ends.
///
/// The categories are the game's own: Common, Uncommon and Rare are shown as Muted, Bold and
/// Aggressive. Buffs are per player and per category, so two Aggressive artifacts are worth twice
/// as much as one.
///
/// Only damage TO enemies (bullet and melee damage on enemy limbs) and how quickly enemies notice
/// you (PlayerAgent.GetDetectionMod) are buffed.
///
/// Putting an artifact back takes its buff off again, and the counts are cleared when the local
/// player's damage is set up for a level.
/// </summary>
internal static partial class ArtifactBuffs
{
    /// <summary>
    /// Read on every patched call, so toggling it takes effect at once; while false, pickups and
    /// put-backs are not recorded at all.
    /// </summary>
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> BoldMaxHealthPercent;
    internal static ConfigEntry<float> AggressiveDamagePercent;
    internal static ConfigEntry<float> MutedQuieterPercent;

    /// <summary>
    /// Keyed by the player's Lookup; each array has three slots indexed by the category's integer
    /// value, so every category passed in must cast to 0, 1 or 2.
    /// </summary>
    private static readonly Dictionary<ulong, int[]> CountsByPlayer = new();
    /// <summary>
    /// Keyed by the artifact's native pointer, this stops a repeated PickedUp sync from counting
    /// twice. It also lets a put-back take the buff from the player who was credited, whatever
    /// player the later state change reports.
    /// </summary>
    private static readonly Dictionary<IntPtr, (ulong Player, GameData.ArtifactCategory Category)> Counted = new();
    private static IntPtr _healthOwner = IntPtr.Zero;
    private static float _baseMaxHealth;
    private static float _bonusApplied;

    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("Artifacts", "Artifact Buffs Enabled", true,
            "Picking up an artifact buffs whoever picked it up until the level ends (a checkpoint restart " +
            "that puts the artifact back takes the buff back off). Bold, Aggressive and Muted are the game's " +
            "Uncommon, Rare and Common artifacts.");
        BoldMaxHealthPercent = NonNegative.Bind(config, "Artifacts", "Bold: Max Health (%)", 5f,
            "Max health added per Bold artifact picked up, in percent of your starting max health " +
            "(the gain is healed too). Default 5.");
        AggressiveDamagePercent = NonNegative.Bind(config, "Artifacts", "Aggressive: Damage (%)", 5f,
            "Damage dealt to enemies (guns, melee and Hand Grenades) added per Aggressive artifact " +
            "picked up. Default 5.");
        MutedQuieterPercent = NonNegative.Bind(config, "Artifacts", "Muted: Quieter (%)", 5f,
            "How much harder enemies find it to detect you, per Muted artifact picked up (capped at " +
            "75%). Default 5.");
    }

    /// <summary>
    /// Returns 0 for a null player, a player with no owner, or one who has never been credited with
    /// an artifact.
    /// </summary>
    internal static int Count(Player.PlayerAgent player, GameData.ArtifactCategory category)
    {
        var lookup = player?.Owner;
        if (lookup == null || !CountsByPlayer.TryGetValue(lookup.Lookup, out var counts))
            return 0;
        return counts[(int)category];
    }

    internal static void OnArtifactState(ArtifactPickup_Core artifact, LevelGeneration.ePickupItemStatus status,
        Player.PlayerAgent player)
    {
        var pointer = artifact.Pointer;
        var category = artifact.m_artifactCategory;
        if (status == LevelGeneration.ePickupItemStatus.PickedUp)
        {
            var lookup = player?.Owner;
            // A pickup with no player to credit is ignored, and so is one already credited.
            if (lookup == null || Counted.ContainsKey(pointer))
                return;
            Counted[pointer] = (lookup.Lookup, category);
            Change(lookup.Lookup, category, +1);
            Plugin.Logger.LogInfo(
                $"Artifact buffs: {lookup.NickName} picked up a {Name(category)} artifact " +
                $"({Count(player, category)} this level).");
        }
        else if (Counted.TryGetValue(pointer, out var counted))
        {
            // Dropped or put back: the buff goes with it.
            Counted.Remove(pointer);
            // Uses the recorded player and category, not the current arguments, so the decrement
            // matches the earlier increment.
            Change(counted.Player, counted.Category, -1);
        }
    }

    /// <summary>
    /// Creates the player's three-slot array on first use and keeps each count at zero or above. A
    /// Bold (Uncommon) change calls ApplyMaxHealth right away, so max health follows both pickups
    /// and put-backs.
    /// </summary>
    private static void Change(ulong player, GameData.ArtifactCategory category, int by)
    {
        if (!CountsByPlayer.TryGetValue(player, out var counts))
            CountsByPlayer[player] = counts = new int[3];
        counts[(int)category] = Math.Max(0, counts[(int)category] + by);
        if (category == GameData.ArtifactCategory.Uncommon)
            ApplyMaxHealth();
    }

    /// <summary>
    /// Clears all artifact-based buffs for a fresh level; the game's own artifact-state sync
    /// supplies the pickups again.
    /// </summary>
    internal static void Reset()
    {
        // Clearing Counted as well lets artifacts that the game syncs again as picked up be
        // credited afresh.
        CountsByPlayer.Clear();
        Counted.Clear();
        _healthOwner = IntPtr.Zero;
    }

    /// <summary>
    /// A source that isn't a player casts to null and counts 0, giving a multiplier of 1. For
    /// example, at 5% with two Rare artifacts the result is 1 + 0.05 × 2 = 1.1.
    /// </summary>
    internal static float DamageMultiplier(Agents.Agent source)
    {
        var shooter = source?.TryCast<Player.PlayerAgent>();
        return 1f + AggressiveDamagePercent.Value / 100f * Count(shooter, GameData.ArtifactCategory.Rare);
    }

    internal static float DetectionMultiplier(Player.PlayerAgent player)
    {
        // For example, at 5% with three Common artifacts the result is 0.85. The 0.25 floor is
        // reached at fifteen artifacts (1 − 0.05 × 15), matching the 75% cap in the setting's
        // text.
        return Math.Max(0.25f, 1f - MutedQuieterPercent.Value / 100f * Count(player, GameData.ArtifactCategory.Common));
    }

    private static string Name(GameData.ArtifactCategory category)
    {
        return category switch
        {
            GameData.ArtifactCategory.Common => "Muted",
            GameData.ArtifactCategory.Uncommon => "Bold",
            GameData.ArtifactCategory.Rare => "Aggressive",
            _ => category.ToString(),
        };
    }
}

[HarmonyLib.HarmonyPatch]
internal static class ArtifactBuffs_Patches
{
    [HarmonyLib.HarmonyPatch(typeof(ArtifactPickup_Core), nameof(ArtifactPickup_Core.OnSyncStateChange))]
    [HarmonyLib.HarmonyPostfix]
    private static void AfterArtifactState(ArtifactPickup_Core __instance, LevelGeneration.ePickupItemStatus status,
        Player.PlayerAgent player)
    {
        if (!ArtifactBuffs.Enabled.Value)
            return;
        // An exception here is logged and swallowed, so the game's own sync continues unaffected.
        try
        {
            ArtifactBuffs.OnArtifactState(__instance, status, player);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"Artifact buffs: couldn't count a pickup. {e}");
        }
    }

    /// <summary>
    /// The per-level reset. Local player only: Setup runs for every player.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.Setup))]
    [HarmonyLib.HarmonyPostfix]
    private static void AfterLevelSetup(Dam_PlayerDamageLocal __instance)
    {
        // Setup runs for every player, so only the local player's setup clears the counts.
        if (LocalPlayerDamage.IsMine(__instance))
            ArtifactBuffs.Reset();
    }

    [HarmonyLib.HarmonyPatch(typeof(Dam_EnemyDamageLimb), nameof(Dam_EnemyDamageLimb.BulletDamage))]
    [HarmonyLib.HarmonyPrefix]
    private static void BeforeBulletDamage(ref float dam, Agents.Agent sourceAgent)
    {
        // As a prefix with dam by ref, the multiplier scales the damage before the game applies it
        // to the limb.
        if (ArtifactBuffs.Enabled.Value)
            dam *= SafeDamageMultiplier(sourceAgent);
    }

    [HarmonyLib.HarmonyPatch(typeof(Dam_EnemyDamageLimb), nameof(Dam_EnemyDamageLimb.MeleeDamage))]
    [HarmonyLib.HarmonyPrefix]
    private static void BeforeMeleeDamage(ref float dam, Agents.Agent sourceAgent)
    {
        if (ArtifactBuffs.Enabled.Value)
            dam *= SafeDamageMultiplier(sourceAgent);
    }

    [HarmonyLib.HarmonyPatch(typeof(Player.PlayerAgent), nameof(Player.PlayerAgent.GetDetectionMod))]
    [HarmonyLib.HarmonyPostfix]
    private static void AfterDetectionMod(Player.PlayerAgent __instance, ref float __result)
    {
        if (!ArtifactBuffs.Enabled.Value)
            return;
        // On any exception the game's detection value is left unchanged.
        try { __result *= ArtifactBuffs.DetectionMultiplier(__instance); } catch (Exception) { }
    }

    private static float SafeDamageMultiplier(Agents.Agent sourceAgent)
    {
        // Any failure falls back to 1, leaving the damage as dealt.
        try { return ArtifactBuffs.DamageMultiplier(sourceAgent); } catch (Exception) { return 1f; }
    }
}
