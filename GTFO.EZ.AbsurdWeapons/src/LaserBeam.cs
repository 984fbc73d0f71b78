#nullable enable

using System;
using System.Collections.Generic;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

/// One player's laser beam: a hitscan drawn as a red line with a burn tail where it
/// lands. The ticks show it while a key stays down; the moment they stop it fades
/// out on its own. Lines and lights are plain objects the mod owns. Tick hits and
/// syncing are in LaserGuns.cs.
internal sealed class LaserBeam : MonoBehaviour
{
    const float HoldSeconds = 0.25f;
    const float SparkSeconds = 0.06f;
    static readonly Color BeamColor = new(1f, 0.15f, 0.1f, 1f);
    static readonly Color BurnColor = new(1f, 0.45f, 0.1f, 1f);
    static readonly Color HotColor = new(1f, 0.85f, 0.6f, 1f);
    /// <summary>
    /// One beam per player lookup. Local owners without a network owner all use key 0 and share one
    /// beam.
    /// </summary>
    static readonly Dictionary<ulong, LaserBeam> beams = new();
    const string TripMinePrefab = "Assets/AssetPrefabs/Items/Tools/MineDeployer/TripMine_1.prefab";
    static Material? material;
    static bool materialLogged;
    static bool sparkFailed;
    LineRenderer? line;
    LineRenderer? hotSpot;
    EffectLight? glow;
    LaserKind? kind;
    Player.PlayerAgent? owner;
    BeamHit hit;
    Vector3 start;
    Vector3 end;
    Vector3 normal;
    float lastTick;
    float nextSpark;
    int sparkCount;

