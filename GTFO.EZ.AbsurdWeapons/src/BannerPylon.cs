/*
 * Places one healing banner per owner lookup and keeps it alive until its time runs out, the level
 * ends, its owner drops the banner tool or leaves, or it is picked up. Spawn builds a model from
 * primitives, rests it on the floor, then adds a pulsing ring, a steady aura and a light. It
 * registers the banner in a static map, so a second Spawn for the same owner retires the first.
 * Each frame, Update checks in order: lifetime, a throttled owner check, the pickup prompt, heal
 * ticks, then the animations. Retire can be called more than once and ends in Destroy; HoldModel
 * reuses the same model builder for a small held copy.
 */
using System;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using GameData;
using Il2CppInterop.Runtime.Attributes;
using Player;
using UnityEngine;
using SNetwork;

namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// A planted banner. While it stands it pulses a ring, glows, and heals the local player standing inside its radius - and, on the host, any bot
/// standing there too. Its owner can pick it up again by looking at it and pressing use.
/// </summary>
internal sealed class BannerPylon : MonoBehaviour
{
    /// <summary>
    /// Shared by the model parts, the ring, the aura and the light; the ring and aura reuse its RGB
    /// and set their own alpha each frame.
    /// </summary>
    private static readonly Color BannerColor = new Color(0.25f, 0.95f, 0.35f, 1f);
    /// <summary>
    /// One pulse grows from the centre out to settings.Radius over this many seconds, and a new
    /// pulse starts every RingEverySeconds.
    /// </summary>
    private const float RingSeconds = 0.6f;
    private const float RingEverySeconds = 2f;
    /// <summary>
    /// Limits the slot check and the owner-in-level check to twice a second instead of every frame.
    /// </summary>
    private const float ToolCheckSeconds = 0.5f;

    /// <summary>
    /// Static and shared by every banner; Spawn overwrites an owner's entry and Retire removes it
    /// only when it still points at the retiring instance.
    /// </summary>
    private static readonly Dictionary<ulong, BannerPylon> activeByOwner = new();

    // How far off the crosshair may be from the flag for it to be picked up again.
    private const float PickupConeDegrees = 40f;
    /// <summary>
    /// Static because the interaction prompt layer is global; HidePrompt clears the prompt only if
    /// a banner turned it on.
    /// </summary>
    private static bool promptShown;

    /// <summary>
    /// HoldModel looks for a child with this name, so calling it again on the same item adds no
    /// second copy.
    /// </summary>
    private const string HeldModelName = "GTFO.EZ.AbsurdWeapons Held Flag";

    private ulong ownerLookup;
    private BannerSettings settings = default;
    private bool retired;

    /// <summary>
    /// placedAt is checked against settings.Lifetime; the next* fields are Time.time moments at
    /// which each periodic step is due.
    /// </summary>
    private float placedAt;
    private float nextHealAt;
    private float nextRingAt;
    private float nextToolCheckAt;

    private LineRenderer ring = null!;
    private LineRenderer aura = null!;
    private EffectLight glow = null!;
    /// <summary>
    /// The flag slot returned by BuildModel, which AnimateAura sways.
    /// </summary>
    private Transform flag = null!;
    /// <summary>
    /// -1 means no pulse is running; from 0 to 1 it is the pulse's share of the full radius.
    /// </summary>
    private float ringProgress = -1f;
    /// <summary>
    /// Set to 1 at each pulse and reduced by 1.5 per second, so each flash fades out in about 0.67
    /// s.
    /// </summary>
    private float flash;

    public BannerPylon(IntPtr ptr) : base(ptr)
    {
    }

    /// <summary>
    /// Unity's null check is false for a destroyed banner, so a stale map entry does not count as
    /// active.
    /// </summary>
    [HideFromIl2Cpp]
    internal static bool HasActive(ulong ownerLookup) =>
        activeByOwner.TryGetValue(ownerLookup, out var existing) && existing != null && !existing.retired;

