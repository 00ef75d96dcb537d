// Stand-in for the game's menus (MenuManager, its pages and buttons, the menu cursor, MainMenuOpen), written from the plug-in's calls.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public enum MenuPageIndex { Main, Regions, Lobby, Esc, Settings }

/// <summary>Opens and closes the menu pages on the persistent menu canvas; Escape opens the pause page in a level.</summary>
public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public enum MenuClickEffectType { Action, Confirm, Deny, Dud, Tick }
    private MenuPage currentMenuPage;
    private readonly List<MenuPage> pages = new();
    public RectTransform Canvas;
    public int Clicks, Hovers;
    float clickCooldown;
    public bool AnyPageOpen => pages.Any(p => p != null);
    public static void Create()
    {
        var go = new GameObject("Menu Canvas", typeof(RectTransform), typeof(Canvas));
        Object.DontDestroyOnLoad(go);
        var canvas = go.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 10;
        var rect = go.GetComponent<RectTransform>(); rect.sizeDelta = new Vector2(Screen.width, Screen.height);
        go.AddComponent<MenuManager>().Canvas = rect;
        var cursor = new GameObject("Menu Cursor", typeof(RectTransform));
        cursor.transform.SetParent(go.transform, false);
        var pointer = new GameObject("Pointer", typeof(RectTransform), typeof(Image));
        pointer.transform.SetParent(cursor.transform, false); pointer.GetComponent<Image>().raycastTarget = false; pointer.SetActive(false);
        cursor.AddComponent<MenuCursor>();
    }
    void Awake() => instance = this;
    void Update()
    {
        clickCooldown -= Time.unscaledDeltaTime;
        pages.RemoveAll(p => p == null);
        if (currentMenuPage == null) currentMenuPage = pages.LastOrDefault();
        if (!SemiFunc.InputDown(InputKey.Menu) || SemiFunc.IsMainMenu() || SemiFunc.RunIsLobbyMenu() || RunManager.instance == null) return;
        if (currentMenuPage != null && currentMenuPage.GetComponent<MenuPageEsc>() != null) PageCloseAll();
        else if (!AnyPageOpen && GameDirector.instance != null && GameDirector.instance.currentState != GameDirector.gameState.Load) PageOpen(MenuPageIndex.Esc);
    }
    /// <summary>Builds the page and makes it current; other pages close unless it is added on top.</summary>
    public MenuPage PageOpen(MenuPageIndex index, bool addedPageOnTop = false)
    {
        if (!addedPageOnTop) PageCloseAll();
        var go = new GameObject("Menu Page " + index, typeof(RectTransform));
        go.transform.SetParent(Canvas, false);
        var page = go.AddComponent<MenuPage>(); page.menuPageIndex = index;
        switch (index)
        {
            case MenuPageIndex.Main: go.AddComponent<MenuPageMain>(); break;
            case MenuPageIndex.Regions: go.AddComponent<MenuPageRegions>(); break;
            case MenuPageIndex.Lobby: go.AddComponent<MenuPageLobby>(); break;
            case MenuPageIndex.Esc: go.AddComponent<MenuPageEsc>(); break;
            case MenuPageIndex.Settings: go.AddComponent<MenuPageSettings>(); break;
        }
        pages.Add(page); currentMenuPage = page;
        return page;
    }
    public void PageClose(MenuPage page) { if (page == null) return; page.Close(); pages.Remove(page); if (currentMenuPage == page) currentMenuPage = pages.LastOrDefault(p => p != null); }
    public void PageCloseAll() { foreach (var p in pages.ToArray()) PageClose(p); currentMenuPage = null; }
    /// <summary>
    /// In this stub a hover only raises the Hovers count and ignores pitch and volume, unlike the
    /// game's menu, which plays its hover sound.
    /// </summary>
    public void MenuEffectHover(float pitch = -1f, float volume = -1f) => Hovers++;
    /// <summary>
    /// In this stub a click only raises the Clicks count and starts a short cooldown; the effect
    /// type, page, pitch and volume are ignored, while the game's menu plays a sound chosen by the
    /// effect type.
    /// </summary>
    public void MenuEffectClick(MenuClickEffectType type, MenuPage parentPage = null, float pitch = -1f, float volume = -1f, bool overrideCooldown = false)
    {
        if (!overrideCooldown && clickCooldown > 0) return;
        Clicks++; clickCooldown = .05f;
    }
    /// <summary>A label on a page (or any parent).</summary>
    public static TMP_FontAsset Font;
    public static TextMeshProUGUI Label(Transform parent, string name, string text, float y, float size = 24f, float width = 600f)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        go.transform.localPosition = new Vector3(0, y, 0);
        go.GetComponent<RectTransform>().sizeDelta = new Vector2(width, size * 1.6f);
        var label = go.GetComponent<TextMeshProUGUI>();
        if (Font == null) { Font = ScriptableObject.CreateInstance<TMP_FontAsset>(); Font.name = "Menu Font"; Object.DontDestroyOnLoad(Font); }
        label.font = Font; label.raycastTarget = false; label.text = text; label.fontSize = size; label.alignment = TextAlignmentOptions.Center;
        return label;
    }
}

