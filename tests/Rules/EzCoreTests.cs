/*
 * Table-driven tests for the EZ core rules, run without the game. They cover the team turret pool:
 * the client's view of host status, state ordering, timeouts, host placement decisions, index
 * cycling and picks, sentry placement and message texts. Balance scaling, artifact odds, config
 * migration and config key validation against the balance tables are covered too. Most rules take
 * plain booleans and floats and return a value or an enum. Paired rows pin each boundary on both
 * sides.
 */
using GTFO.EZ.Core;
using Xunit;
using static GTFO.EZ.Core.TeamTurretPool;

namespace Tests.Rules;

public class EzCoreTests
{
    /// <summary>
    /// 'T' becomes true and any other character false, so "TFTF" gives [true, false, true, false].
    /// </summary>
    static bool[] A(string s) => s.Select(c => c == 'T').ToArray();

    /// <summary>
    /// With no host message yet, the status stays Unknown below 10 and turns Off at 10 (the inLevel
    /// column). Once heard from, a disabled pool is Off. An enabled pool is Live below 3 since the
    /// last message, Unknown at 3 and Off at 10.
    /// </summary>
    [Theory]
    [InlineData(false, 0f, false, 9.99f, HostPoolStatus.Unknown)]
    [InlineData(false, 0f, true, 10f, HostPoolStatus.Off)]
    [InlineData(true, 0f, false, 0f, HostPoolStatus.Off)]
    [InlineData(true, 2.99f, true, 100f, HostPoolStatus.Live)]
    [InlineData(true, 3f, true, 0f, HostPoolStatus.Unknown)]
    [InlineData(true, 10f, true, 0f, HostPoolStatus.Off)]
    public void PoolStatus(bool ever, float since, bool enabled, float inLevel, HostPoolStatus expected)
        => Assert.Equal(expected, ClientPoolStatus(ever, since, enabled, inLevel));

    /// <summary>
    /// States are compared with wrap-around: anything is newer with no last state, and an equal
    /// number is not. From uint.MaxValue, 1 counts as newer. From 0, a jump of 2147483647 is newer,
    /// but 2147483648, half the range, is not.
    /// </summary>
    [Theory]
    [InlineData(false, 5u, 5u, true)]
    [InlineData(true, 5u, 5u, false)]
    [InlineData(true, 5u, 6u, true)]
    [InlineData(true, uint.MaxValue, 1u, true)]
    [InlineData(true, 0u, 2147483647u, true)]
    [InlineData(true, 0u, 2147483648u, false)]
    public void NewerState(bool haveLast, uint last, uint incoming, bool expected)
        => Assert.Equal(expected, IsNewerState(haveLast, last, incoming));

    /// <summary>
    /// The timeout boundary is inclusive: 5 has timed out, 4.99 has not.
    /// </summary>
    [Theory]
    [InlineData(4.99f, false)]
    [InlineData(5f, true)]
    public void TimedOut(float s, bool expected) => Assert.Equal(expected, RequestTimedOut(s));

    /// <summary>
    /// Clears only with the pack flag set, outside the level, and from 0.5 on.
    /// </summary>
    [Theory]
    [InlineData(true, false, 0.5f, true)]
    [InlineData(true, false, 0.49f, false)]
    [InlineData(false, false, 1f, false)]
    [InlineData(true, true, 1f, false)]
    public void ClearAfterRecall(bool pack, bool inLevel, float since, bool expected)
        => Assert.Equal(expected, ClearDeployedAfterRecall(pack, inLevel, since));

