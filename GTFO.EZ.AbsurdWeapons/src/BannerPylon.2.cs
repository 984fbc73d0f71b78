/*
 * Places a banner object in the world and keeps at most one live instance per owner lookup in a
 * static map. Spawn first retires any earlier banner for that owner, then builds the primitive
 * model, settles it onto the floor, and adds the pulse ring, the standing aura and a light. Each
 * frame, Update checks the conditions for retiring, then runs the owner's pickup prompt, then the
 * timed heals and ring pulses, and last the animation. Retire runs only once because of the
 * retired flag, removes the map entry only while it still points at this instance, and destroys
 * the object. HoldModel uses the same model builder for the version held in the hand.
 */
using System;
using System.Collections.Generic;
using Agents;
using FX_EffectSystem;
using Gear;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Player;
using SNetwork;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

// The planted Victory Banner. There is one per owner, and it heals the players standing inside its radius.
// It retires when the level ends, when its safety lifetime runs out, when its owner stops holding the tool
// or leaves the level, or when the owner picks it back up.
internal sealed class BannerPylon : MonoBehaviour
{
    private static readonly Color BannerColor = new(0.25f, 0.95f, 0.35f, 1f);
    /// <summary>
    /// Keyed by owner lookup. Spawn retires the old entry before storing the new one, and Retire
    /// removes only its own entry, so a newer banner stored under the same key is never dropped by
    /// an older one.
    /// </summary>
    private static readonly Dictionary<ulong, BannerPylon> activeByOwner = [];

    private const float RingSeconds = 0.6f;
    private const float RingEverySeconds = 2f;
    private const float ToolCheckSeconds = 0.5f;

    private ulong ownerLookup;
    private bool retired;
    /// <summary>
    /// A negative value means no pulse is running. AnimateRing moves it from 0 to 1 over
    /// RingSeconds and then sets it back to -1.
    /// </summary>
    private float ringProgress = -1f;
    private float placedAt;
    private float nextHealAt;
    private float nextRingAt;
    private float nextToolCheckAt;
    private LineRenderer ring;
    private LineRenderer aura;
    private EffectLight glow;
    private Transform flag;
    /// <summary>
    /// Set to 1 on each pulse and reduced by 1.5 per second in AnimateAura, so it fades out in
    /// about 0.67 seconds. Until then it widens the aura, raises its alpha and brightens the light.
    /// </summary>
    private float flash;

    public BannerPylon(IntPtr ptr) : base(ptr)
    {
    }

    [HideFromIl2Cpp]
    internal static bool HasActive(ulong ownerLookup)
        => activeByOwner.TryGetValue(ownerLookup, out BannerPylon existing) && existing != null && !existing.retired;

    [HideFromIl2Cpp]
    internal static void Spawn(ulong ownerLookup, Vector3 position, Vector3 normal)
    {
        if (activeByOwner.TryGetValue(ownerLookup, out BannerPylon existing) && existing != null)
        {
            // Retire removes the old entry from the map before the new banner is stored at the end
            // of this method.
            existing.Retire();
        }

        GameObject root = new("GTFO.EZ.AbsurdWeapons Victory Banner");
        root.transform.position = position;
        // Turns the model's up axis onto the surface normal, so the pole stands at right angles to
        // whatever surface was hit.
        root.transform.rotation = Quaternion.FromToRotation(Vector3.up, normal);
        Transform flag = BuildModel(root.transform);
        // Must come after BuildModel, because it measures the vertices of the child meshes that
        // BuildModel creates.
        SitOnFloor(root.transform, position);

        BannerPylon pylon = root.AddComponent<BannerPylon>();
        pylon.flag = flag;
        pylon.ownerLookup = ownerLookup;
        pylon.placedAt = Time.time;
        // Both timers start at the current time, so the first Update heals and pulses at once.
        // nextToolCheckAt keeps its default of zero, so the tool check also runs on the first
        // frame.
        pylon.nextHealAt = pylon.nextRingAt = Time.time;

        // The radius ring, pulsing out every two seconds: where the pulse reaches is where the heal applies.
        GameObject ringRoot = new("Ring");
        ringRoot.transform.SetParent(root.transform, false);
        pylon.ring = ringRoot.AddComponent<LineRenderer>();
        pylon.ring.loop = true;
        pylon.ring.useWorldSpace = true;
        pylon.ring.positionCount = 48;
        pylon.ring.material = RingMaterial();
        // Stays hidden until a pulse starts. AnimateRing switches it on and off.
        pylon.ring.enabled = false;

        // A standing outline of the same radius - a glowing green circle on the ground for as long as the
        // banner stands, so the protected area is always visible, not only on the pulse.
        GameObject auraRoot = new("Aura");
        auraRoot.transform.SetParent(root.transform, false);
        pylon.aura = auraRoot.AddComponent<LineRenderer>();
        pylon.aura.loop = true;
        pylon.aura.useWorldSpace = true;
        pylon.aura.positionCount = 64;
        pylon.aura.material = RingMaterial();

        GameObject glowRoot = new("Glow");
        glowRoot.transform.SetParent(root.transform, false);
        glowRoot.transform.localPosition = Vector3.up * 1.6f;
        pylon.glow = glowRoot.AddComponent<EffectLight>();
        pylon.glow.Color = BannerColor;
        // The range is 1.2 times the radius, so a radius of 5 gives 6. AnimateAura sets it again
        // every frame, so changes to the config take effect while the banner stands.
        pylon.glow.Range = VictoryBanner.Radius.Value * 1.2f;
        pylon.glow.Intensity = 2f;
        pylon.glow.enabled = true;

        activeByOwner[ownerLookup] = pylon;
        Sounds.Play(Sounds.BannerPlant.Value, position, true);
    }

