// Stand-in for the online room client's networked objects (Photon.Pun PhotonView, RPCs, callback behaviours, prefab pool), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Photon.Pun;

public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

/// <summary>Marks a method that PhotonView.RPC may call.</summary>
[AttributeUsage(AttributeTargets.Method)]
public class PunRPC : Attribute { }

public struct PhotonMessageInfo
{
    readonly int timeInt;
    public readonly Player Sender;
    public readonly PhotonView photonView;
    public PhotonMessageInfo(Player player, int timestamp, PhotonView view) { Sender = player; timeInt = timestamp; photonView = view; }
    public double SentServerTime => (uint)timeInt / 1000.0;
}

/// <summary>A networked object's identity: a view id that is the same for every player, and an owner.</summary>
public class PhotonView : MonoBehaviour
{
    internal static readonly List<PhotonView> Live = new();
    static readonly Dictionary<int, int> last = new();
    public int ViewID { get; set; }
    /// <summary>0 for a room object (the master client acts for it).</summary>
    public int OwnerActorNr { get; set; }
    public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr);
    public bool IsMine => !PhotonNetwork.InRoom || (OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber);

    void Awake() { if (!Live.Contains(this)) Live.Add(this); }
    void OnDestroy() => Live.Remove(this);

    internal static PhotonView Find(int id) => id == 0 ? null : Live.FirstOrDefault(v => v != null && v.ViewID == id);

    /// <summary>Next free id in the owner's range (owner * 1000 + 1..999), as every client numbers alike.</summary>
    internal static int Allocate(int owner)
    {
        last.TryGetValue(owner, out var n);
        for (int i = 0; i < 999; i++)
        {
            n = n % 999 + 1;
            if (Find(owner * 1000 + n) == null) { last[owner] = n; return owner * 1000 + n; }
        }
        throw new InvalidOperationException("All view ids of actor " + owner + " are in use.");
    }

    public void RPC(string methodName, RpcTarget target, params object[] parameters) => PhotonNetwork.Rpc(this, methodName, target, null, parameters);

    public void TransferOwnership(Player newOwner) => TransferOwnership(newOwner?.ActorNumber ?? 0);
    public void TransferOwnership(int newOwnerId) { OwnerActorNr = newOwnerId; PhotonNetwork.Own(this); }

    /// <summary>Calls the [PunRPC] method of that name on this object's behaviours; a trailing
    /// PhotonMessageInfo parameter receives the sender.</summary>
    internal void Invoke(string method, object[] args, Player sender)
    {
        var info = new PhotonMessageInfo(sender, PhotonNetwork.ServerTimestamp, this);
        bool found = false;
        foreach (var c in GetComponents<MonoBehaviour>())
            for (var t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == method && x.IsDefined(typeof(PunRPC), true) && Fits(x.GetParameters(), args));
                if (m == null) continue;
                found = true;
                try { m.Invoke(c, m.GetParameters().Length == args.Length ? args : args.Append(info).ToArray()); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                break;
            }
        if (!found) Debug.LogError($"PhotonView with ID {ViewID} has no [PunRPC] method \"{method}\" taking {args.Length} argument(s).");
    }

    static bool Fits(ParameterInfo[] ps, object[] args) =>
        ps.Length == args.Length || ps.Length == args.Length + 1 && ps[^1].ParameterType == typeof(PhotonMessageInfo);
}

public class MonoBehaviourPun : MonoBehaviour
{
    PhotonView view;
    public PhotonView photonView { get { if (view == null) view = GetComponent<PhotonView>(); return view; } }
}

/// <summary>Receives the room client's callbacks while enabled.</summary>
public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IConnectionCallbacks, IMatchmakingCallbacks, IInRoomCallbacks
{
    public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
    public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);
    public virtual void OnConnectedToMaster() { }
    public virtual void OnDisconnected(DisconnectCause cause) { }
    public virtual void OnCreateRoomFailed(short returnCode, string message) { }
    public virtual void OnJoinedRoom() { }
    public virtual void OnJoinRoomFailed(short returnCode, string message) { }
    public virtual void OnLeftRoom() { }
    public virtual void OnMasterClientSwitched(Player newMasterClient) { }
}

public interface IPunPrefabPool
{
    GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
    void Destroy(GameObject gameObject);
}

/// <summary>Prefabs by resource path, loaded once through Resources; instances come back inactive
/// so their views are numbered before they wake.</summary>
public class DefaultPool : IPunPrefabPool
{
    public readonly Dictionary<string, GameObject> ResourceCache = new();
    public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
    {
        if (!ResourceCache.TryGetValue(prefabId, out var res) || res == null) ResourceCache[prefabId] = res = Resources.Load<GameObject>(prefabId);
        if (res == null) { Debug.LogError($"DefaultPool failed to load \"{prefabId}\"."); return null; }
        bool was = res.activeSelf;
        if (was) res.SetActive(false);
        var instance = Object.Instantiate(res, position, rotation);
        if (was) res.SetActive(true);
        return instance;
    }
    public void Destroy(GameObject gameObject) => Object.Destroy(gameObject);
}