    /// <summary>
    /// The rows pin the order of checks. A disabled pool gives Disabled before anything else. A
    /// missing bot or carried turret gives Failed. Already deployed gives Taken, even while
    /// cooling. Cooling gives Failed. Only all clear gives Placed.
    /// </summary>
    [Theory]
    [InlineData(false, true, true, true, true, TurretPlaceResult.Disabled)]
    [InlineData(true, true, true, true, true, TurretPlaceResult.Taken)]
    [InlineData(true, false, true, true, false, TurretPlaceResult.Failed)]
    [InlineData(true, true, false, false, false, TurretPlaceResult.Failed)]
    [InlineData(true, true, true, false, true, TurretPlaceResult.Failed)]
    [InlineData(true, true, true, false, false, TurretPlaceResult.Placed)]
    public void Decide(bool pool, bool bot, bool carries, bool deployed, bool cooling, TurretPlaceResult expected)
    {
        Assert.Equal(expected, HostDecide(pool, bot, carries, deployed, cooling));
        // When not cooling, HostAccepts must agree with HostDecide landing on Placed, since it
        // takes only the bot, carry and deployed inputs.
        if (!cooling) Assert.Equal(expected == TurretPlaceResult.Placed, HostAccepts(bot, carries, deployed));
    }

    /// <summary>
    /// Pins each result's integer value, so reordering or inserting members fails here.
    /// </summary>
    [Fact]
    public void PlaceResultWireValues()
        => Assert.Equal([0, 1, 2, 3, 4], new[] { TurretPlaceResult.Refused, TurretPlaceResult.Placed,
            TurretPlaceResult.Taken, TurretPlaceResult.Failed, TurretPlaceResult.Disabled }.Select(r => (int)r));

    /// <summary>
    /// Next steps to the next available index after current and wraps. From 2 in "TFTF" it reaches
    /// 0, and from 0 it reaches 2. A lone available index returns itself, no available index gives
    /// None, and an out-of-range 5 starts over at 0.
    /// </summary>
    [Theory]
    [InlineData("", 0, None)]
    [InlineData("TFTF", 2, 0)]
    [InlineData("TFTF", 0, 2)]
    [InlineData("FFTF", 2, 2)]
    [InlineData("FFFF", 1, None)]
    [InlineData("TFFT", 5, 0)]
    public void NextWraps(string avail, int current, int expected)
        => Assert.Equal(expected, Next(A(avail), current));

    /// <summary>
    /// Resolve keeps the current index when it is available and otherwise falls back to Next:
    /// unavailable 1 goes to 2, while out-of-range 3 and None both go to 0.
    /// </summary>
    [Theory]
    [InlineData("TFT", 2, 2)]
    [InlineData("TFT", 1, 2)]
    [InlineData("TFT", 3, 0)]
    [InlineData("TFT", None, 0)]
    public void ResolveKeepsOrNexts(string avail, int current, int expected)
        => Assert.Equal(expected, Resolve(A(avail), current));

    /// <summary>
    /// "TFT" picks index 2. When only index 0 is available the pick is Own, and with nothing
    /// available, or an empty list, it is None.
    /// </summary>
    [Theory]
    [InlineData("TFT", 2)]
    [InlineData("TFF", Own)]
    [InlineData("FFF", None)]
    [InlineData("", None)]
    public void QuickDrop(string avail, int expected) => Assert.Equal(expected, QuickDropPick(A(avail)));

    /// <summary>
    /// BotPick keeps an available selection and moves on from an unavailable one (1 goes to 2). Own
    /// and out-of-range 5 move to index 1. In "TFF" the only available index is 0, yet the result
    /// is None.
    /// </summary>
    [Theory]
    [InlineData("TTT", 2, 2)]
    [InlineData("TTT", Own, 1)]
    [InlineData("TFT", 1, 2)]
    [InlineData("TT", 5, 1)]
    [InlineData("TFF", Own, None)]
    public void BotPicks(string avail, int selected, int expected)
        => Assert.Equal(expected, BotPick(A(avail), selected));

    [Fact]
    public void CountsAvailable() => Assert.Equal(2, CountAvailable(A("TFTF")));

    /// <summary>
    /// A bot turret is offered only while the host status is Live and nothing is deployed, cooling
    /// or pending.
    /// </summary>
    [Theory]
    [InlineData(HostPoolStatus.Live, false, false, false, true)]
    [InlineData(HostPoolStatus.Unknown, false, false, false, false)]
    [InlineData(HostPoolStatus.Live, true, false, false, false)]
    [InlineData(HostPoolStatus.Live, false, true, false, false)]
    [InlineData(HostPoolStatus.Live, false, false, true, false)]
    public void BotAvailable(HostPoolStatus s, bool deployed, bool cooling, bool pending, bool expected)
        => Assert.Equal(expected, ClientBotAvailable(s, deployed, cooling, pending));