/// <summary>A menu page: its selectable elements and its open/close state.</summary>
public class MenuPage : MonoBehaviour
{
    public enum PageState { Opening, Active, Inactive, Closing, Handling_Page, Closing_Page }
    public MenuPageIndex menuPageIndex;
    private PageState currentPageState = PageState.Opening;
    private List<MenuSelectableElement> selectableElements = new();
    private float bottomElementYPos;
    public PageState State => currentPageState;
    public IReadOnlyList<MenuSelectableElement> SelectableElements => selectableElements;
    void Update() { if (currentPageState == PageState.Opening) currentPageState = PageState.Active; }
    /// <summary>Adds a button at height y whose click runs the action.</summary>
    public MenuButton AddButton(string label, float y, UnityAction action)
    {
        var go = new GameObject("Menu Button - " + label, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(transform, false);
        go.transform.localPosition = new Vector3(0, y, 0);
        go.GetComponent<RectTransform>().sizeDelta = new Vector2(300, 40);
        go.GetComponent<Image>().color = new Color(0, 0, 0, 0);
        MenuManager.Label(go.transform, "Label", label, 0, 24, 300);
        var button = go.AddComponent<MenuButton>();
        button.buttonTextString = label; button.action = action; button.SetOriginalPosition(new Vector2(0, y));
        selectableElements.Add(go.AddComponent<MenuSelectableElement>());
        bottomElementYPos = Mathf.Min(bottomElementYPos, y);
        return button;
    }
    public void Close() { currentPageState = PageState.Closing; Destroy(gameObject); }
}

public class MenuSelectableElement : MonoBehaviour { }

/// <summary>A menu button: hover under the pointer, and a click (the uGUI Button's) that runs its page action.</summary>
public class MenuButton : MonoBehaviour
{
    public string buttonTextString = "";
    public UnityAction action;
    private Vector2 originalButtonPosition;
    private bool disabled;
    private bool hovering, hoverRegistered;
    private RectTransform rect;
    void Awake() { rect = GetComponent<RectTransform>(); GetComponent<Button>().onClick.AddListener(OnSelect); }
    public void SetOriginalPosition(Vector2 position) => originalButtonPosition = position;
    public bool Hovering => hovering;
    void Update()
    {
        hoverRegistered = false;
        if (RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition)) RegisterHover();
        ProcessHover();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterHover() => hoverRegistered = true;
    /// <summary>Hover starts (with its sound) or ends; the button lifts slightly while hovered.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessHover()
    {
        if (hoverRegistered && !hovering && !disabled) MenuManager.instance?.MenuEffectHover();
        hovering = hoverRegistered && !disabled;
        transform.localPosition = new Vector3(transform.localPosition.x, originalButtonPosition.y + (hovering ? 2 : 0), 0);
    }
    /// <summary>The click: runs the page action unless the button is disabled.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelect()
    {
        if (disabled || !gameObject.activeInHierarchy) return;
        MenuManager.instance?.MenuEffectClick(MenuManager.MenuClickEffectType.Action, GetComponentInParent<MenuPage>());
        action?.Invoke();
    }
}

/// <summary>The menu pointer, shown while a menu or an overlay asks for it.</summary>
public class MenuCursor : MonoBehaviour
{
    public static MenuCursor instance;
    float showTimer;
    void Awake() => instance = this;
    public void Show() => showTimer = .1f;
    void Update()
    {
        showTimer -= Time.unscaledDeltaTime;
        bool show = showTimer > 0 || MenuManager.instance != null && MenuManager.instance.AnyPageOpen;
        var pointer = transform.GetChild(0).gameObject;
        if (pointer.activeSelf != show) pointer.SetActive(show);
        transform.localPosition = SemiFunc.UIMousePosToUIPos();
    }
}

/// <summary>The title page: Tutorial, Singleplayer, Host Game, Public Game, Settings, Quit.</summary>
public class MenuPageMain : MonoBehaviour
{
    public static MenuPageMain instance;
    public MenuButton tutorialButton;
    private bool tutorialButtonBlinkActive;
    MenuPage page;
    void Awake()
    {
        instance = this; page = GetComponent<MenuPage>();
        MenuManager.Label(transform, "Title", "MAIN MENU", 220, 40);
        tutorialButton = page.AddButton("Tutorial", 150, ButtonEventTutorial);
        page.AddButton("Singleplayer", 100, ButtonEventSinglePlayer);
        page.AddButton("Host Game", 50, ButtonEventHostGame);
        page.AddButton("Public Game", 0, ButtonEventPlayRandom);
        page.AddButton("Settings", -50, ButtonEventSettings);
        page.AddButton("Quit", -100, ButtonEventQuit);
    }
    /// <summary>The tutorial button blinks until a first run has been played.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => tutorialButtonBlinkActive = ProgressionManager.instance == null || ProgressionManager.instance.runsStarted == 0;
    void Update()
    {
        if (tutorialButtonBlinkActive && tutorialButton != null)
            tutorialButton.GetComponentInChildren<TextMeshProUGUI>().alpha = Mathf.PingPong(Time.unscaledTime, 1f) * .5f + .5f;
    }
    void ButtonEventTutorial() { SemiFunc.MainMenuSetSingleplayer(); RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.Tutorial); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void ButtonEventSinglePlayer() => SemiFunc.MenuActionSingleplayerGame();
    void ButtonEventHostGame() => MenuManager.instance.PageOpen(MenuPageIndex.Regions).GetComponent<MenuPageRegions>().SetType(MenuPageRegions.Kind.HostGame);
    void ButtonEventPlayRandom() => MenuManager.instance.PageOpen(MenuPageIndex.Regions).GetComponent<MenuPageRegions>().SetType(MenuPageRegions.Kind.PlayRandom);
    void ButtonEventSettings() => MenuManager.instance.PageOpen(MenuPageIndex.Settings);
    void ButtonEventQuit() => Application.Quit();
}

/// <summary>The region choice before hosting or joining a public game.</summary>
public class MenuPageRegions : MonoBehaviour
{
    public enum Kind { HostGame, PlayRandom }
    private Kind type;
    void Awake()
    {
        var page = GetComponent<MenuPage>();
        MenuManager.Label(transform, "Title", "SELECT REGION", 220, 40);
        page.AddButton("Europe", 100, () => PickRegion("eu"));
        page.AddButton("USA East", 50, () => PickRegion("us"));
        page.AddButton("Asia", 0, () => PickRegion("asia"));
        page.AddButton("Back", -100, () => MenuManager.instance.PageOpen(MenuPageIndex.Main));
    }
    public void SetType(Kind kind) => type = kind;
    /// <summary>Stores the region and starts hosting, or joining a public game.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void PickRegion(string _region)
    {
        DataDirector.instance.SetNetworkRegion(_region);
        if (type == Kind.HostGame) SemiFunc.MenuActionHostGame(); else SemiFunc.MenuActionRandomGame();
    }
}

/// <summary>The multiplayer lobby menu: its players, Start Game (host) and Leave.</summary>
public class MenuPageLobby : MonoBehaviour
{
    public static MenuPageLobby instance;
    private bool joiningPlayer;
    TextMeshProUGUI players;
    int lastCount; float joinTimer;
    void Awake()
    {
        instance = this; var page = GetComponent<MenuPage>();
        MenuManager.Label(transform, "Title", "LOBBY", 220, 40);
        players = MenuManager.Label(transform, "Players", "", 140, 20, 800);
        page.AddButton("Start Game", -100, ButtonStart);
        page.AddButton("Leave", -150, ButtonLeave);
    }
    void Update()
    {
        int count = Photon.Pun.PhotonNetwork.InRoom ? Photon.Pun.PhotonNetwork.PlayerList.Length : 0;
        if (count > lastCount) joinTimer = 1.5f;
        lastCount = count; joinTimer -= Time.unscaledDeltaTime; joiningPlayer = joinTimer > 0;
        var lobby = SteamManager.instance.CurrentLobby;
        var names = lobby.Id.IsValid ? lobby.Members.Select(m => m.Name).ToArray()
            : Photon.Pun.PhotonNetwork.InRoom ? Photon.Pun.PhotonNetwork.PlayerList.Select(p => p.NickName).ToArray() : new string[0];
        players.text = "PLAYERS " + names.Length + "\n" + string.Join("\n", names);
    }
    /// <summary>The host starts the run: the lobby locks and the first level loads.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void ButtonStart()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || joiningPlayer) return;
        SteamManager.instance.LockLobby();
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
    }
    void ButtonLeave() => SemiFunc.LeaveToMainMenu();
}

