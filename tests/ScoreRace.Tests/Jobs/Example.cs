using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Each job test runs real-time example processes; one at a time keeps their frame pace on a small machine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScoreRace.Tests.Jobs;

/// <summary>
/// Runs the example program (the host with the plug-in loaded) as a person would: a script of typed commands,
/// then its printed output and its game folder.
/// </summary>
public sealed class Example
{
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    static readonly string Program = Built("example", "ScoreRace.Example.dll");
    internal static string Built(string project, string dll) => Path.Combine(Root, project, "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0", dll);
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "scorerace-" + Guid.NewGuid().ToString("N"));
    public string Output = "";
    /// <summary>The player's microphone device (SCORERACE_MIC): a tone in Hz or a WAV file; none records silence.</summary>
    public string Mic;

    public string File(string path) => System.IO.File.ReadAllText(Path.Combine(Folder, path));

    /// <summary>Writes a config file before the run (the plug-in's own by default; its other settings keep their defaults).</summary>
    public Example Config(string text, string file = "zaldedex.scorerace.cfg")
    {
        Directory.CreateDirectory(Path.Combine(Folder, "BepInEx/config"));
        System.IO.File.WriteAllText(Path.Combine(Folder, "BepInEx/config", file), text);
        return this;
    }

    /// <summary>With a relay address the player goes online through it (SCORERACE_RELAY).</summary>
    public Example Run(string script, string name = "Alice", int seconds = 120, string relay = null)
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
        System.IO.File.WriteAllText(file, script.Replace("; ", "\n") + "\nquit\n");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { Program, "--name", name, "--dir", Folder, "--script", file }) start.ArgumentList.Add(a);
        if (relay != null) start.Environment["SCORERACE_RELAY"] = relay;
        if (Mic != null) start.Environment["SCORERACE_MIC"] = Mic;
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        Output = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(seconds * 1000)) { process.Kill(true); Assert.Fail("example did not quit:\n" + Output); }
        Output += error.Result;
        return this;
    }
}