    /// <summary>
    /// Under Live, own is selectable only when undeployed and bots is 0 or below (1 refuses, −1
    /// allows). Under Off the bot count is ignored. Unknown always refuses.
    /// </summary>
    [Theory]
    [InlineData(true, 0, HostPoolStatus.Live, true)]
    [InlineData(true, 1, HostPoolStatus.Live, false)]
    [InlineData(true, -1, HostPoolStatus.Live, true)]
    [InlineData(false, 0, HostPoolStatus.Live, false)]
    [InlineData(true, 5, HostPoolStatus.Off, true)]
    [InlineData(false, 0, HostPoolStatus.Off, false)]
    [InlineData(true, 0, HostPoolStatus.Unknown, false)]
    public void Own_Selectable(bool undeployed, int bots, HostPoolStatus s, bool expected)
    {
        Assert.Equal(expected, OwnSelectable(undeployed, bots, s));
        // The two-argument overload must give the same answer as the Live rows.
        if (s == HostPoolStatus.Live) Assert.Equal(expected, OwnSelectable(undeployed, bots));
    }

    /// <summary>
    /// Cycle comes only with cycling off while own and lastFrame are both true; every other row
    /// gives None.
    /// </summary>
    [Theory]
    [InlineData(false, true, true, ToolKeyAction.Cycle)]
    [InlineData(true, true, true, ToolKeyAction.None)]
    [InlineData(false, false, true, ToolKeyAction.None)]
    [InlineData(false, true, false, ToolKeyAction.None)]
    public void ToolKey(bool cyclingOn, bool own, bool lastFrame, ToolKeyAction expected)
        => Assert.Equal(expected, DecideToolKey(cyclingOn, own, lastFrame));

    /// <summary>
    /// Shift+E, unknown status or a time below 0.4 all hold own. From 0.4 on, own is placed, or a
    /// bot's turret instead when a bot is available.
    /// </summary>
    [Theory]
    [InlineData(true, 10f, true, false, TeamSentryPlacement.HoldOwn)]
    [InlineData(false, 10f, false, true, TeamSentryPlacement.HoldOwn)]
    [InlineData(false, 0.39f, false, false, TeamSentryPlacement.HoldOwn)]
    [InlineData(false, 0.4f, false, false, TeamSentryPlacement.PlaceOwn)]
    [InlineData(false, 0.4f, true, false, TeamSentryPlacement.PlaceBotInstead)]
    public void SentryDecide(bool shiftE, float since, bool bot, bool unknown, TeamSentryPlacement expected)
    {
        Assert.Equal(expected, TeamSentryRules.Decide(shiftE, since, bot, unknown));
        // The three-argument overload matches the rows whose unknown flag is false.
        if (!unknown) Assert.Equal(expected, TeamSentryRules.Decide(shiftE, since, bot));
    }

    /// <summary>
    /// Worked texts: the bot count picks "turret" or "turrets", 0 left reads "no bot turrets left",
    /// and the own turret is "your own" for you and "their own" otherwise.
    /// </summary>
    [Theory]
    [InlineData(2, true, 0, false, "A recalled 2 bot turrets and their own - no bot turrets left")]
    [InlineData(0, true, 1, true, "A recalled your own turret - 1 bot turret left")]
    [InlineData(1, false, 2, false, "A recalled 1 bot turret - 2 bot turrets left")]
    public void RecalledText(int bots, bool ownToo, int left, bool you, string expected)
        => Assert.Equal(expected, TeamTurretMessages.Recalled("A", bots, ownToo, left, you));

