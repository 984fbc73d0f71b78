// Stand-in for the game's players: agents, their damage (health), inventory, backpack and ammo storage. State only; nothing is drawn.
using System.Runtime.CompilerServices;
using Agents;
using AIGraph;
using Gear;
using SNetwork;
using UnityEngine;

namespace Agents
{
    public enum AgentMode { Off, Agressive, Patrolling, Scout, Hibernate }

    public class Agent : MonoBehaviour
    {
        public Agent(IntPtr pointer) : base(pointer) { }
        public virtual bool Alive => this;
        public virtual AIG_CourseNode? CourseNode { get; set; }
        public Vector3 Position => transform.position;
    }
}

namespace Player
{
    public enum AmmoType { Standard, Special, Class, ResourcePackRel, CurrentConsumable, None }

    public enum InventorySlot { None, GearStandard, GearSpecial, GearClass, GearMelee, ResourcePack, Consumable, Pickup, InLevelCarry, HackingTool, Count }

    public partial class PlayerAgent : Agent
    {
        public PlayerAgent(IntPtr pointer) : base(pointer) { }

        public SNet_Player Owner { get; set; } = null!;
        public Dam_PlayerDamageBase Damage { get; set; } = null!;
        public PlayerInventoryBase Inventory { get; set; } = null!;
        public FPSCamera FPSCamera { get; set; } = null!;
        public PlayerLocomotion Locomotion { get; set; } = null!;
        public PlayerCharacterController PlayerCharacterController { get; set; } = null!;
        public FirstPersonItemHolder? FPItemHolder { get; set; }
        public bool IsLocallyOwned => Owner != null && Owner.IsLocal;
        public override bool Alive => this && Damage != null && Damage.Health > 0f;
        public Vector3 EyePosition => transform.position + Vector3.up * 1.6f;
        public string PlayerName => Owner?.NickName ?? "";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup(int characterID) { CharacterID = characterID; (Damage as Dam_PlayerDamageLocal)?.Setup(this); }
        public int CharacterID { get; private set; }
        public PlayerSync Sync => _sync ??= new PlayerSync(this);
        private PlayerSync? _sync;

        public override AIG_CourseNode? CourseNode { get => base.CourseNode; [MethodImpl(MethodImplOptions.NoInlining)] set => base.CourseNode = value; }

        /// <summary>How easily enemies notice this player (1 standing still in the open).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDetectionMod() => 1f;

        /// <summary>The agent's course node follows it: the nearest node's, as it moves.</summary>
        private void Update()
        {
            var node = AIG_CourseNode.s_allNodes.OrderBy(n => (n.Position - Position).sqrMagnitude).FirstOrDefault();
            if (node != null && node != CourseNode) CourseNode = node;
        }
    }

    public static class PlayerManager
    {
        public static Il2CppSystem.Collections.Generic.List<PlayerAgent> PlayerAgentsInLevel { get; } = new();

        public static bool TryGetLocalPlayerAgent(out PlayerAgent? agent)
        {
            agent = PlayerAgentsInLevel.FirstOrDefault(a => a && a.IsLocallyOwned);
            return agent != null;
        }

        public const uint SentryItemID = 144;

        public static PlayerAgent? GetLocalPlayerAgent() => TryGetLocalPlayerAgent(out var a) ? a : null;

