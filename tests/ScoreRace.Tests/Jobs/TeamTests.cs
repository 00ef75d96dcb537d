using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ScoreRace.Tests.Jobs;

/// <summary>Teams across processes: the team overlay in a lobby and a race of two teams, through the loopback relay.</summary>
public class TeamTests
{
    const string Host = "wait 1.5; click Host Game; click Europe; ";
    // Level 1 of a fixed stage list; two teams for the players left in Random.
    const string Teams2 = "[01 Level]\nRandomLevel = false\n[08 Teams]\nTeamCount = 2\n";

    /// <summary>The screens printed after the given command, one per `screen`.</summary>
    static string[] Screens(string output) => output.Split("> screen\n").Skip(1).Select(s => s.Split("\n> ")[0]).ToArray();

    [Fact]
    public void TabOpensTheOverlayWherePlayersDragOrClickIntoTeamsAndEveryoneSeesTheSame()
    {
        using var relay = new Relay();
        Example alice = new(), bob = new();
        relay.Play((alice, "Alice", Host + "wait 20 until Bob; wait 2; key Tab; drag YOU: Alice  [R] to TEAM 2  0/6; wait 20 until TEAM 2  2/6; wait 1; screen; wait 6"),
            (bob, "Bob", "wait 8; join Alice; wait 20 until PLAYERS 2; key Tab; wait 20 until TEAM 2  1/6; click Alice  [T2]; click TEAM 5  0/6; click YOU: Bob  [R]; click TEAM 2  1/6; wait 2; screen; key Escape; wait 1; screen"));
        var (a, b) = (Screens(alice.Output)[0], Screens(bob.Output));
        foreach (var screen in new[] { a, b[0] })
            foreach (var text in new[] { "ASSIGN PLAYERS  2 / 150    COMPETITORS 2 / 144", "TEAM 2  2/6", "TEAM 5  0/6", "RANDOM  0", "CLOSE" }) Assert.Contains(text, screen);
        Assert.Contains("YOU: Alice  [T2]", a); Assert.Contains("Bob  [T2]", a);
        Assert.Contains("YOU: Bob  [T2]", b[0]); Assert.Contains("Alice  [T2]", b[0]);
        // Bob may move only himself: the host's chip did not take his click.
        Assert.DoesNotContain("Selected Alice", bob.Output);
        Assert.Contains("PLAYERS [TAB]", b[1]); Assert.DoesNotContain("ASSIGN PLAYERS", b[1]);
    }

    [Fact]
    public void TwoTeamsRaceWithSharedRevivesATeamHostHandOverAndTheUnderdogBonus()
    {
        using var relay = new Relay();
        var alice = new Example().Config(Teams2);
        // Alice takes team 2 alone; Bob and Carol stay in Random and so make team 1.
        var solo = Task.Run(() => alice.Run(Host + "wait 30 until Carol; wait 3; key Tab; drag YOU: Alice  [R] to TEAM 2  0/6; wait 1; key Escape; wait 2; click Start Game; " +
            "wait 60 until Race in progress; grab 10; extract; wait 100 until Team 1 ; wait 1; screen", "Alice", 200, relay.Address));
        using Live bob = new("Bob", relay.Address, Teams2), carol = new("Carol", relay.Address, Teams2);
        bob.Type("wait 8; join Alice"); carol.Type("wait 12; join Alice");
        foreach (var p in new[] { bob, carol }) p.Until("Race in progress");
        // The team host is the member the election chose by ping; the other is its mate.
        string hostId = bob.Until(@"Initial team host selected: (\d+)").Groups[1].Value;
        var (host, mate) = bob.Id == hostId ? (bob, carol) : (carol, bob);
        Assert.Contains("Initial team host selected: " + hostId, mate.Output);
        host.Type("wait 1; die; wait 1; revive; wait 3; screen");
        host.Until(@"REVIVES 2");
        mate.Type("wait 1; screen"); mate.Until("REVIVES 2");
        host.Type("quit");
        mate.Type("wait 30 until Team host inherited; wait 2; screen; grab 10; extract; wait 60 until YOUR POSITION; wait 1; screen; quit");
        mate.Until("Team host inherited by " + mate.Id);
        mate.Until("\nbye\n", 120);
        solo.Wait(TimeSpan.FromSeconds(200));
        // The new host carries on from the team's checkpoint: the damage of the death and the spent revive.
        var after = Screens(mate.Output)[1];
        Assert.Contains("TEAM 1  /  REVIVES 2", after); Assert.Contains("DAMAGE 100", after);
        foreach (var run in new[] { alice.Output, mate.Output })
        {
            Assert.Matches(@"\d\.  Alice    [\d,]+ PTS .*\n.* TEAM \+250", run);
            Assert.Matches(@"\d\.  Team 1    [\d,]+ PTS .*\n.* TEAM \+0", run);
            Assert.Matches(@"YOUR POSITION: \d / 2", run);
        }
    }

    /// <summary>A player at the example's prompt, typing as the screen changes (the output is read as it comes).</summary>
    sealed class Live : IDisposable
    {
        readonly Process process;
        readonly StringBuilder output = new();
        public readonly string Id;

        public Live(string name, string relay, string config)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { Example.Built("example", "ScoreRace.Example.dll"), "--name", name, "--dir", new Example().Config(config).Folder }) start.ArgumentList.Add(a);
            start.Environment["SCORERACE_RELAY"] = relay;
            process = Process.Start(start)!;
            DataReceivedEventHandler add = (_, e) => { lock (output) output.Append(e.Data).Append('\n'); };
            process.OutputDataReceived += add; process.ErrorDataReceived += add;
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
            Id = Until(@"ready: \w+ \((\d+)\)").Groups[1].Value;
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public void Type(string commands) { foreach (var c in commands.Split("; ")) process.StandardInput.WriteLine(c); }

        public Match Until(string pattern, int seconds = 90)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(200))
                if (Regex.Match(Output, pattern) is { Success: true } m) return m;
            Assert.Fail("not seen: " + pattern + "\n" + Output);
            return null;
        }

        public void Dispose() { process.StandardInput.Close(); if (!process.WaitForExit(30000)) process.Kill(true); process.Dispose(); }
    }
}
