using System;
using System.Collections.Generic;
using System.Linq;
using ZALDEDEX.ScoreRace.Core;
using Result = ZALDEDEX.ScoreRace.Core.Result;
namespace ZALDEDEX.ScoreRace;
/// <summary>
/// The wire half of Race: what each peer does with every message kind, and the lobby roster the
/// host publishes. Clients send to the host (ToHost); the host answers or broadcasts the same kind
/// once every player has sent it (ack, stage), so one handler serves both directions.
/// </summary>
internal sealed partial class Race
{
    private int LobbySeed => Hash.Seed(Session + "/teams");
    private string NameOf(string id) => names.TryGetValue(id, out string n) && n.Length > 0 ? n : id == Net.Self ? Net.Name : id;
    private bool ForPlan(string data) => Plan != null && Codec.Read<string>(data) == Plan.Id;
    private bool AfterRound => State == Phase.Finished || State == Phase.Returning || Observing && State == Phase.Running;

    private void Receive(string sender, Wire wire)
    {
        string kind = wire.Kind, data = wire.Data;
        bool fromHost = sender == Net.Host && !Host;
        if (kind == "hello") { if (fromHost) Hello(wire); return; }
        // Everything else belongs to the current session.
        if (!HasSession || wire.Session != Session) return;
        seen[sender] = Transport.Now;
        switch (kind)
        {
            case "manifest" when Host:
            {
                var message = Codec.Read<ManifestMessage>(data);
                Manifest manifest = message.Manifest;
                // A manifest that fails its own digest without listing errors is malformed; one
                // with errors is kept so its differences show.
                if (manifest?.Entries == null || manifest.Errors == null || !manifest.Verify() && manifest.Errors.Length == 0) return;
                if (manifests.TryGetValue(sender, out Manifest old) && old.Digest != manifest.Digest) votes[sender] = false;
                manifests[sender] = manifest;
                string name = (message.Name ?? "").Trim();
                names[sender] = name.Length > 64 ? name[..64] : name;
                PublishLobby();
                break;
            }
            case "ready" when Host && State == Phase.Lobby:
            {
                var vote = Codec.Read<ReadyVote>(data);
                // Ready counts only for the current settings and a setup identical to the host's.
                votes[sender] = vote.Ready && vote.Settings == SettingsHash && local != null && vote.Environment == local.Digest &&
                    manifests.TryGetValue(sender, out Manifest manifest) && manifest.Digest == vote.Environment && manifest.Errors.Length == 0;
                PublishLobby();
                break;
            }
            case "lobby" when fromHost && State == Phase.Lobby:
            {
                var view = Codec.Read<LobbyView>(data);
                if (view.Peers == null || view.Peers.Length > Rules.MaximumPlayers || view.Peers.Any(row => row?.Differences == null) ||
                    view.Teams == null || view.Spectators == null) return;
                Rows = view.Peers; LobbyTeams = view.Teams; LobbySpectators = view.Spectators;
                // The host publishes the roster only from its lobby, so no round is left to observe.
                observerOffer = "";
                LogLobbyDifferences();
                break;
            }
            case "choose-observer" when Host && State == Phase.Lobby:
                AssignLobbyRole(sender, sender, Codec.Read<bool>(data) ? -1 : 0); break;
            case "choose-team" when Host && State == Phase.Lobby:
                AssignLobbyRole(sender, sender, Codec.Read<int>(data)); break;
            case "assign-role" when Host && State == Phase.Lobby:
            {
                var assignment = Codec.Read<TeamAssignment>(data);
                AssignLobbyRole(sender, assignment.Player, assignment.Slot);
                break;
            }
            case "prepare" when fromHost && !exiting && (State == Phase.Lobby || AfterRound):
                Prepare(Codec.Read<RoundPlan>(data)); break;
            case "ack" when State == Phase.Preparing && ForPlan(data):
                if (!Host) { if (sender == Net.Host) Commit(); break; }
                if (Plan.Players.Contains(sender)) acknowledgements.Add(sender);
                // Every player's setup passed its forced recheck: the host commits everyone.
                if (Plan.Players.All(acknowledgements.Contains)) { Broadcast("ack", Plan.Id); Commit(); }
                break;
            case "stage" when Plan != null && State == Phase.Generating:
            {
                var stage = Codec.Read<StageReady>(data);
                if (!Host)
                {
                    if (sender != Net.Host || Initial == null) break;
                    // A team plan's spectator generates alone and fingerprints items as a solo player does, so only
                    // competitors check the host's stage there.
                    if ((Plan.HasTeams && Plan.IsSpectator(Net.Self)) || Codec.Write(stage) == Codec.Write(Initial)) Warmup();
                    else Fail("This stage differs from the host's (seed " + Plan.Seed + ").");
                    break;
                }
                if (Plan.Players.Contains(sender)) stages[sender] = stage;
                if (Initial == null || !Plan.Players.All(stages.ContainsKey)) break;
                // Competitors are compared with each other and spectators with each other.
                string Reference(bool spectator) => Codec.Write(stages[Plan.Players.First(id => Plan.IsSpectator(id) == spectator)]);
                string[] different = Plan.Players.Where(id => Codec.Write(stages[id]) != Reference(Plan.IsSpectator(id))).Select(NameOf).ToArray();
                if (different.Length > 0) { Fail("Generated stages differ (seed " + Plan.Seed + "): " + string.Join(", ", different)); break; }
                Broadcast("stage", Plan.Competitors.Length > 0 ? stages[Plan.Competitors[0]] : Initial);
                Warmup();
                break;
            }
            case "armed" when Host && (State == Phase.Warmup || State == Phase.Armed) && ForPlan(data):
                if (Plan.Players.Contains(sender)) armed.Add(sender);
                if (State == Phase.Armed && Plan.Players.All(armed.Contains))
                {
                    // Five seconds of countdown, inside the 1-15 s window StartAt accepts.
                    StartStamp stamp = new() { HostTime = Transport.Now + 5.0 };
                    Broadcast("start", stamp);
                    StartAt(stamp);
                }
                break;
            case "start" when fromHost && Plan != null && State == Phase.Armed:
                StartAt(Codec.Read<StartStamp>(data)); break;
            case "beat": break;
            case "ping" when Host:
            {
                var ping = Codec.Read<Ping>(data);
                Send(sender, "pong", new Ping { Sent = ping.Sent, Host = Transport.Now, Round = ping.Round });
                break;
            }
            case "pong" when fromHost:
            {
                var pong = Codec.Read<Ping>(data);
                double now = Transport.Now, rtt = now - pong.Sent;
                if (!Rules.Finite(pong.Host) || !Rules.Finite(rtt) || rtt < 0 || rtt > 10) break;
                clockSamples++;
                // The fastest round trip gives the tightest estimate: the host stamped its clock
                // about half a round trip before the answer arrived.
                if (rtt <= bestRtt) { bestRtt = rtt; offset = pong.Host + rtt / 2 - now; }
                break;
            }
            case "team-ping": case "team-pong":
                plugin.Teams.ReceivePing(sender, Codec.Read<Ping>(data), kind == "team-pong"); break;
            case "presence":
                plugin.Spectators.ReceivePresence(sender, Codec.Read<SpectatorPresence>(data)); break;
            case "watch":
                plugin.Spectators.Request(sender, Codec.Read<string>(data)); break;
            case "result": case "leave-result":
            {
                Result result = Codec.Read<Result>(data);
                AcceptResult(sender, result);
                // A leaving player sends no more; it stops holding the result wait and the barrier.
                if (kind == "leave-result" && Plan != null && result.RoundId == Plan.Id && Plan.Players.Contains(sender))
                {
                    departed.Add(sender);
                    resultWait?.Withdraw(sender);
                    transition?.Acknowledge(sender, Plan.Id);
                }
                break;
            }
            case "result-ack" when ForPlan(data):
                resultAcks.Add(sender); break;
            case "result-shown" when ForPlan(data):
                // The host records the view and echoes the kind as its acknowledgement.
                if (Host) { resultWait?.Presented(sender, Plan.Id, Transport.Now); Send(sender, "result-shown", Plan.Id); }
                else if (sender == Net.Host) shownAcknowledged = true;
                break;
            case "next-action":
            {
                var next = Codec.Read<ResultTransition>(data);
                if (Plan == null || next.Round != Plan.Id) break;
                if (Host) { transition?.Acknowledge(sender, next.Round); break; }
                if (sender != Net.Host || exiting || !AfterRound) break;
                // Confirmed back to the host; the result screen stays until the host acts.
                pendingAction = next.Action;
                Send(Net.Host, "next-action", next);
                break;
            }
            case "main-menu" when fromHost && !exiting && ForPlan(data):
                plugin.LogMessage("The host returned to the main menu.");
                BeginExit(false);
                break;
            case "return-lobby": case "lobby-ready":
                // lobby-ready also catches a peer that missed return-lobby.
                if (fromHost && !exiting && !returningToLobby && AfterRound && ForPlan(data))
                {
                    returningToLobby = true;
                    SetPhase(Phase.Returning, "Returning to the lobby.");
                    plugin.StartCoroutine(ReturnToLobby());
                }
                break;
            case "abort" when Plan != null && InRound && !startCommitted:
            {
                string reason = Codec.Read<string>(data);
                if (Host && sender != Net.Self && Plan.Players.Contains(sender)) Fail(NameOf(sender) + ": " + reason);
                else if (fromHost) Fail(reason, false);
                break;
            }
            case "observer-offer" when fromHost && State == Phase.Lobby:
            {
                string offer = Codec.Read<string>(data);
                if (offer.Length == 32 && offer != observerOffer) { observerOffer = offer; nextObserverRequest = 0; }
                break;
            }
            case "observer-request" when Host && AcceptingSpectators:
            {
                var request = Codec.Read<ObserverRequest>(data);
                if (request.Round != Plan.Id || request.Environment != Plan.Environment ||
                    !LateJoin.Eligible(sender, Plan, Net.Members, departed)) break;
                string[] observers = lateSpectators.Where(Net.Members.Contains).Append(sender).Distinct().ToArray();
                if (!LateJoin.ValidAudience(observers, Net.Members)) break;
                ApplyObservers(observers);
                // Results so far are replayed by ObserverHistoryTick after the snapshot.
                observerHistory[sender] = new Queue<Result>(Results.Values);
                Send(sender, "observer-snapshot", new ObserverSnapshot
                {
                    Plan = Plan, Initial = Initial, Elapsed = Elapsed, Finished = FinalResults, Observers = observers,
                    Departed = departed.Where(Plan.Competitors.Contains).ToArray()
                });
                PublishObservers(true);
                break;
            }
            case "observer-snapshot" when fromHost:
                EnterObservation(Codec.Read<ObserverSnapshot>(data)); break;
            case "observer-result" when fromHost && Observing && Plan != null && Initial != null:
            {
                // Relayed by the host, so the report is checked as coming from its own player.
                Result result = Codec.Read<Result>(data);
                ResultReports.Accept(result.PlayerId, Net.Self, result, Plan, Initial, Results);
                break;
            }
            case "observer-roster" when fromHost && startCommitted && Plan != null:
            {
                var roster = Codec.Read<ObserverRoster>(data);
                if (roster.Round == Plan.Id && LateJoin.ValidAudience(roster.Players, Net.Members)) ApplyObservers(roster.Players);
                break;
            }
            case "observer-ready" when ForPlan(data) && IsSpectator(sender):
                // A new observer gets this peer's result again on the next resend.
                resultAcks.Remove(sender); break;
        }
    }

