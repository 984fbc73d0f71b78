/*
 * Holds one player's Stim Pack overheal as static state: the damage component being raised
 * (matched by native pointer), how far its HealthMax has been lifted, and the last health sent.
 * BaseMax, SetRaise and DropRaise keep raisedBy and HealthMax in step. End takes the raise off,
 * sends health down to the restored max, logs the end, and resets everything through Clear.
 */
using System;
using UnityEngine;

namespace GTFO.EZ.AbsurdItems;

/// <summary>
/// The Stim Pack's health above max: the owner's max health is raised by the share above it
/// (<c>raisedBy</c>), and dropped back when the overheal ends.
/// </summary>
internal static partial class Overheal
{
    private const float TickSeconds = 1f;
    private const float Epsilon = 0.01f;
    private const int OverhealAttempts = 2;

    private static IntPtr owner;
    private static bool active;
    private static float target;
    private static float raisedBy;
    private static float untilTick;
    private static int attempt;
    private static float lastSent = float.NaN;

    /// <summary>The max health without our raise on it.</summary>
    internal static float BaseMax(Dam_SyncedDamageBase damage)
    {
        // Components other than the raised one carry no raise.
        if (damage.Pointer != owner)
            return damage.HealthMax;
        return damage.HealthMax - raisedBy;
    }

    private static void SetRaise(Dam_SyncedDamageBase damage, float share)
    {
        share = Mathf.Max(0f, share);
        // Only the difference is applied. Example: with raisedBy 20, a new share of 50 adds 30, so
        // repeated calls never stack.
        damage.HealthMax += share - raisedBy;
        raisedBy = share;
    }

    internal static void DropRaise(Dam_SyncedDamageBase damage)
    {
        if (raisedBy > 0f && damage.Pointer == owner)
            SetRaise(damage, 0f);
    }

    internal static void Clear(Dam_SyncedDamageBase sameInstance = null)
    {
        if (sameInstance != null)
            DropRaise(sameInstance);
        // Called without an instance, Clear zeroes raisedBy without touching HealthMax. Drop the
        // raise first, or pass the instance.
        owner = IntPtr.Zero;
        active = false;
        raisedBy = 0f;
        lastSent = float.NaN;
    }

    private static float Current(float health)
    {
        // NaN means nothing has been sent yet. Otherwise the lower value wins: health 150 with
        // lastSent 140 gives 140.
        if (!float.IsNaN(lastSent))
            return Mathf.Min(health, lastSent);
        return health;
    }

    private static void End(Dam_SyncedDamageBase damage, string reason)
    {
        if (raisedBy > 0f && damage.Pointer == owner)
        {
            SetRaise(damage, 0f);
            // Once the max is restored, health above it is sent down to the max.
            if (damage.Health > damage.HealthMax)
                damage.SendSetHealth(damage.HealthMax);
        }

        if (active)
            Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdItems Stim Pack overheal ended: {reason}.");

        Clear();
    }
}
