// Stand-in for the game's run, mode and level managers (RunManager, GameManager, GameDirector), written from the plug-in's calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>Host hook: the example starts the game through this, as the game's own launch would.</summary>
public static class GameStandIn
{
    /// <summary>Root of the game folder; saves go under its "saves" folder.</summary>
    public static string Folder { get; private set; } = Directory.GetCurrentDirectory();
    /// <summary>Host hook: creates the launch-time managers and loads the main menu.</summary>
    public static void Boot(string gameFolder = null)
    {
        if (gameFolder != null) Folder = gameFolder;
        if (RunManager.instance != null) return;
        var go = new GameObject("Game Managers");
        Object.DontDestroyOnLoad(go);
        go.AddComponent<DataDirector>(); go.AddComponent<GameManager>(); go.AddComponent<StatsManager>();
        go.AddComponent<SteamManager>(); go.AddComponent<PunManager>(); go.AddComponent<InputManager>();
        go.AddComponent<AudioManager>(); go.AddComponent<SessionManager>(); go.AddComponent<ProgressionManager>();
        go.AddComponent<BuildManager>(); go.AddComponent<CursorManager>(); go.AddComponent<ItemManager>();
        MenuManager.Create();
        var run = go.AddComponent<RunManager>();
        run.levelCurrent = run.levelMainMenu;
        SceneManager.LoadScene("Main");
    }
}

/// <summary>A level of the run: its name and the name shown on the loading screen.</summary>
public class Level
{
    public string name, NarrativeName;
    public bool HasGenerator;
    public Level(string name, bool generator) { this.name = name; NarrativeName = name.Replace("Level - ", ""); HasGenerator = generator; }
    public override string ToString() => name;
}

/// <summary>The run: which level is current, lives, progress, and switching levels (scene "Main").</summary>
public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public enum ChangeLevelType { Normal, RunLevel, Tutorial, LobbyMenu, MainMenu, Shop, Recording }
    public Level levelMainMenu = new("Level - Main Menu", false), levelLobbyMenu = new("Level - Lobby Menu", false),
        levelLobby = new("Level - Lobby", true), levelShop = new("Level - Shop", true), levelArena = new("Level - Arena", true),
        levelTutorial = new("Level - Tutorial", true);
    public List<Level> levels = new() { new("Level - Estate", true), new("Level - Laboratory", true), new("Level - Depot", true) };
    public Level levelCurrent;
    public int levelsCompleted, moonLevel;
    public List<EnemySetup> enemiesSpawned = new();
    private List<EnemySetup> enemiesSpawnedToDelete = new();
    private bool restarting, restartingDone, waitToChangeScene, lobbyJoin, levelFailed, gameOver, allPlayersDead,
        masterSwitched, levelIsShop, runStarted;
    private int runLives = 3, loadLevel, saveLevel, cosmeticWorldObjectBadLuckCount;
    private Level levelPrevious, previousRunLevel;
    private float cosmeticWorldObjectCooldown;

    void Awake() { instance = this; levelCurrent ??= levelMainMenu; SceneManager.sceneLoaded += (scene, mode) => { if (this) SceneLoaded(scene.name); }; }

    public bool IsRunLevel(Level level) => levels.Contains(level);
    public IEnumerable<Level> AllLevels => levels.Concat(new[] { levelMainMenu, levelLobbyMenu, levelLobby, levelShop, levelArena, levelTutorial });
    public void SetWaitToChangeScene(bool wait) => waitToChangeScene = wait;
    public void ResetProgress()
    {
        levelsCompleted = 0; runLives = 3; runStarted = false; gameOver = levelFailed = allPlayersDead = false;
        enemiesSpawned.Clear(); enemiesSpawnedToDelete.Clear(); UpdateMoonLevel();
    }
    public void UpdateMoonLevel() => moonLevel = levelsCompleted >= 15 ? 3 : levelsCompleted >= 10 ? 2 : levelsCompleted >= 5 ? 1 : 0;

    /// <summary>Picks the next level from the current one and loads it, unless waitToChangeScene holds the load.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
        levelPrevious = levelCurrent; levelFailed = _levelFailed;
        if (IsRunLevel(levelCurrent)) previousRunLevel = levelCurrent;
        Level next = levelCurrent;
        switch (_changeLevelType)
        {
            case ChangeLevelType.MainMenu: next = levelMainMenu; break;
            case ChangeLevelType.LobbyMenu: next = levelLobbyMenu; break;
            case ChangeLevelType.Shop: next = levelShop; break;
            case ChangeLevelType.Tutorial: next = levelTutorial; break;
            case ChangeLevelType.RunLevel: next = NextRunLevel(); break;
            default:
                if (_levelFailed && IsRunLevel(levelCurrent)) { gameOver = true; next = levelArena; }
                else if (levelCurrent == levelArena || levelCurrent == levelTutorial)
                { next = SemiFunc.IsMultiplayer() ? levelLobbyMenu : levelMainMenu; ResetProgress(); }
                else if (IsRunLevel(levelCurrent)) { if (_completedLevel) { levelsCompleted++; UpdateMoonLevel(); } next = _completedLevel ? levelShop : levelCurrent; }
                else if (levelCurrent == levelShop || levelCurrent == levelLobby) { runStarted = true; next = NextRunLevel(); }
                else next = levelLobby;
                break;
        }
        levelIsShop = next == levelShop;
        levelCurrent = next;
        var stats = StatsManager.instance;
        if (stats != null)
        {
            stats.runStats["level"] = levelsCompleted; stats.runStats["lives"] = runLives;
            if (gameOver) DataDirector.instance?.SaveDeleteCheck(false);
            else if (_completedLevel && stats.SaveFileIsReady) stats.SaveFileSave();
        }
        if (waitToChangeScene) return;
        LoadCurrent();
    }
    private Level NextRunLevel() => levels[Random.Range(0, levels.Count)];
    /// <summary>Loads scene "Main" for levelCurrent: through the room's master in multiplayer, locally otherwise.</summary>
    public void LoadCurrent()
    {
        restarting = true; restartingDone = false;
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
        {
            PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { "level", levelCurrent.name }, { "levelsCompleted", levelsCompleted } });
            PhotonNetwork.LoadLevel("Main");
        }
        else SceneManager.LoadScene("Main");
    }
    /// <summary>Builds a loaded scene's contents for levelCurrent, as the game's scene objects would be.</summary>
    private void SceneLoaded(string scene)
    {
        restarting = false; restartingDone = true; lobbyJoin = scene == "LobbyJoin";
        if (lobbyJoin) { new GameObject("Network Connect").AddComponent<NetworkConnect>(); return; }
        if (scene != "Main") return;
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
        {
            // A client follows the master's level (sent with the load); with none sent, a room's first scene is the lobby menu.
            var props = PhotonNetwork.CurrentRoom.CustomProperties;
            if (props["level"] is string name && AllLevels.FirstOrDefault(l => l.name == name) is Level sent) levelCurrent = sent;
            else if (levelCurrent == null || levelCurrent == levelMainMenu) levelCurrent = levelLobbyMenu;
            if (props["levelsCompleted"] is int done) levelsCompleted = done;
        }
        var level = levelCurrent ?? levelMainMenu;
        allPlayersDead = false;
        new GameObject("Game Director", typeof(Camera)).AddComponent<GameDirector>();
        new GameObject("Camera Overlay", typeof(Camera)).AddComponent<CameraOverlay>();
        HUDCanvas.Create(level);
        if (PhotonNetwork.InRoom) new GameObject("Network Manager").AddComponent<NetworkManager>();
        if (level.HasGenerator) new GameObject("Level Generator").AddComponent<LevelGenerator>();
        MenuManager.instance.PageCloseAll();
        if (level == levelMainMenu)
        {
            new GameObject("Main Menu Open").AddComponent<MainMenuOpen>();
            MenuManager.instance.PageOpen(MenuPageIndex.Main);
        }
        else if (level == levelLobbyMenu) MenuManager.instance.PageOpen(MenuPageIndex.Lobby);
    }
}