        /// <summary>The game's spawn of a player's agent at a spot: health, camera, backpack with two guns and their ammo, the first gun wielded.</summary>
        public static PlayerAgent SpawnPlayerAgent(SNet_Player owner, Vector3 position, Quaternion rotation)
        {
            var go = new GameObject(owner.NickName);
            go.transform.SetPositionAndRotation(position, rotation);
            var agent = go.AddComponent<PlayerAgent>();
            agent.Owner = owner;
            agent.CourseNode = AIG_CourseNode.s_allNodes.OrderBy(n => (n.Position - position).sqrMagnitude).FirstOrDefault();
            // The local player's and the bots' health are this game's own; a remote human's is only mirrored.
            agent.Damage = owner.IsLocal || owner.IsBot ? go.AddComponent<Dam_PlayerDamageLocal>() : go.AddComponent<Dam_PlayerDamageRemote>();
            if (agent.Damage is Dam_PlayerDamageLocal local) local.Setup(agent);
            else agent.Damage.Owner = agent;
            var camera = new GameObject("FPSCamera");
            camera.transform.SetParent(go.transform, false);
            camera.transform.localPosition = Vector3.up * 1.6f;
            agent.FPSCamera = camera.AddComponent<FPSCamera>();
            if (owner.IsLocal) camera.AddComponent<Camera>().tag = "MainCamera";
            go.AddComponent<Interact_Revive>().Setup();
            agent.PlayerCharacterController = go.AddComponent<PlayerCharacterController>();
            agent.Locomotion = go.AddComponent<PlayerLocomotion>();
            agent.Locomotion.m_owner = agent;
            if (owner.IsLocal) (agent.FPItemHolder = go.AddComponent<FirstPersonItemHolder>()).m_owner = agent;
            var backpack = new PlayerBackpack(owner);
            PlayerBackpackManager.Backpacks[owner.Lookup] = backpack;
            foreach (var (slot, clip) in new[] { (InventorySlot.GearStandard, 30), (InventorySlot.GearSpecial, 8) })
            {
                var weapon = new GameObject(slot.ToString()).AddComponent<BulletWeapon>();
                weapon.transform.SetParent(go.transform, false);
                weapon.ClipSize = clip;
                weapon.SetCurrentClip(clip);
                weapon.m_archetype = new BulletWeaponArchetype { m_owner = agent, m_weapon = weapon };
                backpack.Slots[slot] = new BackpackItem { Instance = weapon };
            }
            backpack.Slots[InventorySlot.Consumable] = new BackpackItem { ItemID = 1 };
            if (owner.IsBot)
            {
                var bot = go.AddComponent<PlayerAIBot>();
                bot.Agent = agent;
                bot.Backpack = backpack;
            }
            PlayerGear.Setup(agent, backpack);
            agent.Inventory = new PlayerInventoryBase();
            agent.Inventory.Wield(InventorySlot.GearStandard, backpack.Slots[InventorySlot.GearStandard].Instance);
            PlayerAgentsInLevel.Add(agent);
            agent.Setup(owner.PlayerSlotIndex());
            return agent;
        }
    }

    public partial class PlayerInventoryBase
    {
        public ItemEquippable? WieldedItem { get; private set; }
        public InventorySlot WieldedSlot { get; private set; }

        public void Wield(InventorySlot slot, ItemEquippable? item)
        {
            WieldedSlot = slot;
            WieldedItem = item;
        }
    }

    public partial class InventorySlotAmmo
    {
        public int BulletsMaxCap { get; set; }
        public AmmoType AmmoType { get; set; }
        public float AmmoInPack { get; set; }
        public float AmmoMaxCap { get; set; }
        public float CostOfBullet { get; set; } = 1f;
        public int BulletsInPack => (int)(AmmoInPack / CostOfBullet);
    }

    public partial class BackpackItem
    {
        public ItemEquippable? Instance { get; set; }
        public uint ItemID { get; set; }
    }

    public class PlayerBackpack : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        private readonly HashSet<InventorySlot> _deployed = new();
        public bool IsDeployed(InventorySlot slot) => _deployed.Contains(slot);
        public void SetDeployed(InventorySlot slot, bool deployed) { if (deployed) _deployed.Add(slot); else _deployed.Remove(slot); }

        public PlayerBackpack(SNet_Player owner)
        {
            Owner = owner;
            AmmoStorage = new PlayerAmmoStorage(this);
        }

        public SNet_Player Owner { get; }
        public PlayerAmmoStorage AmmoStorage { get; }
        public Dictionary<InventorySlot, BackpackItem> Slots { get; } = new();

