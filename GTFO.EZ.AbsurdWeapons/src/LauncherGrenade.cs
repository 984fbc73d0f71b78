// The Grenade Launcher: fires a fused fragmentation grenade on a lobbed arc that bounces off the
// world, blinks a red LED ever faster as its fuse runs out, and explodes at the fuse's end or on
// hitting an enemy or another player. The blast is AreaDamage's falloff from BlastDamage at the
// center to BlastEdgeFraction of it at BlastRadius.
//
// The model is the consumable lock melter: the prefab's meshes and transforms, copied under a plain
// empty.
using System;
using System.Collections.Generic;
using Agents;
using AK;
using AssetShards;
using BepInEx.Configuration;
using GTFO.API;
using Il2CppInterop.Runtime.Attributes;
using WelraDor.GTFO.Shared;
using Player;
using SNetwork;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace GTFO.EZ.AbsurdWeapons;

// A launched grenade: on its own it only flies, bounces, blinks, and keeps its fuse - the thrower's
// machine damages (so one detonation happens there and is broadcast; a received grenade detonates
// blastless if its matching message is late).
internal sealed class LauncherGrenade : MonoBehaviour
{
    private const float Radius = 0.12f;              // world-collision sphere
    private const float RestSpeed = 1.2f;            // below this, on the floor: rest until struck

    // How long past the fuse a received grenade waits for the thrower's detonation before it shows
    // its own.
    private const float RemoteGraceSeconds = 0.75f;

    // The LED's and the flash light's red.
    private static readonly Color FlashColor = new Color(1f, 0.05f, 0.05f, 1f);
    private static readonly string[] LockMelterPrefabs =
    {
        "Assets/AssetPrefabs/Items/Consumables/LockMelter/Consumable_LockMelter_Pickup.prefab",
        "Assets/AssetPrefabs/Items/Consumables/LockMelter/Consumable_LockMelter.prefab",
        "Assets/AssetPrefabs/Items/Consumables/LockMelter/Consumable_LockMelter_FirstPerson.prefab"
    };
    private static bool modelLogged;
    private static Material ledMaterial;

    private static readonly Dictionary<uint, LauncherGrenade> live = new();

    // Received grenades that ran out their fuse here before the thrower's detonation arrived: that
    // late message then shows nothing more.
    private static readonly HashSet<uint> selfDetonated = new();

    private uint id;
    private uint gearCategoryId;
    private PlayerAgent owner;
    private Vector3 velocity;
    private GrenadeFlight flight;
    private Vector3 spinAxis;
    private float age;
    private float spinSpeed;
    private float nextFlash;
    private float lastBounceSound;
    private bool resting;
    private bool exploded;
    private bool lit;
    private EffectLight light;
    private LineRenderer led;

    public LauncherGrenade(IntPtr ptr) : base(ptr)
    {
    }

    // owner is the thrower on the thrower's own machine, null for a grenade received from another.
    [HideFromIl2Cpp]
    internal static void Spawn(uint id, PlayerAgent owner, Vector3 position, Vector3 velocity,
        GrenadeFlight flight, uint gearCategoryId = 0)
    {
        GameObject holder = new("GTFO.EZ.AbsurdWeapons Launcher Grenade");
        holder.transform.position = position;
        BuildModel(holder.transform);
        LauncherGrenade component = holder.AddComponent<LauncherGrenade>();
        component.id = id;
        component.gearCategoryId = gearCategoryId;
        component.owner = owner;
        component.velocity = velocity;
        component.flight = flight;
        component.spinAxis = Random.onUnitSphere;
        component.spinSpeed = Random.Range(360f, 900f);

        GameObject flash = new("Flash");
        flash.transform.SetParent(holder.transform, false);
        component.light = flash.AddComponent<EffectLight>();
        component.light.Color = FlashColor;
        component.light.Range = 2.5f;
        component.light.Intensity = 0f;
        component.light.enabled = true;

        component.led = flash.AddComponent<LineRenderer>();
        component.led.positionCount = 2;
        component.led.useWorldSpace = true;
        component.led.numCapVertices = 4;
        component.led.startWidth = component.led.endWidth = 0.09f;
        component.led.startColor = component.led.endColor = FlashColor;
        component.led.material = LedMaterial();
        component.led.enabled = false;

        // A repeated id replaces the earlier entry, and that grenade is then left out of the
        // registry.
        live[id] = component;
    }

