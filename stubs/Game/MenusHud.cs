// Stand-in for the game's in-level screen parts (HUD canvas, HUD, big message, loading screen, moon screen), written from the plug-in's calls.
using TMPro;
using UnityEngine;

/// <summary>The level's HUD canvas; Create builds it with the HUD, the big message, the loading and moon screens, and the build label on the main menu.</summary>
public class HUDCanvas : MonoBehaviour
{
    public static HUDCanvas instance;
    void Awake() => instance = this;
    public static void Create(Level level)
    {
        var go = new GameObject("HUD Canvas", typeof(RectTransform), typeof(Canvas));
        go.GetComponent<RectTransform>().sizeDelta = new Vector2(Screen.width, Screen.height);
        go.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        go.AddComponent<HUDCanvas>();
        var hud = new GameObject("HUD", typeof(RectTransform)); hud.transform.SetParent(go.transform, false);
        hud.AddComponent<HUD>().hidden = !level.HasGenerator;
        MenuManager.Label(go.transform, "Big Message", "", 120, 40).gameObject.AddComponent<BigMessageUI>();
        var loading = new GameObject("Loading UI", typeof(RectTransform)); loading.transform.SetParent(go.transform, false);
        loading.AddComponent<LoadingUI>().levelNameText = MenuManager.Label(loading.transform, "Level Name", level.HasGenerator ? level.NarrativeName.ToUpperInvariant() : "", 0, 48);
        var moon = new GameObject("Moon UI", typeof(RectTransform)); moon.transform.SetParent(go.transform, false);
        moon.AddComponent<MoonUI>();
        if (level == RunManager.instance.levelMainMenu)
            MenuManager.Label(go.transform, "Build Name", "", -Screen.height / 2f + 30, 16, 300).gameObject.AddComponent<BuildName>();
    }
}

/// <summary>The in-level HUD; hidden in menus.</summary>
public class HUD : MonoBehaviour
{
    public static HUD instance;
    public bool hidden;
    void Awake() => instance = this;
    public void Show() { if (RunManager.instance == null || RunManager.instance.levelCurrent == null || RunManager.instance.levelCurrent.HasGenerator) hidden = false; }
    public void Hide() => hidden = true;
}

/// <summary>The big centre message (e.g. when the haul goal is met).</summary>
public class BigMessageUI : MonoBehaviour
{
    public static BigMessageUI instance;
    float timer;
    void Awake() => instance = this;
    public void BigMessage(string message, float time = 3f) { GetComponent<TextMeshProUGUI>().text = message; timer = time; }
    void Update() { if (timer > 0 && (timer -= Time.deltaTime) <= 0) GetComponent<TextMeshProUGUI>().text = ""; }
}

/// <summary>The loading screen, up from the scene load until the level starts.</summary>
public class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;
    public TextMeshProUGUI levelNameText;
    void Awake() => instance = this;
}

/// <summary>The moon-phase screen shown when the moon level rises; idle unless shown.</summary>
public class MoonUI : MonoBehaviour
{
    public static MoonUI instance;
    public enum State { None, Show, Hide }
    public State state;
    public GameObject objectActive;
    void Awake()
    {
        instance = this;
        objectActive = new GameObject("Moon Active", typeof(RectTransform)); objectActive.transform.SetParent(transform, false);
        objectActive.SetActive(false);
    }
}
