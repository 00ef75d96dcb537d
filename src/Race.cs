/*
 * Runs one player's side of a score race from lobby to results, driven by a per-frame Tick. Tick
 * polls the network, finishes background setup scans and sends a one-second heartbeat. It also
 * moves State through preparation, stage generation, warmup, countdown, running and finished. Only
 * the host builds the RoundPlan, from its settings JSON, once every member has a ready vote and a
 * manifest matching its own digest; other members reply through ToHost, and the host uses ToHost
 * to feed its own messages straight into Receive. Results are keyed by player id, resent every two
 * seconds to participants that have not acknowledged them, and saved to disk with a personal best
 * per record key. After the start is committed, late joiners can be admitted as spectators, and
 * Fail, BeginExit and ReturnToLobby unwind the shared state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Voice.Unity;
using ZALDEDEX.ScoreRace.Core;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Result = ZALDEDEX.ScoreRace.Core.Result;
namespace ZALDEDEX.ScoreRace;
internal sealed partial class Race
{
    /// <summary>
    /// Round-robin cursor for ObserverHistoryTick. It grows by one on every send attempt and is
    /// taken modulo the current number of spectator queues.
    /// </summary>
    private int historyTurn;
    /// <summary>
    /// Earliest Transport time for this client's next observer-request; ObserverTick moves it one
    /// second ahead after each request.
    /// </summary>
    private double nextObserverRequest;
    private double nextObserverRoster;
    private readonly Plugin plugin;
    private readonly EnvironmentScan scanner;
    /// <summary>
    /// Phase order matters: AcceptingSpectators, InRound and Fail test ranges such as
    /// Countdown..Finished with &gt;= and &lt;=.
    /// </summary>
    public Phase State;
    public RoundPlan Plan;
    /// <summary>
    /// Stage snapshot produced by loading the plan. Finish, FinishTeam and AcceptResult do nothing
    /// without it, and it supplies health, reference value and extraction points to every result.
    /// </summary>
    public StageReady Initial;
    public bool DeathObserved;
    /// <summary>
    /// Health lost during the run, summed by ObserveHealth from frame-to-frame drops only.
    /// </summary>
    public long Damage;
    /// <summary>
    /// Set while the ReturnToLobby coroutine runs, so NativeLobbyTick does not clear the session
    /// when the game leaves its lobby scene.
    /// </summary>
    private bool returningToLobby;
    /// <summary>
    /// Set by StartAt or EnterObservation. From then on, failures only finish the local run,
    /// Broadcast targets Participants, and a missing host no longer ends the session.
    /// </summary>
    private bool startCommitted;
    /// <summary>
    /// Tracks which competitors have presented their result screen; the host's HostResultReady
    /// waits on it in multiplayer.
    /// </summary>
    private ResultWait resultWait;
    private bool ownResultShown;
    private bool shownAcknowledged;
    private double nextResultSend;
    private double nextNetworkWarning;
    /// <summary>
    /// Host-only barrier for the chosen next action; Tick runs that action once every competitor
    /// has acknowledged it.
    /// </summary>
    private ResultBarrier transition;
    private ResultAction pendingAction;
    /// <summary>
    /// Latest manifest of this client's mods and configuration. Its Digest is what ready votes,
    /// CanStart and the plan environment compare.
    /// </summary>
    private Manifest local;
    /// <summary>
    /// The one background capture in flight. Busy is true while it is non-null, and Tick collects
    /// it when the task completes.
    /// </summary>
    private Task<Manifest> scan;
    /// <summary>
    /// Callback that Tick invokes after a successful scan, but only while a session exists.
    /// </summary>
    private Action afterScan;
    private double nextBeat;
    private double nextScan;
    /// <summary>
    /// Transport time of the last SetPhase. The 45- and 240-second phase timeouts measure from it.
    /// </summary>
    private double phaseTime;
    /// <summary>
    /// Race start on the local Transport clock. Elapsed is Now minus this value while Running.
    /// </summary>
    private double startLocal;
    private double lastElapsed;
    /// <summary>
    /// Subtracted from host timestamps in StartAt to turn them into local times; unused on the
    /// host.
    /// </summary>
    private double offset;
    /// <summary>
    /// Number of clock samples taken. A non-host needs at least three before Warmup can become
    /// Armed.
    /// </summary>
    private int clockSamples;
    private int lastHealth;
    private bool exiting;
    /// <summary>
    /// True while a forced scan for a ready vote is pending; it blocks further ToggleReady calls
    /// and auto-ready.
    /// </summary>
    private bool waitingReady;
    /// <summary>
    /// Remembers that this client was in the game's own lobby, so leaving it can clear the session
    /// and restore the game.
    /// </summary>
    private bool wasNativeLobby;
    private double nextAutoReady;
    private double nextLobbyPublish;
    private double lastLobbyPublish;
    /// <summary>
    /// Ids admitted as spectators after the round started; ApplyObservers replaces the whole set
    /// each time.
    /// </summary>
    private readonly HashSet<string> lateSpectators = new();
    /// <summary>
    /// Per-spectator queues of results, drained two per frame at most by ObserverHistoryTick.
    /// </summary>
    private readonly Dictionary<string, Queue<Result>> observerHistory = new();
    /// <summary>
    /// Round id the host offered this client for observation. While non-empty, auto-ready is
    /// skipped and ObserverTick sends observer requests.
    /// </summary>
    private string observerOffer = "";
    private string lastObserverRoster = "";
    public bool IsSpectator(string id)
    {
        return (Plan?.IsSpectator(id) ?? false) || lateSpectators.Contains(id);
    }

    /// <summary>
    /// With no plan, only late spectators count as participants.
    /// </summary>
    public bool IsParticipant(string id)
    {
        return Plan?.Players.Contains(id) == true || lateSpectators.Contains(id);
    }

    /// <summary>
    /// Before any plan exists this is simply every transport member. After that, LateJoin derives
    /// it from the plan, the late spectators and the current members.
    /// </summary>
    public string[] Participants =>
        Plan == null ? Net.Members : LateJoin.Participants(Plan, lateSpectators, Net.Members);

    /// <summary>
    /// Spectators are only admitted in multiplayer, after the start is committed and the stage
    /// snapshot exists, from Countdown through Finished.
    /// </summary>
    public bool AcceptingSpectators =>
        Multiplayer && startCommitted && Plan != null && Initial != null && State >= Phase.Countdown &&
        State <= Phase.Finished;

    public void OpenSpectatorLobby()
    {
        // Only the host that owns the Steam lobby reopens it. Starting the round locks the lobby, and this
        // makes it joinable again for late spectators while a round is running.
        if (!Host || !AcceptingSpectators || SteamManager.instance == null) return;
        // Reads the manager's currentLobby field by name.
        Lobby lobby = Access.Read<Lobby>(SteamManager.instance, "currentLobby");
        // Nothing happens unless the lobby id is valid, the Steam client is running and this Steam
        // user owns the lobby.
        if (!lobby.Id.IsValid || !SteamClient.IsValid || !lobby.IsOwnedBy(SteamClient.SteamId)) return;
        lobby.SetJoinable(true);
    }

    /// <summary>
    /// Part of ResetRoundExchange, so every new round, rematch or observation entry starts with no
    /// spectators, history or pending offer.
    /// </summary>
    private void ResetObservers()
    {
        observerHistory.Clear();
        historyTurn = 0;
        lateSpectators.Clear();
        observerOffer = lastObserverRoster = "";
        nextObserverRequest = nextObserverRoster = 0;
    }

    /// <summary>
    /// Takes the host's full observer list as the new late-spectator set. Example: the set holds
    /// {A} and the list is [A, B]. B's result acknowledgement is removed so SendOwnResult sends to
    /// B again, the set becomes {A, B}, and both are added once each to LobbySpectators.
    /// </summary>
    private void ApplyObservers(string[] observers)
    {
        foreach (string id in observers.Where(id => !lateSpectators.Contains(id)))
            resultAcks.Remove(id);
        lateSpectators.Clear();
        foreach (string id in observers) lateSpectators.Add(id);
        LobbySpectators = LobbySpectators.Concat(observers).Distinct().ToArray();
        foreach (string id in observers)
        {
            // Observers get a known role and lose any team choice, so they are not treated as
            // competitors in lobby team handling.
            roleKnown.Add(id);
            teamChoices.Remove(id);
        }

        // Keeps plan players and observers in Net.PinnedPeers; runs only once a plan exists.
        if (Plan != null) Net.PinnedPeers = Plan.Players.Concat(observers).Distinct().ToArray();
    }

    /// <summary>
    /// Called from the one-second heartbeat. On the host it reopens the lobby, publishes observers,
    /// and resends hello plus the round offer to each eligible member not yet spectating. On a
    /// client with an offer it requests observation.
    /// </summary>
    private void ObserverTick(double now)
    {
        if (AcceptingSpectators && Host)
        {
            OpenSpectatorLobby();
            PublishObservers(false);
            // Eligibility comes from LateJoin using the plan, current members and departed
            // players; members already spectating are skipped so offers stop once admitted.
            foreach (string id in Net.Members.Where(id =>
                id != Net.Self && LateJoin.Eligible(id, Plan, Net.Members, departed) &&
                !lateSpectators.Contains(id)))
            {
                Send(id, "hello", HostSettings);
                Send(id, "observer-offer", Plan.Id);
            }
        }

        // The request waits for this client to be back in the game's lobby. That means a verified
        // local manifest, a Photon room, a HUD canvas and no visible loading screen.
        if (State == Phase.Lobby && observerOffer.Length > 0 && now >= nextObserverRequest &&
            local != null && local.Verify() && GameBridge.InNativeLobby && PhotonNetwork.InRoom &&
            HUDCanvas.instance != null && (LoadingUI.instance == null ||
            !LoadingUI.instance.gameObject.activeInHierarchy))
        {
            // Throttles requests to one per second even though the heartbeat calls this once per
            // second.
            nextObserverRequest = now + 1.0;
            ToHost("observer-request", new ObserverRequest
            {
                Round = observerOffer,
                Environment = local.Digest
            });
        }
    }

    /// <summary>
    /// Runs every frame and only on a host accepting spectators; otherwise all queued history is
    /// dropped.
    /// </summary>
    private void ObserverHistoryTick()
    {
        if (!Host || !AcceptingSpectators)
        {
            observerHistory.Clear();
            return;
        }

        // Queues of ids that left the transport or are no longer late spectators are discarded
        // before sending.
        foreach (string id in observerHistory.Keys.Where(id =>
            !Net.Members.Contains(id) || !lateSpectators.Contains(id)).ToArray())
            observerHistory.Remove(id);

        string[] targets = observerHistory.Keys.ToArray();
        // At most two sends per frame, and none while the transport already has 256 or more
        // packets pending. An empty queue still uses up one of the two slots.
        for (int sent = 0; sent < 2 && targets.Length > 0 && Net.PendingPackets < 256; sent++)
        {
            // Example: with targets [A, B] and historyTurn 5, the first pick is index 1 (B), then
            // index 0 (A).
            string id = targets[historyTurn++ % targets.Length];
            var queued = observerHistory[id];
            if (queued.Count == 0) continue;
            try
            {
                Wire wire = new()
                {
                    Session = Session,
                    Kind = "observer-result",
                    Data = Codec.Write(queued.Peek())
                };
                // A result is dequeued only when TrySend succeeds, so a refused send is retried on
                // a later frame.
                if (Net.TrySend(id, wire)) queued.Dequeue();
            }
            catch (Exception ex)
            {
                NetworkIssue(ex);
                // After a send exception no more history is sent this frame.
                break;
            }
        }
    }

    /// <summary>
    /// Accepts a host snapshot only if all of these hold: still in Lobby for the offered round, and
    /// a verified local manifest whose digest equals the plan environment. This client must also be
    /// in the game lobby and Photon room, with a snapshot LateJoin accepts that lists this client
    /// as an observer. Departed ids must be non-null and all be competitors. Otherwise the snapshot
    /// is ignored.
    /// </summary>
    private void EnterObservation(ObserverSnapshot snapshot)
    {
        if (State != Phase.Lobby || snapshot.Plan.Id != observerOffer || local == null || !local.Verify() ||
            local.Digest != snapshot.Plan.Environment || !GameBridge.InNativeLobby || !PhotonNetwork.InRoom ||
            !LateJoin.ValidSnapshot(snapshot.Plan, snapshot.Initial, snapshot.Elapsed) ||
            !LateJoin.ValidAudience(snapshot.Observers, Net.Members) ||
            !snapshot.Observers.Contains(Net.Self) ||
            snapshot.Departed == null || snapshot.Departed.Any(id =>
                !snapshot.Plan.Competitors.Contains(id)))
            return;

        // ResetRoundExchange also clears observer state, which ApplyObservers refills just below.
        ResetRoundExchange();
        Plan = snapshot.Plan;
        Initial = snapshot.Initial;
        HostSettings = Plan.SettingsJson;
        Multiplayer = true;
        ApplyObservers(snapshot.Observers);
        Navigation.Clear();
        Results.Clear();
        departed.Clear();
        transition = null;
        pendingAction = ResultAction.None;
        foreach (string id in snapshot.Departed)
            departed.Add(id);
        // Competitors no longer present are treated as departed even if the snapshot did not list
        // them.
        foreach (string id in Plan.Competitors.Where(id => !Net.Members.Contains(id)))
            departed.Add(id);
        resultWait = new ResultWait(Plan.Id, Plan.Competitors);
        // Departed competitors are withdrawn so the result wait does not hold for them.
        foreach (string id in departed) resultWait.Withdraw(id);
        // Backdates the start so Elapsed continues the host's timeline. Example: Now 100 and
        // snapshot elapsed 30 give startLocal 70.
        startLocal = Transport.Now - snapshot.Elapsed;
        lastElapsed = snapshot.Elapsed;
        DeathObserved = false;
        Damage = 0;
        Best = "";
        plugin.Game.Observe(Plan);
        startCommitted = true;
        // Results was just cleared, so FinalResults here is true only when every competitor is
        // departed.
        SetPhase(snapshot.Finished || FinalResults ? Phase.Finished : Phase.Running,
            "Joined as a spectator.");
        foreach (string id in Participants.Where(id => id != Net.Self))
            Send(id, "observer-ready", Plan.Id);
    }

    public bool Observing => IsSpectator(Net.Self);

    public void ChooseSpectator(bool value)
    {
        // Only in Lobby and only with a Steam lobby id; the choice goes to the host.
        if (State == Phase.Lobby && Net.LobbyId.Length > 0)
            ToHost("choose-observer", value);
    }

    public void AssignRole(string player, int slot)
    {
        if (State != Phase.Lobby) return;
        // A non-host may only change its own role.
        if (!Host && player != Net.Self) return;
        ToHost("assign-role", new TeamAssignment { Player = player, Slot = slot });
    }
    public RaceOptions LobbyOptions
    {
        get
        {
            // Falls back to a default RaceOptions when reading the host settings throws.
            try { return Codec.Read<RaceOptions>(HostSettings); }
            catch { return new RaceOptions(); }
        }
    }
    public void ChooseTeam(int number)
    {
        // Accepts team numbers from 1 to Teams.MaximumTeams; other values are ignored locally.
        if (State == Phase.Lobby && number >= 1 && number <= Teams.MaximumTeams) ToHost("choose-team", number);
    }
    public void SendPeer(string id, string kind, object value)
    {
        Send(id, kind, value);
    }
    /// <summary>
    /// Spectators always count as dead; in team rounds the team system decides, otherwise the local
    /// death flag does.
    /// </summary>
    public bool LocalDead => Observing || (Plan?.HasTeams == true ?
        plugin.Teams.LocalDead :
        DeathObserved);
    /// <summary>
    /// In team rounds a player is eliminated when the team's lives are gone or the player's own
    /// death was seen.
    /// </summary>
    public bool LocalEliminated => Observing || (Plan?.HasTeams == true ?
        plugin.Teams.Lives.Eliminated || DeathObserved :
        DeathObserved);
    public long DisplayDamage => Plan?.HasTeams == true ? plugin.Teams.Damage : Damage;
    /// <summary>
    /// In team rounds the id shown for ranking is the team member whose result sorts first under
    /// Result.Compare. With no team result yet, or outside team rounds, it is this player.
    /// </summary>
    public string RankId => Observing || Plan?.HasTeams != true ? Net.Self :
        Results.Values.Where(r => r.TeamNumber == Plan.Team(Net.Self).Number)
            .OrderBy(r => r, Comparer<Result>.Create(Result.Compare)).Select(r => r.PlayerId).FirstOrDefault() ?? Net.Self;
    public double? MatchDeadline => MatchScoring.Deadline(Plan, Results.Values);
    /// <summary>
    /// Outside Running the value stays frozen at lastElapsed; during Running it never goes below
    /// zero.
    /// </summary>
    public double Elapsed => State != Phase.Running ? lastElapsed : Math.Max(0, Transport.Now - startLocal);
    public bool Host => Net.Host == Net.Self;
    public bool Busy => scan != null;
    public bool HasSession => Session.Length > 0;
    /// <summary>
    /// True once every competitor has a result or has departed, so a departed player never blocks
    /// the results screen.
    /// </summary>
    public bool FinalResults => Plan != null &&
        Plan.Competitors.All(id => Results.ContainsKey(id) || departed.Contains(id));
    /// <summary>
    /// Roster for a rematch. Before commit it is every member; after commit only participants,
    /// excluding departed ids unless they later joined as spectators.
    /// </summary>
    private string[] RemainingMembers => Net.Members.Where(id =>
        (!startCommitted || IsParticipant(id)) && (!departed.Contains(id) || lateSpectators.Contains(id))).ToArray();
    /// <summary>
    /// A client or a single-player run needs only FinalResults; a multiplayer host also waits for
    /// resultWait to report ready.
    /// </summary>
    private bool HostResultReady => FinalResults &&
        (!Multiplayer || !Host || resultWait?.Ready(Transport.Now) == true);
    /// <summary>
    /// Counts the own result as shown only on a later frame than the first call. Example: the first
    /// call on frame 500 records the frame, another call on 500 returns, and the call on frame 501
    /// marks it presented and notifies the host.
    /// </summary>
    public void ResultPresented()
    {
        if (Observing || State != Phase.Finished || Plan == null || ownResultShown) return;
        if (resultDisplayFrame < 0) { resultDisplayFrame = Time.frameCount; return; }
        if (Time.frameCount <= resultDisplayFrame) return;
        ownResultShown = true;
        resultWait.Presented(Net.Self, Plan.Id, Transport.Now);
        SendResultShown();
    }
    private void SendResultShown()
    {
        // Repeated from Tick every two seconds until shownAcknowledged is set. The host never
        // sends it to itself.
        if (ownResultShown && !Host && !shownAcknowledged && Plan != null)
            Send(Net.Host, "result-shown", Plan.Id);
    }
    /// <summary>
    /// Per-round exchange state shared by StartRound, rematches, EnterObservation, ResetLobby and
    /// ClearSession.
    /// </summary>
    private void ResetRoundExchange()
    {
        ResetObservers();
        startRequest.Cancel();
        startCommitted = false;
        resultAcks.Clear();
        nextResultSend = 0;
        resultWait = null;
        Pages.Clear();
        resultDisplayFrame = -1;
        ownResultShown = false;
        shownAcknowledged = false;
    }
    /// <summary>
    /// Before commit, a network error fails the session without notifying others. After commit, the
    /// local run keeps going and a warning is logged at most every 10 seconds.
    /// </summary>
    private void NetworkIssue(Exception ex)
    {
        if (!startCommitted) { Fail("Race connection: " + ex.Message, false); return; }
        if (Transport.Now >= nextNetworkWarning)
        {
            nextNetworkWarning = Transport.Now + 10.0;
            plugin.LogMessage("Race communication unavailable; local stage continues: " + ex.GetType().Name);
        }
    }
    private void NetworkTick()
    {
        // Receive is the callback for every message the transport delivers this frame.
        try { Net.Tick(Receive); }
        catch (Exception ex) { NetworkIssue(ex); }
    }
    /// <summary>
    /// Normally sends only to participants that have not acknowledged the result. When leaving,
    /// every participant gets a leave-result message regardless of acknowledgements.
    /// </summary>
    private void SendOwnResult(bool leaving = false)
    {
        if (Observing || Plan == null || !Results.TryGetValue(Net.Self, out Result own)) return;
        foreach (string id in Participants.Where(id => id != Net.Self && (leaving || !resultAcks.Contains(id))))
            Send(id, leaving ? "leave-result" : "result", own);
    }
    public string ResultInstruction
    {
        get
        {
            // A client treats the host as unavailable when it is not a member, or when the host
            // was last heard from more than 45 seconds ago.
            if (Multiplayer && !Host && (!Net.Members.Contains(Net.Host) ||
                seen.TryGetValue(Net.Host, out double last) && Transport.Now - last > 45.0))
                return "Host unavailable. Your result is saved locally. MAIN MENU leaves immediately.";
            if (!FinalResults)
                return Navigation.Selection != ResultAction.None ?
                    "Selected: " + ActionName(Navigation.Selection) + " - waiting for remaining players.\nYou can change your selection." :
                    "Waiting for the remaining players.";
            // The host first waits for every result screen, then for the resultWait countdown.
            if (Host && Multiplayer && resultWait?.AllPresented != true)
                return "Waiting for all result screens to appear. You can change your selection.";
            // The countdown is rounded up. Example: 3.2 seconds remaining shows as 4s.
            if (Host && Multiplayer && !HostResultReady)
                return (Navigation.Selection == ResultAction.None ? "Choose what to do next." :
                    "Selected: " + ActionName(Navigation.Selection)) + "  |  " +
                    Math.Ceiling(resultWait.Remaining(Transport.Now)) + "s\nYou can change your selection.";
            return Host || !Multiplayer ? "Choose what to do next." :
                "Waiting for the host. MAIN MENU leaves immediately.";
        }
    }
    private static string ActionName(ResultAction action)
    {
        switch (action)
        {
            case ResultAction.Lobby: return "BACK TO LOBBY";
            case ResultAction.Rematch: return "REMATCH";
            default: return "MAIN MENU";
        }
    }
    /// <summary>
    /// Preparing through Finished, but no longer once every competitor has a result or has
    /// departed.
    /// </summary>
    public bool InRound => State >= Phase.Preparing && State <= Phase.Finished && !FinalResults;
    public bool ReadySelf => Rows.Any(x => x.Id == Net.Self && x.Ready);
    public bool SetupInvalid { get; private set; }
    public bool StartRequested => startRequest.Pending;
    public readonly Transport Net = new();
    public string Session = "";
    public string Status = "Use Singleplayer or Start in the standard lobby.";
    public string HostSettings = "";
    public PeerRow[] Rows = Array.Empty<PeerRow>();
    public TeamDefinition[] LobbyTeams = Array.Empty<TeamDefinition>();
    /// <summary>
    /// Every lobby member chosen or admitted as a spectator; CanStart and RequestNativeStart count
    /// competitors as members not in this list.
    /// </summary>
    public string[] LobbySpectators = Array.Empty<string>();
    private readonly HashSet<string> roleKnown = new();
    private readonly Dictionary<string, int> teamChoices = new();
    /// <summary>
    /// Keyed by player id. FinalResults, RankId and MatchScoring read the whole collection.
    /// </summary>
    public readonly Dictionary<string, Result> Results = new();
    public readonly ResultNavigation Navigation = new();
    public readonly ResultPages Pages = new();
    /// <summary>
    /// Players who left after commit. They count as finished for FinalResults and are
    /// pre-acknowledged in result barriers.
    /// </summary>
    private readonly HashSet<string> departed = new();
    /// <summary>
    /// -1 means the result screen has not been reported yet.
    /// </summary>
    private int resultDisplayFrame = -1;
    /// <summary>
    /// Participants that acknowledged this client's result; SendOwnResult skips them unless
    /// leaving.
    /// </summary>
    private readonly HashSet<string> resultAcks = new();
    public string Best = "";
    private readonly LobbyStartRequest startRequest = new();
    private string lastLobbyDiagnostic = "";
    public bool Multiplayer { get; private set; }
    /// <summary>
    /// Latest manifest per member. Entries for members who left are dropped when the roster
    /// changes.
    /// </summary>
    private readonly Dictionary<string, Manifest> manifests = new();
    private readonly Dictionary<string, string> names = new();
    /// <summary>
    /// Ready votes per member. They are cleared when the roster changes, the host settings change,
    /// or the settings fail validation.
    /// </summary>
    private readonly Dictionary<string, bool> votes = new();
    private readonly Dictionary<string, StageReady> stages = new();
    /// <summary>
    /// Last time each id was heard from. It feeds the 45-second connection and host-availability
    /// checks.
    /// </summary>
    private readonly Dictionary<string, double> seen = new();
    private readonly HashSet<string> acknowledgements = new();
    private readonly HashSet<string> armed = new();
    /// <summary>
    /// Last encoded result written per round id plus player id, so Save skips rewriting an
    /// unchanged result.
    /// </summary>
    private readonly Dictionary<string, string> saved = new();
    private double bestRtt = double.MaxValue;
    /// <summary>
    /// Lobby id the session was opened in. NativeLobbyTick clears the session when the transport
    /// reports a different one.
    /// </summary>
    private string sessionLobby = "";
    /// <summary>
    /// Members joined with "|". A change in this string invalidates votes and any pending start.
    /// </summary>
    private string roster = "";
    private string lastLobbyPayload = "";
    public Race(Plugin plugin)
    {
        this.plugin = plugin;
        // The environment scan is built from the plugin's config file path.
        scanner = new EnvironmentScan(plugin.Config.ConfigFilePath);
    }
    /// <summary>
    /// Restarting phaseTime here also restarts every phase timeout in Tick.
    /// </summary>
    private void SetPhase(Phase state, string status)
    {
        Plugin.Log.LogInfo($"ScoreRace phase: {State} -> {state}. {status}");
        State = state;
        Status = status;
        phaseTime = Transport.Now;

    }
    /// <summary>
    /// Hash of the current host settings, sent with each ready vote.
    /// </summary>
    private string SettingsHash => Hash.Text(HostSettings);
    private void Send(string to, string kind, object value)
    {
        // Send failures go to NetworkIssue instead of propagating to the caller.
        try { Net.Send(to, new Wire { Session = Session, Kind = kind, Data = Codec.Write(value) }); }
        catch (Exception ex) { NetworkIssue(ex); }
    }
    private void Broadcast(string kind, object value)
    {
        // After commit, only participants of the round receive broadcasts; before that, every
        // transport member does. This client is always skipped.
        foreach (string id in (startCommitted && Plan != null ? Participants : Net.Members)
            .Where(x => x != Net.Self)) Send(id, kind, value);
    }
    private void ToHost(string kind, object value)
    {
        // The host feeds its own message straight into Receive with the same Wire shape. Host and
        // clients therefore share one handling path.
        if (Host) Receive(Net.Self, new Wire { Session = Session, Kind = kind, Data = Codec.Write(value) });
        else Send(Net.Host, kind, value);
    }
    /// <summary>
    /// Opening requires the game to allow it or an active game. Only the host opens, with a fresh
    /// GUID session id, then greets members and starts an unforced scan.
    /// </summary>
    public void OpenSession()
    {
        if (!GameBridge.CanOpen && !plugin.Game.Active)
        {
            Status = "Start from the main menu or lobby.";
            return;
        }
        Net.Refresh(false);
        if (!Host) { Status = "The host must press Start in the standard lobby."; return; }
        ResetLobby(Guid.NewGuid().ToString("N"));
        Broadcast("hello", HostSettings);
        Scan(false, null);
    }
    /// <summary>
    /// Does not start anything directly. It registers a start request that NativeLobbyTick takes
    /// once CanStart holds, or that expires.
    /// </summary>
    public void RequestNativeStart(bool solo)
    {
        if (!plugin.Ready || plugin.Game.Active || State == Phase.Preparing || State == Phase.Exiting) return;
        Net.Refresh(false);
        if (!Host) { Status = "Waiting for the host to start."; return; }
        // A host without a session, or in Error, opens a new one first; if that does not reach
        // Lobby, the request stops.
        if (!HasSession || State == Phase.Error) OpenSession();
        if (State != Phase.Lobby) return;
        startRequest.Cancel();
        if (Net.Members.Length > Rules.MaximumPlayers)
        {
            Status = "ScoreRace supports up to 150 participants (144 competitors).";
            plugin.LogMessage(Status);
            return;
        }
        // The request gets the number of members who are not spectators. If Request refuses it,
        // the host is asked to assign a competitor.
        if (!startRequest.Request(Net.Members.Count(id => !LobbySpectators.Contains(id)), Transport.Now))
        {
            Status = "Assign at least one competitor, then press START GAME again.";
            return;
        }
        Status = "Checking all player mods and configurations before starting.";
        Plugin.Log.LogInfo("Native start requested: " + (solo ? "Singleplayer" : "Lobby Start"));
        if (solo && MenuManager.instance != null) MenuManager.instance.PageCloseAll();
    }
    /// <summary>
    /// Runs every frame after the heartbeat, except while returning to the lobby.
    /// </summary>
    private void NativeLobbyTick(double now)
    {
        if (returningToLobby || State == Phase.Returning) return;
        bool inNativeLobby = GameBridge.InNativeLobby;
        // While in the game's lobby and not in a round, the normal game state is captured each
        // frame, and the host opens a session if none exists.
        if (inNativeLobby && !plugin.Game.Active)
        {
            wasNativeLobby = true;
            plugin.Game.CaptureNormalState();
            if (!HasSession && Host) OpenSession();
        }
        // Leaving the game lobby with no pending start and not preparing ends the session and
        // restores the captured game state.
        if (wasNativeLobby && !inNativeLobby && !plugin.Game.Active &&
            !startRequest.Pending && State != Phase.Preparing)
        {
            wasNativeLobby = false;
            ClearSession();
            plugin.Game.Restore();
        }
        if (State != Phase.Lobby) return;
        // A session belongs to one lobby id; moving to another lobby drops it.
        if (HasSession && Net.LobbyId != sessionLobby)
        {
            startRequest.Cancel();
            ClearSession();
            return;
        }
        // Auto-ready at most once per second, only with a verified manifest and known host
        // settings, and never while holding an observer offer.
        if (observerOffer.Length == 0 && now >= nextAutoReady && !Busy && !waitingReady &&
            !ReadySelf && local != null && local.Verify() && HostSettings.Length > 0)
        {
            // ToggleReady runs the forced scan and then sends the ready vote.
            nextAutoReady = now + 1.0;
            ToggleReady();
        }
        // An expired start request stops here for this frame with a status asking to match setups.
        if (startRequest.Expire(now))
        {
            Status = "Setup check incomplete. Match all mods and configurations, then press Start again.";
            return;
        }
        // Take hands the request to StartRound only when CanStart holds.
        if (startRequest.Take(CanStart, now))
        {
            // Locks the Steam lobby before the round starts; OpenSpectatorLobby later reopens it
            // for spectators.
            if (inNativeLobby && SteamManager.instance != null) SteamManager.instance.LockLobby();
            StartRound();
            if (State == Phase.Preparing && MenuManager.instance != null)
                MenuManager.instance.PageCloseAll();
        }
    }
    /// <summary>
    /// Full reset to Idle. Unlike ResetLobby, it also drops the local manifest, lobby rows, team
    /// and spectator choices, multiplayer mode and the transport's state.
    /// </summary>
    private void ClearSession()
    {
        ResetRoundExchange();
        Best = "";
        SetupInvalid = false;
        lastLobbyDiagnostic = "";
        Navigation.Clear();
        departed.Clear();
        transition = null;
        pendingAction = ResultAction.None;
        Multiplayer = false;
        returningToLobby = false;
        Net.PinnedPeers = Array.Empty<string>();
        teamChoices.Clear();
        roleKnown.Clear();
        LobbySpectators = Array.Empty<string>();
        LobbyTeams = Array.Empty<TeamDefinition>();
        Session = "";
        Plan = null;
        Initial = null;
        Results.Clear();
        Rows = Array.Empty<PeerRow>();
        local = null;
        manifests.Clear();
        votes.Clear();
        Net.Clear();
        waitingReady = false;
        SetPhase(Phase.Idle, "Use Singleplayer or Start in the standard lobby.");
    }
    /// <summary>
    /// Resets for a fresh lobby under the given session id. It keeps the local manifest and
    /// transport, and restarts clock synchronization.
    /// </summary>
    private void ResetLobby(string id)
    {
        ResetRoundExchange();
        Best = "";
        SetupInvalid = false;
        lastLobbyDiagnostic = "";
        Navigation.Clear();
        departed.Clear();
        transition = null;
        pendingAction = ResultAction.None;
        sessionLobby = Net.LobbyId;
        Session = id;
        Plan = null;
        Initial = null;
        Results.Clear();
        manifests.Clear();
        votes.Clear();
        startRequest.Cancel();
        stages.Clear();
        acknowledgements.Clear();
        armed.Clear();
        seen.Clear();
        roster = string.Join("|", Net.Members);
        // Clock synchronization starts over, so a non-host needs three new samples before arming.
        clockSamples = 0; bestRtt = double.MaxValue; offset = 0;
        SetPhase(Phase.Lobby, "Checking player setups.");
        if (Host) RefreshSettings();
    }
    /// <summary>
    /// Host only. The captured options must pass Validate. Changed JSON invalidates every ready
    /// vote and any pending start.
    /// </summary>
    private void RefreshSettings()
    {
        try
        {
            RaceOptions options = plugin.Settings.Capture();
            options.Validate();
            SetupInvalid = false;
            string json = Codec.Write(options);
            if (json != HostSettings)
            {
                HostSettings = json;
                votes.Clear();
                startRequest.Cancel();
                Status = "Host settings updated. Checking readiness again.";
            }
        }
        catch (Exception exception)
        {
            // An invalid setup empties HostSettings, which keeps CanStart false and stops
            // auto-ready. The message is logged only when it is new.
            HostSettings = "";
            votes.Clear();
            startRequest.Cancel();
            string message = "Host settings: " + exception.Message;
            if (!SetupInvalid || Status != message) plugin.LogMessage(message);
            SetupInvalid = true;
            Status = message;
        }
    }
    private void Scan(bool force, Action action)
    {
        // Only one scan runs at a time. A call made while one is running is dropped along with its
        // action.
        if (scan != null) return;
        afterScan = action;
        try { scan = scanner.Capture(force); }
        catch (Exception ex) { waitingReady = false; Fail("Setup check: " + ex.Message); }
    }
    /// <summary>
    /// Waits for any running scan to finish before starting a forced one, so the action is never
    /// lost to the guard in Scan.
    /// </summary>
    private IEnumerator ForceScan(Action action)
    {
        while (scan != null) yield return null;
        Scan(true, action);
    }
    /// <summary>
    /// Unreadying is sent at once with the current digest. Readying first forces a rescan, and the
    /// vote is sent only if the round is still in Lobby and the manifest verifies.
    /// </summary>
    public void ToggleReady()
    {
        if (State != Phase.Lobby || waitingReady || Busy) return;
        if (ReadySelf)
        {
            ToHost("ready", new ReadyVote { Environment = local?.Digest ?? "", Settings = SettingsHash, Ready = false });
            return;
        }
        waitingReady = true;
        plugin.StartCoroutine(ForceScan(() =>
        {
            waitingReady = false;
            if (State == Phase.Lobby && local != null && local.Verify())
                ToHost("ready", new ReadyVote { Environment = local.Digest, Settings = SettingsHash, Ready = true });
        }));
    }
    /// <summary>
    /// Host only, in Lobby with valid settings and at least one competitor. Team layout is checked
    /// only when a Steam lobby id exists. Every member, spectators included, needs a ready vote and
    /// a verified manifest whose digest equals the host's.
    /// </summary>
    public bool CanStart =>
        Host && State == Phase.Lobby && HostSettings.Length > 0 && Net.Members.Length > 0 && Net.Members.Length <= Rules.MaximumPlayers &&
        Net.Members.Any(id => !LobbySpectators.Contains(id)) &&
        (Net.LobbyId.Length == 0 || Teams.Valid(LobbyTeams,
            Net.Members.Where(id => !LobbySpectators.Contains(id)).ToArray())) &&
        Net.Members.All(id =>
            votes.TryGetValue(id, out bool ready) && ready &&
            manifests.TryGetValue(id, out Manifest manifest) && local != null &&
            manifest.Digest == local.Digest && manifest.Verify());
    /// <summary>
    /// A null seed lets Create pick one; rematches pass the previous seed instead.
    /// </summary>
    public void StartRound()
    {
        if (!CanStart) return;
        try
        {
            Plan = Codec.Read<RaceOptions>(HostSettings).Create(local.Digest,
                Net.Members.ToArray(), GameBridge.Stages(), GameBridge.Items(), null);
            Plan.SettingsJson = HostSettings;
            Plan.SettingsHash = Hash.Text(HostSettings);
            // A round counts as multiplayer exactly when a Steam lobby id exists.
            Multiplayer = Plan.Multiplayer = Net.LobbyId.Length > 0;
            Net.PinnedPeers = Plan.Players;
            Navigation.Clear();
            departed.Clear();
            transition = null;
            pendingAction = ResultAction.None;
            SetTeams(Plan, Codec.Read<RaceOptions>(HostSettings));
            // A plan that fails validation throws, and the catch turns it into Fail.
            if (!Plan.Validate(Net.Host, Net.Self)) throw new InvalidOperationException("Invalid round plan.");
            // ResetRoundExchange also cancels the start request and clears spectators before the
            // new round.
            ResetRoundExchange();
            Results.Clear(); stages.Clear(); armed.Clear(); acknowledgements.Clear();
            Initial = null; DeathObserved = false; Damage = 0; lastElapsed = 0;
            SetPhase(Phase.Preparing, "Rechecking all player setups before starting.");
            // Clients receive the plan before the host rescans itself.
            Broadcast("prepare", Plan);
            PrepareLocal();
        }
        catch (Exception ex) { Fail("Unable to create race: " + ex.Message); }
    }
    /// <summary>
    /// Creates the result wait for the plan's competitors. After a forced rescan, it acks the host
    /// only if still Preparing and the manifest matches the plan environment.
    /// </summary>
    private void PrepareLocal()
    {
        resultWait = Plan == null ? null : new ResultWait(Plan.Id, Plan.Competitors);
        plugin.StartCoroutine(ForceScan(() =>
        {
            if (State != Phase.Preparing || Plan == null) return;
            if (local == null || !local.Verify() || local.Digest != Plan.Environment)
            { Fail("Player setups do not match before starting."); return; }
            ToHost("ack", Plan.Id);
        }));
    }
    private void Commit()
    {
        // Only a plan in Preparing moves on to stage generation.
        if (State != Phase.Preparing || Plan == null) return;
        SetPhase(Phase.Generating, "Generating and comparing independent stages using the same seed.");
        plugin.StartCoroutine(plugin.Game.Load(Plan, Net.Self, ready =>
        {
            // A load that finishes after the phase changed is ignored. Otherwise the stage
            // snapshot is kept as Initial and reported to the host.
            if (State != Phase.Generating) return;
            Initial = ready;
            ToHost("stage", ready);
        }, reason => Fail(reason)));
    }
    public void Tick()
    {
        double now = Transport.Now;
        NetworkTick();
        ObserverHistoryTick();
        // Collects a finished scan once. Both fields are cleared before the callback runs, so the
        // callback can start another scan.
        if (scan != null && scan.IsCompleted)
        {
            Task<Manifest> finished = scan;
            Action after = afterScan;
            scan = null;
            afterScan = null;
            if (finished.IsFaulted)
            {
                waitingReady = false;
                Fail("Setup check: " + finished.Exception.GetBaseException().Message);
            }
            else
            {
                Manifest previous = local;
                local = finished.Result;
                if (HasSession)
                {
                    // During a round, a changed or unverifiable manifest fails the run instead of
                    // being reported.
                    if (InRound && Plan != null && (local.Digest != Plan.Environment || !local.Verify()))
                        Fail("Mods or configurations changed during the race.");
                    else
                    {
                        ToHost("manifest", new ManifestMessage { Manifest = local, Name = Net.Name });
                        // A changed digest withdraws this player's own ready vote in the local
                        // table.
                        if (previous != null && previous.Digest != local.Digest) votes[Net.Self] = false;
                        after?.Invoke();
                    }
                }
            }
        }
        // One-second heartbeat: refresh membership, detect host and roster changes, host
        // publishing, observers, beats, pings and connection timeouts.
        if (now >= nextBeat)
        {
            nextBeat = now + 1.0;
            try
            {
                string previousHost = Net.Host;
                Net.Refresh(HasSession && State != Phase.Lobby);
                // After commit, a host missing from membership triggers a second refresh with
                // false.
                if (startCommitted && !Net.Members.Contains(Net.Host)) Net.Refresh(false);
                // A host change cancels any pending start. After commit it also clears result and
                // shown acknowledgements, so the new host receives both again.
                if (previousHost != Net.Host)
                {
                    startRequest.Cancel();
                    if (startCommitted)
                    {
                        shownAcknowledged = false;
                        resultAcks.Clear();
                    }
                }
            }
            catch (Exception ex) { NetworkIssue(ex); }
            if (HasSession && State != Phase.Exiting)
            {
                // Before commit, losing the host fails the session; after commit, runs continue
                // without it.
                if (!startCommitted && !Net.Members.Contains(Net.Host))
                {
                    Fail("The host disconnected.");
                    return;
                }
                string members = string.Join("|", Net.Members);
                if (members != roster)
                {
                    roster = members;
                    votes.Clear();
                    startRequest.Cancel();
                    // Manifests of members who left are dropped so CanStart does not count them.
                    foreach (string id in manifests.Keys.Except(Net.Members).ToArray()) manifests.Remove(id);
                }
                // The host revalidates and rebroadcasts settings every second while in Lobby.
                if (State == Phase.Lobby && Host)
                {
                    RefreshSettings();
                    Broadcast("hello", HostSettings);
                    PublishLobby();
                }
                ObserverTick(now);
                Broadcast("beat", Plan?.Id ?? "");
                if (!Host && !startCommitted) Send(Net.Host, "ping", new Ping { Sent = now });
                // Only before commit: any player without a result who has not been heard for 45
                // seconds fails the session.
                if (!startCommitted && InRound && Plan != null)
                {
                    foreach (string id in Plan.Players.Where(x => x != Net.Self && !Results.ContainsKey(x)))
                    {
                        if (!seen.TryGetValue(id, out double last) || now - last > 45.0)
                        {
                            Fail("Player connection timed out.");
                            break;
                        }
                    }
                }
            }
        }
        // Every frame after commit, players gone from membership become departed and stop holding
        // the result wait.
        if (startCommitted && Plan != null)
        {
            foreach (string id in Plan.Players.Where(id => id != Net.Self && !Net.Members.Contains(id)))
            {
                departed.Add(id);
                resultWait?.Withdraw(id);
            }
        }
        // Own result and the shown notice are resent every two seconds until acknowledged.
        if (startCommitted && now >= nextResultSend)
        {
            nextResultSend = now + 2.0;
            SendOwnResult();
            SendResultShown();
        }
        NativeLobbyTick(now);
        // Host in Returning: absent or departed players count as having acknowledged. The action
        // runs once the barrier is ready; otherwise it fails 45 seconds after entering Returning.
        if (State == Phase.Returning && Host && transition != null)
        {
            foreach (string id in Plan.Players.Where(id => !Net.Members.Contains(id) || departed.Contains(id)))
                transition.Acknowledge(id, Plan.Id);
            if (transition.Ready)
            {
                ResultAction action = transition.Action;
                transition = null;
                ExecuteResultAction(action);
            }
            else if (now - phaseTime > 45.0) Fail("Result transition confirmation timed out.");
        }
        if (State == Phase.Finished && !exiting)
        {
            // Navigation decides each frame whether a selection can be carried out yet.
            ResultAction action = Navigation.Resolve(true, HostResultReady, Multiplayer, Host);
            if (action != ResultAction.None) PerformResultAction(action);
        }
        // Unforced rescan every 10 seconds during the session, except while finished, returning,
        // exiting or in error.
        if (HasSession && State != Phase.Error && State != Phase.Exiting && State != Phase.Finished &&
            State != Phase.Returning && now >= nextScan && scan == null)
        {
            nextScan = now + 10.0;
            Scan(false, null);
        }
        // Warmup becomes Armed once the director is in its Main state and the moon UI is in its
        // default state and hidden. A non-host also needs at least three clock samples.
        if (State == Phase.Warmup && GameDirector.instance != null &&
            GameDirector.instance.currentState == GameDirector.gameState.Main &&
            (MoonUI.instance == null || (Access.Read<MoonUI.State>(MoonUI.instance, "state") == default(MoonUI.State) &&
                !MoonUI.instance.objectActive.activeSelf)) &&
            (Host || clockSamples >= 3))
        {
            SetPhase(Phase.Armed, "Waiting for all players to be ready.");
            ToHost("armed", Plan.Id);
        }
        // Begins the race when the local start time arrives. Running more than 0.5 seconds late
        // fails the run, unless team migration is in progress.
        if (State == Phase.Countdown && now >= startLocal)
        {
            if (now - startLocal > 0.5 && !plugin.Teams.Migrating)
            {
                Fail("Start synchronization arrived too late.");
                return;
            }
            lastHealth = GameBridge.Health;
            Damage = 0;
            DeathObserved = false;
            // Spectators, and players whose team is migrating, do not get Game.Release.
            if (!Observing && !plugin.Teams.Migrating) plugin.Game.Release();
            SetPhase(Phase.Running, "Race in progress");
        }
        // Spectators finish once every competitor has a result or has departed.
        if (Observing && State == Phase.Running && FinalResults)
            SetPhase(Phase.Finished, "All competitors finished.");
        if (State == Phase.Running && !Observing)
        {
            GameBridge.VerifyLocalAuthority();
            ObserveHealth();
            // Without teams, a death or zero health ends the run as "death". Any time scale other
            // than 1 fails it.
            if (!plugin.Teams.Enabled && (DeathObserved || GameBridge.Health <= 0))
                Finish("death", true);
            else if (!Mathf.Approximately(Time.timeScale, 1f))
                Fail("Game time scale changed during the race.");
            else if (MatchScoring.Expired(Plan, Results.Values, Elapsed))
            {
                if (!plugin.Teams.Enabled) Finish("timeout", false);
                else if (plugin.Teams.Authority) plugin.Teams.Finish("timeout");
            }
        }
        // Preparation, and each stage phase, fail after 240 seconds in the same phase.
        if (State == Phase.Preparing && now - phaseTime > 240.0) Fail("Pre-race checks timed out.");
        if ((State == Phase.Generating || State == Phase.Warmup || State == Phase.Armed) && now - phaseTime > 240.0)
            Fail("Stage preparation timed out.");
    }
    private void LogLobbyDifferences()
    {
        // Players arrive and become comparable asynchronously; their transition is
        // the diagnostic event. A host-side heartbeat is not a configuration change.
        string diagnostic = string.Join("\n", Rows.Where(p => p.Differences.Length > 0)
            .Select(p => p.Id + ": " + string.Join("; ", p.Differences)));
        // Only a changed set of differences is logged, so identical reports on later frames stay
        // silent.
        if (diagnostic == lastLobbyDiagnostic) return;
        lastLobbyDiagnostic = diagnostic;
        if (diagnostic.Length > 0) plugin.LogMessage("Player setup differences:\n" + diagnostic);
    }
    private void Warmup()
    {
        SetPhase(Phase.Warmup, "Waiting for the opening sequence to finish.");
        plugin.Game.Warmup();
    }
    private void StartAt(StartStamp stamp)
    {
        // Rejects a start stamp whose host time is not finite.
        if (!Rules.Finite(stamp.HostTime)) { Fail("Invalid start clock."); return; }
        // Converts host time to local time. Example: HostTime 200, offset 3 and Now 190 give
        // startLocal 197, which is 7 seconds ahead.
        startLocal = stamp.HostTime - (Host ? 0 : offset);
        // The start must fall between 1 and 15 seconds from now; otherwise the clocks are treated
        // as unsynchronized.
        if (startLocal < Transport.Now + 1.0 || startLocal > Transport.Now + 15.0)
        { Fail("Could not synchronize the start clock."); return; }
        startCommitted = true;
        SetPhase(Phase.Countdown, "Starting soon");
        OpenSpectatorLobby();
    }
    public double Countdown => Math.Max(0, startLocal - Transport.Now);
    /// <summary>
    /// Only drops in health add damage, with negative health read as 0. Example: 100 then 80 adds
    /// 20; rising to 90 adds nothing; falling to 85 adds 5.
    /// </summary>
    public void ObserveHealth()
    {
        if (State != Phase.Running || Observing) return;
        int health = Math.Max(0, GameBridge.Health);
        if (health < lastHealth) { Damage += lastHealth - health; plugin.Teams.PublishDamage(); }
        lastHealth = health;
    }
    /// <summary>
    /// Builds the team result from the team system's checkpoint. The name is the player's own for
    /// one-member teams and "Team N" otherwise, and maximum health is scaled by team size.
    /// </summary>
    public void FinishTeam(TeamCheckpoint checkpoint)
    {
        if (Plan?.HasTeams != true || State != Phase.Running || Initial == null) return;
        lastElapsed = checkpoint.Seconds;
        TeamDefinition team = Plan.Team(Net.Self);
        Result result = new()
        {
            RoundId = Plan.Id, PlayerId = Net.Self,
            PlayerName = team.Members.Length == 1 ? Net.Name : "Team " + team.Number,
            Key = Plan.RecordKey, State = checkpoint.Finish,
            Died = checkpoint.Finish == "death", TeamNumber = team.Number,
            TeamSize = team.Members.Length,
            UnderdogBonus = Teams.Bonus(Plan.Teams, team.Number, Plan.UnderdogPerMember), Multiplayer = true,
            Level = Plan.Level, MaximumHealth = Initial.Health * team.Members.Length,
            ReferenceValue = Initial.Value,
            ExtractionPoints = Initial.ExtractionPoints, Seconds = checkpoint.Seconds,
            Delivered = checkpoint.Delivery.Delivered, Damage = checkpoint.Damage,
            CosmeticReferenceWeight = Cosmetics.ReferenceWeight(Initial.CosmeticBoxes),
            CosmeticDeliveries = checkpoint.Boxes,
            EnemyGroups = checkpoint.Hunts.Groups, DefeatedEnemies = checkpoint.Hunts.Killed
        };
        DeathObserved = result.Died;
        Results[Net.Self] = result;
        // Scoring is applied across all known results before the points appear in the status.
        MatchScoring.Apply(Plan, Results.Values);
        plugin.Game.Freeze();
        SetPhase(Phase.Finished, result.Died ? "Team eliminated: 0 points" :
            "Team result: " + result.Points.Total + " points");
        Save(result);
        SendOwnResult();
    }
    /// <summary>
    /// Accepted only while Running, or during Countdown when the state is "aborted". Spectators and
    /// runs without a plan or stage snapshot are ignored.
    /// </summary>
    public void Finish(string state, bool died, string reason = "")
    {
        if (Observing || ((State != Phase.Running && (State != Phase.Countdown || state != "aborted")) ||
            Plan == null || Initial == null)) return;
        ObserveHealth();
        // Death already observed is kept even when the caller passes false.
        DeathObserved |= died;
        lastElapsed = Elapsed;
        // A "complete" finish after the match deadline is recorded as "timeout".
        if (state == "complete" && MatchScoring.Expired(Plan, Results.Values, lastElapsed))
            state = "timeout";
        Result result = new()
        {
            RoundId = Plan.Id,
            PlayerId = Net.Self,
            PlayerName = Net.Name,
            Key = Plan.RecordKey,
            State = DeathObserved ? "death" : state,
            Reason = reason,
            Died = DeathObserved,
            Multiplayer = Multiplayer,
            Level = Plan.Level,
            MaximumHealth = Initial.Health,
            ReferenceValue = Initial.Value,
            ExtractionPoints = Initial.ExtractionPoints,
            Seconds = lastElapsed,
            Delivered = GameBridge.Delivered,
            Damage = Damage,
            CosmeticReferenceWeight = Cosmetics.ReferenceWeight(Initial.CosmeticBoxes),
            CosmeticDeliveries = plugin.Game.Cosmetics.Delivered,
            EnemyGroups = Initial.EnemyGroups,
            DefeatedEnemies = plugin.Game.Hunts.Ledger.Killed
        };
        // Team rounds report team number, size, underdog bonus, team-scaled maximum health and the
        // team's damage instead of personal damage.
        if (Plan.HasTeams)
        {
            TeamDefinition team = Plan.Team(Net.Self);
            result.TeamNumber = team.Number;
            result.TeamSize = team.Members.Length;
            result.UnderdogBonus = Teams.Bonus(Plan.Teams, team.Number, Plan.UnderdogPerMember);
            result.MaximumHealth = Initial.Health * team.Members.Length;
            result.Damage = plugin.Teams.Damage;
        }
        Results[Net.Self] = result;
        MatchScoring.Apply(Plan, Results.Values);
        plugin.Game.Freeze();
        SetPhase(Phase.Finished, result.Died ? "Eliminated: 0 points" :
            result.State == "timeout" ? "Time limit reached: " + result.Points.Total + " points" :
            "Result: " + result.Points.Total + " points");
        Save(result);
        SendOwnResult();
    }
    /// <summary>
    /// ResultReports decides whether the sender's result is accepted into Results. An accepted
    /// report is acknowledged, and this player's own result is saved again.
    /// </summary>
    private bool AcceptResult(string sender, Result r)
    {
        if (Plan == null || Initial == null ||
            !ResultReports.Accept(sender, Net.Self, r, Plan, Initial, Results)) return false;
        // Save skips a write when the encoding is unchanged since its last save.
        if (!Observing && Results.TryGetValue(Net.Self, out Result own)) Save(own);
        Send(sender, "result-ack", Plan.Id);
        return true;
    }
    public void SelectResult(ResultAction action)
    {
        // Allowed in Finished, or during Running for a spectator. A non-host spectator choosing
        // main menu during Running leaves at once.
        if (exiting || (State != Phase.Finished && (!Observing || State != Phase.Running))) return;
        Navigation.Select(action, Multiplayer, Host);
        if (Observing && State == Phase.Running && !Host && action == ResultAction.MainMenu)
            BeginExit(false);
    }
    private void PerformResultAction(ResultAction action)
    {
        // A multiplayer host does not act alone. It broadcasts the choice, waits in Returning for
        // competitors to confirm, and departed players are confirmed in advance.
        if (Multiplayer && Host)
        {
            if (!HostResultReady) return;
            transition = new ResultBarrier(Plan.Id, Plan.Competitors, Net.Host, action);
            foreach (string id in departed) transition.Acknowledge(id, Plan.Id);
            Broadcast("next-action", new ResultTransition { Round = Plan.Id, Action = action });
            SetPhase(Phase.Returning, "Confirming the host's result selection.");
            return;
        }
        ExecuteResultAction(action);
    }
    private void ExecuteResultAction(ResultAction action)
    {
        // Main menu is open to anyone. A client first sends its result as leave-result, and a
        // multiplayer host tells participants the round is over.
        if (action == ResultAction.MainMenu)
        {
            if (Multiplayer && !Host) SendOwnResult(true);
            else if (Multiplayer) Broadcast("main-menu", Plan.Id);
            BeginExit(false);
            return;
        }
        // Lobby and rematch are carried out only by the host, and only with final results.
        if (!Host || !FinalResults) return;
        if (action == ResultAction.Lobby)
        {
            Broadcast("return-lobby", Plan.Id);
            returningToLobby = true;
            SetPhase(Phase.Returning, "Returning to the lobby.");
            plugin.StartCoroutine(ReturnToLobby());
            return;
        }
        try
        {
            RoundPlan previous = Plan;
            // The rematch reuses the previous environment, settings and seed, with the remaining
            // members as its roster.
            RoundPlan rematch = Codec.Read<RaceOptions>(previous.SettingsJson).Create(previous.Environment,
                RemainingMembers, GameBridge.Stages(), GameBridge.Items(), previous.Seed);
            rematch.SettingsJson = previous.SettingsJson;
            rematch.SettingsHash = previous.SettingsHash;
            rematch.Multiplayer = previous.Multiplayer;
            SetTeams(rematch, Codec.Read<RaceOptions>(previous.SettingsJson));
            if (!rematch.Validate(Net.Host, Net.Self)) throw new InvalidOperationException("Invalid rematch roster.");
            Plan = rematch;
            Net.PinnedPeers = rematch.Players;
            Navigation.Clear();
            departed.Clear();
            transition = null;
            pendingAction = ResultAction.None;
            Best = "";
            ResetRoundExchange();
            Results.Clear(); stages.Clear(); armed.Clear(); acknowledgements.Clear();
            Initial = null; DeathObserved = false; Damage = 0; lastElapsed = 0;
            // Every rematch player counts as just heard from, so the 45-second timeout starts
            // fresh.
            foreach (string id in rematch.Players) seen[id] = Transport.Now;
            SetPhase(Phase.Preparing, "Rechecking player setups for the rematch.");
            Broadcast("prepare", rematch);
            PrepareLocal();
        }
        catch (Exception ex) { Fail("Unable to prepare rematch: " + ex.Message); }
    }
    private IEnumerator ReturnToLobby()
    {
        // Polls the network for three frames before the game starts returning to the lobby.
        for (int i = 0; i < 3; i++) { NetworkTick(); yield return null; }
        bool success = false;
        yield return plugin.Game.ReturnToLobby(() => success = true, reason => Fail(reason, true));
        // On failure, Fail has already been called by the game callback; only the returning flag
        // is cleared.
        if (!success) { returningToLobby = false; yield break; }
        if (Host) Broadcast("lobby-ready", Plan.Id);
        returningToLobby = false;
        wasNativeLobby = true;
        startRequest.Cancel();
        Net.PinnedPeers = Array.Empty<string>();
        // The same session id is kept, so the lobby continues under the existing session.
        ResetLobby(Session);
        Scan(false, null);
    }
    /// <summary>
    /// Ignored once exiting or in Error, and reasons are cut to 1000 characters. A committed
    /// spectator just leaves. A committed player finishes locally as "aborted" and stays in the
    /// round. Only before commit does the round go to Error and notify others.
    /// </summary>
    public void Fail(string reason, bool broadcast = true)
    {
        if (State == Phase.Exiting || State == Phase.Error) return;
        if (reason.Length > 1000) reason = reason[..1000];
        if (startCommitted && Observing)
        {
            plugin.LogMessage("Spectator stopped: " + reason);
            BeginExit(false);
            return;
        }
        if (startCommitted && State >= Phase.Countdown && State <= Phase.Finished)
        {
            if (State != Phase.Finished) Finish("aborted", DeathObserved, reason);
            plugin.LogMessage("Local run stopped: " + reason);
            return;
        }
        plugin.Game.Freeze();
        SetPhase(Phase.Error, reason);
        // The abort notice goes out only before commit: the host tells everyone, a client tells
        // the host.
        if (broadcast && HasSession && !startCommitted)
        {
            if (Host) Broadcast("abort", reason);
            else Send(Net.Host, "abort", reason);
        }
        plugin.LogMessage("Round stopped: " + reason);
    }
    public void Exit()
    {
        // On the results screen, Exit acts as choosing main menu, so it follows the same host and
        // barrier rules.
        if (State == Phase.Finished) { SelectResult(ResultAction.MainMenu); return; }
        BeginExit(true);
    }
    /// <summary>
    /// The exiting flag makes repeated calls harmless until ExitRoutine finishes.
    /// </summary>
    private void BeginExit(bool abort)
    {
        if (exiting) return;
        exiting = true;
        if (abort && HasSession)
        {
            // A committed player who aborts finishes as "aborted" and sends that result to every
            // participant before leaving.
            if (startCommitted)
            {
                Finish("aborted", DeathObserved, "Player left the race.");
                SendOwnResult(true);
            }
            else if (Host) Broadcast("abort", "The host left preparation.");
            else Send(Net.Host, "abort", "A player left preparation.");
        }
        SetPhase(Phase.Exiting, "Returning to the main menu.");
        plugin.StartCoroutine(ExitRoutine());
    }
    private IEnumerator ExitRoutine()
    {
        // Polls the network for three frames so the messages above can be sent before the game
        // exits.
        for (int i = 0; i < 3; i++) { NetworkTick(); yield return null; }
        yield return plugin.Game.Exit(() =>
        {
            ClearSession();
            wasNativeLobby = false;
            if (MenuManager.instance != null && SemiFunc.IsMainMenu())
                MenuManager.instance.PageOpen(MenuPageIndex.Main, false);
            exiting = false;
            waitingReady = false;
            SetPhase(Phase.Idle, "Returned to the main menu.");
        });
    }
    /// <summary>
    /// Writes the JSON to a .tmp file first, then replaces or moves it into place, so the record
    /// file is swapped in as a whole.
    /// </summary>
    private static void WriteRecord(string path, string json)
    {
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, json);
        if (File.Exists(path)) File.Replace(temporary, path, null);
        else File.Move(temporary, path);
    }
    /// <summary>
    /// Saves only this player's own results and skips an encoding already written. It writes the
    /// round record, then keeps in best-&lt;key&gt;.json whichever scored result sorts first under
    /// Result.Compare.
    /// </summary>
    private void Save(Result result)
    {
        if (result.PlayerId != Net.Self) return;
        string id = result.RoundId + result.PlayerId;
        string encoded = Codec.Write(result);
        if (saved.TryGetValue(id, out string preserved) && preserved == encoded) return;
        try
        {
            string directory = Path.Combine(Paths.BepInExRootPath, "ScoreRace", "records");
            Directory.CreateDirectory(directory);
            var document = new { Version = Rules.Version, RecordedAt = DateTime.UtcNow, Plan, Initial, Result = result };
            WriteRecord(Path.Combine(directory, result.RoundId + ".json"), Codec.Write(document));
            string bestPath = Path.Combine(directory, "best-" + result.Key + ".json");
            if (result.Scored)
            {
                Result existing = File.Exists(bestPath) ? Codec.Read<Result>(File.ReadAllText(bestPath)) : null;
                // The best file holds this same round, so its older copy cannot serve as the
                // comparison. The best among the other round records with the same key is searched
                // instead.
                if (existing != null && existing.RoundId == result.RoundId)
                {
                    existing = null;
                    foreach (string file in Directory.EnumerateFiles(directory, "*.json"))
                    {
                        string stem = Path.GetFileNameWithoutExtension(file);
                        // Skips files whose name is not exactly 32 hex digits, which excludes
                        // best-* files, and skips this round's own record.
                        if (stem.Length != 32 || !stem.All(Uri.IsHexDigit) || stem == result.RoundId) continue;
                        try
                        {
                            Result candidate = Codec.Read<SavedRecord>(File.ReadAllText(file)).Result;
                            if (candidate == null || candidate.Key != result.Key || !candidate.Scored) continue;
                            // Candidates are recalculated before comparing so all are scored the
                            // same way.
                            candidate.Recalculate();
                            if (existing == null || Result.Compare(candidate, existing) < 0) existing = candidate;
                        }
                        catch (Exception ex) { plugin.LogMessage("Skipped unreadable ScoreRace record: " + ex.GetType().Name); }
                    }
                }
                existing?.Recalculate();
                Result stored = existing == null || Result.Compare(result, existing) < 0 ? result : existing;
                WriteRecord(bestPath, Codec.Write(stored));
                // Best tells the player whether this result became the new best or shows the
                // stored best's points.
                Best = ReferenceEquals(stored, result) ? "NEW PERSONAL BEST" : "PERSONAL BEST: " + stored.Points.Total + " points";
            }
            saved[id] = encoded;
        }
        catch (Exception ex) { Best = "RECORD NOT SAVED"; plugin.LogMessage("Record save failed: " + ex); }
    }
    /// <summary>
    /// Reads only the Result part of a saved round record.
    /// </summary>
    private sealed class SavedRecord { public Result Result = new(); }
    /// <summary>
    /// Payload of the "manifest" message: the sender's manifest plus its display name.
    /// </summary>
    private sealed class ManifestMessage
    {
        public Manifest Manifest = new();
        public string Name = "";
    }
}
