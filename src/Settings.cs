/*
 * Binds BepInEx config entries for race options in numbered sections, with integer entries limited
 * by AcceptableValueRange. Capture turns the current values into a fresh RaceOptions. The
 * constructor also rewrites stored values: each item pool string goes through
 * ItemPoolDefaults.Migrate and is written back only when it changes. Upgrade lines holding exactly
 * five numbers are expanded through Upgrades.Migrate. Upgrade and kit lists are stored as
 * comma-separated integers and parsed again on every Capture.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using ZALDEDEX.ScoreRace.Core;
namespace ZALDEDEX.ScoreRace;
internal sealed class Settings {
  readonly ConfigEntry<bool> randomTeams;readonly ConfigEntry<int> teamCount,sharedRevives,underdog;readonly ConfigEntry<bool> randomLevel,randomStage,randomSeed,randomItems;readonly ConfigEntry<int> min,max,fixedLevel,seed,variation;readonly ConfigEntry<string> stages,stage;
  readonly ConfigEntry<string>[] pools,upgrades,kits;
  public Settings(ConfigFile c) {
    // A default RaceOptions supplies the starting strings for the pools, the upgrade levels and
    // the kits.
    RaceOptions defaults=new();
    randomTeams=Bind("08 Teams","RandomTeams",true,"Reshuffle players in the Random slot each round. False keeps their assignments stable for this lobby. Explicit team choices are always respected.");
    teamCount=BindRange("08 Teams","TeamCount",0,0,Teams.MaximumTeams,"Number of teams for random assignment. Zero provides up to 24 team slots and balances additional competitors across them. Solo teams are individual competition; put multiple players in the same team to cooperate. Manual teams may use any of the 24 team slots.");
    sharedRevives=BindRange("08 Teams","SharedRevives",3,0,99,"Shared revival budget per team. Each successful revival consumes one. Team elimination permanently blocks revival.");
    underdog=BindRange("08 Teams","UnderdogPerMember",250,0,2000,"Bonus for each member fewer than the largest starting team. Disconnects do not increase this bonus; elimination scores zero.");
    randomLevel=Bind("01 Level","RandomLevel",true,"Draw the stage level randomly. Host setting.");min=BindRange("01 Level","Minimum",1,1,20,"Lowest possible level. Minimum must not exceed Maximum.");max=BindRange("01 Level","Maximum",20,1,20,"Highest possible level.");fixedLevel=BindRange("01 Level","FixedLevel",1,1,20,"Stage level when RandomLevel is false.");
    randomStage=Bind("02 Stage","RandomStage",true,"Draw a stage from the stage pool.");stages=Bind("02 Stage","StagePool",string.Empty,"Stage IDs separated by |. Empty means all stages. See BepInEx/ScoreRace/catalog.txt.");stage=Bind("02 Stage","FixedStage",string.Empty,"Stage ID when RandomStage is false. See BepInEx/ScoreRace/catalog.txt.");
    randomSeed=Bind("03 Seed","RandomSeed",true,"Draw a new generation seed for every race.");seed=BindRange("03 Seed","FixedSeed",1,1,int.MaxValue,"Generation seed when RandomSeed is false.");variation=BindRange("04 Loadout","UpgradeVariation",0,0,3,"Maximum random upgrade variation above or below the base counts. Zero keeps base counts. Same result for all players.");randomItems=Bind("04 Loadout","RandomItems",true,"Draw starting items from the configured pools. Melee and ranged weapons never repeat; if there are too few candidates, supply only those available. Every player gets the same draw. False takes weapons in list order and other items from the first choice.");
    string[] names={"Carts","Healing","Melee","Control","Ranged"};
    // The order of names matches defaults.ItemPools and the index that Migrate receives, so
    // reordering names would pair categories with the wrong defaults.
    pools=names.Select((n,i)=>Bind("05 Item pools",n,defaults.ItemPools[i],"Item IDs separated by |. Defaults include all eligible vanilla items in this category. Cart weapons use Ranged; explosives use Control. Drones and charging-station crystals are fixed supplies. See BepInEx/ScoreRace/catalog.txt.")).ToArray();
    for(int i=0;i<pools.Length;i++){string pool=ItemPoolDefaults.Migrate(i,pools[i].Value);if(pool!=pools[i].Value)pools[i].Value=pool;}
    // The keys run Level01 through Level20, each defaulting to the matching entry of
    // defaults.Upgrades joined with commas.
    upgrades=Enumerable.Range(1,20).Select(n=>Bind("06 Upgrades","Level"+n.ToString("D2"),string.Join(",",defaults.Upgrades[n-1]),"Upgrade counts (0-50): Health, Stamina, Sprint Speed, Strength, Range, Crouch Rest, Extra Jump, Tumble Launch, Tumble Wings, Tumble Climb.")).ToArray();
    // The keys run SetA through SetF, taken from defaults.Kits[0] through [5].
    kits=Enumerable.Range(0,6).Select(n=>Bind("07 Item counts","Set"+(char)('A'+n),string.Join(",",defaults.Kits[n]),"Item counts: Carts, Healing, Melee, Crowd Control, Ranged. Each 0-10; weapon counts are limited to distinct available candidates. Configured total at most 24, plus three fixed drones (Feather, Indestructible, Zero Gravity).")).ToArray();
    // Only five-value lines are migrated, passing the level number i + 1. Lines that fail to parse
    // are left unchanged because both exceptions are swallowed, but Capture parses them again
    // without catching, so such a line makes Capture throw.
    for(int i=0;i<upgrades.Length;i++){try{var values=Parse(upgrades[i].Value);if(values.Length==5)upgrades[i].Value=string.Join(",",Core.Upgrades.Migrate(i+1,values));}catch(FormatException){}catch(OverflowException){}}
    ConfigEntry<T> Bind<T>(string section,string key,T defaultValue,string description)=>c.Bind(section,key,defaultValue,description);
    // The range is attached to the entry's description, which BepInEx uses to clamp out-of-range
    // values.
    ConfigEntry<int> BindRange(string section,string key,int defaultValue,int lo,int hi,string description)=>c.Bind(section,key,defaultValue,new ConfigDescription(description,new AcceptableValueRange<int>(lo,hi)));
  }
  /// <summary>
  /// Each call reads the live entry values and builds new arrays, so later config edits do not
  /// alter an options object already captured.
  /// </summary>
  public RaceOptions Capture()=>new(){RandomTeams=randomTeams.Value,TeamCount=teamCount.Value,SharedRevives=sharedRevives.Value,UnderdogPerMember=underdog.Value,
    RandomLevel=randomLevel.Value,RandomStage=randomStage.Value,RandomSeed=randomSeed.Value,RandomItems=randomItems.Value,MinLevel=min.Value,MaxLevel=max.Value,FixedLevel=fixedLevel.Value,FixedSeed=seed.Value,
    UpgradeVariation=variation.Value,StagePool=stages.Value,FixedStage=stage.Value,ItemPools=pools.Select(x=>x.Value).ToArray(),
    Upgrades=upgrades.Select(x=>Parse(x.Value)).ToArray(),Kits=kits.Select(x=>Parse(x.Value)).ToArray()};
  /// <summary>
  /// For example, "3, 4,5" becomes [3, 4, 5]. An empty or non-numeric piece throws FormatException,
  /// and a value beyond int range throws OverflowException.
  /// </summary>
  static int[] Parse(string s)=>s.Split(',').Select(x=>int.Parse(x.Trim(),CultureInfo.InvariantCulture)).ToArray();
}
