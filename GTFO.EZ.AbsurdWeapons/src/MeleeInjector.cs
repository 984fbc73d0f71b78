using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using Il2CppInterop.Runtime;
using Gear;
using Globals;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Localization;
using GameData;

namespace GTFO.EZ.AbsurdWeapons
{
    /// <summary>
    /// Registers the perk melee weapons, cloned from the stock datablocks.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(GameDataInit), nameof(GameDataInit.Initialize))]
    internal static class MeleeInjector
    {
        // Picked to sit clear of the built-in gear IDs. If another mod lands on one of ours
        // the add is skipped, not doubled.
        internal const uint KatanaId = 1002;
        internal const uint MjolnirId = 1003;
        internal const uint WarhammerId = 1005;
        internal const uint ShadowDaggerId = 1006;

        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyAfter("WelraDor.GTFO.EZ")]
        private static void Postfix()
        {
            // Each weapon is added on its own, so one failing doesn't stop the others.
            TryAdd("Katana", KatanaId, WeaponSettings.Katana, AddKatana);
            TryAdd("Mjolnir", MjolnirId, WeaponSettings.Mjolnir, AddMjolnir);
            TryAdd("Warhammer", WarhammerId, WeaponSettings.Warhammer, AddWarhammer);
            TryAdd("Shadow Dagger", ShadowDaggerId, WeaponSettings.ShadowDagger, AddShadowDagger);
        }

        private static void TryAdd(string name, uint id, WeaponSettings settings, Action<string, uint> add)
        {
            try
            {
                // Registered either way; only its place in the loadout is decided by the toggle.
                DataBlocks.InLoadout[id] = () => settings.Enabled.Value;
                if (!settings.Enabled.Value)
                {
                    Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons: {name} disabled in the config - registered, but left out of the loadout.");
                }
                // Already added by this mod and still present: skip, so a second Initialize
                // doesn't add it twice. Overrides and tempo aren't applied again then.
                if (DataBlocks.AddedCategories.Contains(id) && GameDataBlockBase<GearCategoryDataBlock>.HasBlock(id))
                {
                    return;
                }
                // All three blocks share one id, so any one taken stops the whole weapon.
                if (GameDataBlockBase<MeleeArchetypeDataBlock>.HasBlock(id)
                    || GameDataBlockBase<GearCategoryDataBlock>.HasBlock(id)
                    || GameDataBlockBase<PlayerOfflineGearDataBlock>.HasBlock(id))
                {
                    Plugin.Logger.LogError(
                        $"GTFO.EZ.AbsurdWeapons: id {id} is already taken by another mod's datablock - not adding the {name}.");
                    return;
                }
                add(name, id);

                MeleeArchetypeDataBlock archetype = GameDataBlockBase<MeleeArchetypeDataBlock>.GetBlock(id);
                // Register can return without adding anything when the gear JSON doesn't match; no
                // archetype holds the id then.
                if (archetype == null)
                {
                    return;
                }
                ApplyOverrides(archetype, settings);

                // The tempo goes on last, after every other edit to the archetype.
                float tempo = SwordTempo.SpeedFor(id);
                float charge = SwordTempo.ChargedSpeedFor(id);
                // At exactly 1 for both, the archetype keeps the shared stock animation set.
                if (tempo != 1f || charge != 1f)
                {
                    WithTempo(archetype, id, tempo, charge);
                }
                // Recorded whatever the speeds, but not when WithTempo throws: the catch below
                // skips this, and the archetype stays on its stock animation set.
                SwordTempo.Baked(id, tempo, charge);
            }
            catch (Exception error)
            {
                Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons failed to add the {name}: {error}");
            }
        }