    /// <summary>
    /// Results other than Taken and Disabled (here Placed) get the cooldown line, with 4.6 shown as
    /// 5 s.
    /// </summary>
    [Theory]
    [InlineData(TurretPlaceResult.Taken, "Someone else got T first")]
    [InlineData(TurretPlaceResult.Disabled, "The host has the team turret pool switched off")]
    [InlineData(TurretPlaceResult.Placed, "T couldn't be placed - out of the pool for 5 s")]
    public void RefusedText(TurretPlaceResult r, string expected)
        => Assert.Equal(expected, TeamTurretMessages.Refused(r, "T", 4.6f));

    /// <summary>
    /// The product is rounded to 4 places before ceiling or floor. So 10 × 1.1 gives 11, not 12,
    /// and 10 × 0.7 gives 7, not 6. 10 × 1.00001 = 10.0001 keeps its fourth place and ceils to 11,
    /// but 10 × 1.000001 rounds back to 10. Results past the int range clamp to MaxValue or
    /// MinValue.
    /// </summary>
    [Theory]
    [InlineData(true, 10, 1.1f, 11)]        // 4-place round before ceil
    [InlineData(false, 10, 0.7f, 7)]        // 4-place round before floor
    [InlineData(true, 3, 0.5f, 2)]
    [InlineData(false, 3, 0.5f, 1)]
    [InlineData(true, 10, 1.00001f, 11)]    // 4th place survives
    [InlineData(true, 10, 1.000001f, 10)]   // 5th place does not
    [InlineData(true, int.MaxValue, 2f, int.MaxValue)]
    [InlineData(false, int.MinValue, 2f, int.MinValue)]
    public void Scale(bool up, int value, float m, int expected)
        => Assert.Equal(expected, up ? BalanceMath.ScaleIntUp(value, m) : BalanceMath.ScaleIntDown(value, m));

    /// <summary>
    /// The multiplier is type times individual: 1.5 × 2 = 3 when both match, 2 with only the
    /// individual, and 1 with neither.
    /// </summary>
    [Theory]
    [InlineData("Rifle", "Rifle Auto", 3f)]
    [InlineData("x", "Rifle Auto", 2f)]
    [InlineData("x", "x", 1f)]
    public void Compose(string type, string individual, float expected)
    {
        var t = new Dictionary<string, float> { ["Rifle"] = 1.5f };
        var i = new Dictionary<string, float> { ["Rifle Auto"] = 2f };
        Assert.Equal(expected, BalanceMath.ComposeWeaponMultiplier(t, type, i, individual));
    }

    /// <summary>
    /// Without even, each result equals base times weight (3×1, 6×2, 9×3). With even, each equals
    /// 6, the bases' mean, times its weight.
    /// </summary>
    [Theory]
    [InlineData(false, 3f, 12f, 27f)]
    [InlineData(true, 6f, 12f, 18f)]
    public void Artifacts(bool even, float muted, float bold, float aggressive)
        => Assert.Equal((muted, bold, aggressive), ArtifactOdds.Rebalance(3f, 6f, 9f, even, 1f, 2f, 3f));

    /// <summary>
    /// Migrates only when the reached step is below the migration's and the current value equals
    /// 0.5 exactly; 0.5000001 is left alone.
    /// </summary>
    [Theory]
    [InlineData(1, 2, 0.5f, true)]
    [InlineData(2, 2, 0.5f, false)]
    [InlineData(1, 2, 0.5000001f, false)]
    public void Migrate(int reached, int migration, float current, bool expected)
        => Assert.Equal(expected, ConfigMigrationRules.ShouldMigrate(reached, migration, current, 0.5f));

    /// <summary>
    /// Empty, blank and CR or LF names are illegal everywhere. Square brackets are refused only in
    /// section names, and '=' only in key names.
    /// </summary>
    [Theory]
    [InlineData("Weapon - Rifle", true, true)]
    [InlineData("", false, false)]
    [InlineData(" ", false, false)]
    [InlineData("a[b", false, true)]
    [InlineData("a]b", false, true)]
    [InlineData("a=b", true, false)]
    [InlineData("a\nb", false, false)]
    [InlineData("a\rb", false, false)]
    public void LegalNames(string s, bool section, bool key)
    {
        Assert.Equal(section, ConfigKeyValidation.IsLegalSectionName(s));
        Assert.Equal(key, ConfigKeyValidation.IsLegalKeyName(s));
    }

