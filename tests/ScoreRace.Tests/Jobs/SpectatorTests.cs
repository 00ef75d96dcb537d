/*
 * Runs scripted players in separate processes through a loopback relay and checks what spectators
 * see and hear from each captured Output. Alice's Host script waits until Carol has joined and one
 * spectator is listed before starting the game, so Carol's Observer script must finish its drag
 * first. Every script then waits for the race to be in progress.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ScoreRace.Tests.Jobs;

/// <summary>Spectators, the live view and dead players' voice across processes: Alice hosts and races, others join through the loopback relay.</summary>
public class SpectatorTests
{
    const string Level1 = "[01 Level]\nRandomLevel = false\n", Race = "wait 60 until Race in progress; ";
    /// <summary>
    /// The start depends on Carol's drag in Observer, because the host waits for the spectator
    /// count to reach 1.
    /// </summary>
    const string Host = "wait 1.5; click Host Game; click Europe; wait 30 until Carol; key Tab; wait 20 until SPECTATORS 1; click CLOSE; wait 2; click Start Game; " + Race;
    // Carol joins and takes the observer role in the team overlay.
    const string Observer = "wait 14; join Alice; wait 20 until PLAYERS; wait 2; key Tab; wait 1; drag YOU: Carol  [R] to SPECTATORS  0; wait 2; screen; click CLOSE; " + Race;
    const string Bob = "wait 8; join Alice; " + Race;

    /// <summary>
    /// All players load the same fixed level, and a mic tone is set only when a test passes one,
    /// such as "440".
    /// </summary>
    static Example Player(string mic = null) => new Example { Mic = mic }.Config(Level1);

    [Fact]
    public void ObserverRoleInLobbyAndLateJoinerGetsSnapshotThenResultsHistory()
    {
        using var relay = new Relay();
        Example alice = Player(), bob = Player(), carol = Player(), dave = Player();
        // Dave joins after 55 seconds, once the race is running, and Bob dies, so Dave's F1
        // results list Bob as eliminated.
        relay.Play((alice, "Alice", Host + "wait 40"), (bob, "Bob", Bob + "wait 2; die; wait 35"), (carol, "Carol", Observer + "wait 3; screen; wait 30"),
            (dave, "Dave", "wait 55; join Alice; wait 30 until Joined as a spectator; wait 3; key F1; wait 2; screen"));
        Assert.Contains("ASSIGN PLAYERS  3 / 150    COMPETITORS 2 / 144    SPECTATORS 1\nYOU: Carol  [S]", carol.Output);
        Assert.Matches(@"SPECTATING (Alice|Bob)\n", carol.Output);
        Assert.DoesNotContain("SCORERACE  /  LV.", carol.Output);
        Assert.Contains("Lobby -> Running. Joined as a spectator.", dave.Output);
        Assert.Matches(@"RACE RESULTS\n.*\n1\.  Bob    0 PTS    ELIMINATED\n.*\nSPECTATOR\nWaiting for the remaining players\.", dave.Output);
    }

    [Fact]
    public void SpectatorWatchesRacersAsJpegFramesAndSwitchesWithArrowsAndF1()
    {
        using var relay = new Relay();
        Example alice = Player(), bob = Player(), carol = Player();
        relay.Play((alice, "Alice", Host + "wait 25"), (bob, "Bob", Bob + "wait 25"),
            (carol, "Carol", Observer + "wait 4; screen; key RightArrow; wait 3; screen; key F1; wait 1; screen; key F1; wait 3; screen"));
        // Skip(1) drops the lobby capture taken inside Observer, which leaves the four captures
        // taken during the race.
        var screens = Regex.Matches(carol.Output, @"> screen\n(.*)\n").Select(m => m.Groups[1].Value).Skip(1).ToArray();
        // The first view may follow either racer, so the two captures are sorted, and RightArrow
        // must have switched to the other racer.
        Assert.Equal(new[] { "SPECTATING Alice", "SPECTATING Bob" }, screens[..2].Order());
        Assert.Equal("RACE RESULTS", screens[2]);
        // The first F1 opens the results and the second F1 returns to spectating.
        Assert.StartsWith("SPECTATING ", screens[3]);
        Assert.DoesNotContain("CONNECTING", carol.Output);
    }

    [Fact]
    public void DeadPlayerTalksToTheSpectatorOnGlobalUntilF2SwitchesToTeam()
    {
        using var relay = new Relay();
        Example alice = Player(), bob = Player("440"), carol = Player();
        relay.Play((alice, "Alice", Host + "wait 7; listen 4; wait 20"), (bob, "Bob", Bob + "wait 3; die; wait 3; screen; wait 8; key F2; wait 1; screen; wait 12"),
            (carol, "Carol", Observer + "wait 7; listen 4; wait 6; listen 4"));
        // Bob's numeric id from his ready line appears in the voice label that Carol hears.
        string id = Regex.Match(bob.Output, @"ready: Bob \((\d+)\)").Groups[1].Value;
        Assert.Matches(@"VOICE: GLOBAL \[F2\]\nSPECTATING Alice\n(.*\n)*VOICE: TEAM \[F2\]", bob.Output);
        // Carol hears Bob's tone while his voice is global and nothing after F2 switches it to
        // team.
        Assert.Matches(@"> listen 4\nheard ScoreRace Dead Voice " + id + @": \d{4,} samples, peak 0\.2\d, ~440 Hz\n> wait 6\n> listen 4\nheard nothing", carol.Output);
        Assert.Contains("> listen 4\nheard nothing", alice.Output);
    }
}
