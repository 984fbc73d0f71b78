// The host's player actions (a stand-in for the game's interaction and inventory, not the game): picking up the
// nearest item in reach, opening the nearest box or door in reach, a fall, and using the consumable (a throwable is
// thrown, a syringe injected).
using GameData;
using Gear;
using LevelGeneration;
using Player;
using StandIn;
using UnityEngine;

namespace Host
{
    public static class PlayerActions
    {
        public const float Reach = 2.5f;

        /// <summary>The nearest item lying in reach (in the open, or in an opened box) goes to the player: an artifact is carried, a pack fills its slot.</summary>
        public static bool PickUp(PlayerAgent player)
        {
            var item = Engine.Live<ItemInLevel>()
                .Where(i => i.Owner == null && (i.ItemDataBlock != null || i is ArtifactPickup_Core) && i.gameObject.activeInHierarchy && Vector3.Distance(i.transform.position, player.Position) <= Reach)
                .OrderBy(i => Vector3.Distance(i.transform.position, player.Position)).FirstOrDefault();
            if (item == null) return false;
            if (item is ArtifactPickup_Core artifact)
            {
                artifact.OnSyncStateChange(ePickupItemStatus.PickedUp, player);
                return true;
            }
            var block = item.ItemDataBlock!;
            var backpack = PlayerBackpackManager.Backpacks[player.Owner.Lookup];
            var type = PlayerAmmoStorage.GetAmmoTypeFromSlot(block.inventorySlot);
            if (!backpack.TryGetBackpackItem(block.inventorySlot, out var held) || held!.ItemID != block.persistentID)
            {
                backpack.Slots[block.inventorySlot] = new BackpackItem { ItemID = block.persistentID };
                backpack.AmmoStorage.SetAmmo(type, 0f);
            }
            backpack.AmmoStorage.SetupAmmoType(type);
            backpack.AmmoStorage.UpdateAmmoInPack(type, item.GetCustomData().ammo);
            UnityEngine.Object.Destroy(item.gameObject);
            return true;
        }

        /// <summary>The nearest closed box or locker, or security door, in reach opens, as the game's Use interaction does.</summary>
        public static bool Open(PlayerAgent player)
        {
            var near = Engine.Live<LG_WeakResourceContainer>().Where(c => c.Status == eResourceContainerStatus.Closed).Cast<MonoBehaviour>()
                .Concat(Engine.Live<LG_SecurityDoor>().Where(d => d.LastStatus != eDoorStatus.Open))
                .Where(o => Vector3.Distance(o.transform.position, player.Position) <= Reach)
                .OrderBy(o => Vector3.Distance(o.transform.position, player.Position)).FirstOrDefault();
            if (near is LG_WeakResourceContainer box) box.OnSyncStateChanged(eResourceContainerStatus.Opened, false);
            else (near as LG_SecurityDoor)?.OnSyncDoorStatusChange(new pDoorState { status = eDoorStatus.Open }, false);
            return near != null;
        }

        /// <summary>The player steps off a ledge that many metres high and falls until it lands.</summary>
        public static bool Fall(PlayerAgent player, float metres)
        {
            player.transform.position += Vector3.up * metres;
            for (var t = 0f; t < 60f; t += Engine.FrameSeconds)
            {
                Engine.Frame();
                if (player.PlayerCharacterController.isGrounded && player.Locomotion.m_currentStateEnum != PlayerLocomotion.PLOC_State.Fall) return true;
            }
            return false;
        }

        /// <summary>Wields the consumable (its first-person item: a syringe, or else a throwable) and uses it.</summary>
        public static bool Use(PlayerAgent player)
        {
            var backpack = PlayerBackpackManager.Backpacks[player.Owner.Lookup];
            if (!backpack.TryGetBackpackItem(InventorySlot.Consumable, out var slot) || ItemDataBlock.GetBlock(slot!.ItemID) is not { } block
                || backpack.AmmoStorage.GetBulletsInPack(AmmoType.CurrentConsumable) <= 0) return false;
            if (slot.Instance == null || slot.Instance.ItemDataBlock != block)
            {
                var go = new GameObject(block.name);
                go.transform.SetParent(player.FPSCamera.transform, false);
                slot.Instance = block.FirstPersonPrefabs.Any(p => p.Contains("Syringe")) ? go.AddComponent<SyringeFirstPerson>() : go.AddComponent<ThrowingWeapon>();
                slot.Instance.ItemDataBlock = block;
                slot.Instance.Owner = player;
                if (slot.Instance is ThrowingWeapon throwable)
                {
                    throwable.m_movingThrowObj = new GameObject("ThrowObject").transform;
                    throwable.m_movingThrowObj.SetParent(go.transform, false);
                }
            }
            if (player.Inventory.WieldedItem != slot.Instance)
            {
                player.Inventory.Wield(InventorySlot.Consumable, slot.Instance);
                (slot.Instance as ThrowingWeapon)?.OnWield();
            }
            if (slot.Instance is ThrowingWeapon weapon) weapon.Throw();
            else ((SyringeFirstPerson)slot.Instance).ApplySyringe();
            return true;
        }
    }
}
