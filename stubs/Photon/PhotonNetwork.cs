// Stand-in for the online room client (Photon.Pun PhotonNetwork): connection, rooms, callbacks, events, server time, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Photon.Pun;

public static class PhotonNetwork
{
    static Link link;
    static bool offline;
    static ClientState state = ClientState.PeerCreated;
    static long offset;
    static readonly List<object> targets = new();
    static GameObject handler;
    const string SceneKey = "curScn";

    public static Player LocalPlayer { get; } = new(-1, true);
    public static Room CurrentRoom { get; private set; }
    public static bool AutomaticallySyncScene { get; set; }
    public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();
    public static bool IsConnected => state != ClientState.PeerCreated && state != ClientState.Disconnected;
    public static bool IsConnectedAndReady => state == ClientState.ConnectedToMasterServer || state == ClientState.Joined;
    public static bool InRoom => state == ClientState.Joined && CurrentRoom != null;
    public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
    public static Player MasterClient => InRoom ? CurrentRoom.GetPlayer(CurrentRoom.MasterClientId) : null;
    public static Player[] PlayerList => InRoom ? CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray() : Array.Empty<Player>();
    public static IEnumerable<PhotonView> PhotonViewCollection => PhotonView.Live.Where(v => v != null && v.ViewID != 0).ToArray();

    /// <summary>The service's clock in milliseconds (a real clock, wrapping like an int), and in seconds.</summary>
    public static int ServerTimestamp => (int)(RoomServer.Now + offset);
    public static double Time => (uint)ServerTimestamp / 1000.0;

    /// <summary>Offline: a private room service in this process; the same calls work, alone.</summary>
    public static bool OfflineMode
    {
        get => offline;
        set
        {
            if (value == offline) return;
            if (value && IsConnected) { Debug.LogError("Can't start OFFLINE mode while connected!"); return; }
            if (value) Open(true); else Drop(DisconnectCause.DisconnectByClientLogic);
        }
    }

    public static bool ConnectUsingSettings() => !IsConnected && Open(false);

    static bool Open(bool alone)
    {
        offline = alone;
        LocalPlayer.UserId ??= Guid.NewGuid().ToString();
        state = ClientState.ConnectingToMasterServer;
        link = Link.Open(alone);
        if (handler == null) { handler = new GameObject("PhotonMono"); Object.DontDestroyOnLoad(handler); handler.AddComponent<PhotonHandler>(); }
        return Send(new Msg { Op = "hello", Name = LocalPlayer.NickName, Data = LocalPlayer.UserId });
    }

    public static void Disconnect()
    {
        if (!IsConnected || state == ClientState.Disconnecting) return;
        state = ClientState.Disconnecting;
        Send(new Msg { Op = "bye" });
    }

