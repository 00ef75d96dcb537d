/*
 * End-to-end solo races run through the Example harness on a fixed level 3 config. The tests check
 * the phase order, the text on screen and the JSON records written under
 * BepInEx/ScoreRace/records.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ScoreRace.Tests.Jobs;

/// <summary>
/// Solo races from the example's start: one fixed stage (level 3, one extraction point) unless a test says otherwise.
/// </summary>
public class SoloTests
{
    const string Fixed = "[01 Level]\nRandomLevel = false\nFixedLevel = 3\n[02 Stage]\nRandomStage = false\nFixedStage = Level - Estate\n[03 Seed]\nRandomSeed = false\nFixedSeed = 42\n";
    const string Start = "click Singleplayer; wait 30 until Race in progress; ";

    /// <summary>
    /// Returns the race records, without the best-* files, oldest first by RecordedAt.
    /// </summary>
    static JObject[] Records(Example run) => Directory.GetFiles(Path.Combine(run.Folder, "BepInEx/ScoreRace/records"), "*.json")
        .Where(f => !Path.GetFileName(f).StartsWith("best-")).Select(f => JObject.Parse(File.ReadAllText(f)))
        .OrderBy(r => (System.DateTime)r["RecordedAt"]).ToArray();

    [Fact]
    public void SoloRaceFinishesByExtractionWithScoreAndRecord()
    {
        var run = new Example().Config(Fixed).Run(Start + "wait 0.5; screen; grab 6; extract; wait 20 until RACE FINISHED; screen");
        var o = run.Output;
        var phases = new[] { "Idle -> Lobby", "Lobby -> Preparing", "Preparing -> Generating", "Generating -> Warmup", "Armed -> Countdown", "Countdown -> Running", "Running -> Finished" };
        // IndexOf gives -1 for a missing phase, and missing phases at the start would still sort
        // in order, so the last phase is also checked for.
        Assert.True(phases.Select(p => o.IndexOf(p)).SequenceEqual(phases.Select(p => o.IndexOf(p)).Order()) && o.Contains(phases[^1]), o);
        Assert.Matches(@"SCORERACE  /  LV\. 3\n00:0\d\.\d\nHUNTS  T1: 0", o);
        Assert.Matches(@"RACE FINISHED\nEstate / Lv\.3  \|  PAGE 1 / 1\n1\.  Alice    [\d,]+ PTS    00:\d\d\.\d", o);
        Assert.Contains("YOUR POSITION: 1 / 1  |  NEW PERSONAL BEST", o);
        var record = Records(run).Single();
        Assert.Equal("complete", (string)record["Result"]["State"]);
        Assert.Equal(42, (int)record["Plan"]["Seed"]);
        // Points come from the record's nested Result.Points.Total, not from the screen.
        Assert.True((double)record["Result"]["Points"]["Total"] > 5000);
        // A first finish also writes one best-* file.
        Assert.Single(Directory.GetFiles(Path.Combine(run.Folder, "BepInEx/ScoreRace/records"), "best-*.json"));
    }

    [Fact]
    public void DeathEndsTheRaceAndMainMenuReturnsToTitle()
    {
        var o = new Example().Config(Fixed).Run(Start + "die; wait 10 until ELIMINATED; screen; click MAIN MENU; wait 15 until [Singleplayer]; screen").Output;
        Assert.Contains("ELIMINATED - 0 POINTS", o);
        Assert.Contains("[REMATCH]\n[MAIN MENU]", o);
        Assert.Matches(@"MAIN MENU\n\[Singleplayer\]\n\[Host Game\]", o);
    }

    [Fact]
    public void SameSeedGivesSameStageForEveryPlayerAndOnRematch()
    {
        // Alice races, dies, rematches and dies again. Bob runs once as a separate player.
        var alice = new Example().Config(Fixed).Run(Start + "die; wait 10 until ELIMINATED; click REMATCH; wait 30 until Race in progress; die; wait 10 until ELIMINATED");
        var bob = new Example().Config(Fixed).Run(Start + "die; wait 10 until ELIMINATED", "Bob");
        Assert.Contains("Rechecking player setups for the rematch", alice.Output);
        var records = Records(alice).Concat(Records(bob)).ToArray();
        Assert.Equal(3, records.Length);
        // All three records share one initial stage hash and seed 42.
        Assert.Single(records.Select(r => (string)r["Initial"]["Hash"]).Distinct());
        Assert.All(records, r => Assert.Equal(42, (int)r["Plan"]["Seed"]));
        // Alice's two records carry two distinct plan ids, so the rematch used a new plan.
        Assert.Equal(2, records.Select(r => (string)r["Plan"]["Id"]).Distinct().Count(id => Records(alice).Any(a => (string)a["Plan"]["Id"] == id)));
    }

    [Fact]
    public void WorldIsFrozenUntilTheStartAndEscLeavesTheRace()
    {
        var run = new Example().Config(Fixed).Run("click Singleplayer; wait 30 until GET READY; hurt 30; status; wait 30 until Race in progress; wait 0.5; hurt 30; status; key Escape; click Quit to Menu; wait 15 until [Singleplayer]; screen");
        // Damage before the start leaves health at 120/120. After the start the same hit counts.
        Assert.Matches(@"> status\nhealth 120/120 .*\n(.*\n)*> status\nhealth 90/120", run.Output);
        Assert.Contains("Finished -> Exiting", run.Output);
        Assert.Contains("[Singleplayer]", run.Output);
        // Leaving mid-race records the result as aborted.
        Assert.Equal("aborted", (string)Records(run).Single()["Result"]["State"]);
        // No saves folder is created.
        Assert.False(Directory.Exists(Path.Combine(run.Folder, "saves")));
    }
}
