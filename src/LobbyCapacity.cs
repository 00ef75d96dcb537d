/*
 * Joins a private, hidden Photon room named from a base name and an index, but only while a valid
 * Steam lobby exists, no game is running and random connection is off. Join records the
 * connection's room name and resets the shared roomIndex. JoinRoom then issues JoinOrCreateRoom
 * with the network password. Failed moves to the next indexed room and retries for as long as
 * LobbyRooms has more entries. SetMaximum applies Rules.MaximumPlayers to the game manager and the
 * owned Steam lobby, and the per-index capacity to the Photon room. Joined reapplies those limits
 * and, in some cases, loads the Main level.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using ZALDEDEX.ScoreRace.Core;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZALDEDEX.ScoreRace;

internal static class LobbyCapacity
{
    /// <summary>
    /// Index into LobbyRooms shared by Join, Failed and SetMaximum; Join resets it to 0 and only
    /// Failed increases it.
    /// </summary>
    private static int roomIndex;

    /// <summary>
    /// Room name read from the connection in Join; Failed retries only while it is non-empty.
    /// </summary>
    private static string baseRoom = "";

    private static Plugin P => Plugin.Instance;

    public static bool Active
    {
        get
        {
            // Active needs the plugin ready, no game running and a valid current Steam lobby;
            // given those, it is true only when connectRandom is false.
            if (P != null && P.Ready && !P.Game.Active && SteamManager.instance != null && Access.Read<Lobby>(SteamManager.instance, "currentLobby").Id.IsValid)
            {
                return !Access.Read<bool>(GameManager.instance, "connectRandom");
            }
            return false;
        }
    }

    public static bool SetMaximum(GameManager manager)
    {
        // Returns true without changing anything when the plugin is not ready, or when the game is
        // neither Protected nor Active; otherwise it applies the limits and returns false.
        if (P == null || !P.Ready || !P.Game.Protected && !Active)
        {
            return true;
        }
        manager.maxPlayers = Rules.MaximumPlayers;
        // Only the master client, inside a room and outside a game, sets the Photon room capacity,
        // using the capacity for the current roomIndex.
        if (!P.Game.Active && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
        {
            PhotonNetwork.CurrentRoom.MaxPlayers = LobbyRooms.Capacity(roomIndex);
        }
        if (SteamManager.instance != null)
        {
            Lobby lobby = Access.Read<Lobby>(SteamManager.instance, "currentLobby");
            // MaxMembers is written only when this Steam client owns the lobby.
            if (lobby.Id.IsValid && SteamClient.IsValid && lobby.IsOwnedBy(SteamClient.SteamId))
            {
                lobby.MaxMembers = Rules.MaximumPlayers;
            }
        }
        return false;
    }

    public static bool Join(NetworkConnect connection)
    {
        if (!Active)
        {
            return true;
        }
        // Normal state is captured before the room name on the connection is overwritten.
        P.Game.CaptureNormalState();
        baseRoom = Access.Read<string>(connection, "RoomName");
        roomIndex = 0;
        JoinRoom(connection, LobbyRooms.Name(baseRoom, roomIndex), LobbyRooms.Capacity(roomIndex));
        return false;
    }

    private static void JoinRoom(NetworkConnect connection, string name, byte maximum)
    {
        Access.Set(connection, "RoomName", name);
        // The password is set as a local player property before joining and also as a custom room
        // property, which applies if the room is created.
        PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { "PASSWORD", Access.Read<string>(DataDirector.instance, "networkPassword") } });
        PhotonNetwork.JoinOrCreateRoom(name, new RoomOptions
        {
            MaxPlayers = maximum,
            IsVisible = false,
            CustomRoomProperties = new Hashtable { { "PASSWORD", Access.Read<string>(DataDirector.instance, "networkPassword") } }
        }, DataDirector.instance.privateLobby);
    }

    public static bool Failed(NetworkConnect connection, short code)
    {
        if (P.Game.Active || P.Teams.Connecting)
        {
            return false;
        }
        // With LobbyRooms.Count of 3, failures with code 32765 move roomIndex from 0 to 1 to 2; a
        // third such failure finds 2 + 1 not below 3 and returns true. Any other code also returns
        // true.
        if (Active && roomIndex + 1 < LobbyRooms.Count && code == 32765 && baseRoom.Length > 0)
        {
            roomIndex++;
            JoinRoom(connection, LobbyRooms.Name(baseRoom, roomIndex), LobbyRooms.Capacity(roomIndex));
            return false;
        }
        return true;
    }

    public static void Joined()
    {
        if (!Active)
        {
            return;
        }
        SetMaximum(GameManager.instance);
        Lobby lobby = Access.Read<Lobby>(SteamManager.instance, "currentLobby");
        // A Photon master client who is in a room with index above 0, or who does not own the
        // Steam lobby, sets the run to the lobby menu level, sets game mode 1 and loads Main.
        if (roomIndex > 0 || !lobby.IsOwnedBy(SteamClient.SteamId))
        {
            if (PhotonNetwork.IsMasterClient)
            {
                RunManager.instance.levelCurrent = RunManager.instance.levelLobbyMenu;
                Access.Set(RunManager.instance, "waitToChangeScene", false);
                GameManager.instance.SetGameMode(1);
                PhotonNetwork.LoadLevel("Main");
            }
        }
    }
}
