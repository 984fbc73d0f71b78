using System.Collections.Generic;
using Agents;
using BepInEx.Configuration;
using Enemies;
using GameData;
using Gear;
using HarmonyLib;
using Il2CppInterop.Runtime.Attributes;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

// A full-charge Katana slash vaults you forward: the charge press arms a timer, and a release held
// long enough holds the swing back while you dash. The dash ends on contact with an enemy, a wall
// or at its full distance, and then releases the held swing (the game's own damage).
//
// If the held swing can't be released, the dash falls back to a cut around you so the charge never
// silently does nothing.
[HarmonyPatch]
internal static class KatanaDash
{
    internal static ConfigEntry<float> Distance = null!;
    internal static ConfigEntry<float> Seconds = null!;
    internal static ConfigEntry<float> SlashRadius = null!;
    internal static ConfigEntry<float> SlashStagger = null!;

    // A release counts as full charge once this fraction of MaxDamageChargeTime has been held.
    private const float FullChargeLeeway = 0.95f;

    /// <summary>
    /// -1 means no charge press has armed the timer. Each release that reads the timer resets it,
    /// so one charge press judges only one release.
    /// </summary>
    private static float chargeStarted = -1f;

    // Set while the dash releases its own held swing: the prefix lets the state through.
    internal static bool Releasing;

    internal static void Bind(ConfigFile config)
    {
        Distance = config.Bind("Katana", "DashDistance", 10f,
            "Metres the full-charge dash moves you (it stops sooner on contact with an enemy or a wall).");
        Seconds = config.Bind("Katana", "DashSeconds", 0.6f,
            "Seconds the full dash takes (so ~17 m/s at the defaults).");
        SlashRadius = config.Bind("Katana", "DashSlashRadius", 1.2f,
            "How close an enemy has to be to count as contact (the held swing releases).");
        SlashStagger = config.Bind("Katana", "DashSlashStagger", 3f,
            "Stagger multiplier of the fallback cut, if the held swing can't be released.");
    }

    // A charge state of the locally owned Katana (melee archetype block 1002) arms the timer the
    // dash is judged on.
    [HarmonyPatch(typeof(MeleeWeaponFirstPerson), nameof(MeleeWeaponFirstPerson.ChangeState))]
    [HarmonyPostfix]
    private static void AfterChangeState(MeleeWeaponFirstPerson __instance, eMeleeWeaponState newState)
    {
        switch (newState)
        {
            // Both charging states arm the timer. A charge press made while a dash is running
            // doesn't arm it.
            case eMeleeWeaponState.ChargingHeavy or eMeleeWeaponState.ChargingHeavyFire:
                if (__instance.MeleeArchetypeData?.persistentID != 1002u
                    || __instance.Owner == null || !__instance.Owner.IsLocallyOwned || DashRunner.Active)
                {
                    return;
                }
                chargeStarted = Time.time;
                return;
        }
    }