        private static void ApplyOverrides(MeleeArchetypeDataBlock archetype, WeaponSettings settings)
        {
            void Set(ConfigEntry<float> entry, Action<float> apply)
            {
                // Zero or below leaves the stat as it is.
                if (entry.Value > 0f)
                {
                    apply(entry.Value);
                }
            }

            // These run after the Add methods set their own values, so a positive config value
            // replaces them: a Reach of 3 gives the Warhammer 3 instead of 2.4.
            Set(settings.Reach, v => archetype.CameraDamageRayLength = v);
            Set(settings.LightAttackDamage, v => archetype.LightAttackDamage = v);
            Set(settings.ChargedAttackDamage, v => archetype.ChargedAttackDamage = v);
            Set(settings.LightStaggerMulti, v => archetype.LightStaggerMulti = v);
            Set(settings.ChargedStaggerMulti, v => archetype.ChargedStaggerMulti = v);
            Set(settings.ChargedEnvironmentMulti, v => archetype.ChargedEnvironmentMulti = v);
            Set(settings.AttackSphereRadius, v => archetype.AttackSphereRadius = v);
            Set(settings.ChargeSpeedMulti, v => archetype.PlayerRunSpeedMultiWhileCharging = v);
        }

        /// <summary>
        /// Katana: the Baseball Bat's archetype and category, dressed in the knife's gear,
        /// hitting harder, reaching further and striking several enemies at once.
        /// </summary>
        private static void AddKatana(string name, uint id)
        {
            MeleeArchetypeDataBlock batArchetype = DataBlocks.Lookup<MeleeArchetypeDataBlock>("Bat");
            GearCategoryDataBlock batTwoHandedCategory = DataBlocks.Lookup<GearCategoryDataBlock>("MeleeBat");
            GearCategoryDataBlock oneHandedCategory = DataBlocks.Lookup<GearCategoryDataBlock>("MeleeKnife");
            PlayerOfflineGearDataBlock knifeGear = DataBlocks.Lookup<PlayerOfflineGearDataBlock>("Knife");

            MeleeArchetypeDataBlock archetype = DataBlocks.Clone(batArchetype);
            archetype.LightAttackDamage = 4f;
            archetype.ChargedAttackDamage = 14f;
            archetype.CameraDamageRayLength = 3.5f;
            archetype.CanHitMultipleEnemies = true;

            // The id passed on is the one searched for in the gear's JSON, so it goes with the
            // gear; the bat category is cloned for everything else.
            Register(
                name, id, archetype, DataBlocks.Clone(batTwoHandedCategory), oneHandedCategory.persistentID, knifeGear,
                "A Japanese long sword swung in wide two-handed arcs, cutting through everything in its path. Release a full charge to dash forward, slashing all you pass.");
        }

        /// <summary>
        /// Mjolnir: the Baseball Bat's archetype and category as they stand, dressed in the
        /// Mallet's gear.
        /// </summary>
        private static void AddMjolnir(string name, uint id)
        {
            MeleeArchetypeDataBlock batArchetype = DataBlocks.Lookup<MeleeArchetypeDataBlock>("Bat");
            GearCategoryDataBlock batTwoHandedCategory = DataBlocks.Lookup<GearCategoryDataBlock>("MeleeBat");
            GearCategoryDataBlock sledgehammerCategory = DataBlocks.Lookup<GearCategoryDataBlock>("MeleeSledgehammer");
            PlayerOfflineGearDataBlock malletGear = DataBlocks.Lookup<PlayerOfflineGearDataBlock>("Mallet");

            // As with the Katana, the searched category id goes with the gear, the cloned category
            // comes from the bat.
            Register(
                name, id, DataBlocks.Clone(batArchetype), DataBlocks.Clone(batTwoHandedCategory), sledgehammerCategory.persistentID,
                malletGear, "A short-hafted war hammer swung in fast, wide arcs. Handles like a bat, lands like thunder.");
        }

