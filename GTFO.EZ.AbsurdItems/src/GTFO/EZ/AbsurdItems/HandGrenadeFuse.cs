/*
 * Ages a thrown Hand Grenade by the frame time and blows it up once the age reaches the configured
 * fuse. Before that, Update creates a child light on the first frame and blinks it at an interval
 * from Formulas.GrenadeFlashInterval that shrinks as the fuse runs down. Explode shows the effect,
 * has a single machine deal the area damage, then despawns the grenade through the master or just
 * hides it. The exploded flag stops both later Updates and a second Explode.
 */
using System;
using BepInEx.Core.Logging.Interpolation;
using GameData;
using UnityEngine;

namespace GTFO.EZ.AbsurdItems;

/// <summary>
/// Counts down a Hand Grenade's fuse (HandGrenade.FuseSeconds). A small red light blinks on it,
/// faster and brighter as the fuse runs out, with a beep while the blinks are still slow; when the
/// fuse runs out the grenade explodes.
/// </summary>
internal sealed class HandGrenadeFuse : MonoBehaviour
{
    private static readonly Color FlashColor = new Color(1f, 0.05f, 0.05f, 1f);

    private float age;
    private float nextFlash;
    private bool exploded;
    private bool lit;
    private EffectLight blink;

    public HandGrenadeFuse(IntPtr ptr) : base(ptr)
    {
    }

    private void Update()
    {
        if (exploded)
            return;

        try
        {
            age += Time.deltaTime;
            // The fuse length is read every frame, so a config change takes effect partway through
            // a fuse.
            var limit = HandGrenade.FuseSeconds.Value;
            if (age >= limit)
            {
                Explode();
                return;
            }

            if (blink == null)
            {
                var holder = new GameObject("Blink");
                holder.transform.SetParent(transform, false);
                blink = holder.AddComponent<EffectLight>();
                blink.Color = FlashColor;
                blink.Range = 2.5f;
                blink.enabled = true;
            }

            var interval = Formulas.GrenadeFlashInterval(age, limit);
            // Example with a 3 s fuse at age 1.5: t = 0.5, so the interval is 0.5 - 0.44 × 0.25 =
            // 0.39. The next blink is due at 1.89, and the light goes off from about 1.89 - 0.39 ×
            // 0.55 ≈ 1.68, so it stays lit for roughly the first 45% of each interval.
            if (age >= nextFlash)
            {
                nextFlash = age + interval;
                lit = true;
                // The interval drops to 0.12 once t² = 0.38 / 0.44, which is about 93% of the
                // fuse. The last blinks are therefore silent.
                if (interval > 0.12f)
                    CellSound.Post(AK.EVENTS.DEPLOYER_BEEP_TARGET_ACQUIRED, transform.position);
            }
            else if (lit && age >= nextFlash - interval * 0.55f)
            {
                lit = false;
            }

            blink.transform.position = transform.position + Vector3.up * 0.1f;
            // While lit, brightness grows from 3 at the start of the fuse to 6 at its end.
            blink.Intensity = lit ? 3f + 3f * Mathf.Clamp01(age / limit) : 0f;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdItems Hand Grenade fuse failed: {ex.Message}");
            // Any error during the countdown detonates the grenade straight away.
            Explode();
        }
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private void Explode()
    {
        if (exploded)
            return;
        // The flag is set before any work below, so a failure further down can't make Explode run
        // again.
        exploded = true;

        var position = transform.position;
        Explosion.Show(position);

        var item = GetComponent<Item>();
        try
        {
            // The blast is dealt by whoever holds the grenade on this machine; an unheld one by the host.
            var holder = item != null ? item.Owner : null;
            // Example: a grenade held by a remote player gives null here, so this machine deals no
            // damage. An unheld one gives the master's local agent. Either way only one machine
            // applies the blast.
            var owner = holder != null ? holder.IsLocallyOwned ? holder : null
                : SNetwork.SNet.IsMaster ? Player.PlayerManager.GetLocalPlayerAgent() : null;
            if (owner != null)
                AreaDamage.Apply(position, HandGrenade.BlastRadius.Value, HandGrenade.BlastDamage.Value,
                    HandGrenade.BlastEdgeFraction.Value, HandGrenade.BlastStagger.Value, owner.Cast<Agents.Agent>(), 1203u);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdItems Hand Grenade blast failed: {ex.Message}");
        }

        try
        {
            var pid = item?.ReplicationWrapper?.Replicator;
            if (SNetwork.SNet.IsMaster && pid != null)
            {
                // The despawn goes through the master's replication, and the return skips the
                // local hide below.
                ItemReplicationManager.DeSpawn(pid);
                return;
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems couldn't despawn a Hand Grenade: {ex.Message}");
        }

        // This is reached on clients, when no replicator exists, or when the despawn throws.
        gameObject.SetActive(false);
    }
}
