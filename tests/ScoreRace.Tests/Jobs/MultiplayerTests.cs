/*
 * Each Example process gets a script of commands separated by semicolons, and Relay.Play runs them
 * side by side, named Alice, Bob or Carol. Each test then matches the output of every process. The
 * scripts wait on text appearing on screen ("until"), so steps in one process line up with the
 * others. Start makes Alice host a lobby, waits for a second player and starts the race.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace ScoreRace.Tests.Jobs;

/// <summary>Online lobbies, races and leaving across processes: the relay and two or three example players on loopback.</summary>
public class MultiplayerTests
{
    // The joiner comes once the host's room is up: a joiner first in the room would be its master client.
    const string Host = "wait 1.5; click Host Game; click Europe; ", Join = "wait 8; join Alice; ",
        Start = Host + "wait 20 until PLAYERS 2; wait 3; click Start Game; wait 40 until Race in progress; ";
    // A fixed stage with one extraction point: five valuables meet its goal and finish the race.
    const string Fixed = "[01 Level]\nRandomLevel = false\n[02 Stage]\nRandomStage = false\nFixedStage = Level - Laboratory\n[03 Seed]\nRandomSeed = false\n",
        Extract = "grab 5; extract; wait 30 until YOUR POSITION; wait 1; screen; ";

    /// <summary>
    /// The initial-upgrades log line carries the seed, so equal lines mean both processes generated
    /// the same stage.
    /// </summary>
    static string Stage(Example run) => Regex.Match(run.Output, @"Initial upgrades verified: .*seed=\d+.*").Value;

    [Fact]
    public void HostPicksRegionAndSecondProcessJoinsPrivateLobbyOf150()
    {
        using var relay = new Relay();
        Example alice = new(), bob = new();
        relay.Play((alice, "Alice", Host + "wait 20 until PLAYERS 2; screen; wait 3"), (bob, "Bob", Join + "wait 20 until PLAYERS 2; screen"));
        // The joiner sees one of 150 places taken by each player.
        Assert.Contains("joined Alice's lobby: 2 of 150", bob.Output);
        foreach (var run in new[] { alice, bob }) Assert.Matches(@"LOBBY\nPLAYERS 2\nAlice\nBob\n", run.Output);
    }

    [Fact]
    public void PlayersBeyondOneRoomGoToALinkedOverflowRoom()
    {
        // Rooms of two send Carol to a second room, yet she must count among the 150 and see
        // herself on the team screen.
        using var relay = new Relay(roomSize: 2);
        Example alice = new(), bob = new(), carol = new();
        relay.Play((alice, "Alice", Host + "wait 30 until Carol; wait 16"), (bob, "Bob", Join + "wait 30 until Carol; wait 16"),
            (carol, "Carol", "wait 14; join Alice; wait 20 until PLAYERS 3; key Tab; wait 20 until YOU: Carol; wait 1; screen"));
        Assert.Matches(@"ASSIGN PLAYERS  3 / 150.*\nYOU: Carol  \[R\]", carol.Output);
        Assert.DoesNotContain("Game full", carol.Output);
    }

    [Fact]
    public void DifferentSetupsAreListedPerPlayerAndBlockTheStart()
    {
        using var relay = new Relay();
        // The setups differ only in one value of another mod's config: 1 for Alice, 2 for Bob.
        Example alice = new Example().Config("[General]\nSpeed = 1\n", "other.mod.cfg"), bob = new Example().Config("[General]\nSpeed = 2\n", "other.mod.cfg");
        relay.Play((alice, "Alice", Host + "wait 20 until Player setup differences; click Start Game; wait 6; screen"), (bob, "Bob", Join + "wait 25"));
        Assert.Matches(@"Player setup differences:\n\d+: other\.mod\.cfg/General/Speed : host=\[.*1\] / peer=\[.*2\]", alice.Output);
        Assert.Contains("other.mod.cfg/General/Speed", bob.Output);
        // The blocked start never reaches Preparing.
        Assert.DoesNotContain("Lobby -> Preparing", alice.Output);
    }

    [Fact]
    public void HostStartsAndBothRaceTheSameStageAndSeeTheSameRankingThenVoteBackToLobby()
    {
        using var relay = new Relay();
        Example alice = new Example().Config(Fixed), bob = new Example().Config(Fixed);
        // Alice extracts and votes to return. Bob dies, waits for the ranking, then waits for the
        // lobby.
        relay.Play((alice, "Alice", Start + "wait 2; " + Extract + "click BACK TO LOBBY; wait 30 until PLAYERS 2; wait 6; screen"),
            (bob, "Bob", Join + "wait 60 until Race in progress; die; wait 60 until YOUR POSITION: 2 / 2; screen; wait 40 until PLAYERS 2; screen"));
        Assert.NotEmpty(Stage(alice));
        Assert.Equal(Stage(alice), Stage(bob));
        foreach (var run in new[] { alice, bob })
        {
            Assert.Contains("Armed -> Countdown", run.Output);
            // Bob's death ranks him second with 0 points, marked eliminated.
            Assert.Matches(@"1\.  Alice    [\d,]+ PTS .*\n.*\n2\.  Bob    0 PTS    ELIMINATED", run.Output);
            Assert.Contains("Returning -> Lobby", run.Output);
        }
        Assert.Matches(@"(?s)YOUR POSITION.*LOBBY\nPLAYERS 2\nAlice\nBob", bob.Output);
    }

    [Fact]
    public void LeavingMidRaceSendsALeaveResultTheOthersSee()
    {
        using var relay = new Relay();
        Example alice = new Example().Config(Fixed), bob = new Example().Config(Fixed), carol = new Example().Config(Fixed);
        // Bob quits to the menu, and Carol's script ends two seconds into the race. Alice then
        // extracts.
        relay.Play((alice, "Alice", Start.Replace("PLAYERS 2", "PLAYERS 3") + "wait 8; " + Extract), (bob, "Bob", Join + "wait 60 until Race in progress; key Escape; click Quit to Menu; wait 3"),
            (carol, "Carol", "wait 10; join Alice; wait 60 until Race in progress; wait 2"));
        // Both players who left are ranked with 0 points and marked stopped.
        foreach (var who in new[] { "Bob", "Carol" }) Assert.Matches(@"\d\.  " + who + "    0 PTS    STOPPED", alice.Output);
        Assert.Contains("Choose what to do next.", alice.Output);
    }
}