    [HideFromIl2Cpp]
    internal static void Detonate(uint id, Vector3 position)
    {
        // The null check catches a Unity object destroyed without leaving the registry; its
        // fake-null reference compares equal to null.
        if (live.TryGetValue(id, out LauncherGrenade grenade) && grenade != null)
        {
            // The thrower's position is snapped to before exploding, so every machine shows the
            // blast where the damage was dealt.
            grenade.transform.position = position;
            grenade.Explode(true);
        }
        else if (!selfDetonated.Remove(id))
        {
            Explosion.Show(position);   // no grenade here to detonate: only the blast remains
        }
    }

    private void Update()
    {
        if (exploded)
        {
            return;
        }

        try
        {
            float dt = Time.deltaTime;
            age += dt;
            Flash();
            bool remote = owner == null;
            // A received grenade waits the extra grace (2.5 + 0.75 s by default) so the thrower's
            // message usually arrives first and sets the position. Only after that does it go off
            // on its own.
            if (age >= (remote ? flight.Fuse + RemoteGraceSeconds
                               : flight.Fuse))
            {
                Explode(false);
            }
            else if (!resting)
            {
                Fly(dt);
            }
        }
        catch (Exception exception)
        {
            Plugin.Logger.LogError(
                $"GTFO.EZ.AbsurdWeapons launcher grenade failed: {exception.Message}");
            // Marking it exploded first stops any later Update on this component from running
            // again before Destroy takes effect.
            exploded = true;
            live.Remove(id);
            Object.Destroy(gameObject);
        }
    }

    [HideFromIl2Cpp]
    private void Fly(float dt)
    {
        velocity += Vector3.down * (flight.Gravity * dt);
        Vector3 start = transform.position;
        Vector3 motion = velocity * dt;
        float distance = motion.magnitude;
        // Below 0.1 mm of motion the cast direction would come from a near-zero vector, so the
        // frame is skipped.
        if (distance < 1e-4f)
        {
            return;
        }

        Vector3 dir = motion / distance;
        bool worldHit = Physics.SphereCast(start, Radius, dir, out RaycastHit wall, distance,
            LayerManager.MASK_WORLD);
        // Only a target nearer than the wall counts, so grenades never explode through walls.
        float travel = worldHit ? wall.distance : distance;
        // Only the thrower checks for enemy and player hits. Received grenades fly through targets
        // and wait for the detonation message.
        if (owner != null
            && Physics.SphereCast(start, Radius, dir, out RaycastHit enemy, distance,
                LayerManager.MASK_ENEMY_DAMAGABLE)
            && (!worldHit || enemy.distance < travel))
        {
            transform.position = enemy.point;
            Explode(false);
        }
        else if (owner != null
                 && ProjectileHits.OtherPlayer(start, Radius, dir, distance, owner, out RaycastHit player)
                 && (!worldHit || player.distance < travel))
        {
            transform.position = player.point;
            Explode(false);
        }
        else if (worldHit)
        {
            // Pushed out along the normal by a little more than the radius, so the next cast
            // doesn't start inside the wall.
            transform.position = wall.point + wall.normal * (Radius + 0.01f);
            velocity = Vector3.Reflect(velocity, wall.normal) * flight.Bounciness;
            spinSpeed *= 0.7f;
            // Below 2 m/s, or within 0.1 s of the last bounce, the sound is skipped, so a grenade
            // rattling in a corner doesn't spam it.
            if (velocity.magnitude > 2f && age - lastBounceSound > 0.1f)
            {
                lastBounceSound = age;
                CellSound.Post(AK.EVENTS.FRAGGRENADEBOUNCE, wall.point);
            }

            // It rests only on floor-like surfaces (normal up past about 45 degrees) once slower
            // than RestSpeed; on walls and slopes it keeps bouncing.
            if (wall.normal.y > 0.7f && velocity.magnitude < RestSpeed)
            {
                resting = true;
                velocity = Vector3.zero;
            }
        }
        else
        {
            transform.position = start + motion;
            transform.Rotate(spinAxis, spinSpeed * dt, Space.World);
        }
    }

