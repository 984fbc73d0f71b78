using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Enemies;
using GameData;
using Gear;
using GTFO.API;
using HarmonyLib;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using WelraDor.GTFO.Shared;
using SNetwork;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

// Shadow Dagger: a fully charged hit hides the user from enemies for a few seconds. While hidden, every kill
// stacks a damage bonus and adds time, up to the current cap. The cap is read when a stealth starts, drains by
// CapDrainPerHit for every enemy hit while hidden, and resets when the stealth ends.
// The hide is kept per player and sent to the lobby, so every client keeps its enemies off hidden players.

/// <summary>Shadow Dagger's invisibility: the kill-bonus math, the per-player deadlines, the enemy targeting checks and the network event.</summary>
[HarmonyPatch]
internal static class Stealth
{
    private const float FullChargeShare = 0.95f;
    private const string StealthEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.Stealth";

    internal static ConfigEntry<float> Seconds = null!;
    internal static ConfigEntry<float> KillTimeBonus = null!;
    internal static ConfigEntry<float> MaxSeconds = null!;
    internal static ConfigEntry<float> CapDrainPerHit = null!;
    internal static ConfigEntry<float> BonusPerKill = null!;
    internal static ConfigEntry<float> MaxBonus = null!;
    internal static ConfigEntry<float> Transparency = null!;
    internal static ConfigEntry<float> WarningSeconds = null!;

    // The hide deadline, per player lookup.
    private static readonly Dictionary<ulong, float> hiddenUntil = new();

    /// <summary>
    /// Below zero means no stealth is running, and Cap falls back to StealthMaxSeconds.
    /// </summary>
    private static float cap = -1f;

    // Kill checks are made a moment AFTER the hit, giving the game a chance to kill the enemy.
    private static readonly List<(EnemyAgent Enemy, float At)> pendingKills = new();
    private const float KillCheckDelay = 0.4f;

    internal static void Bind(ConfigFile config)
    {
        Seconds = config.Bind("Shadow Dagger", "StealthSeconds", 3f,
            "Seconds a fully charged hit hides you for (up to the current cap while already hidden).");
        KillTimeBonus = config.Bind("Shadow Dagger", "StealthKillTimeBonus", 0.33f,
            "Seconds added to the stealth for every kill made while hidden, up to the current cap.");
        MaxSeconds = config.Bind("Shadow Dagger", "StealthMaxSeconds", 3f,
            "The cap on stealth time when a stealth starts. It drains with every enemy hit while hidden, and resets when the stealth ends.");
        CapDrainPerHit = config.Bind("Shadow Dagger", "StealthCapDrainPerHit", 0.05f,
            new ConfigDescription("Share of the current cap lost with every enemy hit while hidden, kill or not (0.05 = 5%), so a stealth always ends eventually.",
                new AcceptableValueRange<float>(0f, 1f)));
        BonusPerKill = config.Bind("Shadow Dagger", "StealthBonusPerKill", 0.25f,
            "Damage bonus (0.25 = +25%) added per kill made while hidden.");
        MaxBonus = config.Bind("Shadow Dagger", "StealthMaxBonus", 1f,
            "Cap on the stacked kill bonus (1 = +100%).");
        Transparency = config.Bind("Shadow Dagger", "StealthTransparency", 0.95f,
            new ConfigDescription("How see-through you are at full stealth (0.95 = 5% visible). Visual only - enemies can't see you either way.",
                new AcceptableValueRange<float>(0f, 1f)));
        WarningSeconds = config.Bind("Shadow Dagger", "StealthWarningSeconds", 1f,
            "With this many seconds of stealth left you start flickering back in, faster and faster, as a warning. 0 turns the flicker off.");
    }

    internal static void Init()
    {
        // Only the length is sent, and each client measures it on its own Time.time, because
        // clocks differ between machines. Seconds of 0 ends the hide for that sender.
        RemoteEvents.Register<StealthMessage>(StealthEvent, (sender, message) => Hide(sender, message.Seconds));
    }

