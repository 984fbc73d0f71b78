using AssetShards;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GTFO.EZ.AbsurdItems;

/// <summary>
/// A small visible grenade for the Hand Grenade: a copy of the first loaded Consumable_LockMelter
/// prefab's meshes, sharing the prefab's materials without changing them. A small capsule is the
/// fallback if none of those assets are loaded.
/// </summary>
internal static class GrenadeModel
{
    private static readonly string[] LockMelterPrefabs =
    {
        "Assets/AssetPrefabs/Items/Consumables/LockMelter/Consumable_LockMelter_Pickup.prefab",
        "Assets/AssetPrefabs/Items/Consumables/LockMelter/Consumable_LockMelter.prefab",
        "Assets/AssetPrefabs/Items/Consumables/LockMelter/Consumable_LockMelter_FirstPerson.prefab",
    };

    private static bool logged;

    /// <summary>The Frag Grenade is the melter's shape; the Plasma Grenade a small sphere in the shared glow material.</summary>
    internal static void Build(Transform parent, GrenadeKind kind)
    {
        if (kind == GrenadeKind.Frag)
        {
            Build(parent);
            return;
        }
        var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        Object.Destroy(sphere.GetComponent<Collider>());
        sphere.transform.SetParent(parent, false);
        sphere.transform.localScale = new Vector3(0.12f, 0.12f, 0.12f);
        (sphere.GetComponent<Renderer>() ?? sphere.AddComponent<MeshRenderer>()).sharedMaterial = HaloGrenade.GlowMaterial();
    }

    /// <summary>Copies the melter's meshes into <paramref name="parent"/>, or adds the fallback capsule if unavailable.</summary>
    internal static void Build(Transform parent)
    {
        string source = "fallback capsule";
        try
        {
            foreach (var path in LockMelterPrefabs)
            {
                var prefab = AssetShardManager.GetLoadedAsset<GameObject>(path, false);
                if (prefab == null)
                    continue;
                var root = prefab.transform;
                int meshes = 0;
                foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    var renderer = filter.GetComponent<MeshRenderer>();
                    if (filter.sharedMesh == null || renderer == null)
                        continue;
                    // This maps each mesh into the prefab root's space, so the copy keeps the
                    // layout the parts had in the prefab.
                    var local = root.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                    var part = new GameObject("Part");
                    part.transform.SetParent(parent, false);
                    part.transform.localPosition = local.GetColumn(3);
                    part.transform.localRotation = local.rotation;
                    part.transform.localScale = local.lossyScale;
                    part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    // Materials are shared rather than copied, so the prefab's materials are never
                    // changed.
                    part.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                    meshes++;
                }
                // A prefab with no usable meshes falls through to the next path.
                if (meshes == 0)
                    continue;
                source = $"{path} ({meshes} meshes)";
                return;
            }
            var capsule = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            // The capsule's collider is removed so the model does not collide with anything.
            Object.Destroy(capsule.GetComponent<Collider>());
            capsule.transform.SetParent(parent, false);
            capsule.transform.localScale = new Vector3(0.12f, 0.12f, 0.12f);
        }
        finally
        {
            if (!logged)
            {
                logged = true;
                Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdItems Hand Grenade model: {source}.");
            }
        }
    }
}
