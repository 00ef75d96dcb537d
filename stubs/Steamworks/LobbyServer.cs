// Stand-in for the platform's lobby and peer-to-peer service (server side, Steamworks), written from the plug-in's calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Steamworks;

/// <summary>One message between a client and the lobby service. Op names the request or the news;
/// a relay link (SCORERACE_RELAY=host:port) only has to carry these over its socket.</summary>
internal sealed class Msg
{
    public string Op, Key, Value;
    public int Req, Code;
    public ulong User, Lobby; // User: the sender (or a packet's source); Lobby: the lobby, or the other user for p2p/find
    public byte[] Data;
    public LobbyRec Rec;
}

/// <summary>What the service knows of one lobby; clients hold copies.</summary>
internal sealed class LobbyRec
{
    public ulong Id, Owner;
    public int Max, Type; // Type: 0 private, 1 public
    public bool Joinable = true;
    public List<ulong> Members = new();
    public Dictionary<ulong, string> Names = new();
    public Dictionary<string, string> Data = new();
    public LobbyRec Copy() => new() { Id = Id, Owner = Owner, Max = Max, Type = Type, Joinable = Joinable, Members = new(Members), Names = new(Names), Data = new(Data) };
}

/// <summary>The transport seam: a client sends requests and reads news from Inbox. The local link
/// runs the service in process; a relay link replaces it when SCORERACE_RELAY is set.</summary>
internal abstract class Link
{
    public readonly ConcurrentQueue<Msg> Inbox = new();
    public abstract void Send(Msg m);
    /// <summary>The relay's service when SCORERACE_RELAY=host:port is set, else a private one in process.</summary>
    public static Link Open() => Environment.GetEnvironmentVariable("SCORERACE_RELAY") is { Length: > 0 } relay ? new RelayLink(relay) : new LocalLink(new LobbyServer());
}

internal interface IPeer { void Post(Msg m); }

internal sealed class LocalLink : Link, IPeer
{
    readonly LobbyServer server;
    public LocalLink(LobbyServer s) => server = s;
    public override void Send(Msg m) { lock (server) server.Handle(this, m); }
    public void Post(Msg m) => Inbox.Enqueue(m);
}

/// <summary>The lobby service: users, lobbies and packet routing for any number of peers.</summary>
internal sealed class LobbyServer
{
    readonly Dictionary<ulong, IPeer> users = new();
    readonly Dictionary<ulong, string> names = new();
    readonly Dictionary<ulong, LobbyRec> lobbies = new();
    ulong nextLobby = 109775240917000000;

    public void Handle(IPeer peer, Msg m)
    {
        ulong me = m.User;
        if (m.Op == "hello") { users[me] = peer; names[me] = m.Value; return; }
        if (!users.TryGetValue(me, out var known) || known != peer) return;
        lobbies.TryGetValue(m.Lobby, out var lobby);
        bool owner = lobby != null && lobby.Owner == me;
        switch (m.Op)
        {
            case "bye": foreach (var l in lobbies.Values.Where(l => l.Members.Contains(me)).ToArray()) Leave(l, me); users.Remove(me); break;
            case "create":
                lobby = new LobbyRec { Id = ++nextLobby, Owner = me, Max = m.Code };
                lobbies[lobby.Id] = lobby;
                Enter(lobby, me);
                peer.Post(new Msg { Op = "done", Req = m.Req, Code = 1, Lobby = lobby.Id });
                break;
            case "join":
                // Codes: 1 entered, 2 no such lobby, 3 not joinable, 4 full.
                int code = lobby == null ? 2 : lobby.Members.Contains(me) ? 1 : !lobby.Joinable ? 3 : lobby.Max > 0 && lobby.Members.Count >= lobby.Max ? 4 : 1;
                if (code == 1 && !lobby.Members.Contains(me)) Enter(lobby, me);
                peer.Post(new Msg { Op = "done", Req = m.Req, Code = code, Lobby = m.Lobby });
                break;
            case "find":
                peer.Post(new Msg { Op = "done", Req = m.Req, Lobby = lobbies.Values.FirstOrDefault(l => l.Members.Contains(m.Lobby))?.Id ?? 0 });
                break;
            case "leave": if (lobby != null && lobby.Members.Contains(me)) Leave(lobby, me); break;
            case "data" when owner: if (m.Value == null) lobby.Data.Remove(m.Key); else lobby.Data[m.Key] = m.Value; Publish(lobby); break;
            case "max" when owner: lobby.Max = m.Code; Publish(lobby); break;
            case "joinable" when owner: lobby.Joinable = m.Code != 0; Publish(lobby); break;
            case "type" when owner: lobby.Type = m.Code; Publish(lobby); break;
            case "p2p":
                // Packets go to the addressed user only; an unknown user drops them as the platform would.
                if (users.TryGetValue(m.Lobby, out var to)) to.Post(new Msg { Op = "p2p", User = me, Code = m.Code, Data = m.Data });
                break;
        }
    }

    void Enter(LobbyRec lobby, ulong user)
    {
        lobby.Members.Add(user);
        Publish(lobby);
    }

    void Leave(LobbyRec lobby, ulong user)
    {
        lobby.Members.Remove(user);
        if (users.TryGetValue(user, out var peer)) peer.Post(new Msg { Op = "gone", Lobby = lobby.Id });
        if (lobby.Members.Count == 0) { lobbies.Remove(lobby.Id); return; }
        // Ownership passes to the longest-standing member.
        if (lobby.Owner == user) lobby.Owner = lobby.Members[0];
        Publish(lobby);
    }

    // Every member receives the lobby as it now stands.
    void Publish(LobbyRec lobby)
    {
        lobby.Names = lobby.Members.ToDictionary(u => u, u => names.TryGetValue(u, out var n) ? n : "");
        foreach (var u in lobby.Members.ToArray())
            if (users.TryGetValue(u, out var peer)) peer.Post(new Msg { Op = "lobby", Lobby = lobby.Id, Rec = lobby.Copy() });
    }
}
