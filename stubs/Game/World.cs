// Stand-in for the game's level (generator, modules, round director, extraction points, charging station), written from the plug-in's calls.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

/// <summary>Builds the level of RunManager.levelCurrent from UnityEngine.Random: the truck (player, item volumes,
/// charging station) and, for run levels, modules, extraction points, valuables, a cosmetic box, enemies and the
/// purchased items.</summary>
public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public int Level = 1;
    public Transform Truck;
    public List<Module> Modules = new();
    static readonly string[] Kinds = { "Hall", "Storage", "Office", "Kitchen", "Library", "Cellar", "Gallery" };
    static readonly (string name, float min, float max, float mass, int kind)[] Valuables =
    {
        ("Valuable Coin Jar", 40, 120, .5f, 0), ("Valuable Desk Clock", 100, 300, 1, 0), ("Valuable Vase", 200, 600, 2, 0),
        ("Valuable Painting", 400, 1000, 3, 0), ("Valuable Statue", 800, 2000, 6, 0), ("Valuable Cocktail", 150, 450, .8f, 1),
        ("Valuable Tea Tray", 250, 700, 1.5f, 2),
    };

    [MethodImpl(NoInlining)] void Awake() => Instance = this;
    [MethodImpl(NoInlining)] void Start() => StartCoroutine(Generate());

    [MethodImpl(NoInlining)]
    IEnumerator Generate()
    {
        bool runLevel = SemiFunc.RunIsLevel();
        Level = RunManager.instance != null ? RunManager.instance.levelsCompleted + 1 : 1;
        yield return null;
        new GameObject("Round Director").AddComponent<RoundDirector>();
        TruckSetup(runLevel);
        PlayerSpawn();
        if (runLevel)
        {
            new GameObject("Enemy Director").AddComponent<EnemyDirector>();
            yield return ModuleGeneration();
            ExtractionPointSpawn();
            ValuableSpawn();
            CosmeticSpawn();
            RoundDirector.instance.HaulGoalSetup();
            EnemiesSetup();
            if (ItemManager.instance != null) ItemManager.instance.GetPurchasedItems();
            if (PunManager.instance != null) PunManager.instance.TruckPopulateItemVolumes();
        }
        yield return null; // the new objects' Start runs before the level counts as made
        Generated = true;
    }

    [MethodImpl(NoInlining)]
    void TruckSetup(bool runLevel)
    {
        Truck = new GameObject("Truck").transform;
        Place(new GameObject("Charging Station"), Truck, new Vector3(4, 0, 0)).AddComponent<ChargingStation>();
        if (!runLevel) return;
        foreach (var (volume, count) in new[] { (itemVolume.small, 10), (itemVolume.medium, 8), (itemVolume.large, 3) })
            for (int i = 0; i < count; i++)
                Place(new GameObject("Item Volume " + volume + " " + i), Truck, new Vector3(-4 + (int)volume * 1.5f, .5f, -3 + i * .7f))
                    .AddComponent<ItemVolume>().itemVolume = volume;
        var box = ItemCatalog.Find("Item Valuable Box");
        if (box != null) Instantiate(box.prefab.Prefab, Truck.position + new Vector3(2, .5f, -3), Quaternion.identity);
    }

    static GameObject Place(GameObject go, Transform parent, Vector3 local)
    {
        go.transform.SetParent(parent, false); go.transform.localPosition = local;
        return go;
    }

    /// <summary>The local player's avatar in the truck; in a room it is instantiated for every player there.</summary>
    [MethodImpl(NoInlining)]
    void PlayerSpawn()
    {
        var at = Truck.position + new Vector3(Photon.Pun.PhotonNetwork.InRoom ? Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber % 6 * 1.2f : 0, 0, 2);
        var go = Photon.Pun.PhotonNetwork.InRoom ? Photon.Pun.PhotonNetwork.Instantiate(PlayerAvatar.PrefabPath, at, Quaternion.identity) : Instantiate(PlayerAvatar.Prefab, at, Quaternion.identity);
        go.GetComponent<PlayerAvatar>().PlayerSetup(WorldKit.LocalId, true);
    }

    [MethodImpl(NoInlining)]
    IEnumerator ModuleGeneration()
    {
        int count = Mathf.Min(4 + Level / 2, 12);
        for (int i = 0; i < count; i++)
        {
            var go = new GameObject("Module " + Kinds[Random.Range(0, Kinds.Length)]);
            go.transform.SetPositionAndRotation(new Vector3((i % 3 - 1) * 16, 0, 16 + i / 3 * 16), Quaternion.Euler(0, Random.Range(0, 4) * 90, 0));
            Modules.Add(go.AddComponent<Module>());
        }
        yield return null;
    }

    /// <summary>A random spot in a module, outside its extraction zone if it has one.</summary>
    Vector3 Spot(Module m)
    {
        var offset = new Vector3(WorldKit.Tenths(-60, 60), .5f, WorldKit.Tenths(-60, 60));
        if (m.hasExtractionPoint && new Vector2(offset.x, offset.z).magnitude < 4.5f) offset.x = offset.x < 0 ? offset.x - 4.5f : offset.x + 4.5f;
        return m.transform.position + offset;
    }

    [MethodImpl(NoInlining)]
    void ExtractionPointSpawn()
    {
        var free = Modules.Skip(1).ToList();
        int count = Mathf.Clamp(1 + (Level - 1) / 5, 1, Mathf.Max(1, free.Count));
        for (int i = 0; i < count && free.Count > 0; i++)
        {
            var m = free[Random.Range(0, free.Count)];
            free.Remove(m); m.hasExtractionPoint = true;
            Place(new GameObject("Extraction Point"), m.transform, Vector3.zero).AddComponent<ExtractionPoint>();
        }
    }

    [MethodImpl(NoInlining)]
    void ValuableSpawn()
    {
        int count = Mathf.Min(8 + 2 * Level, 40);
        float scale = 1 + .15f * (Level - 1);
        for (int i = 0; i < count; i++)
        {
            var (name, min, max, mass, kind) = Valuables[Random.Range(0, Valuables.Length)];
            var v = ValuableCreate(name, Spot(Modules[Random.Range(0, Modules.Count)]), mass);
            if (kind == 1) v.gameObject.AddComponent<ValuableCocktail>();
            if (kind == 2) v.gameObject.AddComponent<ValuableTray>();
            v.valueMin = min * scale; v.valueMax = max * scale;
            v.DollarValueSetLogic();
        }
    }

    /// <summary>A valuable object at a position (its worth still unset).</summary>
    internal static ValuableObject ValuableCreate(string name, Vector3 position, float mass)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<Rigidbody>().mass = mass;
        go.AddComponent<PhysGrabObject>(); go.AddComponent<PhysGrabObjectImpactDetector>();
        return go.AddComponent<ValuableObject>();
    }

    [MethodImpl(NoInlining)]
    void CosmeticSpawn()
    {
        if (Random.value >= .75f) return;
        float r = Random.value;
        var go = new GameObject("Cosmetic Box");
        go.transform.position = Spot(Modules[Random.Range(0, Modules.Count)]);
        go.AddComponent<Rigidbody>().mass = 1;
        go.AddComponent<PhysGrabObject>(); go.AddComponent<PhysGrabObjectImpactDetector>(); go.AddComponent<NotValuableObject>();
        go.AddComponent<CosmeticWorldObject>().rarity = r < .55f ? SemiFunc.Rarity.Common : r < .85f ? SemiFunc.Rarity.Uncommon : r < .97f ? SemiFunc.Rarity.Rare : SemiFunc.Rarity.UltraRare;
    }

    /// <summary>Enemy groups in modules away from the truck and the extraction points.</summary>
    [MethodImpl(NoInlining)]
    void EnemiesSetup()
    {
        var director = EnemyDirector.instance;
        director.AmountSetup(Level);
        var free = Modules.Skip(1).Where(m => !m.hasExtractionPoint).ToList();
        if (free.Count == 0) free = Modules.Skip(1).ToList();
        if (free.Count == 0) return;
        foreach (var setup in director.enemyList) EnemySpawn(setup, Spot(free[Random.Range(0, free.Count)]));
    }

    /// <summary>Spawns one enemy group: every object of the setup, side by side.</summary>
    [MethodImpl(NoInlining)]
    void EnemySpawn(EnemySetup enemySetup, Vector3 position)
    {
        for (int i = 0; i < enemySetup.spawnObjects.Count; i++)
            Instantiate(enemySetup.spawnObjects[i], position + new Vector3(i * 1.5f, 0, 0), Quaternion.identity);
        if (RunManager.instance != null) RunManager.instance.enemiesSpawned.Add(enemySetup);
    }
}