    private void Hello(Wire wire)
    {
        string settings = Codec.Read<string>(wire.Data);
        // Outside a round a member adopts the host's session; Idle and Error rejoin it too.
        if (wire.Session != Session || State == Phase.Idle || State == Phase.Error)
        {
            if (exiting || returningToLobby || plugin.Game.Active || wire.Session.Length != 32 ||
                State != Phase.Idle && State != Phase.Lobby && State != Phase.Error) return;
            ResetLobby(wire.Session);
            Scan(false, null);
        }
        seen[Net.Host] = Transport.Now;
        if (State == Phase.Lobby) HostSettings = settings;
    }

    /// <summary>
    /// A client's half of StartRound and of a rematch: adopt the host's plan and recheck the setup.
    /// </summary>
    private void Prepare(RoundPlan plan)
    {
        // Members outside the plan stay in the lobby and may be offered an observer place.
        if (plan.Players == null || !plan.Players.Contains(Net.Self)) return;
        if (!plan.Multiplayer || !plan.Validate(Net.Host, Net.Self)) { Fail("The host sent an invalid round plan."); return; }
        Plan = plan;
        HostSettings = plan.SettingsJson;
        Multiplayer = true;
        Net.PinnedPeers = plan.Players;
        Navigation.Clear();
        departed.Clear();
        transition = null;
        pendingAction = ResultAction.None;
        Best = "";
        ResetRoundExchange();
        Results.Clear(); stages.Clear(); armed.Clear(); acknowledgements.Clear();
        Initial = null; DeathObserved = false; Damage = 0; lastElapsed = 0;
        foreach (string id in plan.Players) seen[id] = Transport.Now;
        SetPhase(Phase.Preparing, "Rechecking all player setups before starting.");
        if (MenuManager.instance != null) MenuManager.instance.PageCloseAll();
        PrepareLocal();
    }

