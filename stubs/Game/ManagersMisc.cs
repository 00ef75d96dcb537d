// Stand-in for the game's small managers (input, audio, session, progression, build label, cursor, overlay camera), written from the plug-in's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public enum InputKey { Jump, Crouch, Sprint, Grab, Rotate, Tumble, Map, Chat, Menu, Talk, Inventory1, Inventory2, Inventory3, Interact, Back, Confirm }

/// <summary>Key bindings of the game's actions.</summary>
public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    readonly Dictionary<InputKey, KeyCode> keys = new()
    {
        [InputKey.Jump] = KeyCode.Space, [InputKey.Crouch] = KeyCode.LeftControl, [InputKey.Sprint] = KeyCode.LeftShift,
        [InputKey.Grab] = KeyCode.Mouse0, [InputKey.Rotate] = KeyCode.Mouse1, [InputKey.Tumble] = KeyCode.Q, [InputKey.Map] = KeyCode.M,
        [InputKey.Chat] = KeyCode.T, [InputKey.Menu] = KeyCode.Escape, [InputKey.Talk] = KeyCode.V, [InputKey.Inventory1] = KeyCode.Alpha1,
        [InputKey.Inventory2] = KeyCode.Alpha2, [InputKey.Inventory3] = KeyCode.Alpha3, [InputKey.Interact] = KeyCode.E,
        [InputKey.Back] = KeyCode.Escape, [InputKey.Confirm] = KeyCode.Return,
    };
    void Awake() => instance = this;
    public KeyCode GetKey(InputKey key) => keys.TryGetValue(key, out var k) ? k : KeyCode.None;
    public void Rebind(InputKey key, KeyCode code) => keys[key] = code;
    public bool KeyDown(InputKey key) => Input.GetKeyDown(GetKey(key));
    public bool KeyHold(InputKey key) => Input.GetKey(GetKey(key));
    public bool KeyUp(InputKey key) => Input.GetKeyUp(GetKey(key));
    public string GetKeyString(InputKey key) => GetKey(key) switch { KeyCode.Escape => "Esc", KeyCode.Return => "Enter", var k => k.ToString() };
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    private bool pushToTalk;
    void Awake() => instance = this;
    public void SetPushToTalk(bool on) => pushToTalk = on;
}

public class SessionManager : MonoBehaviour
{
    public static SessionManager instance;
    private string micDeviceCurrent = "";
    void Awake() { instance = this; if (Microphone.devices.Length > 0) micDeviceCurrent = Microphone.devices[0]; }
}

/// <summary>Long-term progression shown in menus.</summary>
public class ProgressionManager : MonoBehaviour
{
    public static ProgressionManager instance;
    public int runsStarted, runsWon;
    void Awake() => instance = this;
}

public class BuildVersion { public string title; }
public class BuildManager : MonoBehaviour
{
    public static BuildManager instance;
    public BuildVersion version = new() { title = "v0.4.2" };
    void Awake() => instance = this;
}

/// <summary>The build label on the main menu.</summary>
public class BuildName : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        var text = GetComponent<TextMeshProUGUI>();
        if (text != null) text.text = BuildManager.instance != null ? BuildManager.instance.version.title : Application.version;
    }
}

/// <summary>Keeps the cursor free for menus while something asks for it.</summary>
public class CursorManager : MonoBehaviour
{
    public static CursorManager instance;
    float unlockTimer;
    public bool Unlocked => unlockTimer > 0 || MenuManager.instance != null && MenuManager.instance.AnyPageOpen;
    void Awake() => instance = this;
    public void Unlock(float time) => unlockTimer = Mathf.Max(unlockTimer, time);
    void Update() { unlockTimer -= Time.unscaledDeltaTime; Cursor.lockState = Unlocked ? CursorLockMode.None : CursorLockMode.Locked; Cursor.visible = Unlocked; }
}

/// <summary>The overlay camera that draws the UI.</summary>
public class CameraOverlay : MonoBehaviour
{
    public static CameraOverlay instance;
    void Awake() => instance = this;
}
