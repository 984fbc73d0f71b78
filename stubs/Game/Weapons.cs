// Stand-in for the game's weapons: Weapon and its ray, bullet weapons' archetypes and synced (remote) forms, shotguns, the glue gun, the gear manager and item holders.
using System.Runtime.CompilerServices;
using GameData;
using Player;
using UnityEngine;

public class Weapon : ItemEquippable
{
    public Weapon(IntPtr pointer) : base(pointer) { }

    public class WeaponHitData
    {
        public uint gearCategoryId { get; set; }
        public float maxRayDist { get; set; }
        public PlayerAgent? owner { get; set; }
        public RaycastHit rayHit { get; set; }
        public Vector3 fireDir { get; set; }
        public float damage { get; set; }
        public float staggerMulti { get; set; } = 1f;
        public float precisionMulti { get; set; } = 1f;
        public float randomSpread { get; set; }
        public float angOffsetX { get; set; }
        public float angOffsetY { get; set; }
    }

    /// <summary>The weapon's ray from the aim; true and the hit when it meets a collider in range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CastWeaponRay(Transform alignTransform, ref WeaponHitData weaponRayData, Vector3 originPos, int altRayCastMask = -1)
    {
        // Only angOffsetX turns the ray in this stub; angOffsetY and randomSpread are never read,
        // while the game's weapon ray also applies them.
        var dir = Quaternion.AngleAxis(weaponRayData.angOffsetX, alignTransform.up) * (weaponRayData.fireDir.sqrMagnitude > 0.01f ? weaponRayData.fireDir : alignTransform.forward);
        var hit = Physics.Raycast(originPos, dir, out var rayHit, weaponRayData.maxRayDist, altRayCastMask == -1 ? LayerManager.MASK_BULLETWEAPON_RAY : altRayCastMask);
        weaponRayData.rayHit = rayHit;
        return hit;
    }
}

public class GlueGun : ItemEquippable
{
    public GlueGun(IntPtr pointer) : base(pointer) { }

    /// <summary>
    /// These bodies are empty in this stub, so wielding the glue gun or pressing fire with it does
    /// nothing, whereas the game's glue gun fires foam projectiles.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void FireBurst() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void FireSingle() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public override void OnWield() { }
}

/// <summary>The local player's first-person view of the wielded item: aim input, and the run pose easing in while IsRunning.</summary>
public class FirstPersonItemHolder : MonoBehaviour
{
    public FirstPersonItemHolder(IntPtr pointer) : base(pointer) { }

    public Player.PlayerAgent m_owner { get; set; } = null!;
    public ItemEquippable? WieldedItem => (m_owner ?? GetComponentInParent<Player.PlayerAgent>())?.Inventory?.WieldedItem;
    public bool ItemAimTrigger { get; set; }
    public int m_itemDownCounter { get; set; }
    public FPItemStateName m_currentState { get; set; }
    public bool IsRunning { get; set; }
    public float RunInertia { get; set; }
    public float m_runWeight { get; set; }

    public void PlayJumpAnimation() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAimInput() => ItemAimTrigger = InputMapper.GetButtonKeyMouse(InputAction.Aim, eFocusState.FPS);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        UpdateAimInput();
        m_runWeight = Mathf.MoveTowards(m_runWeight, IsRunning ? 1f : 0f, Time.deltaTime * 4f);
    }
}

public class GearPartHolder : MonoBehaviour
{
    public GearPartHolder(IntPtr pointer) : base(pointer) { }

    public GearCategoryDataBlock? CategoryData { get; set; }
    public GameObject? MeleeHeadPart { get; set; }
    public GameObject? MeleeHandlePart { get; set; }
    public GameObject? MeleeNeckPart { get; set; }
    public Transform? m_aRightHand { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAllPartsSpawned() { }
}

public class ProjectileManager : MonoBehaviour
{
    public ProjectileManager(IntPtr pointer) : base(pointer) { }

    /// <summary>A projectile of the type, in the level.</summary>
    public static GameObject SpawnProjectileType(ProjectileType type, Vector3 pos, Quaternion rot)
    {
        var go = new GameObject(type.ToString());
        go.transform.SetPositionAndRotation(pos, rot);
        go.AddComponent<ProjectileBase>();
        go.AddComponent<ProjectileTargeting>().m_light = go.AddComponent<EffectLight>();
        return go;
    }

