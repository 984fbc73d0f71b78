// Stand-in for the game's gear data as start-up loads it: items for each slot, weapon categories with an archetype,
// offline gear rows (their JSON's wrapped components: 1 fire mode, 2 category, 3 base item, 4 first-person hold),
// holds, a recoil, melee archetypes and their animation sets; the sentry is the first Tool row. A small made-up set, not the game's.
using Player;

namespace GameData
{
    public static class GearData
    {
        public static string Json(string name, eWeaponFireMode mode, uint category, uint item, uint hold)
            => $"{{\"Ver\":1,\"Name\":\"{name}\",\"Packet\":{{\"Comps\":{{\"Length\":5,\"a\":{{\"c\":1,\"v\":{(int)mode}}},\"b\":{{\"c\":2,\"v\":{category}}},"
               + $"\"c\":{{\"c\":3,\"v\":{item}}},\"d\":{{\"c\":4,\"v\":{hold}}}}}}},\"publicName\":{{\"data\":\"{name}\"}}}}";

        public static void Load()
        {
            var slots = new[] { ("GEAR_Bulletweapon_Standard", InventorySlot.GearStandard), ("GEAR_Bulletweapon_Special", InventorySlot.GearSpecial), ("GEAR_Tool", InventorySlot.GearClass), ("GEAR_Melee", InventorySlot.GearMelee) };
            for (var i = 0; i < slots.Length; i++) ItemDataBlock.AddBlock(new ItemDataBlock { persistentID = (uint)i + 1, name = slots[i].Item1, inventorySlot = slots[i].Item2 });
            ItemFPSSettingsDataBlock.AddBlock(new ItemFPSSettingsDataBlock { persistentID = 1, name = "Shotgun" });
            ItemFPSSettingsDataBlock.AddBlock(new ItemFPSSettingsDataBlock { persistentID = 48, name = "Pistol" });
            RecoilDataBlock.AddBlock(new RecoilDataBlock { persistentID = 1, name = "PistolAuto", power = new MinMaxValue { Min = 1f, Max = 2f } });

            // category id, name, item, damage, delay, clip, pellets; its archetype is the category id + 100
            var categories = new (uint Id, string Name, uint Item, float Damage, float Delay, int Clip, int Pellets)[]
            {
                (10, "Pistol", 1, 5f, 0.15f, 12, 1), (11, "HELRifle", 1, 6f, 0.12f, 30, 1), (12, "Rifle", 1, 4f, 0.1f, 30, 1), (13, "Shotgun", 2, 3f, 0.8f, 6, 7),
                (14, "SMG", 1, 3f, 0.07f, 40, 1), (15, "Sniper", 2, 40f, 1.2f, 5, 1), (16, "HELGun", 2, 10f, 0.3f, 20, 1), (17, "Revolver", 1, 15f, 0.5f, 6, 1),
                (18, "Machinegun", 2, 5f, 0.08f, 80, 1), (19, "Precision", 2, 25f, 0.9f, 10, 1), (20, "GlueGun", 3, 0f, 0.5f, 1, 1),
            };
            foreach (var c in categories)
            {
                ArchetypeDataBlock.AddBlock(new ArchetypeDataBlock { persistentID = c.Id + 100, name = c.Name, Damage = c.Damage, ShotDelay = c.Delay, DefaultClipSize = c.Clip, ShotgunBulletCount = c.Pellets, RecoilDataID = 1 });
                GearCategoryDataBlock.AddBlock(new GearCategoryDataBlock { persistentID = c.Id, name = c.Name, BaseItem = c.Item, SemiArchetype = c.Id + 100, BurstArchetype = c.Id + 100, AutoArchetype = c.Id + 100, SemiBurstArchetype = c.Id + 100 });
            }

            // melee: category id, name, archetype (id, name, light, charged); its animation set has the archetype's id
            foreach (var (id, name, archetype, light, charged) in new (uint, string, string, float, float)[] { (30, "MeleeBat", "Bat", 3f, 10f), (31, "MeleeKnife", "Knife", 2f, 8f), (32, "MeleeSledgehammer", "Hammer", 4f, 15f) })
            {
                MeleeAnimationSetDataBlock.AddBlock(new MeleeAnimationSetDataBlock { persistentID = id, name = archetype });
                MeleeArchetypeDataBlock.AddBlock(new MeleeArchetypeDataBlock { persistentID = id, name = archetype, MeleeAnimationSet = id, LightAttackDamage = light, ChargedAttackDamage = charged });
                GearCategoryDataBlock.AddBlock(new GearCategoryDataBlock { persistentID = id, name = name, BaseItem = 4, MeleeArchetype = id });
            }
            GearCategoryDataBlock.AddBlock(new GearCategoryDataBlock { persistentID = 21, name = "SentryGun", BaseItem = PlayerManager.SentryItemID });

            uint gearId = 1;
            foreach (var (name, category, mode, hold) in new (string, uint, eWeaponFireMode, uint)[]
            {
                ("Autopistol staggering", 10, eWeaponFireMode.Auto, 48), ("PistolSemi", 10, eWeaponFireMode.Semi, 48), ("Pistolauto", 10, eWeaponFireMode.Auto, 48),
                ("HighCalPistol", 17, eWeaponFireMode.Semi, 48), ("RevolverHEL", 17, eWeaponFireMode.Semi, 48), ("HELRifleSemi", 11, eWeaponFireMode.Semi, 48),
                ("RifleHeavyAuto", 12, eWeaponFireMode.Auto, 48), ("SMGHeavyAuto", 14, eWeaponFireMode.Auto, 48), ("ShotgunRanged", 13, eWeaponFireMode.Semi, 1),
                ("SniperSemi", 15, eWeaponFireMode.Semi, 48), ("HELGun", 16, eWeaponFireMode.Auto, 48), ("MachinegunAuto", 18, eWeaponFireMode.Auto, 48),
                ("Precision_Rifle", 19, eWeaponFireMode.Semi, 48), ("SentryGun", 21, eWeaponFireMode.Auto, 48), ("Glue_distance", 20, eWeaponFireMode.Semi, 48),
                ("Bat", 30, eWeaponFireMode.Semi, 48), ("Knife", 31, eWeaponFireMode.Semi, 48), ("Mallet", 32, eWeaponFireMode.Semi, 48), ("Sledgehammer", 32, eWeaponFireMode.Semi, 48),
            })
                PlayerOfflineGearDataBlock.AddBlock(new PlayerOfflineGearDataBlock { persistentID = gearId++, name = name, GearJSON = Json(name, mode, category, GearCategoryDataBlock.GetBlock(category)!.BaseItem, hold) });
        }
    }
}