    [HideFromIl2Cpp]
    internal static void Retire(ulong ownerLookup)
    {
        if (activeByOwner.TryGetValue(ownerLookup, out BannerPylon existing) && existing != null)
        {
            existing.Retire();
        }
    }

    [HideFromIl2Cpp]
    private void Retire()
    {
        if (retired)
        {
            return;
        }

        retired = true;

        // Clear the pickup prompt when this client is the banner's owner.
        PlayerAgent local = PlayerManager.GetLocalPlayerAgent();
        // The null-conditional covers the case where no local player agent exists yet.
        if (local?.Owner != null && local.Owner.Lookup == ownerLookup)
        {
            HidePrompt();
        }

        // A newer banner may already hold this key, so the entry is removed only when it is this
        // instance.
        if (activeByOwner.TryGetValue(ownerLookup, out BannerPylon current) && current == this)
        {
            activeByOwner.Remove(ownerLookup);
        }

        // Unity destroys the object at the end of the frame. Until then, the retired flag is what
        // stops Update and the other paths from doing more work.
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
            // Leaving the level or outliving the safety lifetime ends the banner.
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel || Time.time - placedAt >= VictoryBanner.SafetyLifetimeSeconds.Value)
            {
                Retire();
                return;
            }

            // On the owner's client the banner stays only while the tool is still in the tool slot.
            if (Time.time >= nextToolCheckAt)
            {
                // Limits the backpack and agent-list checks to once every 0.5 seconds instead of
                // every frame.
                nextToolCheckAt = Time.time + ToolCheckSeconds;
                PlayerAgent local = PlayerManager.GetLocalPlayerAgent();
                // Only the owner's client checks the tool slot, because StillInToolSlot reads the
                // local backpack. Other clients only check that the owner is still among the
                // agents in the level.
                if (local != null && local.Owner != null && local.Owner.Lookup == ownerLookup)
                {
                    if (!StillInToolSlot())
                    {
                        Retire();
                        VictoryBanner.BroadcastPickUp();
                        return;
                    }
                }
                else if (local != null && !OwnerInLevel())
                {
                    // The owner is no longer among the players in the level.
                    Retire();
                    return;
                }
            }

            UpdatePickup();
            // If the pickup path retired this banner during this frame, returning here stops a
            // heal or pulse from running on an object that is being destroyed.
            if (retired)
            {
                return;
            }

            if (Time.time >= nextHealAt)
            {
                // The 0.05 s floor limits a HealSeconds of zero or below to at most 20 heals per
                // second instead of one every frame.
                nextHealAt = Time.time + Mathf.Max(0.05f, VictoryBanner.HealSeconds.Value);
                Heal();
            }

            if (Time.time >= nextRingAt)
            {
                nextRingAt = Time.time + RingEverySeconds;
                // Restarts the pulse from the centre. With RingSeconds at 0.6 and a pulse every 2
                // seconds, one pulse finishes well before the next begins.
                ringProgress = 0f;
                flash = 1f;
            }