    [HideFromIl2Cpp]
    private void Flash()
    {
        // Clamped so the light's brightness stops at 6 once the fuse has run out (a received
        // grenade outlives it by the grace).
        float fraction = Mathf.Clamp01(age / flight.Fuse);
        // The blink interval shortens as the fuse runs out (Formulas.GrenadeFlashInterval).
        float interval = Formulas.GrenadeFlashInterval(age, flight.Fuse);
        if (age >= nextFlash)
        {
            nextFlash = age + interval;
            lit = true;
            // A beep per blink, unless the blinks come too fast for one.
            if (interval > 0.12f)
            {
                CellSound.Post(AK.EVENTS.DEPLOYER_BEEP_TARGET_ACQUIRED, transform.position);
            }
        }
        else if (lit && age >= nextFlash - interval * 0.55f)
        {
            lit = false;
        }

        Vector3 position = transform.position;
        light.transform.position = position + Vector3.up * 0.1f;
        // Brightness rises from 3 at launch to 6 at the fuse's end.
        light.Intensity = lit ? 3f + 3f * fraction : 0f;
        led.enabled = lit;
        if (lit)
        {
            led.SetPosition(0, position - Vector3.up * 0.02f);
            led.SetPosition(1, position + Vector3.up * 0.02f);
        }
    }

    // Removes the grenade and shows the blast; on the thrower's machine it also broadcasts the
    // detonation and deals the area damage.
    [HideFromIl2Cpp]
    private void Explode(bool fromMessage = false)
    {
        if (exploded)
        {
            return;
        }

        // It is set before the other steps, so a second Explode from a hit or a message does
        // nothing.
        exploded = true;
        live.Remove(id);
        // The position is read before Destroy, which only takes effect at the end of the frame.
        Vector3 position = transform.position;
        Object.Destroy(gameObject);
        if (owner == null)
        {
            if (!fromMessage)
            {
                // Only a fuse-run-out here is recorded. A message-driven explosion has already
                // consumed its own message.
                selfDetonated.Add(id);
            }

            Explosion.Show(position);
            return;
        }

        // Broadcast before damage, so an exception in AreaDamage can't stop the other machines
        // showing the blast.
        GrenadeLauncher.SendDetonate(id, position);
        Explosion.Show(position);
        AreaDamage.Apply(position, GrenadeLauncher.BlastRadius.Value, GrenadeLauncher.BlastDamage.Value,
            GrenadeLauncher.BlastEdgeFraction.Value, GrenadeLauncher.BlastStagger.Value,
            owner.Cast<Agent>(), null, gearCategoryId);
    }

    // The grenade's model: the first loaded lock melter prefab's meshes copied under the grenade, or a
    // small capsule when none is loaded.
    [HideFromIl2Cpp]
    internal static void BuildModel(Transform parent)
    {
        string model = "fallback capsule";
        try
        {
            foreach (string path in LockMelterPrefabs)
            {
                GameObject prefab = AssetShardManager.GetLoadedAsset<GameObject>(path, false);
                if (prefab == null)
                {
                    continue;
                }

                // The prefab root that part transforms are measured against.
                Transform root = prefab.transform;
                int count = 0;
                foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                    if (filter.sharedMesh == null || renderer == null)
                    {
                        continue;
                    }

                    // Each mesh's transform relative to the prefab root, so nested parts keep
                    // their layout under the grenade.
                    Matrix4x4 local = root.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                    GameObject part = new("Part");
                    part.transform.SetParent(parent, false);
                    part.transform.localPosition = local.GetColumn(3);
                    part.transform.localRotation = local.rotation;
                    part.transform.localScale = local.lossyScale;
                    part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    part.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                    count++;
                }

                // A prefab with no usable mesh falls through to the next path, and after the last
                // one to the capsule.
                if (count != 0)
                {
                    model = $"{path} ({count} meshes)";
                    return;
                }
            }

            GameObject fallback = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            // The collider is removed so the model can't collide with the world.
            Object.Destroy(fallback.GetComponent<Collider>());
            fallback.transform.SetParent(parent, false);
            fallback.transform.localScale = new Vector3(Radius, Radius, Radius);
        }
        finally
        {
            // The model is logged once per session, from the first grenade built.
            if (!modelLogged)
            {
                modelLogged = true;
                Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons launcher grenade model: {model}.");
            }
        }
    }

    // One shared red material for every grenade's LED.
    [HideFromIl2Cpp]
    private static Material LedMaterial()
    {
        // The Unity null check also rebuilds the material if it has been destroyed, e.g. on a
        // scene unload.
        if (ledMaterial == null)
        {
            ledMaterial = new Material(Shader.Find("Sprites/Default")) { color = FlashColor };
        }

        return ledMaterial;
    }
}
