using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GameData;
using Gear;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using LevelGeneration;
using WelraDor.GTFO.Shared;
using Player;
using SNetwork;
using UnityEngine;
using Agents;

namespace GTFO.EZ.AbsurdItems
{
    // Artifact buffs
    //
    // Each artifact kind buffs the player who picked it up, for the rest of the level:
    //
    //   Bold       - Max Health: a share of the player's starting max health.
    //   Aggressive - Damage: more bullet and melee damage dealt to enemies.
    //   Muted      - Quieter: enemies find the player harder to detect (at most 75% less).
    //
    // Dropping an artifact takes its buff back off.
    internal static partial class ArtifactBuffs
    {
        private static nint _healthOwner;
        private static float _baseMaxHealth;
        private static float _bonusApplied;

        internal static ConfigEntry<bool> Enabled = null!;
        internal static ConfigEntry<float> BoldMaxHealthPercent = null!;
        internal static ConfigEntry<float> AggressiveDamagePercent = null!;
        internal static ConfigEntry<float> MutedQuieterPercent = null!;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Artifacts", "Artifact Buffs Enabled", true,
                "Picking up an artifact buffs whoever picked it up until the level ends (a checkpoint restart that puts the artifact back takes the buff back off). Bold, Aggressive and Muted are the game's Uncommon, Rare and Common artifacts.");
            BoldMaxHealthPercent = NonNegative.Bind(config, "Artifacts", "Bold: Max Health (%)", 5f,
                "Max health added per Bold artifact picked up, in percent of your starting max health (the gain is healed too). Default 5.");
            AggressiveDamagePercent = NonNegative.Bind(config, "Artifacts", "Aggressive: Damage (%)", 5f,
                "Damage dealt to enemies (guns, melee and grenades) added per Aggressive artifact picked up. Default 5.");
            MutedQuieterPercent = NonNegative.Bind(config, "Artifacts", "Muted: Quieter (%)", 5f,
                "How much harder enemies find it to detect you, per Muted artifact picked up (capped at 75%). Default 5.");
        }

        // Artifacts currently counted, per player (by lookup) and per category, for the running level only
        private static readonly Dictionary<ulong, int[]> CountsByPlayer = new();

        // Which pickup counted which player, so dropping one takes the buff back off
        private static readonly Dictionary<IntPtr, (ulong Player, ArtifactCategory Category)> Counted = new();

        internal static int Count(PlayerAgent? player, ArtifactCategory category)
        {
            SNet_Player? owner = player?.Owner;
            // Counts are indexed by (int)category into an array of 3, so only categories with
            // values 0-2 fit.
            return owner != null && CountsByPlayer.TryGetValue(owner.Lookup, out int[]? counts) ? counts![(int)category] : 0;
        }

        // A pickup changed state. Picking one up counts it for whoever holds it; any other state takes
        // a counted artifact back off.
        internal static void OnArtifactState(ArtifactPickup_Core artifact, ePickupItemStatus status, PlayerAgent? player)
        {
            IntPtr pointer = artifact.Pointer;
            ArtifactCategory category = artifact.m_artifactCategory;

            if (status == ePickupItemStatus.PickedUp)
            {
                SNet_Player? owner = player?.Owner;
                // A repeated PickedUp sync for a pickup that is already counted is ignored and
                // does not stack.
                if (owner == null || Counted.ContainsKey(pointer))
                    return;

                Counted[pointer] = (owner.Lookup, category);
                Change(owner.Lookup, category, 1);
                Plugin.Logger.LogInfo($"Artifact buffs: {owner.NickName} picked up a {Name(category)} artifact ({Count(player, category)} this level).");
                Announce(owner, category);
                return;
            }

            // Any other state removes the count from the player who picked it up, not from the
            // player in this event.
            if (Counted.TryGetValue(pointer, out (ulong Player, ArtifactCategory Category) taken))
            {
                Counted.Remove(pointer);
                Change(taken.Player, taken.Category, -1);
            }
        }

        // Reports the pickup and the team's artifacts, only while a level runs
        private static void Announce(SNet_Player owner, ArtifactCategory category)
        {
            // Counting above happens in any state; only the message needs a running level.
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel)
                return;

            int count = CountsByPlayer.TryGetValue(owner.Lookup, out int[]? counts) ? counts![(int)category] : 0;
            string who = string.IsNullOrWhiteSpace(owner.NickName) ? "Someone" : owner.NickName;

            Log($"{who} picked up a {Name(category)} artifact: {Effect(category)}, {Name(category)} x{count}");

            string summary = TeamSummary();
            if (summary.Length > 0)
                Log("Team artifacts - " + summary);
        }

        // " | " split player summaries of the running level, empty when no artifacts are counted
        internal static string TeamSummary()
        {
            List<string> lines = new();
            foreach (var (lookup, counts) in CountsByPlayer)
            {
                // The summary always lists Bold, Aggressive and Muted in that order, and skips
                // zero counts.
                List<string> parts = new[] {
                    ArtifactCategory.Uncommon,
                    ArtifactCategory.Rare,
                    ArtifactCategory.Common
                }.Where(c => counts[(int)c] > 0).Select(c => $"{Name(c)} {counts[(int)c]}").ToList();
                if (parts.Count > 0)
                    lines.Add(NameOf(lookup) + ": " + String.Join(", ", parts));
            }
            return String.Join(" | ", lines);
        }

        // What the pickup actually does, with the configured values
        private static string Effect(ArtifactCategory category) => category switch
        {
            ArtifactCategory.Uncommon => $"+{BoldMaxHealthPercent.Value:0.#}% max health",
            ArtifactCategory.Rare => $"+{AggressiveDamagePercent.Value:0.#}% damage",
            ArtifactCategory.Common => $"{MutedQuieterPercent.Value:0.#}% harder to detect",
            _ => "no buff"
        };

        private static string NameOf(ulong lookup)
        {
            try
            {
                // The player may have left or failed to resolve. Any failure falls back to
                // "Someone".
                if (SNet.TryGetPlayer(lookup, out SNet_Player? owner) && owner != null && !string.IsNullOrWhiteSpace(owner.NickName))
                    return owner.NickName;
            }
            catch (Exception) { }
            return "Someone";
        }

        // Shows the line in the event log, falling back to the plugin log
        private static void Log(string text)
        {
            // When Show returns false, the line goes to the plugin log instead.
            if (!MessageHelper.Show(text, MessageType.EventLog, 5f))
                Plugin.Logger.LogInfo("Artifact buffs: " + text);
        }

        private static void Change(ulong player, ArtifactCategory category, int by)
        {
            if (!CountsByPlayer.TryGetValue(player, out int[]? counts))
                CountsByPlayer[player] = counts = new int[3];

            // A count never goes below 0, even if a drop arrives for a count that was already
            // cleared.
            counts![(int)category] = Math.Max(0, counts[(int)category] + by);

            // Only Bold changes max health, so only its count triggers the recalculation.
            if (category == ArtifactCategory.Uncommon)
                ApplyMaxHealth();
        }

        // A new level starts the counts over
        internal static void Reset()
        {
            // Only _healthOwner is cleared here; _baseMaxHealth and _bonusApplied keep their
            // values.
            CountsByPlayer.Clear();
            Counted.Clear();
            _healthOwner = IntPtr.Zero;
        }

        // No cap on damage; 0 artifacts reads as exactly 1.0
        internal static float DamageMultiplier(Agent? source)
        {
            PlayerAgent? player = source?.TryCast<PlayerAgent>();
            // At 5% with 3 Aggressive artifacts, damage is 1.15 times.
            return 1f + AggressiveDamagePercent.Value / 100f * Count(player, ArtifactCategory.Rare);
        }

        internal static float DetectionMultiplier(PlayerAgent? player)
        {
            // The floor of 0.25 is the 75% cap. At 5% with 4 Muted artifacts it is 0.8; with 20 or
            // more it stays 0.25.
            return Math.Max(0.25f, 1f - MutedQuieterPercent.Value / 100f * Count(player, ArtifactCategory.Common));
        }

        private static string Name(ArtifactCategory category) => category switch
        {
            ArtifactCategory.Common => "Muted",
            ArtifactCategory.Uncommon => "Bold",
            ArtifactCategory.Rare => "Aggressive",
            _ => category.ToString()
        };
    }

    [HarmonyPatch]
    internal static class ArtifactBuffs_Patches
    {
        [HarmonyPatch(typeof(ArtifactPickup_Core), nameof(ArtifactPickup_Core.OnSyncStateChange))]
        [HarmonyPostfix]
        private static void AfterArtifactState(ArtifactPickup_Core __instance, ePickupItemStatus status, PlayerAgent? player)
        {
            // While this is off, pickups and drops are not tracked, so a drop during that time
            // leaves its count in place.
            if (!ArtifactBuffs.Enabled.Value)
                return;
            try
            {
                ArtifactBuffs.OnArtifactState(__instance, status, player);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"Artifact buffs: couldn't count a pickup. {e}");
            }
        }

        // The local player's damage setup, which runs once per level, ends the running level's counts
        [HarmonyPatch(typeof(Dam_PlayerDamageLocal), "Setup")]
        [HarmonyPostfix]
        private static void AfterLevelSetup(Dam_PlayerDamageLocal __instance)
        {
            // Only the local player's own damage component resets the counts.
            if (LocalPlayerDamage.IsMine(__instance))
                ArtifactBuffs.Reset();
        }

        [HarmonyPatch(typeof(Dam_EnemyDamageLimb), nameof(Dam_EnemyDamageLimb.BulletDamage))]
        [HarmonyPrefix]
        private static void BeforeBulletDamage(ref float dam, Agent? sourceAgent)
        {
            // As a prefix, this scales the damage before the limb applies it. On any exception the
            // factor is 1.
            if (ArtifactBuffs.Enabled.Value)
                dam *= SafeDamageMultiplier(sourceAgent);
        }

        [HarmonyPatch(typeof(Dam_EnemyDamageLimb), nameof(Dam_EnemyDamageLimb.MeleeDamage))]
        [HarmonyPrefix]
        private static void BeforeMeleeDamage(ref float dam, Agent? sourceAgent)
        {
            if (ArtifactBuffs.Enabled.Value)
                dam *= SafeDamageMultiplier(sourceAgent);
        }

        // Muted lowers the holder's detection modifier
        [HarmonyPatch(typeof(PlayerAgent), "GetDetectionMod")]
        [HarmonyPostfix]
        private static void AfterDetectionMod(PlayerAgent __instance, ref float __result)
        {
            if (!ArtifactBuffs.Enabled.Value) return;
            // On any exception the game's detection value is left as it was.
            try { __result *= ArtifactBuffs.DetectionMultiplier(__instance); }
            catch (Exception) { }
        }

        private static float SafeDamageMultiplier(Agent? sourceAgent)
        {
            try { return ArtifactBuffs.DamageMultiplier(sourceAgent); }
            catch (Exception) { return 1f; }
        }
    }
}
