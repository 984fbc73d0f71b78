/*
 * Adds two grenade item datablocks, cloned from the consumable-slot glowstick, when game data
 * initialises, then uses Harmony patches to make them behave as grenades. Their pickup counts and
 * slot cap come from each type's config. For the local player, the throw of a ThrowingWeapon
 * holding one is replaced by a projectile launched from the view. The glowstick instance that
 * carries one is reskinned and given a fuse component. Items are recognised by matching the
 * datablock's persistent ID against the two types' item ids, and anything else is left to vanilla
 * code, except that a glowstick instance still carrying a fuse is disarmed. Most patches catch and
 * log exceptions, then either do nothing or let the vanilla method run.
 */
using BepInEx.Configuration;
using Gear;
using GTFO.API;
using HarmonyLib;
using LevelGeneration;
using System;
using System.Linq;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdItems
{
    /// <summary>
    /// The Frag Grenade (bounces, blows up on its fuse) and the Plasma Grenade (sticks to the first thing it hits).
    /// Both are item data blocks cloned from the glowstick, carried in the consumable slot and thrown through
    /// <see cref="ThrowingWeapon"/>, with their own models in hand, in flight and as pickups.
    /// </summary>
    [HarmonyPatch]
    internal static class Grenades
    {
        /// <summary>The Frag Grenade.</summary>
        internal static readonly GrenadeType Frag = new GrenadeType(GrenadeKind.Frag, 1203, "Frag Grenade", "FRAG_GRENADE");

        /// <summary>The Plasma Grenade.</summary>
        internal static readonly GrenadeType Plasma = new GrenadeType(GrenadeKind.Plasma, 1205, "Plasma Grenade", "PLASMA_GRENADE");

        /// <summary>Every grenade this mod adds.</summary>
        internal static readonly GrenadeType[] All = new[] { Frag, Plasma };

        /// <summary>
        /// Indexed by (int)Kind and set by AddItem only after that type's block was added. A later
        /// run that finds the id present then returns quietly instead of reporting a clash, and
        /// RefreshPickupRanges skips kinds that were never added.
        /// </summary>
        private static readonly bool[] added = new bool[2];

        /// <summary>
        /// Post-incremented on each logged pickup, so only the first three pickups (counts 0, 1, 2)
        /// write the info line.
        /// </summary>
        private static int loggedPickups;
        /// <summary>
        /// Native pointer of the ThrowingWeapon the local player last wielded with one of these
        /// grenades, paired with heldType; both are written in AfterWield.
        /// </summary>
        private static nint held;
        private static GrenadeType heldType;
        /// <summary>
        /// Stamped as Time.time plus 0.6 s on every local throw in ThrowNow.
        /// </summary>
        private static float readyAt;
        [ThreadStatic]
        private static bool readingInput;

        /// <summary>
        /// Name of the child object holding the grenade model; Reskin, ShowHeld, AfterInstanceSetup
        /// and Unarm all find it by this name, so its presence marks an object as already
        /// reskinned.
        /// </summary>
        internal const string ModelName = "GTFO.EZ.AbsurdItems Grenade Model";

        /// <summary>Binds both types' configs and the Plasma Grenade's own.</summary>
        internal static void Bind(ConfigFile config)
        {
            Frag.Bind(config, 60f, "bounces; blows up on its fuse or the moment it hits an enemy");
            Plasma.Bind(config, 90f, "sticks to the first thing it hits; an enemy it sticks to panics");
            PlasmaStuckDamage = NonNegative.Bind(config, Plasma.Section, "StuckDamage", 112.5f,
                "Extra damage to the enemy a Plasma Grenade is stuck to when it goes off (Halo 3's \"300, attached only\" against the frag's 160), on top of the blast.");
            PlasmaStuckFuseSeconds = NonNegative.Bind(config, Plasma.Section, "StuckFuseSeconds", 0.9f,
                "Seconds from sticking until it goes off (never sooner than Halo 3's 1.3 s after the throw). Halo 3: 0.9. Halo: Combat Evolved's was 3 - longer panic.");
            PlasmaPanicEnabled = config.Bind<bool>(Plasma.Section, "Panic", true,
                "An enemy with a Plasma Grenade stuck to it panics until it goes off: it stops attacking and chasing players and runs - away from the players, or into the nearest other enemies.");
            // Unlike the other entries, this one carries an AcceptableValueRange, so the config
            // system keeps the chance within 0 to 1.
            PlasmaPanicTowardEnemiesChance = config.Bind<float>(Plasma.Section, "PanicTowardEnemiesChance", 0.5f,
                new ConfigDescription("Chance (0-1), rolled per stuck enemy, that it runs into the nearest other enemies instead of away from the players.",
                    new AcceptableValueRange<float>(0f, 1f)));
        }

        /// <summary>
        /// These entries are assigned only inside Bind, so they stay null until Bind has run.
        /// </summary>
        internal static ConfigEntry<float> PlasmaStuckDamage = null;
        internal static ConfigEntry<float> PlasmaStuckFuseSeconds = null;
        internal static ConfigEntry<bool> PlasmaPanicEnabled = null;
        internal static ConfigEntry<float> PlasmaPanicTowardEnemiesChance = null;

        /// <summary>Everything keyed on 'is this one of mine' goes through here.</summary>
        internal static GrenadeType Of(GameData.ItemDataBlock block)
        {
            if (block == null) return null;
            uint id = block.persistentID;
            // Any other id, the glowstick's included, yields null, which every caller reads as
            // "not one of these grenades".
            return id == Frag.ItemId ? Frag : id == Plasma.ItemId ? Plasma : null;
        }

        /// <summary>The type behind a <see cref="GrenadeKind"/>.</summary>
        internal static GrenadeType Of(GrenadeKind kind) => kind == GrenadeKind.Plasma ? Plasma : Frag;

        /// <summary>
        /// Raises the consumable slot's cap to the <c>MaxCarried</c> of the grenade in it.
        /// </summary>
        internal static void Uncap(Player.InventorySlotAmmo ammo)
        {
            // The slot's actual item is checked first, so an ordinary consumable in the slot keeps
            // its vanilla cap.
            var t = InLocalConsumableSlot();
            if (ammo == null || t == null) return;
            // At least 1, so a MaxCarried of zero or below still allows carrying one.
            int want = Mathf.Max(1, t.MaxCarried.Value);
            // Already at the wanted count: nothing is rewritten.
            if (ammo.BulletsMaxCap == want) return;
            // The ammo cap is cost per grenade times the count; for example a cost of 20 and
            // MaxCarried 5 gives AmmoMaxCap 100 and BulletsMaxCap 5. The 0.0001 floor keeps the
            // cap above zero when the cost is 0.
            ammo.AmmoMaxCap = Mathf.Max(0.0001f, ammo.CostOfBullet) * want;
            ammo.BulletsMaxCap = want;
        }

        /// <summary>Which grenade is actually in the consumable slot right now, if any.</summary>
        private static GrenadeType InLocalConsumableSlot()
        {
            var backpack = Player.PlayerBackpackManager.LocalBackpack;
            if (backpack == null || !backpack.TryGetBackpackItem(InventorySlot.Consumable, out var item) || item == null) return null;
            foreach (var t in All)
                if (item.ItemID == t.ItemId || t.Is(item.Instance?.ItemDataBlock)) return t;
            return null;
        }

        [HarmonyPatch(typeof(PlayerAmmoStorage), nameof(PlayerAmmoStorage.SetupAmmoType))]
        [HarmonyPostfix]
        private static void AfterSetupAmmoType(PlayerAmmoStorage __instance, AmmoType type)
        {
            try
            {
                var local = PlayerBackpackManager.LocalBackpack?.AmmoStorage;
                // The patch fires for every player's storage, so it acts only on the consumable
                // type of the storage whose native pointer equals the local backpack's.
                if (type != AmmoType.CurrentConsumable || local == null || local.Pointer != __instance.Pointer) return;
                Uncap(__instance.ConsumableAmmo);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems couldn't set the grenade cap: {ex.Message}");
            }
        }

        /// <summary>
        /// The two SetupAsConsumable overloads take the seed in different positions: the first int
        /// here, and the second parameter in the table overload below; both feed SetPickupCount.
        /// </summary>
        [HarmonyPatch(typeof(LG_PickupItem), nameof(LG_PickupItem.SetupAsConsumable), new[] { typeof(int), typeof(uint) })]
        [HarmonyPostfix]
        private static void AfterSetupAsConsumable(LG_PickupItem __instance, int __0) => SetPickupCount(__instance, __0);

        [HarmonyPatch(typeof(LG_PickupItem), nameof(LG_PickupItem.SetupAsConsumable), new[] { typeof(GameData.ConsumableDistributionDataBlock), typeof(int), typeof(uint) })]
        [HarmonyPostfix]
        private static void AfterSetupAsConsumableFromTable(LG_PickupItem __instance, int __1) => SetPickupCount(__instance, __1);

        /// <summary>
        /// Gives a grenade pickup its count from the seed and the grenade's pickup range, then refreshes its name.
        /// </summary>
        private static void SetPickupCount(LG_PickupItem pickup, int seed)
        {
            try
            {
                // Non-consumable pickups have no core, and cores of other items give a null type;
                // both return before anything is changed.
                var core = pickup.GetComponentInChildren<ConsumablePickup_Core>();
                var type = Of(core?.ItemDataBlock);
                if (core == null || type == null) return;
                int want = Formulas.GrenadePickupCount(seed,
                    HostLevelSettings.Effective(type.PickupMin), HostLevelSettings.Effective(type.PickupMax));
                var data = core.GetCustomData();
                // Already at the wanted count, so the data, name and log are left alone.
                if (data.ammo == want) return;
                data.ammo = want;
                core.SetCustomData(data, false);
                // A failed rename is swallowed on its own so that a count already written isn't
                // reported as a failure.
                try { core.UpdatePickupName(); } catch (Exception) { }
                if (loggedPickups++ < 3)
                    Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdItems: a {type.Name} pickup holds {want}.");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems couldn't set a grenade pickup's count: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes the block's own range with both bounds at least 1 and the max never below the
        /// min; effective 0 and 0 become 1 and 1, and 4 and 2 become 4 and 4.
        /// </summary>
        private static void SetPickupRange(GameData.ItemDataBlock item, GrenadeType type)
        {
            item.ConsumableAmmoMin = Mathf.Max(1, HostLevelSettings.Effective(type.PickupMin));
            item.ConsumableAmmoMax = Mathf.Max(item.ConsumableAmmoMin, HostLevelSettings.Effective(type.PickupMax));
        }

        /// <summary>Re-applies the pickup range to every grenade block already added.</summary>
        internal static void RefreshPickupRanges()
        {
            // Each type has its own try, so a failure on one still refreshes the other.
            foreach (var t in All)
            {
                try
                {
                    // A kind never added may have its id held by another mod's block, which
                    // GetBlock would return; skipping it leaves that block's range alone.
                    if (!added[(int)t.Kind]) continue;
                    var block = GameData.GameDataBlockBase<GameData.ItemDataBlock>.GetBlock(t.ItemId);
                    if (block != null) SetPickupRange(block, t);
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems couldn't update the {t.Name}'s pickup range: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Runs once game data is initialised, ordered after the postfixes of the Harmony instance
        /// named in HarmonyAfter.
        /// </summary>
        [HarmonyPatch(typeof(GameData.GameDataInit), nameof(GameData.GameDataInit.Initialize))]
        [HarmonyPostfix]
        [HarmonyAfter("WelraDor.GTFO.EZ")]
        private static void AddItems()
        {
            foreach (var t in All) AddItem(t);
        }

        private static void AddItem(GrenadeType type)
        {
            try
            {
                // An existing block with this id is ours if added is set for the kind (quiet
                // return) and someone else's otherwise (error); either way no duplicate is added.
                if (GameData.GameDataBlockBase<GameData.ItemDataBlock>.HasBlock(type.ItemId))
                {
                    if (!added[(int)type.Kind]) Plugin.Logger.LogError(
                        $"GTFO.EZ.AbsurdItems: item id {type.ItemId} is already taken by another mod's datablock - not adding the {type.Name}.");
                    return;
                }
                var donor = FindGlowstick();
                if (donor == null)
                {
                    Plugin.Logger.LogError($"GTFO.EZ.AbsurdItems: couldn't find the glowstick's item datablock - not adding the {type.Name}.");
                    return;
                }

                // The new block starts as a copy of the glowstick's, and only the id, names and
                // pickup range below are overwritten.
                var block = DataBlocks.Clone(donor);
                block.persistentID = type.ItemId;
                // For example "Frag Grenade" becomes "FragGrenade".
                block.name = type.Name.Replace(" ", string.Empty);
                block.publicName = Formulas.DisplayName(type.Name);
                block.LocalizedName = new Localization.LocalizedText { Id = 0, UntranslatedText = Formulas.DisplayName(type.Name) };
                block.terminalItemLongName = new Localization.LocalizedText { Id = 0, UntranslatedText = type.Name };
                block.terminalItemShortName = type.TerminalShortName;
                SetPickupRange(block, type);
                GameData.GameDataBlockBase<GameData.ItemDataBlock>.AddBlock(block, -1);
                // Set only after AddBlock returns, so a failed add leaves the kind marked as not
                // added.
                added[(int)type.Kind] = true;
                Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdItems added the {type.Name} (consumable; item id {type.ItemId}, cloned from '{donor.name}' {donor.persistentID}).");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"GTFO.EZ.AbsurdItems failed to add the {type.Name}: {ex}");
            }
        }

        /// <summary>
        /// The consumable-slot glowstick block to clone, preferring one that isn't a seasonal or yellow variant.
        /// </summary>
        private static GameData.ItemDataBlock FindGlowstick()
        {
            // A plain glowstick scores 1 and a christmas, halloween or yellow one scores 0. Since
            // a block must beat the best score strictly, the first block at the top score wins: in
            // the order yellow, plain, christmas, yellow is taken, plain replaces it, and
            // christmas is ignored. The result is null if no consumable block mentions glowstick.
            GameData.ItemDataBlock best = null;
            int bestScore = -1;
            foreach (var b in GameData.GameDataBlockBase<GameData.ItemDataBlock>.GetAllBlocks())
            {
                if (b == null || Of(b) != null) continue;                 // not us, not null
                if (b.inventorySlot != InventorySlot.Consumable) continue;
                // A block counts as a glowstick when its name or any instance prefab path contains
                // "glowstick", in any case.
                bool glow = Contains(b.name, "glowstick");
                var prefabs = b.InstancePrefabs;
                if (prefabs != null)
                    for (int i = 0; i < prefabs.Count; i++)
                        if (Contains(prefabs[i], "glowstick")) glow = true;
                if (!glow) continue;
                int score = (Contains(b.name, "christmas") || Contains(b.name, "halloween") || Contains(b.name, "yellow")) ? 0 : 1;
                if (score > bestScore) { best = b; bestScore = score; }
            }
            return best;
        }

        /// <summary>
        /// A null text never matches; the comparison is ordinal and ignores case.
        /// </summary>
        private static bool Contains(string text, string part)
            => text != null && text.IndexOf(part, System.StringComparison.OrdinalIgnoreCase) >= 0;

        // in hand: swap the held model for ours, set the throw sound, and remember the local player's grenade
        [HarmonyPatch(typeof(ThrowingWeapon), nameof(ThrowingWeapon.OnWield))]
        [HarmonyPostfix]
        private static void AfterWield(ThrowingWeapon __instance)
        {
            try
            {
                var type = Of(__instance.ItemDataBlock);
                if (type == null) return;
                var thrown = __instance.m_movingThrowObj;
                if (thrown != null) Reskin(thrown.gameObject, type.Kind);
                // The throw sound is replaced only when the configured value isn't blank, and it
                // is trimmed; otherwise the glowstick's sound stays.
                if (!string.IsNullOrWhiteSpace(Sounds.HandGrenadeThrow.Value))
                    __instance.m_throwSoundEvent = Sounds.HandGrenadeThrow.Value.Trim();
                // Only the local player's weapon is recorded, since remote players' wields pass
                // through here too.
                if (IsLocal(__instance.Owner))
                {
                    held = __instance.Pointer;
                    heldType = type;
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems couldn't ready the held grenade: {ex.Message}");
            }
        }

        /// <summary>
        /// The local player's grenade throw replaces the vanilla one: our projectile is thrown if one is left in the pack.
        /// </summary>
        [HarmonyPatch(typeof(ThrowingWeapon), nameof(ThrowingWeapon.Throw))]
        [HarmonyPrefix]
        private static bool BeforeVanillaThrow(ThrowingWeapon __instance)
        {
            try
            {
                var type = Of(__instance.ItemDataBlock);
                // Other items, and grenades held by remote players, fall through to the vanilla
                // throw.
                if (type == null || !IsLocal(__instance.Owner)) return true;
                if (Count() > 0) ThrowNow(__instance, type);
                // False is returned even with an empty pack, so an empty pack throws nothing
                // rather than the glowstick.
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"GTFO.EZ.AbsurdItems grenade throw failed: {ex}");
                // If the replacement fails, the vanilla throw runs instead.
                return true;
            }
        }

        /// <summary>
        /// Reads 0 when the backpack or its storage is missing, so nothing is thrown.
        /// </summary>
        private static int Count() => Player.PlayerBackpackManager.LocalBackpack?.AmmoStorage?.GetBulletsInPack(AmmoType.CurrentConsumable) ?? 0;

        private static bool IsLocal(PlayerAgent owner)
        {
            var local = PlayerManager.GetLocalPlayerAgent();
            // Players are compared by native pointer, and the result is false when either agent is
            // missing.
            return owner != null && local != null && owner.Pointer == local.Pointer;
        }

        /// <summary>
        /// Spends one from the pack and throws our projectile from just in front of the view, pulled back if a wall is in the way.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private static void ThrowNow(ThrowingWeapon weapon, GrenadeType type)
        {
            var agent = weapon.Owner;
            if (agent == null) return;
            readyAt = Time.time + 0.6f;
            // One grenade is taken from the pack before the projectile is spawned.
            PlayerBackpackManager.LocalBackpack.AmmoStorage.UpdateBulletsInPack(AmmoType.CurrentConsumable, -1);
            var fps = agent.FPSCamera;
            var view = fps.Position;
            var fwd = fps.Forward;
            // Crossing world up with the forward vector gives the view's right: forward (0,0,1)
            // gives (1,0,0). Looking straight up or down makes it near zero, so world right is
            // used instead.
            var right = Vector3.Cross(Vector3.up, fwd);
            right = right.sqrMagnitude > 1e-06f ? right.normalized : Vector3.right;
            // The spawn point is 0.35 ahead of the camera, 0.12 to its right and 0.1 below it.
            var spawn = view + fwd * 0.35f + right * 0.12f - Vector3.up * 0.1f;
            var offset = spawn - view;
            // A sphere of radius 0.08 is cast from the camera to the spawn point against world
            // geometry. On a hit, the spawn is pulled to 0.02 short of it and never behind the
            // camera: with the target about 0.38 away and a hit at 0.2, the spawn lands 0.18 out.
            if (Physics.SphereCast(view, 0.08f, offset.normalized, out RaycastHit hit, offset.magnitude, LayerManager.MASK_WORLD))
                spawn = view + offset.normalized * Mathf.Max(0f, hit.distance - 0.02f);
            // The launch velocity depends only on the view direction, converted to System.Numerics
            // for the calculation and back to a Unity vector.
            var velocity = HaloGrenade.ToUnity(HaloGrenades.LaunchVelocity(HaloGrenade.ToNumerics(fwd)));
            HaloGrenade.ThrowLocal(type.Kind, agent, spawn, velocity);
            // Plays the weapon's throw sound, which AfterWield may have replaced, at the camera; a
            // null event becomes an empty string.
            Sounds.Play(weapon.m_throwSoundEvent ?? string.Empty, view, true);
            // The throw status is sent in its own try, so a sync failure can't undo the throw
            // already made.
            try { agent.Sync?.SendThrowStatus((pPlayerThrowStatus.StatusEnum)2, false); } catch (Exception) { }
        }

        /// <summary>Shows or hides our held model on the throwable.</summary>
        private static void ShowHeld(ThrowingWeapon weapon, bool show)
        {
            var thrown = weapon.m_movingThrowObj;
            var held = thrown != null ? thrown.Find(ModelName) : null;
            // The model is found by name and toggled only when its state differs.
            if (held != null && held.gameObject.activeSelf != show) held.gameObject.SetActive(show);
        }

        // a world pickup that's one of mine gets our model
        [HarmonyPatch(typeof(ItemInLevel), nameof(ItemInLevel.Setup))]
        [HarmonyPostfix]
        private static void AfterPickupSetup(ItemInLevel __instance, GameData.ItemDataBlock data)
        {
            try
            {
                var type = Of(data);
                if (type != null) Reskin(__instance.gameObject, type.Kind);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems couldn't reskin a grenade pickup: {ex.Message}");
            }
        }

        internal static void Reskin(UnityEngine.GameObject go, GrenadeKind kind)
        {
            if (go.transform.Find(ModelName) != null) return;   // already reskinned
            // The host's renderers, lights and effect lights, inactive ones included, are disabled
            // rather than destroyed, so Unarm can turn renderers back on.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var l in go.GetComponentsInChildren<Light>(true)) l.enabled = false;
            foreach (var l in go.GetComponentsInChildren<EffectLight>(true)) l.enabled = false;
            var held = new UnityEngine.GameObject(ModelName);
            // Parented without keeping world position, so the model sits at the host's local
            // origin.
            held.transform.SetParent(go.transform, false);
            GrenadeModel.Build(held.transform, kind);
            // Every part of the model is moved onto the host's layer.
            foreach (var t in held.GetComponentsInChildren<UnityEngine.Transform>(true))
                t.gameObject.layer = go.layer;
        }

        /// <summary>
        /// A grenade's collision plays our bounce sound instead of the glowstick's handling.
        /// </summary>
        [HarmonyPatch(typeof(GlowstickInstance), nameof(GlowstickInstance.OnCollisionEnter))]
        [HarmonyPrefix]
        private static bool BeforeCollision(GlowstickInstance __instance)
        {
            try
            {
                if (Of(__instance.ItemDataBlock) == null) return true;   // the glowstick's own - untouched
                Sounds.PlayLimited($"grenade:{__instance.Pointer}", 0.15f,
                    Sounds.HandGrenadeBounce.Value, __instance.transform.position, true);
                // Returning false keeps the glowstick's own collision handling from running for
                // these grenades.
                return false;
            }
            catch (Exception)
            {
                // On any failure, the glowstick's handler runs as usual.
                return true;
            }
        }

        /// <summary>
        /// A thrown grenade: the glowstick's own behaviour and light go off, our model goes on and the fuse is armed.
        /// A glowstick that reuses an armed instance is disarmed.
        /// </summary>
        [HarmonyPatch(typeof(GlowstickInstance), nameof(GlowstickInstance.Setup))]
        [HarmonyPostfix]
        private static void AfterInstanceSetup(GlowstickInstance __instance, GameData.ItemDataBlock data)
        {
            try
            {
                // Instances can be set up again with a different item, so an existing fuse is
                // looked for first.
                var fuse = __instance.GetComponent<GlowstickGrenadeFuse>();
                var type = Of(data);
                if (type == null)
                {
                    // A glowstick that reuses a grenade instance gets its glowstick behaviour and
                    // renderers back.
                    if (fuse != null) Unarm(__instance, fuse);
                    return;
                }
                // Disabling the glowstick component stops its own per-frame behaviour for as long
                // as it carries a grenade.
                __instance.enabled = false;
                if (__instance.m_light != null) __instance.m_light.enabled = false;
                var held = __instance.transform.Find(ModelName);
                // A model of another kind, or one with no fuse behind it, is removed. It is
                // detached as well as destroyed because Destroy only takes effect at the end of
                // the frame, and Reskin would otherwise find it by name and skip.
                if (held != null && (fuse == null || fuse.Kind != type.Kind)) { held.gameObject.SetActive(false); UnityEngine.Object.Destroy(held.gameObject); held.SetParent(null); }
                Reskin(__instance.gameObject, type.Kind);
                // The fuse component is added once per instance and re-armed with the current kind
                // on each setup.
                if (fuse == null) fuse = __instance.gameObject.AddComponent<GlowstickGrenadeFuse>();
                fuse.Arm(type.Kind);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"GTFO.EZ.AbsurdItems couldn't arm a grenade: {ex}");
            }
        }

        private static void Unarm(GlowstickInstance instance, GlowstickGrenadeFuse fuse)
        {
            // Disabled first because Destroy is deferred until the end of the frame.
            fuse.enabled = false;
            UnityEngine.Object.Destroy(fuse);
            var held = instance.transform.Find(ModelName);
            if (held != null) { held.gameObject.SetActive(false); UnityEngine.Object.Destroy(held.gameObject); }
            // A child named "Blink" is removed as well.
            var blink = instance.transform.Find("Blink");
            if (blink != null) UnityEngine.Object.Destroy(blink.gameObject);
            foreach (var r in instance.GetComponentsInChildren<Renderer>(true))
                if (held == null || !r.transform.IsChildOf(held)) r.enabled = true;
            instance.enabled = true;
            if (instance.m_light != null) instance.m_light.enabled = true;
        }
    }
}
