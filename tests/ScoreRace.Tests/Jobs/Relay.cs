using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ScoreRace.Tests.Jobs;

/// <summary>The loopback relay (stubs/Relay) on a free 127.0.0.1 port; several example processes meet through it.</summary>
public sealed class Relay : IDisposable
{
    readonly Process process;
    public readonly string Address;

    public Relay(int roomSize = 0)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var a in new[] { Example.Built("stubs/Relay", "Relay.dll"), port.ToString() }) start.ArgumentList.Add(a);
        if (roomSize > 0) start.Environment["SCORERACE_ROOM_SIZE"] = roomSize.ToString();
        process = Process.Start(start)!;
        process.StandardOutput.ReadLine(); // "relay listening on ..."
        Address = "127.0.0.1:" + port;
    }

    /// <summary>Runs every player's script at once, each in its own example process, until all have quit.</summary>
    public void Play(params (Example run, string name, string script)[] players) =>
        Task.WaitAll(players.Select(p => Task.Run(() => p.run.Run(p.script, p.name, 150, Address))).ToArray());

    public void Dispose() { process.Kill(true); process.Dispose(); }
}
