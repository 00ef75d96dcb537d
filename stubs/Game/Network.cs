// Stand-in for the game's online glue (NetworkConnect, NetworkManager, PunManager, SteamManager), written from the plug-in's calls.
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>Lives in scene "LobbyJoin": connects to the room server and joins the lobby's room, then the master loads the lobby menu.</summary>
public class NetworkConnect : MonoBehaviourPunCallbacks
{
    private string RoomName = "";
    void Start()
    {
        var lobby = SteamManager.instance.CurrentLobby;
        RoomName = GameManager.instance.ConnectRandom || !lobby.Id.IsValid ? "" : lobby.Id.ToString();
        PhotonNetwork.AutomaticallySyncScene = true;
        PhotonNetwork.LocalPlayer.NickName = SteamClient.IsValid ? SteamClient.Name : "Player";
        if (PhotonNetwork.IsConnectedAndReady) OnConnectedToMaster();
        else if (!PhotonNetwork.IsConnected) PhotonNetwork.ConnectUsingSettings();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnConnectedToMaster() => TryJoiningRoom();
    /// <summary>Joins (or creates) the room named after the lobby, with the lobby's password.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryJoiningRoom()
    {
        if (RoomName.Length == 0) RoomName = "Room-" + Random.Range(100000, 999999);
        string password = DataDirector.instance.NetworkPassword;
        PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { "PASSWORD", password } });
        PhotonNetwork.JoinOrCreateRoom(RoomName, new RoomOptions
        {
            MaxPlayers = (byte)GameManager.instance.maxPlayersPhoton, IsVisible = GameManager.instance.ConnectRandom,
            CustomRoomProperties = new Hashtable { { "PASSWORD", password } }
        }, DataDirector.instance.privateLobby);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnJoinedRoom()
    {
        GameManager.instance.SetGameMode(1);
        if (!PhotonNetwork.IsMasterClient) return;
        GameManager.instance.SetMaxPlayers(GameManager.instance.maxPlayers);
        var run = RunManager.instance;
        run.levelCurrent = run.levelLobbyMenu;
        run.SetWaitToChangeScene(false);
        run.LoadCurrent();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnCreateRoomFailed(short returnCode, string message) => Fail("Creating the room failed: " + message);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnJoinRoomFailed(short returnCode, string message) => Fail("Joining the room failed: " + message);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDisconnected(DisconnectCause cause) => Fail("Disconnected: " + cause);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { }
    void Fail(string why) { Debug.Log(why); SemiFunc.LeaveToMainMenu(); }
}

/// <summary>In a multiplayer level: the host leaving or a lost connection sends everyone back to the main menu.</summary>
public class NetworkManager : MonoBehaviourPunCallbacks
{
    public static NetworkManager instance;
    void Awake() => instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnMasterClientSwitched(Player newMasterClient)
    {
        Debug.Log("The host left the game.");
        SemiFunc.LeaveToMainMenu();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDisconnected(DisconnectCause cause)
    {
        if (!SemiFunc.IsMainMenu()) SemiFunc.LeaveToMainMenu();
    }
}

/// <summary>Room-wide game actions, such as filling the truck with the bought items.</summary>
public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    void Awake() => instance = this;
    /// <summary>Places each purchased item at a free truck volume of its kind.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TruckPopulateItemVolumes()
    {
        var items = ItemManager.instance;
        if (items == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        var free = items.itemVolumes.Where(v => v != null).ToList();
        foreach (var item in items.purchasedItems)
        {
            var volume = free.FirstOrDefault(v => v.itemVolume == item.itemVolume);
            if (volume == null) continue;
            free.Remove(volume);
            if (SemiFunc.IsMultiplayer()) PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, volume.transform.position, volume.transform.rotation * item.spawnRotationOffset);
            else Object.Instantiate(item.prefab.Prefab, volume.transform.position, volume.transform.rotation * item.spawnRotationOffset);
        }
    }
}

/// <summary>The platform lobby the players are in: hosting, joining, locking and leaving it.</summary>
public class SteamManager : MonoBehaviour
{
    public static SteamManager instance;
    private Lobby currentLobby;
    public Lobby CurrentLobby => currentLobby;
    void Awake() { instance = this; SteamFriends.OnGameLobbyJoinRequested += (lobby, friend) => JoinLobby(lobby.Id); }
    /// <summary>Creates a private lobby for the room's players; the returned task ends once it exists.</summary>
    public async Task<bool> HostLobby()
    {
        if (!SteamClient.IsValid) return false;
        var lobby = await SteamMatchmaking.CreateLobbyAsync(GameManager.instance.maxPlayers);
        if (!lobby.HasValue) return false;
        currentLobby = lobby.Value;
        currentLobby.SetPrivate(); currentLobby.SetJoinable(true);
        return true;
    }
    /// <summary>Joins a host's lobby, then its room (scene "LobbyJoin").</summary>
    public void JoinLobby(SteamId id) => StartCoroutine(Join(id));
    IEnumerator Join(SteamId id)
    {
        var task = SteamMatchmaking.JoinLobbyAsync(id);
        while (!task.IsCompleted) yield return null;
        if (!task.Result.HasValue) yield break;
        LeaveLobby();
        currentLobby = task.Result.Value;
        MenuManager.instance.PageCloseAll();
        GameManager.instance.SetGameMode(1); GameManager.instance.SetConnectRandom(false);
        SceneManager.LoadScene("LobbyJoin");
    }
    /// <summary>Closes the lobby to new players once a run starts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LockLobby() { if (currentLobby.Id.IsValid && currentLobby.IsOwnedBy(SteamClient.SteamId)) currentLobby.SetJoinable(false); }
    public void UnlockLobby(bool _open) { if (currentLobby.Id.IsValid && currentLobby.IsOwnedBy(SteamClient.SteamId)) currentLobby.SetJoinable(true); }
    public void LeaveLobby() { if (currentLobby.Id.IsValid) currentLobby.Leave(); currentLobby = default; }
}