    /// <summary>Rooms are not listed in lobbies here, so typedLobby changes nothing.</summary>
    public static bool JoinOrCreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby)
    {
        if (string.IsNullOrEmpty(roomName)) return false;
        if (state != ClientState.ConnectedToMasterServer) { Debug.LogError("JoinOrCreateRoom can't be sent now: client is " + state); return false; }
        var o = roomOptions ?? new RoomOptions();
        state = ClientState.Joining;
        var me = new PlayerSnap { Nick = LocalPlayer.NickName, User = LocalPlayer.UserId, Props = new Hashtable(LocalPlayer.CustomProperties) };
        return Send(new Msg
        {
            Op = "join", Name = roomName,
            Data = new RoomSnap { Max = o.MaxPlayers, Open = o.IsOpen, Props = new Hashtable(o.CustomRoomProperties ?? new Hashtable()), Players = { me } }
        });
    }

    /// <summary>Rooms here keep no inactive players, so becomeInactive changes nothing.</summary>
    public static bool LeaveRoom(bool becomeInactive = true)
    {
        if (!InRoom) return false;
        state = ClientState.Leaving;
        return Send(new Msg { Op = "leave" });
    }

    public static bool SetMasterClient(Player masterClientPlayer) =>
        InRoom && masterClientPlayer != null && CurrentRoom.Players.ContainsKey(masterClientPlayer.ActorNumber) && Send(new Msg { Op = "master", Actor = masterClientPlayer.ActorNumber });

    /// <summary>
    /// sendOptions is ignored here, and of raiseEventOptions only Receivers and TargetActors are
    /// passed on; in PUN, sendOptions chooses reliable or unreliable sending, and CachingOption can
    /// keep an event on the server for players who join later.
    /// </summary>
    public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
    {
        if (!InRoom) return false;
        raiseEventOptions ??= RaiseEventOptions.Default;
        return Send(new Msg { Op = "event", Code = eventCode, Data = eventContent, Group = (int)raiseEventOptions.Receivers, To = raiseEventOptions.TargetActors });
    }

    public static void AddCallbackTarget(object target) { if (target != null && !targets.Contains(target)) targets.Add(target); }
    public static void RemoveCallbackTarget(object target) => targets.Remove(target);

    /// <summary>Loads the scene here; with AutomaticallySyncScene the master's load is repeated by
    /// everyone in the room (through a room property).</summary>
    public static void LoadLevel(string levelName)
    {
        if (AutomaticallySyncScene && IsMasterClient) CurrentRoom.SetCustomProperties(new Hashtable { { SceneKey, levelName } });
        SceneManager.LoadSceneAsync(levelName);
    }

    /// <summary>
    /// group and data are ignored here, as they are in Instantiate, so the made object gets no
    /// instantiation data and no interest group; PUN hands data to the object's
    /// PhotonView.InstantiationData and puts its views in that group.
    /// </summary>
    public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
    {
        if (IsMasterClient) return Spawn(prefabName, position, rotation, 0, null);
        Debug.LogError("InstantiateRoomObject needs a room and the master client.");
        return null;
    }

    /// <summary>An object owned by the local player, made for everyone in the room (alone: here only).</summary>
    public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
        InRoom ? Spawn(prefabName, position, rotation, LocalPlayer.ActorNumber, null) : PrefabPool.Instantiate(prefabName, position, rotation) is { } go ? Activate(go) : null;
    /// <summary>
    /// Outside a room, Instantiate makes the object here alone, with no view ids; PUN instead logs
    /// an error and returns null when the client is not in a room.
    /// </summary>
    static GameObject Activate(GameObject go) { go.SetActive(true); return go; }

    /// <summary>Makes the object with its views numbered; a local spawn is announced to the others,
    /// who make the same object under the same view ids.</summary>
    static GameObject Spawn(string prefab, Vector3 position, Quaternion rotation, int owner, int[] ids)
    {
        var go = PrefabPool.Instantiate(prefab, position, rotation);
        if (go == null) return null;
        var views = go.GetComponentsInChildren<PhotonView>(true);
        bool mine = ids == null;
        ids ??= views.Select(_ => PhotonView.Allocate(owner)).ToArray();
        for (int i = 0; i < views.Length && i < ids.Length; i++) { views[i].ViewID = ids[i]; views[i].OwnerActorNr = owner; }
        if (mine) Send(new Msg { Op = "inst", Name = prefab, Code = owner, Data = new object[] { position, rotation, ids } });
        go.SetActive(true);
        return go;
    }

    public static void Destroy(GameObject targetGo)
    {
        if (targetGo == null) return;
        var view = targetGo.GetComponent<PhotonView>();
        if (InRoom && view != null)
        {
            if (!view.IsMine && !IsMasterClient) { Debug.LogError("Failed to network-remove " + targetGo.name + ": neither owner nor master client."); return; }
            Send(new Msg { Op = "destroy", Code = view.ViewID });
        }
        PrefabPool.Destroy(targetGo);
    }

    internal static void Rpc(PhotonView view, string method, RpcTarget target, Player player, object[] args)
    {
        args ??= Array.Empty<object>();
        var m = new Msg { Op = "rpc", Code = view.ViewID, Name = method, Data = args, Group = (int)ReceiverGroup.Others };
        // Alone (outside a room) an RPC runs here only, and one for the others nowhere.
        if (!InRoom) { if (target != RpcTarget.Others && target != RpcTarget.OthersBuffered) view.Invoke(method, args, null); return; }
        if (player != null) { if (player.IsLocal) view.Invoke(method, args, LocalPlayer); else { m.To = new[] { player.ActorNumber }; Send(m); } return; }
        switch (target)
        {
            // Buffered targets act like their unbuffered ones here, because the message carries no
            // buffering flag; PUN keeps buffered RPCs on the server and runs them for players who
            // join later.
            case RpcTarget.All: case RpcTarget.AllBuffered: view.Invoke(method, args, LocalPlayer); Send(m); break;
            case RpcTarget.AllViaServer: case RpcTarget.AllBufferedViaServer: m.Group = (int)ReceiverGroup.All; Send(m); break;
            case RpcTarget.MasterClient: if (IsMasterClient) view.Invoke(method, args, LocalPlayer); else { m.Group = (int)ReceiverGroup.MasterClient; Send(m); } break;
            default: Send(m); break;
        }
    }

    internal static void Own(PhotonView view) { if (InRoom) Send(new Msg { Op = "own", Code = view.ViewID, Data = view.OwnerActorNr }); }

    internal static bool Send(Msg m) { if (link == null) return false; link.Send(m); return true; }

    static void Each<T>(Action<T> call)
    {
        foreach (var t in targets.ToArray())
            if (t is T x && !(t is Object o && o == null)) call(x);
    }

    static void Drop(DisconnectCause cause)
    {
        bool was = IsConnected;
        link = null; offline = false; CurrentRoom = null;
        LocalPlayer.ActorNumber = -1; LocalPlayer.Room = null;
        state = ClientState.Disconnected;
        if (was) Each<IConnectionCallbacks>(c => c.OnDisconnected(cause));
    }

    /// <summary>Runs once a frame: applies what the service sent and raises the callbacks.</summary>
    internal static void Dispatch()
    {
        while (link != null && link.Inbox.TryDequeue(out var m)) Apply(m);
    }

    static void Apply(Msg m)
    {
        var room = CurrentRoom;
        switch (m.Op)
        {
            case "ready":
                if (!offline) offset = (long)m.Data - RoomServer.Now;
                state = ClientState.ConnectedToMasterServer;
                Each<IConnectionCallbacks>(c => c.OnConnectedToMaster());
                break;
            case "joined":
                var s = (RoomSnap)m.Data;
                room = CurrentRoom = new Room(s);
                LocalPlayer.ActorNumber = m.Actor;
                foreach (var p in s.Players) Add(room, p);
                state = ClientState.Joined;
                // Only OnJoinedRoom is raised, even when this join made the room; PUN raises
                // OnCreatedRoom first on the client that created it.
                Each<IMatchmakingCallbacks>(c => c.OnJoinedRoom());
                SyncScene(room.CustomProperties);
                break;
            case "joinfail":
                state = ClientState.ConnectedToMasterServer;
                Each<IMatchmakingCallbacks>(c => c.OnJoinRoomFailed((short)m.Code, m.Name));
                break;
            case "left":
                CurrentRoom = null; LocalPlayer.ActorNumber = -1; LocalPlayer.Room = null;
                state = ClientState.ConnectedToMasterServer;
                Each<IMatchmakingCallbacks>(c => c.OnLeftRoom());
                Each<IConnectionCallbacks>(c => c.OnConnectedToMaster());
                break;
            case "bye": Drop(DisconnectCause.DisconnectByClientLogic); break;
        }
        if (room == null || state != ClientState.Joined) return;
        switch (m.Op)
        {
            // A player who enters or leaves only changes the player table here, and property
            // changes raise nothing; PUN raises OnPlayerEnteredRoom, OnPlayerLeftRoom,
            // OnRoomPropertiesUpdate and OnPlayerPropertiesUpdate on its callback targets.
            case "enter": Add(room, (PlayerSnap)m.Data); break;
            case "gone": if (room.Players.TryGetValue(m.Actor, out var gone)) { room.Players.Remove(m.Actor); gone.Room = null; } break;
            case "props" when m.Actor == 0: Msg.Merge(room.CustomProperties, m.Props); SyncScene(m.Props); break;
            case "props": if (room.GetPlayer(m.Actor) is { } who) Msg.Merge(who.CustomProperties, m.Props); break;
            case "set": room.Apply(m.Name, m.Code); break;
            case "master": room.MasterClientId = m.Actor; var master = room.GetPlayer(m.Actor); Each<IInRoomCallbacks>(c => c.OnMasterClientSwitched(master)); break;
            case "event": var e = new EventData { Code = (byte)m.Code, Sender = m.Actor, CustomData = m.Data }; Each<IOnEventCallback>(c => c.OnEvent(e)); break;
            case "rpc": PhotonView.Find(m.Code)?.Invoke(m.Name, (object[])m.Data, room.GetPlayer(m.Actor)); break;
            case "inst": var a = (object[])m.Data; Spawn(m.Name, (Vector3)a[0], (Quaternion)a[1], m.Code, (int[])a[2]); break;
            case "destroy": if (PhotonView.Find(m.Code) is { } dead) PrefabPool.Destroy(dead.gameObject); break;
            case "own": if (PhotonView.Find(m.Code) is { } owned) owned.OwnerActorNr = (int)m.Data; break;
        }
    }

    static Player Add(Room room, PlayerSnap p)
    {
        var player = p.Actor == LocalPlayer.ActorNumber ? LocalPlayer : new Player(p.Actor, false);
        player.NickName = p.Nick ?? ""; player.UserId = p.User; player.CustomProperties = new Hashtable(p.Props); player.Room = room;
        return room.Players[p.Actor] = player;
    }

    static void SyncScene(Hashtable changed)
    {
        if (AutomaticallySyncScene && !IsMasterClient && changed[SceneKey] is string scene) SceneManager.LoadSceneAsync(scene);
    }
}

/// <summary>The per-frame pump of the room client, on a hidden object that survives scene loads.</summary>
internal sealed class PhotonHandler : MonoBehaviour
{
    void Update() => PhotonNetwork.Dispatch();
}
