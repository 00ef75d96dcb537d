/*
 * Unit tests for the race core's rules: scoring, ranking, team assignment, shared revives, race
 * options and round plans. Fx builds the shared fixtures: a two-stage catalog, the default item
 * catalog plus fixed drones, options with every random draw off, and round plans whose settings
 * JSON and hash agree. Fault tables hold one mutation per entry, and xUnit rows from Fx.Upto pick
 * an entry by index. Where entry 0 is a no-op, it is the one state that must stay valid; every
 * other entry must be rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZALDEDEX.ScoreRace.Core;

namespace ZALDEDEX.ScoreRace.Tests.Core;

/// <summary>
/// Fixtures shared by every test class in this file.
/// </summary>
static class Fx
{
    /// <summary>
    /// Create rejects any stage name missing from this list.
    /// </summary>
    public static readonly string[] Stages = { "Level A", "Level B" };
    /// <summary>
    /// The item catalog is every name from the default pools, split into single names, followed by
    /// the fixed drones. If any drone is dropped, Create throws.
    /// </summary>
    public static readonly string[] Items = ItemPoolDefaults.Create().SelectMany(RaceOptions.Split).Concat(Supplies.FixedDrones).ToArray();
    /// <summary>
    /// Every random choice is off, so Create always gives level 7, seed 42 and stage "Level A".
    /// </summary>
    public static RaceOptions Options() => new() { RandomLevel = false, FixedLevel = 7, RandomSeed = false, FixedSeed = 42, RandomStage = false, FixedStage = "Level A", RandomItems = false };
    /// <summary>
    /// Yields rows 0 to n-1 for MemberData. Each row indexes a fault table, so n must equal that
    /// table's length.
    /// </summary>
    public static IEnumerable<object[]> Upto(int n) => Enumerable.Range(0, n).Select(i => new object[] { i });
    public static RoundPlan Plan(bool multi = false, params string[] players)
    {
        // With no players given, the roster is "1" alone. The environment goes in hashed, which is
        // why setting it to the raw "env" makes a plan invalid.
        var p = Options().Create(Hash.Text("env"), players.Length == 0 ? ["1"] : players, Stages, Items);
        // Validate checks the settings JSON against its hash, so both are set together.
        p.SettingsJson = "{}"; p.SettingsHash = Hash.Text("{}"); p.Multiplayer = multi; return p;
    }
    /// <summary>
    /// Team numbers follow argument order, starting at 1.
    /// </summary>
    public static TeamDefinition[] Teams(params string[][] m) => m.Select((x, i) => new TeamDefinition { Number = i + 1, Members = x }).ToArray();
    /// <summary>
    /// Gives 64 lower-case hex digits, zero-padded: Hex(1) is 63 zeros followed by 1. Boxes,
    /// groups, kills and manifest digests use this id form.
    /// </summary>
    public static string Hex(int n) => n.ToString("x64");
}

public class RulesTests
{
    [Fact]
    public void CalculateAddsDeliveryTimeSafetyBoxesAndHunts()
    {
        // The total is the parts plus the hunt bonus: 6000 + 1500 + 1500 + 100 + 50 = 9150. The
        // cosmetics part comes from weight 2 against a reference weight of 8.
        var s = Rules.Calculate(1, 300, 15000, 10000, 50, 100, cosmeticWeight: 2, cosmeticReferenceWeight: 8, huntBonus: 50);
        Assert.Equal((6000d, 1500d, 1500d, 100d, 9150d), (s.Money, s.Time, s.Safety, s.Cosmetics, s.Total));
        // A given timePoints replaces the time score computed from seconds, even with 1 delivered
        // against a reference of 1.
        Assert.Equal(2900, Rules.Calculate(1, 300, 0, 1, 0, 100, timePoints: 2900).Time);
        Assert.Equal(1020, Rules.TimeReference(5, 2));
    }

    /// <summary>
    /// Each row makes one input invalid: level 0, negative seconds, zero reference, zero health,
    /// cosmetic weight 5 above its reference of 4, or no extraction points.
    /// </summary>
    [Theory]
    [InlineData(0, 10, 1, 1, 0, 4)] [InlineData(1, -1, 1, 1, 0, 4)] [InlineData(1, 10, 0, 1, 0, 4)]
    [InlineData(1, 10, 1, 0, 0, 4)] [InlineData(1, 10, 1, 1, 5, 4)] [InlineData(1, 10, 1, 1, 0, 0)]
    public void CalculateRejectsBadMeasurements(int level, double seconds, long reference, int health, double weight, int extractions) =>
        Assert.ThrowsAny<ArgumentException>(() => Rules.Calculate(level, seconds, 0, reference, 0, health, weight, 4, extractionPoints: extractions));

    [Fact]
    public void RaceTimeAndRandom()
    {
        // 450 s against a fastest clear of 400 s gives 2900. At 2000 s the race time score is 0,
        // not negative.
        Assert.Equal((2900d, 0d), (Rules.RaceTimePoints(450, 400), Rules.RaceTimePoints(2000, 400)));
        // The upper bound is exclusive, so (3, 6) gives 3 to 5, and the empty range (5, 5) throws.
        Assert.InRange(Rules.RandomInt(3, 6), 3, 5);
        Assert.Throws<ArgumentException>(() => Rules.RandomInt(5, 5));
    }

    [Fact]
    public void ForLevelMapsSetsAndKits()
    {
        // Levels 3, 7, 12, 16 and 17 fall in sets A, C, D, E and F.
        Assert.Equal("A,C,D,E,F", string.Join(",", new[] { 3, 7, 12, 16, 17 }.Select(n => Rules.ForLevel(n).Set)));
        var l = Rules.ForLevel(13);
        // Level 13 gives two carts, three heals, two melee, two control and two ranged.
        Assert.Equal((2, 3, 2, 2, 2), (l.Carts, l.Heals, l.Melee, l.Control, l.Ranged));
        // The loadout's upgrade fields carry the default upgrade row of its level.
        Assert.Equal(Upgrades.ForLevel(13), Upgrades.Values(l));
        // Levels stop at 20.
        Assert.Throws<ArgumentOutOfRangeException>(() => Rules.ForLevel(21));
    }
}

public class ResultTests
{
    /// <summary>
    /// A level 1 result that delivered exactly its reference value of 10000, with health 100.
    /// </summary>
    static Result R(string id, double seconds, long delivered = 10000, string state = "complete") => new()
    { PlayerId = id, Level = 1, Seconds = seconds, Delivered = delivered, ReferenceValue = 10000, MaximumHealth = 100, State = state };

    [Fact]
    public void RecalculateScoresByMode()
    {
        // A solo clear in 300 s earns 1500 time points.
        var solo = R("a", 300); solo.Recalculate();
        Assert.Equal(1500, solo.Points.Time);
        // In a race the time score comes from the fastest clear: 450 s against 400 s gives 2900.
        // The underdog bonus is added to the total as its own part.
        var race = R("a", 450); race.Multiplayer = true; race.FastestClearSeconds = 400; race.UnderdogBonus = 250; race.Recalculate();
        Assert.Equal((2900d, 250, 5000 + 2900 + 2000 + 250d), (race.Points.Time, race.Points.Underdog, race.Points.Total));
        // A timeout earns no time points.
        var late = R("a", 450, state: "timeout"); late.Recalculate();
        Assert.Equal(0, late.Points.Time);
        // Death overrides the state and zeroes the total, underdog bonus included.
        var dead = R("a", 10); dead.Died = true; dead.UnderdogBonus = 250; dead.Recalculate();
        Assert.Equal(("death", 0d), (dead.State, dead.Points.Total));
    }

    [Fact]
    public void CompareRanksScoredThenTotalThenSeconds()
    {
        // "dead" is aborted and "poor" delivered nothing. "slow" and "fast" delivered the same
        // value.
        var rs = new[] { R("dead", 1, state: "aborted"), R("slow", 200, 20000), R("fast", 100, 20000), R("poor", 100, 0) };
        foreach (var r in rs) { r.Multiplayer = true; r.Recalculate(); }
        // Forcing equal totals makes seconds decide between fast and slow.
        rs[1].Points.Total = rs[2].Points.Total;
        Assert.Equal("fast,slow,poor,dead", string.Join(",", rs.OrderBy(r => r, Comparer<Result>.Create(Result.Compare)).Select(r => r.PlayerId)));
        // Two unscored results compare equal, whatever their seconds and whether aborted or dead.
        Assert.Equal(0, Result.Compare(R("x", 1, state: "aborted"), R("y", 9, state: "death")));
    }
}

public class TeamsTests
{
    /// <summary>
    /// The names are listed backwards, and a reversed copy is also assigned, so the result must not
    /// depend on input order.
    /// </summary>
    static readonly string[] Six = { "f", "e", "d", "c", "b", "a" };

    [Fact]
    public void AssignIsSeededOrderFreeAndBalanced()
    {
        // Both calls use the same seed, 7, so the teams must match member for member.
        var a = Teams.Assign(Six, 2, 7); var b = Teams.Assign(Six.Reverse().ToArray(), 2, 7);
        Assert.Equal(a.Select(t => string.Join("", t.Members)), b.Select(t => string.Join("", t.Members)));
        Assert.All(a, t => Assert.Equal(3, t.Members.Length));
        // With a count of 0, six players come back as six teams.
        Assert.Equal(6, Teams.Assign(Six, 0, 1).Length);
        // Pinning a to team 9 with one team requested gives teams 1 and 9, with a in team 9.
        var c = Teams.Assign(Six, 1, 1, new Dictionary<string, int> { ["a"] = 9 });
        Assert.Equal([1, 9], c.Select(t => t.Number));
        Assert.Contains("a", c[1].Members);
        Assert.True(Teams.Valid(a, Six));
    }

    [Fact]
    public void AssignRejectsFullTeamsAndBadRosters()
    {
        // Seven players in one team are refused, whether requested as one team or all pinned to
        // team 3.
        Assert.Throws<ArgumentException>(() => Teams.Assign(Six.Append("g").ToArray(), 1, 1));
        Assert.Throws<ArgumentException>(() => Teams.Assign(Six.Append("g").ToArray(), 0, 1, Six.Append("g").ToDictionary(x => x, _ => 3)));
        // Duplicate player names are refused.
        Assert.Throws<ArgumentException>(() => Teams.Assign(["a", "a"], 0, 1));
    }

    [Theory]
    [InlineData("ab|c", "abc", true)] [InlineData("ab|bc", "abc", false)] [InlineData("a|b", "abc", false)] [InlineData("abcdefg", "abcdefg", false)] [InlineData("a|", "a", false)]
    public void ValidNeedsExactCover(string layout, string players, bool ok) =>
        Assert.Equal(ok, Teams.Valid(Fx.Teams(layout.Split('|').Select(x => x.Select(c => c.ToString()).ToArray()).ToArray()), players.Select(c => c.ToString()).ToArray()));

    [Fact]
    public void SlotsBonusAndWatching()
    {
        // Team 1 has four members and team 9 has two. The members are null strings, because only
        // the counts matter.
        var t = new[] { 1, 9 }.Select(n => new TeamDefinition { Number = n, Members = new string[n == 1 ? 4 : 2] }).ToArray();
        // The smaller team gets the per-member amount for each member it is short: (4 - 2) × 100 =
        // 200. The larger team gets 0.
        Assert.Equal((200, 0), (Teams.Bonus(t, 9, 100), Teams.Bonus(t, 1, 100)));
        // Returns the lowest team number not in use.
        Assert.Equal(2, Teams.FirstEmpty([1, 3]));
        // 3 is the only number from 1 to 24 missing from the list. 0 and 30 lie outside that
        // range.
        Assert.Equal(3, Teams.InitialSlot(new[] { 1, 2, 2, 0, 30 }.Concat(Enumerable.Range(4, 21))));
        // With every number from 1 to 24 present six times, no slot is left, and the call throws.
        Assert.Throws<InvalidOperationException>(() => Teams.InitialSlot(Enumerable.Range(1, 24).SelectMany(n => Enumerable.Repeat(n, 6))));
        // Changing the fourth argument from 1 to 2 makes the call refuse, unless the third
        // argument is true.
        Assert.True(Teams.CanWatch(1, true, false, 1, true) && !Teams.CanWatch(1, true, false, 2, true) && Teams.CanWatch(1, true, true, 2, true));
    }
}

public class TeamLivesTests
{
    [Fact]
    public void RevivesSpendSharedLives()
    {
        var l = new TeamLives { Remaining = 1 };
        // A player who has not died cannot reserve a revive.
        Assert.False(l.Reserve("a"));
        // A second death before any revive is not counted again.
        l.Die("a"); l.Die("a");
        Assert.Equal(1, l.Deaths["a"]);
        // The reservation is granted once, and a second reserve fails while it stands. Confirm
        // completes it and leaves Truck empty.
        Assert.True(l.Reserve("a", true) && !l.Reserve("a") && l.Allowed("a") && l.Confirm("a"));
        Assert.Empty(l.Truck);
        // The revived player dies again: two deaths, the single life spent, and no further reserve
        // possible.
        l.Die("a");
        Assert.Equal((2, 0, false), (l.Deaths["a"], l.Remaining, l.Reserve("a")));
    }

    [Fact]
    public void WipeNeedsEveryConnectedMemberDeadWithoutRevive()
    {
        // a is dead with a reserved revive, and b is dead.
        var l = new TeamLives { Remaining = 1 }; l.Die("a"); l.Reserve("a"); l.Die("b");
        // It is not a wipe while a connected dead member still has a pending revive.
        Assert.False(l.CheckWipe(["a", "b"]));
        // Only the listed connected members count, and b alone is dead with no revive.
        Assert.True(l.CheckWipe(["b"]));
        // Once reported, the wipe holds for the full roster too, and a's reservation is no longer
        // allowed.
        Assert.True(l.CheckWipe(["a", "b"]));
        Assert.False(l.Allowed("a"));
        // An empty roster counts as wiped.
        Assert.True(new TeamLives().CheckWipe([]));
    }

    /// <summary>
    /// Each entry after the no-op breaks one rule of the baseline state: an unknown dead player x,
    /// a changed life count, b pending without being dead, a neither dead nor pending, or a revive
    /// count of 2 for b.
    /// </summary>
    static readonly Action<TeamLives>[] LifeFaults =
    {
        _ => { },
        l => { l.Dead.Add("x"); l.Deaths["x"] = 1; },
        l => l.Remaining = 3,
        l => { l.Dead.Remove("b"); l.Pending["b"] = 1; },
        l => { l.Dead.Remove("a"); l.Pending.Clear(); },
        l => l.Revived["b"] = 2,
    };
    [Theory, MemberData(nameof(Fx.Upto), 6, MemberType = typeof(Fx))]
    public void ValidChecksRoomState(int fault)
    {
        // Baseline: one life, a dead and reserved with the true flag, b dead.
        var l = new TeamLives { Remaining = 1 }; l.Die("a"); l.Reserve("a", true); l.Die("b");
        LifeFaults[fault](l);
        // Only the untouched state passes, checked against roster a, b and the limit 3.
        Assert.Equal(fault == 0, l.Valid(["a", "b"], 3));
    }
}

public class RaceOptionsTests
{
    /// <summary>
    /// Each entry breaks one rule Validate enforces: a reversed level range, an upgrade row of nine
    /// values instead of ten, a value above 50, a kit row, an item name added to pool 1, or a pool
    /// of blanks only.
    /// </summary>
    static readonly Action<RaceOptions>[] OptionFaults =
    {
        o => { o.MinLevel = 5; o.MaxLevel = 4; },
        o => o.Upgrades[3] = new int[9],
        o => o.Upgrades[3][0] = 51,
        o => o.Kits[0] = [10, 10, 5, 0, 0],
        o => o.ItemPools[1] += "|Item Power Crystal",
        o => o.ItemPools[0] = " | ",
    };
    [Theory, MemberData(nameof(Fx.Upto), 6, MemberType = typeof(Fx))]
    public void ValidateRejects(int fault)
    {
        var o = new RaceOptions();
        // Default options must pass first, so the throw comes from the fault alone.
        o.Validate();
        OptionFaults[fault](o);
        Assert.Throws<ArgumentException>(o.Validate);
    }

    [Fact]
    public void CreateDrawsAValidPlan()
    {
        // Level 7 falls in set C, so Upgrades[6] (level - 1) and Kits[2], the row for set C,
        // apply.
        var o = Fx.Options(); o.Upgrades[6] = Enumerable.Range(1, 10).ToArray(); o.Kits[2] = [1, 2, 3, 0, 1];
        o.ItemPools[2] = "Item Melee Sword|Item Melee Frying Pan";
        var p = o.Create(Hash.Text("env"), ["1"], Fx.Stages, Fx.Items);
        Assert.Equal((7, 42, "Level A", "C"), (p.Level, p.Seed, p.LevelName, p.Loadout.Set));
        Assert.Equal(o.Upgrades[6], Upgrades.Values(p.Loadout));
        // Kit 1,2,3,0,1 becomes one medium cart, two medium health packs, melee items from pool 2,
        // no control item and one shotgun, followed by the fixed drones. The kit asks for three
        // melee, but the plan holds the two names pool 2 lists.
        Assert.Equal(new[] { "Item Cart Medium", "Item Health Pack Medium", "Item Health Pack Medium", "Item Melee Sword", "Item Melee Frying Pan", "Item Gun Shotgun" }.Concat(Supplies.FixedDrones), p.Items);
        Assert.Equal(2, p.Loadout.Melee);
        // Settings JSON and hash are set together so Validate can pass.
        p.SettingsJson = "x"; p.SettingsHash = Hash.Text("x");
        Assert.True(p.Validate("1", "1"));
        // Seed and items are now random, with an upgrade variation of 3. The drawn seed must not
        // be 1, the value of the last argument.
        o.RandomItems = true; o.RandomSeed = true; o.UpgradeVariation = 3;
        var r = o.Create(Hash.Text("env"), ["1"], Fx.Stages, Fx.Items, 1);
        Assert.NotEqual(1, r.Seed);
        // Each drawn upgrade stays within 3 of the configured row.
        Assert.All(Upgrades.Values(r.Loadout).Zip(o.Upgrades[6]), x => Assert.InRange(x.First - x.Second, -3, 3));
    }

    [Fact]
    public void CreateRejectsUnknownCatalogNames()
    {
        // Applies one change to the fixed options and expects Create to throw, using the given
        // catalog or the full one.
        void Fails(Action<RaceOptions> f, string[] items = null) { var o = Fx.Options(); f(o); Assert.Throws<ArgumentException>(() => o.Create(Hash.Text("env"), ["1"], Fx.Stages, items ?? Fx.Items)); }
        Fails(o => { o.RandomStage = true; o.StagePool = "Level C"; });
        Fails(o => o.FixedStage = "Level C");
        Fails(o => o.ItemPools[2] = "Item Melee Spoon");
        // Dropping the catalog's last entry, a fixed drone, also fails.
        Fails(_ => { }, Fx.Items[..^1]);
    }
}

public class RoundPlanTests
{
    [Fact]
    public void RealPlansValidate()
    {
        Assert.True(Fx.Plan().Validate("1", "1"));
        var m = Fx.Plan(true, "1", "2", "3", "4");
        // Player 4 only watches, and the others form a team of two and a team of one.
        m.Spectators = ["4"]; m.Teams = Fx.Teams(["1", "2"], ["3"]); m.SharedRevives = 3; m.UnderdogPerMember = 250;
        Assert.True(m.Validate("4", "2"));
        // A late joiner's stage snapshot with value 1, health 100 and a hex hash is accepted with
        // the last argument 10.
        Assert.True(LateJoin.ValidSnapshot(m, new StageReady { Value = 1, Health = 100, Hash = Fx.Hex(1) }, 10));
    }

    /// <summary>
    /// Each entry after the no-op changes one field, so the plan no longer agrees with itself, its
    /// settings hash, its roster or its catalog.
    /// </summary>
    static readonly Action<RoundPlan>[] PlanFaults =
    {
        _ => { },
        p => p.Id = p.Id.ToUpperInvariant(),
        p => p.Players = ["1", "2", "2"],
        p => p.Players = ["1", "2", "x"],
        p => p.Players = ["2", "3"],
        p => p.Multiplayer = false,
        p => p.Level = 8,
        p => p.Seed = 0,
        p => p.SettingsJson = "{ }",
        p => p.Items = p.Items.Where(x => x != Supplies.FixedDrones[1]).ToArray(),
        p => { p.Items[3] = p.Items[4] = "Item Melee Sword"; p.Loadout.Melee = 2; p.Loadout.Control = 0; },
        p => p.Spectators = ["9"],
        p => p.Teams = Fx.Teams(["1", "2"]),
        p => p.SharedRevives = 100,
        p => p.Loadout.TumbleClimb = 54,
        p => p.Environment = "env",
        p => { p.Items = p.Items.Append("Item Power Crystal").ToArray(); p.Loadout.Carts++; },
    };
    [Theory, MemberData(nameof(Fx.Upto), 17, MemberType = typeof(Fx))]
    public void ValidateRejectsInconsistentPlans(int fault)
    {
        var p = Fx.Plan(true, "1", "2", "3");
        PlanFaults[fault](p);
        // Only the untouched plan validates.
        Assert.Equal(fault == 0, p.Validate("1", "3"));
    }

    [Fact]
    public void RecordKeyFollowsTeamShapeNotNumbers()
    {
        var a = Fx.Plan(true, "1", "2", "3"); a.Teams = Fx.Teams(["1", "2"], ["3"]);
        // Same members as plan a, but with the teams listed in the other order, members reversed
        // and the first team renumbered to 7.
        var b = Fx.Plan(true, "1", "2", "3"); b.Teams = Fx.Teams(["3"], ["2", "1"]); b.Teams[0].Number = 7;
        // The key depends on team shape only, not on numbers or order.
        Assert.Equal(a.RecordKey, b.RecordKey);
        b.Teams = Fx.Teams(["1", "2", "3"]);
        Assert.NotEqual(a.RecordKey, b.RecordKey);
        // A single team holding everyone times as one team and does not use the race clock.
        Assert.True(b.SingleTeamTime && !b.UsesRaceClock);
    }
}

public class UpgradesTests
{
    [Fact]
    public void DefaultsGrowWithLevelWithinRange()
    {
        // One default upgrade row for each level from 1 to 20.
        var rows = Enumerable.Range(1, 20).Select(Upgrades.ForLevel).ToArray();
        Assert.All(rows, r => Assert.Equal(10, r.Length));
        // Each value is at least the previous level's value and at most 50.
        Assert.All(rows.Zip(rows.Skip(1)), x => Assert.All(x.First.Zip(x.Second), v => Assert.InRange(v.Second, v.First, 50)));
        // Level 20's row sums higher than level 1's.
        Assert.True(rows[0].Sum() < rows[19].Sum());
        Assert.Throws<ArgumentOutOfRangeException>(() => Upgrades.ForLevel(0));
    }

    [Fact]
    public void ApplyValuesAndMigrateKeepFieldOrder()
    {
        // Apply writes the array in field order: index 0 is Health, 5 CrouchRest, 6 ExtraJump and
        // 9 TumbleClimb.
        var l = new Loadout(); Upgrades.Apply(l, Enumerable.Range(1, 10).ToArray());
        Assert.Equal((1, 6, 7, 10), (l.Health, l.CrouchRest, l.ExtraJump, l.TumbleClimb));
        Assert.Equal(Enumerable.Range(1, 10), Upgrades.Values(l));
        // Apply needs all ten values.
        Assert.Throws<ArgumentException>(() => Upgrades.Apply(l, new int[5]));
        // Migrate keeps an old five-value row and fills the last five values from that level's
        // defaults.
        Assert.Equal(new[] { 9, 8, 7, 6, 5 }.Concat(Upgrades.ForLevel(20).Skip(5)), Upgrades.Migrate(20, new[] { 9, 8, 7, 6, 5 }));
    }
}