    // True while the player stands hidden.
    internal static bool IsHidden(Agents.Agent? agent) => Remaining(agent) > 0f;

    // Seconds of stealth left for the player, 0 when not hidden. A lapsed deadline is dropped here.
    internal static float Remaining(Agents.Agent? agent)
    {
        // Enemy targeting patches call this often, so an empty table returns before any cast.
        if (agent == null || hiddenUntil.Count == 0)
        {
            return 0f;
        }
        PlayerAgent? player = agent.TryCast<PlayerAgent>();
        if (player == null || player.Owner == null || !hiddenUntil.TryGetValue(player.Owner.Lookup, out float until))
        {
            return 0f;
        }
        // IsHidden goes through here, so even a plain query drops a lapsed deadline from the
        // dictionary.
        float left = until - Time.time;
        if (left > 0f)
        {
            return left;
        }
        hiddenUntil.Remove(player.Owner.Lookup);
        return 0f;
    }

    // Hide (or stop hiding) a player for the given seconds; 0 ends the hide.
    private static void Hide(ulong player, float seconds)
    {
        if (seconds > 0f)
        {
            hiddenUntil[player] = Time.time + seconds;
        }
        else
        {
            hiddenUntil.Remove(player);
        }
        Plugin.Logger.LogInfo(seconds > 0f
            ? $"GTFO.EZ.AbsurdWeapons: player {player} is hidden from enemies for {seconds:0} s."
            : $"GTFO.EZ.AbsurdWeapons: player {player} is visible again.");
    }

    // Putting the Shadow Dagger away ends the local player's stealth at once and tells the lobby.
    internal static void EndIfDaggerPutAway(PlayerAgent player)
    {
        // Only the local player's hide is ended here; other players' ends arrive over the network.
        if (!player.IsLocallyOwned || player.Owner == null || Remaining(player) <= 0f)
        {
            return;
        }

        ItemEquippable? wielded = player.Inventory?.WieldedItem;
        // With nothing wielded the hide goes on; holding the item whose ID matches keeps it.
        if (wielded == null || wielded.GearCategoryData?.persistentID == 1006u)
        {
            return;
        }

        // The local table is set directly as well as sent to the lobby.
        Hide(player.Owner.Lookup, 0f);
        NetworkAPI.InvokeEvent(StealthEvent, new StealthMessage(0f), SNet_ChannelType.GameOrderCritical);
    }

    // The cap a stealth can reach now: its own once started. (Non-negative check, not `< 0f`, so NaN falls to the config value.)
    private static float Cap => cap >= 0f ? cap : MaxSeconds.Value;

    // Hide the local player for `seconds` and tell the lobby.
    private static void SetLocal(PlayerAgent local, float seconds)
    {
        if (local.Owner == null)
        {
            return;
        }
        Hide(local.Owner.Lookup, seconds);
        NetworkAPI.InvokeEvent(StealthEvent, new StealthMessage(seconds), SNet_ChannelType.GameOrderCritical);
    }

    private static void QueueKillCheck(EnemyAgent enemy)
    {
        // Remove-then-add: a big hit typically hits a few times in a row, and one kill should count one bonus.
        pendingKills.RemoveAll(p => p.Enemy != null && p.Enemy.Pointer == enemy.Pointer);
        pendingKills.Add((enemy, Time.time + KillCheckDelay));
    }

