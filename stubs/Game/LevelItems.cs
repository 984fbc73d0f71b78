// Stand-in for the game's level items: consumable pickup spots, resource containers, weak doors with their locks, and the
// distribution that fills a built level with them (loot from the consumable tables, artifacts, one weak door) over a floor.
using System.Runtime.CompilerServices;
using Agents;
using GameData;
using UnityEngine;

namespace LevelGeneration
{
    /// <summary>A spot that holds one item; the game sets it up as a consumable from a seed.</summary>
    public class LG_PickupItem : MonoBehaviour
    {
        public LG_PickupItem(IntPtr pointer) : base(pointer) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupAsConsumable(int randomSeed, uint consumableType) => Spawn(randomSeed, consumableType);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupAsConsumable(ConsumableDistributionDataBlock distribution, int randomSeed, uint consumableType) => Spawn(randomSeed, consumableType);

        /// <summary>The item under this spot, its amount rolled from the seed within the item's ConsumableAmmoMin-Max.</summary>
        private void Spawn(int randomSeed, uint consumableType)
        {
            var block = ItemDataBlock.GetBlock(consumableType) ?? throw new ArgumentException($"No item data block {consumableType}.");
            var go = new GameObject(block.name);
            go.transform.SetParent(transform, false);
            ItemInLevel item = block.inventorySlot == Player.InventorySlot.ResourcePack ? go.AddComponent<ResourcePackPickup>() : go.AddComponent<ConsumablePickup_Core>();
            item.Setup(block);
            item.SetCustomData(new pItemData_Custom { ammo = new System.Random(randomSeed).Next(block.ConsumableAmmoMin, block.ConsumableAmmoMax + 1) }, false);
        }
    }

    public enum eResourceContainerStatus { Closed, Opened }

    /// <summary>A locker or box; what it holds shows once it is opened.</summary>
    public class LG_WeakResourceContainer : MonoBehaviour
    {
        public LG_WeakResourceContainer(IntPtr pointer) : base(pointer) { }

        public eResourceContainerStatus Status { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSyncStateChanged(eResourceContainerStatus status, bool isRecall)
        {
            Status = status;
            for (var i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.SetActive(status == eResourceContainerStatus.Opened);
        }
    }

    public class LG_WeakDoor : MonoBehaviour
    {
        public LG_WeakDoor(IntPtr pointer) : base(pointer) { }

        public eDoorStatus LastStatus { get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }
        public LG_WeakLockDamage? m_lock { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSyncDoorStateChange(pDoorState state, bool isRecall) => LastStatus = state.status;
    }

    /// <summary>A weak lock (on a door or a box): damage wears its health down, and at none it breaks (a door's is unlocked).</summary>
    public class LG_WeakLockDamage : MonoBehaviour
    {
        public LG_WeakLockDamage(IntPtr pointer) : base(pointer) { }

        public float HealthMax { get; set; } = 20f;
        public float Health { get; set; } = 20f;
        public bool IsBroken => Health <= 0f;
        public GameObject? m_lock { get; set; }
        public LG_WeakDoor? m_door { get; set; }

        private void Take(float dam)
        {
            if (Health <= 0f) return;
            Health = Mathf.Max(0f, Health - dam);
            if (Health <= 0f) m_door?.OnSyncDoorStateChange(new pDoorState { status = eDoorStatus.Unlocked }, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BulletDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, Vector3 normal, bool allowDirectionalBonus = false, float staggerMulti = 1f, float precisionMulti = 1f, uint gearCategoryId = 0)
            => Take(dam);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MeleeDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, float staggerMulti = 1f, float precisionMulti = 1f, float environmentMulti = 1f, float backstabberMulti = 1f, float sleeperMulti = 1f, bool skipLimbDestruction = false, int damageNoiseLevel = 0, uint gearCategoryId = 0)
            => Take(dam);
    }

    /// <summary>The level's distribution: a floor, each zone's loot rolled from the first consumable table (in boxes or
    /// in the open, by its chance), three artifacts and a weak door by the elevator.</summary>
    public static class LG_Distribution
    {
        public static List<LG_WeakResourceContainer> Containers { get; } = new();
        public static List<LG_PickupItem> Pickups { get; } = new();
        public static List<ArtifactPickup_Core> Artifacts { get; } = new();
        public static LG_WeakDoor? WeakDoor { get; private set; }

        public static void Distribute(List<LG_Zone> zones)
        {
            Containers.Clear();
            Pickups.Clear();
            Artifacts.Clear();
            var floor = new GameObject("Floor") { layer = LayerManager.LAYER_DEFAULT };
            floor.transform.position = new Vector3(0f, -0.55f, 0f);
            floor.AddComponent<BoxCollider>().size = new Vector3(1000f, 1f, 1000f);

            var table = ConsumableDistributionDataBlock.GetAllBlocks().FirstOrDefault(b => b.SpawnData.Count > 0);
            foreach (var zone in zones.Where(_ => table != null))
            {
                var random = new System.Random(1000 + zone.LocalIndex);
                var total = table!.SpawnData.Sum(s => s.Weight);
                for (var i = 0; i < table.SpawnsPerZone && total > 0f; i++)
                {
                    var roll = random.NextDouble() * total;
                    var item = table.SpawnData.First(s => (roll -= s.Weight) < 0 || s == table.SpawnData[^1]).ItemID;
                    var area = zone.m_areas[i % zone.m_areas.Count];
                    var angle = i * 0.7f;
                    var at = area.m_courseNode.Position + new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle)) * 7f;
                    var spot = new GameObject("LG_PickupItem").AddComponent<LG_PickupItem>();
                    spot.transform.position = at;
                    Pickups.Add(spot);
                    if (random.NextDouble() < table.ChanceToSpawnInResourceContainer)
                    {
                        var box = new GameObject("LG_WeakResourceContainer").AddComponent<LG_WeakResourceContainer>();
                        box.transform.position = at;
                        spot.transform.SetParent(box.transform, true);
                        spot.SetupAsConsumable(random.Next(), item);
                        box.OnSyncStateChanged(eResourceContainerStatus.Closed, true);
                        Containers.Add(box);
                    }
                    else spot.SetupAsConsumable(table, random.Next(), item);
                }
            }

            foreach (var category in new[] { ArtifactCategory.Common, ArtifactCategory.Uncommon, ArtifactCategory.Rare })
            {
                var go = new GameObject("Artifact_" + category);
                go.transform.position = new Vector3(-3f + 3f * (int)category, 0f, -5f);
                var mesh = new GameObject("Mesh");
                mesh.transform.SetParent(go.transform, false);
                mesh.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = Color.gray };
                var artifact = go.AddComponent<ArtifactPickup_Core>();
                artifact.m_artifactCategory = category;
                Artifacts.Add(artifact);
            }

            var doorObject = new GameObject("LG_WeakDoor");
            doorObject.transform.position = new Vector3(-8f, 0f, 8f);
            WeakDoor = doorObject.AddComponent<LG_WeakDoor>();
            WeakDoor.OnSyncDoorStateChange(new pDoorState { status = eDoorStatus.Closed_LockedWithNoKey }, true);
            var lockObject = new GameObject("Lock") { layer = LayerManager.LAYER_DEFAULT };
            lockObject.transform.SetParent(doorObject.transform, false);
            lockObject.transform.localPosition = Vector3.up;
            lockObject.AddComponent<BoxCollider>().size = Vector3.one * 0.2f;
            WeakDoor.m_lock = lockObject.AddComponent<LG_WeakLockDamage>();
            WeakDoor.m_lock.m_door = WeakDoor;
        }
    }
}