    // The release states of the locally owned Katana: a release held long enough starts the dash
    // and holds the swing back (returning false skips the original state change); anything else
    // goes through. While a dash runs, the Katana's release states wait for it.
    [HarmonyPatch(typeof(MeleeWeaponFirstPerson), nameof(MeleeWeaponFirstPerson.ChangeState))]
    [HarmonyPrefix]
    private static bool BeforeChangeState(MeleeWeaponFirstPerson __instance, eMeleeWeaponState newState)
    {
        try
        {
            // Releasing is checked first, so the dash's own re-entry into the held state passes
            // straight through instead of being judged again.
            if (Releasing || (newState != eMeleeWeaponState.FullChargeAttack
                && newState != eMeleeWeaponState.HeavyAttackWindup))
            {
                return true;
            }
            MeleeArchetypeDataBlock? archetype = __instance.MeleeArchetypeData;
            if (archetype == null || archetype.persistentID != 1002u)
            {
                return true;
            }
            PlayerAgent? owner = __instance.Owner;
            if (owner == null || !owner.IsLocallyOwned)
            {
                return true;
            }
            // Further Katana releases are swallowed while a dash runs, so no second swing fires
            // mid-dash.
            if (DashRunner.Active)
            {
                return false;
            }
            if (chargeStarted < 0f)
            {
                return true; // no charge press armed the timer
            }
            float heldFor = Time.time - chargeStarted;
            // The timer is reset before the full-charge test, so a short release disarms it too.
            chargeStarted = -1f;
            MeleeAnimationSetDataBlock? animations = GameDataBlockBase<MeleeAnimationSetDataBlock>.GetBlock(
                archetype.MeleeAnimationSet);
            // Without an animation block, a full charge counts as 1 s. At the 0.95 leeway, the log
            // then calls 0.95 s held a dash.
            float fullCharge = animations != null ? animations.MaxDamageChargeTime : 1f;
            Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons Katana charge released after " +
                $"{heldFor:0.00} s (full charge {fullCharge:0.00} s)" +
                $"{(heldFor < fullCharge * FullChargeLeeway ? " - not full, a normal swing" : " - dash, swing held")}.");
            if (!Formulas.IsFullCharge(heldFor, fullCharge, FullChargeLeeway))
            {
                return true;
            }
            Vector3 direction = owner.FPSCamera != null ? owner.FPSCamera.Forward : owner.transform.forward;
            // The direction is flattened so the dash stays on the ground plane. Looking almost
            // straight up or down leaves a near-zero vector, and the release becomes a normal
            // swing.
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f)
            {
                return true;
            }
            DashRunner.Start(owner, __instance, newState, direction.normalized,
                archetype.ChargedAttackDamage, archetype.persistentID);
            // Skipping the state change holds the swing back. DashRunner.Finish enters this same
            // state when the dash ends.
            return false;
        }
        catch (System.Exception error)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons Katana dash failed: {error}");
            // On any failure the original state change runs, so the swing still happens.
            return true;
        }
    }
}

// Per-frame dash: a sphere cast ahead stops it when an enemy is at hand, a smaller cast stops it
// short of a wall, and the end releases the held swing via ChangeState, so the game's own
// animation and damage apply.
internal sealed class DashRunner : MonoBehaviour
{
    /// <summary>
    /// The dash state is static, so only one dash runs at a time, and a non-null player is what
    /// marks it active.
    /// </summary>
    private static PlayerAgent? player;
    private static MeleeWeaponFirstPerson? weapon;
    private static eMeleeWeaponState releaseState;
    private static Vector3 direction;
    private static float left;
    private static float damage;
    private static uint gearCategoryId;
    private static Vector3 startPosition;

    // The wall probe and the gap the dash keeps to a wall.
    private const float WallProbeRadius = 0.3f;
    private const float WallSkin = 0.15f;

    internal static bool Active => player != null;

    public DashRunner(System.IntPtr ptr) : base(ptr) { }

    [HideFromIl2Cpp]
    internal static void Start(PlayerAgent owner, MeleeWeaponFirstPerson katana, eMeleeWeaponState release, Vector3 dir, float slashDamage, uint categoryId)
    {
        player = owner;
        weapon = katana;
        releaseState = release;
        direction = dir;
        left = KatanaDash.Seconds.Value;
        damage = slashDamage;
        gearCategoryId = categoryId;
        startPosition = owner.Position;
    }