        public bool TryGetBackpackItem(InventorySlot slot, out BackpackItem? item) => Slots.TryGetValue(slot, out item);
    }

    public static partial class PlayerBackpackManager
    {
        public static Dictionary<ulong, PlayerBackpack> Backpacks { get; } = new();

        public static PlayerBackpack? LocalBackpack => Backpacks.TryGetValue(SNet.LocalPlayer.Lookup, out var b) ? b : null;

        public static bool TryGetBackpack(SNet_Player player, out PlayerBackpack? backpack) => Backpacks.TryGetValue(player.Lookup, out backpack);
    }

    /// <summary>The reserves of the three weapon slots and the consumable, in ammo units; clips live on the weapons.</summary>
    public partial class PlayerAmmoStorage : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        private readonly PlayerBackpack _backpack;
        private readonly Dictionary<AmmoType, InventorySlotAmmo> _ammo = new();

        public PlayerAmmoStorage(PlayerBackpack backpack)
        {
            _backpack = backpack;
            foreach (var type in new[] { AmmoType.Standard, AmmoType.Special, AmmoType.Class, AmmoType.CurrentConsumable, AmmoType.ResourcePackRel })
                _ammo[type] = new InventorySlotAmmo { AmmoType = type, AmmoMaxCap = 100f, AmmoInPack = 100f };
        }

        public bool NeedsSync { get; set; }
        public int UIRefreshes { get; private set; }
        public InventorySlotAmmo StandardAmmo => _ammo[AmmoType.Standard];
        public InventorySlotAmmo SpecialAmmo => _ammo[AmmoType.Special];
        public InventorySlotAmmo ClassAmmo => _ammo[AmmoType.Class];
        public InventorySlotAmmo ConsumableAmmo => _ammo[AmmoType.CurrentConsumable];
        public InventorySlotAmmo ResourcePackAmmo => _ammo[AmmoType.ResourcePackRel];

        public static AmmoType GetAmmoTypeFromSlot(InventorySlot slot) => slot switch
        {
            InventorySlot.GearStandard => AmmoType.Standard,
            InventorySlot.GearSpecial => AmmoType.Special,
            InventorySlot.GearClass => AmmoType.Class,
            InventorySlot.Consumable => AmmoType.CurrentConsumable,
            InventorySlot.ResourcePack => AmmoType.ResourcePackRel,
            _ => AmmoType.None,
        };

        public InventorySlotAmmo? GetInventorySlotAmmo(InventorySlot slot) => _ammo.TryGetValue(GetAmmoTypeFromSlot(slot), out var a) ? a : null;

        public void SetAmmo(AmmoType ammoType, float ammo)
        {
            var a = _ammo[ammoType];
            a.AmmoInPack = Mathf.Clamp(ammo, 0f, a.AmmoMaxCap);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateAmmoInPack(AmmoType ammoType, float delta) => SetAmmo(ammoType, _ammo[ammoType].AmmoInPack + delta);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateBulletsInPack(AmmoType ammoType, int bulletCount)
            => SetAmmo(ammoType, _ammo[ammoType].AmmoInPack + bulletCount * _ammo[ammoType].CostOfBullet);

        /// <summary>Every weapon's clip filled from nothing (the reserves stay).</summary>
        public void FillAllClips()
        {
            foreach (var item in _backpack.Slots.Values)
                if (item.Instance is BulletWeapon weapon) weapon.SetCurrentClip(weapon.ClipSize);
        }

        /// <summary>Records the wielded weapon's clip for its slot.</summary>
        public void SetClipAmmoInSlot(InventorySlot slot)
        {
            if (_backpack.TryGetBackpackItem(slot, out var item) && item?.Instance is BulletWeapon weapon)
                ClipInSlot[slot] = weapon.GetCurrentClip();
        }

        public Dictionary<InventorySlot, int> ClipInSlot { get; } = new();

        public void UpdateAllAmmoUI() => UIRefreshes++;

        public int GetBulletsInPack(AmmoType ammoType) => _ammo[ammoType].BulletsInPack;

        /// <summary>Sets a slot's caps for the item now in it: a consumable holds up to its item's ConsumableAmmoMax.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupAmmoType(AmmoType type)
        {
            var a = _ammo[type];
            var item = type == AmmoType.CurrentConsumable && _backpack.TryGetBackpackItem(InventorySlot.Consumable, out var b) ? GameData.ItemDataBlock.GetBlock(b!.ItemID) : null;
            a.BulletsMaxCap = item != null ? item.ConsumableAmmoMax : (int)(a.AmmoMaxCap / a.CostOfBullet);
            a.AmmoMaxCap = a.BulletsMaxCap * a.CostOfBullet;
        }
    }
}

