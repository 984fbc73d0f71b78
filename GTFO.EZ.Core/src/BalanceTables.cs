/*
 * Holds the static balance data that config sections and keys are generated from: melee archetypes
 * and their stat definitions, weapon type categories, per-weapon archetypes with numeric ids, an
 * id-to-display-name map, and the core weapon stats. The generators in ConfigKeyValidation cross
 * each list with its stat definitions, so every entry added here multiplies into new keys. For
 * example, 4 melee archetypes times 19 melee stats give 76 keys, 21 categories times 5 core stats
 * give 105, and 49 archetypes times 5 give 245. The validation rules there require unique
 * archetype ids and every archetype Category to match a WeaponTypeCategories entry exactly,
 * underscores included.
 */
using System.Collections.Generic;

namespace GTFO.EZ.Core;

// Balance data tables used to generate config keys.
public static class BalanceTables
{
    // --- Melee ---
    // Generated sections: 'Melee - <archetype> - <group>', keyed by stat.
    public static readonly string[] MeleeArchetypes = [ "Bat", "Hammer", "Knife", "Spear" ];

    /// <summary>
    /// Group and Stat become the generated section and key: under archetype Bat, the first row
    /// yields section 'Melee - Bat - Light Attack' with key 'Damage Multiplier'. A Stat text may
    /// repeat across groups, as 'Damage Multiplier' does for light and charged attacks, because the
    /// group keeps the sections apart. Within one group it must stay unique, or two rows land on
    /// the same key. Renaming a Group or Stat changes the key users already have stored. Stat must
    /// pass IsLegalKeyName (no '=' or line break), and Group must keep the section free of
    /// brackets. Description plays no part in key generation.
    /// </summary>
    public static readonly (string Field, string Group, string Stat, string Description)[] MeleeStatDefs =
    [
        ("LightAttackDamage", "Light Attack", "Damage Multiplier", "Multiplies light-attack damage."),
        ("LightStaggerMulti", "Light Attack", "Stagger Multiplier", "Multiplies stagger force from a light attack."),
        ("LightPrecisionMulti", "Light Attack", "Precision Damage Multiplier", "Multiplies the weak-point damage bonus on a light attack."),
        ("LightEnvironmentMulti", "Light Attack", "Environment Damage Multiplier", "Multiplies light-attack damage dealt to doors/props/environment."),
        ("LightBackstabberMulti", "Light Attack", "Backstab Damage Multiplier", "Multiplies the backstab damage bonus on a light attack."),
        ("LightSleeperMulti", "Light Attack", "Sleeper Damage Multiplier", "Multiplies the sleeping-enemy damage bonus on a light attack."),
        ("LightAttackStaminaCost", "Light Attack", "Stamina Cost Multiplier", "Multiplies stamina cost for a light attack."),
        ("ChargedAttackDamage", "Charged Attack", "Damage Multiplier", "Multiplies charged (heavy) attack damage."),
        ("ChargedStaggerMulti", "Charged Attack", "Stagger Multiplier", "Multiplies stagger force from a charged attack."),
        ("ChargedPrecisionMulti", "Charged Attack", "Precision Damage Multiplier", "Multiplies the weak-point damage bonus on a charged attack."),
        ("ChargedEnvironmentMulti", "Charged Attack", "Environment Damage Multiplier", "Multiplies charged-attack damage dealt to doors/props/environment."),
        ("ChargedBackstabberMulti", "Charged Attack", "Backstab Damage Multiplier", "Multiplies the backstab damage bonus on a charged attack."),
        ("ChargedSleeperMulti", "Charged Attack", "Sleeper Damage Multiplier", "Multiplies the sleeping-enemy damage bonus on a charged attack."),
        ("ChargedAttackStaminaCost", "Charged Attack", "Stamina Cost Multiplier", "Multiplies stamina cost for a charged attack."),
        ("PushDamageSphereRadius", "Push", "Hit Detection Radius Multiplier", "Multiplies the hit-detection radius of the push attack."),
        ("PushStaminaCost", "Push", "Stamina Cost Multiplier", "Multiplies stamina cost for a push."),
        ("CameraDamageRayLength", "General", "Reach Multiplier", "Multiplies attack reach."),
        ("AttackSphereRadius", "General", "Hit Detection Radius Multiplier", "Multiplies the hit-detection radius of light and charged attacks."),
        ("PlayerRunSpeedMultiWhileCharging", "General", "Charge Move Speed Multiplier", "Multiplies move speed while charging a heavy attack."),
    ];

