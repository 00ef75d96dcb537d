// Stand-in for the platform's network protocol: lobby messages and P2P packets over the loopback relay (stubs/Relay), written from the plug-in's calls.
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

[assembly: InternalsVisibleTo("Relay")]

namespace Steamworks;

/// <summary>A link to the lobby service in the relay: length-prefixed frames, each one Msg as JSON.</summary>
internal sealed class RelayLink : Link
{
    readonly Stream stream;
    public RelayLink(string address)
    {
        var hostPort = address.Split(':');
        stream = new TcpClient(hostPort[0], int.Parse(hostPort[1])) { NoDelay = true }.GetStream();
        stream.WriteByte((byte)'S');
        new Thread(() => { try { for (Msg m; (m = Wire.Read(stream)) != null;) Inbox.Enqueue(m); } catch (IOException) { } }) { IsBackground = true }.Start();
    }
    public override void Send(Msg m) { try { Wire.Write(stream, m); } catch (Exception e) when (e is IOException or ObjectDisposedException) { } }
}

/// <summary>The relay's side: one connected client of its lobby service.</summary>
internal sealed class RelayPeer : IPeer
{
    readonly Stream stream;
    RelayPeer(Stream s) => stream = s;
    public void Post(Msg m) { try { Wire.Write(stream, m); } catch (Exception e) when (e is IOException or ObjectDisposedException) { } }
    /// <summary>Serves one client until it disconnects, which counts as its leaving.</summary>
    public static void Serve(Stream s, LobbyServer server)
    {
        var peer = new RelayPeer(s);
        ulong user = 0;
        try { for (Msg m; (m = Wire.Read(s)) != null; user = m.User) lock (server) server.Handle(peer, m); }
        catch (Exception e) { if (e is not IOException) Console.Error.WriteLine("relay: dropped a lobby client: " + e.Message); }
        lock (server) server.Handle(peer, new Msg { Op = "bye", User = user });
    }
}

internal static class Wire
{
    public static void Write(Stream s, Msg m)
    {
        var frame = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(m));
        lock (s) { s.Write(BitConverter.GetBytes(frame.Length), 0, 4); s.Write(frame, 0, frame.Length); }
    }
    public static Msg Read(Stream s)
    {
        var head = Fill(s, 4);
        var frame = head == null ? null : Fill(s, BitConverter.ToInt32(head, 0));
        return frame == null ? null : JsonConvert.DeserializeObject<Msg>(Encoding.UTF8.GetString(frame));
    }
    static byte[] Fill(Stream s, int n)
    {
        var b = new byte[n];
        for (int at = 0, got; at < n; at += got) if ((got = s.Read(b, at, n - at)) <= 0) return null;
        return b;
    }
}
