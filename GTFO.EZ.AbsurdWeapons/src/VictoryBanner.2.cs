/*
 * Turns a glue launcher of gear category 1202 into a banner that the local player plants and picks
 * back up, with its settings bound from the plugin's config file. Harmony patches on GlueGun and
 * ProjectileManager take over firing and updating. A counter raised around FireBurst and
 * FireSingle lets the WantToFireGlue prefix tell a real launcher shot from other callers. Both
 * that prefix and the Update prefix send the player to Toggle instead of firing glue. Toggle
 * places the banner through BannerPylon and broadcasts it. Init must run so that other clients'
 * plant and pick-up messages reach BannerPylon. An Update postfix keeps class ammo full.
 */
using BepInEx.Configuration;
using GTFO.API;
using HarmonyLib;
using WelraDor.GTFO.Shared;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

[HarmonyPatch]
internal static class VictoryBanner
{
    /// <summary>
    /// These start as null, so Bind must run before anything reads them.
    /// </summary>
    internal static ConfigEntry<float> Radius = null!;
    internal static ConfigEntry<float> HealSeconds = null!;
    internal static ConfigEntry<float> HealPercent = null!;
    internal static ConfigEntry<float> SafetyLifetimeSeconds = null!;
    internal static ConfigEntry<float> PickupRange = null!;

    /// <summary>
    /// The same names are used to register handlers in Init and to invoke events, so they must
    /// match on every client.
    /// </summary>
    private const string PlantEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.BannerPlant";
    private const string PickUpEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.BannerPickUp";

    /// <summary>
    /// How many FireBurst and FireSingle calls of the launcher are in progress right now.
    /// This is what tells a shot actually from the launcher apart from WantToFireGlue's
    /// other callers, since those share one entry point.
    /// </summary>
    private static int launcherFiring;