    // --- Weapons ---
    // Per-type keys live under 'Weapon Type - <category>' sections.
    public static readonly string[] WeaponTypeCategories =
    [
        "Bullpup", "DMR", "Gauss_Rifle", "HEL_Shotgun", "HighCalPistol", "MachineGun", "MachineGun_LowRPM",
        "Pistol", "Pistol_Stagger", "Precision_Rifle", "Revolver", "Rifle", "RifleCQB", "RifleHeavy", "SMG", "SMGHeavy",
        "SMG_PDW", "SawedOffShotgun", "Scattergun", "Shotgun", "Sniper",
    ];

    // --- Weapon per-weapon keys ---
    // One section per archetype: 'Weapon - <archetype name>'.
    public static readonly (uint Id, string Category, string ArchetypeName)[] WeaponArchetypes =
    [
        (51, "Bullpup", "Bullpup Semi"),
        (50, "Bullpup", "Bullpup Burst"),
        (49, "Bullpup", "Bullpup Auto"),
        (53, "Bullpup", "Bullpup SemiBurst"),
        (25, "DMR", "DMR Semi"),
        (26, "DMR", "DMR Burst"),
        (27, "DMR", "DMR Auto (Long gun)"),
        (28, "DMR", "DMR SemiBurst"),
        (65, "Gauss_Rifle", "Gauss Rifle Semi"),
        (81, "HEL_Shotgun", "HEL Shotgun Semi"),
        (78, "HEL_Shotgun", "HEL Shotgun Burst"),
        (80, "HighCalPistol", "HighCalPistol"),
        (59, "MachineGun", "MachineGun Auto"),
        (21, "MachineGun_LowRPM", "MachineGun LowRPM Semi"),
        (22, "MachineGun_LowRPM", "MachineGun LowRPM Burst"),
        (23, "MachineGun_LowRPM", "MachineGun LowRPM Auto"),
        (24, "MachineGun_LowRPM", "MachineGun LowRPM SemiBurst"),
        (41, "Pistol", "Pistol Semi"),
        (42, "Pistol", "Pistol Burst"),
        (43, "Pistol", "Pistol Auto"),
        (44, "Pistol", "Pistol SemiBurst"),
        (66, "Pistol_Stagger", "Pistol Stagger Auto"),
        (79, "Precision_Rifle", "Precision Rifle"),
        (37, "Revolver", "Revolver Semi"),
        (38, "Revolver", "Revolver Burst"),
        (39, "Revolver", "Revolver Auto (Autorevolver)"),
        (40, "Revolver", "Revolver SemiBurst"),
        (1, "Rifle", "Rifle Semi"),
        (3, "Rifle", "Rifle Burst"),
        (5, "Rifle", "Rifle Auto"),
        (16, "Rifle", "Rifle SemiBurst (Semi Burst Rifle)"),
        (76, "RifleCQB", "RifleCQB"),
        (73, "RifleHeavy", "RifleHeavy Auto"),
        (17, "SMG", "SMG Semi"),
        (18, "SMG", "SMG Burst"),
        (19, "SMG", "SMG Auto"),
        (20, "SMG", "SMG SemiBurst"),
        (69, "SMGHeavy", "SMGHeavy Auto"),
        (77, "SMG_PDW", "SMG PDW"),
        (45, "SawedOffShotgun", "SawedOffShotgun Semi"),
        (72, "Scattergun", "Scattergun Burst"),
        (33, "Shotgun", "Shotgun Semi"),
        (34, "Shotgun", "Shotgun Burst"),
        (35, "Shotgun", "Shotgun Auto"),
        (36, "Shotgun", "Shotgun SemiBurst"),
        (29, "Sniper", "Sniper Semi"),
        (30, "Sniper", "Sniper Burst (Railgun)"),
        (31, "Sniper", "Sniper Auto (Coilgun)"),
        (32, "Sniper", "Sniper SemiBurst"),
    ];

