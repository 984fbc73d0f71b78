/*
 * Turns one glue-gun gear, picked out by its gear category ID, into a banner that is planted on a
 * fire press and picked back up later. Harmony patches detect the tool. The Update prefix skips
 * charging and plants on a press, the WantToFireGlue prefix swaps a glue shot for a plant, and an
 * Update postfix keeps class ammo full. Toggle places the banner by raycasts, spawns it through
 * BannerPylon and broadcasts it, while PickUp retires and broadcasts. Each message goes out in a
 * current form with owner and settings and a legacy form without them, and Init registers
 * receivers for both.
 */
using BepInEx.Configuration;
using Player;
using System;
using UnityEngine;
using HarmonyPatch = HarmonyLib.HarmonyPatch;
using PrefixAttribute = HarmonyLib.HarmonyPrefix;
using PostfixAttribute = HarmonyLib.HarmonyPostfix;
using FinalizerAttribute = HarmonyLib.HarmonyFinalizer;
using Il2CppInterop.Runtime.InteropTypes;

namespace GTFO.EZ.AbsurdWeapons;

/// The Victory Banner tool: holding fire with it plants a banner that heals
/// everyone inside its radius, and picking it back up retires it.
[HarmonyPatch]
internal static class VictoryBanner
{
    /// <summary>
    /// These entries stay null until Bind runs, so BannerSettings.FromConfig and therefore any
    /// local plant need Bind to have been called first.
    /// </summary>
    internal static ConfigEntry<float> Radius = null!;
    internal static ConfigEntry<float> HealSeconds = null!;
    internal static ConfigEntry<float> HealPercent = null!;
    internal static ConfigEntry<float> SafetyLifetimeSeconds = null!;
    internal static ConfigEntry<float> PickupRange = null!;

    /// <summary>
    /// Gear category persistent ID that every patch here compares against to tell the banner tool
    /// apart from ordinary glue guns.
    /// </summary>
    private const uint BannerGearId = 1202u;

    /// <summary>
    /// The versioned event names carry the owner and the planter's settings, while the legacy names
    /// carry less and are sent alongside them.
    /// </summary>
    private const string PlantEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.BannerPlant.v2";
    private const string PickUpEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.BannerPickUp.v2";
    private const string LegacyPlantEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.BannerPlant";
    private const string LegacyPickUpEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.BannerPickUp";