    [HideFromIl2Cpp]
    internal static void Spawn(ulong ownerLookup, Vector3 position, Vector3 normal, BannerSettings settings)
    {
        // The old banner is retired first, so its map entry is removed before the new one is
        // stored at the end of Spawn.
        if (activeByOwner.TryGetValue(ownerLookup, out var existing) && existing != null)
        {
            existing.Retire();
        }

        var go = new GameObject("GTFO.EZ.AbsurdWeapons Victory Banner");
        go.transform.position    = position;
        // Local up follows the surface normal, so a banner on a floor stands upright and one on a
        // wall sticks out of it.
        go.transform.rotation    = Quaternion.FromToRotation(Vector3.up, normal);
        var flag = BuildModel(go.transform);
        // This must run after BuildModel, because it measures the meshes of the parts that were
        // just created.
        SitOnFloor(go.transform, position);

        var pylon               = go.AddComponent<BannerPylon>();
        pylon.flag              = flag;
        pylon.ownerLookup       = ownerLookup;
        pylon.settings          = settings;
        pylon.placedAt          = Time.time;
        // Both are due at once, so the first heal and the first ring pulse happen on the first
        // Update.
        pylon.nextHealAt        = pylon.nextRingAt = Time.time;

        var ringObject = new GameObject("Ring");
        ringObject.transform.SetParent(go.transform, false);
        pylon.ring = ringObject.AddComponent<LineRenderer>();
        pylon.ring.loop          = true;
        pylon.ring.useWorldSpace = true;
        pylon.ring.positionCount = 48;
        pylon.ring.material      = RingMaterial();
        // Hidden until a pulse starts; AnimateRing enables it while a pulse runs.
        pylon.ring.enabled       = false;

        var auraObject = new GameObject("Aura");
        auraObject.transform.SetParent(go.transform, false);
        pylon.aura = auraObject.AddComponent<LineRenderer>();
        pylon.aura.loop          = true;
        pylon.aura.useWorldSpace = true;
        pylon.aura.positionCount = 64;
        pylon.aura.material      = RingMaterial();

        var glowObject = new GameObject("Glow");
        glowObject.transform.SetParent(go.transform, false);
        // Sits 1.6 up the pole, just below the flag slot at 1.7.
        glowObject.transform.localPosition = Vector3.up * 1.6f;
        pylon.glow           = glowObject.AddComponent<EffectLight>();
        pylon.glow.Color     = BannerColor;
        // Light range is 1.2 times the heal radius: a radius of 5 gives 6. AnimateAura sets it
        // again every frame.
        pylon.glow.Range     = settings.Radius * 1.2f;
        pylon.glow.Intensity = 2f;
        pylon.glow.enabled   = true;

        // Registered only after every part is set up.
        activeByOwner[ownerLookup] = pylon;
        Sounds.Play(Sounds.BannerPlant.Value, position, true);
    }

    [HideFromIl2Cpp]
    internal static void Retire(ulong ownerLookup)
    {
        if (activeByOwner.TryGetValue(ownerLookup, out var existing) && existing != null)
        {
            existing.Retire();
        }
    }

    [HideFromIl2Cpp]
    private void Retire()
    {
        // Several paths can end here in one frame (lifetime, slot check, pickup, exception), so a
        // second call does nothing.
        if (retired)
        {
            return;
        }
        retired = true;

        // If it goes while its owner is still watching it, put the prompt away rather than leaving it stuck on the HUD.
        var localOwner = PlayerManager.GetLocalPlayerAgent();
        // Only the local owner is ever shown this banner's prompt, so it is only cleared on the
        // owner's machine.
        if (localOwner?.Owner != null && localOwner.Owner.Lookup == ownerLookup)
        {
            HidePrompt();
        }

        // Checking the instance keeps an older banner that retires late from unregistering a newer
        // one.
        if (activeByOwner.TryGetValue(ownerLookup, out var current) && current == this)
        {
            activeByOwner.Remove(ownerLookup);
        }

        // Destroy takes effect at the end of the frame; the retired flag stops any more Update
        // work until then.
        Destroy(gameObject);
    }

