// Stand-in for the online room service's network protocol: room messages over the loopback relay (stubs/Relay), written from the plug-in's calls.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using ExitGames.Client.Photon;
using UnityEngine;

[assembly: InternalsVisibleTo("Relay")]

namespace Photon.Realtime;

/// <summary>A link to the room service in the relay: length-prefixed frames, each one Msg in a typed
/// binary form, so property values, byte[] and primitives arrive with the types they were sent with.</summary>
internal sealed class RelayLink : Link
{
    readonly Stream stream;
    public RelayLink(string address)
    {
        var hostPort = address.Split(':');
        var tcp = new TcpClient(hostPort[0], int.Parse(hostPort[1])) { NoDelay = true };
        stream = tcp.GetStream();
        stream.WriteByte((byte)'P');
        new Thread(() =>
        {
            Msg m = null;
            try { for (byte[] f; m?.Op != "bye" && (f = Wire.Read(stream)) != null;) Inbox.Enqueue(m = Wire.Decode(f)); }
            catch (IOException) { }
            // The connection ends after the service's goodbye; a relay that went away ends it as a disconnect.
            if (m?.Op != "bye") Inbox.Enqueue(new Msg { Op = "bye" });
            stream.Dispose();
        }) { IsBackground = true }.Start();
    }
    public override void Send(Msg m) { try { Wire.Write(stream, Wire.Encode(m)); } catch (Exception e) when (e is IOException or ObjectDisposedException) { } }
}

/// <summary>The relay's side: one connected client of its room service.</summary>
internal sealed class RelayPeer : IPeer
{
    readonly Stream stream;
    RelayPeer(Stream s) => stream = s;
    public void Post(Msg m) { try { Wire.Write(stream, Wire.Encode(m)); } catch (Exception e) when (e is IOException or ObjectDisposedException) { } }
    /// <summary>Serves one client until it disconnects, which counts as its leaving.</summary>
    public static void Serve(Stream s, RoomServer server)
    {
        var peer = new RelayPeer(s);
        try { for (byte[] f; (f = Wire.Read(s)) != null;) { var m = Wire.Decode(f); lock (server) server.Handle(peer, m); } }
        catch (Exception e) { if (e is not IOException) Console.Error.WriteLine("relay: dropped a room client: " + e.Message); }
        lock (server) server.Handle(peer, new Msg { Op = "bye" });
    }
}

internal static class Wire
{
    public static void Write(Stream s, byte[] frame) { lock (s) { s.Write(BitConverter.GetBytes(frame.Length), 0, 4); s.Write(frame, 0, frame.Length); } }
    public static byte[] Read(Stream s)
    {
        var head = Fill(s, 4);
        return head == null ? null : Fill(s, BitConverter.ToInt32(head, 0));
    }
    static byte[] Fill(Stream s, int n)
    {
        var b = new byte[n];
        for (int at = 0, got; at < n; at += got) if ((got = s.Read(b, at, n - at)) <= 0) return null;
        return b;
    }

    public static byte[] Encode(Msg m)
    {
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms)) W(w, new object[] { m.Op, m.Name, m.Actor, m.Code, m.Group, m.To, m.Data, m.Props, m.Expected });
        return ms.ToArray();
    }
    public static Msg Decode(byte[] frame)
    {
        var a = (object[])R(new BinaryReader(new MemoryStream(frame)));
        return new Msg { Op = (string)a[0], Name = (string)a[1], Actor = (int)a[2], Code = (int)a[3], Group = (int)a[4], To = (int[])a[5], Data = a[6], Props = (Hashtable)a[7], Expected = (Hashtable)a[8] };
    }

    // A type tag, then the value.
    static void W(BinaryWriter w, object v)
    {
        switch (v)
        {
            case null: w.Write((byte)0); break;
            case bool x: w.Write((byte)1); w.Write(x); break;
            case byte x: w.Write((byte)2); w.Write(x); break;
            case short x: w.Write((byte)3); w.Write(x); break;
            case int x: w.Write((byte)4); w.Write(x); break;
            case long x: w.Write((byte)5); w.Write(x); break;
            case ulong x: w.Write((byte)6); w.Write(x); break;
            case float x: w.Write((byte)7); w.Write(x); break;
            case double x: w.Write((byte)8); w.Write(x); break;
            case string x: w.Write((byte)9); w.Write(x); break;
            case byte[] x: w.Write((byte)10); w.Write(x.Length); w.Write(x); break;
            case int[] x: w.Write((byte)11); w.Write(x.Length); foreach (var i in x) w.Write(i); break;
            case string[] x: w.Write((byte)12); w.Write(x.Length); foreach (var i in x) W(w, i); break;
            case object[] x: w.Write((byte)13); w.Write(x.Length); foreach (var i in x) W(w, i); break;
            case Hashtable x: w.Write((byte)14); w.Write(x.Count); foreach (var e in x) { W(w, e.Key); W(w, e.Value); } break;
            case Vector3 x: w.Write((byte)15); w.Write(x.x); w.Write(x.y); w.Write(x.z); break;
            case Quaternion x: w.Write((byte)16); w.Write(x.x); w.Write(x.y); w.Write(x.z); w.Write(x.w); break;
            case PlayerSnap x: w.Write((byte)17); W(w, new object[] { x.Actor, x.Nick, x.User, x.Props }); break;
            case RoomSnap x: w.Write((byte)18); W(w, new object[] { x.Name, x.Max, x.Master, x.Open, x.Props, x.Players.ToArray() }); break;
            // Only the types listed above can be sent, and any other type throws
            // NotSupportedException, which Send does not catch. Photon's own serializer also
            // accepts more, such as Dictionary values, other array types and custom types
            // registered with the peer.
            default: throw new NotSupportedException("The room service cannot send a " + v.GetType());
        }
    }

    static object R(BinaryReader r)
    {
        object[] a;
        switch (r.ReadByte())
        {
            case 0: return null;
            case 1: return r.ReadBoolean();
            case 2: return r.ReadByte();
            case 3: return r.ReadInt16();
            case 4: return r.ReadInt32();
            case 5: return r.ReadInt64();
            case 6: return r.ReadUInt64();
            case 7: return r.ReadSingle();
            case 8: return r.ReadDouble();
            case 9: return r.ReadString();
            case 10: return r.ReadBytes(r.ReadInt32());
            case 11: return Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadInt32()).ToArray();
            case 12: return Enumerable.Range(0, r.ReadInt32()).Select(_ => (string)R(r)).ToArray();
            case 13: return Enumerable.Range(0, r.ReadInt32()).Select(_ => R(r)).ToArray();
            case 14: var h = new Hashtable(); for (int n = r.ReadInt32(); n > 0; n--) h[R(r)] = R(r); return h;
            case 15: return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            case 16: return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            case 17: a = (object[])R(r); return new PlayerSnap { Actor = (int)a[0], Nick = (string)a[1], User = (string)a[2], Props = (Hashtable)a[3] };
            case 18:
                a = (object[])R(r);
                return new RoomSnap { Name = (string)a[0], Max = (int)a[1], Master = (int)a[2], Open = (bool)a[3], Props = (Hashtable)a[4], Players = ((object[])a[5]).Cast<PlayerSnap>().ToList() };
            default: throw new InvalidDataException("Unknown value in a room message.");
        }
    }
}