    private void AssignLobbyRole(string sender, string player, int slot)
    {
        if (!LobbyRoles.CanAssign(sender, Net.Host, Net.Members, LobbySpectators, teamChoices, player, slot)) return;
        roleKnown.Add(player);
        LobbySpectators = slot < 0 ? LobbySpectators.Append(player).Distinct().ToArray() : LobbySpectators.Where(id => id != player).ToArray();
        if (slot > 0) teamChoices[player] = slot; else teamChoices.Remove(player);
        PublishLobby();
    }

    /// <summary>
    /// Host only: settles default roles, previews the team layout CanStart checks, rebuilds the
    /// rows and sends them to every member when they change (at most four times a second) and
    /// every three seconds regardless.
    /// </summary>
    private void PublishLobby()
    {
        if (!Host || State != Phase.Lobby) return;
        string[] members = Net.Members;
        // Members seen for the first time compete (Random) until 144 compete; later ones spectate.
        foreach (string id in members.Where(id => !roleKnown.Contains(id)).ToArray())
        {
            if (members.Count(x => roleKnown.Contains(x) && !LobbySpectators.Contains(x)) >= Rules.MaximumCompetitors)
                LobbySpectators = LobbySpectators.Append(id).Distinct().ToArray();
            roleKnown.Add(id);
        }
        string[] competitors = members.Where(id => !LobbySpectators.Contains(id)).ToArray();
        try { LobbyTeams = Teams.Assign(competitors, LobbyOptions.TeamCount, LobbySeed, Choices(competitors)); }
        catch (ArgumentException) { LobbyTeams = Array.Empty<TeamDefinition>(); }
        Rows = members.Select(id =>
        {
            bool known = manifests.TryGetValue(id, out Manifest manifest);
            bool same = known && local != null && manifest.Digest == local.Digest && manifest.Errors.Length == 0;
            bool ready = same && votes.TryGetValue(id, out bool vote) && vote;
            string[] differences = Array.Empty<string>();
            if (known && local != null && !same)
                try { differences = local.Differences(manifest, 20).ToArray(); }
                catch (ArgumentException) { differences = new[] { "Malformed setup report." }; }
            return new PeerRow
            {
                Id = id, Name = NameOf(id), Ready = ready, Spectator = LobbySpectators.Contains(id),
                Team = teamChoices.TryGetValue(id, out int team) ? team : 0, Differences = differences,
                Status = !known ? "Checking setup" : !same ? "Setup differs" : ready ? "Ready" : "Not ready"
            };
        }).ToArray();
        LogLobbyDifferences();
        LobbyView view = new()
        {
            Settings = HostSettings, Peers = Rows, Teams = LobbyTeams,
            Spectators = LobbySpectators.Where(members.Contains).ToArray()
        };
        string payload = Codec.Write(view);
        double now = Transport.Now;
        if (payload == lastLobbyPayload ? now - lastLobbyPublish < 3.0 : now < nextLobbyPublish) return;
        lastLobbyPayload = payload; lastLobbyPublish = now; nextLobbyPublish = now + 0.25;
        Broadcast("lobby", view);
    }