    /// <summary>
    /// Maps archetype ids to display names and plays no part in key generation. Per-type sections
    /// come from WeaponTypeCategories with underscores turned into spaces ('Gauss_Rifle' gives
    /// 'Weapon Type - Gauss Rifle'), and per-weapon sections come from ArchetypeName ('Weapon -
    /// Rifle Semi'). The map covers 33 ids, fewer than the 49 archetypes, and ids such as 50, 51
    /// and 53 have no entry, so a lookup by archetype id can miss. Each WeaponCoreStatDefs Stat
    /// becomes a key in both the per-type and per-weapon sections, and ComposeWeaponMultiplier
    /// multiplies those two values for one weapon.
    /// </summary>
    public static readonly IReadOnlyDictionary<uint, string> WeaponNames = new Dictionary<uint, string>
    {
        [1] = "Drekker Pres MOD 556 Rifle",
        [3] = "Malatack CH 4 Burst Rifle",
        [5] = "Malatack LX Assault Rifle",
        [17] = "Drekker CLR Short Rifle",
        [18] = "Van Auken CAB F4 Carbine",
        [19] = "Van Auken LTC5 SMG",
        [21] = "Omneco EXP1 HEL Gun",
        [22] = "TechMan Klust 6 Burst Cannon",
        [23] = "TechMan Arbalist V Machine Gun",
        [25] = "TR22 Hanaway DMR",
        [26] = "Hanaway PSB Double Tap Rifle",
        [29] = "Köning PR 11 Sniper",
        [33] = "Buckland S870 Shotgun",
        [34] = "Buckland XDIST2 Choke Mod Shotgun",
        [35] = "Buckland AF6 Combat Shotgun",
        [37] = "Mastaba R66 Revolver",
        [38] = "Bataldo 3RB HEL Revolver",
        [41] = "Shelling S49 Pistol",
        [42] = "Shelling Nano Burst Pistol",
        [43] = "Raptus Treffen 2 Machine Pistol",
        [45] = "Buckland SBS III Sawed-off Shotgun",
        [49] = "Accrat Golok DA Bullpup Rifle",
        [59] = "TechMan Veruta XII Machine Gun",
        [65] = "Omneco LRG HEL Rifle",
        [66] = "Raptus Steigro HEL Autopistol",
        [69] = "Accrat ND6 Heavy SMG",
        [72] = "Drekker INEX Drei Scattergun",
        [73] = "Malatack HXC Heavy Assault Rifle",
        [77] = "Accrat STB PDW",
        [78] = "Bataldo J 300 HEL Shotgun",
        [79] = "Drekker Del P1 Precision Rifle",
        [80] = "Shelling Arid 5 High Caliber Pistol",
        [81] = "Bataldo Custom K330 Slug Shotgun",
    };

    // Weapon stats exposed per type and per weapon.
    public static readonly (string Field, string Stat, string Description)[] WeaponCoreStatDefs =
    [
        ("Damage", "Damage Multiplier", "Multiplies this weapon's base damage per hit."),
        ("StaggerDamageMulti", "Stagger Multiplier", "Multiplies stagger force dealt per hit."),
        ("PrecisionDamageMulti", "Precision Damage Multiplier", "Multiplies the weak-point/headshot damage bonus."),
        ("DefaultClipSize", "Clip Size Multiplier", "Multiplies magazine/clip size."),
        ("DefaultReloadTime", "Reload Time Multiplier", "Multiplies time to reload."),
    ];
}