        /// <summary>
        /// Warhammer: the Sledgehammer, hitting and staggering far harder, striking several
        /// enemies at once with a wider sphere, and slowing its owner while it charges.
        /// </summary>
        private static void AddWarhammer(string name, uint id)
        {
            MeleeArchetypeDataBlock sledgehammerArchetype = DataBlocks.Lookup<MeleeArchetypeDataBlock>("Hammer");
            GearCategoryDataBlock sledgehammerCategory = DataBlocks.Lookup<GearCategoryDataBlock>("MeleeSledgehammer");
            PlayerOfflineGearDataBlock sledgehammerGear = DataBlocks.Lookup<PlayerOfflineGearDataBlock>("Sledgehammer");

            // Cloned before editing, so the stock sledgehammer keeps its numbers; the config
            // overrides applied later can still replace these.
            MeleeArchetypeDataBlock archetype = DataBlocks.Clone(sledgehammerArchetype);
            archetype.ChargedAttackDamage = 500;
            archetype.LightAttackDamage = 6;
            archetype.ChargedStaggerMulti = 55;
            archetype.LightStaggerMulti = 11;
            archetype.ChargedEnvironmentMulti = 10;
            archetype.CanHitMultipleEnemies = true;
            archetype.AttackSphereRadius = 0.6f;
            archetype.CameraDamageRayLength = 2.4f;
            archetype.PlayerRunSpeedMultiWhileCharging = 0.5f;

            Register(
                name, id, archetype, DataBlocks.Clone(sledgehammerCategory), sledgehammerCategory.persistentID,
                sledgehammerGear, "A sledgehammer with a head the size of a crate. Every hit sends enemies reeling, and a full charge leaves nothing standing.");
        }

        /// <summary>
        /// Shadow Dagger: a straight copy of the stock knife. Its description quotes how long a
        /// fully charged hit keeps its owner hidden.
        /// </summary>
        private static void AddShadowDagger(string name, uint id)
        {
            MeleeArchetypeDataBlock knifeArchetype = DataBlocks.Lookup<MeleeArchetypeDataBlock>("Knife");
            GearCategoryDataBlock knifeCategory = DataBlocks.Lookup<GearCategoryDataBlock>("MeleeKnife");
            PlayerOfflineGearDataBlock knifeGear = DataBlocks.Lookup<PlayerOfflineGearDataBlock>("Knife");

            // No changes to the clone: only the id, names and description differ from the stock
            // knife.
            MeleeArchetypeDataBlock archetype = DataBlocks.Clone(knifeArchetype);

            // The seconds are formatted once, here: 2.5 shows as "2.5", 3 as "3", 1.257 as "1.26",
            // and later changes to the setting don't reach the text.
            Register(
                name, id, archetype, DataBlocks.Clone(knifeCategory), knifeCategory.persistentID,
                knifeGear, $"Strike from the shadows. A fully charged hit makes you vanish for {Stealth.Seconds.Value:0.##} seconds: no enemy can see, hear or chase you. Kills while hidden sharpen the blade.");
        }

        /// <summary>
        /// Gives the archetype its own copy of its animation set with the attack timings scaled,
        /// so the shared original stays untouched.
        /// </summary>
        private static void WithTempo(MeleeArchetypeDataBlock archetype, uint id, float light, float charged)
        {
            MeleeAnimationSetDataBlock source = GameDataBlockBase<MeleeAnimationSetDataBlock>.GetBlock(archetype.MeleeAnimationSet);
            if (source == null)
            {
                throw new InvalidOperationException($"melee animation set {archetype.MeleeAnimationSet} wasn't found");
            }
            // The copy reuses the weapon's id in the animation set table, so that slot must be
            // free; throwing leaves the archetype on its stock set.
            if (GameDataBlockBase<MeleeAnimationSetDataBlock>.HasBlock(id))
            {
                throw new InvalidOperationException($"melee animation set id {id} is taken by another mod");
            }

            MeleeAnimationSetDataBlock copy = DataBlocks.Clone(source);
            copy.persistentID = id;
            copy.name = $"{archetype.name}_Tempo";
            // Light and charged attacks are scaled apart; a speed of exactly 1 leaves those four
            // entries as cloned.
            if (light != 1f)
            {
                copy.FPAttackMissRight = Faster(copy.FPAttackMissRight, light);
                copy.FPAttackMissLeft = Faster(copy.FPAttackMissLeft, light);
                copy.FPAttackHitRight = Faster(copy.FPAttackHitRight, light);
                copy.FPAttackHitLeft = Faster(copy.FPAttackHitLeft, light);
            }
            if (charged != 1f)
            {
                copy.FPAttackChargeUpReleaseLeft = Faster(copy.FPAttackChargeUpReleaseLeft, charged);
                copy.FPAttackChargeUpReleaseRight = Faster(copy.FPAttackChargeUpReleaseRight, charged);
                copy.FPAttackChargeUpHitLeft = Faster(copy.FPAttackChargeUpHitLeft, charged);
                copy.FPAttackChargeUpHitRight = Faster(copy.FPAttackChargeUpHitRight, charged);
            }

            // The archetype points at the copy only once the copy is registered.
            GameDataBlockBase<MeleeAnimationSetDataBlock>.AddBlock(copy, -1);
            archetype.MeleeAnimationSet = id;
        }