    // Run the deferred kill checks for the local player: a kill stacks the damage bonus and tops the hide up toward
    // the cap. Once the stealth is over, the bonus, the cap and the pending checks are reset.
    internal static void ProcessKills(PlayerAgent local)
    {
        // This reset only runs here, for the local non-bot player, so the bonus and cap outlive a
        // hide until the next frame sees it over.
        if (Remaining(local) <= 0f)
        {
            damageBonus = 0f;
            cap = -1f;
            pendingKills.Clear();
            return;
        }

        // Walked backwards so RemoveAt doesn't skip entries.
        for (int i = pendingKills.Count - 1; i >= 0; i--)
        {
            (EnemyAgent enemy, float at) = pendingKills[i];
            if (Time.time < at)
            {
                continue;
            }
            // Each entry is checked once; an enemy still alive is dropped and only comes back with
            // another hit.
            pendingKills.RemoveAt(i);

            // A destroyed or dead enemy counts as a kill.
            if (enemy == null || !enemy.Alive)
            {
                damageBonus = Formulas.StealthBonusAfterKill(damageBonus, BonusPerKill.Value, MaxBonus.Value);
                float left = Remaining(local);
                // Adds the kill time up to the cap but never shortens the hide. Example: 1.2 s
                // left, bonus 0.33, cap 2.85 gives 1.53 s; 2.8 s left gives 2.85 s; 2.9 s left
                // with cap 2.7 keeps 2.9 s.
                float stealth = Mathf.Max(left, Mathf.Min(left + KillTimeBonus.Value, Cap));
                Plugin.Logger.LogInfo(
                    $"GTFO.EZ.AbsurdWeapons Shadow Dagger: kill while hidden - damage +{damageBonus * 100f:0}%, {stealth:0.##} s left (cap {Cap:0.##} s).");
                SetLocal(local, stealth);
            }
        }
    }

    private static float damageBonus;

    // Remember the swing's damage for the postfix and, while hidden, raise a Shadow Dagger hit by the stacked bonus.
    [HarmonyPatch(typeof(MeleeWeaponFirstPerson), nameof(MeleeWeaponFirstPerson.DoAttackDamage))]
    [HarmonyPrefix]
    private static void BeforeAttackDamage(MeleeWeaponFirstPerson __instance, out float __state)
    {
        __state = __instance.m_damageToDeal;

        if (damageBonus > 0f && __instance.MeleeArchetypeData?.persistentID == 1006u
            && __instance.Owner != null && __instance.Owner.IsLocallyOwned && IsHidden(__instance.Owner))
        {
            // Example: a bonus of 0.5 turns 10 damage into 15. Only the local owner's swing is
            // raised.
            __instance.m_damageToDeal = __state * (1f + damageBonus);
        }
    }

    // A Shadow Dagger hit on an enemy: while hidden it drains the cap and queues a kill check; a fully charged hit
    // (re)starts the stealth.
    [HarmonyPatch(typeof(MeleeWeaponFirstPerson), nameof(MeleeWeaponFirstPerson.DoAttackDamage))]
    [HarmonyPostfix]
    private static void AfterAttackDamage(MeleeWeaponFirstPerson __instance, MeleeWeaponDamageData data, bool isPush, float __state)
    {
        // Put back the damage the prefix raised, so the next hit of the same swing starts from it.
        if (damageBonus > 0f && __instance.m_damageToDeal == __state * (1f + damageBonus))
        {
            __instance.m_damageToDeal = __state;
        }
        try
        {
            if (isPush || data == null || __instance.MeleeArchetypeData?.persistentID != 1006u)
            {
                return;
            }

            EnemyAgent? enemy = data.damageGO != null ? data.damageGO.GetComponentInParent<EnemyAgent>() : null;
            PlayerAgent owner = __instance.Owner;
            if (enemy == null || owner == null || !owner.IsLocallyOwned || owner.Owner == null)
            {
                return;
            }

            if (IsHidden(owner))
            {
                // Each hit while hidden shrinks the cap geometrically; the clamp keeps the factor
                // between 0 and 1, so the cap never grows or goes negative. Example: cap 3 and
                // drain 0.05 give 2.85, then 2.7075. A hit that starts the stealth doesn't drain,
                // since the player isn't hidden yet.
                cap = Cap * (1f - Mathf.Clamp01(CapDrainPerHit.Value));
                QueueKillCheck(enemy);
            }

            if (!ImpactBursts.IsChargedAttack(__instance.CurrentStateName))
            {
                return;
            }

            float full = __instance.MeleeArchetypeData.ChargedAttackDamage;
            // __state holds the damage from before the prefix applied the bonus, so the bonus
            // can't make a weak swing pass as a full charge. Example: full charge 10 needs at
            // least 9.5.
            if (__state < full * FullChargeShare)
            {
                Plugin.Logger.LogInfo(
                    $"GTFO.EZ.AbsurdWeapons Shadow Dagger: charged hit at {__state:0.##} of {full:0.##} - not a full charge, no stealth.");
                return;
            }

            float remaining = Remaining(owner);
            // A full charge never shortens a longer hide. Example: StealthSeconds 3 with cap 2.85
            // gives 2.85 s. The cap was already drained by this same hit above.
            SetLocal(owner, Mathf.Max(remaining, Mathf.Min(Seconds.Value, Cap)));
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons Shadow Dagger stealth failed: {ex}");
        }
    }