public class Dam_PlayerDamageBase : Dam_SyncedDamageBase
{
    public Dam_PlayerDamageBase(IntPtr pointer) : base(pointer) { }
    public Player.PlayerAgent Owner { get; set; } = null!;
}

/// <summary>A remote human player's health, as their game reports it.</summary>
public class Dam_PlayerDamageRemote : Dam_PlayerDamageBase
{
    public Dam_PlayerDamageRemote(IntPtr pointer) : base(pointer) { }
}

/// <summary>A player's health; each Receive* call takes the damage it is given.</summary>
public partial class Dam_PlayerDamageLocal : Dam_PlayerDamageBase
{
    public const float StartHealth = 25f;

    public Dam_PlayerDamageLocal(IntPtr pointer) : base(pointer) { }

    /// <summary>Takes the damage; at no health the local player's game shows the death screen.</summary>
    private void Take(float damage)
    {
        Health = Mathf.Max(0f, Health - damage);
        if (Health <= 0f && Owner.IsLocallyOwned) FocusStateManager.ChangeState(eFocusState.Dead);
    }

    /// <summary>Set up for its player: full health, at the starting max.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Player.PlayerAgent owner)
    {
        Owner = owner;
        HealthMax = Health = StartHealth;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ReceiveBulletDamage(float damage) => Take(damage);
    [MethodImpl(MethodImplOptions.NoInlining)] public void ReceiveExplosionDamage(float damage) => Take(damage);
    [MethodImpl(MethodImplOptions.NoInlining)] public void ReceiveMeleeDamage(float damage) => Take(damage);
    [MethodImpl(MethodImplOptions.NoInlining)] public void ReceivePushDamage(float damage) => Take(damage);
    [MethodImpl(MethodImplOptions.NoInlining)] public void ReceiveFireDamage(float damage) => Take(damage);
    [MethodImpl(MethodImplOptions.NoInlining)] public void ReceiveTentacleAttackDamage(float damage) => Take(damage);
    [MethodImpl(MethodImplOptions.NoInlining)] public void ReceiveTentacleTrapGrabDamage(float damage) => Take(damage);
    [MethodImpl(MethodImplOptions.NoInlining)] public void ReceiveParasiteTrapDamage(float damage) => Take(damage);
    [MethodImpl(MethodImplOptions.NoInlining)] public void ReceiveTentacleTankGrabDamage(float damage) => Take(damage);
    [MethodImpl(MethodImplOptions.NoInlining)] public void ReceiveShooterProjectileDamage(float damage) => Take(damage);
    [MethodImpl(MethodImplOptions.NoInlining)] public void ReceiveParasiteDamage(float damage) => Take(damage);
    [MethodImpl(MethodImplOptions.NoInlining)] public void ReceiveStickyDamage(float damage) => Take(damage);
    [MethodImpl(MethodImplOptions.NoInlining)] public void ReceiveFallDamage(float damage) => Take(damage);
    [MethodImpl(MethodImplOptions.NoInlining)] public void ReceiveNoAirDamage(float damage) => Take(damage);
    [MethodImpl(MethodImplOptions.NoInlining)] public void ReceiveSetDead() => Take(Health);
}

/// <summary>The player's first-person camera: where it is and where it looks.</summary>
public partial class FPSCamera : MonoBehaviour
{
    public FPSCamera(IntPtr pointer) : base(pointer) { }
    public Vector3 Position => transform.position;
    public Vector3 Forward => transform.forward;
    public Vector3 FlatForward => new Vector3(transform.forward.x, 0f, transform.forward.z).normalized;
    public Vector3 FlatRight => new Vector3(transform.right.x, 0f, transform.right.z).normalized;
}