/// <summary>Mode of play (0 singleplayer, 1 multiplayer) and room limits.</summary>
public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public enum LobbyTypes { Private, Public, Friends }
    public int gameMode;
    public int maxPlayers = 6, maxPlayersPhoton = 6;
    public bool localTest;
    public LobbyTypes lobbyType = LobbyTypes.Private;
    private bool connectRandom;
    void Awake() => instance = this;
    public void SetGameMode(int mode) => gameMode = mode;
    public void SetConnectRandom(bool random) => connectRandom = random;
    public bool ConnectRandom => connectRandom;
    public void SetLobbyType(LobbyTypes type) => lobbyType = type;
    /// <summary>Sets the player limit; a room holds at most 20 of them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMaxPlayers(int max)
    {
        maxPlayers = max; maxPlayersPhoton = Mathf.Min(max, 20);
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) PhotonNetwork.CurrentRoom.MaxPlayers = (byte)maxPlayersPhoton;
    }
}

/// <summary>A level's state machine: Load until the level is built, then Start, then Main.</summary>
public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public enum gameState { Load, Start, Main, Outro, End, EndWait, Death }
    public gameState currentState = gameState.Load;
    public Camera MainCamera;
    private float stateTimer, departTimer;
    void Awake() { instance = this; MainCamera = GetComponent<Camera>(); }
    void Update()
    {
        var level = RunManager.instance.levelCurrent;
        if (currentState == gameState.Load && (level == null || !level.HasGenerator || LevelGenerator.Instance != null && LevelGenerator.Instance.Generated)) SetStart();
        if (currentState == gameState.Start && (stateTimer -= Time.deltaTime) <= 0) currentState = gameState.Main;
        // The truck leaves the shop, and the arena ends, five seconds into the level (the master decides).
        if (currentState == gameState.Main && (SemiFunc.RunIsShop() || SemiFunc.RunIsArena()) && SemiFunc.IsMasterClientOrSingleplayer()
            && departTimer < 5 && (departTimer += Time.deltaTime) >= 5) RunManager.instance.ChangeLevel(false, false);
    }
    /// <summary>The level is ready: the loading screen goes and the opening runs for half a second.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStart()
    {
        currentState = gameState.Start; stateTimer = .5f;
        if (LoadingUI.instance != null) LoadingUI.instance.gameObject.SetActive(false);
        if (HUD.instance != null) HUD.instance.Show();
    }
}
