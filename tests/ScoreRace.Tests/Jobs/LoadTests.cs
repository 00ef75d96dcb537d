/*
 * End-to-end checks that start the game with the plugin through the Example harness. They read the
 * log, the written config, the title screen text and the catalog file.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ScoreRace.Tests.Jobs;

public class LoadTests
{
    [Fact]
    public void LoaderStartsPluginWritesConfigAndMigratesOldUpgradeLines()
    {
        var run = new Example();
        Directory.CreateDirectory(Path.Combine(run.Folder, "BepInEx/config"));
        // An old config whose Level03 upgrade row has only five values.
        File.WriteAllText(Path.Combine(run.Folder, "BepInEx/config/zaldedex.scorerace.cfg"), "[06 Upgrades]\nLevel03 = 1,2,3,4,5\n");
        run.Run("wait 1");
        Assert.Contains("ScoreRace 4.1.0 loaded", run.File("BepInEx/LogOutput.log"));
        var config = run.File("BepInEx/config/zaldedex.scorerace.cfg");
        foreach (var section in new[] { "01 Level", "02 Stage", "03 Seed", "04 Loadout", "05 Item pools", "06 Upgrades", "07 Item counts", "08 Teams" })
            Assert.Contains("[" + section + "]", config);
        // The row was migrated: its five values kept and five more numbers appended.
        Assert.Matches(new Regex(@"Level03 = 1,2,3,4,5(,\d+){5}\s"), config);
        Assert.DoesNotContain("integration failed", run.Output);
    }

    [Fact]
    public void TitleShowsVersionAndHidesButtons()
    {
        var screen = new Example().Run("wait 1.5; screen").Output;
        Assert.Contains("ScoreRace v4.1.0", screen);
        Assert.Contains("[Singleplayer]", screen);
        Assert.DoesNotContain("[Tutorial]", screen);
        Assert.DoesNotContain("[Public Game]", screen);
    }

    [Fact]
    public void CatalogListsStagesAndItems()
    {
        var catalog = new Example().Run("wait 1.5").File("BepInEx/ScoreRace/catalog.txt");
        // The catalog is a Stages block, a blank line, then an Items block, with one name per
        // line.
        Assert.Matches(new Regex(@"^Stages\n(Level - .+\n)+\nItems\n(Item .+\n?)+$"), catalog);
        Assert.Contains("Item Drone Feather", catalog);
    }
}
