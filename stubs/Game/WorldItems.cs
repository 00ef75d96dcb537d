// Stand-in for the game's items (item assets, truck volumes, item manager, batteries, the valuable box), written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

/// <summary>An item's prefab: the template object and the resource path a room instantiates it by.</summary>
public class PrefabRef { public string ResourcePath; public GameObject Prefab; }

/// <summary>A buyable item (asset).</summary>
public class Item : ScriptableObject
{
    public SemiFunc.itemType itemType;
    public itemVolume itemVolume;
    public bool disabled;
    public PrefabRef prefab = new();
    public Quaternion spawnRotationOffset = Quaternion.identity;
}

/// <summary>The game's item assets, made once with their prefabs and filed under Resources "Items/".</summary>
public static class ItemCatalog
{
    public const string Folder = "Items/";
    static Item[] all;
    public static Item[] All => all ??= Build();
    /// <summary>Makes the catalog (once), so Resources.LoadAll&lt;Item&gt;("Items/") finds it.</summary>
    public static void Register() => _ = All;
    static Item[] Build()
    {
        var list = new List<Item>();
        void Add(SemiFunc.itemType type, itemVolume volume, float mass, bool battery, params string[] names)
        {
            foreach (var n in names)
            {
                var item = Resources.Register(Folder + n, ScriptableObject.CreateInstance<Item>());
                item.name = n; item.itemType = type; item.itemVolume = volume;
                var go = WorldKit.Template(Folder + "Prefabs/", n);
                go.AddComponent<Rigidbody>().mass = mass;
                go.AddComponent<PhysGrabObject>(); go.AddComponent<PhysGrabObjectImpactDetector>();
                go.AddComponent<ItemAttributes>().item = item;
                if (battery) go.AddComponent<ItemBattery>();
                if (n == "Item Valuable Box") go.AddComponent<ItemValuableBox>();
                item.prefab = new PrefabRef { ResourcePath = Folder + "Prefabs/" + n, Prefab = go };
                list.Add(item);
            }
        }
        Add(SemiFunc.itemType.cart, itemVolume.large, 8, false, "Item Cart Medium");
        Add(SemiFunc.itemType.cart, itemVolume.large, 9, true, "Item Cart Cannon", "Item Cart Laser");
        Add(SemiFunc.itemType.health, itemVolume.small, .5f, false, "Item Health Pack Small", "Item Health Pack Medium", "Item Health Pack Large");
        Add(SemiFunc.itemType.melee, itemVolume.medium, 2, false, "Item Melee Baseball Bat", "Item Melee Frying Pan", "Item Melee Inflatable Hammer", "Item Melee Sledge Hammer", "Item Melee Sword");
        Add(SemiFunc.itemType.melee, itemVolume.medium, 2, true, "Item Melee Stun Baton");
        Add(SemiFunc.itemType.grenade, itemVolume.small, .4f, false, "Item Grenade Stun", "Item Grenade Duct Taped", "Item Grenade Explosive", "Item Grenade Human", "Item Grenade Shockwave");
        Add(SemiFunc.itemType.mine, itemVolume.small, .6f, false, "Item Mine Stun", "Item Mine Explosive", "Item Mine Shockwave");
        Add(SemiFunc.itemType.orb, itemVolume.small, .5f, true, "Item Orb Zero Gravity");
        Add(SemiFunc.itemType.staff, itemVolume.medium, 1.5f, true, "Item Staff Torque", "Item Staff Void", "Item Staff Zero Gravity");
        Add(SemiFunc.itemType.tool, itemVolume.medium, 1.5f, true, "Item Leaf Blower");
        Add(SemiFunc.itemType.tool, itemVolume.small, .2f, false, "Item Rubber Duck");
        Add(SemiFunc.itemType.tool, itemVolume.medium, 3, false, "Item Valuable Box");
        Add(SemiFunc.itemType.gun, itemVolume.medium, 2, true, "Item Gun Shotgun", "Item Gun Handgun", "Item Gun Laser", "Item Gun Shockwave", "Item Gun Stun", "Item Gun Tranq");
        Add(SemiFunc.itemType.drone, itemVolume.small, 1, true, "Item Drone Feather", "Item Drone Indestructible", "Item Drone Zero Gravity", "Item Drone Battery");
        Add(SemiFunc.itemType.power_crystal, itemVolume.small, 1, false, "Item Power Crystal");
        return list.ToArray();
    }
    public static Item Find(string name) => All.FirstOrDefault(i => i.name == name);
}

/// <summary>Marks an object as a spawned item and says which.</summary>
public class ItemAttributes : MonoBehaviour
{
    public Item item;
    [MethodImpl(NoInlining)] void Awake() { if (ItemManager.instance != null) ItemManager.instance.spawnedItems.Add(this); }
    void OnDestroy() { if (ItemManager.instance != null) ItemManager.instance.spawnedItems.Remove(this); }
}

/// <summary>An item's battery in percent; the charging station refills it.</summary>
public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    public void Drain(float percent) => batteryLife = Mathf.Max(0, batteryLife - percent);
}

