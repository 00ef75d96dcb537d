// Stand-in for the online room service's server side (rooms, actors, properties, message routing), written from the plug-in's calls.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;

namespace Photon.Realtime;

/// <summary>One message between a client and the room service. A relay link
/// (SCORERACE_RELAY=host:port) only has to carry these over its socket.</summary>
internal sealed class Msg
{
    public string Op, Name;
    public int Actor, Code, Group; // Group: a ReceiverGroup value
    public int[] To;
    public object Data;
    public Hashtable Props, Expected;
    public Msg Copy() => (Msg)MemberwiseClone();
    internal static void Merge(Hashtable into, Hashtable changes) { foreach (var e in changes) if (e.Value == null) into.Remove(e.Key); else into[e.Key] = e.Value; }
    internal static bool Same(object a, object b) => Equals(a, b) || a is byte[] x && b is byte[] y && x.SequenceEqual(y);
}

internal sealed class PlayerSnap
{
    public int Actor;
    public string Nick, User;
    public Hashtable Props = new();
    public PlayerSnap Copy() => new() { Actor = Actor, Nick = Nick, User = User, Props = new Hashtable(Props) };
}

/// <summary>A room as the service holds it; joins carry the requested options in the same shape.</summary>
internal sealed class RoomSnap
{
    public string Name;
    public int Max, Master;
    public bool Open = true;
    public Hashtable Props = new();
    public List<PlayerSnap> Players = new();
    public RoomSnap Copy() => new() { Name = Name, Max = Max, Master = Master, Open = Open, Props = new Hashtable(Props), Players = Players.Select(p => p.Copy()).ToList() };
}

/// <summary>The transport seam: the client sends requests and reads news from Inbox. The local link
/// runs a service in process; a relay link replaces it when SCORERACE_RELAY is set.</summary>
internal abstract class Link
{
    public readonly ConcurrentQueue<Msg> Inbox = new();
    public abstract void Send(Msg m);
    static readonly RoomServer cloud = new();
    /// <summary>Offline mode always gets a private service; online play goes to the relay when
    /// SCORERACE_RELAY=host:port is set, else shares this process's one.</summary>
    public static Link Open(bool offline) =>
        !offline && System.Environment.GetEnvironmentVariable("SCORERACE_RELAY") is { Length: > 0 } relay ? new RelayLink(relay) : new LocalLink(offline ? new RoomServer() : cloud);
}

internal interface IPeer { void Post(Msg m); }

internal sealed class LocalLink : Link, IPeer
{
    readonly RoomServer server;
    public LocalLink(RoomServer s) => server = s;
    public override void Send(Msg m) { lock (server) server.Handle(this, m); }
    public void Post(Msg m) => Inbox.Enqueue(m);
}

/// <summary>The room service: rooms by name, actor numbers, master client, properties with expected
/// values, and routing of events, RPCs and instantiations to the addressed players.</summary>
internal sealed class RoomServer
{
    sealed class R { public RoomSnap S; public int Next = 1; public readonly Dictionary<int, IPeer> Peers = new(); }
    readonly Dictionary<string, R> rooms = new();
    readonly Dictionary<IPeer, (R Room, int Actor)> seats = new();
    /// <summary>The service's clock: real time in milliseconds.</summary>
    internal static long Now => System.DateTime.UtcNow.Ticks / System.TimeSpan.TicksPerMillisecond;
    /// <summary>A service setting: SCORERACE_ROOM_SIZE caps every room's player limit.</summary>
    static readonly int Limit = int.TryParse(System.Environment.GetEnvironmentVariable("SCORERACE_ROOM_SIZE"), out var n) ? n : 0;
    static int Cap(int max) => Limit > 0 && (max == 0 || max > Limit) ? Limit : max;

    public void Handle(IPeer p, Msg m)
    {
        seats.TryGetValue(p, out var seat);
        var r = seat.Room;
        switch (m.Op)
        {
            case "hello": p.Post(new Msg { Op = "ready", Data = Now }); break;
            case "join": Join(p, m); break;
            case "leave": Leave(p); p.Post(new Msg { Op = "left" }); break;
            case "bye": Leave(p); p.Post(new Msg { Op = "bye" }); break;
            case "props" when r != null:
                var target = m.Actor == 0 ? r.S.Props : r.S.Players.FirstOrDefault(x => x.Actor == m.Actor)?.Props;
                if (target == null || m.Expected != null && m.Expected.Any(e => !Msg.Same(target[e.Key], e.Value))) break;
                Msg.Merge(target, m.Props);
                All(r, new Msg { Op = "props", Actor = m.Actor, Props = m.Props });
                break;
            case "set" when r != null:
                if (m.Name == "max") r.S.Max = m.Code = Cap(m.Code); else r.S.Open = m.Code != 0;
                All(r, m.Copy());
                break;
            case "master" when r != null && r.Peers.ContainsKey(m.Actor):
                r.S.Master = m.Actor;
                All(r, new Msg { Op = "master", Actor = m.Actor });
                break;
            case "event" or "rpc" or "inst" or "destroy" or "own" when r != null:
                var fwd = m.Copy();
                fwd.Actor = seat.Actor;
                foreach (var e in r.Peers.ToArray())
                    if (m.To != null ? m.To.Contains(e.Key) : (ReceiverGroup)m.Group switch
                        { ReceiverGroup.All => true, ReceiverGroup.MasterClient => e.Key == r.S.Master, _ => e.Key != seat.Actor })
                        e.Value.Post(fwd);
                break;
        }
    }

    void Join(IPeer p, Msg m)
    {
        var spec = (RoomSnap)m.Data;
        rooms.TryGetValue(m.Name, out var r);
        // Joins the room of that name, or creates it with the requested options.
        short fail = r == null ? (short)0 : !r.S.Open ? ErrorCode.GameClosed : r.S.Max > 0 && r.Peers.Count >= r.S.Max ? ErrorCode.GameFull : (short)0;
        if (fail != 0) { p.Post(new Msg { Op = "joinfail", Code = fail, Name = fail == ErrorCode.GameFull ? "Game full" : "Game closed" }); return; }
        Leave(p);
        if (r == null) rooms[m.Name] = r = new R { S = new RoomSnap { Name = m.Name, Max = Cap(spec.Max), Open = spec.Open, Props = new Hashtable(spec.Props) } };
        var me = spec.Players[0].Copy();
        me.Actor = r.Next++;
        r.S.Players.Add(me);
        r.Peers[me.Actor] = p;
        seats[p] = (r, me.Actor);
        if (r.S.Master == 0) r.S.Master = me.Actor;
        p.Post(new Msg { Op = "joined", Actor = me.Actor, Data = r.S.Copy() });
        foreach (var e in r.Peers) if (e.Key != me.Actor) e.Value.Post(new Msg { Op = "enter", Data = me.Copy() });
    }

    void Leave(IPeer p)
    {
        if (!seats.Remove(p, out var seat)) return;
        var r = seat.Room;
        r.Peers.Remove(seat.Actor);
        r.S.Players.RemoveAll(x => x.Actor == seat.Actor);
        if (r.Peers.Count == 0) { rooms.Remove(r.S.Name); return; }
        All(r, new Msg { Op = "gone", Actor = seat.Actor });
        // A leaving master hands over to the lowest actor number.
        if (r.S.Master == seat.Actor) { r.S.Master = r.Peers.Keys.Min(); All(r, new Msg { Op = "master", Actor = r.S.Master }); }
    }

    void All(R r, Msg m) { foreach (var peer in r.Peers.Values.ToArray()) peer.Post(m); }
}