    private void Update()
    {
        if (retired)
        {
            return;
        }
        try
        {
            // Leaving the level or reaching settings.Lifetime seconds after placement removes the
            // banner.
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel || Time.time - placedAt >= settings.Lifetime)
            {
                Retire();
                return;
            }

            if (Time.time >= nextToolCheckAt)
            {
                nextToolCheckAt = Time.time + ToolCheckSeconds;
                var localOwner = PlayerManager.GetLocalPlayerAgent();
                // On the owner's machine, the banner ends when the banner tool leaves the gear
                // slot. On other machines, it ends when the owner is no longer among the agents in
                // the level.
                if (localOwner != null && localOwner.Owner != null && localOwner.Owner.Lookup == ownerLookup)
                {
                    if (!StillInToolSlot())
                    {
                        Retire();
                        // Called after this banner has already retired itself.
                        VictoryBanner.BroadcastPickUp(ownerLookup);
                        return;
                    }
                }
                else if (localOwner != null && !OwnerInLevel())
                {
                    // Reached only on a non-owner machine that has a local player, once the owner
                    // is gone from PlayerAgentsInLevel.
                    Retire();
                    return;
                }
            }

            UpdatePickup();
            // The pickup step can retire this banner; stop so no heal or animation touches an
            // object already marked for destruction.
            if (retired)
            {
                return;
            }

            if (Time.time >= nextHealAt)
            {
                // The 0.05 s floor keeps a zero or negative HealSeconds to at most 20 heals a
                // second instead of one every frame.
                nextHealAt = Time.time + Mathf.Max(0.05f, settings.HealSeconds);
                Heal();
            }
            if (Time.time >= nextRingAt)
            {
                nextRingAt   = Time.time + RingEverySeconds;
                // Restarts the ring from radius 0 and fires the aura flash at the same moment.
                ringProgress = 0f;
                flash        = 1f;
            }

            AnimateRing(Time.deltaTime);
            AnimateAura(Time.deltaTime);
        }
        catch (Exception ex)
        {
            // Any exception in a frame retires the banner, so the same error is not logged again
            // on every later frame.
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons Victory Banner failed: {ex.Message}");
            Retire();
        }
    }

    [HideFromIl2Cpp]
    private void UpdatePickup()
    {
        var player = PlayerManager.GetLocalPlayerAgent();
        if (player == null || player.Owner == null || player.Owner.Lookup != ownerLookup)
        {
            return;
        }

        var cam        = player.FPSCamera;
        // The aim point is 1.1 up the banner's own axis, about halfway up the pole, so it tilts
        // with a banner planted on a wall.
        var target     = transform.position + transform.up * 1.1f;
        // All five must hold. For example, standing within PickupRange while aiming 30 degrees off
        // the aim point shows the prompt, but 45 degrees does not.
        bool inRange   = player.Alive
                         && cam != null
                         && FocusStateManager.CurrentState == eFocusState.FPS
                         && Vector3.Distance(player.Position, transform.position) <= VictoryBanner.PickupRange.Value
                         && Vector3.Angle(cam.Forward, target - cam.Position) <= PickupConeDegrees;

        var layer = GuiManager.InteractionLayer;
        if (inRange)
        {
            if (layer != null)
            {
                layer.SetInteractPrompt("Pick up Victory Banner", "Use", ePUIMessageStyle.Default);
                layer.InteractPromptVisible = true;
                promptShown                 = true;
            }

            // The prompt is hidden before PickUp runs, because the pickup may retire this banner
            // straight away.
            if (InputMapper.GetButtonDownKeyMouse(InputAction.Use, eFocusState.FPS))
            {
                HidePrompt();
                VictoryBanner.PickUp(player);
            }
        }
        else if (promptShown)
        {
            HidePrompt();
        }
    }

    /// <summary>
    /// Static because promptShown and the prompt layer are shared by all banners; Retire and
    /// UpdatePickup both use it.
    /// </summary>
    private static void HidePrompt()
    {
        if (!promptShown)
        {
            return;
        }
        promptShown = false;
        var layer   = GuiManager.InteractionLayer;
        if (layer != null)
        {
            layer.InteractPromptVisible = false;
        }
    }

    [HideFromIl2Cpp]
    private static bool StillInToolSlot()
    {
        var backpack = PlayerBackpackManager.LocalBackpack;
        // If the backpack or slot item can't be read, the banner is kept; only a readable item
        // with a different category ID ends it.
        if (backpack == null || !backpack.TryGetBackpackItem(InventorySlot.GearClass, out var item) || item?.GearIDRange == null)
        {
            return true; // nothing to check against - don't cancel over that
        }
        // The banner counts as still held only while the gear slot's category comp ID matches
        // this value.
        return item.GearIDRange.GetCompID(Gear.eGearComponent.Category) == 1202u;
    }

    [HideFromIl2Cpp]
    private bool OwnerInLevel()
    {
        // An unavailable agent list counts as the owner being present, so a missing list never
        // removes banners.
        var agents = PlayerManager.PlayerAgentsInLevel;
        if (agents == null)
        {
            return true;
        }
        foreach (var agent in agents)
        {
            if (agent != null && agent.Owner != null && agent.Owner.Lookup == ownerLookup)
            {
                return true;
            }
        }
        return false;
    }

    [HideFromIl2Cpp]
    private void Heal()
    {
        // Each machine heals its own local player. Only the master also heals bots, so no bot is
        // healed by more than one machine.
        HealIfInside(PlayerManager.GetLocalPlayerAgent());
        if (!SNet.IsMaster)
        {
            return;
        }

        var agents = PlayerManager.PlayerAgentsInLevel;
        if (agents == null)
        {
            return;
        }
        foreach (var agent in agents)
        {
            if (agent != null && agent.Owner != null && agent.Owner.IsBot)
            {
                HealIfInside(agent);
            }
        }
    }

    [HideFromIl2Cpp]
    private void HealIfInside(PlayerAgent? player)
    {
        if (player == null || !player.Alive)
        {
            return;
        }
        if (Vector3.Distance(player.Position, transform.position) > settings.Radius)
        {
            return;
        }

        try
        {
            var damage = player.Damage;
            if (damage == null)
            {
                return;
            }
            // Full-health players are skipped and get no AddHealth call.
            if (damage.Health >= damage.HealthMax)
            {
                return;
            }
            // The amount is a share of maximum health: with HealthMax 25 and HealPercent 10, each
            // tick adds 2.5.
            damage.AddHealth(damage.HealthMax * settings.HealPercent / 100f, player.Cast<Agents.Agent>());
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons Victory Banner couldn't heal: {ex.Message}");
        }
    }

    [HideFromIl2Cpp]
    private void AnimateRing(float dt)
    {
        // When no pulse is running, the ring is kept hidden every frame.
        if (ringProgress < 0f)
        {
            ring.enabled = false;
            return;
        }

        // Progress moves by dt over 0.6 s: at 60 fps that is about 0.028 a frame, so the pulse
        // lasts around 36 frames.
        ringProgress += dt / RingSeconds;
        if (ringProgress >= 1f)
        {
            ringProgress = -1f;
            ring.enabled = false;
            return;
        }

        // Alpha falls as the ring grows. At progress 0.5 the ring is at half the radius with alpha
        // 0.5.
        var t        = 1f - ringProgress;
        ring.startWidth = ring.endWidth = 0.08f;
        ring.startColor = ring.endColor = new Color(BannerColor.r, BannerColor.g, BannerColor.b, t);
        ring.enabled    = true;
        Circle(ring, settings.Radius * ringProgress, 0.05f);
    }

    [HideFromIl2Cpp]
    private void AnimateAura(float dt)
    {
        // The flash is clamped at 0, so it stays off between pulses instead of going negative.
        flash        = Mathf.Max(0f, flash - (dt * 1.5f));
        // Sin(2t) repeats every pi seconds, so the aura breathes about once every 3.1 s between 0
        // and 1.
        var breathe  = 0.5f + (0.5f * Mathf.Sin(Time.time * 2f));
        aura.startWidth = aura.endWidth = 0.1f + (0.06f * flash);
        // Alpha ranges from 0.45 to 0.70 from breathing, plus up to 0.3 at a flash, which peaks at
        // exactly 1.0.
        aura.startColor = aura.endColor = new Color(BannerColor.r, BannerColor.g, BannerColor.b, 0.45f + (0.25f * breathe) + (0.3f * flash));
        Circle(aura, settings.Radius, 0.04f);

        glow.Range     = settings.Radius * 1.2f;
        // Light intensity ranges from 1.5 to 2.3 from breathing and rises by up to 5 more right
        // after each ring pulse starts.
        glow.Intensity = 1.5f + (0.8f * breathe) + (5f * flash);

        // A slow sway and a little flutter on the flag.
        if (flag != null)
        {
            // Turns the flag up to 12 degrees each way about the pole and up to 4 degrees of roll,
            // at two unrelated speeds so the motion doesn't look regular.
            flag.localRotation = Quaternion.Euler(
                0f,
                12f * Mathf.Sin(Time.time * 3.1f),
                4f * Mathf.Sin(Time.time * 5.3f));
        }
    }

    [HideFromIl2Cpp]
    private void Circle(LineRenderer line, float radius, float lift)
    {
        var center = transform.position;
        var up     = transform.up;
        // The circle's two axes must be perpendicular to the banner's up. Up crossed with world
        // forward fails when up lies along forward, for example a banner on a wall facing z, so
        // world right is used instead.
        var across = Vector3.Cross(up, Vector3.forward).sqrMagnitude > 0.001f
            ? Vector3.Cross(up, Vector3.forward).normalized
            : Vector3.right;
        var along  = Vector3.Cross(across, up).normalized;

        for (var i = 0; i < line.positionCount; i++)
        {
            // Points are evenly spaced around the circle: 48 ring points are 7.5 degrees apart and
            // 64 aura points 5.625 degrees apart; loop joins the last to the first.
            var angle = (float)i / line.positionCount * MathF.PI * 2f;
            // Lift raises the circle slightly along up, keeping it just off the surface.
            line.SetPosition(i, center + (up * lift) + ((across * Mathf.Cos(angle) + along * Mathf.Sin(angle)) * radius));
        }
    }

    // Drops the whole banner until its lowest vertex is sitting on the floor, measured along the direction it's growing out of it - so it doesn't matter
    // which way {normal} pointed or exactly how tall the model is.
    [HideFromIl2Cpp]
    private static void SitOnFloor(Transform root, Vector3 floor)
    {
        var  up      = root.up;
        // MaxValue marks "nothing measured"; if no mesh has vertices, the banner is not moved.
        var  lowest  = float.MaxValue;
        var  filters = root.GetComponentsInChildren<MeshFilter>(true);
        foreach (var filter in filters)
        {
            var mesh = filter.sharedMesh;
            if (mesh == null)
            {
                continue;
            }
            foreach (var vertex in mesh.vertices)
            {
                // This is the signed height of each vertex above the floor point along up. If the
                // lowest vertex is 0.1 below the floor, lowest is -0.1 and the root moves 0.1 up.
                lowest = Mathf.Min(lowest, Vector3.Dot(filter.transform.TransformPoint(vertex) - floor, up));
            }
        }
        if (lowest != float.MaxValue)
        {
            root.position -= up * lowest;
        }
    }

    // Hides the held item's own renderers and puts a small copy of the banner in their place.
    [HideFromIl2Cpp]
    internal static void HoldModel(GameObject item)
    {
        // The copy is added at most once per item, and the item's renderers are only hidden on
        // that first call.
        if (item.transform.Find(HeldModelName) != null)
        {
            return;
        }
        foreach (var renderer in item.GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = false;
        }

        var model = new GameObject(HeldModelName).transform;
        model.SetParent(item.transform, false);
        // Scaled to 0.35, so the 2.1 m pole becomes about 0.74 m; it sits a little below and in
        // front of the item's origin.
        model.localPosition = new Vector3(0f, -0.25f, 0.15f);
        model.localScale    = Vector3.one * 0.35f;
        BuildModel(model);

        foreach (var child in model.GetComponentsInChildren<Transform>(true))
        {
            // Each new part takes the item's layer, so the copy is drawn on the same layer as the
            // item it replaces.
            child.gameObject.layer = item.layer;
        }
    }

    [HideFromIl2Cpp]
    private static Transform BuildModel(Transform parent)
    {
        // The Unity cylinder primitive is 2 units tall, so a y scale of 0.04 gives a base disc
        // from 0 to 0.08, and 1.05 gives a pole from 0 to 2.1. The sphere caps the pole at 2.12.
        var poleColour = new Color(0.15f, 0.15f, 0.17f);
        Part(PrimitiveType.Cylinder, parent, new Vector3(0f,  0.04f, 0f), new Vector3(0.3f,  0.04f, 0.3f), poleColour);
        Part(PrimitiveType.Cylinder, parent, new Vector3(0f,  1.05f, 0f), new Vector3(0.05f, 1.05f, 0.05f), poleColour);
        Part(PrimitiveType.Sphere,   parent, new Vector3(0f,  2.12f, 0f), Vector3.one * 0.09f, BannerColor);

        // The flag itself hangs out from the pole and has an inner square of a contrasting colour, so it reads like a flag and not just a panel.
        var flagSlot = new GameObject("Flag").transform;
        flagSlot.SetParent(parent, false);
        flagSlot.localPosition = new Vector3(0f, 1.7f, 0f);
        // The panel's centre is 0.38 out on x, so the 0.72-wide panel runs from about 0.02 to 0.74
        // beside the pole.
        Part(PrimitiveType.Cube, flagSlot, new Vector3(0.38f, 0f, 0f), new Vector3(0.72f, 0.5f,  0.02f), BannerColor);
        // The square is slightly thicker than the panel (0.03 against 0.02), so it shows through
        // on both faces.
        Part(PrimitiveType.Cube, flagSlot, new Vector3(0.38f, 0f, 0f), new Vector3(0.2f,  0.2f,  0.03f), Color.white);
        // Spawn keeps this slot as the flag to sway, and HoldModel ignores it.
        return flagSlot;
    }

    [HideFromIl2Cpp]
    private static void Part(PrimitiveType type, Transform parent, Vector3 position, Vector3 scale, Color color)
    {
        var part = GameObject.CreatePrimitive(type);
        // Parts have no collision, so the banner and its held copy never block movement or shots.
        Destroy(part.GetComponent<Collider>());
        part.transform.SetParent(parent, false);
        part.transform.localPosition = position;
        part.transform.localScale    = scale;

        var renderer = part.GetComponent<Renderer>();
        if (renderer != null)
        {
            renderer.sharedMaterial = PartMaterial(color);
        }
    }

    /// <summary>
    /// Parts of the same colour share one material, for example the sphere and the flag panel share
    /// the BannerColor material. A destroyed material is rebuilt on its next request.
    /// </summary>
    private static readonly Dictionary<(float r, float g, float b, float a), Material> partMaterials = new();

    [HideFromIl2Cpp]
    private static Material PartMaterial(Color color)
    {
        var key = (color.r, color.g, color.b, color.a);
        if (partMaterials.TryGetValue(key, out var material) && material != null)
        {
            return material;
        }
        material       = new Material(Shader.Find("Unlit/Color")) { color = color };
        partMaterials[key] = material;
        return material;
    }

    /// <summary>
    /// Created once and shared by the ring and aura of every banner; the per-frame line colours
    /// supply their changing alpha.
    /// </summary>
    private static Material? ringMaterial;

    [HideFromIl2Cpp]
    private static Material RingMaterial()
    {
        if (ringMaterial != null)
        {
            return ringMaterial;
        }
        ringMaterial = new Material(Shader.Find("Sprites/Default")) { color = BannerColor };
        return ringMaterial;
    }
}