/// <summary>A room of the level.</summary>
public class Module : MonoBehaviour
{
    public bool hasExtractionPoint;
}

/// <summary>The round's haul: the goal per extraction point, the total, completed points, cosmetics brought out;
/// ends the level when all points are done (or every player is dead).</summary>
public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    internal int haulGoal, haulGoalMax, totalHaul, extractionPoints, extractionPointsCompleted;
    internal bool allExtractionPointsCompleted;
    private List<SemiFunc.Rarity> cosmeticWorldObjectsExtracted = new();
    float endTimer = -1, deadTimer;
    bool ended;
    [MethodImpl(NoInlining)] void Awake() => instance = this;
    /// <summary>The goal: 40% of all valuables' worth, split over the extraction points, in whole hundreds.</summary>
    [MethodImpl(NoInlining)]
    public void HaulGoalSetup()
    {
        var points = FindObjectsOfType<ExtractionPoint>();
        haulGoalMax = (int)FindObjectsOfType<ValuableObject>().Sum(v => v.dollarValueOriginal);
        extractionPoints = points.Length;
        haulGoal = Mathf.Max(100, (int)(haulGoalMax * .4f / Mathf.Max(1, extractionPoints)) / 100 * 100);
        foreach (var p in points) p.haulGoal = haulGoal;
    }
    internal void CosmeticExtracted(SemiFunc.Rarity rarity) => cosmeticWorldObjectsExtracted.Add(rarity);
    internal void ExtractionCompleted(int haul)
    {
        totalHaul += haul;
        var stats = StatsManager.instance;
        if (stats != null) stats.runStats["totalHaul"] = WorldKit.Get(stats.runStats, "totalHaul") + haul;
        if (++extractionPointsCompleted >= extractionPoints) { allExtractionPointsCompleted = true; endTimer = 2; }
    }
    void Update()
    {
        if (ended) return;
        if (endTimer > 0 && (endTimer -= Time.deltaTime) <= 0) { ended = true; RunManager.instance?.ChangeLevel(true, false); return; }
        var players = FindObjectsOfType<PlayerAvatar>();
        deadTimer = players.Length > 0 && players.All(p => p.deadSet) ? deadTimer + Time.deltaTime : 0;
        if (deadTimer > 3) { ended = true; RunManager.instance?.ChangeLevel(false, true); }
    }
}

