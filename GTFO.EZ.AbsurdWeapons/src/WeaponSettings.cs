/*
 * Binds one set of BepInEx config entries per melee weapon and exposes them through four static
 * instances that Bind creates, each under a config section named after the weapon. Most float
 * entries default to 0, and Or turns that 0 (or any negative) into the caller's built-in value.
 * ForCategory maps a numeric category id to one of the instances. Bind must run first: until then
 * the instances and the stored file are null, so ForCategory returns null and Reload would throw.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// One melee's settings. Most values default to 0, which means "leave it alone".
///
/// A value other than 0 turns that behaviour on and sets it.
/// </summary>
internal sealed class WeaponSettings
{
    /// <summary>
    /// Null until Bind assigns them.
    /// </summary>
    internal static WeaponSettings Katana;
    internal static WeaponSettings Mjolnir;
    internal static WeaponSettings Warhammer;
    internal static WeaponSettings ShadowDagger;

    /// <summary>
    /// Kept so Reload can re-read the same file Bind used.
    /// </summary>
    private static ConfigFile config;

    /// <summary>
    /// The section name passed to every Bind call, e.g. "Shadow Dagger".
    /// </summary>
    internal string Weapon { get; }
    internal ConfigEntry<bool> Enabled { get; }
    internal ConfigEntry<float> BladeLength { get; }
    internal ConfigEntry<BladeAxis> BladeLengthAxis { get; }
    internal ConfigEntry<float> Reach { get; }
    internal ConfigEntry<float> LightAttackDamage { get; }
    internal ConfigEntry<float> ChargedAttackDamage { get; }
    internal ConfigEntry<float> LightStaggerMulti { get; }
    internal ConfigEntry<float> ChargedStaggerMulti { get; }
    internal ConfigEntry<float> ChargedEnvironmentMulti { get; }
    internal ConfigEntry<float> AttackSphereRadius { get; }
    internal ConfigEntry<float> ChargeSpeedMulti { get; }
    internal ConfigEntry<float> LightAttackSpeed { get; }
    internal ConfigEntry<float> ChargedAttackSpeed { get; }

    /// <summary>
    /// The built-in light/charged pace - shown in the settings' text so it's obvious what
    /// value you're replacing.
    /// </summary>
    internal float BuiltInLightAttackSpeed { get; }
    internal float BuiltInChargedAttackSpeed { get; }

    /// <summary>
    /// builtInReach is display text only, placed in the Reach description. The two speed arguments
    /// are stored as the built-in pace and also printed into their entries' descriptions.
    /// </summary>
    private WeaponSettings(ConfigFile file, string weapon, float bladeLength, string builtInReach,
        BladeAxis axis = BladeAxis.Y, float lightAttackSpeed = 1f, float chargedAttackSpeed = 1f)
    {
        this.BuiltInLightAttackSpeed = lightAttackSpeed;
        this.BuiltInChargedAttackSpeed = chargedAttackSpeed;
        this.Weapon = weapon;

        // Unlike the other keys this one embeds the weapon name, e.g. "Katana Enabled".
        this.Enabled = file.Bind(weapon, weapon + " Enabled", true,
            $"Adds the {weapon} to the loadout screen. Turn off to remove it without touching any of " +
            "its other settings below. Takes effect on restart.");

        // Keys come from nameof, so renaming a property changes the key and leaves values already
        // saved under the old key unread.
        this.BladeLength = file.Bind(weapon, nameof(this.BladeLength), bladeLength,
            new ConfigDescription(
                "Stretches the blade along its length: 1 is the model's own size, 2 twice as long. " +
                "Visual only - raise Reach to match.",
                new AcceptableValueRange<float>(0.25f, 20f)));

        this.BladeLengthAxis = file.Bind(weapon, nameof(this.BladeLengthAxis), axis,
            "Which of the blade model's own axes is its length. GTFO's melee parts run along Y. " +
            "Auto picks the part's longest dimension instead (on a hammer head that's its width). " +
            "All scales it evenly - a bigger head rather than a longer one.");

        // The 0 to 10 range admits 0, which is the "keep built-in" value.
        this.Reach = file.Bind(weapon, nameof(this.Reach), 0f,
            new ConfigDescription(
                "How far hits land, in meters. 0 keeps the built-in reach " + $"({builtInReach}). Takes effect " +
                "on game restart.",
                new AcceptableValueRange<float>(0f, 10f)));

        this.LightAttackDamage = file.Bind(weapon, nameof(this.LightAttackDamage), 0f,
            "Light-attack damage. 0 keeps the built-in value. Takes effect on restart.");

        this.ChargedAttackDamage = file.Bind(weapon, nameof(this.ChargedAttackDamage), 0f,
            "Fully-charged attack damage. 0 keeps the built-in value. Takes effect on restart.");

        this.LightStaggerMulti = file.Bind(weapon, nameof(this.LightStaggerMulti), 0f,
            "Light-attack stagger multiplier. 0 keeps the built-in value. Takes effect on restart.");

        this.ChargedStaggerMulti = file.Bind(weapon, nameof(this.ChargedStaggerMulti), 0f,
            "Charged-attack stagger multiplier. 0 keeps the built-in value. Takes effect on restart.");

        this.ChargedEnvironmentMulti = file.Bind(weapon, nameof(this.ChargedEnvironmentMulti), 0f,
            "Charged-attack damage multiplier against doors and locks. 0 keeps the built-in value. " +
            "Takes effect on restart.");

        this.AttackSphereRadius = file.Bind(weapon, nameof(this.AttackSphereRadius), 0f,
            "How wide a swing's hit sphere is, in meters. 0 keeps the built-in value. Takes effect on restart.");

        this.ChargeSpeedMulti = file.Bind(weapon, nameof(this.ChargeSpeedMulti), 0f,
            "Move-speed multiplier while charging (1 = normal speed). 0 keeps the built-in value. " +
            "Takes effect on restart.");

        // The default is printed as text, so Shadow Dagger's description reads "(2.5)" and
        // Katana's "(1)".
        this.LightAttackSpeed = file.Bind(weapon, nameof(this.LightAttackSpeed), 0f,
            $"Light-attack pace: 2 swings twice as fast. 0 (or less) keeps the built-in value ({lightAttackSpeed}). " +
            "Takes effect on restart.");

        this.ChargedAttackSpeed = file.Bind(weapon, nameof(this.ChargedAttackSpeed), 0f,
            "Pace of a charged swing's release and hit (the charge-up keeps its own timing). 0 (or less) " +
            $"keeps the built-in value ({chargedAttackSpeed}). Takes effect on restart.");
    }

    internal static void Bind(ConfigFile file)
    {
        // Stored before the weapons are built so Reload has a file to use.
        config = file;
        // Katana's built-in charged pace is 2 and its light pace defaults to 1. With
        // ChargedAttackSpeed left at 0, Or(ChargedAttackSpeed, BuiltInChargedAttackSpeed) gives 2.
        Katana = new WeaponSettings(file, "Katana", 6.9f, "3.5", chargedAttackSpeed: 2f);
        // Axis defaults to Y, and a length of 1 leaves the model at its own size.
        Mjolnir = new WeaponSettings(file, "Mjolnir", 1f, "1.75, the bat's");
        // its head is as wide as deep - "Auto" would scale it by its width instead
        Warhammer = new WeaponSettings(file, "Warhammer", 3f, "2.4", BladeAxis.All);
        // The named argument skips axis, so it keeps the Y default.
        ShadowDagger = new WeaponSettings(file, "Shadow Dagger", 1f, "1.75, the knife's",
            lightAttackSpeed: 2.5f);
    }

    /// <summary>
    /// The configured value, or <paramref name="builtIn"/> while the entry is 0 (or less).
    /// </summary>
    internal static float Or(ConfigEntry<float> entry, float builtIn) =>
        entry.Value > 0f ? entry.Value : builtIn;

    /// <summary>
    /// Ids outside the four listed give null, as does any id before Bind runs, so callers must
    /// check.
    /// </summary>
    internal static WeaponSettings ForCategory(uint categoryId) => categoryId switch
    {
        1002 => Katana,
        1003 => Mjolnir,
        1005 => Warhammer,
        1006 => ShadowDagger,
        _ => null,
    };

    /// <summary>
    /// Picks up edits to the config file.
    /// </summary>
    internal static void Reload() => config.Reload();
}
