using BulletWeapon = Gear.BulletWeapon;
using System;
using System.Collections.Generic;
using System.Reflection;
using AGearCategoryDataBlock = GameData.GearCategoryDataBlock;
using GameData;
using GTFO.API;
using HarmonyLib;

namespace GTFO.EZ.AbsurdWeapons;

// The new melee weapons, added at game data load: each is a clone of
// one of the game's own melees (archetype, gear category and offline
// gear) under its own id, with its own numbers and description.
[HarmonyPatch(typeof(GameDataInit), nameof(GameDataInit.Initialize))]
internal static class MeleeInjector
{
    /// <summary>
    /// Each id is used for the archetype, category and offline gear, and for a tempo animation set
    /// when one is baked. It must not clash with the game's own ids or another mod's.
    /// </summary>
    internal const uint KatanaId = 1002;
    internal const uint MjolnirId = 1003;
    internal const uint WarhammerId = 1005;
    internal const uint ShadowDaggerId = 1006;

    [HarmonyPostfix]
    [HarmonyAfter("WelraDor.GTFO.EZ")]
    static void Postfix()
    {
        TryAdd("Katana", KatanaId, WeaponSettings.Katana, AddKatana);
        TryAdd("Mjolnir", MjolnirId, WeaponSettings.Mjolnir, AddMjolnir);
        TryAdd("Warhammer", WarhammerId, WeaponSettings.Warhammer, AddWarhammer);
        TryAdd("Shadow Dagger", ShadowDaggerId, WeaponSettings.ShadowDagger, AddShadowDagger);
    }

    static void TryAdd(string name, uint id, WeaponSettings settings, Action<string, uint> add)
    {
        try
        {
            // Disabled weapons add nothing, so their ids stay free for others.
            if (!settings.Enabled.Value)
            {
                Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons: {name} disabled in the config - not adding it.");
                return;
            }

            // A category whose block we already added is OURS (the
            // postfix can run again) - anything else on the id is
            // another mod's.
            if (DataBlocks.AddedCategories.Contains(id) && GameDataBlockBase<AGearCategoryDataBlock>.HasBlock(id))
                return;

            // All three tables are checked because Register writes the same id into each of them.
            if (GameDataBlockBase<MeleeArchetypeDataBlock>.HasBlock(id) ||
                GameDataBlockBase<AGearCategoryDataBlock>.HasBlock(id) ||
                GameDataBlockBase<PlayerOfflineGearDataBlock>.HasBlock(id))
            {
                Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons: id {id} is already taken by another mod's datablock - not adding the {name}.");
                return;
            }

            add(name, id);

            // add can return without registering (unreadable gear JSON); then there is no
            // archetype and nothing more is done.
            var archetype = GameDataBlockBase<MeleeArchetypeDataBlock>.GetBlock(id);

            if (archetype is null)
                return;

            ApplyOverrides(archetype, settings);

            // Attack-animation tempo: a speed other than 1 bakes a
            // faster animation set for the weapon.
            float speed = SwordTempo.SpeedFor(id);
            float chargedSpeed = SwordTempo.ChargedSpeedFor(id);

            // At 1 for both the archetype keeps its own animation set untouched.
            if (speed != 1f || chargedSpeed != 1f)
                WithTempo(archetype, id, speed, chargedSpeed);

            // Recorded whether or not a tempo set was made this load.
            SwordTempo.Baked(id, speed, chargedSpeed);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons failed to add the {name}: {ex}");
        }
    }

    // 0 leaves the clone's own (game-equal) value.
    static void ApplyOverrides(MeleeArchetypeDataBlock archetype, WeaponSettings settings)
    {
        void Set(BepInEx.Configuration.ConfigEntry<float> entry, Action<float> apply)
        {
            // Zero or negative leaves the value as it is.
            if (entry.Value > 0)
                apply(entry.Value);
        }

        Set(settings.Reach, v => archetype.CameraDamageRayLength = v);
        Set(settings.LightAttackDamage, v => archetype.LightAttackDamage = v);
        Set(settings.ChargedAttackDamage, v => archetype.ChargedAttackDamage = v);
        Set(settings.LightStaggerMulti, v => archetype.LightStaggerMulti = v);
        Set(settings.ChargedStaggerMulti, v => archetype.ChargedStaggerMulti = v);
        Set(settings.ChargedEnvironmentMulti, v => archetype.ChargedEnvironmentMulti = v);
        Set(settings.AttackSphereRadius, v => archetype.AttackSphereRadius = v);
        Set(settings.ChargeSpeedMulti, v => archetype.PlayerRunSpeedMultiWhileCharging = v);
    }

