// Stand-in for the online room service's data types (ExitGames.Client.Photon, Photon.Realtime), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace ExitGames.Client.Photon
{
    /// <summary>Property table: a missing key reads as null.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable() { }
        public Hashtable(IDictionary<object, object> from) : base(from) { }
        public new object this[object key]
        {
            get => key != null && TryGetValue(key, out var v) ? v : null;
            set => base[key] = value;
        }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new() { Reliability = true };
        public static readonly SendOptions SendUnreliable = new() { Reliability = false };
    }

    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }
}

namespace Photon.Realtime
{
    public enum ClientState { PeerCreated, Authenticating, Joining, Joined, Leaving, ConnectingToMasterServer, ConnectedToMasterServer, Disconnecting, Disconnected }
    public enum DisconnectCause { None, ExceptionOnConnect, Exception, ServerTimeout, ClientTimeout, DisconnectByServerLogic, DisconnectByClientLogic }
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

    /// <summary>Operation result codes the service answers failed joins with.</summary>
    public static class ErrorCode
    {
        public const short GameClosed = 32764, GameFull = 32765;
    }

    /// <summary>Rooms here are not listed in lobbies, so the lobby a room is made in changes nothing.</summary>
    public class TypedLobby
    {
        public string Name;
        public static readonly TypedLobby Default = new();
    }

    public class RoomOptions
    {
        public int MaxPlayers;
        public bool IsVisible = true, IsOpen = true, CleanupCacheOnLeave = true;
        public int PlayerTtl, EmptyRoomTtl;
        public Hashtable CustomRoomProperties;
    }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new();
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class Player
    {
        internal Room Room;
        internal Player(int actor, bool local) { ActorNumber = actor; IsLocal = local; }
        public int ActorNumber { get; internal set; }
        public bool IsLocal { get; }
        public string NickName { get; set; } = "";
        public string UserId { get; internal set; }
        /// <summary>Rooms here keep no inactive players: a leaver is removed at once.</summary>
        public bool IsInactive => false;
        public Hashtable CustomProperties { get; internal set; } = new();

        /// <summary>Outside a room the local player's properties are kept here and carried into the
        /// next room; inside, the service applies them (expected values checked) and tells everyone.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null)
        {
            if (propertiesToSet == null) return false;
            if (Room == null || !PhotonNetwork.InRoom)
            {
                if (!IsLocal) return false;
                Msg.Merge(CustomProperties, propertiesToSet);
                return true;
            }
            return PhotonNetwork.Send(new Msg { Op = "props", Actor = ActorNumber, Props = new Hashtable(propertiesToSet), Expected = expectedValues == null ? null : new Hashtable(expectedValues) });
        }

        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public class Room
    {
        internal Room(RoomSnap s) { Name = s.Name; max = s.Max; open = s.Open; MasterClientId = s.Master; CustomProperties = new Hashtable(s.Props); }
        int max; bool open;
        public string Name { get; }
        public int MasterClientId { get; internal set; }
        public Dictionary<int, Player> Players { get; } = new();
        public Hashtable CustomProperties { get; internal set; }
        public int MaxPlayers { get => max; set { max = value; Set("max", value); } }
        public bool IsOpen { get => open; set { open = value; Set("open", value ? 1 : 0); } }
        internal void Apply(string what, int value)
        {
            if (what == "max") max = value; else open = value != 0;
        }
        void Set(string what, int value) { if (PhotonNetwork.CurrentRoom == this) PhotonNetwork.Send(new Msg { Op = "set", Name = what, Code = value }); }

        public Player GetPlayer(int id) => Players.TryGetValue(id, out var p) ? p : null;

        /// <summary>Sent to the service; if the expected values still hold, the change comes back to
        /// every player, this one included, and shows in CustomProperties from the next frame.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null)
        {
            if (propertiesToSet == null || PhotonNetwork.CurrentRoom != this) return false;
            return PhotonNetwork.Send(new Msg { Op = "props", Props = new Hashtable(propertiesToSet), Expected = expectedValues == null ? null : new Hashtable(expectedValues) });
        }
        public override string ToString() => $"Room: '{Name}' {Players.Count}/{MaxPlayers}";
    }

    public interface IConnectionCallbacks
    {
        void OnConnectedToMaster();
        void OnDisconnected(DisconnectCause cause);
    }

    public interface IMatchmakingCallbacks
    {
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnLeftRoom();
    }

    public interface IInRoomCallbacks
    {
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }
}
