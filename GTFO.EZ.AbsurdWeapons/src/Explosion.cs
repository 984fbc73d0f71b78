// The shared detonation visual: the tripmine's explosion burst plus a short core flash. The pool is
// the tripmine's own, else acquired from the asset shard; any failure degrades to the flash alone
// rather than to nothing.
using System;
using AK;
using AssetShards;
using BepInEx.Logging;
using FX_EffectSystem;
using GameData;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

internal static class Explosion
{
    private const string TripMineExplosion = "Assets/AssetPrefabs/FX_Effects/FX_Tripmine.prefab";

    private static FX_Pool pool;
    private static bool effectFailed;
    private static bool effectLogged;

    internal static void Show(Vector3 position)
    {
        // The sound and flash always play, even when the effect pool is unavailable.
        CellSound.Post(AK.EVENTS.FRAGGRENADEEXPLODE, position);
        // The flash, raised off the ground so a close blast shows.
        BurstFlash.Spawn(position + Vector3.up * 0.3f, new Color(1f, 0.55f, 0.2f), 10f, 10f, 0.35f);
        // After one exception the burst is never tried again this session, so a broken pool can't
        // throw and log on every blast.
        if (effectFailed)
        {
            return;
        }

        try
        {
            if (pool == null)
            {
                // The tripmine's static pool is tried first. It may be null until a mine has
                // exploded, hence the asset shard fallback.
                pool = MineDeployerInstance_Detonate_Explosive.s_explosionPool;
            }

            if (pool == null)
            {
                GameObject prefab = AssetShardManager.GetLoadedAsset<GameObject>(TripMineExplosion, false);
                if (prefab != null)
                {
                    pool = FX_Manager.GetEffectPool(prefab);
                }
            }

            if (!effectLogged)
            {
                effectLogged = true;
                Plugin.Logger.LogInfo(
                    $"GTFO.EZ.AbsurdWeapons grenade explosion effect: {(pool != null ? "trip mine explosion" : "none loaded (flash only)")}.");
            }

            // If no pool loads, it is looked up again on the next blast, since only an exception
            // sets effectFailed.
            pool?.AquireEffect()?.Play(null, position, Quaternion.identity);
        }
        catch (Exception exception)
        {
            effectFailed = true;
            Plugin.Logger.LogWarning(
                $"GTFO.EZ.AbsurdWeapons grenade explosion effect unavailable: {exception.Message}");
        }
    }
}