    // The Bat's archetype and category, modelled on the Knife's gear.
    static void AddKatana(string name, uint id)
    {
        var parentArchetype = DataBlocks.Lookup<MeleeArchetypeDataBlock>("Bat");
        var parent = DataBlocks.Lookup<AGearCategoryDataBlock>("MeleeBat");
        // The throw category's id is where the Knife gear JSON gets recast, so it must be the
        // category that gear was built on.
        var throwCategory = DataBlocks.Lookup<AGearCategoryDataBlock>("MeleeKnife");
        var throwGear = DataBlocks.Lookup<PlayerOfflineGearDataBlock>("Knife");

        var archetype = DataBlocks.Clone(parentArchetype);

        archetype.LightAttackDamage = 4;
        archetype.ChargedAttackDamage = 14;
        archetype.CameraDamageRayLength = 3.5f;
        archetype.CanHitMultipleEnemies = true;

        Register(name, id, archetype,
            DataBlocks.Clone(parent), throwCategory.persistentID, throwGear,
            "A Japanese long sword swung in wide two-handed arcs, cutting through everything in its path. Release a full charge to dash forward, slashing all you pass.");
    }

    // The Bat's archetype and category, modelled on the Mallet's gear.
    static void AddMjolnir(string name, uint id)
    {
        var parentArchetype = DataBlocks.Lookup<MeleeArchetypeDataBlock>("Bat");
        var parent = DataBlocks.Lookup<AGearCategoryDataBlock>("MeleeBat");
        // The Mallet gear is built on the sledgehammer category, so that id is the one rewritten
        // in its JSON.
        var throwCategory = DataBlocks.Lookup<AGearCategoryDataBlock>("MeleeSledgehammer");
        var throwGear = DataBlocks.Lookup<PlayerOfflineGearDataBlock>("Mallet");

        var archetype = DataBlocks.Clone(parentArchetype);

        Register(name, id, archetype,
            DataBlocks.Clone(parent), throwCategory.persistentID, throwGear,
            "A short-hafted war hammer swung in fast, wide arcs. Handles like a bat, lands like thunder.");
    }

    static void AddWarhammer(string name, uint id)
    {
        // The stock Hammer with battering-ram numbers: every hit
        // staggers hard, and a full charge flattens a crowd.
        var parentArchetype = DataBlocks.Lookup<MeleeArchetypeDataBlock>("Hammer");
        var parent = DataBlocks.Lookup<AGearCategoryDataBlock>("MeleeSledgehammer");
        var throwGear = DataBlocks.Lookup<PlayerOfflineGearDataBlock>("Sledgehammer");

        var archetype = DataBlocks.Clone(parentArchetype);

        archetype.ChargedAttackDamage = 500;
        archetype.LightAttackDamage = 6;
        archetype.ChargedStaggerMulti = 55;
        archetype.LightStaggerMulti = 11;
        archetype.ChargedEnvironmentMulti = 10;
        archetype.CanHitMultipleEnemies = true;
        archetype.AttackSphereRadius = 0.6f;
        archetype.CameraDamageRayLength = 2.4f;
        // The hammer lumbers while it charges - half the run speed.
        archetype.PlayerRunSpeedMultiWhileCharging = 0.5f;

        // The model category is the parent's own, because the Sledgehammer gear is built on it.
        Register(name, id, archetype,
            DataBlocks.Clone(parent), parent.persistentID, throwGear,
            "A sledgehammer with a head the size of a crate. Every hit sends enemies reeling, and a full charge leaves nothing standing.");
    }

    static void AddShadowDagger(string name, uint id)
    {
        // No damage override - the dagger keeps the Knife's own numbers.
        var parentArchetype = DataBlocks.Lookup<MeleeArchetypeDataBlock>("Knife");
        var parent = DataBlocks.Lookup<AGearCategoryDataBlock>("MeleeKnife");
        var throwGear = DataBlocks.Lookup<PlayerOfflineGearDataBlock>("Knife");

        var archetype = DataBlocks.Clone(parentArchetype);

        Register(name, id, archetype,
            DataBlocks.Clone(parent), parent.persistentID, throwGear,
            $"Strike from the shadows. A fully charged hit makes you vanish for {Stealth.Seconds.Value:0.##} seconds: no enemy can see, hear or chase you. Kills while hidden sharpen the blade.");
    }

