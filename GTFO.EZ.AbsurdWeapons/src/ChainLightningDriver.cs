using System;
using System.Collections.Generic;
using BepInEx.Unity.IL2CPP.Utils;
using Enemies;
using GameData;
using Gear;
using Il2CppInterop.Runtime.Attributes;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

// Chain Lightning Gun's stream: while fire is held with the gun wielded and the stream
// is ready (not blocked, poses settled), stream ammo drains every frame, and every
// TickInterval seconds a chain lightning bolt leaves the camera. A tick's damage is the
// gun's per-shot damage scaled by how many shots its fire rate would fit into the tick.
internal sealed class ChainLightningDriver : MonoBehaviour {
    /// <summary>
    /// Only the gun whose archetype persistentID matches this drives a stream; any other wielded
    /// BulletWeapon is ignored.
    /// </summary>
    private const uint ChainLightningGunArchetypeId = 1109;

    private float nextTick;

    public ChainLightningDriver(IntPtr ptr) : base(ptr) {
    }

    private void Update() {
        try {
            PlayerAgent local = PlayerManager.GetLocalPlayerAgent();
            if (local == null || !local.Alive || FocusStateManager.CurrentState != eFocusState.FPS) {
                return;
            }

            if (StreamReadiness.Blocked(local)) {
                return;
            }

            if (!StreamReadiness.IsSettled(local)) {
                return;
            }

            BulletWeapon bw = local.Inventory?.WieldedItem?.TryCast<BulletWeapon>();
            if (bw == null || bw.ArchetypeData == null || bw.ArchetypeData.persistentID != ChainLightningGunArchetypeId) {
                return;
            }

            if (!InputMapper.GetButtonKeyMouse(InputAction.Fire, eFocusState.FPS)) {
                return;
            }

            FPSCamera camera = local.FPSCamera;
            if (camera == null) {
                return;
            }

            // Ammo drains every frame fire is held, not just on ticks, so this runs before the
            // tick check. With no stream ammo left, no bolt fires.
            if (!InfiniteAmmo.HasStreamAmmo(local) || !InfiniteAmmo.Drain(local, Time.deltaTime, true)) {
                return;
            }

            // nextTick starts at 0, so the first held frame fires at once.
            if (Time.time < nextTick) {
                return;
            }

            nextTick = Time.time + TickInterval;
            // Worked example: Damage 10 with ShotDelay 0.1 gives 10 * 0.08 / 0.1 = 8 per tick. The
            // 0.02 floor keeps a zero delay from dividing by zero, capping it at 10 * 0.08 / 0.02
            // = 40.
            float tickDamage = bw.ArchetypeData.Damage * TickInterval / Mathf.Max(0.02f, bw.ArchetypeData.ShotDelay);
            ChainLightning.Fire(
                local,
                camera.Position,
                camera.Forward,
                tickDamage,
                ChainLightningGunArchetypeId,
                bw.MuzzleAlign);
        }
        catch (Exception ex) {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons chain lightning driver failed: {ex.Message}");
            // After any failure, the next bolt waits a second, so a failing Fire is not retried
            // every tick.
            nextTick = Time.time + 1f;
        }
    }

    private const float TickInterval = 0.08f;
}

// Keeps an EffectLight per player in the level, keyed by the player's pointer; the light
// of a player who is no longer in the level, or whose light failed, is put out.
internal sealed partial class ChainLightningGlow : MonoBehaviour {
    internal static readonly Color GlowColor = new(0.6f, 0.3f, 1f);

    private readonly Dictionary<IntPtr, (IntPtr Id, EffectLight Light)> lit = new();

    public ChainLightningGlow(IntPtr ptr) : base(ptr) {
    }

    private void Update() {
        try {
            // The set is built only when some light exists, because with none lit there is nothing
            // to prune.
            HashSet<IntPtr> inLevel = lit.Count > 0 ? new HashSet<IntPtr>() : null;
            Il2CppSystem.Collections.Generic.List<PlayerAgent> players = PlayerManager.PlayerAgentsInLevel;
            if (players != null) {
                foreach (PlayerAgent player in players) {
                    if (player == null) {
                        continue;
                    }

                    inLevel?.Add(player.Pointer);

                    try {
                        Light(player);
                    }
                    catch (Exception ex) {
                        Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons Chain Lightning glow failed: {ex.Message}");
                        // Only the failing player's light goes out; the other players are still
                        // handled this frame.
                        PutOut(player.Pointer);
                    }
                }
            }

            if (inLevel == null) {
                return;
            }

            // Stale keys are gathered first because removing from lit while enumerating its Keys
            // would throw.
            List<IntPtr> gone = null;
            foreach (IntPtr pointer in lit.Keys) {
                if (!inLevel.Contains(pointer)) {
                    (gone ??= new List<IntPtr>()).Add(pointer);
                }
            }

            if (gone != null) {
                foreach (IntPtr pointer in gone) {
                    PutOut(pointer);
                }
            }
        }
        catch (Exception ex) {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons Chain Lightning glow failed: {ex.Message}");
        }
    }

    [HideFromIl2Cpp]
    private void PutOut(IntPtr player) {
        if (!lit.TryGetValue(player, out (IntPtr id, EffectLight light) entry)) {
            return;
        }

        // The entry is dropped before the light is touched, so a light that is already destroyed
        // still leaves the map.
        lit.Remove(player);
        if (entry.light == null) {
            return;
        }

        // Destroy only takes effect at the end of the frame, so the light is dimmed and disabled
        // now.
        entry.light.Intensity = 0f;
        entry.light.enabled = false;
        Destroy(entry.light.gameObject);
    }
}