    /// <summary>
    /// Creates every entry under one "Victory Banner" section with its default value: radius 8,
    /// heal every 0.25 s, 1 percent per heal, 600 s lifetime and 2.5 m pickup range.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        Radius = config.Bind("Victory Banner", "Radius", 8f, "Metres out to which it heals.");
        HealSeconds = config.Bind("Victory Banner", "HealSeconds", 0.25f,
            "Seconds between heals.");
        HealPercent = config.Bind("Victory Banner", "HealPercent", 1f,
            "Percent of max health restored per heal to whoever is inside the radius.");
        SafetyLifetimeSeconds = config.Bind("Victory Banner", "SafetyLifetimeSeconds", 600f,
            "A safety-net despawn in case it's never picked back up and " +
            "its owner's tool never changes.");
        PickupRange = config.Bind("Victory Banner", "PickupRange", 2.5f,
            "Metres from your planted banner within which looking at it and pressing Use " +
            "picks it back up.");
    }

    /// Raised while the glue gun is inside FireBurst or FireSingle.
    private static int launcherFiring;

    /// <summary>
    /// Prefix and finalizer pairs bracket FireBurst and FireSingle. A finalizer runs even when the
    /// original throws, so the count unwinds, and Math.Max keeps it from going below zero.
    /// </summary>
    [HarmonyPatch(typeof(GlueGun), nameof(GlueGun.FireBurst))]
    [PrefixAttribute]
    private static void BeforeFireBurst() => launcherFiring++;

    [HarmonyPatch(typeof(GlueGun), nameof(GlueGun.FireBurst))]
    [FinalizerAttribute]
    private static void AfterFireBurst() => launcherFiring = Math.Max(0, launcherFiring - 1);

    [HarmonyPatch(typeof(GlueGun), nameof(GlueGun.FireSingle))]
    [PrefixAttribute]
    private static void BeforeFireSingle() => launcherFiring++;

    [HarmonyPatch(typeof(GlueGun), nameof(GlueGun.FireSingle))]
    [FinalizerAttribute]
    private static void AfterFireSingle() => launcherFiring = Math.Max(0, launcherFiring - 1);

    /// <summary>
    /// Current-form handlers key the banner by Wire.Actor of the carried owner and sender, and they
    /// use the sender's baked settings. Legacy handlers key by sender and use this client's own
    /// config, because those messages carry neither.
    /// </summary>
    internal static void Init()
    {
        Wire.Register<PlantMessage>(PlantEvent, (sender, message) =>
            BannerPylon.Spawn(Wire.Actor(message.Owner, sender),
                new Vector3(message.X, message.Y, message.Z),
                new Vector3(message.NormalX, message.NormalY, message.NormalZ),
                new BannerSettings(message.Radius, message.HealSeconds, message.HealPercent,
                    message.Lifetime)));

        Wire.Register<PickUpMessage>(PickUpEvent, (sender, message) =>
            BannerPylon.Retire(Wire.Actor(message.Owner, sender)));

        Wire.RegisterLegacy<LegacyPlantMessage>(LegacyPlantEvent, (sender, message) =>
            BannerPylon.Spawn(sender,
                new Vector3(message.X, message.Y, message.Z),
                new Vector3(message.NormalX, message.NormalY, message.NormalZ),
                BannerSettings.FromConfig()));

        Wire.RegisterLegacy<LegacyPickUpMessage>(LegacyPickUpEvent, (sender, _) =>
            BannerPylon.Retire(sender));
    }

    /// <summary>
    /// Sends the current and legacy pick-up together, and the legacy one carries no owner.
    /// </summary>
    internal static void BroadcastPickUp(ulong owner)
    {
        Wire.Send(PickUpEvent, new PickUpMessage(owner),
            LegacyPickUpEvent, new LegacyPickUpMessage());
    }

    /// While the locally owned Victory Banner tool is firing, the glue shot is
    /// replaced by planting the banner.
    [HarmonyPatch(typeof(ProjectileManager), nameof(ProjectileManager.WantToFireGlue))]
    [PrefixAttribute]
    private static bool BeforeFireGlue(Player.PlayerAgent owner, Vector3 pos, Vector3 velocity)
    {
        // Only a local owner wielding the banner gear while a FireBurst or FireSingle call is in
        // progress gets here, and the velocity stands in for the aim direction. Returning false
        // skips the glue projectile.
        try
        {
            if (owner == null || !owner.IsLocallyOwned) return true;
            ItemEquippable? wielded = owner.Inventory?.WieldedItem;
            if (wielded == null || wielded.GearCategoryData?.persistentID != BannerGearId)
                return true;

            if (launcherFiring == 0) return true;

            Toggle(owner, velocity);
            return false;
        }
        catch (Exception e)
        {
            // A failure still returns false, so the glue shot is suppressed either way.
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons Victory Banner failed: {e}");
            return false;
        }
    }

    /// The Victory Banner tool never charges: its Update is skipped, and holding
    /// fire while it is wielded plants the banner instead.
    [HarmonyPatch(typeof(GlueGun), nameof(GlueGun.Update))]
    [PrefixAttribute]
    private static bool InsteadOfCharging(GlueGun __instance)
    {
        try
        {
            // For the banner tool this prefix always returns false, so the original Update never
            // runs. Harmony still runs postfixes such as KeepToolAmmoFull.
            if (__instance.GearCategoryData?.persistentID != BannerGearId) return true;

            Player.PlayerAgent owner = __instance.Owner;
            // Comparing Pointer checks the native objects rather than the managed wrappers.
            // Button-down fires once per press, so holding fire does not re-plant every frame.
            if (owner != null && owner.IsLocallyOwned &&
                owner.Inventory?.WieldedItem?.Pointer == __instance.Pointer &&
                InputMapper.GetButtonDownKeyMouse(InputAction.Fire, eFocusState.FPS))
            {
                Toggle(owner, owner.FPSCamera != null
                    ? owner.FPSCamera.Forward
                    : owner.transform.forward);
            }
            return false;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons Victory Banner input failed: {e.Message}");
            // On an exception the original Update is allowed to run.
            return true;
        }
    }

    /// Shows the held banner model whenever the tool is wielded.
    [HarmonyPatch(typeof(GlueGun), nameof(GlueGun.OnWield))]
    [PostfixAttribute]
    private static void HoldTheFlag(GlueGun __instance)
    {
        try
        {
            if (__instance.GearCategoryData?.persistentID != BannerGearId) return;
            BannerPylon.HoldModel(__instance.gameObject);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons couldn't show the held Victory Banner: {e.Message}");
        }
    }

    /// <summary>
    /// Toggle only ever plants. Picking up is handled by PickUp, and HasActive makes a repeat press
    /// a no-op while a banner is up. Without a player owner the key falls back to 0.
    /// </summary>
    private static void Toggle(Player.PlayerAgent owner, Vector3 forward)
    {
        // The owner's lookup is the key BannerPylon indexes every active banner under.
        ulong owningLookup = owner.Owner != null ? owner.Owner.Lookup : 0UL;

        // A second banner is refused while one is still planted.
        if (BannerPylon.HasActive(owningLookup)) return;

        // The aim is flattened to the horizontal plane. Looking at (0.6, -0.8, 0) gives (1, 0, 0).
        // Looking straight down leaves a near-zero vector, so the body's forward is used instead.
        Vector3 aim = new(forward.x, 0f, forward.z);
        aim = aim.sqrMagnitude > 0.0001f ? aim.normalized : owner.transform.forward;

        // Look ahead from chest height, stopping short of any wall, then drop
        // down onto whatever is there; with nothing below, fall back to the
        // point ahead at foot level.
        const float ReachMeters = 1.5f;
        Vector3 aimFrom = owner.Position + Vector3.up * 1.2f;
        float forwardMeters = ReachMeters;
        // This probes 0.4 m past the 1.5 m reach and backs off 0.4 m from any hit. A wall at 1.0 m
        // gives 0.6 m, and a wall at 0.3 m clamps to 0.
        if (Physics.Raycast(aimFrom, aim, out var forwardHit, ReachMeters + 0.4f, LayerManager.MASK_WORLD))
            forwardMeters = Mathf.Max(0f, forwardHit.distance - 0.4f);

        Vector3 aimTop = aimFrom + aim * forwardMeters;
        Vector3 position = owner.Position + aim * forwardMeters;
        Vector3 normal = Vector3.up;
        const float DropRange = 4f;
        // The drop starts from chest height above the chosen point and reaches 4 m down. A hit
        // supplies both the ground point and its surface normal for the banner's orientation.
        if (Physics.Raycast(aimTop, Vector3.down, out var hit, DropRange, LayerManager.MASK_WORLD))
        {
            position = hit.point;
            normal = hit.normal;
        }

        // Settings are read once here, so the local spawn and the broadcast carry identical
        // values.
        BannerSettings settings = BannerSettings.FromConfig();

        BannerPylon.Spawn(owningLookup, position, normal, settings);
        Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons Victory Banner: planted at {position}.");

        // The local client spawns directly before sending, so its own banner does not depend on
        // the message coming back.
        Wire.Send(PlantEvent, new PlantMessage(position, normal, owningLookup, settings),
            LegacyPlantEvent, new LegacyPlantMessage(position, normal));

        // After planting, the player is asked to switch to the standard gear slot.
        owner.Sync?.WantsToWieldSlot(InventorySlot.GearStandard, false);
    }

    /// <summary>
    /// Unlike Toggle, this retires without checking HasActive, then asks to switch to the class
    /// gear slot.
    /// </summary>
    internal static void PickUp(Player.PlayerAgent owner)
    {
        ulong owningLookup = owner.Owner != null ? owner.Owner.Lookup : 0UL;
        BannerPylon.Retire(owningLookup);
        BroadcastPickUp(owningLookup);
        Plugin.Logger.LogInfo("GTFO.EZ.AbsurdWeapons Victory Banner: picked back up.");
        owner.Sync?.WantsToWieldSlot(InventorySlot.GearClass, false);
    }

    /// Nothing ever refills the tool's ammo once it has been used, so it is
    /// kept topped up here.
    [HarmonyPatch(typeof(GlueGun), nameof(GlueGun.Update))]
    [PostfixAttribute]
    private static void KeepToolAmmoFull(GlueGun __instance)
    {
        try
        {
            // Only the local owner's copy refills, and it reads the local backpack, so each client
            // tops up its own ammo.
            if (__instance.GearCategoryData?.persistentID != BannerGearId) return;
            if (__instance.Owner == null || !__instance.Owner.IsLocallyOwned) return;

            Player.PlayerAmmoStorage ammo = Player.PlayerBackpackManager.LocalBackpack?.AmmoStorage;
            Player.InventorySlotAmmo slot = ammo?.ClassAmmo;
            // A full slot returns early, so SetAmmo and the UI and sync updates run only after
            // ammo was spent.
            if (ammo == null || slot == null || slot.IsFull) return;

            ammo.SetAmmo(Player.AmmoType.Class, slot.AmmoMaxCap);
            ammo.UpdateAllAmmoUI();
            // Flagging NeedsSync lets the refilled amount be synced after the local change.
            ammo.NeedsSync = true;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons couldn't refill the Victory Banner: {e.Message}");
        }
    }

    /// <summary>
    /// Position and normal are split into plain floats, one per component.
    /// </summary>
    private readonly struct PlantMessage
    {
        public readonly ulong Owner;

        public readonly float X, Y, Z;

        public readonly float NormalX, NormalY, NormalZ;

        /// Settings baked at plant time, so every client spawns the banner
        /// the planter configured rather than its own config's.
        public readonly float Radius;
        public readonly float HealSeconds;
        public readonly float HealPercent;
        public readonly float Lifetime;

        public PlantMessage(Vector3 position, Vector3 normal, ulong owner,
            BannerSettings settings)
        {
            Owner = owner;
            X = position.x; Y = position.y; Z = position.z;
            NormalX = normal.x; NormalY = normal.y; NormalZ = normal.z;
            Radius = settings.Radius;
            HealSeconds = settings.HealSeconds;
            HealPercent = settings.HealPercent;
            Lifetime = settings.Lifetime;
        }
    }

    private readonly struct PickUpMessage
    {
        public readonly ulong Owner;

        public PickUpMessage(ulong owner)
        {
            Owner = owner;
        }
    }

    /// <summary>
    /// The legacy plant carries only position and normal, so receivers fall back to the sender as
    /// key and their own config.
    /// </summary>
    private readonly struct LegacyPlantMessage
    {
        public readonly float X;

        public readonly float Y;

        public readonly float Z;

        public readonly float NormalX;

        public readonly float NormalY;

        public readonly float NormalZ;

        public LegacyPlantMessage(Vector3 position, Vector3 normal)
        {
            X = position.x; Y = position.y; Z = position.z;
            NormalX = normal.x; NormalY = normal.y; NormalZ = normal.z;
        }
    }

    private readonly struct LegacyPickUpMessage
    {
        /// <summary>
        /// This single zero byte is the whole payload of the legacy pick-up.
        /// </summary>
        public readonly byte Dummy;

        public LegacyPickUpMessage()
        {
            Dummy = 0;
        }
    }
}

/// Victory Banner's settings as carried with a plant.
internal readonly struct BannerSettings
{
    public readonly float Radius;
    public readonly float HealSeconds;
    public readonly float HealPercent;
    public readonly float Lifetime;

    public BannerSettings(float radius, float healSeconds, float healPercent, float lifetime)
    {
        Radius = radius;
        HealSeconds = healSeconds;
        HealPercent = healPercent;
        Lifetime = lifetime;
    }

    /// <summary>
    /// This reads the current config values at call time, so later edits affect only banners
    /// planted afterwards.
    /// </summary>
    internal static BannerSettings FromConfig() => new(VictoryBanner.Radius.Value,
        VictoryBanner.HealSeconds.Value, VictoryBanner.HealPercent.Value,
        VictoryBanner.SafetyLifetimeSeconds.Value);
}
