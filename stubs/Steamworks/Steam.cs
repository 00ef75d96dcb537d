// Stand-in for the platform client (Steamworks, Steamworks.Data): identity, lobbies and peer-to-peer packets, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public enum P2PSend { Unreliable = 0, UnreliableNoDelay = 1, Reliable = 2, ReliableWithBuffering = 3 }

    public struct SteamId : IEquatable<SteamId>
    {
        public ulong Value;
        public bool IsValid => Value != 0;
        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;
        public bool Equals(SteamId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is SteamId id && Equals(id);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
    }

    public struct Friend
    {
        public SteamId Id;
        public Friend(SteamId id) { Id = id; }
        public string Name => Steam.Names.TryGetValue(Id, out var n) ? n : "";
    }

    public struct P2Packet
    {
        public SteamId SteamId;
        public byte[] Data;
    }

    public static class SteamClient
    {
        public static bool IsValid { get; private set; }
        public static SteamId SteamId { get; private set; }
        public static string Name { get; private set; } = "";

        /// <summary>The stand-in's host hook: the host (the example) says which user this process
        /// plays as. It opens the lobby service (in process, or the relay when SCORERACE_RELAY is set).</summary>
        public static void StandIn(ulong id, string name)
        {
            if (IsValid) Steam.Close();
            SteamId = id; Name = name ?? "";
            Steam.Open();
            IsValid = true;
        }
    }

    public static class SteamMatchmaking
    {
        /// <summary>Creates a private lobby owned by this user (SetPublic opens it to everyone).</summary>
        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 100) => Ask(new Msg { Op = "create", Code = maxMembers });

        /// <summary>Null when the lobby is gone, locked (SetJoinable(false)) or full.</summary>
        public static Task<Lobby?> JoinLobbyAsync(SteamId lobbyId) => Ask(new Msg { Op = "join", Lobby = lobbyId });

        static Task<Lobby?> Ask(Msg m)
        {
            var done = new TaskCompletionSource<Lobby?>();
            if (!Steam.Request(m, r => done.SetResult(r.Code == 1 ? new Lobby(r.Lobby) : null))) done.SetResult(null);
            return done.Task;
        }
    }

    public static class SteamFriends
    {
        public static event Action<Lobby, SteamId> OnGameLobbyJoinRequested;

        /// <summary>The stand-in's host hook for the platform overlay's "Join game" on a friend: asks
        /// the service which lobby that user is in and raises OnGameLobbyJoinRequested with it.
        /// False when this client is not valid; nothing is raised when the friend is in no lobby.</summary>
        public static bool StandInJoinFriend(SteamId friend) =>
            Steam.Request(new Msg { Op = "find", Lobby = friend }, m => { if (m.Lobby != 0) OnGameLobbyJoinRequested?.Invoke(new Lobby(m.Lobby), friend); });
    }

    public static class SteamNetworking
    {
        public static bool SendP2PPacket(SteamId steamid, byte[] data, int length = -1, int nChannel = 0, P2PSend sendType = P2PSend.Reliable)
        {
            if (!SteamClient.IsValid || data == null) return false;
            if (length < 0) length = data.Length;
            // The platform's limits: one unreliable packet carries up to 1200 bytes, a reliable one 1 MiB.
            if (length > data.Length || length > (sendType < P2PSend.Reliable ? 1200 : 1048576)) return false;
            var copy = new byte[length];
            Buffer.BlockCopy(data, 0, copy, 0, length);
            Steam.Sessions.Add(steamid);
            Steam.Send(new Msg { Op = "p2p", Lobby = steamid, Code = nChannel, Data = copy });
            return true;
        }

        public static bool IsP2PPacketAvailable(int channel = 0)
        {
            Steam.Pump();
            return Steam.Packets.TryGetValue(channel, out var q) && q.Count > 0;
        }

        public static P2Packet? ReadP2PPacket(int channel = 0)
        {
            Steam.Pump();
            return Steam.Packets.TryGetValue(channel, out var q) && q.Count > 0 ? q.Dequeue() : null;
        }

        public static bool AcceptP2PSessionWithUser(SteamId user)
        {
            if (!SteamClient.IsValid) return false;
            Steam.Sessions.Add(user);
            foreach (var m in Steam.Held.Where(m => m.User == user.Value).ToArray()) { Steam.Held.Remove(m); Steam.Deliver(m); }
            return true;
        }

    }

    /// <summary>This process's side of the service: its copy of the lobbies it is in, requests in
    /// flight, packet queues per channel. Everything arrives through the link's inbox.</summary>
    internal static class Steam
    {
        static Link link;
        static bool pumping;
        static int nextReq;
        static readonly Dictionary<int, Action<Msg>> pending = new();
        internal static readonly Dictionary<ulong, LobbyRec> Lobbies = new();
        internal static readonly Dictionary<ulong, string> Names = new();
        internal static readonly Dictionary<int, Queue<P2Packet>> Packets = new();
        internal static readonly HashSet<SteamId> Sessions = new();
        /// <summary>Packets from users with no session yet (not accepted, never sent to) wait here.</summary>
        internal static readonly List<Msg> Held = new();
        static ulong Me => SteamClient.SteamId.Value;

        internal static void Open()
        {
            link = Link.Open();
            Names[Me] = SteamClient.Name;
            Send(new Msg { Op = "hello", Value = SteamClient.Name });
        }

        internal static void Close()
        {
            Send(new Msg { Op = "bye" });
            link = null;
            pending.Clear(); Lobbies.Clear(); Packets.Clear(); Sessions.Clear(); Held.Clear();
        }

        internal static void Send(Msg m) { if (link == null) return; m.User = Me; link.Send(m); }

        internal static bool Request(Msg m, Action<Msg> reply)
        {
            if (!SteamClient.IsValid) return false;
            pending[m.Req = ++nextReq] = reply;
            Send(m);
            Pump();
            return true;
        }

        /// <summary>The owner's lobby changes: applied to the local copy at once and sent on.</summary>
        internal static bool Change(SteamId lobby, string op, int code = 0, string key = null, string value = null)
        {
            if (!Lobbies.TryGetValue(lobby, out var rec) || rec.Owner != Me) return false;
            if (op == "data") { if (value == null) rec.Data.Remove(key); else rec.Data[key] = value; }
            else if (op == "max") rec.Max = code;
            else if (op == "joinable") rec.Joinable = code != 0;
            else if (op == "type") rec.Type = code;
            Send(new Msg { Op = op, Lobby = lobby, Code = code, Key = key, Value = value });
            return true;
        }

        internal static void Pump()
        {
            if (pumping) return;
            pumping = true;
            try { while (link != null && link.Inbox.TryDequeue(out var m)) Apply(m); }
            finally { pumping = false; }
        }

        static void Apply(Msg m)
        {
            switch (m.Op)
            {
                case "done": if (pending.TryGetValue(m.Req, out var k)) { pending.Remove(m.Req); k(m); } break;
                case "gone": Lobbies.Remove(m.Lobby); break;
                case "lobby":
                    Lobbies[m.Lobby] = m.Rec;
                    foreach (var n in m.Rec.Names) Names[n.Key] = n.Value;
                    break;
                case "p2p":
                    if (m.User == Me || Sessions.Contains(m.User)) Deliver(m); else Held.Add(m);
                    break;
            }
        }

        internal static void Deliver(Msg m)
        {
            if (!Packets.TryGetValue(m.Code, out var q)) Packets[m.Code] = q = new Queue<P2Packet>();
            q.Enqueue(new P2Packet { SteamId = m.User, Data = m.Data });
        }
    }
}