    // Enemies treat a hidden player as no valid target.
    [HarmonyPatch(typeof(EnemyDetection), nameof(EnemyDetection.IsTargetValid))]
    [HarmonyPostfix]
    private static void TargetValid(Agents.AgentTarget agentTarget, ref bool __result)
    {
        // Checking __result first skips the lookup when the target is already rejected.
        if (__result && IsHidden(agentTarget?.m_agent))
        {
            __result = false;
        }
    }

    /// <summary>
    /// Returning false skips the original, so a hidden player is never set as detected, targeted or
    /// propagated.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.SetDetectedAgent))]
    [HarmonyPrefix]
    private static bool DetectedAgent(Agents.Agent agent) => !IsHidden(agent);

    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.SetTarget))]
    [HarmonyPrefix]
    private static bool Target(Agents.Agent agent) => !IsHidden(agent);

    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.InjectPropagatedTarget))]
    [HarmonyPrefix]
    private static bool PropagatedTarget(Agents.Agent agent) => !IsHidden(agent);

    private readonly struct StealthMessage
    {
        public readonly float Seconds;

        public StealthMessage(float seconds)
        {
            Seconds = seconds;
        }
    }
}

/// <summary>
/// Paints every hidden player see-through, flickering back in as the stealth runs out, and restores their
/// look when it ends. The local player's first-person items are painted; other players' whole models are.
/// </summary>
internal sealed partial class StealthVisuals : MonoBehaviour
{
    private const float FadeRate = 6f;
    private const float RescanSeconds = 0.25f;
    private const float FlickerMinHz = 2f;
    private const float FlickerMaxHz = 20f;

    // Every material instance the effect made, so a renderer already showing the ghost is never converted again.
    private static readonly HashSet<nint> ghostMaterials = new();
    private static readonly Color GlowColor = new(0.6f, 0.3f, 1f);
    private static Shader? ghostShader;

    private readonly Dictionary<nint, Hidden> hidden = new();
    private readonly Dictionary<nint, Held> held = new();

    /// <summary>
    /// Il2CppInterop needs this pointer constructor for an injected MonoBehaviour.
    /// </summary>
    public StealthVisuals(nint ptr) : base(ptr)
    {
    }

