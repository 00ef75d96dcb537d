using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ScoreRace.Tests.Jobs;

/// <summary>
/// Runs the example program (the host with the plug-in loaded) as a person would: a script of typed commands,
/// then its printed output and its game folder.
/// </summary>
public sealed class Example
{
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    static readonly string Program = Path.Combine(Root, "example/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0/ScoreRace.Example.dll");
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "scorerace-" + Guid.NewGuid().ToString("N"));
    public string Output = "";

    public string File(string path) => System.IO.File.ReadAllText(Path.Combine(Folder, path));

    public Example Run(string script, string name = "Alice", int seconds = 120)
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
        System.IO.File.WriteAllText(file, script.Replace("; ", "\n") + "\nquit\n");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { Program, "--name", name, "--dir", Folder, "--script", file }) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        Output = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(seconds * 1000)) { process.Kill(true); Assert.Fail("example did not quit:\n" + Output); }
        Output += error.Result;
        return this;
    }
}