namespace Steamworks.Data
{
    /// <summary>A lobby by id; its state is this process's copy, kept current by the service.</summary>
    public struct Lobby
    {
        public SteamId Id { get; }
        public Lobby(SteamId id) { Id = id; }
        LobbyRec Rec { get { Steam.Pump(); return Steam.Lobbies.TryGetValue(Id, out var r) ? r : null; } }

        public IEnumerable<Friend> Members => (Rec?.Members ?? new List<ulong>()).Select(u => new Friend(u)).ToArray();
        public int MaxMembers { get => Rec?.Max ?? 0; set => Steam.Change(Id, "max", value); }
        public Friend Owner => new Friend(Rec?.Owner ?? 0);
        public bool IsOwnedBy(SteamId k) => Rec is { } r && r.Owner == k.Value;
        public string GetData(string key) => Rec is { } r && r.Data.TryGetValue(key, out var v) ? v : "";
        public bool SetData(string key, string value) => Steam.Change(Id, "data", 0, key, value ?? "");
        public bool SetJoinable(bool b) => Steam.Change(Id, "joinable", b ? 1 : 0);
        public bool SetPrivate() => Steam.Change(Id, "type", 0);
        public bool SetPublic() => Steam.Change(Id, "type", 1);

        public void Leave()
        {
            Steam.Send(new Msg { Op = "leave", Lobby = Id });
            Steam.Lobbies.Remove(Id);
        }

        public override string ToString() => Id.ToString();
    }
}
