/*
 * Connects a score-race round to the game's own managers. It checks the stage and item catalogs,
 * rewrites run and player stats from a RoundPlan, loads the native "Main" level, and checks and
 * hashes what was generated. Afterwards it returns to the lobby or main menu and puts back the
 * player's normal state. A round runs Load (which calls Prepare), then Warmup and HoldAgents while
 * Frozen, then Release, and ends with ReturnToLobby or Exit. Restore puts back whatever
 * CaptureNormalState saved, and that capture is taken only once until Restore clears it. Team
 * members share the stage through the Photon room property "sr-stage": the master publishes it,
 * and the others wait for it and compare their own stage against it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using ZALDEDEX.ScoreRace.Core;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace ZALDEDEX.ScoreRace;

internal sealed class GameBridge
{
    /// <summary>
    /// Returns an empty array when no RunManager exists; otherwise returns each non-null level name
    /// once, in ordinal order, so the list has the same order on every machine whatever its
    /// culture.
    /// </summary>
    public static string[] Stages() => RunManager.instance == null
        ? Array.Empty<string>()
        : RunManager.instance.levels.Where(l => l != null).Select(l => l.name).Distinct()
            .OrderBy(x => x, StringComparer.Ordinal).ToArray();
    /// <summary>
    /// Returns the names of non-disabled items in ordinal order, or an empty array when
    /// StatsManager is missing.
    /// </summary>
    public static string[] Items()
    {
        var stats = StatsManager.instance;
        if (stats == null) return Array.Empty<string>();
        // Fills an empty item dictionary from the stats folder in Resources. TryAdd keeps the
        // first asset found for a duplicate name and skips assets without a name.
        if (stats.itemDictionary.Count == 0)
            foreach (var item in Resources.LoadAll<Item>(stats.folderPath))
                if (item != null && !string.IsNullOrEmpty(item.name)) stats.itemDictionary.TryAdd(item.name, item);
        return stats.itemDictionary.Where(x => x.Value != null && !x.Value.disabled)
            .Select(x => x.Key).OrderBy(x => x, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// True while the native lobby menu or a lobby run is active.
    /// </summary>
    public static bool InNativeLobby => RunManager.instance != null &&
        (SemiFunc.RunIsLobbyMenu() || SemiFunc.RunIsLobby());
    /// <summary>
    /// Needs all three managers, plus the main menu or one of the two lobby states.
    /// OpenPrivateLobby depends on this.
    /// </summary>
    public static bool CanOpen => RunManager.instance != null && StatsManager.instance != null &&
                                  GameManager.instance != null &&
                                  (SemiFunc.IsMainMenu() || SemiFunc.RunIsLobbyMenu() ||
                                   SemiFunc.RunIsLobby());

    public static string Pose(Transform t) => t.name.Replace("(Clone)", "") + "@" +
        Vector(t.position) + "/" + Vector(t.eulerAngles);

    /// <summary>
    /// Rounds each axis to three decimals and formats it with the invariant culture, so tiny float
    /// noise and locales that use a decimal comma do not change the text that gets hashed.
    /// </summary>
    private static string Vector(Vector3 v) => string.Join(",",
        new[] { v.x, v.y, v.z }.Select(x => Math.Round(x, 3).ToString("F3", CultureInfo.InvariantCulture)));

    /// <summary>
    /// Reads the player's private health field by reflection, or 0 when there is no avatar.
    /// </summary>
    public static int Health => PlayerAvatar.instance == null
        ? 0
        : Access.Read<int>(PlayerAvatar.instance.playerHealth, "health");

    /// <summary>
    /// Read the same way as Health. Load requires the two to be equal at the start.
    /// </summary>
    public static int MaxHealth => PlayerAvatar.instance == null
        ? 0
        : Access.Read<int>(PlayerAvatar.instance.playerHealth, "maxHealth");

    /// <summary>
    /// Read through the plugin's shared bridge instance rather than this object's own tracker.
    /// </summary>
    public static long Delivered => Plugin.Instance.Game.Deliveries.Ledger.Delivered;

    public readonly CosmeticTracker Cosmetics = new();
    public readonly DeliveryTracker Deliveries = new();
    public readonly HuntTracker Hunts = new();
    /// <summary>
    /// Each valuable's original dollar value, recorded during Load. VerifyStartingValuables
    /// compares against it again before the race is released.
    /// </summary>
    private readonly Dictionary<ValuableObject, float> startingValues = new();
    /// <summary>
    /// NavMesh agents paused by HoldAgents, each with its earlier isStopped flag, so Release or
    /// ResumeSimulation can put back exactly what they had.
    /// </summary>
    private readonly List<(NavMeshAgent agent, bool stopped)> agents = new();
    /// <summary>
    /// Restore puts these snapshots back. A non-null statsSnapshot is what makes the bridge
    /// Protected.
    /// </summary>
    private StatSnapshot statsSnapshot;
    private StatSnapshot runSnapshot;
    private StatSnapshot progressSnapshot;
    /// <summary>
    /// These values are captured together with the snapshots and put back by Restore.
    /// </summary>
    private SimulationMode simulationMode;
    private float timeScale;
    private int normalMaxPlayers;
    private int normalPhotonMax;
    private UnityEngine.Random.State random;

    public bool Active { get; private set; }
    public bool Protected => statsSnapshot != null;
    /// <summary>
    /// While true, physics runs in Script mode, so the simulation does not advance on its own.
    /// </summary>
    public bool Frozen { get; private set; }
    /// <summary>
    /// Set only by Warmup and cleared by every reset path.
    /// </summary>
    public bool AllowStart { get; private set; }
    public RoundPlan Plan;

    // Enters the real native Main level for planning.
    public IEnumerator Load(RoundPlan plan, string self, Action<StageReady> ready, Action<string> error)
    {
        // A catalog failure in Prepare is reported through error before any network or scene
        // change happens.
        try { Prepare(plan, self); } catch (Exception exception) { error(exception.Message); yield break; }
        // Team members who are not spectators join the shared room. The callback sets a flag
        // because a coroutine cannot see an exception thrown inside the nested routine.
        if (plan.HasTeams && !plan.IsSpectator(self))
        {
            bool failed = false;
            yield return Plugin.Instance.Teams.Enter(plan, reason => { failed = true; error(reason); });
            if (failed) yield break;
        }
        else
        {
            // Solo and spectator rounds must run disconnected, since VerifyLocalAuthority rejects
            // any connection in mode 0. The wait gives up once Transport.Now passes the deadline.
            Plugin.Instance.Teams.Reset();
            PhotonNetwork.Disconnect();
            var disconnectDeadline = Transport.Now + 20;
            while (PhotonNetwork.IsConnected)
            {
                if (Transport.Now > disconnectDeadline) { error("Photon disconnect timed out."); yield break; }
                yield return null;
            }
        }
        // The game director is put in its Main state before the Main scene loads.
        if (GameDirector.instance != null) GameDirector.instance.currentState = GameDirector.gameState.Main;
        yield return SceneManager.LoadSceneAsync("Main");
        var deadline = Transport.Now + 180;
        // Waits for level generation. It stops without an error if Active has been cleared in the
        // meantime, and fails after the deadline.
        while (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
        {
            if (!Active) yield break;
            if (Transport.Now > deadline) { error("Stage generation timed out."); yield break; }
            yield return null;
        }
        // Realtime waiting, so the pause does not depend on Time.timeScale.
        yield return new WaitForSecondsRealtime(1f);
        // A team member who is not the master may only continue once the master has published a
        // non-empty stage payload.
        if (plan.HasTeams && !plan.IsSpectator(self) && !PhotonNetwork.IsMasterClient)
        {
            deadline = Transport.Now + 90;
            while (!(PhotonNetwork.CurrentRoom?.CustomProperties["sr-stage"] is byte[] packed) || packed.Length == 0)
            {
                if (Transport.Now > deadline) { error("Waiting for the team stage timed out."); yield break; }
                yield return null;
            }
        }
        try
        {
            VerifyLocalAuthority();
            var valuables = UnityEngine.Object.FindObjectsOfType<ValuableObject>();
            // Every price must be assigned before any value is read, or the recorded values would
            // be wrong.
            if (valuables.Any(v => !Access.Read<bool>(v, "dollarValueSet")))
                throw new InvalidOperationException("Valuable prices are not ready.");
            startingValues.Clear();
            // Takes a fresh copy of each starting value. VerifyStartingValuables then requires the
            // current value to still match it.
            foreach (var valuable in valuables) startingValues.Add(valuable, Access.Read<float>(valuable, "dollarValueOriginal"));
            VerifyStartingValuables();
            Deliveries.Capture(valuables);
            // Counts only the plan's items that exist in the scene; other generated items are
            // ignored. Sorted names allow a multiset comparison. For example, Items [A,B] with two
            // teammates needs exactly A,A,B,B.
            var generated = UnityEngine.Object.FindObjectsOfType<ItemAttributes>()
                .Where(x => x.item != null && plan.Items.Contains(x.item.name))
                .Select(x => x.item.name).OrderBy(x => x, StringComparer.Ordinal).ToArray();
            var required = Enumerable.Range(0, plan.HasTeams && !plan.IsSpectator(self) ? plan.Teammates(self).Length : 1)
                .SelectMany(_ => plan.Items).ToArray();
            if (!generated.SequenceEqual(required.OrderBy(x => x, StringComparer.Ordinal)))
                throw new InvalidOperationException("The generated item quantities do not match the host loadout.");
            // Each health upgrade adds 20, so 2 upgrades means 140. Prepare writes the same
            // formula into playerHealth.
            var expectedHealth = 100 + 20 * plan.Loadout.Health;
            if (Health != expectedHealth || MaxHealth != Health)
                throw new InvalidOperationException("Starting health does not match the host loadout.");
            var avatar = PlayerAvatar.instance;
            var controller = PlayerController.instance;
            var loadout = plan.Loadout;
            // Integer upgrades must match exactly and float upgrades approximately. The launch
            // level is read from the avatar's private tumble object.
            if (Access.Read<int>(controller, "JumpExtra") != loadout.ExtraJump ||
                !Mathf.Approximately(controller.SprintSpeedUpgrades, loadout.Speed) ||
                !Mathf.Approximately(Access.Read<float>(avatar, "upgradeCrouchRest"), loadout.CrouchRest) ||
                !Mathf.Approximately(Access.Read<float>(avatar, "upgradeTumbleWings"), loadout.TumbleWings) ||
                !Mathf.Approximately(Access.Read<float>(avatar, "upgradeTumbleClimb"), loadout.TumbleClimb) ||
                Access.Read<int>(Access.Read<object>(avatar, "tumble"), "tumbleLaunch") != loadout.TumbleLaunch)
                throw new InvalidOperationException("Initial movement upgrades do not match the host loadout.");
            Plugin.Log.LogInfo(string.Format(
                "Initial upgrades verified: Lv.{0}, {1}, seed={2}, counts={3}, health={4}, stamina={5}",
                plan.Level, plan.LevelName, plan.Seed, string.Join(",", Upgrades.Values(loadout)),
                Health, controller.EnergyStart));
            VerifyStartingStation();
            // A stage without at least one extraction point is rejected.
            var extractions = Access.Read<int>(RoundDirector.instance, "extractionPoints");
            if (extractions < 1) throw new InvalidOperationException("Extraction points are not ready.");
            // Each entry describes one fact about the stage. The list is later sorted and hashed,
            // so equal stages give equal hashes whatever order FindObjectsOfType returns.
            var records = new List<string>
            {
                plan.RecordKey,
                "extraction-count:" + extractions,
                "health:" + Health,
                "upgrades:" + string.Join(",", Upgrades.Values(loadout)),
                "charging-station:" + Pose(ChargingStation.instance.transform) + ":30/3"
            };
            foreach (var module in UnityEngine.Object.FindObjectsOfType<Module>()) records.Add("module:" + Pose(module.transform));
            // The "R" format keeps every bit of each float, so any change in a value changes the
            // hash.
            foreach (var valuable in valuables) records.Add("value:" + Pose(valuable.transform) + ":" +
                Access.Read<float>(valuable, "dollarValueOriginal").ToString("R", CultureInfo.InvariantCulture) + "/" +
                Access.Read<float>(valuable, "dollarValueCurrent").ToString("R", CultureInfo.InvariantCulture));
            foreach (var enemy in UnityEngine.Object.FindObjectsOfType<EnemyParent>()) records.Add("enemy:" + Pose(enemy.transform));
            foreach (var extraction in UnityEngine.Object.FindObjectsOfType<ExtractionPoint>()) records.Add("extraction:" + Pose(extraction.transform));
            // Items, physics objects, masses, batteries and the spawn pose are recorded only in
            // solo or spectator rounds. A team member's hash leaves them out.
            if (!plan.HasTeams || plan.IsSpectator(self))
                foreach (var attributes in UnityEngine.Object.FindObjectsOfType<ItemAttributes>())
                    records.Add("item:" + attributes.item.name + ":" + Pose(attributes.transform));
            if (!plan.HasTeams || plan.IsSpectator(self))
                foreach (var grabObject in UnityEngine.Object.FindObjectsOfType<PhysGrabObject>())
                {
                    records.Add("physics:" + Pose(grabObject.transform));
                    var body = grabObject.GetComponent<Rigidbody>();
                    if (body != null) records.Add("mass:" + Pose(grabObject.transform) + ":" +
                        body.mass.ToString("R", CultureInfo.InvariantCulture));
                }
            foreach (var battery in UnityEngine.Object.FindObjectsOfType<ItemBattery>())
            {
                // Every battery must be full within .001, in every kind of round, even when it is
                // not recorded.
                if (Math.Abs(battery.batteryLife - 100) > .001f)
                    throw new InvalidOperationException("An initial item battery is not full.");
                if (!plan.HasTeams || plan.IsSpectator(self))
                    records.Add("battery:" + Pose(battery.transform) + ":" +
                        battery.batteryLife.ToString("R", CultureInfo.InvariantCulture));
            }
            records.AddRange(Cosmetics.Capture());
            // Solo, spectator and master clients capture enemy groups themselves. Other team
            // members take the master's groups instead.
            if (!plan.HasTeams || plan.IsSpectator(self) || PhotonNetwork.IsMasterClient)
                records.AddRange(Hunts.Capture());
            else
            {
                // Decodes the master's published TeamStage, then checks the summed value, health
                // and extraction count against the local stage. After that it reports the master's
                // StageReady, hash included, and stops.
                var teamStage = Codec.Read<TeamStage>(CheckpointPayload.Unpack(
                    (byte[])PhotonNetwork.CurrentRoom.CustomProperties["sr-stage"]));
                Hunts.Restore(teamStage.Hunts);
                // Each value is truncated to a long before summing, the same way stageValue is
                // computed below.
                if (teamStage.Stage.Value != valuables.Sum(v => (long)Access.Read<float>(v, "dollarValueOriginal")) ||
                    teamStage.Stage.Health != MaxHealth ||
                    teamStage.Stage.ExtractionPoints != extractions)
                    throw new InvalidOperationException("Team stage values differ.");
                ready(teamStage.Stage);
                yield break;
            }
            Plugin.Log.LogInfo("Cosmetic boxes captured: " + Cosmetics.Initial.Length +
                               "; full-health bonus: " + Cosmetics.ReferenceWeight * Core.Cosmetics.PointsPerWeight);
            if (!plan.HasTeams || plan.IsSpectator(self))
                records.Add("spawn:" + Pose(PlayerAvatar.instance.transform));
            // Records the native haul goal and its maximum.
            records.Add("goal:" + Access.Read<int>(RoundDirector.instance, "haulGoal") + ":" +
                        Access.Read<int>(RoundDirector.instance, "haulGoalMax"));
            // Zero or negative total value means the stage cannot be scored, so the load fails.
            var stageValue = valuables.Sum(v => (long)Access.Read<float>(v, "dollarValueOriginal"));
            if (stageValue <= 0) throw new InvalidOperationException("No initial valuable value.");
            var stage = new StageReady { Hash = Hash.Fields(records.OrderBy(x => x, StringComparer.Ordinal)),
                Value = stageValue, Health = MaxHealth, ExtractionPoints = extractions,
                CosmeticBoxes = Cosmetics.Initial,
                EnemyGroups = Hunts.Initial };
            // Only the team master reaches this point in a team round. It publishes the stage
            // together with the hunt snapshot for the other members.
            if (plan.HasTeams && !plan.IsSpectator(self))
                PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
                    { ["sr-stage"] = CheckpointPayload.Pack(Codec.Write(new TeamStage
                        { Stage = stage, Hunts = Hunts.Snapshot() })) });
            ready(stage);
        }
        catch (Exception exception) { error(exception.Message); }
    }

    /// <summary>
    /// Puts the bridge into the same frozen, active state as Prepare, without touching run stats.
    /// It stops and destroys every NetworkConnect object and turns off scene sync, so nothing
    /// rejoins the network after the disconnect. It then sets local mode 0, shows the HUD and
    /// closes all menu pages.
    /// </summary>
    public void Observe(RoundPlan plan)
    {
        CaptureNormalState();
        Active = Frozen = true;
        AllowStart = false;
        Plan = plan;
        agents.Clear();
        Cosmetics.Clear();
        Deliveries.Clear();
        Hunts.Clear();
        startingValues.Clear();
        Physics.simulationMode = SimulationMode.Script;
        Time.timeScale = 1;
        Plugin.Instance.Teams.Reset();
        foreach (var connect in UnityEngine.Object.FindObjectsOfType<NetworkConnect>())
        {
            connect.StopAllCoroutines();
            UnityEngine.Object.Destroy(connect.gameObject);
        }
        PhotonNetwork.AutomaticallySyncScene = false;
        PhotonNetwork.Disconnect();
        GameManager.instance.SetGameMode(0);
        HUD.instance?.Show();
        if (MenuManager.instance != null) MenuManager.instance.PageCloseAll();
    }

    /// <summary>
    /// Does nothing if a round is active or a native lobby is already open. State is captured first
    /// so the catch can Restore it, and any failure is rethrown after restoring.
    /// </summary>
    public void OpenPrivateLobby()
    {
        if (Active || InNativeLobby) return;
        if (!CanOpen || MainMenuOpen.instance == null)
            throw new InvalidOperationException("Private lobby must open from the main menu.");
        CaptureNormalState();
        try
        {
            GameManager.instance.SetMaxPlayers(Rules.MaximumPlayers);
            GameManager.instance.localTest = false;
            RunManager.instance.ResetProgress();
            GameManager.instance.SetConnectRandom(false);
            GameManager.instance.SetLobbyType(GameManager.LobbyTypes.Private);
            var stats = StatsManager.instance;
            // Clears the current save slot, so the private lobby does not run against an existing
            // save.
            Access.Set(stats, "saveFileCurrent", "");
            Access.Set(stats, "saveFileReady", false);
            stats.teamName = "ScoreRace";
            stats.teamNameChanged = true;
            // PlayersAddAll is looked up by name through AccessTools and invoked on the stats
            // instance.
            AccessTools.Method(typeof(StatsManager), "PlayersAddAll").Invoke(stats, null);
            Access.Set(RunManager.instance, "waitToChangeScene", true);
            RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Shop);
            // Native private Photon room with no managed ScoreRace logic.
            MainMenuOpen.instance.NetworkConnect();
        }
        catch { Restore(); throw; }
    }

    /// <summary>
    /// Does nothing while a snapshot already exists. The first capture is kept until Restore clears
    /// it, so later rounds cannot overwrite the player's normal state.
    /// </summary>
    public void CaptureNormalState()
    {
        if (Protected) return;
        statsSnapshot = new StatSnapshot(StatsManager.instance);
        runSnapshot = new StatSnapshot(RunManager.instance);
        // Progress is captured only when a ProgressionManager exists; otherwise progressSnapshot
        // keeps its earlier value.
        if (ProgressionManager.instance != null) progressSnapshot = new StatSnapshot(ProgressionManager.instance);
        simulationMode = Physics.simulationMode;
        timeScale = Time.timeScale;
        random = UnityEngine.Random.state;
        normalMaxPlayers = GameManager.instance.maxPlayers;
        normalPhotonMax = GameManager.instance.maxPlayersPhoton;
    }

    /// <summary>
    /// The catalog check runs before any state changes. The level and every planned item must
    /// exist, and so must the power crystal, which is always added below.
    /// </summary>
    private void Prepare(RoundPlan plan, string self)
    {
        if (!Stages().Contains(plan.LevelName) || plan.Items.Any(x => !Items().Contains(x)) ||
            !Items().Contains(Supplies.PowerCrystal))
            throw new InvalidOperationException("Host stage/item catalog is unavailable.");
        CaptureNormalState();
        Active = Frozen = true; AllowStart = false; Plan = plan;
        agents.Clear(); Cosmetics.Clear(); Deliveries.Clear(); Hunts.Clear();
        startingValues.Clear();
        Physics.simulationMode = SimulationMode.Script; Time.timeScale = 1;

        // Mode 1 for team members and 0 otherwise. VerifyLocalAuthority expects exactly this
        // pairing.
        GameManager.instance.SetGameMode(plan.HasTeams && !plan.IsSpectator(self) ? 1 : 0);
        var stats = StatsManager.instance;
        // Empties every Dictionary<string,int> field on StatsManager, public or private, except
        // the one named stripTheseDictionaries. Old upgrade and purchase counts therefore cannot
        // carry into the round.
        foreach (var field in typeof(StatsManager).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            if (field.GetValue(stats) is Dictionary<string, int> dictionary && field.Name != "stripTheseDictionaries")
                dictionary.Clear();
        Access.Read<List<string>>(stats, "takenItemNames").Clear();
        Access.Set(stats, "saveFileReady", false);
        // Stored as plan.Level - 1, the same offset used for levelsCompleted below.
        stats.runStats["level"] = plan.Level - 1;
        stats.runStats["currency"] = 0;
        stats.runStats["lives"] = 1;
        stats.runStats["chargingStationCharge"] = Supplies.StationCrystals;
        stats.runStats["chargingStationChargeTotal"] = Supplies.StationChargePercent;
        stats.runStats["totalHaul"] = 0;

        // Steam discovery order is nondeterministic; the exact host-owned roster is authoritative.
        foreach (var steamID in plan.Teammates(self))
        {
            // Every teammate in the host's roster gets the same loadout, keyed by their id.
            stats.playerUpgradeHealth[steamID] = plan.Loadout.Health;
            stats.playerUpgradeStamina[steamID] = plan.Loadout.Stamina;
            stats.playerUpgradeSpeed[steamID] = plan.Loadout.Speed;
            stats.playerUpgradeStrength[steamID] = plan.Loadout.Strength;
            stats.playerUpgradeRange[steamID] = plan.Loadout.Range;
            stats.playerHealth[steamID] = 100 + plan.Loadout.Health * 20;
            stats.playerUpgradeCrouchRest[steamID] = plan.Loadout.CrouchRest;
            stats.playerUpgradeExtraJump[steamID] = plan.Loadout.ExtraJump;
            stats.playerUpgradeLaunch[steamID] = plan.Loadout.TumbleLaunch;
            stats.playerUpgradeTumbleWings[steamID] = plan.Loadout.TumbleWings;
            stats.playerUpgradeTumbleClimb[steamID] = plan.Loadout.TumbleClimb;
        }

        foreach (var group in plan.Items.GroupBy(x => x))
        {
            // The purchase count is the item's occurrences times the number of teammates in a team
            // round. For example, [A,A,B] with three teammates gives A=6 and B=3.
            stats.itemsPurchased[group.Key] = group.Count() * (plan.HasTeams && !plan.IsSpectator(self) ? plan.Teammates(self).Length : 1);
            stats.itemsPurchasedTotal[group.Key] = stats.itemsPurchased[group.Key];
        }
        // Set after the loop, so this count replaces any power crystal the plan listed.
        stats.itemsPurchased[Supplies.PowerCrystal] = Supplies.StationCrystals;
        stats.itemsPurchasedTotal[Supplies.PowerCrystal] = Supplies.StationCrystals;
        ItemManager.instance.ResetAllItems();
        ItemManager.instance.spawnedItems.Clear();
        ItemManager.instance.localPlayerInventory.Clear();

        var rm = RunManager.instance;
        Access.Set(rm, "runLives", 1); Access.Set(rm, "runStarted", false);
        // First cannot fail here, because Prepare has already checked the name against Stages().
        rm.levelCurrent = rm.levels.First(x => x.name == plan.LevelName);
        rm.levelsCompleted = plan.Level - 1;
        // Clears every run flag that could start a restart, a scene change or a game-over during
        // setup.
        foreach (var field in new[] { "restarting", "restartingDone", "waitToChangeScene", "lobbyJoin", "levelFailed", "gameOver", "allPlayersDead", "masterSwitched", "levelIsShop" })
            Access.Set(rm, field, false);
        Access.Set(rm, "levelPrevious", rm.levelCurrent);
        Access.Set(rm, "previousRunLevel", rm.levelCurrent);
        Access.Set(rm, "loadLevel", 0); Access.Set(rm, "saveLevel", 0);
        Access.Set(rm, "cosmeticWorldObjectCooldown", 0f);
        Access.Set(rm, "cosmeticWorldObjectBadLuckCount", 0);
        rm.enemiesSpawned.Clear();
        Access.Read<List<EnemySetup>>(rm, "enemiesSpawnedToDelete").Clear();
        rm.UpdateMoonLevel();
        Determinism.Reset();
    }

    /// <summary>
    /// Does nothing outside a round; otherwise it allows the start and tells the game director to
    /// begin.
    /// </summary>
    public void Warmup()
    {
        if (!Active) return;
        AllowStart = true;
        GameDirector.instance.SetStart();
    }

    /// <summary>
    /// Pauses every enabled agent on a NavMesh while frozen. Agents already held are skipped, so
    /// repeated calls keep the first recorded isStopped flag instead of recording true.
    /// </summary>
    public void HoldAgents()
    {
        if (!Active || !Frozen) return;
        foreach (var agent in UnityEngine.Object.FindObjectsOfType<NavMeshAgent>())
        {
            if (!agent.enabled || !agent.isOnNavMesh || agents.Any(x => x.agent == agent)) continue;
            agents.Add((agent, agent.isStopped));
            agent.isStopped = true;
        }
        Physics.simulationMode = SimulationMode.Script;
    }

    private void VerifyStartingValuables()
    {
        foreach (var pair in startingValues)
        {
            var valuable = pair.Key;
            // Fails if a valuable was destroyed or reset, if its stored value is not finite or is
            // negative, or if its original or current value differs from the stored one. The
            // comparison is exact equality.
            if (valuable == null || !Access.Read<bool>(valuable, "dollarValueSet") ||
                !Rules.Finite(pair.Value) || pair.Value < 0 ||
                Access.Read<float>(valuable, "dollarValueOriginal") != pair.Value ||
                Access.Read<float>(valuable, "dollarValueCurrent") != pair.Value)
                throw new InvalidOperationException("A starting valuable was damaged, removed or changed before the race.");
        }
    }

    /// <summary>
    /// The station must hold StationChargePercent total charge, StationCrystals installed, and a
    /// charge float of about 0.3.
    /// </summary>
    private void VerifyStartingStation()
    {
        var station = ChargingStation.instance;
        if (station == null || Access.Read<int>(station, "chargeTotal") != Supplies.StationChargePercent ||
            Access.Read<int>(station, "chargeInt") != Supplies.StationCrystals ||
            !Mathf.Approximately(Access.Read<float>(station, "chargeFloat"), 0.3f))
            throw new InvalidOperationException("The charging station must start at 30% with three installed crystals.");
    }

    /// <summary>
    /// With teams enabled, the game must be in mode 1 and still in a Photon room. Otherwise it must
    /// be in mode 0 with no Photon connection.
    /// </summary>
    public static void VerifyLocalAuthority()
    {
        if (Plugin.Instance.Teams.Enabled)
        {
            if (GameManager.instance == null || GameManager.instance.gameMode != 1 ||
                !PhotonNetwork.InRoom)
                throw new InvalidOperationException("The team stage connection was lost.");
        }
        else if (GameManager.instance == null || GameManager.instance.gameMode != 0 ||
                 PhotonNetwork.IsConnected)
            throw new InvalidOperationException("The race stage must run in a disconnected local simulation.");
    }

    /// <summary>
    /// Checks authority, valuables and station again right before the start. It logs the smallest
    /// native spawn protection timer, or 0 when there are none, then puts held agents and the
    /// captured physics mode back and unfreezes.
    /// </summary>
    public void Release()
    {
        VerifyLocalAuthority();
        VerifyStartingValuables();
        VerifyStartingStation();
        var timers = startingValues.Keys.Select(v => v.GetComponent<PhysGrabObjectImpactDetector>())
            .Where(d => d != null).Select(d => Access.Read<float>(d, "indestructibleSpawnTimer")).ToArray();
        Plugin.Log.LogInfo("Valuable start verified: " + startingValues.Count + " full value; minimum native spawn protection=" + (timers.Length == 0 ? 0f : timers.Min()).ToString("F2", CultureInfo.InvariantCulture) + "s.");
        foreach (var item in agents)
            if (item.agent != null && item.agent.enabled && item.agent.isOnNavMesh) item.agent.isStopped = item.stopped;
        agents.Clear();
        Physics.simulationMode = simulationMode;
        Frozen = false;
        Plugin.Log.LogInfo("Native menu key: " + InputManager.instance.GetKeyString(InputKey.Menu));
    }

    /// <summary>
    /// Does what Release does for agents and physics, without any verification or logging.
    /// </summary>
    public void ResumeSimulation()
    {
        foreach (var item in agents)
            if (item.agent != null && item.agent.enabled && item.agent.isOnNavMesh)
                item.agent.isStopped = item.stopped;
        agents.Clear();
        Physics.simulationMode = simulationMode;
        Frozen = false;
    }

    /// <summary>
    /// Only an active round can be frozen. Physics stops advancing on its own, but agents are not
    /// paused here.
    /// </summary>
    public void Freeze()
    {
        if (!Active) return;
        Frozen = true; Physics.simulationMode = SimulationMode.Script;
    }

    /// <summary>
    /// The planned items are repeated once per teammate for a team member, and once otherwise. The
    /// dictionary indexer throws for a name it does not contain.
    /// </summary>
    public void PurchaseItems()
    {
        var items = ItemManager.instance; items.purchasedItems.Clear();
        items.purchasedItems.AddRange(Enumerable.Range(0, Plan.HasTeams && !Plan.IsSpectator(Plugin.Instance.Race.Net.Self) ? Plan.Teammates(Plugin.Instance.Race.Net.Self).Length : 1)
            .SelectMany(_ => Plan.Items).Select(name => StatsManager.instance.itemDictionary[name]));
    }

    /// <summary>
    /// Only the master spawns items in a team round, as room objects every member shares; solo and
    /// spectator rounds spawn local copies. Volumes are sorted by Pose, so placement order is the
    /// same on every machine.
    /// </summary>
    public void SpawnItems()
    {
        var items = ItemManager.instance;
        if (Plan.HasTeams && !Plan.IsSpectator(Plugin.Instance.Race.Net.Self) && !PhotonNetwork.IsMasterClient) return;
        var volumes = items.itemVolumes.OrderBy(v => Pose(v.transform), StringComparer.Ordinal).ToArray();
        var counts = new Dictionary<ItemVolume, int>();
        items.spawnedItems.Clear();
        foreach (var item in items.purchasedItems)
        {
            var available = volumes.Where(v => v.itemVolume == item.itemVolume).ToArray();
            if (available.Length == 0) throw new InvalidOperationException("No truck volume for " + item.name);
            // Picks the least-used volume of the item's kind, with ties going to the earliest in
            // sorted order. Each extra item is shifted to the volume's right, 0.65 per earlier
            // item or 2.2 for health items, so the third item in one volume sits 1.3 to the right.
            var volume = available.OrderBy(v => counts.TryGetValue(v, out var used) ? used : 0).First();
            var count = counts.TryGetValue(volume, out var old) ? old : 0;
            counts[volume] = count + 1;
            var offset = count == 0 ? Vector3.zero : volume.transform.right * (item.itemType == SemiFunc.itemType.health ? 2.2f : .65f) * count;
            if (Plan.HasTeams && !Plan.IsSpectator(Plugin.Instance.Race.Net.Self))
                PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath,
                    volume.transform.position + offset, volume.transform.rotation * item.spawnRotationOffset);
            else UnityEngine.Object.Instantiate(item.prefab.Prefab,
                volume.transform.position + offset, volume.transform.rotation * item.spawnRotationOffset);
        }
        // All volumes are destroyed and the list cleared after spawning, so nothing else spawns
        // into them.
        foreach (var volume in volumes) UnityEngine.Object.Destroy(volume.gameObject);
        items.itemVolumes.Clear();
    }

    /// <summary>
    /// The disconnect wait has no deadline. Round state is reset, but the snapshots stay, so a
    /// later Restore still returns the state saved before the first round. Lobby settings are
    /// rebuilt as in OpenPrivateLobby.
    /// </summary>
    public IEnumerator ReturnToLobby(Action done, Action<string> error)
    {
        if (PhotonNetwork.IsConnected)
        {
            PhotonNetwork.Disconnect();
            while (PhotonNetwork.IsConnected) yield return null;
        }
        Plugin.Instance.Teams.Reset();
        Active = false; Frozen = false; AllowStart = false;
        Plan = null;
        agents.Clear(); Cosmetics.Clear(); Deliveries.Clear(); Hunts.Clear(); startingValues.Clear();
        Physics.simulationMode = simulationMode; Time.timeScale = 1;
        GameManager.instance.SetMaxPlayers(Rules.MaximumPlayers); GameManager.instance.SetGameMode(0);
        GameManager.instance.localTest = false; GameManager.instance.SetConnectRandom(false);
        GameManager.instance.SetLobbyType(GameManager.LobbyTypes.Private);
        RunManager.instance.ResetProgress();
        Access.Set(StatsManager.instance, "saveFileCurrent", "");
        Access.Set(StatsManager.instance, "saveFileReady", false);
        StatsManager.instance.teamName = "ScoreRace";
        StatsManager.instance.teamNameChanged = true;
        AccessTools.Method(typeof(StatsManager), "PlayersAddAll").Invoke(StatsManager.instance, null);
        RunManager.instance.levelCurrent = RunManager.instance.levelLobbyMenu;
        foreach (var field in new[] { "restarting", "restartingDone", "waitToChangeScene", "lobbyJoin", "allPlayersDead", "gameOver" })
            Access.Set(RunManager.instance, field, false);
        if (GameDirector.instance != null) GameDirector.instance.currentState = GameDirector.gameState.Main;
        yield return SceneManager.LoadSceneAsync("LobbyJoin");
        var deadline = Transport.Now + 90;
        // Both waits share one deadline taken after the scene load. The master also switches to
        // mode 1 and loads Main for the room.
        while (!PhotonNetwork.InRoom)
        {
            if (Transport.Now > deadline) { error("Reconnecting to the native lobby timed out."); yield break; }
            yield return null;
        }
        if (PhotonNetwork.IsMasterClient)
        {
            GameManager.instance.SetGameMode(1);
            PhotonNetwork.LoadLevel("Main");
        }
        while (!InNativeLobby || !PhotonNetwork.InRoom || MenuPageLobby.instance == null)
        {
            if (Transport.Now > deadline) { error("Returning to the native lobby timed out."); yield break; }
            yield return null;
        }
        // The master unlocks the lobby once the native lobby page exists.
        if (PhotonNetwork.IsMasterClient) SteamManager.instance.UnlockLobby(false);
        done();
    }

    /// <summary>
    /// With no round active, it only restores and finishes. Otherwise it freezes, disconnects,
    /// leaves the lobby and loads Main as the main menu level.
    /// </summary>
    public IEnumerator Exit(Action done)
    {
        if (!Active)
        {
            Restore();
            done();
            yield break;
        }
        Frozen = true;
        AllowStart = false;
        PhotonNetwork.Disconnect();
        while (PhotonNetwork.IsConnected) yield return null;
        Plugin.Instance.Teams.Reset();
        if (SteamManager.instance != null) SteamManager.instance.LeaveLobby();
        GameManager.instance.SetGameMode(0);
        RunManager.instance.levelCurrent = RunManager.instance.levelMainMenu;
        foreach (var field in new[] { "restarting", "restartingDone", "waitToChangeScene", "lobbyJoin", "allPlayersDead", "gameOver" })
            Access.Set(RunManager.instance, field, false);
        if (GameDirector.instance != null) GameDirector.instance.currentState = GameDirector.gameState.Main;
        yield return SceneManager.LoadSceneAsync("Main");
        // One extra frame passes after the scene load before Restore runs.
        yield return null;
        Restore();
        // Sets the main menu level again after Restore, so the run ends on the main menu even
        // after the snapshots are put back.
        RunManager.instance.levelCurrent = RunManager.instance.levelMainMenu;
        done();
    }

    /// <summary>
    /// Does nothing when nothing was captured and no round is active. Clearing the snapshots
    /// afterwards lets the next CaptureNormalState take a fresh one. The random state, time scale,
    /// physics mode and player limits are put back alongside them.
    /// </summary>
    public void Restore()
    {
        if (!Protected && !Active) return;
        statsSnapshot?.Restore();
        runSnapshot?.Restore();
        progressSnapshot?.Restore();
        statsSnapshot = runSnapshot = progressSnapshot = null;
        if (GameManager.instance != null)
        {
            GameManager.instance.maxPlayers = normalMaxPlayers;
            GameManager.instance.maxPlayersPhoton = normalPhotonMax;
        }
        Physics.simulationMode = simulationMode;
        Time.timeScale = timeScale;
        UnityEngine.Random.state = random;
        Active = Frozen = AllowStart = false;
        Plan = null;
        agents.Clear();
        Cosmetics.Clear();
        Deliveries.Clear();
        Hunts.Clear();
        startingValues.Clear();
    }
}