/// <summary>A drop-off zone: the haul laid in it (valuables, valuable boxes, cosmetic boxes) is extracted when a player
/// presses its button and the haul meets the goal; a surplus comes back in part as a tax return.</summary>
public class ExtractionPoint : MonoBehaviour
{
    public enum State { Active, Extracting, Success, Complete }
    public State currentState;
    public int haulGoal, haulCurrent, haulExtracted;
    public float radius = 3f;
    public List<PhysGrabObject> haulList = new();
    readonly List<ItemValuableBox> triggered = new();
    float stateTimer;
    int successFrames;
    public bool InZone(Component c) => WorldKit.Distance(c, this) <= radius;
    void Update()
    {
        if (currentState == State.Active) RefreshHaul();
        else if (currentState == State.Extracting)
        {
            RefreshHaul();
            if (haulCurrent < haulGoal || haulList.Count == 0) { Cancel(); return; }
            if ((stateTimer -= Time.deltaTime) <= 0) { currentState = State.Success; successFrames = 0; }
        }
        else if (currentState == State.Success)
        {
            if (haulList.Count > 0 && successFrames++ < 3) DestroyTheFirstPhysObjectsInHaulList();
            else { DestroyAllPhysObjectsInHaulList(); Complete(); }
        }
    }
    public void RefreshHaul()
    {
        haulList.Clear(); haulCurrent = 0;
        foreach (var o in FindObjectsOfType<PhysGrabObject>())
            if (!o.dead && !o.grabbed && InZone(o) && WorldKit.HaulValue(o, out int value)) { haulList.Add(o); haulCurrent += value; }
    }
    /// <summary>The extraction button: starts extracting when the haul in the zone meets the goal.</summary>
    public bool ButtonPress()
    {
        if (currentState != State.Active) return false;
        RefreshHaul();
        if (haulList.Count == 0 || haulCurrent < haulGoal) return false;
        currentState = State.Extracting; stateTimer = 1.5f;
        foreach (var box in haulList.Select(o => o.GetComponent<ItemValuableBox>()).Where(b => b != null)) { box.TriggerExtracting(); triggered.Add(box); }
        return true;
    }
    void Cancel()
    {
        foreach (var box in triggered) if (box != null) box.CancelExtraction();
        triggered.Clear();
        currentState = State.Active;
    }
    void Take(PhysGrabObject o)
    {
        if (o == null || o.dead) return;
        var v = o.GetComponent<ValuableObject>();
        var box = o.GetComponent<ItemValuableBox>();
        var cosmetic = o.GetComponent<CosmeticWorldObject>();
        if (v != null) { haulExtracted += (int)v.dollarValueCurrent; o.DestroyPhysGrabObject(); }
        else if (box != null) { haulExtracted += (int)box.ExtractionValue; box.OnExtracted(); }
        else if (cosmetic != null) cosmetic.ExtractRPC();
    }
    [MethodImpl(NoInlining)]
    public void DestroyTheFirstPhysObjectsInHaulList()
    {
        if (haulList.Count == 0) return;
        var first = haulList[0]; haulList.RemoveAt(0);
        Take(first);
    }
    [MethodImpl(NoInlining)]
    public void DestroyAllPhysObjectsInHaulList()
    {
        foreach (var o in haulList.ToArray()) Take(o);
        haulList.Clear();
    }
    void Complete()
    {
        currentState = State.Complete; triggered.Clear();
        if (haulExtracted > haulGoal) SpawnTaxReturn();
        if (RoundDirector.instance != null) RoundDirector.instance.ExtractionCompleted(haulExtracted);
    }
    /// <summary>A quarter of the surplus over the goal comes back as a new valuable beside the zone.</summary>
    [MethodImpl(NoInlining)]
    public void SpawnTaxReturn()
    {
        int refund = (haulExtracted - haulGoal) / 4;
        if (refund <= 0) return;
        LevelGenerator.ValuableCreate("Valuable Tax Return", transform.position + new Vector3(0, .5f, -radius - 1), .3f).DollarValueSet(refund);
    }
}