    private Dictionary<string, int> Choices(IEnumerable<string> competitors) =>
        competitors.Where(teamChoices.ContainsKey).ToDictionary(id => id, id => teamChoices[id]);

    /// <summary>
    /// Host only: sends the late observer list to the round's participants when it changes, and
    /// every five seconds while spectators are accepted.
    /// </summary>
    private void PublishObservers(bool force)
    {
        if (!Host || Plan == null || !startCommitted) return;
        string[] observers = lateSpectators.Where(Net.Members.Contains).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        string list = string.Join("|", observers);
        double now = Transport.Now;
        if (!force && list == lastObserverRoster && now < nextObserverRoster) return;
        lastObserverRoster = list; nextObserverRoster = now + 5.0;
        Broadcast("observer-roster", new ObserverRoster { Round = Plan.Id, Players = observers });
    }

    /// <summary>
    /// Lobby spectators watch; the other players form teams from their choices, the rest drawn
    /// with a seed that is new each round (RandomTeams) or fixed for this lobby. Solo plans have
    /// neither.
    /// </summary>
    private void SetTeams(RoundPlan plan, RaceOptions options)
    {
        plan.SharedRevives = options.SharedRevives;
        plan.UnderdogPerMember = options.UnderdogPerMember;
        if (!plan.Multiplayer) { plan.Teams = Array.Empty<TeamDefinition>(); plan.Spectators = Array.Empty<string>(); return; }
        plan.Spectators = plan.Players.Where(LobbySpectators.Contains).ToArray();
        string[] competitors = plan.Competitors;
        plan.Teams = Teams.Assign(competitors, options.TeamCount,
            options.RandomTeams ? Hash.Seed(plan.Id + "/teams") : LobbySeed, Choices(competitors));
    }
}