    /// <summary>
    /// Each entry goes under the "Victory Banner" section with the default shown. BepInEx uses a
    /// value already in the config file in place of that default.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        Radius = config.Bind("Victory Banner", "Radius", 8f, "Metres out to which it heals.");
        HealSeconds = config.Bind("Victory Banner", "HealSeconds", 0.25f, "Seconds between heals.");
        HealPercent = config.Bind("Victory Banner", "HealPercent", 1f,
            "Percent of max health restored per heal to whoever is inside the radius.");
        SafetyLifetimeSeconds = config.Bind("Victory Banner", "SafetyLifetimeSeconds", 600f,
            "A safety-net despawn in case it's never picked back up and its owner's tool never changes.");
        PickupRange = config.Bind("Victory Banner", "PickupRange", 2.5f,
            "Metres from your planted banner within which looking at it and pressing Use picks it back up.");
    }

    [HarmonyPatch(typeof(GlueGun), nameof(GlueGun.FireBurst))]
    [HarmonyPrefix]
    private static void BeforeFireBurst() => launcherFiring++;

    /// <summary>
    /// A finalizer runs even when FireBurst throws, so the counter cannot stay raised after a
    /// failed shot. The clamp keeps it from going below zero.
    /// </summary>
    [HarmonyPatch(typeof(GlueGun), nameof(GlueGun.FireBurst))]
    [HarmonyFinalizer]
    private static void AfterFireBurst() => launcherFiring = launcherFiring > 0 ? launcherFiring - 1 : 0;

    [HarmonyPatch(typeof(GlueGun), nameof(GlueGun.FireSingle))]
    [HarmonyPrefix]
    private static void BeforeFireSingle() => launcherFiring++;

    /// <summary>
    /// Matches BeforeFireSingle the same way: nested calls such as FireBurst inside FireSingle
    /// raise the counter to 2 and bring it back to 0.
    /// </summary>
    [HarmonyPatch(typeof(GlueGun), nameof(GlueGun.FireSingle))]
    [HarmonyFinalizer]
    private static void AfterFireSingle() => launcherFiring = launcherFiring > 0 ? launcherFiring - 1 : 0;

    internal static void Init()
    {
        // The handlers receive the sending player's ID, which keys that player's banner in
        // BannerPylon. Spawn rebuilds both vectors from the six floats.
        RemoteEvents.Register<PlantMessage>(PlantEvent, static (sender, message) =>
            BannerPylon.Spawn(sender, new Vector3(message.X, message.Y, message.Z),
                new Vector3(message.NormalX, message.NormalY, message.NormalZ)));
        // The message carries no data, so the sender alone decides which banner is retired.
        RemoteEvents.Register<PickUpMessage>(PickUpEvent, static (sender, _) =>
            BannerPylon.Retire(sender));
    }

    /// <summary>
    /// Tells the other clients to retire this player's banner through the handler that
    /// <c>Init</c> registered for <see cref="PickUpEvent"/>.
    /// </summary>
    internal static void BroadcastPickUp() =>
        NetworkAPI.InvokeEvent(PickUpEvent, new PickUpMessage(), SNetwork.SNet_ChannelType.GameNonCritical);

    [HarmonyPatch(typeof(ProjectileManager), nameof(ProjectileManager.WantToFireGlue))]
    [HarmonyPrefix]
    private static bool BeforeFireGlue(Player.PlayerAgent owner, Vector3 pos, Vector3 velocity)
    {
        try
        {
            if (owner == null || !owner.IsLocallyOwned)
            {
                return true;
            }

            var held = owner.Inventory?.WieldedItem;
            if (held == null || held.GearCategoryData?.persistentID != 1202u)
            {
                return true;
            }

            // Zero means this call did not come from inside FireBurst or FireSingle, so it is left
            // alone.
            if (launcherFiring == 0)
            {
                return true;
            }

            Toggle(owner, velocity);
            return false;
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons Victory Banner failed: {e}");
            // After an error the glue shot is still suppressed, unlike the Update prefix, which
            // falls back to the original.
            return false;
        }
    }

    /// <summary>
    /// Replaces the launcher's own update for the banner category: while its local owner
    /// has it wielded, pressing the button plants a banner.
    /// </summary>
    [HarmonyPatch(typeof(GlueGun), nameof(GlueGun.Update))]
    [HarmonyPrefix]
    private static bool InsteadOfCharging(GlueGun __instance)
    {
        try
        {
            // Other categories run their normal Update. For 1202 this always returns false outside
            // errors, so the original charging logic never runs, even for remote owners.
            if (__instance.GearCategoryData?.persistentID != 1202u)
            {
                return true;
            }

            var owner = __instance.Owner;
            if (owner != null && owner.IsLocallyOwned)
            {
                var inventory = owner.Inventory;
                // This compares native object pointers, so only the launcher actually in hand
                // reacts to the button.
                if (inventory?.WieldedItem?.Pointer == ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)__instance).Pointer
                    && InputMapper.GetButtonDownKeyMouse(InputAction.Fire_Charge, eFocusState.FPS))
                {
                    // Uses the body's forward when there is no FPS camera.
                    Toggle(owner, owner.FPSCamera != null ? owner.FPSCamera.Forward : owner.transform.forward);
                }
            }

            return false;
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons Victory Banner input failed: {e.Message}");
            // After an error the original Update runs, so the launcher behaves as a normal glue
            // gun.
            return true;
        }
    }

    /// <summary>
    /// Shows the banner model on the launcher when it's wielded.
    /// </summary>
    [HarmonyPatch(typeof(GlueGun), nameof(GlueGun.OnWield))]
    [HarmonyPostfix]
    private static void HoldTheFlag(GlueGun __instance)
    {
        try
        {
            if (__instance.GearCategoryData?.persistentID != 1202u)
            {
                return;
            }

            // Hands the launcher's own GameObject to BannerPylon, which attaches the model to it.
            BannerPylon.HoldModel(__instance.gameObject);
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons couldn't show the held Victory Banner: {e.Message}");
        }
    }

    /// <summary>
    /// Plants one a short way ahead along the flattened aim direction, stopping short of
    /// anything in the way and dropping it onto the ground below. Does nothing while the
    /// owner already has one planted.
    /// </summary>
    private static void Toggle(Player.PlayerAgent owner, Vector3 forward)
    {
        // The owner's Lookup, or 0 without one, is the key HasActive, Spawn and Retire share.
        var planter = owner.Owner != null ? owner.Owner.Lookup : 0UL;
        if (BannerPylon.HasActive(planter))
        {
            return;
        }

        // Aiming almost straight up or down leaves a near-zero vector, for example (0,1,0) gives
        // (0,0,0), so the body's forward is used instead.
        var flat = new Vector3(forward.x, 0f, forward.z);
        flat = flat.sqrMagnitude > 1e-4f ? flat.normalized : owner.transform.forward;
        var eye = owner.Position + Vector3.up * 1.2f;
        const float PlantDistance = 1.5f;
        var allowed = PlantDistance;
        // The ray reaches 1.9 m from 1.2 m above the feet. A wall at 1.0 m gives 0.6 m, a wall at
        // 0.3 m gives 0, and no hit keeps 1.5 m.
        if (Physics.Raycast(eye, flat, out var block, PlantDistance + 0.4f, LayerManager.MASK_WORLD))
        {
            allowed = Mathf.Max(0f, block.distance - 0.4f);
        }

        var along = eye + flat * allowed;
        // If the ground ray misses, the banner sits level with the feet, facing straight up.
        var position = owner.Position + flat * allowed;
        var normal = Vector3.up;
        // The ray is cast down 4 m from eye height, so it finds ground up to about 2.8 m below the
        // feet.
        if (Physics.Raycast(along, Vector3.down, out var hit, 4f, LayerManager.MASK_WORLD))
        {
            position = hit.point;
            normal = hit.normal;
        }

        BannerPylon.Spawn(planter, position, normal);
        Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons Victory Banner: planted at {position}.");
        NetworkAPI.InvokeEvent(PlantEvent, new PlantMessage(position, normal),
            SNetwork.SNet_ChannelType.GameNonCritical);
        // After planting, the player is switched to the standard gear slot.
        owner.Sync?.WantsToWieldSlot(Player.InventorySlot.GearStandard, false);
    }

    /// <summary>
    /// Retires the owner's planted banner here and on every other client, then switches
    /// back to the tool.
    /// </summary>
    internal static void PickUp(Player.PlayerAgent owner)
    {
        // The long round-trip yields the same Lookup-or-0 key that Toggle planted under.
        BannerPylon.Retire((ulong)(owner.Owner != null ? (long)owner.Owner.Lookup : 0L));
        NetworkAPI.InvokeEvent(PickUpEvent, new PickUpMessage(), SNetwork.SNet_ChannelType.GameNonCritical);
        Plugin.Logger.LogInfo("GTFO.EZ.AbsurdWeapons Victory Banner: picked back up.");
        // After pickup, the player is switched back to the class slot that holds the tool.
        owner.Sync?.WantsToWieldSlot(Player.InventorySlot.GearClass, false);
    }

    /// <summary>
    /// Keeps the local owner's tool ammo full while the banner launcher updates.
    /// </summary>
    [HarmonyPatch(typeof(GlueGun), nameof(GlueGun.Update))]
    [HarmonyPostfix]
    private static void KeepToolAmmoFull(GlueGun __instance)
    {
        try
        {
            if (__instance.GearCategoryData?.persistentID != 1202u)
            {
                return;
            }

            if (__instance.Owner == null || !__instance.Owner.IsLocallyOwned)
            {
                return;
            }

            // Reads the local backpack, which matches the owner only because of the
            // local-ownership check above.
            var storage = Player.PlayerBackpackManager.LocalBackpack?.AmmoStorage;
            var classAmmo = storage?.ClassAmmo;
            if (storage == null || classAmmo == null || classAmmo.IsFull)
            {
                return;
            }

            // Refills to the cap, redraws the ammo UI and flags the storage so the change is
            // synced.
            storage.SetAmmo(Player.AmmoType.Class, classAmmo.AmmoMaxCap);
            storage.UpdateAllAmmoUI();
            storage.NeedsSync = true;
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons couldn't refill the Victory Banner: {e.Message}");
        }
    }

    private readonly struct PlantMessage
    {
        /// <summary>
        /// The position and normal travel as six separate floats, in this order, and the handler
        /// reassembles them.
        /// </summary>
        public readonly float X, Y, Z, NormalX, NormalY, NormalZ;

        public PlantMessage(Vector3 position, Vector3 normal)
        {
            X = position.x;
            Y = position.y;
            Z = position.z;
            NormalX = normal.x;
            NormalY = normal.y;
            NormalZ = normal.z;
        }
    }

    private readonly struct PickUpMessage
    {
        /// <summary>
        /// Nothing reads this field; pick-up is decided by the sender only.
        /// </summary>
        public readonly byte Dummy;

        public PickUpMessage()
        {
            Dummy = 0;
        }
    }
}
