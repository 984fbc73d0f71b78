using System;
using BepInEx.Unity.IL2CPP.Utils;
using GTFO.API;
using UnityEngine;
using Player;

namespace GTFO.EZ.AbsurdWeapons
{
    /// <summary>
    /// Drives the lasers once a frame - but only while the drawn weapon is one of ours, the
    /// fire button is held in Fps gameplay, and there's a pool to draw from.
    /// </summary>
    internal sealed class LaserDriver : MonoBehaviour
    {
        /// <summary>
        /// Starts at zero, so the first frame the beam runs is a tick.
        /// </summary>
        private float nextTick;

        public LaserDriver(IntPtr ptr) : base(ptr)
        {
        }

        private void Update()
        {
            try
            {
                PlayerAgent player = PlayerManager.GetLocalPlayerAgent();
                if (player == null || !player.Alive || FocusStateManager.CurrentState != eFocusState.FPS)
                {
                    return;
                }

                // A weapon changing hands gets no beam, and a freshly drawn one has to settle
                // before it casts.
                if (StreamReadiness.Blocked(player))
                {
                    return;
                }
                if (!StreamReadiness.IsSettled(player))
                {
                    return;
                }

                Gear.BulletWeapon wielded = player.Inventory?.WieldedItem?.TryCast<Gear.BulletWeapon>();
                GameData.ArchetypeDataBlock archetype = wielded?.ArchetypeData;
                // ForGun is asked before the null checks, so it gets 0 when there's no archetype;
                // kind is used only once all three are present.
                LaserKind kind = LaserGuns.ForGun(archetype?.persistentID ?? 0);
                if (wielded == null || archetype == null || kind == null)
                {
                    return;
                }

                if (!InputMapper.GetButtonKeyMouse(InputAction.Fire, eFocusState.FPS))
                {
                    return;
                }

                FPSCamera camera = player.FPSCamera;
                if (camera == null)
                {
                    return;
                }

                // No ammo in the pool, no beam.
                if (!InfiniteAmmo.HasStreamAmmo(player) || !InfiniteAmmo.Drain(player, Time.deltaTime, armed: true))
                {
                    return;
                }

                // The beam runs every frame; the tick comes round once per shot delay.
                bool tick = Time.time >= nextTick;
                if (tick)
                {
                    // Floored at 0.02 s so a zero or tiny shot delay still spaces ticks, at most
                    // 50 a second. A delay of 0.1 s gives 10.
                    nextTick = Time.time + Mathf.Max(0.02f, archetype.ShotDelay);
                }
                LaserGuns.Tick(
                    kind, player, wielded.MuzzleAlign, camera.Position, camera.Forward,
                    archetype.Damage, 1f, 1f, kind.GunId, tick);
            }
            catch (Exception error)
            {
                Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons laser driver failed: {error.Message}");
                // The driver keeps running after an error, but the next damage tick waits a
                // second.
                nextTick = Time.time + 1f;
            }
        }
    }

    /// <summary>
    /// Keeps weapons that are switched off in the config out of the gear lists the loadout
    /// reads for each slot.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Gear.GearManager), nameof(Gear.GearManager.GetAllGearForSlot))]
    internal static class LoadoutFilter
    {
        private static int _warned;

        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(ref Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Gear.GearIDRange> __result)
        {
            try
            {
                // With nothing registered there is nothing to hide, and the game's array passes
                // through.
                if (__result == null || DataBlocks.InLoadout.Count == 0)
                {
                    return;
                }

                // Hands back a fresh array only if something is filtered out.
                System.Collections.Generic.List<Gear.GearIDRange> kept = null;
                for (int i = 0; i < __result.Length; i++)
                {
                    Gear.GearIDRange item = __result[i];
                    // Null entries and categories with no registered toggle always stay.
                    bool disabled = item != null
                        && DataBlocks.InLoadout.TryGetValue(item.GetCompID(Gear.eGearComponent.Category), out System.Func<bool> on)
                        && !on();
                    // Copying starts only at the first removal: everything before it goes in then,
                    // later keepers one by one.
                    if (disabled && kept == null)
                    {
                        kept = new System.Collections.Generic.List<Gear.GearIDRange>(__result.Length);
                        for (int j = 0; j < i; j++)
                        {
                            kept.Add(__result[j]);
                        }
                    }
                    else if (!disabled)
                    {
                        kept?.Add(item);
                    }
                }

                if (kept != null)
                {
                    // Order is kept: [A, B off, C] becomes [A, C]. With nothing removed, kept
                    // stays null and the original array is returned untouched.
                    __result = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Gear.GearIDRange>(kept.ToArray());
                }
            }
            catch (Exception error)
            {
                // Only the first failure is logged.
                if (_warned++ == 0)
                {
                    Plugin.Logger.LogWarning(
                        $"GTFO.EZ.AbsurdWeapons couldn't hide disabled weapons from the loadout: {error.Message}");
                }
            }
        }
    }
}
