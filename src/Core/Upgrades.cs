using System;
using System.Linq;
namespace ZALDEDEX.ScoreRace.Core {
 /// <summary>
 /// Ten counts in Loadout field order: Health, Stamina, Speed, Strength, Range, CrouchRest,
 /// ExtraJump, TumbleLaunch, TumbleWings, TumbleClimb.
 /// </summary>
 public static class Upgrades {
  public const int Count=10;
  /// <summary>
  /// Default counts grow with level: level 1 has none, level 20 gives 6,6,4,5,4,3,2,2,2,2.
  /// </summary>
  public static int[]ForLevel(int level){if(level<1||level>20)throw new ArgumentOutOfRangeException(nameof(level));return new[]{3,3,5,4,5,6,10,7,8,9}.Select(divisor=>level/divisor).ToArray();}
  public static void Apply(Loadout loadout,int[]counts){if(counts==null||counts.Length!=Count)throw new ArgumentException("Ten upgrade counts are required.");loadout.Health=counts[0];loadout.Stamina=counts[1];loadout.Speed=counts[2];loadout.Strength=counts[3];loadout.Range=counts[4];loadout.CrouchRest=counts[5];loadout.ExtraJump=counts[6];loadout.TumbleLaunch=counts[7];loadout.TumbleWings=counts[8];loadout.TumbleClimb=counts[9];}
  public static int[]Values(Loadout loadout)=>new[]{loadout.Health,loadout.Stamina,loadout.Speed,loadout.Strength,loadout.Range,loadout.CrouchRest,loadout.ExtraJump,loadout.TumbleLaunch,loadout.TumbleWings,loadout.TumbleClimb};
  /// <summary>
  /// Older lines held five counts (Health, Stamina, Speed, Strength, Range); they are kept and the
  /// other five take the level's defaults.
  /// </summary>
  public static int[]Migrate(int level,int[]five){if(five==null||five.Length!=5)throw new ArgumentException("Five upgrade counts are required.");return five.Concat(ForLevel(level).Skip(5)).ToArray();}
 }
}