    private void Update()
    {
        if (player == null) return;
        try
        {
            if (!player.Alive) { Finish("you died"); return; }
            // This guards the speed division below against zero or negative seconds.
            if (KatanaDash.Seconds.Value <= 0f) { Finish("DashSeconds is 0"); return; }
            // dt is capped at the time left, so the last step doesn't overshoot the full distance.
            // At the defaults the speed is 10 / 0.6 ≈ 16.7 m/s, about 0.28 m per frame at 60 fps.
            float dt = Mathf.Min(Time.deltaTime, left);
            left -= dt;
            Vector3 from = player.Position;
            float move = KatanaDash.Distance.Value / KatanaDash.Seconds.Value * dt;
            bool enemyAhead = false;
            // The probe starts one metre above the player's position and reaches only as far as
            // this frame's step.
            if (Physics.SphereCast(from + Vector3.up, KatanaDash.SlashRadius.Value, direction,
                out RaycastHit hit, move, LayerManager.MASK_ENEMY_DAMAGABLE))
            {
                EnemyAgent? enemy = hit.collider.GetComponent<Dam_EnemyDamageLimb>()?.m_base?.Owner;
                enemyAhead = enemy != null && enemy.Alive;
            }
            // An enemy in reach shortens the step to the hit distance, and the wall probe is
            // skipped.
            if (enemyAhead) move = hit.distance;
            RaycastHit wall = default;
            bool wallAhead = !enemyAhead
                && Physics.SphereCast(from + Vector3.up, WallProbeRadius, direction,
                    out wall, move + WallSkin, LayerManager.MASK_WORLD);
            if (wallAhead)
            {
                // The step stops WallSkin short of the wall. The clamp keeps it from going
                // backwards when the player is already closer than that.
                move = Mathf.Max(0f, wall.distance - WallSkin);
            }
            player.PlayerCharacterController?.Move(direction * move);
            // A sphere cast ignores colliders it starts inside, so the overlap check catches
            // enemies already touching the player.
            if (enemyAhead || EnemyTouching(from)) { Finish("an enemy"); return; }
            if (wallAhead) { Finish("a wall"); return; }
            if (left <= 0f) Finish("its full distance");
        }
        catch (System.Exception error)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons Katana dash step failed: {error.Message}");
            Finish("an error");
        }
    }

    [HideFromIl2Cpp]
    private static void Finish(string contact)
    {
        PlayerAgent? owner = player;
        MeleeWeaponFirstPerson? swing = weapon;
        // The state is cleared before the release, so Update stops on the next frame and a throw
        // during the release can't leave the dash running.
        player = null;
        weapon = null;
        if (owner == null) return;
        Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons Katana dash: contact with {contact} after " +
            $"{Vector3.Distance(startPosition, owner.Position):0.0} m - swing released.");
        try
        {
            // Re-enter the held release state; the prefix lets it through while Releasing is set.
            KatanaDash.Releasing = true;
            // Releasing lets the prefix pass this call through. The finally block resets it so
            // later releases are judged again.
            swing?.ChangeState(releaseState);
        }
        catch (System.Exception error)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons Katana couldn't release its held swing ({error.Message}) - cutting instead.");
            if (owner.Alive) FallbackCut(owner);
        }
        finally { KatanaDash.Releasing = false; }
    }

    [HideFromIl2Cpp]
    private static bool EnemyTouching(Vector3 from)
    {
        // This is called only from Update while player is set, before Finish clears it.
        Vector3 point = player!.Position + Vector3.up;
        // The capsule spans this frame's whole path, from its starting point to where the move
        // left the player.
        foreach (Collider target in Physics.OverlapCapsule(from + Vector3.up, point,
            KatanaDash.SlashRadius.Value, LayerManager.MASK_ENEMY_DAMAGABLE))
        {
            EnemyAgent? enemy = target.GetComponent<Dam_EnemyDamageLimb>()?.m_base?.Owner;
            if (enemy != null && enemy.Alive) return true;
        }
        return false;
    }

    // Fallback: every living enemy around the player takes one BulletDamage at the nearest point
    // of its hit collider, once per enemy.
    [HideFromIl2Cpp]
    private static void FallbackCut(PlayerAgent owner)
    {
        Vector3 start = owner.Position + Vector3.up;
        // An enemy can have several limb colliders in range, and the pointer set gives it only one
        // hit.
        HashSet<System.IntPtr> struck = new();
        // The radius is half a metre wider than the contact radius, which makes it 1.7 m at the
        // defaults.
        foreach (Collider hit in Physics.OverlapSphere(start, KatanaDash.SlashRadius.Value + 0.5f,
            LayerManager.MASK_ENEMY_DAMAGABLE))
        {
            Dam_EnemyDamageLimb? limb = hit.GetComponent<Dam_EnemyDamageLimb>();
            EnemyAgent? enemy = limb?.m_base?.Owner;
            if (limb == null || enemy == null || !enemy.Alive
                || !struck.Add(enemy.Pointer)) continue;
            limb.BulletDamage(damage, owner.Cast<Agent>(), hit.ClosestPoint(start), direction,
                -direction, false, KatanaDash.SlashStagger.Value, 1f, gearCategoryId);
        }
    }
}