    /// <summary>
    /// The body is empty in this stub, so no glue projectile comes of the call, while in the game
    /// it launches one.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void WantToFireGlue(PlayerAgent owner, Vector3 pos, Vector3 velocity, float glueStrengthMulti = 1f, bool isLocal = true) { }
}

public class ProjectileBase : MonoBehaviour
{
    public ProjectileBase(IntPtr pointer) : base(pointer) { }
    public CellSoundPlayer? m_soundPlayer { get; set; }
    public void OnFire(Agents.Agent? owner) => m_soundPlayer = new CellSoundPlayer(transform.position);
}

public class ProjectileTargeting : MonoBehaviour
{
    public ProjectileTargeting(IntPtr pointer) : base(pointer) { }
    public EffectLight? m_light { get; set; }
}

/// <summary>The game's explosion: damage to every enemy limb and every player (this game's own, through their damage receivers)
/// in reach that the blockers don't hide, each once, falling off to the edge.</summary>
public static class DamageUtil
{
    public static void DoExplosionDamage(Vector3 sourcePos, float radius, float damage, int layerMask, int layerMaskBlockers, bool addForce = false, float force = 0f)
    {
        foreach (var enemy in Physics.OverlapSphere(sourcePos, radius, layerMask).Select(c => c.GetComponent<Dam_EnemyDamageLimb>()?.m_base).Where(b => b != null).Distinct().ToList())
        {
            var at = enemy!.Owner.AimTarget.position;
            if (Physics.Linecast(sourcePos, at, layerMaskBlockers)) continue;
            enemy.ExplosionDamage(damage * Mathf.Clamp01(1f - Vector3.Distance(sourcePos, at) / radius), sourcePos, Vector3.zero);
        }
        if ((layerMask & 1 << LayerManager.LAYER_PLAYER_SYNCED) == 0) return;
        foreach (var player in PlayerManager.PlayerAgentsInLevel.ToList())
        {
            var at = player.Position + Vector3.up;
            if (player.Damage is not Dam_PlayerDamageLocal receiver || Vector3.Distance(sourcePos, at) > radius || Physics.Linecast(sourcePos, at, layerMaskBlockers)) continue;
            receiver.ReceiveExplosionDamage(damage * (1f - Vector3.Distance(sourcePos, at) / radius));
        }
    }
}

namespace Gear
{
    public class BulletWeaponArchetype : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public ArchetypeDataBlock? m_archetypeData { get; set; }
        public BulletWeapon? m_weapon { get; set; }
        public Player.PlayerAgent? m_owner { get; set; }
        public float m_nextShotTimer { get; set; }

        /// <summary>The trigger: auto and burst guns shoot while fire is held, others once a press, each at most once a shot delay;
        /// as the game has it, no shot while the owner runs or is in the air.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            var pressed = InputMapper.GetButtonDownKeyMouse(InputAction.Fire, eFocusState.FPS);
            if (pressed) OnStartFiring();
            var auto = m_archetypeData?.FireMode is eWeaponFireMode.Auto or eWeaponFireMode.Burst;
            if (!(auto ? InputMapper.GetButtonKeyMouse(InputAction.Fire, eFocusState.FPS) : pressed) || Time.time < m_nextShotTimer) return;
            var loc = m_owner?.Locomotion;
            if (loc != null && (loc.IsRunning || loc.m_currentStateEnum is Player.PlayerLocomotion.PLOC_State.Jump or Player.PlayerLocomotion.PLOC_State.Fall)) return;
            m_nextShotTimer = Time.time + (m_archetypeData?.ShotDelay ?? 0.1f);
            OnFireShot();
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnFireShot() => m_weapon?.Fire();
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnStartFiring() { }
    }