/// <summary>A truck slot purchased items are placed in at the start of a level.</summary>
public class ItemVolume : MonoBehaviour
{
    public itemVolume itemVolume;
    void Awake() { if (ItemManager.instance != null) ItemManager.instance.itemVolumes.Add(this); }
    void OnDestroy() { if (ItemManager.instance != null) ItemManager.instance.itemVolumes.Remove(this); }
}

/// <summary>Items of the run: what was bought (from the statistics), the truck's volumes and the spawned items.</summary>
public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    public List<Item> purchasedItems = new();
    public List<ItemVolume> itemVolumes = new();
    public List<ItemAttributes> spawnedItems = new();
    public List<Item> localPlayerInventory = new();
    void Awake() { instance = this; ItemCatalog.Register(); _ = PlayerAvatar.Prefab; }
    public void ResetAllItems() { purchasedItems.Clear(); spawnedItems.RemoveAll(i => i == null); localPlayerInventory.Clear(); }
    /// <summary>Fills purchasedItems from the run's purchases (power crystals go into the charging station instead).</summary>
    [MethodImpl(NoInlining)]
    public void GetPurchasedItems()
    {
        purchasedItems.Clear();
        var stats = StatsManager.instance;
        if (stats == null) return;
        foreach (var e in stats.itemsPurchased.OrderBy(e => e.Key, StringComparer.Ordinal))
            if (stats.itemDictionary.TryGetValue(e.Key, out var item) && item != null && item.itemType != SemiFunc.itemType.power_crystal)
                for (int i = 0; i < e.Value; i++) purchasedItems.Add(item);
    }
}

/// <summary>A box that soaks up valuables dropped next to it, holding their value up to a limit; it extracts as a whole.</summary>
public class ItemValuableBox : MonoBehaviour
{
    class AbsorbingValuable { public GameObject meshCopy; public float timer, effectiveDuration, valueToAdd; }
    public IList activeAbsorptions = new List<AbsorbingValuable>();
    public float valueLimit = 5000f, absorbRange = 1.5f;
    float currentValue;
    bool extracting;
    public float CurrentValue => currentValue;
    public float ExtractionValue => currentValue;
    void Awake() => activeAbsorptions = new List<AbsorbingValuable>();
    void Update()
    {
        if (!extracting && currentValue < valueLimit)
            foreach (var v in FindObjectsOfType<ValuableObject>())
                if (v.dollarValueSet && v.physGrabObject != null && !v.physGrabObject.grabbed && !v.physGrabObject.dead &&
                    WorldKit.Distance(v, this) <= absorbRange) StartAbsorbLocal(v.physGrabObject);
        UpdateAbsorptions();
    }
    /// <summary>Takes a valuable in: it vanishes and its value is added after the absorb animation.</summary>
    [MethodImpl(NoInlining)]
    public void StartAbsorbLocal(PhysGrabObject target)
    {
        var v = target != null ? target.GetComponent<ValuableObject>() : null;
        if (v == null || target.dead) return;
        var copy = new GameObject(target.name.Replace("(Clone)", "") + " (Absorbing)");
        copy.transform.SetParent(transform, false);
        activeAbsorptions.Add(new AbsorbingValuable { meshCopy = copy, effectiveDuration = .5f, valueToAdd = v.dollarValueCurrent });
        target.DestroyPhysGrabObject();
    }
    /// <summary>Adds the value of absorptions whose animation has finished, then advances the others.</summary>
    [MethodImpl(NoInlining)]
    public void UpdateAbsorptions()
    {
        for (int i = activeAbsorptions.Count - 1; i >= 0; i--)
        {
            var a = (AbsorbingValuable)activeAbsorptions[i];
            if (a.meshCopy == null) { activeAbsorptions.RemoveAt(i); continue; }
            if (Mathf.Clamp01(a.timer / (a.effectiveDuration * 2.2f)) >= 1f)
            {
                currentValue = Mathf.Min(currentValue + a.valueToAdd, valueLimit);
                Destroy(a.meshCopy); activeAbsorptions.RemoveAt(i);
            }
            else a.timer += Time.deltaTime;
        }
    }
    [MethodImpl(NoInlining)] public void UpdateValueRPC(float value) => currentValue = Mathf.Clamp(value, 0, valueLimit);
    [MethodImpl(NoInlining)] public void TriggerExtracting() => extracting = true;
    [MethodImpl(NoInlining)] public void CancelExtraction() => extracting = false;
    /// <summary>Extracted with the haul: the box goes, its value counted by the extraction point.</summary>
    [MethodImpl(NoInlining)]
    public void OnExtracted() { extracting = false; GetComponent<PhysGrabObject>().DestroyPhysGrabObject(); }
    /// <summary>Broken open: the box and everything in it is lost.</summary>
    [MethodImpl(NoInlining)]
    public void ExplodeValuableBox() { currentValue = 0; activeAbsorptions.Clear(); GetComponent<PhysGrabObject>().DestroyPhysGrabObject(); }
}
