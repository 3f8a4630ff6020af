/*
 * Checks how total experience maps to levels, how combat stats are projected from a level and an
 * ascension rank, and which malformed inputs are refused. The shared Growth fixture and the M3
 * level and ascension tables feed every projection. Experience is applied to an OwnedUnit, and the
 * resulting level is passed into CombatStatProjection.
 */
using System;
using System.Linq;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Progression;
using Xunit;
using static IxlaLix.Tactics.Tests.Fixtures;

namespace IxlaLix.Tactics.Tests;

public class ProgressionTests
{
    /// <summary>
    /// The stat values asserted below fit a straight-line blend from the first block at level 1 to
    /// the second at level 50. For MaxHP at level 25: 100 + (590 - 100) * 24 / 49 = 340.
    /// </summary>
    static readonly CombatStatGrowth Growth = new(Stats(100, 10, 20, 5, 8, 6, 10, 4), Stats(590, 59, 69, 5, 57, 55, 59, 4));

    // ---- Level and ascension growth ----

    [Fact]
    public void ExperienceRaisesLevelAndProjectedStatsGrowWithLevelAndAscension()
    {
        // The unit starts with 0 experience, so it is at level 1. Its ascension rank A3 should
        // survive the experience gain unchanged.
        var unit = new OwnedUnit(new OwnedUnitId("u"), new CharacterDefinitionId("c"), 0, AscensionRank.A3, M3InitialLevelProgression.Create());

        // 57,600 is exactly the threshold for level 25, so the gain lands on that level with no
        // remainder.
        var grown = unit.ApplyExperience(57_600);                 // 100 * (25 - 1)^2
        // ApplyExperience returns a new unit and leaves the original at level 1.
        Assert.Equal((1, 25, AscensionRank.A3), (unit.Level, grown.Level, grown.AscensionRank));

        // Projecting the same level at A0 and at A3 isolates the effect of ascension. The A3
        // values fit a 12 percent rise rounded down: 340 becomes 380 and 44 becomes 49, while 5
        // and 4 stay unchanged.
        var level25 = CombatStatProjection.Project(Growth, grown.Level, AscensionRank.A0, M3InitialAscensionModifiers.Create());
        var ascended = CombatStatProjection.Project(Growth, grown.Level, grown.AscensionRank, M3InitialAscensionModifiers.Create());
        Assert.Equal((340, 34, 44, 5, 4), (level25.MaxHP, level25.MaxMP, level25.PhysicalAttack, level25.MagicAttack, level25.Movement));
        Assert.Equal((380, 38, 49, 5, 4), (ascended.MaxHP, ascended.MaxMP, ascended.PhysicalAttack, ascended.MagicAttack, ascended.Movement));
    }

    /// <summary>
    /// Each pair of cases sits on either side of a threshold. 100 is the threshold for level 2, and
    /// 240,100 = 100 * 49^2 is the threshold for level 50.
    /// </summary>
    [Theory]
    [InlineData(99, 1)]
    [InlineData(100, 2)]
    [InlineData(240_099, 49)]
    [InlineData(240_100, 50)]
    public void M3TableMapsTotalExperienceToLevel(long xp, int level) =>
        Assert.Equal(level, M3InitialLevelProgression.Create().GetLevelForTotalExperience(xp));

    [Fact]
    public void ExperienceIsCappedAtLevelFiftyAndZeroGainKeepsTheUnit()
    {
        // 300,000 is more than the level 50 threshold, so the constructor clamps the unit's total
        // experience to 240,100.
        var unit = new OwnedUnit(new OwnedUnitId("u"), new CharacterDefinitionId("c"), 300_000, AscensionRank.A0, M3InitialLevelProgression.Create());

        Assert.Equal(240_100, unit.TotalExperience);
        // Once a unit is capped, a positive gain returns the same instance instead of a copy, and
        // so does a zero gain. Only a negative gain throws.
        Assert.Same(unit, unit.ApplyExperience(500));
        Assert.Same(unit, unit.ApplyExperience(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => unit.ApplyExperience(-1));
    }

    // ---- Refusals ----

    [Theory]
    [InlineData(0)]
    [InlineData(51)]
    public void ProjectionRefusesLevelsOutsideOneToFifty(int level) =>
        Assert.Throws<ArgumentOutOfRangeException>(() => CombatStatProjection.Project(Growth, level, AscensionRank.A0, M3InitialAscensionModifiers.Create()));

    /// <summary>
    /// The baseline list holds 100 * n^2 for n from 0 to 49, which passes validation. Each fault
    /// breaks one rule: 50 entries, a leading zero, and strictly increasing values.
    /// </summary>
    [Theory]
    [InlineData("count")]
    [InlineData("firstNotZero")]
    [InlineData("notIncreasing")]
    public void LevelTableRejectsMalformedThresholds(string fault)
    {
        var values = Enumerable.Range(0, 50).Select(n => 100L * n * n).ToList();
        if (fault == "count") values.RemoveAt(49);
        if (fault == "firstNotZero") values[0] = 1;
        if (fault == "notIncreasing") values[10] = values[9];
        // ThrowsAny accepts subclasses of ArgumentException, such as ArgumentOutOfRangeException.
        Assert.ThrowsAny<ArgumentException>(() => new LevelProgressionTable(values));
    }

    /// <summary>
    /// Each row breaks one rule for the ascension table. The first has five entries instead of six,
    /// the second does not start at zero, and the third falls from 4 to 3.
    /// </summary>
    [Theory]
    [InlineData(new long[] { 0, 4, 8, 12, 16 })]
    [InlineData(new long[] { 1, 4, 8, 12, 16, 20 })]
    [InlineData(new long[] { 0, 4, 3, 12, 16, 20 })]
    public void AscensionTableRejectsMalformedPercentages(long[] values) =>
        Assert.ThrowsAny<ArgumentException>(() => new AscensionModifierTable(values));
}