    // Bakes the attack speeds into a clone of the archetype's animation
    // set under the weapon's own id: the attack timings divide by the
    // speed factor.
    static void WithTempo(MeleeArchetypeDataBlock archetype, uint id, float light, float charged)
    {
        // Throws if the set is missing; TryAdd's catch then logs it and the weapon keeps its
        // untempoed clone.
        var source = GameDataBlockBase<MeleeAnimationSetDataBlock>.GetBlock(archetype.MeleeAnimationSet)
            ?? throw new InvalidOperationException($"melee animation set {archetype.MeleeAnimationSet} wasn't found");

        // The animation set table is separate, so its id needs its own collision check.
        if (GameDataBlockBase<MeleeAnimationSetDataBlock>.HasBlock(id))
            throw new InvalidOperationException($"melee animation set id {id} is taken by another mod");

        var tempo = DataBlocks.Clone(source);
        // The set takes the weapon's id, so the archetype can point at it by that id.
        tempo.persistentID = id;
        tempo.name = $"{archetype.name}_Tempo";

        // Only the attack groups change; the rest keep their timing.
        if (light != 1f)
        {
            tempo.FPAttackMissRight = Faster(tempo.FPAttackMissRight, light);
            tempo.FPAttackMissLeft = Faster(tempo.FPAttackMissLeft, light);
            tempo.FPAttackHitRight = Faster(tempo.FPAttackHitRight, light);
            tempo.FPAttackHitLeft = Faster(tempo.FPAttackHitLeft, light);
        }

        if (charged != 1f)
        {
            tempo.FPAttackChargeUpReleaseLeft = Faster(tempo.FPAttackChargeUpReleaseLeft, charged);
            tempo.FPAttackChargeUpReleaseRight = Faster(tempo.FPAttackChargeUpReleaseRight, charged);
            tempo.FPAttackChargeUpHitLeft = Faster(tempo.FPAttackChargeUpHitLeft, charged);
            tempo.FPAttackChargeUpHitRight = Faster(tempo.FPAttackChargeUpHitRight, charged);
        }

        // Added before the archetype is pointed at it, so the archetype never refers to a missing
        // set.
        GameDataBlockBase<MeleeAnimationSetDataBlock>.AddBlock(tempo, -1);
        archetype.MeleeAnimationSet = id;
    }

    // A copy of the attack data with every writable float property
    // ending in "Time" scaled for the speed - "FrameTime" ones only
    // when they start with "m_".
    static MeleeAnimationSetDataBlock.MeleeAttackData Faster(MeleeAnimationSetDataBlock.MeleeAttackData data, float speed)
    {
        // Works on a copy, so the source set's attack data is left unchanged.
        var copy = DataBlocks.CopyObject(data);
        var timing = new List<(PropertyInfo info, float value)>();

        foreach (var property in typeof(MeleeAnimationSetDataBlock.MeleeAttackData).GetProperties())
        {
            // Only writable float timings are scaled; other types and read-only ones are skipped.
            if (property.PropertyType != typeof(float) || !property.CanWrite || !property.Name.EndsWith("Time"))
                continue;

            if (property.Name.EndsWith("FrameTime") && !property.Name.StartsWith("m_"))
                continue;

            // Values are read from the copy before anything is written, so every timing is scaled
            // once from its original value.
            timing.Add((property, (float)property.GetValue(copy)));
        }

        foreach (var (property, value) in timing)
            property.SetValue(copy, Formulas.ScaledTiming(value, speed));

        return copy;
    }

    static void Register(string name, uint id, MeleeArchetypeDataBlock archetype,
        AGearCategoryDataBlock category, uint modelCategoryId, PlayerOfflineGearDataBlock modelGear,
        string description)
    {
        // The model gear's JSON recast to this weapon's category and name.
        var gearJson = DataBlocks.RewriteGearJson(modelGear.GearJSON, modelCategoryId, id, DataBlocks.DisplayName(name));

        if (gearJson is null)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons: couldn't find category {modelCategoryId} in '{modelGear.name}' gear JSON - not adding the {name}.");
            return;
        }

        // The datablock names drop the spaces ("Shadow Dagger" ->
        // "ShadowDagger"); the display names keep them.
        var internalName = name.Replace(" ", "");

        // One id for all three blocks, so the category's MeleeArchetype and the gear can find
        // them.
        archetype.persistentID = id;
        archetype.name = internalName;
        archetype.PublicName = DataBlocks.DisplayName(name);

        category.persistentID = id;
        category.name = $"Melee{internalName}";
        category.MeleeArchetype = id;
        // Id 0 carries the untranslated text itself.
        category.PublicName = new() { Id = 0, UntranslatedText = DataBlocks.DisplayName(name) };
        category.Description = new() { Id = 0, UntranslatedText = description };

        var gear = DataBlocks.Clone(modelGear);
        gear.persistentID = id;
        gear.name = internalName;
        gear.GearJSON = gearJson;

        // The archetype goes in before the category that names it, and the category before the
        // gear that uses it.
        GameDataBlockBase<MeleeArchetypeDataBlock>.AddBlock(archetype, -1);
        GameDataBlockBase<AGearCategoryDataBlock>.AddBlock(category, -1);
        // Marked right after the category is added, so a rerun of the postfix sees the weapon as
        // already added and skips it rather than reporting a clash.
        DataBlocks.AddedCategories.Add(id);
        GameDataBlockBase<PlayerOfflineGearDataBlock>.AddBlock(gear, -1);

        Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons added the {name} (archetype, category and gear id {id}).");
    }
}