    private void Update()
    {
        try
        {
            Il2CppSystem.Collections.Generic.List<PlayerAgent>? players = PlayerManager.PlayerAgentsInLevel;
            // The set is only built when there is tracked state to sweep, sparing an allocation
            // every frame.
            HashSet<nint>? known = hidden.Count > 0 || held.Count > 0 ? new() : null;

            if (players != null)
            {
                foreach (PlayerAgent player in players)
                {
                    if (player == null)
                    {
                        continue;
                    }

                    // Added before the guarded steps, so a player whose steps fail isn't swept as
                    // gone.
                    known?.Add(player.Pointer);

                    // The glow first, alone in its own guard: a failure here must not stop the hide from being applied, and vice versa.
                    try
                    {
                        Wielding(player);
                    }
                    catch (Exception ex)
                    {
                        Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons Shadow Dagger glow failed: {ex.Message}");
                        PutOutGlow(player.Pointer);
                    }

                    try
                    {
                        Stealth.EndIfDaggerPutAway(player);

                        // Bots never land kills or charged hits.
                        if (player.IsLocallyOwned && player.Owner != null && !player.Owner.IsBot)
                        {
                            Stealth.ProcessKills(player);
                        }
                    }
                    catch (Exception ex)
                    {
                        Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons stealth bookkeeping failed: {ex.Message}");
                    }

                    // Read after the bookkeeping, so a hide ended this frame is undone this frame.
                    float remaining = Stealth.Remaining(player);
                    bool tracked = hidden.TryGetValue(player.Pointer, out Hidden? state);
                    if (remaining > 0f)
                    {
                        if (!tracked)
                        {
                            hidden[player.Pointer] = state = new Hidden();
                        }
                        if (Time.time >= state!.NextScan)
                        {
                            Collect(player, state);
                        }
                        Fade(state, remaining);
                    }
                    else if (tracked)
                    {
                        // Stealth just ended: restore their look and let the ghost materials go.
                        Reappear(player.Pointer, state!);
                    }
                }
            }

            if (known == null)
            {
                return;
            }

            // Sweep players who are gone from the level list.
            List<nint>? gone = null;
            // Keys are gathered first, because PutOutGlow and Reappear remove from the
            // dictionaries being walked.
            foreach (nint pointer in held.Keys)
            {
                if (!known.Contains(pointer))
                {
                    (gone ??= new()).Add(pointer);
                }
            }
            if (gone != null)
            {
                foreach (nint pointer in gone)
                {
                    PutOutGlow(pointer);
                }
            }

            List<nint>? left = null;
            foreach (nint pointer in hidden.Keys)
            {
                if (!known.Contains(pointer))
                {
                    (left ??= new()).Add(pointer);
                }
            }
            if (left == null)
            {
                return;
            }
            foreach (nint pointer in left)
            {
                Reappear(pointer, hidden[pointer]);
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons stealth visuals failed: {ex.Message}");
        }
    }

    // Idempotent too.
    [HideFromIl2Cpp]
    private void PutOutGlow(nint player)
    {
        if (!held.TryGetValue(player, out Held? state))
        {
            return;
        }
        // Removed before the light is destroyed, so a second call finds nothing and returns.
        held.Remove(player);
        if (state.Glow == null)
        {
            return;
        }
        state.Glow.Intensity = 0f;
        state.Glow.enabled = false;
        Destroy(state.Glow.gameObject);
    }

    // Swap every enabled, not yet seen renderer of the player to ghost materials, keeping each part's texture.
    [HideFromIl2Cpp]
    private static void Collect(PlayerAgent player, Hidden state)
    {
        state.NextScan = Time.time + RescanSeconds;

        // The local player only sees first-person items; other players are painted whole.
        Component? source = player.IsLocallyOwned ? player.FPItemHolder : player;
        if (source == null)
        {
            return;
        }
        ghostShader ??= Shader.Find("Sprites/Default");

        foreach (Renderer renderer in source.GetComponentsInChildren<Renderer>(false))
        {
            // Disabled renderers aren't marked known, so a later scan still picks them up once
            // enabled.
            if (!renderer.enabled || !state.Known.Add(renderer.Pointer))
            {
                continue;
            }

            Il2CppReferenceArray<Material>? materials = renderer.sharedMaterials;
            // A renderer already showing ghosts is skipped, so a ghost is never stored as the
            // original to restore.
            if (materials == null || materials.Length == 0 || ShowsGhost(materials))
            {
                continue;
            }

            Material[] ghosts = new Material[materials.Length];
            for (int i = 0; i < materials.Length; i++)
            {
                // Each part keeps its own texture, so the body is still readable through the tint.
                ghosts[i] = new Material(ghostShader);
                ghostMaterials.Add(ghosts[i].Pointer);
                Material original = materials[i];
                if (original != null && original.HasProperty("_MainTex"))
                {
                    ghosts[i].mainTexture = original.mainTexture;
                }
            }

            renderer.materials = new Il2CppReferenceArray<Material>(ghosts);
            state.Parts.Add(new Part { Renderer = renderer, Original = materials, Ghosts = ghosts });
        }
    }

    // Ease the see-through amount toward the configured transparency, scaled by the time left, and flicker
    // back in, faster and faster, during the last WarningSeconds.
    [HideFromIl2Cpp]
    private static void Fade(Hidden state, float remaining)
    {
        // The target scales with the time left against StealthSeconds; the 0.1 floor guards a zero
        // setting. Example: 0.95 at 1.5 of 3 s gives 0.475.
        float target = Stealth.Transparency.Value * Mathf.Clamp01(remaining / Mathf.Max(0.1f, Stealth.Seconds.Value));
        // Exponential easing that doesn't depend on frame rate: at 60 fps, each frame moves about
        // 9.5% of the way.
        state.Transparency = Mathf.Lerp(state.Transparency, target, 1f - Mathf.Exp(-FadeRate * Time.deltaTime));

        Color color = new Color(GlowColor.r, GlowColor.g, GlowColor.b, 1f - state.Transparency);
        float warning = Stealth.WarningSeconds.Value;
        // Only called with time left, so a warning of 0 never flickers and the division below
        // never sees zero.
        if (remaining < warning)
        {
            float tension = 1f - Mathf.Clamp01(remaining / warning);
            // Example: 0.5 s left of a 1 s warning gives a tension of 0.5, so the rate is 11.
            float hz = Mathf.Lerp(FlickerMinHz, FlickerMaxHz, tension);
            // Half of each cycle shows solid white.
            if (Mathf.PingPong(Time.time * hz, 1f) < 0.5f)
            {
                color = Color.white;
            }
        }

        foreach (Part part in state.Parts)
        {
            foreach (Material ghost in part.Ghosts)
            {
                if (ghost != null)
                {
                    ghost.color = color;
                }
            }
        }
    }

    [HideFromIl2Cpp]
    private static bool ShowsGhost(Il2CppReferenceArray<Material>? materials)
    {
        if (materials == null)
        {
            return false;
        }
        foreach (Material material in materials)
        {
            if (material != null && ghostMaterials.Contains(material.Pointer))
            {
                return true;
            }
        }
        return false;
    }

    // Give every part its own look back and destroy the ghost materials.
    [HideFromIl2Cpp]
    private void Reappear(nint player, Hidden state)
    {
        hidden.Remove(player);

        foreach (Part part in state.Parts)
        {
            try
            {
                // Restored only while the ghosts still show, so a look the game set meanwhile
                // isn't overwritten.
                if (part.Renderer != null && ShowsGhost(part.Renderer.sharedMaterials))
                {
                    part.Renderer.sharedMaterials = part.Original;
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons stealth visuals: a part couldn't get its own look back: {ex.Message}");
            }
            foreach (Material ghost in part.Ghosts)
            {
                if (ghost == null)
                {
                    continue;
                }
                // Dropped from the set before being destroyed, so ShowsGhost no longer matches it.
                ghostMaterials.Remove(ghost.Pointer);
                Destroy(ghost);
            }
        }
    }

    private sealed class Part
    {
        public Renderer Renderer = null!;
        public Il2CppReferenceArray<Material> Original = null!;
        public Material[] Ghosts = Array.Empty<Material>();
    }

    /// <summary>What the visuals keep for each hidden player.</summary>
    private sealed class Hidden
    {
        /// <summary>
        /// Starts at 0, so a new hide scans on its first frame.
        /// </summary>
        public float NextScan;
        /// <summary>
        /// Starts at 0, so a new hide eases in from fully visible.
        /// </summary>
        public float Transparency;
        public readonly List<Part> Parts = new();

        // Every renderer already judged.
        public readonly HashSet<nint> Known = new();
    }

    /// <summary>The glow of a wielded Shadow Dagger.</summary>
    private sealed class Held
    {
        public nint Item;
        public EffectLight Glow = null!;
    }
}