        /// <summary>
        /// Returns a copy of the attack data with its times scaled to the given speed.
        /// </summary>
        private static MeleeAnimationSetDataBlock.MeleeAttackData Faster(MeleeAnimationSetDataBlock.MeleeAttackData data, float speed)
        {
            // The scaled timings go into a copy, never into the original.
            MeleeAnimationSetDataBlock.MeleeAttackData copy = DataBlocks.CopyObject(data);
            var stretched = new List<(PropertyInfo, float)>();
            foreach (PropertyInfo property in typeof(MeleeAnimationSetDataBlock.MeleeAttackData).GetProperties())
            {
                // Only writable float properties whose names end in "Time" are scaled.
                if (property.PropertyType != typeof(float) || !property.CanWrite || !property.Name.EndsWith("Time"))
                {
                    continue;
                }
                // Frame times are left alone, bar the m_ fields.
                if (property.Name.EndsWith("FrameTime") && !property.Name.StartsWith("m_"))
                {
                    continue;
                }
                stretched.Add((property, (float)property.GetValue(copy)!));
            }

            // Only once every time reads cleanly does the block take any of them - a property
            // that won't read halfway through would otherwise leave a copy with some timings
            // stretched and the rest not.
            foreach ((PropertyInfo property, float time) in stretched)
            {
                property.SetValue(copy, Formulas.ScaledTiming(time, speed));
            }
            return copy;
        }

        /// <summary>
        /// Fills in and registers the archetype, category and gear blocks of a perk melee
        /// weapon, its gear JSON re-pointed from the model's category to the new one.
        /// </summary>
        private static void Register(string name, uint id, MeleeArchetypeDataBlock archetype,
            GearCategoryDataBlock category, uint modelCategoryId, PlayerOfflineGearDataBlock modelGear, string description)
        {
            // Done before any block is renamed or registered, so a miss leaves nothing of the
            // weapon registered.
            string gearJson = DataBlocks.RewriteGearJson(modelGear.GearJSON, modelCategoryId, id, DataBlocks.DisplayName(name));
            if (gearJson == null)
            {
                Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons: couldn't find category {modelCategoryId} in '{modelGear.name}' gear JSON - not adding the {name}.");
                return;
            }
            // "Shadow Dagger" becomes "ShadowDagger", giving the category "MeleeShadowDagger".
            string gearName = name.Replace(" ", "");

            // Archetype, category and gear all carry the same id, which is also what the
            // category's MeleeArchetype points at.
            archetype.persistentID = id;
            archetype.name = gearName;
            archetype.PublicName = DataBlocks.DisplayName(name);

            category.persistentID = id;
            category.name = $"Melee{gearName}";
            category.MeleeArchetype = id;
            category.PublicName = new LocalizedText { Id = 0, UntranslatedText = DataBlocks.DisplayName(name) };
            category.Description = new LocalizedText { Id = 0, UntranslatedText = description };

            // Cloned here because the model gear is shared: the Katana and the Shadow Dagger both
            // start from the "Knife" gear.
            PlayerOfflineGearDataBlock gear = DataBlocks.Clone(modelGear);
            gear.persistentID = id;
            gear.name = gearName;
            gear.GearJSON = gearJson;

            GameDataBlockBase<MeleeArchetypeDataBlock>.AddBlock(archetype, -1);
            GameDataBlockBase<GearCategoryDataBlock>.AddBlock(category, -1);
            // Marked right after the category goes in, since that pair is what TryAdd checks to
            // skip a repeat.
            DataBlocks.AddedCategories.Add(id);
            GameDataBlockBase<PlayerOfflineGearDataBlock>.AddBlock(gear, -1);
            Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons added the {name} (archetype, category and gear id {id}).");
        }
    }
}
