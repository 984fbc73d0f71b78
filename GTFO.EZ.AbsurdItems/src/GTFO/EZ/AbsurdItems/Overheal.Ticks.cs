using UnityEngine;

namespace GTFO.EZ.AbsurdItems;

// The Stim Pack's overheal: granted by the injection's heal, drained once a tick.
internal static partial class Overheal
{
    /// <summary>
    /// A Stim Pack's heal of <paramref name="addHealth"/>: what goes above the base max, up to MaxHealthPercent of it,
    /// raises the max so the heal lands, and starts the drain.
    /// </summary>
    internal static void Grant(Dam_SyncedDamageBase damage, float addHealth)
    {
        float baseMax = BaseMax(damage);
        float cap = baseMax * StimPack.MaxHealthPercent.Value / 100f;
        float health = damage.Pointer == owner ? Current(damage.Health) : damage.Health;
        float want = Mathf.Min(health + addHealth, Mathf.Max(cap, baseMax));
        if (want <= baseMax + Epsilon)
            return; // a heal within max needs nothing of ours

        if (damage.Pointer != owner)
            Clear();
        owner = damage.Pointer;
        SetRaise(damage, want - baseMax);
        active = true;
        target = want;
        lastSent = float.NaN;
        untilTick = Time.time + TickSeconds;
        Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdItems Stim Pack overheal: {want:0.#} of {baseMax:0.#} max health.");
    }

    /// <summary>Once a tick, health above the base max drains by DrainPercentPerSecond of it and the new value is sent; at max it ends.</summary>
    internal static void Tick(Dam_PlayerDamageLocal damage)
    {
        if (!active || damage.Pointer != owner || Time.time < untilTick)
            return;
        untilTick = Time.time + TickSeconds;

        float baseMax = BaseMax(damage);
        float health = Current(damage.Health);
        if (health <= baseMax + Epsilon)
        {
            End(damage, "health is back at max");
            return;
        }

        float drain = baseMax * StimPack.DrainPercentPerSecond.Value / 100f * TickSeconds;
        target = Mathf.Max(baseMax, Mathf.Min(target, health) - drain);
        SetRaise(damage, target - baseMax);
        damage.SendSetHealth(target);
        lastSent = target;
        if (target <= baseMax + Epsilon)
            End(damage, "drained");
    }
}
