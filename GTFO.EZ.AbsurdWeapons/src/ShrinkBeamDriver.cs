using System;
using Agents;
using BepInEx.Logging;
using Gear;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

// The shrink beam (persistentID 1119): a ray along the aim while the fire button is held, but each
// victim is shrunk instead of killed, over in ShrinkBeam.cs. Driven off Update.
internal sealed class ShrinkBeamDriver : MonoBehaviour
{
    // bounds the scan cost: ammo still drains every frame, only the scan steps.
    private float nextTick;

    /// <summary>
    /// Il2CppInterop needs this pointer constructor to wrap the native object behind a
    /// MonoBehaviour registered from managed code.
    /// </summary>
    public ShrinkBeamDriver(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        try
        {
            var player = PlayerManager.GetLocalPlayerAgent();
            if (player == null || !player.Alive || FocusStateManager.CurrentState != eFocusState.FPS) return;
            if (StreamReadiness.Blocked(player)) return;
            if (!StreamReadiness.IsSettled(player)) return;
            var weapon = player.Inventory?.WieldedItem?.TryCast<BulletWeapon>();
            if (weapon == null || weapon.ArchetypeData?.persistentID != 1119u) return;

            if (!InputMapper.GetButtonKeyMouse(InputAction.Fire, eFocusState.FPS)) return;
            var fpc = player.FPSCamera;
            if (fpc == null) return;

            if (!InfiniteAmmo.HasStreamAmmo(player)) return;
            // Ammo is drained by the frame's deltaTime before the scan gate, so holding the
            // trigger costs the same whatever the tick rate; a failed drain stops the beam that
            // frame.
            if (!InfiniteAmmo.Drain(player, Time.deltaTime, true)) return;
            var dt = ShrinkBeam.TickSeconds;
            // Only the scan is gated: Tick still runs every frame with scan false, so the beam
            // keeps being driven between scans.
            var scan = Time.time >= nextTick;
            if (scan) nextTick = Time.time + dt;
            ShrinkBeam.Tick(player, fpc.Position, fpc.Forward, weapon.MuzzleAlign, dt,
                gearCategoryId: weapon.ArchetypeData.persistentID, applyShrink: scan);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons shrink beam driver failed: {ex.Message}");
            // After an exception the next scan is pushed a second out, so a repeating failure logs
            // about once a second instead of every frame.
            nextTick = Time.time + 1f;
        }
    }
}

// Runs always, independent of the aim path. Regrowth keeps time whether the gun is wielded or not,
// and stepping on a shrunk enemy counts on foot.
internal sealed class ShrinkRegrowth : MonoBehaviour
{
    public ShrinkRegrowth(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        try
        {
            // Regrowth takes the real frame time, not the beam tick, so shrunk enemies recover at
            // the same rate whether anyone is firing.
            ShrinkBeam.Regrow(Time.deltaTime);
            ShrinkBeam.CheckStepOn();
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons shrink regrowth failed: {ex.Message}");
        }
    }
}