            AnimateRing(Time.deltaTime);
            AnimateAura(Time.deltaTime);
        }
        catch (Exception ex)
        {
            // Any exception retires the banner, so the same error isn't thrown and logged on every
            // frame.
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons Victory Banner failed: {ex.Message}");
            Retire();
        }
    }

    [HideFromIl2Cpp]
    private void UpdatePickup()
    {
        PlayerAgent local = PlayerManager.GetLocalPlayerAgent();
        // The prompt exists only on the owner's client. On every other client this method does
        // nothing.
        if (local == null || local.Owner == null || local.Owner.Lookup != ownerLookup)
        {
            return;
        }

        FPSCamera camera = local.FPSCamera;
        Vector3 flagPoint = transform.position + transform.up * 1.1f;
        // Hovering needs all of these: the player is alive, in first-person focus, within
        // PickupRange of the base, and looking within 40 degrees of a point 1.1 m up the pole.
        bool hovering = local.Alive && camera != null && FocusStateManager.CurrentState == eFocusState.FPS
            && Vector3.Distance(local.Position, transform.position) <= VictoryBanner.PickupRange.Value
            && Vector3.Angle(camera.Forward, flagPoint - camera.Position) <= PickupConeDegrees;

        InteractionGuiLayer layer = GuiManager.InteractionLayer;
        if (hovering)
        {
            if (layer != null)
            {
                layer.SetInteractPrompt("Pick up Victory Banner", "Use");
                layer.InteractPromptVisible = true;
                // The flag is static because the game has a single interaction prompt. It records
                // that this class turned the prompt on.
                promptShown = true;
            }

            if (InputMapper.GetButtonDownKeyMouse(InputAction.Interact))
            {
                // The prompt is hidden before PickUp runs, because the banner is usually retired
                // straight after.
                HidePrompt();
                VictoryBanner.PickUp(local);
            }
        }
        else if (promptShown)
        {
            HidePrompt();
        }
    }

    private const float PickupConeDegrees = 40f;
    private static bool promptShown;

    private static void HidePrompt()
    {
        // Returns without touching the layer unless this class showed the prompt, so prompts shown
        // by other interactions are left alone.
        if (!promptShown)
        {
            return;
        }

        promptShown = false;
        InteractionGuiLayer layer = GuiManager.InteractionLayer;
        if (layer != null)
        {
            layer.InteractPromptVisible = false;
        }
    }

    [HideFromIl2Cpp]
    private static bool StillInToolSlot()
    {
        PlayerBackpack backpack = PlayerBackpackManager.LocalBackpack;
        if (backpack == null || !backpack.TryGetBackpackItem(InventorySlot.GearClass, out BackpackItem item) || item?.GearIDRange == null)
        {
            // No backpack to ask (or the item has no identity) is no evidence it's gone.
            return true;
        }

        // Compares the slot item's category ID with a fixed value. Any other item in the slot
        // counts as the tool being gone.
        return item.GearIDRange.GetCompID(eGearComponent.CategoryID) == 1202u;
    }

    [HideFromIl2Cpp]
    private bool OwnerInLevel()
    {
        Il2CppSystem.Collections.Generic.List<PlayerAgent> agents = PlayerManager.PlayerAgentsInLevel;
        if (agents == null)
        {
            // A missing list is treated as the owner still being present, so missing data never
            // retires the banner.
            return true;
        }

        foreach (PlayerAgent agent in agents)
        {
            if (agent != null && agent.Owner != null && agent.Owner.Lookup == ownerLookup)
            {
                return true;
            }
        }

        return false;
    }

    // Each client heals its own local player; bots are healed by the master, which simulates them, so one heal
    // is never applied once per client.
    [HideFromIl2Cpp]
    private void Heal()
    {
        HealIfInside(PlayerManager.GetLocalPlayerAgent());
        // A client that isn't master stops after healing its own player.
        if (!SNet.IsMaster)
        {
            return;
        }

        Il2CppSystem.Collections.Generic.List<PlayerAgent> agents = PlayerManager.PlayerAgentsInLevel;
        if (agents == null)
        {
            return;
        }

        foreach (PlayerAgent agent in agents)
        {
            // Only bots are healed here. Human players are healed by the HealIfInside call on
            // their own clients.
            if (agent != null && agent.Owner != null && agent.Owner.IsBot)
            {
                HealIfInside(agent);
            }
        }
    }

    [HideFromIl2Cpp]
    private void HealIfInside(PlayerAgent player)
    {
        if (player == null || !player.Alive)
        {
            return;
        }

        // The distance is measured in three dimensions from the base, so the heal area is a sphere
        // and height above or below the banner counts.
        if (Vector3.Distance(player.Position, transform.position) > VictoryBanner.Radius.Value)
        {
            return;
        }

        try
        {
            Dam_PlayerDamageBase damage = player.Damage;
            if (damage == null)
            {
                return;
            }

            if (damage.Health >= damage.HealthMax)
            {
                // Full health already: nothing to heal.
                return;
            }

            // Heals a percentage of maximum health each tick. For example, HealthMax 25 with
            // HealPercent 10 adds 2.5.
            damage.AddHealth(damage.HealthMax * VictoryBanner.HealPercent.Value / 100f, player.Cast<Agent>());
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons Victory Banner couldn't heal: {ex.Message}");
        }
    }

    [HideFromIl2Cpp]
    private void AnimateRing(float dt)
    {
        if (ringProgress < 0f)
        {
            ring.enabled = false;
            return;
        }

        // At 60 fps each frame adds about 0.028, so a pulse lasts about 36 frames.
        ringProgress += dt / RingSeconds;
        if (ringProgress >= 1f)
        {
            ringProgress = -1f;
            ring.enabled = false;
            return;
        }

        // Alpha falls as the ring grows. At progress 0.5 the ring is at half the radius and alpha
        // is 0.5.
        float ease = 1f - ringProgress;
        ring.startWidth = ring.endWidth = 0.08f;
        ring.startColor = ring.endColor = new Color(BannerColor.r, BannerColor.g, BannerColor.b, ease);
        ring.enabled = true;
        Circle(ring, VictoryBanner.Radius.Value * ringProgress, 0.05f);
    }

    [HideFromIl2Cpp]
    private void AnimateAura(float dt)
    {
        flash = Mathf.Max(0f, flash - dt * 1.5f);
        // Moves between 0 and 1 with a period of pi seconds, because of the factor of 2 on time.
        float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 2f);

        aura.startWidth = aura.endWidth = 0.10f + 0.06f * flash;
        // Alpha goes from 0.45 to 0.70 with the slow pulse, plus up to 0.3 from a fresh flash, for
        // a maximum of 1.0.
        aura.startColor = aura.endColor = new Color(BannerColor.r, BannerColor.g, BannerColor.b, 0.45f + 0.25f * pulse + 0.3f * flash);
        Circle(aura, VictoryBanner.Radius.Value, 0.04f);

        glow.Range = VictoryBanner.Radius.Value * 1.2f;
        // Intensity goes from 1.5 to 2.3 when there is no flash, and up to 7.3 right after a
        // pulse.
        glow.Intensity = 1.5f + 0.8f * pulse + 5f * flash;

        if (flag != null)
        {
            flag.localRotation = Quaternion.Euler(0f, 12f * Mathf.Sin(Time.time * 3.1f), 4f * Mathf.Sin(Time.time * 5.3f));
        }
    }

    [HideFromIl2Cpp]
    private void Circle(LineRenderer line, float radius, float lift)
    {
        Vector3 center = transform.position;
        Vector3 axisZ = transform.up;
        // Picks an axis at right angles to the banner's up. If up is nearly parallel to world
        // forward, the cross product is close to zero, so world right is used instead.
        Vector3 axisX = Vector3.Cross(axisZ, Vector3.forward).sqrMagnitude > 0.001f
            ? Vector3.Cross(axisZ, Vector3.forward).normalized
            : Vector3.right;
        Vector3 axisY = Vector3.Cross(axisX, axisZ).normalized;

        for (int i = 0; i < line.positionCount; i++)
        {
            // Spreads the points evenly around the full circle. The renderer's loop setting joins
            // the last point back to the first.
            float angle = i / (float)line.positionCount * Mathf.PI * 2f;
            // lift raises the line off the surface along the banner's up axis, so it isn't buried
            // in the floor.
            line.SetPosition(i, center + axisZ * lift + (axisX * Mathf.Cos(angle) + axisY * Mathf.Sin(angle)) * radius);
        }
    }

    [HideFromIl2Cpp]
    private static void SitOnFloor(Transform root, Vector3 floor)
    {
        Vector3 up = root.up;
        float lowest = float.MaxValue;

        foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
        {
            Mesh mesh = filter.sharedMesh;
            if (mesh == null)
            {
                continue;
            }

            foreach (Vector3 vertex in mesh.vertices)
            {
                // Signed height of each world-space vertex above the hit point, measured along the
                // root's up axis.
                lowest = Mathf.Min(lowest, Vector3.Dot(filter.transform.TransformPoint(vertex) - floor, up));
            }
        }

        if (lowest != float.MaxValue)
        {
            // Moves the model so its lowest vertex sits on the floor point. A lowest value of
            // -0.02 moves it up by 0.02. If no mesh was found, the model is left where it is.
            root.position -= up * lowest;
        }
    }

    [HideFromIl2Cpp]
    private static Transform BuildModel(Transform parent)
    {
        Color dark = new(0.15f, 0.15f, 0.17f);

        // Unity's primitive cylinder is 2 units tall, so the base disc spans 0 to 0.08 and the
        // pole spans 0 to 2.1, with the knob on top at 2.12.
        Part(PrimitiveType.Cylinder, parent, new Vector3(0f, 0.04f, 0f), new Vector3(0.3f, 0.04f, 0.3f), dark);
        Part(PrimitiveType.Cylinder, parent, new Vector3(0f, 1.05f, 0f), new Vector3(0.05f, 1.05f, 0.05f), dark);
        Part(PrimitiveType.Sphere, parent, new Vector3(0f, 2.12f, 0f), Vector3.one * 0.09f, BannerColor);

        GameObject flagRoot = new("Flag");
        Transform flag = flagRoot.transform;
        flag.SetParent(parent, false);
        // The flag's pivot is 1.7 m up the pole. The cloth is offset 0.38 to one side, so
        // AnimateAura swings it around the pole.
        flag.localPosition = new Vector3(0f, 1.7f, 0f);
        Part(PrimitiveType.Cube, flag, new Vector3(0.38f, 0f, 0f), new Vector3(0.72f, 0.5f, 0.02f), BannerColor);
        Part(PrimitiveType.Cube, flag, new Vector3(0.38f, 0f, 0f), new Vector3(0.20f, 0.2f, 0.03f), Color.white);

        return flag;
    }

    // Stands the banner up in the hand (parented to its world-model Item, which a refresh replaces along with this).
    private const string HeldModelName = "GTFO.EZ.AbsurdWeapons Held Flag";

    [HideFromIl2Cpp]
    internal static void HoldModel(GameObject item)
    {
        // A child with the held-model name already exists, so calling this again on the same item
        // adds nothing.
        if (item.transform.Find(HeldModelName) != null)
        {
            return;
        }

        // The item's own renderers are switched off and the banner model rides along as a child of the item.
        foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = false;
        }

        GameObject model = new(HeldModelName);
        Transform parent = model.transform;
        parent.SetParent(item.transform, false);
        parent.localPosition = new Vector3(0f, -0.25f, 0.15f);
        parent.localScale = Vector3.one * 0.35f;
        BuildModel(parent);

        // Puts every part of the model on the item's layer, so it is drawn the same way as the
        // item it replaces.
        int layer = item.layer;
        foreach (Transform transform in parent.GetComponentsInChildren<Transform>(true))
        {
            transform.gameObject.layer = layer;
        }
    }

    [HideFromIl2Cpp]
    private static void Part(PrimitiveType type, Transform parent, Vector3 position, Vector3 scale, Color color)
    {
        GameObject part = GameObject.CreatePrimitive(type);
        // Removing the collider means the model parts have no physics collision.
        UnityEngine.Object.Destroy(part.GetComponent<Collider>());
        part.transform.SetParent(parent, false);
        part.transform.localPosition = position;
        part.transform.localScale = scale;

        Renderer renderer = part.GetComponent<Renderer>();
        if (renderer != null)
        {
            // Each part gets its own unlit material in its own colour.
            renderer.material = new Material(Shader.Find("Unlit/Color")) { color = color };
        }
    }

    [HideFromIl2Cpp]
    private static Material RingMaterial()
    {
        // Created once and shared by every ring and aura renderer.
        if (ringMaterial == null)
        {
            ringMaterial = new Material(Shader.Find("Sprites/Default")) { color = BannerColor };
        }

        return ringMaterial;
    }

    private static Material ringMaterial;
}
