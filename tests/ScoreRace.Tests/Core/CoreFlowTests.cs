/*
 * These xUnit tests pin the rules of the score-race core. They cover how the result screen chooses
 * its next step and waits for players, which round reports are accepted and how they are scored,
 * lobby room and role limits, voice routing for dead players, and host election from ping rows.
 * Each test builds plain inputs, often through the Fx helpers, calls static helpers or small state
 * objects from ZALDEDEX.ScoreRace.Core, and checks their return values. Tests share nothing except
 * the read-only tables ReportFaults and Members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZALDEDEX.ScoreRace.Core;

namespace ZALDEDEX.ScoreRace.Tests.Core;

public class ResultFlowTests
{
    /// <summary>
    /// Each row is (action, multiplayer, host, expected). Rematch is allowed in single player, but
    /// in multiplayer only for the host. Lobby needs both multiplayer and host. MainMenu is open to
    /// a multiplayer guest. None is refused even for a host.
    /// </summary>
    [Theory]
    [InlineData(ResultAction.MainMenu, true, false, true)] [InlineData(ResultAction.Rematch, false, false, true)]
    [InlineData(ResultAction.Rematch, true, false, false)] [InlineData(ResultAction.Rematch, true, true, true)]
    [InlineData(ResultAction.Lobby, false, true, false)] [InlineData(ResultAction.Lobby, true, true, true)] [InlineData(ResultAction.None, false, true, false)]
    public void NavigationAllows(ResultAction action, bool multiplayer, bool host, bool ok) => Assert.Equal(ok, ResultNavigation.Allowed(action, multiplayer, host));

    /// <summary>
    /// The Select arguments follow the Allowed order: action, multiplayer, host.
    /// </summary>
    [Fact]
    public void NavigationResolvesWhenFinishedAndHostWaitsForAll()
    {
        var n = new ResultNavigation();
        Assert.True(n.Select(ResultAction.Lobby, true, true));
        // When a guest's attempt is refused, the Lobby choice already made by the host stays as
        // the selection.
        Assert.False(n.Select(ResultAction.Lobby, true, false));
        Assert.Equal(ResultAction.Lobby, n.Selection);
        // In these calls, Resolve gives back the selection only when all four flags are true.
        // Turning off the second flag, or later the fourth, gives None.
        Assert.Equal(ResultAction.None, n.Resolve(true, false, true, true));
        Assert.Equal(ResultAction.Lobby, n.Resolve(true, true, true, true));
        Assert.Equal(ResultAction.None, n.Resolve(true, true, true, false));
    }

    [Fact]
    public void BarrierAndWaitCountMatchingRoundsOnly()
    {
        var b = new ResultBarrier("r", ["h", "a"], "h", ResultAction.Rematch);
        // The || chain passes only if every call returns false, so all three are evaluated. An
        // acknowledgement for the old round id, or one from "x" (not in the member list), does not
        // count toward readiness.
        Assert.False(b.Acknowledge("a", "old") || b.Acknowledge("x", "r") || b.Ready);
        // Only "a" has to acknowledge round "r". The host "h", passed as the third argument, needs
        // no acknowledgement.
        Assert.True(b.Acknowledge("a", "r") && b.Ready);
        var w = new ResultWait("r", ["a", "b", "c"]);
        Assert.False(w.Presented("a", "old", 1) || w.Presented("x", "r", 1));
        w.Presented("a", "r", 100); w.Presented("b", "r", 108); w.Presented("b", "r", 120);
        // "c" has not presented round "r" yet, so the time remaining is unbounded.
        Assert.Equal(double.PositiveInfinity, w.Remaining(110));
        w.Withdraw("c");
        // Once "c" is withdrawn, the wait ends at 123 for these presentations at 100, 108 and 120.
        // At 110 that leaves 13, and Ready changes between 122.9 and 123.
        Assert.Equal(13, w.Remaining(110));
        Assert.True(w.Ready(123) && !w.Ready(122.9));
        // A wait with no members is never ready, even long after it starts.
        Assert.False(new ResultWait("r", []).Ready(1000));
    }

    /// <summary>
    /// The default 125.4 seconds is 2 minutes 5.4 seconds, which the row text shows as 02:05.4.
    /// </summary>
    static Result R(string id, double total, int team = 0, double seconds = 125.4) =>
        new() { PlayerId = id, PlayerName = id, TeamNumber = team, State = "complete", Seconds = seconds, Points = new Score { Total = total } };

    [Fact]
    public void PagesKeepTeamBestAndClamp()
    {
        var p = new ResultPages();
        // Twelve results go in: "a" (100) and "b" (200) on team 1, plus ten solo players s0..s9
        // whose totals are 0..9.
        p.Refresh(new[] { R("a", 100, 1), R("b", 200, 1) }.Concat(Enumerable.Range(0, 10).Select(i => R("s" + i, i))));
        // Team 1 keeps only its best result, "b", which ranks first. "a" has no rank (0), which
        // leaves 11 rows. Five rows per page give 5, 5 and 1, so there are 3 pages.
        Assert.Equal((3, 1, 0, 11), (p.PageCount, p.RankOf("b"), p.RankOf("a"), p.Count));
        // Moving 5 pages forward from page 0 stops at the last page. That page holds only s0, the
        // lowest total.
        p.Move(5);
        Assert.Equal("PAGE 3 / 3", p.Label);
        Assert.Equal("s0", p.Visible.Single().PlayerId);
        // Refreshing with fewer rows resets the page to the first one.
        p.Refresh([R("a-very-long-player-name-here", 1234)]);
        Assert.Equal(0, p.Page);
        // The row text is the rank, the name cut to 20 characters plus "...", the total with digit
        // grouping and PTS, then the time.
        Assert.StartsWith("1.  a-very-long-player-n...    1,234 PTS    02:05.4", p.Text);
    }

    /// <summary>
    /// Builds a plan for players "1", "2" and "3", and a complete report from "2" that matches the
    /// plan's round id, record key, level, reference value of 10000 and maximum health of 100.
    /// These values agree with the initial stage state.
    /// </summary>
    static (RoundPlan, StageReady, Result) Report()
    {
        var plan = Fx.Plan(true, "1", "2", "3");
        var initial = new StageReady { Value = 10000, Health = 100, Hash = Fx.Hex(1) };
        return (plan, initial, new Result { RoundId = plan.Id, PlayerId = "2", PlayerName = "B", Key = plan.RecordKey, Level = plan.Level, ReferenceValue = 10000, MaximumHealth = 100, Seconds = 100, Delivered = 10000, State = "complete" });
    }

    /// <summary>
    /// Entry 0 leaves the report unchanged. Entries 1–6 each change one field of the result or the
    /// plan so it no longer fits. The last entry rebuilds the plan into teams, adjusts team number,
    /// team size, health, state and key (reading p.RecordKey after Teams is set), and is still
    /// expected to be rejected.
    /// </summary>
    static readonly Action<RoundPlan, Result>[] ReportFaults =
    {
        (_, _) => { },
        (_, r) => r.PlayerId = "1",
        (_, r) => r.Key = "x",
        (_, r) => r.MaximumHealth = 200,
        (_, r) => r.State = "won",
        (_, r) => r.TeamNumber = 1,
        (p, _) => p.Spectators = ["2"],
        (p, r) => { p.Teams = Fx.Teams(["1", "2", "3"]); r.TeamNumber = 1; r.TeamSize = 3; r.MaximumHealth = 300; r.State = "timeout"; r.Key = p.RecordKey; },
    };
    /// <summary>
    /// The theory indexes ReportFaults directly, so Fx.Upto(8) must supply only the indices 0–7.
    /// </summary>
    [Theory, MemberData(nameof(Fx.Upto), 8, MemberType = typeof(Fx))]
    public void ReportsAcceptOnlyConsistentResults(int fault)
    {
        var (plan, initial, r) = Report(); var results = new Dictionary<string, Result>();
        ReportFaults[fault](plan, r);
        Assert.Equal(fault == 0, ResultReports.Accept(r.PlayerId, "1", r, plan, initial, results));
        // Accepting a report also scores it: the stored result for "2" must have a positive total.
        Assert.Equal(fault == 0, results.TryGetValue("2", out var kept) && kept.Points.Total > 0);
    }

    [Fact]
    public void ReportsKeepTheFirstAndMarkDeaths()
    {
        // The first report for "2" ends in death, and it is accepted.
        var (plan, initial, r) = Report(); var results = new Dictionary<string, Result>(); r.State = "death";
        Assert.True(ResultReports.Accept("2", "1", r, plan, initial, results));
        r = new Result { RoundId = plan.Id, PlayerId = "2", PlayerName = "", Key = r.Key, Level = 7, ReferenceValue = 10000, MaximumHealth = 100, State = "complete" };
        // A second report from "2" still returns true. The stored entry still shows the death, so
        // the later complete report does not replace it.
        Assert.True(ResultReports.Accept("2", "1", r, plan, initial, results) && results["2"].Died);
    }

    [Fact]
    public void MatchScoringTimesOutAfterFastestClear()
    {
        // C builds a complete result with minimal valid fields and the given time. The aborted
        // result at 1 second does not count as a clear.
        Result C(double s) => new() { State = "complete", Seconds = s, Level = 1, ReferenceValue = 1, MaximumHealth = 1 };
        var rs = new[] { C(600), C(2100), new Result { State = "aborted", Seconds = 1 } };
        // For clears at 600 and 2100 seconds, the deadline is 2100. When the first argument is
        // false, there is no deadline.
        Assert.Equal(2100, MatchScoring.Deadline(true, rs));
        Assert.Null(MatchScoring.Deadline(false, rs));
        Assert.True(MatchScoring.Expired(true, rs, 2100) && !MatchScoring.Expired(true, rs, 2099.9));
        // With singleTeamTime, the 2100 clear keeps the state complete.
        MatchScoring.Apply(true, rs, singleTeamTime: true);
        Assert.Equal("complete", rs[1].State);
        MatchScoring.Apply(true, rs);
        // Without singleTeamTime, the 2100 result becomes a timeout with 0 time points, while the
        // 600 clear earns 3000 time points.
        Assert.Equal(("timeout", 3000d, 0d), (rs[1].State, rs[0].Points.Time, rs[1].Points.Time));
    }
}

public class LobbyTests
{
    [Fact]
    public void RoomsHold150AndCompetitorsCap144()
    {
        // The capacities of all rooms add up to 150. Overflow room names end in
        // -ScoreRace-overflow- and the index, and index 7 is the last one allowed.
        Assert.Equal(150, Enumerable.Range(0, LobbyRooms.Count).Sum(i => LobbyRooms.Capacity(i)));
        Assert.Equal("L-ScoreRace-overflow-7", LobbyRooms.Name("L", 7));
        Assert.Throws<ArgumentOutOfRangeException>(() => LobbyRooms.Name("L", 8));
        var members = Enumerable.Range(0, 145).Select(i => i.ToString()).ToArray();
        // With 145 members, even the host ("0" as both sender and host) is refused when assigning
        // itself to slot 0.
        Assert.False(LobbyRoles.CanAssign("0", "0", members, ["0"], new Dictionary<string, int>(), "0", 0));
    }

    /// <summary>
    /// "h" is passed as the host and "s" as the only entry of the fourth argument. "g" has no entry
    /// in choices.
    /// </summary>
    static readonly string[] Members = "h a b c d e f g s".Split(' ');

    /// <summary>
    /// Each row is (sender, player, slot, expected). A member may set their own slot, but not
    /// another member's, while the host may. Slot 25 is refused and -1 is accepted. "g" may take
    /// slot 0 but not slot 2. "z" is not in the room, so it is refused.
    /// </summary>
    [Theory]
    [InlineData("a", "a", 2, true)] [InlineData("a", "b", 1, false)] [InlineData("h", "b", 1, true)] [InlineData("a", "a", 25, false)]
    [InlineData("a", "a", -1, true)] [InlineData("g", "g", 2, false)] [InlineData("g", "g", 0, true)] [InlineData("z", "z", 1, false)]
    public void RolesAssign(string sender, string player, int slot, bool ok)
    {
        // Players a–f and s all start with choice 2.
        var choices = "abcdef".ToDictionary(c => c.ToString(), _ => 2); choices["s"] = 2;
        Assert.Equal(ok, LobbyRoles.CanAssign(sender, "h", Members, ["s"], choices, player, slot));
    }

    [Fact]
    public void DragStartsAtSixUnitsAndPagesShowSelfFirst()
    {
        var d = new MemberDrag();
        // A move to (3, 5) is about 5.83 units from the press point, below the threshold of 6, so
        // Release reports no drag.
        d.Press("a", 0, 0); d.Move(3, 5);
        Assert.False(d.Release());
        // The move to (3.6, 4.8) is exactly 6 units away, since 3.6² + 4.8² = 36, so a drag
        // starts. Moving back to (0, 0) afterwards does not cancel it.
        d.Press("a", 0, 0); d.Move(3.6f, 4.8f); d.Move(0, 0);
        Assert.True(d.Release());
        Assert.Equal("a", d.Selected);
        // The list holds p0..p9, then "me", then a repeat of p1.
        var m = Enumerable.Range(0, 10).Select(i => "p" + i).Append("me").Append("p1").ToArray();
        // With self present, the clamped page 100 shows "me" first, then the last four other
        // names, p6–p9.
        Assert.Equal(["me", "p6", "p7", "p8", "p9"], MemberList.Page(m, "me", 100, 5));
        // "you" is not in the list, so no name is put first. Page -3 stops at the first page,
        // which holds two names.
        Assert.Equal(["p0", "p1"], MemberList.Page(m, "you", -3, 2));
        Assert.Throws<ArgumentOutOfRangeException>(() => MemberList.Page(m, "me", 0, 0));
    }

    [Fact]
    public void LateJoinersAndAudience()
    {
        var plan = Fx.Plan(true, "1", "2");
        string[] room = { "1", "2", "3" };
        // "3" (in the room but not in the plan) may join late. "2" may join only when it appears
        // in the last argument.
        Assert.True(LateJoin.Eligible("3", plan, room, []) && LateJoin.Eligible("2", plan, room, ["2"]));
        // No one may join late under Fx.Plan() with no arguments.
        Assert.False(LateJoin.Eligible("2", plan, room, []) || LateJoin.Eligible("3", Fx.Plan(), room, []));
        Assert.True(LateJoin.ValidAudience(["3"], room));
        // The audience must be non-null, without repeats, and made only of room members.
        Assert.False(LateJoin.ValidAudience(["3", "3"], room) || LateJoin.ValidAudience(["4"], room) || LateJoin.ValidAudience(null, room));
        // "4" is not in the room, so it is dropped. "1" comes from the plan even though it is not
        // in the list passed in.
        Assert.Equal(["1", "2", "3"], LateJoin.Participants(plan, ["2", "3", "4"], room));
        var stage = new StageReady { Value = 1, Health = 100, Hash = Fx.Hex(1) };
        // A snapshot at 604801 is rejected, as is any snapshot for Fx.Plan().
        Assert.False(LateJoin.ValidSnapshot(plan, stage, 604801) || LateJoin.ValidSnapshot(Fx.Plan(), stage, 1));
    }
}

public class VoiceAndHostTests
{
    /// <summary>
    /// Each row is (team, dead, wiped, channel) for players a and b, then the expected result. A
    /// dead player cannot talk to a living one. Dead players on different teams can talk only when
    /// both are wiped and use channel 0. Channel 1, team -1, or mismatched channels block them.
    /// </summary>
    [Theory]
    [InlineData(0, true, false, 0, 0, true, false, 0, true)]
    [InlineData(0, true, false, 0, 0, false, false, 0, false)]
    [InlineData(1, true, false, 0, 1, true, false, 0, true)]
    [InlineData(1, true, false, 0, 2, true, false, 0, false)]
    [InlineData(1, true, true, 0, 2, true, true, 0, true)]
    [InlineData(1, true, true, 1, 2, true, true, 1, false)]
    [InlineData(1, true, true, 1, -1, true, true, 1, false)]
    [InlineData(1, true, true, 0, 1, true, true, 1, false)]
    public void DeadTalkByChannel(int aTeam, bool aDead, bool aWiped, int aChannel, int bTeam, bool bDead, bool bWiped, int bChannel, bool ok) =>
        Assert.Equal(ok, VoiceAudience.CanTalk(aTeam, aDead, aWiped, (DeadVoiceChannel)aChannel, bTeam, bDead, bWiped, (DeadVoiceChannel)bChannel));

    [Fact]
    public void EffectiveChannelFallsBackLikeWatching()
    {
        // Team 2 not yet wiped turns a requested Global into Team. Team 0 always gives Global.
        Assert.Equal(DeadVoiceChannel.Team, VoiceAudience.Effective(2, false, DeadVoiceChannel.Global));
        Assert.Equal(DeadVoiceChannel.Global, VoiceAudience.Effective(0, false, DeadVoiceChannel.Team));
        Assert.Equal(DeadVoiceChannel.Team, VoiceAudience.Effective(2, true, DeadVoiceChannel.Team));
        // The undefined channel 7 falls back to Global, and channel 2 is not valid.
        Assert.Equal(DeadVoiceChannel.Global, VoiceAudience.Effective(2, true, (DeadVoiceChannel)7));
        Assert.False(VoiceAudience.Valid((DeadVoiceChannel)2));
        // Teams.CanTalk refuses dead players on different teams when neither team is wiped.
        Assert.False(Teams.CanTalk(1, true, false, 2, true, false));
    }

    /// <summary>
    /// Every peer in the row is given a sample count of 3.
    /// </summary>
    static PingRow Row(double at, params (string id, double ms)[] s) => new()
    { At = at, Milliseconds = s.ToDictionary(x => x.id, x => x.ms), Samples = s.ToDictionary(x => x.id, _ => 3) };

    [Fact]
    public void ElectionNeedsFreshFullRowsAndPicksLowestMean()
    {
        string[] team = { "a", "b", "c" };
        var rows = new Dictionary<string, PingRow>
        {
            ["a"] = Row(100, ("b", 50), ("c", 150)), ["b"] = Row(99, ("a", 50), ("c", 60)), ["c"] = Row(98, ("a", 150), ("b", 60)),
        };
        // The oldest row is at 98. At 101 it is exactly 3 old and passes the limit of 3. At 101.5
        // it is 3.5 old and fails.
        Assert.True(HostElection.Ready(team, rows, 101, 3) && !HostElection.Ready(team, rows, 101.5, 3));
        // The mean pings are a (50+150)/2 = 100, b (50+60)/2 = 55 and c (150+60)/2 = 105, so "b"
        // has the lowest.
        Assert.Equal("b", HostElection.Choose(team, rows, 101, 15, "a"));
        rows["b"].Milliseconds.Remove("c");
        // Once b's measurement for "c" is removed, b's row is incomplete, and the team is no
        // longer ready.
        Assert.False(HostElection.Ready(team, rows, 101, 3));
        Assert.Equal("a", HostElection.Choose(team, rows, 101, 15, "c"));
        rows.Clear();
        // With no rows, Choose returns the fallback "c" because it is a team member. The
        // non-member "z" gives "a".
        Assert.Equal(("c", "a"), (HostElection.Choose(team, rows, 0, 15, "c"), HostElection.Choose(team, rows, 0, 15, "z")));
        // A one-member team is ready with a row that has no peers.
        Assert.True(HostElection.Ready(["a"], new Dictionary<string, PingRow> { ["a"] = Row(0) }, 0, 3));
    }

    [Fact]
    public void PingSamplesAverageRecentMeasurements()
    {
        var s = new TeamPingSamples();
        // "a" gets pings of 10 to 120 ms, recorded at times 1 to 12.
        for (int i = 1; i <= 12; i++) s.Record("a", i * 10, i);
        s.Record("b", 40, 0); s.Record("c", double.NaN, 12);
        var row = s.Snapshot(31, 500);
        // Only the ten most recent pings of "a", 30 to 120, are averaged, giving (30+120)/2 = 75.
        // At is taken from the second argument.
        Assert.Equal((500d, 75d, 10), (row.At, row.Milliseconds["a"], row.Samples["a"]));
        // Neither "b" (recorded at time 0) nor "c" (with a NaN ping) appears in the row.
        Assert.False(row.Milliseconds.ContainsKey("b") || row.Milliseconds.ContainsKey("c"));
    }
}
