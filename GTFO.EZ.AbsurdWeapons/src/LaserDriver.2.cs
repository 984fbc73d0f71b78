using BulletWeapon = Gear.BulletWeapon;
using System;
using AGearCategoryDataBlock = GameData.GearCategoryDataBlock;
using GameData;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

// The beam driver for the lasers: while a laser is wielded and fire is
// held, drains its battery and ticks its beam through LaserGuns.
internal sealed class LaserDriver : MonoBehaviour
{
    /// <summary>
    /// Time.time at which the next beam pulse is due; frames in between still tick the beam with
    /// pulse false.
    /// </summary>
    float nextTick;

    public LaserDriver(IntPtr ptr) : base(ptr) { }

    void Update()
    {
        try
        {
            var player = PlayerManager.GetLocalPlayerAgent();

            if (player == null || !player.Alive || FocusStateManager.CurrentState != eFocusState.FPS)
                return;

            if (StreamReadiness.Blocked(player))
                return;

            if (!StreamReadiness.IsSettled(player))
                return;

            var block = player.Inventory?.WieldedItem?.TryCast<BulletWeapon>();
            var ad = block?.ArchetypeData;
            var kind = LaserGuns.ForGun(ad?.persistentID ?? 0);

            // Checked only after the lookups because any step of the ?. chains can be null; a
            // missing archetype looks up id 0.
            if (block == null || ad is null || kind is null)
                return;

            if (!InputMapper.GetButtonKeyMouse(InputAction.FireMouse, eFocusState.FPS))
                return;

            var camera = player.FPSCamera;

            if (camera == null)
                return;

            // The battery drains over the frame's time; the beam pulses
            // at the gun's shot delay.
            if (!InfiniteAmmo.HasStreamAmmo(player) || !InfiniteAmmo.Drain(player, Time.deltaTime, true))
                return;

            // ShotDelay 0.1 gives a pulse at most every 0.1 s; delays under 0.02 are clamped, so
            // there are never more than 50 pulses a second.
            bool pulse = Time.time >= nextTick;

            if (pulse)
                nextTick = Time.time + Mathf.Max(0.02f, ad.ShotDelay);

            LaserGuns.Tick(kind, player, block.MuzzleAlign, camera.Position, camera.Forward,
                ad.Damage, 1f, 1f, kind.GunId, pulse);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons laser driver failed: {ex.Message}");
            // After a failure the next pulse waits a second, so a tick that keeps throwing does
            // not pulse every frame.
            nextTick = Time.time + 1f;
        }
    }
}
