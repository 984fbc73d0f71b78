// Stand-in for the game's items: Item (its data block, owner, custom data and replication), items lying in the level
// (consumable, resource pack and artifact pickups), the wielded throwable and syringe, and the thrown glowstick.
using System.Collections;
using System.Runtime.CompilerServices;
using GameData;
using Player;
using UnityEngine;

public struct pItemData_Custom
{
    public float ammo;
    public int byteId;
}

public class ItemReplicator
{
    public ItemReplicator(Item item) => Item = item;
    public Item Item { get; }
}

public class ItemReplicationWrapper
{
    public ItemReplicationWrapper(ItemReplicator replicator) => Replicator = replicator;
    public ItemReplicator Replicator { get; }
}

public static class ItemReplicationManager
{
    public static void DeSpawn(ItemReplicator replicator) => Object.Destroy(replicator.Item.gameObject);
}

public class Item : MonoBehaviour
{
    private pItemData_Custom _custom;
    private ItemReplicationWrapper? _wrapper;

    public Item(IntPtr pointer) : base(pointer) { }

    public ItemDataBlock? ItemDataBlock { get; set; }
    public PlayerAgent? Owner { get; set; }
    public ItemReplicationWrapper ReplicationWrapper => _wrapper ??= new ItemReplicationWrapper(new ItemReplicator(this));
    public pItemData_Custom GetCustomData() => _custom;
    public void SetCustomData(pItemData_Custom data, bool sync) => _custom = data;
}

public class ItemInLevel : Item
{
    public ItemInLevel(IntPtr pointer) : base(pointer) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(ItemDataBlock data) => ItemDataBlock = data;
}

public class ConsumablePickup_Core : ItemInLevel
{
    public ConsumablePickup_Core(IntPtr pointer) : base(pointer) { }
    public string PickupName { get; private set; } = "";
    public void UpdatePickupName() => PickupName = $"{ItemDataBlock?.publicName} ({GetCustomData().ammo})";
}

public class ResourcePackPickup : ItemInLevel
{
    public ResourcePackPickup(IntPtr pointer) : base(pointer) { }
}

public enum ePickupItemStatus { PlacedInLevel, PickedUp }

public class ArtifactPickup_Core : ItemInLevel
{
    public ArtifactPickup_Core(IntPtr pointer) : base(pointer) { }

    public ArtifactCategory m_artifactCategory { get; set; }
    public ePickupItemStatus Status { get; private set; }

    /// <summary>The pickup's synced state: picked up by a player, or placed back in the level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSyncStateChange(ePickupItemStatus status, PlayerAgent player)
    {
        Status = status;
        Owner = status == ePickupItemStatus.PickedUp ? player : null;
        gameObject.SetActive(status != ePickupItemStatus.PickedUp);
    }
}

/// <summary>A thrown glowstick: lies where it was thrown, lit.</summary>
public class GlowstickInstance : Item
{
    public GlowstickInstance(IntPtr pointer) : base(pointer) { }

    public Light m_light { get; set; } = null!;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(ItemDataBlock data)
    {
        ItemDataBlock = data;
        if (m_light != null) m_light.enabled = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter() { }
}

namespace Player
{
    public struct pPlayerThrowStatus
    {
        public enum StatusEnum { None, Charging, Thrown, Canceled }
        public StatusEnum status;
    }

    /// <summary>What the player's agent tells the others; kept in order.</summary>
    public partial class PlayerSync
    {
        private readonly PlayerAgent _owner;
        public PlayerSync(PlayerAgent owner) => _owner = owner;
        public List<pPlayerThrowStatus.StatusEnum> ThrowStatuses { get; } = new();
        public void SendThrowStatus(pPlayerThrowStatus.StatusEnum status, bool applyLocally) => ThrowStatuses.Add(status);
    }
}

namespace Gear
{
    /// <summary>A wielded throwable (glowsticks): the throw spends one and sends the item's instance out of the view.</summary>
    public class ThrowingWeapon : ItemEquippable
    {
        public ThrowingWeapon(IntPtr pointer) : base(pointer) { }

        public Transform m_movingThrowObj { get; set; } = null!;
        public string m_throwSoundEvent { get; set; } = "GLOWSTICK_THROW";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnWield() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Throw()
        {
            var storage = Owner != null && PlayerBackpackManager.TryGetBackpack(Owner.Owner, out var pack) ? pack!.AmmoStorage : null;
            if (storage == null || ItemDataBlock == null || storage.GetBulletsInPack(AmmoType.CurrentConsumable) <= 0) return;
            storage.UpdateBulletsInPack(AmmoType.CurrentConsumable, -1);
            var thrown = new GameObject(ItemDataBlock.name);
            thrown.transform.position = Owner!.FPSCamera.Position + Owner.FPSCamera.Forward * 4f;
            var instance = thrown.AddComponent<GlowstickInstance>();
            instance.Owner = Owner;
            instance.m_light = thrown.AddComponent<Light>();
            instance.Setup(ItemDataBlock);
            CellSound.Post(m_throwSoundEvent, Owner.FPSCamera.Position);
            Owner.Sync.SendThrowStatus(pPlayerThrowStatus.StatusEnum.Thrown, false);
        }
    }
}

/// <summary>A wielded syringe: the injection is a coroutine that waits a moment, then heals its owner by HealShare of max health and spends one.</summary>
public class SyringeFirstPerson : ItemEquippable
{
    public SyringeFirstPerson(IntPtr pointer) : base(pointer) { }

    public float HealShare { get; set; } = 0.2f;

    public Coroutine ApplySyringe() => StartCoroutine(new _ApplySyringe_d__18 { __4__this = this });

    public sealed class _ApplySyringe_d__18 : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase, IEnumerator
    {
        private int _state;

        public SyringeFirstPerson __4__this { get; set; } = null!;
        public object? Current { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool MoveNext()
        {
            if (_state++ == 0) { Current = new WaitForSeconds(0.5f); return true; }
            var owner = __4__this.Owner;
            if (_state != 2 || owner == null) return false;
            owner.Damage.AddHealth(owner.Damage.HealthMax * __4__this.HealShare);
            if (PlayerBackpackManager.TryGetBackpack(owner.Owner, out var pack)) pack!.AmmoStorage.UpdateBulletsInPack(AmmoType.CurrentConsumable, -1);
            return false;
        }

        public void Reset() => _state = 0;
    }
}
