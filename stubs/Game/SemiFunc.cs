// Stand-in for the game's helper functions (SemiFunc: menu actions, run and network queries, input), written from the plug-in's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public static partial class SemiFunc
{
    /// <summary>Singleplayer from the title: a new save file and a first run level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void MenuActionSingleplayerGame()
    {
        MainMenuSetSingleplayer();
        RunManager.instance.ResetProgress();
        StatsManager.instance.SaveFileCreate();
        if (ProgressionManager.instance != null) ProgressionManager.instance.runsStarted++;
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
    }
    /// <summary>Hosting from the region page: a private lobby with a new save file, then its room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void MenuActionHostGame()
    {
        MainMenuSetMultiplayer();
        var game = GameManager.instance;
        game.SetConnectRandom(false); game.SetLobbyType(GameManager.LobbyTypes.Private); game.SetMaxPlayers(6); game.localTest = false;
        RunManager.instance.ResetProgress();
        StatsManager.instance.SaveFileCreate();
        MenuManager.instance.PageCloseAll();
        MainMenuOpen.instance.NetworkConnect();
    }
    /// <summary>A public game: a random room in the picked region.</summary>
    public static void MenuActionRandomGame()
    {
        MainMenuSetMultiplayer();
        GameManager.instance.SetConnectRandom(true); GameManager.instance.SetLobbyType(GameManager.LobbyTypes.Public);
        MenuManager.instance.PageCloseAll();
        MainMenuOpen.instance.NetworkConnect();
    }
    public static void MainMenuSetSingleplayer() => GameManager.instance.SetGameMode(0);
    public static void MainMenuSetMultiplayer() => GameManager.instance.SetGameMode(1);
    /// <summary>Leaves the room and the lobby and loads the main menu.</summary>
    public static void LeaveToMainMenu()
    {
        var run = RunManager.instance;
        if (run == null) return;
        run.levelCurrent = run.levelMainMenu; run.SetWaitToChangeScene(false);
        GameManager.instance.SetGameMode(0); GameManager.instance.SetConnectRandom(false);
        SteamManager.instance?.LeaveLobby();
        if (PhotonNetwork.IsConnected) PhotonNetwork.Disconnect();
        MenuManager.instance?.PageCloseAll();
        SceneManager.LoadScene("Main");
    }

    static Level Current => RunManager.instance != null ? RunManager.instance.levelCurrent : null;
    public static bool IsMainMenu() => Current != null && Current == RunManager.instance.levelMainMenu;
    public static bool RunIsLobbyMenu() => Current != null && Current == RunManager.instance.levelLobbyMenu;
    public static bool RunIsLobby() => Current != null && Current == RunManager.instance.levelLobby;
    public static bool RunIsShop() => Current != null && Current == RunManager.instance.levelShop;
    public static bool RunIsArena() => Current != null && Current == RunManager.instance.levelArena;
    public static bool RunIsTutorial() => Current != null && Current == RunManager.instance.levelTutorial;
    public static bool RunIsLevel() => Current != null && RunManager.instance.IsRunLevel(Current);
    public static bool IsMultiplayer() => GameManager.instance != null && GameManager.instance.gameMode == 1;
    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;
    public static bool IsNotMasterClient() => IsMultiplayer() && !PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    /// <summary>The mouse position in the menu canvas's own space.</summary>
    public static Vector2 UIMousePosToUIPos()
    {
        var canvas = MenuManager.instance != null ? MenuManager.instance.Canvas : null;
        if (canvas == null) return Input.mousePosition;
        Vector3 local = canvas.InverseTransformPoint(Input.mousePosition);
        return new Vector2(local.x, local.y);
    }
    public static bool InputDown(InputKey key) => InputManager.instance != null && InputManager.instance.KeyDown(key);
    public static bool InputHold(InputKey key) => InputManager.instance != null && InputManager.instance.KeyHold(key);
    public static bool InputUp(InputKey key) => InputManager.instance != null && InputManager.instance.KeyUp(key);
}