    public LaserBeam(IntPtr ptr) : base(ptr)
    {
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    internal static void Show(ulong player, LaserKind kind, Player.PlayerAgent? owner, Vector3 start, Vector3 end, BeamHit hit, Vector3 normal)
    {
        // The hum loop: touched on every draw, it stops itself a moment after drawing stops.
        LoopSounds.Touch("laser:" + player, Sounds.LaserLoopStart.Value, Sounds.LaserLoopStop.Value, start);
        // The explicit null check also catches a beam whose Unity object was destroyed, and
        // rebuilds it.
        if (!beams.TryGetValue(player, out var beam) || beam == null)
        {
            var go = new GameObject("GTFO.EZ.AbsurdWeapons Laser Beam");
            beam = go.AddComponent<LaserBeam>();
            beam.line = NewLine(go);
            var burnGo = new GameObject("GTFO.EZ.AbsurdWeapons Laser Burn");
            burnGo.transform.SetParent(go.transform, false);
            beam.hotSpot = NewLine(burnGo);
            beam.glow = burnGo.AddComponent<EffectLight>();
            beam.glow.Color = BurnColor;
            beam.glow.Range = 3f;
            // The glow starts dark. Draw gives it an intensity only when the beam lands on
            // something.
            beam.glow.Intensity = 0f;
            beam.glow.enabled = true;
            beams[player] = beam;
        }
        beam.kind = kind;
        beam.owner = owner;
        beam.start = start;
        beam.end = end;
        beam.hit = hit;
        beam.normal = normal;
        beam.line!.startWidth = kind.Width;
        beam.line.endWidth = kind.Width;
        beam.line.startColor = BeamColor;
        beam.line.endColor = BeamColor;
        beam.line.enabled = true;
        // Refreshing lastTick keeps the beam alive. Update hides it once 0.25 s pass without
        // another Show.
        beam.lastTick = Time.time;
        beam.Draw();
    }

    // A LineRenderer with the trip mine's beam material.
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    static LineRenderer NewLine(GameObject go)
    {
        var lr = go.AddComponent<LineRenderer>();
        lr.positionCount = 2;
        // World-space points, so the positions set in Draw don't depend on where the GameObject
        // sits.
        lr.useWorldSpace = true;
        lr.numCapVertices = 4;
        lr.material = BeamMaterial();
        lr.enabled = false;
        return lr;
    }

    void Update()
    {
        try
        {
            if (line == null || !line.enabled)
            {
                return;
            }
            if (Time.time - lastTick > HoldSeconds)
            {
                line.enabled = false;
                hotSpot!.enabled = false;
                glow!.Intensity = 0f;
                return;
            }
            // Re-trace from the wielder's live camera so the beam follows their aim
            // between ticks instead of freezing where it was drawn.
            if (owner?.FPSCamera is { } cam)
            {
                // Re-tracing here only draws, while damage stays with the ticks in LaserGuns.
                // Remote beams have no owner and keep their sent endpoints.
                var muz = owner.Inventory?.WieldedItem?.TryCast<Gear.BulletWeapon>()?.MuzzleAlign;
                (start, end, hit, normal, _) = LaserGuns.Trace(kind!, cam.Position, cam.Forward, owner, muz);
            }
            Draw();
            Burn();
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons laser beam failed: {e.Message}");
            // A disabled line makes Update return early until the next Show turns it back on.
            if (line != null)
            {
                line.enabled = false;
            }
        }
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    void Draw()
    {
        line!.SetPosition(0, start);
        line.SetPosition(1, end);
        if (hit == BeamHit.Miss)
        {
            hotSpot!.enabled = false;
            glow!.Intensity = 0f;
            return;
        }
        // An orange spot at the impact, flickering each draw, lit by the glow.
        var r = kind!.Width * UnityEngine.Random.Range(5f, 9f);
        var dir = (end - start).normalized;
        hotSpot!.startWidth = r;
        hotSpot.endWidth = r * 0.6f;
        hotSpot.startColor = HotColor;
        hotSpot.endColor = BurnColor;
        // The spot runs from 2 cm back along the beam to 3 cm out along the surface normal, so it
        // sits across the surface instead of inside it.
        hotSpot.SetPosition(0, end - dir * 0.02f);
        hotSpot.SetPosition(1, end + normal * 0.03f);
        hotSpot.enabled = true;
        glow!.transform.position = end + normal * 0.15f;
        glow.Intensity = UnityEngine.Random.Range(2.5f, 5f);
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    void Burn()
    {
        // sparkFailed is static, so one failed effect call turns sparks off for every beam for the
        // rest of the session.
        if (hit == BeamHit.Miss || sparkFailed || Time.time < nextSpark)
        {
            return;
        }
        // Each beam spawns at most one spark per 0.06 s.
        nextSpark = Time.time + SparkSeconds;
        try
        {
            // LookRotation needs a non-zero direction, so a near-zero normal falls back to world
            // up.
            var rot = Quaternion.LookRotation(normal.sqrMagnitude > 0.01f ? normal : Vector3.up);
            // The test reads the count before the increment: sparks 0, 6, 12 and so on flare. The
            // enemy effect below uses the new count, so it fires on every third spark.
            var flare = sparkCount++ % 6 == 0;
            FX_EffectSystem.FX_Manager.PlayEffect(false, FX_EffectSystem.FX_GroupName.IMPACT, end, rot, flare);
            if (hit == BeamHit.Enemy && sparkCount % 3 == 0)
            {
                FX_EffectSystem.FX_Manager.PlayEffect(false, FX_EffectSystem.FX_GroupName.OTWDAMAGE, end, rot, false);
            }
        }
        catch (Exception e)
        {
            sparkFailed = true;
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons laser sparks unavailable: {e.Message}");
        }
    }

    // The beam wears the trip mine's own material: taken from the trip mine prefab,
    // from a placed mine, or failing both a plain colored Sprites/Default line.
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    static Material BeamMaterial()
    {
        // Cached in a static field, so every line of every beam shares one material.
        if (material != null)
        {
            return material;
        }
        string source;
        try
        {
            material = AssetShards.AssetShardManager.GetLoadedAsset<GameObject>(TripMinePrefab, false)?.GetComponentInChildren<MineDeployerInstance_Detect_Laser>(true)?.m_lineRenderer?.sharedMaterial;
            source = "trip mine prefab";
        }
        catch (Exception)
        {
            // If the prefab lookup throws, the placed-mine search below still runs.
            source = "";
        }
        if (material == null)
        {
            material = UnityEngine.Object.FindObjectOfType<MineDeployerInstance_Detect_Laser>()?.m_lineRenderer?.sharedMaterial;
            source = "placed trip mine";
        }
        if (material == null)
        {
            material = new Material(Shader.Find("Sprites/Default")) { color = BeamColor };
            source = "fallback (Sprites/Default)";
        }
        if (!materialLogged)
        {
            // Logged once, with whichever source supplied the material.
            materialLogged = true;
            Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons laser beam material: {source}, shader '{material.shader?.name}'.");
        }
        return material;
    }
}