/// <summary>The pause page in a level: Resume, Quit to Menu, Quit.</summary>
public class MenuPageEsc : MonoBehaviour
{
    void Awake()
    {
        var page = GetComponent<MenuPage>();
        MenuManager.Label(transform, "Title", "PAUSED", 220, 40);
        page.AddButton("Resume", 50, () => MenuManager.instance.PageCloseAll());
        page.AddButton("Quit to Menu", 0, ButtonEventQuitToMenu);
        page.AddButton("Quit Game", -50, ButtonEventQuit);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void ButtonEventQuitToMenu() { DataDirector.instance.SaveDeleteCheck(true); SemiFunc.LeaveToMainMenu(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void ButtonEventQuit() => Application.Quit();
}

/// <summary>Settings: mute and push-to-talk toggles.</summary>
public class MenuPageSettings : MonoBehaviour
{
    void Awake()
    {
        var page = GetComponent<MenuPage>();
        MenuManager.Label(transform, "Title", "SETTINGS", 220, 40);
        page.AddButton("Mute Microphone", 50, () => DataDirector.instance.ToggleMute());
        page.AddButton("Back", -100, () => MenuManager.instance.PageOpen(MenuPageIndex.Main));
    }
}

/// <summary>The main menu scene's starter of online play: makes the lobby, then loads scene "LobbyJoin".</summary>
public class MainMenuOpen : MonoBehaviour
{
    public static MainMenuOpen instance;
    void Awake() => instance = this;
    public void NetworkConnect() => StartCoroutine(Connect());
    IEnumerator Connect()
    {
        if (!GameManager.instance.ConnectRandom && !SteamManager.instance.CurrentLobby.Id.IsValid)
        {
            var hosting = SteamManager.instance.HostLobby();
            while (!hosting.IsCompleted) yield return null;
        }
        SceneManager.LoadScene("LobbyJoin");
    }
}
