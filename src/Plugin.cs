/*
 * Runs a score race mod inside the game: on load it builds the race, team, spectator and
 * dead-voice parts and installs Harmony patches, and it marks itself ready only if all of that
 * succeeds, so per-frame work is skipped after a failed start. Update advances race and team
 * logic, then the spectator and voice parts. Each of those two is shut down for the rest of the
 * run on its first exception, while any other exception fails the race with the error text.
 * LateUpdate holds agents while the game is frozen and draws the lobby, HUD and overlays,
 * switching all drawing off on the first failure. RaceHud builds its own canvas under the game's
 * HUD canvas with a borrowed font, and rebuilds its labels at most every 0.05 s unless the phase
 * or result page changes.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using ZALDEDEX.ScoreRace.Core;
using System;
using System.IO;
using TMPro;
using UnityEngine;

namespace ZALDEDEX.ScoreRace;

/// <summary>
/// The Guid and Name constants below and Rules.Version register the plugin; the soft dependency
/// orders loading after that plugin when it is present without requiring it.
/// </summary>
[BepInPlugin(Guid, Name, Rules.Version)]
[BepInDependency("nickklmao.repoconfig", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Guid also names the Harmony instance, and DisplayVersion is the text AddTitleVersion places
    /// under the title build label.
    /// </summary>
    public const string Guid = "zaldedex.scorerace", Name = "ScoreRace", DisplayVersion = "ScoreRace v4.1.0";
    /// <summary>
    /// Instance is set in Awake and cleared in OnDestroy only while it still points to this object;
    /// RaceHud reaches Spectators, Teams and Game through it.
    /// </summary>
    internal static Plugin Instance; internal static ManualLogSource Log;
    internal Settings Settings;
    internal Race Race;
    internal TeamRuntime Teams;
    internal SpectatorRuntime Spectators;
    internal DeadVoice Voice;
    /// <summary>
    /// Set only after every component and patch was created; Update, LateUpdate and
    /// OnApplicationQuit do nothing while it is false, and OnDestroy clears it first.
    /// </summary>
    internal bool Ready;
    Harmony harmony;
    internal readonly GameBridge Game = new();
    readonly TeamLobbyUI teamUi = new();
    readonly RaceHud hud = new();
    /// <summary>
    /// These flags are never reset in this class, so a subsystem that failed stays off for the rest
    /// of the process.
    /// </summary>
    bool hudFailed, spectatorFailed, voiceFailed, catalogWritten;
    /// <summary>
    /// Unscaled time before which the title menu is not customized again, limiting that work to
    /// four times a second.
    /// </summary>
    float nextTitleCheck;

    void Awake()
    {
        Instance = this; Log = Logger;
        // Hiding the object and keeping it across scene loads lets Update keep running between
        // levels.
        gameObject.hideFlags = HideFlags.HideAndDontSave; DontDestroyOnLoad(gameObject);
        try
        {
            // If any constructor here or the patch install throws, Ready stays false and the
            // plugin stays inert.
            Settings = new(Config); Race = new(this); Teams = new(this); Spectators = new(this); Voice = new(this);
            harmony = new Harmony(Guid); Patches.Install(harmony);
            Ready = true; Logger.LogInfo("ScoreRace 4.1.0 loaded. Use native Singleplayer or lobby Start. No separate menu.");
        }
        catch (Exception error)
        {
            // harmony is null when the failure came before it was created; otherwise this removes
            // whatever patches were installed under this Guid.
            harmony?.UnpatchSelf();
            Logger.LogError("ScoreRace game integration failed: " + error);
        }
    }

    internal void LogMessage(string message) { Logger.LogWarning(message); }

    void Update()
    {
        if (!Ready) return;
        try
        {
            // Race and team ticks sit outside the inner try blocks, so their exceptions reach the
            // outer catch and stop the round.
            Race.Tick();
            Teams.Tick();
            if (!spectatorFailed)
            {
                try { Spectators.Tick(); }
                catch (Exception error)
                {
                    // The flag keeps Tick from being called again on the disposed spectator part.
                    spectatorFailed = true; Spectators.Dispose();
                    Logger.LogError("Spectator media stopped: " + error);
                }
            }
            if (!voiceFailed)
            {
                try { Voice.Tick(); }
                catch (Exception error)
                {
                    voiceFailed = true; Voice.Dispose();
                    Logger.LogError("Dead voice stopped: " + error);
                }
            }
            if (MenuPageMain.instance != null && Time.unscaledTime >= nextTitleCheck)
            {
                // Reschedules 0.25 s ahead before customizing, so the title page is reworked at
                // most four times a second.
                nextTitleCheck = Time.unscaledTime + 0.25f; NativeMenus.CustomizeTitle(MenuPageMain.instance);
            }
            if (!catalogWritten && GameBridge.CanOpen)
            {
                // The flag is set before writing, so a failed write is not retried and its
                // exception reaches the outer catch.
                catalogWritten = true;
                var directory = Path.Combine(Paths.BepInExRootPath, Name); Directory.CreateDirectory(directory);
                // The file holds a Stages heading with one name per line, a blank line, then an
                // Items heading with one name per line.
                File.WriteAllText(Path.Combine(directory, "catalog.txt"), "Stages\n" + string.Join("\n", GameBridge.Stages()) + "\n\nItems\n" + string.Join("\n", GameBridge.Items()));
            }
            // Escape leaves a race only when a session exists, Game is not active and the native
            // lobby is not showing.
            if (!Game.Active && Race.HasSession && !GameBridge.InNativeLobby && Input.GetKeyDown(KeyCode.Escape)) Race.Exit();
        }
        catch (Exception error) { Logger.LogError(error); Race.Fail("ScoreRace: " + error.Message, true); }
    }

    void LateUpdate()
    {
        if (!Ready) return;
        // Agent holding runs before the HUD check, so it continues even after the HUD has failed.
        if (Game.Active && Game.Frozen) Game.HoldAgents();
        if (hudFailed) return;
        try
        {
            teamUi.Render(Race); hud.Render(Race);
            Spectators.Render(); if (!voiceFailed) Voice.Render();
            MenuPointerOverlay.Render();
        }
        catch (Exception error)
        {
            // All HUD pieces are destroyed together; the spectator and voice parts are not
            // disposed here.
            hudFailed = true; MenuPointerOverlay.Dispose(); teamUi.Dispose(); hud.Dispose();
            Logger.LogError("ScoreRace HUD failed: " + error);
        }
    }

    // Quitting the game mid-race leaves the race as Esc does; one more tick sends the leave result before the process ends.
    void OnApplicationQuit() { if (Ready && Game.Active && Race.HasSession) { Race.Exit(); Race.Tick(); } }

    /// <summary>
    /// Ready is cleared before anything is disposed; Voice and Spectators use null checks because
    /// Awake may have failed before creating them.
    /// </summary>
    void OnDestroy()
    {
        Ready = false; MenuPointerOverlay.Dispose(); Voice?.Dispose(); Spectators?.Dispose(); teamUi.Dispose(); Game.Restore();
        harmony?.UnpatchSelf(); hud.Dispose();
        // The check keeps a newer plugin instance from being cleared.
        if (Instance == this) Instance = null;
    }
}
/// <summary>
/// Plain data holders whose strings and arrays default to empty values, so a fresh instance has no
/// null fields.
/// </summary>
internal sealed class PeerRow { public string Id = "", Name = "", Status = ""; public bool Ready, Spectator; public int Team; public string[] Differences = Array.Empty<string>(); }
internal sealed class LobbyView { public string Settings = ""; public string[] Spectators = Array.Empty<string>(); public TeamDefinition[] Teams = Array.Empty<TeamDefinition>(); public PeerRow[] Peers = Array.Empty<PeerRow>(); }
internal sealed class TeamAssignment { public int Slot; public string Player = ""; }
internal sealed class ReadyVote { public bool Ready; public string Environment = "", Settings = ""; }
internal sealed class ResultTransition { public ResultAction Action; public string Round = ""; }
internal sealed class Ping { public double Sent, Host; public string Round = ""; }

/// <summary>
/// Draws the race overlay for the local player: a top strip with level, time and statistics while
/// running, and centered messages for setup, countdown, start, results, errors and leaving.
/// </summary>
internal sealed class RaceHud
{
    /// <summary>
    /// Fixed en-US culture makes N0 group separators and the decimal point look the same whatever
    /// the player's locale is.
    /// </summary>
    static readonly System.Globalization.CultureInfo English = System.Globalization.CultureInfo.GetCultureInfo("en-US");
    static readonly Color Accent = new(1f, 0.72f, 0.18f);
    RectTransform root; ResultButtons actions;
    TextMeshProUGUI caption, timer, metrics, heading, number, detail, results, version, boxes, matchClock;
    /// <summary>
    /// Together with nextRefresh these decide whether a frame rebuilds the labels or leaves them
    /// unchanged.
    /// </summary>
    float nextRefresh; int previousResultPage; Phase previousState;

    public void Render(Race race)
    {
        // Any of these conditions hides the canvas, and nextRefresh is reset to 0 so the first
        // visible frame afterwards redraws at once.
        if (Plugin.Instance.Spectators.Watching || !race.HasSession || race.State == Phase.Idle || race.State == Phase.Generating ||
            (GameBridge.InNativeLobby && (!Plugin.Instance.Game.Active || !race.Observing)) ||
            (race.State == Phase.Finished && ResultButtons.NativeMenuOpen) ||
            (LoadingUI.instance != null && LoadingUI.instance.gameObject.activeInHierarchy))
        { if (root != null) root.gameObject.SetActive(false); nextRefresh = 0; return; }
        // Bind fails until the HUD canvas and a font source exist, so Render retries it every
        // frame until it succeeds.
        if (root == null && !Bind()) return;
        // The result buttons are rendered on every visible frame, ahead of the label throttle.
        root.gameObject.SetActive(true); actions.Render(race);
        // Labels are rebuilt only when the phase or result page changed or 0.05 s passed since the
        // last rebuild.
        if (race.State == previousState && previousResultPage == race.Pages.Page && Time.unscaledTime < nextRefresh) return;
        previousState = race.State; previousResultPage = race.Pages.Page; nextRefresh = Time.unscaledTime + 0.05f; Layout();
        // Clearing every label first means each phase shows only the labels it fills in below.
        foreach (var label in new[] { caption, timer, metrics, heading, number, detail, results, version, boxes, matchClock }) label.text = "";
        heading.color = Accent; number.color = Color.white;
        if (race.State == Phase.Running && !race.Observing && (HUD.instance == null || !HUD.instance.hidden))
        {
            caption.text = "SCORERACE  /  LV. " + race.Plan.Level + (race.Plan.HasTeams ? "  /  TEAM " + race.Plan.Team(race.Net.Self).Number + "  /  REVIVES " + Plugin.Instance.Teams.Remaining : "");
            timer.text = TimeText(race.Elapsed);
            var ledger = Plugin.Instance.Game.Hunts.Ledger;
            metrics.text = "HUNTS  T1: " + ledger.Count(1) + "  T2: " + ledger.Count(2) + "  T3: " + ledger.Count(3) + "    DAMAGE " + race.DisplayDamage.ToString("N0", English);
            // Both bonuses show 0 once a death has been observed.
            var bonus = race.DeathObserved ? 0 : Plugin.Instance.Game.Cosmetics.Bonus;
            boxes.text = "BOX BONUS +" + bonus.ToString("0.#", English) + "    HUNT BONUS +" + (race.DeathObserved ? 0 : Plugin.Instance.Game.Hunts.Ledger.Bonus).ToString("N0", English);
            if (race.Multiplayer && race.MatchDeadline is double deadline)
            {
                // Time points are the remaining match time times the per-second rate, capped at
                // Rules.MaximumTimePoints; remaining never drops below 0.
                var remaining = Math.Max(0, deadline - race.Elapsed);
                matchClock.text = "TIME POINTS " + Math.Min(Rules.MaximumTimePoints, remaining * Rules.TimePenaltyPerSecond).ToString("0.#", English) + "  /  MATCH ENDS " + TimeText(remaining);
            }
        }
        switch (race.State)
        {
            case Phase.Preparing: heading.text = "GETTING READY"; detail.text = "Checking the race setup."; break;
            // When the game HUD is hidden or the moon screen is active, no case matches and the
            // warmup labels stay empty.
            case Phase.Warmup when (HUD.instance == null || !HUD.instance.hidden) && (MoonUI.instance == null || !MoonUI.instance.objectActive.activeSelf):
                heading.text = "GETTING READY"; detail.text = "Waiting for the opening sequence."; break;
            case Phase.Armed: heading.text = "WAITING FOR PLAYERS"; detail.text = Stage(race); break;
            case Phase.Countdown:
                // Ceiling rounds the countdown up, with a floor of 1: 2.3 shows 3, 0.4 and 0 both
                // show 1.
                heading.text = "GET READY"; number.text = Math.Max(1, (int)Math.Ceiling(race.Countdown)).ToString(English); detail.text = Stage(race);
                Position(heading, 0.5f, 0.5f, 128, 640, 80, 38); Position(detail, 0.5f, 0.5f, -114, 660, 42, 22); break;
            // This case must come before the next one so an observer sees results instead of GO!.
            case Phase.Running when race.Observing: ShowResult(race); break;
            case Phase.Running when race.Elapsed < 1.0: heading.text = "GO!";heading.color = Color.green;Position(heading, 0.5f, 0.5f, 0, 640, 145, 92); break;
            case Phase.Finished: ShowResult(race); break;
            case Phase.Error: heading.text = "ROUND STOPPED"; detail.text = "Return to the main menu and try again."; break;
            case Phase.Exiting: heading.text = "LEAVING RACE"; detail.text = "Returning to the main menu."; break;
        }
    }

    void ShowResult(Race race)
    {
        var gameVersion = BuildManager.instance != null && BuildManager.instance.version != null ? BuildManager.instance.version.title : Application.version;
        version.text = "R.E.P.O. v" + gameVersion.Trim().TrimStart('v', 'V') + "    ScoreRace v4.1.0";
        // When TryGetValue fails, own is null, so the TIME UP test falls through to RACE FINISHED.
        heading.text = race.Observing ? "RACE RESULTS" :
            race.DeathObserved ? "ELIMINATED - 0 POINTS" :
            race.Results.TryGetValue(race.Net.Self, out var own) && own.State == "aborted" ? "RUN STOPPED - 0 POINTS" :
            own != null && own.State == "timeout" ? "TIME UP" : "RACE FINISHED";
        Position(heading, 0.5f, 0.5f, 270, 1060, 72, 44); Position(results, 0.5f, 0.5f, 20, 1060, 344, 28); Position(version, 0.5f, 0.5f, -324, 840, 32, 20);
        // The result pages are rebuilt from the current results on every redraw.
        race.Pages.Refresh(race.Results.Values); results.text = race.Pages.Text;
        caption.text = (race.Plan == null ? "" : race.Plan.LevelName.Replace("Level - ", "") + " / Lv." + race.Plan.Level.ToString(English) + "  |  ") + race.Pages.Label;
        Position(caption, 0.5f, 0.5f, 216, 440, 60, 22);
        caption.enableWordWrapping = false; caption.overflowMode = TextOverflowModes.Overflow;
        var captionWidth = caption.GetPreferredValues(caption.text).x;
        // Shrinks the font by the overflow ratio, e.g. text needing 550 units in a 440-wide box
        // gets 0.8 of its size; Position resets the size on each redraw, so the shrink does not
        // compound.
        if (captionWidth > caption.rectTransform.rect.width && captionWidth > 0) caption.fontSize *= caption.rectTransform.rect.width / captionWidth;
        var position = race.Observing ? "SPECTATOR" : "YOUR POSITION: " + race.Pages.RankOf(race.RankId) + " / " + race.Pages.Count;
        detail.text = position + (race.Best.Length > 0 ? "  |  " + race.Best : "") + "\n" + race.ResultInstruction;
        Position(detail, 0.5f, 0.5f, -196, 1040, 74, 20);
        race.ResultPresented();
    }

    static string Stage(Race race) => race.Plan == null ? "" : "LV. " + race.Plan.Level + "  /  " + race.Plan.LevelName.Replace("Level - ", "");
    /// <summary>
    /// Rounds to tenths away from zero before splitting: 125.46 becomes 125.5 and shows 02:05.5,
    /// and 59.96 becomes 60.0 and shows 01:00.0.
    /// </summary>
    static string TimeText(double seconds) => ((int)(Math.Round(seconds, 1, MidpointRounding.AwayFromZero) / 60)).ToString("00", English) + ":" + (Math.Round(seconds, 1, MidpointRounding.AwayFromZero) % 60).ToString("00.0", English);

    bool Bind()
    {
        if (HUDCanvas.instance == null) return false;
        var parent = HUDCanvas.instance.GetComponent<RectTransform>();
        // The font comes from the big message text, falling back to the loading screen's level
        // name.
        var source = BigMessageUI.instance != null ? BigMessageUI.instance.GetComponent<TextMeshProUGUI>() : null;
        if (source == null && LoadingUI.instance != null) source = LoadingUI.instance.levelNameText;
        if (parent == null || source == null || source.font == null) return false;
        root = new GameObject("ScoreRace HUD", typeof(RectTransform), typeof(Canvas), typeof(CanvasGroup)).GetComponent<RectTransform>();
        root.SetParent(parent, false); root.gameObject.layer = parent.gameObject.layer;
        root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one; root.offsetMin = root.offsetMax = Vector2.zero;
        // The canvas group keeps the overlay from taking input or blocking pointer raycasts.
        var group = root.GetComponent<CanvasGroup>(); group.interactable = false; group.blocksRaycasts = false;
        var canvas = root.GetComponent<Canvas>(); canvas.overrideSorting = true;
        // An overriding sort order 20 above the parent canvas draws the overlay over the game HUD.
        var parentCanvas = parent.GetComponentInParent<Canvas>(); canvas.sortingOrder = (parentCanvas != null ? parentCanvas.sortingOrder : 0) + 20;
        caption = Text("Race label"); timer = Text("Race time"); metrics = Text("Race statistics"); heading = Text("Race state");
        number = Text("Start countdown"); detail = Text("Race instruction"); results = Text("Race results"); version = Text("ScoreRace version");
        boxes = Text("Cosmetic box statistics"); matchClock = Text("Match time remaining");
        actions = new(root, source);
        Plugin.Log.LogInfo("ScoreRace HUD attached to the native HUD canvas.");
        return true;
        // This local function uses root and source, so it may only run after both are set above.
        TextMeshProUGUI Text(string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI)) { layer = root.gameObject.layer };
            go.transform.SetParent(root, false);
            var result = go.GetComponent<TextMeshProUGUI>();
            result.font = source.font;
            result.fontSharedMaterial = source.fontSharedMaterial; result.color = Color.white;
            result.alignment = TextAlignmentOptions.Center; result.raycastTarget = false; result.richText = false;
            // Long text wraps and is cut with an ellipsis instead of growing past its box.
            result.enableWordWrapping = true; result.overflowMode = TextOverflowModes.Ellipsis; result.enableAutoSizing = false;
            return result;
        }
    }

    /// <summary>
    /// Sets every label's default place and size; it runs at the start of each redraw so moves made
    /// by Countdown and ShowResult do not carry into other phases.
    /// </summary>
    void Layout()
    {
        Position(caption, 0.5f, 1f, -24, 420, 22, 13);
        Position(timer, 0.5f, 1f, -53, 420, 46, 32);
        Position(metrics, 0.5f, 1f, -86, 560, 30, 15);
        Position(boxes, 0.5f, 1f, -111, 560, 30, 15); Position(matchClock, 0.5f, 1f, -138, 840, 26, 16);
        Position(heading, 0.5f, 0.5f, 14, 640, 58, 32); Position(number, 0.5f, 0.5f, 0, 360, 172, 120);
        Position(detail, 0.5f, 0.5f, -30, 640, 48, 17); Position(results, 0.5f, 0.5f, -12, 900, 150, 18);
        Position(version, 0.5f, 0.5f, -155, 640, 32, 15);
    }

    void Position(TextMeshProUGUI text, float x, float y, float offset, float width, float height, float size)
    {
        // Sizes scale from a 720-unit reference height, with a floor of 0.1: a 1080-high canvas
        // gives 1.5, so size 32 becomes 48.
        var scale = Mathf.Max(0.1f, root.rect.height / 720f);
        var rect = text.rectTransform; rect.anchorMin = rect.anchorMax = new(x, y); rect.pivot = new(0.5f, .5f)
            ; rect.anchoredPosition = new(0, offset * scale); rect.sizeDelta = new(Mathf.Min(width * scale, root.rect.width * .9f), height * scale);
        text.fontSize = size * scale;
    }

    /// <summary>
    /// Adds the mod version under the title build label once, since a child with the same name is
    /// looked for first.
    /// </summary>
    public static void AddTitleVersion(BuildName build)
    {
        var source = build.GetComponent<TextMeshProUGUI>();
        if (source == null || source.transform.Find("ScoreRace version") != null) return;
        var go = new GameObject("ScoreRace version", typeof(RectTransform), typeof(TextMeshProUGUI)) { layer = source.gameObject.layer };
        go.transform.SetParent(source.transform, false);
        var label = go.GetComponent<TextMeshProUGUI>();
        label.font = source.font; label.fontSharedMaterial = source.fontSharedMaterial; label.fontSize = source.fontSize;
        label.color = source.color; label.alignment = TextAlignmentOptions.TopLeft; label.raycastTarget = false; label.richText = false;
        label.enableAutoSizing = false; label.enableWordWrapping = false; label.overflowMode = TextOverflowModes.Overflow;
        // Forcing a mesh update refreshes the source's text bounds before they are read below.
        label.text = Plugin.DisplayVersion; source.ForceMeshUpdate(); var rect = label.rectTransform;
        // Anchoring at the source's pivot, the origin of its local text bounds, puts the label's
        // top-left corner 2 units below the text's lower-left corner.
        rect.anchorMin = rect.anchorMax = source.rectTransform.pivot; rect.pivot = new(0, 1);
        rect.anchoredPosition = new(source.textBounds.min.x, source.textBounds.min.y - 2); rect.sizeDelta = new(Mathf.Max(source.rectTransform.rect.width, 280), source.fontSize * 1.8f);
    }

    /// <summary>
    /// Destroying root also destroys every label and button under it; with root cleared, a later
    /// Render would build a fresh canvas.
    /// </summary>
    public void Dispose()
    { if (root != null) UnityEngine.Object.Destroy(root.gameObject); root = null; actions = null; }
}