    public class BWA_Auto : BulletWeaponArchetype
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public override void OnFireShot() => m_weapon?.Fire();
    }

    public class BulletWeaponSynced : BulletWeapon
    {
        public BulletWeaponSynced(IntPtr pointer) : base(pointer) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public override void Fire(bool resetRecoilSimilarity = true) => Shoot();
    }

    public class Shotgun : BulletWeapon
    {
        public Shotgun(IntPtr pointer) : base(pointer) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public override void Fire(bool resetRecoilSimilarity = true) => base.Fire(resetRecoilSimilarity);
    }

    public class ShotgunSynced : Shotgun
    {
        public ShotgunSynced(IntPtr pointer) : base(pointer) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public override void Fire(bool resetRecoilSimilarity = true) => Shoot();
    }

    public enum eGearComponent { None, FireMode, Category, BaseItem, ItemFPSSettings }

    /// <summary>A gear row as the loadout holds it: its JSON's wrapped components ({"c": n, "v": x}) and the slot its base item goes in.</summary>
    public class GearIDRange : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public GearIDRange(string json) => PlayfabItemJson = json;

        public string PlayfabItemJson { get; }

        public uint GetCompID(eGearComponent component)
        {
            var m = System.Text.RegularExpressions.Regex.Match(PlayfabItemJson, $"\"c\"\\s*:\\s*{(int)component}\\s*,\\s*\"v\"\\s*:\\s*(\\d+)");
            return m.Success ? uint.Parse(m.Groups[1].Value) : 0;
        }

        public InventorySlot Slot => ItemDataBlock.GetBlock(GetCompID(eGearComponent.BaseItem))?.inventorySlot ?? InventorySlot.None;
    }

    public class GearManager : MonoBehaviour
    {
        public GearManager(IntPtr pointer) : base(pointer) { }

        /// <summary>The gear the loadout offers for a slot: every offline gear row whose base item goes there.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GearIDRange> GetAllGearForSlot(InventorySlot slot)
            => new(PlayerOfflineGearDataBlock.GetAllBlocks().Where(b => b.internalEnabled).Select(b => new GearIDRange(b.GearJSON)).Where(g => g.Slot == slot).ToArray());

        /// <summary>A model part of an item: a box mesh of that size at that spot.</summary>
        private static GameObject Part(GameObject item, string name, Vector3 size, Vector3 at)
        {
            var part = new GameObject(name);
            part.transform.SetParent(item.transform, false);
            part.transform.localPosition = at;
            part.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) };
            part.AddComponent<MeshRenderer>();
            return part;
        }

        /// <summary>The item a gear row makes, held by the player: a melee weapon, the sentry (its base item), the glue gun (other tools) or a bullet weapon with its archetype's clip.</summary>
        public static ItemEquippable MakeItem(GearIDRange gear, PlayerAgent owner)
        {
            var category = GearCategoryDataBlock.GetBlock(gear.GetCompID(eGearComponent.Category));
            var go = new GameObject(category?.name ?? "Gear");
            go.transform.SetParent(owner.transform, false);
            ItemEquippable item;
            if (category?.MeleeArchetype is > 0) item = go.AddComponent<MeleeWeaponFirstPerson>();
            else if (gear.GetCompID(eGearComponent.BaseItem) == PlayerManager.SentryItemID) item = go.AddComponent<SentryGunFirstPerson>();
            else if (gear.Slot == InventorySlot.GearClass) item = go.AddComponent<GlueGun>();
            else
            {
                var mode = (eWeaponFireMode)gear.GetCompID(eGearComponent.FireMode);
                var archetype = ArchetypeDataBlock.GetBlock(mode switch { eWeaponFireMode.Auto => category?.AutoArchetype ?? 0, eWeaponFireMode.Burst => category?.BurstArchetype ?? 0, eWeaponFireMode.SemiBurst => category?.SemiBurstArchetype ?? 0, _ => category?.SemiArchetype ?? 0 });
                var weapon = archetype?.ShotgunBulletCount > 1 ? go.AddComponent<Shotgun>() : go.AddComponent<BulletWeapon>();
                weapon.ArchetypeData = archetype;
                weapon.m_archetype = mode == eWeaponFireMode.Auto ? new BWA_Auto { m_archetypeData = archetype, m_weapon = weapon, m_owner = owner } : new BulletWeaponArchetype { m_archetypeData = archetype, m_weapon = weapon, m_owner = owner };
                weapon.ClipSize = archetype?.DefaultClipSize ?? weapon.ClipSize;
                weapon.SetCurrentClip(weapon.ClipSize);
                item = weapon;
            }
            item.Owner = owner;
            item.GearCategoryData = category;
            if (item is SentryGunFirstPerson sentry)
            {
                (sentry.Owner, sentry.Backpack) = (owner, PlayerBackpackManager.Backpacks[owner.Owner.Lookup]);
                sentry.Setup(ItemDataBlock.GetBlock(PlayerManager.SentryItemID)!);
            }
            if (item is MeleeWeaponFirstPerson melee)
            {
                melee.MeleeArchetypeData = MeleeArchetypeDataBlock.GetBlock(category!.MeleeArchetype);
                melee.WeaponAnimator = go.AddComponent<Animator>();
                var parts = go.AddComponent<GearPartHolder>();
                parts.CategoryData = category;
                parts.MeleeHandlePart = Part(go, "Handle", new Vector3(0.04f, 0.3f, 0.04f), Vector3.zero);
                parts.MeleeHeadPart = Part(go, "Head", new Vector3(0.05f, 0.6f, 0.02f), Vector3.up * 0.45f);
                parts.OnAllPartsSpawned();
            }
            return item;
        }
    }
}