    /// <summary>
    /// Id 1 appears three times and id 3 twice. Category "a" differs from "A" only by case.
    /// </summary>
    static readonly (uint, string, string)[] Arch = [(1, "A", "a1"), (2, "B", "b"), (1, "A", "a2"), (3, "a", "c"), (3, "a", "c2"), (1, "A", "a3")];

    /// <summary>
    /// Each duplicate id is reported once. Order() is applied because the result order is not
    /// pinned.
    /// </summary>
    [Fact]
    public void FindsDuplicateIds() => Assert.Equal([1u, 3u], ConfigKeyValidation.FindDuplicateArchetypeIds(Arch).Order());

    /// <summary>
    /// With only "A" known, B's entry (2) and both "a" entries (3, 3) are reported, one per entry,
    /// so category matching is case-sensitive.
    /// </summary>
    [Fact]
    public void FindsUnknownCategories()
        => Assert.Equal([2u, 3u, 3u], ConfigKeyValidation.FindArchetypesWithUnknownCategory(Arch, ["A", "A"]));

    /// <summary>
    /// "X" is reported twice because it appears twice in the input; "B" has an archetype.
    /// </summary>
    [Fact]
    public void FindsEmptyCategories()
        => Assert.Equal(["X", "X"], ConfigKeyValidation.FindCategoriesWithNoArchetypes(["A", "X", "B", "X"], Arch));

    [Fact]
    public void GeneratedSections()
    {
        // Melee sections are "Melee - {archetype} - {attack}". Weapon type names have underscores
        // turned into spaces. Individual sections use the tuple's third field.
        Assert.Equal([("Melee - Bat - Light Attack", "Damage")],
            ConfigKeyValidation.GenerateMeleeConfigKeys(["Bat"], [("F", "Light Attack", "Damage", "")]));
        Assert.Equal([("Weapon Type - Gauss Rifle", "Damage")],
            ConfigKeyValidation.GenerateWeaponTypeConfigKeys(["Gauss_Rifle"], [("F", "Damage", "")]));
        Assert.Equal([("Weapon - Rifle Auto", "Damage")],
            ConfigKeyValidation.GenerateWeaponIndividualConfigKeys([(5u, "Rifle", "Rifle Auto")], [("F", "Damage", "")]));
    }

    [Fact]
    public void TablesConsistent()
    {
        Assert.Empty(ConfigKeyValidation.FindDuplicateArchetypeIds(BalanceTables.WeaponArchetypes));
        Assert.Empty(ConfigKeyValidation.FindArchetypesWithUnknownCategory(BalanceTables.WeaponArchetypes, BalanceTables.WeaponTypeCategories));
        Assert.Empty(ConfigKeyValidation.FindCategoriesWithNoArchetypes(BalanceTables.WeaponTypeCategories, BalanceTables.WeaponArchetypes));
    }

    /// <summary>
    /// Every key generated from the real tables must be legal, and no section/key pair may repeat
    /// across the three generators.
    /// </summary>
    [Fact]
    public void TableKeysLegalAndUnique()
    {
        var keys = ConfigKeyValidation.GenerateMeleeConfigKeys(BalanceTables.MeleeArchetypes, BalanceTables.MeleeStatDefs)
            .Concat(ConfigKeyValidation.GenerateWeaponTypeConfigKeys(BalanceTables.WeaponTypeCategories, BalanceTables.WeaponCoreStatDefs))
            .Concat(ConfigKeyValidation.GenerateWeaponIndividualConfigKeys(BalanceTables.WeaponArchetypes, BalanceTables.WeaponCoreStatDefs))
            .ToList();
        Assert.All(keys, k => Assert.True(ConfigKeyValidation.IsLegalSectionName(k.Section) && ConfigKeyValidation.IsLegalKeyName(k.Key), k.ToString()));
        Assert.Empty(keys.GroupBy(k => k).Where(g => g.Count() > 1).Select(g => g.Key));
    }
}