/// <summary>Recharges item batteries near it from its own charge (in crystals of 10%).</summary>
public class ChargingStation : MonoBehaviour
{
    public static ChargingStation instance;
    public int chargeTotal = 100, chargeInt = 10;
    public float chargeFloat = 1f, chargeRate = 20f, range = 2.5f;
    void Awake()
    {
        instance = this;
        var stats = StatsManager.instance;
        if (stats != null) { chargeTotal = WorldKit.Get(stats.runStats, "chargingStationChargeTotal", 100); chargeInt = WorldKit.Get(stats.runStats, "chargingStationCharge", 10); }
        chargeFloat = chargeTotal / 100f;
    }
    void Update() => ChargeAreaCheck();
    /// <summary>Charges each battery in range; a full battery costs a tenth of the station.</summary>
    [MethodImpl(NoInlining)]
    void ChargeAreaCheck()
    {
        if (chargeFloat <= 0) return;
        foreach (var battery in FindObjectsOfType<ItemBattery>())
        {
            if (battery.batteryLife >= 100 || WorldKit.Distance(battery, this) > range) continue;
            float add = Mathf.Min(100 - battery.batteryLife, chargeRate * Time.deltaTime, chargeFloat * 1000);
            battery.batteryLife += add;
            chargeFloat = Mathf.Max(0, chargeFloat - add / 1000);
            chargeTotal = Mathf.CeilToInt(chargeFloat * 100);
            chargeInt = Mathf.CeilToInt(chargeTotal / 10f);
            var stats = StatsManager.instance;
            if (stats != null) { stats.runStats["chargingStationChargeTotal"] = chargeTotal; stats.runStats["chargingStationCharge"] = chargeInt; }
        }
    }
}

