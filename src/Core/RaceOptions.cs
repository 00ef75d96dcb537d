/*
 * Checks host race settings and turns them into a RoundPlan with a level, stage, seed, upgraded
 * loadout and item list. Level, stage and seed are drawn with Rules.RandomInt unless fixed; a
 * Random derived from the seed then varies upgrade counts and picks items from five category
 * pools, sized by a kit row. Fixed drones are appended after the pool picks.
 */
namespace ZALDEDEX.ScoreRace.Core;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Host race settings. Create validates them again on every call before building a round plan.
/// </summary>
public sealed class RaceOptions
{
    public bool RandomTeams = true;
    public int TeamCount;
    public int SharedRevives = 3;
    public int UnderdogPerMember = 250;
    public bool RandomLevel = true, RandomStage = true, RandomSeed = true, RandomItems = true;
    public int MinLevel = 1, MaxLevel = 20, FixedLevel = 1, FixedSeed = 1, UpgradeVariation;
    public string StagePool = string.Empty, FixedStage = string.Empty;
    public string[] ItemPools = ItemPoolDefaults.Create();
    public int[][] Upgrades = Enumerable.Range(1, 20).Select(ZALDEDEX.ScoreRace.Core.Upgrades.ForLevel).ToArray();
    /// <summary>
    /// Kit rows come from the item counts of levels 1, 4, 7, 10, 13 and 17; columns are carts,
    /// heals, melee, control and ranged.
    /// </summary>
    public int[][] Kits = new[] { 1, 4, 7, 10, 13, 17 }.Select(level => { var loadout = Rules.ForLevel(level); return new[] { loadout.Carts, loadout.Heals, loadout.Melee, loadout.Control, loadout.Ranged }; }).ToArray();

    public void Validate()
    {
        if (TeamCount is < 0 or > Teams.MaximumTeams || SharedRevives is < 0 or > 99 || UnderdogPerMember is < 0 or > 2000 ||
            MinLevel is < 1 or > 20 || MaxLevel is < 1 or > 20 || MinLevel > MaxLevel ||
            FixedLevel is < 1 or > 20 || FixedSeed < 1 || UpgradeVariation is < 0 or > 3 || StagePool.Length > 4096 ||
            FixedStage.Length > 256 ||
            Upgrades.Length != 20 || Kits.Length != 6 || ItemPools.Length != 5)
            throw new ArgumentException("Invalid host settings.");
        if (Upgrades.Any(r => r.Length != ZALDEDEX.ScoreRace.Core.Upgrades.Count || r.Any(v => v is < 0 or > 50)) ||
            Kits.Any(r => r.Length != 5 || r.Any(v => v is < 0 or > 10) || r.Sum() > Supplies.MaximumConfiguredItems) ||
            ItemPools.Any(x => Split(x).Length == 0 || x.Length > 4096))
            throw new ArgumentException("Invalid settings: ten upgrade counts, five item counts, at most 24 configured items plus three fixed drones.");
        if (ItemPools.SelectMany(Split).Any(Supplies.IsReservedItem))
            throw new ArgumentException("Drones and charging-station crystals use fixed supplies; remove them from category item pools.");
    }

    /// <summary>
    /// Trims entries and drops blanks and duplicates: " a | |b|a" gives a and b.
    /// </summary>
    public static string[] Split(string s) => s.Split('|').Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.Ordinal).ToArray();

    public RoundPlan Create(string environment, string[] players, string[] stages, string[] items, int? previousSeed = null)
    {
        Validate();
        int level = RandomLevel ? Rules.RandomInt(MinLevel, MaxLevel + 1) : FixedLevel;
        string[] pool = StagePool.Trim().Length == 0 ? stages : Split(StagePool);
        if (pool.Length == 0 || pool.Any(s => !stages.Contains(s)))
            throw new ArgumentException("Unknown or empty stage pool. See BepInEx/ScoreRace/catalog.txt.");
        // A fixed stage needs only to be in the catalog, not in the pool.
        string stage = RandomStage ? pool[Rules.RandomInt(0, pool.Length)] : FixedStage;
        if (!stages.Contains(stage))
            throw new ArgumentException("FixedStage must be an exact stage ID from BepInEx/ScoreRace/catalog.txt.");
        int seed = FixedSeed;
        if (RandomSeed)
        {
            // With a usable previous seed, one fewer value is drawn and draws at or above it shift
            // up by one, so the new seed never equals the previous one.
            bool differ = previousSeed is >= 1 and < int.MaxValue;
            seed = Rules.RandomInt(1, differ ? int.MaxValue - 1 : int.MaxValue);
            if (differ && seed >= previousSeed!.Value) seed++;
        }
        var rng = new Random(Hash.Seed(seed + "/loadout"));
        var loadout = Rules.ForLevel(level);
        // Each upgrade count moves by a random amount within plus or minus UpgradeVariation, never
        // below 0.
        int[] counts = Upgrades[level - 1].Select(v => Math.Max(0, v + (UpgradeVariation == 0 ? 0 : rng.Next(-UpgradeVariation, UpgradeVariation + 1)))).ToArray();
        ZALDEDEX.ScoreRace.Core.Upgrades.Apply(loadout, counts);
        // The first character of Set picks the kit row, 'A' being row 0.
        int[] kit = Kits[loadout.Set[0] - 'A'];
        if (Supplies.FixedDrones.Any(id => !items.Contains(id))) throw new ArgumentException("A required fixed drone is unavailable in the game catalog.");
        var selected = new List<string>();
        // Weapons from the melee and ranged pools or the catalog are picked at most once per
        // round; other items may repeat.
        var weaponIds = new HashSet<string>(Split(ItemPools[2]).Concat(Split(ItemPools[4])).Concat(items.Where(Supplies.IsWeapon)), StringComparer.Ordinal);
        var used = new int[5];
        for (int i = 0; i < 5; i++)
        {
            var itemPool = Split(ItemPools[i]);
            if (itemPool.Any(x => !items.Contains(x))) throw new ArgumentException("Unknown item in pool: " + ItemPools[i]);
            for (int n = 0; n < kit[i]; n++)
            {
                var options = itemPool.Where(id => !weaponIds.Contains(id) || !selected.Contains(id)).ToArray();
                // An exhausted pool yields fewer items, and used records the real counts that
                // replace the loadout's.
                if (options.Length == 0) break;
                // Without RandomItems the first option is taken each time: non-weapon pool a|b
                // with kit count 2 gives a twice.
                selected.Add(options[RandomItems ? rng.Next(options.Length) : 0]);
                used[i]++;
            }
        }
        loadout.Carts = used[0]; loadout.Heals = used[1]; loadout.Melee = used[2]; loadout.Control = used[3]; loadout.Ranged = used[4];
        selected.AddRange(Supplies.FixedDrones);
        return new RoundPlan
        {
            Id = Guid.NewGuid().ToString("N"), Environment = environment, Players = players, Level = level, Seed = seed,
            LevelName = stage, Loadout = loadout, Items = selected.ToArray()
        };
    }
}
