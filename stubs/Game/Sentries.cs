// Stand-in for the game's sentry gun: the first-person tool (placement preview and place call) and the placed
// sentry in the level (a body collider, an interaction trigger, ammo, turning on and off, being picked up).
using System.Runtime.CompilerServices;
using GameData;
using Gear;
using Player;
using UnityEngine;

public class PlacementIndicator
{
    public bool Visible { get; private set; }
    public void SetVisible(bool visible) => Visible = visible;
}

public class SentryGunFirstPerson : ItemEquippable
{
    public const float PreviewAhead = 2f;

    public SentryGunFirstPerson(IntPtr pointer) : base(pointer) { }

    public PlayerAgent Owner { get; set; } = null!;
    public PlayerBackpack Backpack { get; set; } = null!;
    public bool m_lastCanPlace { get; set; }
    public Vector3 m_placePos { get; set; }
    public Quaternion m_cameraLookRot { get; set; }
    public PlacementIndicator m_placementIndicator { get; set; } = new();
    public float m_deployPickupInteractionDuration { get; set; } = 1.5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(ItemDataBlock data) => m_deployPickupInteractionDuration = data?.DeployPickupDuration ?? m_deployPickupInteractionDuration;

    /// <summary>While wielded: the preview finds ground ahead of the camera, and Fire places the sentry there.</summary>
    private void Update()
    {
        if (Owner == null || Owner.Inventory.WieldedItem != this || Backpack.IsDeployed(InventorySlot.GearClass)) return;
        var camera = Owner.FPSCamera;
        var above = camera.Position + camera.FlatForward * PreviewAhead;
        m_lastCanPlace = Physics.Raycast(above, Vector3.down, out var hit, 4f, LayerManager.MASK_WORLD);
        m_placementIndicator.SetVisible(m_lastCanPlace);
        if (!m_lastCanPlace) return;
        m_placePos = hit.point;
        m_cameraLookRot = Quaternion.LookRotation(camera.FlatForward);
        if (Owner.IsLocallyOwned && InputMapper.GetButtonDownKeyMouse(InputAction.Fire, eFocusState.FPS)) PlaceOnGround();
    }

    /// <summary>The sentry's own place call: lands it at the preview's spot, marks the Tool slot deployed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceOnGround()
    {
        if (!m_lastCanPlace || Backpack.IsDeployed(InventorySlot.GearClass)) return;
        SentryGunInstance.Spawn(m_placePos, m_cameraLookRot, Backpack);
        Backpack.SetDeployed(InventorySlot.GearClass, true);
    }
}

/// <summary>
/// In this stub a placed sentry only holds its on flag and ammo and never aims or fires, so Ammo
/// changes only when something outside sets it; the game's placed sentry gun shoots at enemies.
/// </summary>
public class SentryGunInstance : MonoBehaviour
{
    public SentryGunInstance(IntPtr pointer) : base(pointer) { }
    public float Ammo { get; set; }
    public float AmmoMaxCap { get; set; } = 100f;
    public bool IsOn { get; private set; }
    public PlayerBackpack? m_belongsToBackpack { get; set; }

    /// <summary>A placed sentry: a solid body and an interaction volume, switched on.</summary>
    public static SentryGunInstance Spawn(Vector3 position, Quaternion rotation, PlayerBackpack? from)
    {
        var go = new GameObject("SentryGun");
        go.transform.SetPositionAndRotation(position, rotation);
        var body = new GameObject("Body");
        body.transform.SetParent(go.transform, false);
        body.transform.localPosition = Vector3.up * 0.5f;
        body.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1f, 0.6f);
        var interaction = new GameObject("Interaction") { layer = LayerManager.LAYER_INTERACTION };
        interaction.transform.SetParent(go.transform, false);
        var trigger = interaction.AddComponent<SphereCollider>();
        trigger.isTrigger = true;
        var sentry = go.AddComponent<SentryGunInstance>();
        sentry.m_belongsToBackpack = from;
        sentry.Ammo = sentry.AmmoMaxCap;
        sentry.SyncedTurnOn();
        return sentry;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void SyncedTurnOn() => IsOn = true;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SyncedTurnOff() => IsOn = false;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDespawn() { }

    /// <summary>Back into its backpack: the sentry leaves the level and the Tool slot is no longer deployed.</summary>
    public void PickUp(PlayerAgent by)
    {
        SyncedTurnOff();
        OnDespawn();
        m_belongsToBackpack?.SetDeployed(InventorySlot.GearClass, false);
        Destroy(gameObject);
    }
}

/// <summary>The game's physics layers and the masks its rays use.</summary>
public static class LayerManager
{
    public const int LAYER_DEFAULT = 0;
    public const int LAYER_DEFAULT_NOGRAPH = 8;
    public const int LAYER_DEBRIS = 9;
    public const int LAYER_NOCOLLISION_BLOCKGRAPH = 10;
    public const int LAYER_INTERACTION = 11;
    public const int LAYER_ENEMY_DAMAGABLE = 12;
    public const int LAYER_PLAYER_SYNCED = 13;
    public const int LAYER_PLAYER_MOVER = 15;
    public const int LAYER_DYNAMIC = 14;

    public static int MASK_WORLD { get; } = 1 << LAYER_DEFAULT | 1 << LAYER_DEFAULT_NOGRAPH | 1 << LAYER_DYNAMIC;
    public static int MASK_SENTRYGUN_CAMERARAY { get; } = MASK_WORLD | 1 << LAYER_ENEMY_DAMAGABLE;
    public static int MASK_SENTRYGUN_RAY { get; } = MASK_WORLD | 1 << LAYER_ENEMY_DAMAGABLE | 1 << LAYER_DEBRIS;
    public static int MASK_SENTRYGUN_DETECTION_BLOCKERS { get; } = MASK_WORLD;
    public static int MASK_SENTRYGUN_WEAPON_TARGETS { get; } = 1 << LAYER_ENEMY_DAMAGABLE;
    public static int MASK_BULLETWEAPON_RAY { get; } = MASK_WORLD | 1 << LAYER_ENEMY_DAMAGABLE | 1 << LAYER_DEBRIS;
    public static int MASK_BULLETWEAPON_PIERCING_PASS { get; } = 1 << LAYER_ENEMY_DAMAGABLE;
    public static int MASK_ENEMY_DAMAGABLE { get; } = 1 << LAYER_ENEMY_DAMAGABLE;
    public static int MASK_EXPLOSION_TARGETS { get; } = MASK_ENEMY_DAMAGABLE | 1 << LAYER_PLAYER_SYNCED;
    public static int MASK_EXPLOSION_BLOCKERS { get; } = MASK_WORLD;
    public static int MASK_PROJECTILE_BLOCKERS { get; } = MASK_WORLD;

    static LayerManager()
    {
        foreach (var (layer, name) in new[] { (LAYER_DEFAULT, "Default"), (LAYER_DEFAULT_NOGRAPH, "Default_NoGraph"), (LAYER_DEBRIS, "Debris"), (LAYER_NOCOLLISION_BLOCKGRAPH, "NoCollision_BlockGraph"), (LAYER_INTERACTION, "Interaction"), (LAYER_ENEMY_DAMAGABLE, "EnemyDamagable"), (LAYER_PLAYER_SYNCED, "PlayerSynced"), (LAYER_PLAYER_MOVER, "PlayerMover"), (LAYER_DYNAMIC, "Dynamic") })
            LayerMask.SetName(layer, name);
    }
}