/// <summary>Host hooks (stand-in only): what a player's hands do in the world, for the example's commands. Grab,
/// Extract, Store and Attack are queued and carried out by the player's PhysGrabber on its next (unpaused) frame.</summary>
public static class WorldStandIn
{
    static PlayerAvatar Me => PlayerAvatar.instance != null && !PlayerAvatar.instance.deadSet ? PlayerAvatar.instance : null;
    /// <summary>Host hook: pick up the nearest valuable, cosmetic box or filled valuable box not yet carried. False if there is none or no live player.</summary>
    public static bool Grab() => Queue(PhysGrabber.Act.Grab, 0, me => me.physGrabber.GrabTarget() != null);
    /// <summary>Host hook: carry the haul into the nearest unfinished extraction point, lay it down and press its button.
    /// False if there is no such point or nothing to extract.</summary>
    public static bool Extract() => Queue(PhysGrabber.Act.Extract, 0, me => me.physGrabber.ExtractTarget() != null);
    /// <summary>Host hook: lay the carried valuables next to the valuable box so it absorbs them.</summary>
    public static bool Store() => Queue(PhysGrabber.Act.Store, 0, me => Object.FindObjectOfType<ItemValuableBox>() != null && me.physGrabber.grabbed.Count > 0);
    /// <summary>Host hook: go to the nearest spawned enemy and hit it for the given damage.</summary>
    public static bool Attack(int damage) => Queue(PhysGrabber.Act.Attack, damage, me => me.physGrabber.AttackTarget() != null);
    /// <summary>Host hook: the local player takes damage through PlayerHealth.Hurt.</summary>
    public static void Hurt(int damage) { if (PlayerAvatar.instance != null) PlayerAvatar.instance.playerHealth.Hurt(damage, false); }
    /// <summary>Host hook: the local player dies through PlayerHealth.Death.</summary>
    public static void Die() { if (PlayerAvatar.instance != null) PlayerAvatar.instance.playerHealth.Death(); }
    /// <summary>Host hook: the local player is revived through PlayerAvatar.Revive.</summary>
    public static void Revive() { if (PlayerAvatar.instance != null) PlayerAvatar.instance.Revive(false); }
    static bool Queue(PhysGrabber.Act act, int amount, System.Func<PlayerAvatar, bool> possible)
    {
        var me = Me;
        if (me == null || me.physGrabber == null || !possible(me)) return false;
        me.physGrabber.intents.Enqueue((act, amount));
        return true;
    }
    /// <summary>Host hook: one line on the player and the round (health, carried haul, goal, extraction points, enemies).</summary>
    public static string Status()
    {
        var me = PlayerAvatar.instance;
        if (me == null) return "no player";
        var carried = me.physGrabber.grabbed.Where(o => o != null).ToList();
        int carriedValue = carried.Sum(o => WorldKit.HaulValue(o, out int v) ? v : 0);
        var line = "health " + me.playerHealth.health + "/" + me.playerHealth.maxHealth + (me.deadSet ? " (dead)" : "") +
            " | carrying " + carried.Count + " ($" + carriedValue + ")";
        var round = RoundDirector.instance;
        if (round != null && round.extractionPoints > 0)
            line += " | goal $" + round.haulGoal + " per point, extracted $" + round.totalHaul + " | points " +
                string.Join(", ", Object.FindObjectsOfType<ExtractionPoint>().Select(p => p.currentState + " $" + p.haulCurrent));
        int enemies = Object.FindObjectsOfType<EnemyParent>().Count(e => e.Spawned);
        return line + " | valuables left " + Object.FindObjectsOfType<ValuableObject>().Count(v => !v.physGrabObject.dead) + " | enemies out " + enemies;
    }
}
