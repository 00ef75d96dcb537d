// Stand-in for the game's shared helper functions and kinds (world part: item kinds, truck slots, rarity), written from the plug-in's calls.
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

public static partial class SemiFunc
{
    public enum itemType { cart, health, melee, grenade, mine, gun, drone, orb, staff, tool, power_crystal }
    public enum Rarity { Common, Uncommon, Rare, UltraRare }
}

/// <summary>The truck slot size an item fits in.</summary>
public enum itemVolume { small, medium, large }

/// <summary>Small helpers the world's objects share.</summary>
internal static class WorldKit
{
    /// <summary>A prefab (template object) filed under a resource path: never awake or found in the scene; Object.Instantiate
    /// makes the live copies. Behaviours are added after this call.</summary>
    internal static GameObject Template(string path, string name) => Resources.Register(path + name, new GameObject(name));
    internal static string LocalId => SteamClient.IsValid ? SteamClient.SteamId.ToString() : "";
    internal static int Get(Dictionary<string, int> d, string key, int fallback = 0) => d != null && d.TryGetValue(key, out var v) ? v : fallback;
    /// <summary>A random offset in tenths of a unit, min..max inclusive (keeps generated poses short and exact).</summary>
    internal static float Tenths(int min, int max) => Random.Range(min, max + 1) / 10f;
    internal static float Distance(Component a, Component b) => Vector3.Distance(a.transform.position, b.transform.position);
    /// <summary>What an object brings to an extraction's haul: valuables their value, boxes their content, cosmetics nothing.</summary>
    internal static bool HaulValue(PhysGrabObject o, out int value)
    {
        value = 0;
        var v = o.GetComponent<ValuableObject>();
        if (v != null) { value = (int)v.dollarValueCurrent; return v.dollarValueSet; }
        var box = o.GetComponent<ItemValuableBox>();
        if (box != null) { value = (int)box.CurrentValue; return true; }
        return o.GetComponent<CosmeticWorldObject>() != null;
    }
}
