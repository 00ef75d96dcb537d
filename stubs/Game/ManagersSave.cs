// Stand-in for the game's statistics, save files and settings data (StatsManager, DataDirector), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Photon.Realtime;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

/// <summary>Run statistics, per-player upgrades and purchases; saved as a text file under the game folder.</summary>
public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new();
    public string folderPath = "Items/";
    public Dictionary<string, int> runStats = new(), itemsPurchased = new(), itemsPurchasedTotal = new(), itemsUpgradesPurchased = new(),
        playerHealth = new(), playerUpgradeHealth = new(), playerUpgradeStamina = new(), playerUpgradeSpeed = new(),
        playerUpgradeStrength = new(), playerUpgradeRange = new(), playerUpgradeCrouchRest = new(), playerUpgradeExtraJump = new(),
        playerUpgradeLaunch = new(), playerUpgradeTumbleWings = new(), playerUpgradeTumbleClimb = new();
    public Dictionary<string, string> playerNames = new();
    public string teamName = "";
    public bool teamNameChanged;
    private List<string> takenItemNames = new();
    private bool saveFileReady;
    private string saveFileCurrent = "";
    public bool SaveFileIsReady => saveFileReady && saveFileCurrent.Length > 0;
    public string SaveFileCurrent => saveFileCurrent;

    void Awake() { instance = this; ResetAllStats(); }
    void Start()
    {
        foreach (var item in Resources.LoadAll<Item>(folderPath))
            if (item != null && !string.IsNullOrEmpty(item.name)) itemDictionary.TryAdd(item.name, item);
    }
    public static string SavesFolder => Path.Combine(GameStandIn.Folder, "saves");
    public static string SavePath(string name) => Path.Combine(SavesFolder, name, name + ".save");
    IEnumerable<FieldInfo> Tables => GetType().GetFields(BindingFlags.Instance | BindingFlags.Public).Where(f => f.FieldType == typeof(Dictionary<string, int>));
    public void ResetAllStats()
    {
        foreach (var f in Tables) ((Dictionary<string, int>)f.GetValue(this)).Clear();
        takenItemNames.Clear(); playerNames.Clear();
        runStats["level"] = 0; runStats["currency"] = 0; runStats["lives"] = 3; runStats["totalHaul"] = 0;
        runStats["chargingStationCharge"] = 1; runStats["chargingStationChargeTotal"] = 100;
    }
    /// <summary>Adds every known player (the lobby's members, or the local one) to the per-player tables.</summary>
    public void PlayersAddAll()
    {
        var lobby = SteamManager.instance != null ? SteamManager.instance.CurrentLobby : default;
        if (lobby.Id.IsValid) foreach (var m in lobby.Members) PlayerAdd(m.Id.ToString(), m.Name);
        else if (SteamClient.IsValid) PlayerAdd(SteamClient.SteamId.ToString(), SteamClient.Name);
    }
    public void PlayerAdd(string steamID, string name)
    {
        playerNames[steamID] = name;
        foreach (var f in Tables.Where(f => f.Name.StartsWith("player")))
            ((Dictionary<string, int>)f.GetValue(this)).TryAdd(steamID, f.Name == "playerHealth" ? 100 : 0);
    }
    /// <summary>Writes every statistics table and the team name to the named save file.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame(string fileName)
    {
        if (string.IsNullOrEmpty(fileName)) return;
        var lines = new List<string> { "teamName=" + teamName };
        foreach (var f in Tables)
        {
            lines.Add("[" + f.Name + "]");
            lines.AddRange(((Dictionary<string, int>)f.GetValue(this)).Select(e => e.Key + "=" + e.Value));
        }
        lines.Add("[takenItemNames]"); lines.AddRange(takenItemNames);
        Directory.CreateDirectory(Path.GetDirectoryName(SavePath(fileName)));
        File.WriteAllLines(SavePath(fileName), lines);
    }
    /// <summary>Saves the current save file.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveFileSave() { if (saveFileReady) SaveGame(saveFileCurrent); }
    /// <summary>Deletes a save file's folder.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveFileDelete(string saveFileName)
    {
        if (string.IsNullOrEmpty(saveFileName)) return;
        string dir = Path.GetDirectoryName(SavePath(saveFileName));
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        if (saveFileName == saveFileCurrent) { saveFileCurrent = ""; saveFileReady = false; }
    }
    /// <summary>Starts a new save file for a new run and writes it once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveFileCreate()
    {
        ResetAllStats(); PlayersAddAll();
        saveFileCurrent = "SAVE_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"); saveFileReady = true;
        teamName = "Team " + (SteamClient.IsValid ? SteamClient.Name : "Solo");
        SaveGame(saveFileCurrent);
    }
    /// <summary>Reads a save file back into the tables.</summary>
    public bool SaveFileLoad(string name)
    {
        if (!File.Exists(SavePath(name))) return false;
        ResetAllStats();
        var tables = Tables.ToDictionary(f => f.Name, f => (Dictionary<string, int>)f.GetValue(this));
        Dictionary<string, int> table = null; bool taken = false;
        foreach (var line in File.ReadAllLines(SavePath(name)))
        {
            if (line.StartsWith("[")) { string n = line.Trim('[', ']'); taken = n == "takenItemNames"; tables.TryGetValue(n, out table); continue; }
            if (taken) { takenItemNames.Add(line); continue; }
            int eq = line.LastIndexOf('=');
            if (eq < 0) continue;
            if (table == null) { if (line.StartsWith("teamName=")) teamName = line.Substring(9); }
            else if (int.TryParse(line.Substring(eq + 1), out int v)) table[line.Substring(0, eq)] = v;
        }
        saveFileCurrent = name; saveFileReady = true;
        return true;
    }
    public static string[] SaveFiles() => Directory.Exists(SavesFolder)
        ? Directory.GetDirectories(SavesFolder).Select(Path.GetFileName).Where(n => File.Exists(SavePath(n))).OrderBy(n => n).ToArray() : new string[0];
}

/// <summary>Settings data: network region and password, mute; deletes a lost run's save.</summary>
public class DataDirector : MonoBehaviour
{
    public static DataDirector instance;
    private string networkRegion = "";
    private string networkPassword = "";
    private bool toggleMute;
    public TypedLobby privateLobby = TypedLobby.Default;
    void Awake() => instance = this;
    public string NetworkRegion => networkRegion;
    public string NetworkPassword => networkPassword;
    public void SetNetworkRegion(string region) => networkRegion = region ?? "";
    public void SetNetworkPassword(string password) => networkPassword = password ?? "";
    public bool ToggleMute() => toggleMute = !toggleMute;
    /// <summary>A run that is over (game over, or leaving a singleplayer run) loses its save file.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveDeleteCheck(bool _leaveGame)
    {
        var stats = StatsManager.instance;
        if (stats == null || !stats.SaveFileIsReady) return;
        if (!_leaveGame) stats.SaveFileDelete(stats.SaveFileCurrent);
    }
}
