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
  public static void Apply(Loadout l,int[]c){if(c==null||c.Length!=Count)throw new ArgumentException("Ten upgrade counts are required.");l.Health=c[0];l.Stamina=c[1];l.Speed=c[2];l.Strength=c[3];l.Range=c[4];l.CrouchRest=c[5];l.ExtraJump=c[6];l.TumbleLaunch=c[7];l.TumbleWings=c[8];l.TumbleClimb=c[9];}
  public static int[]Values(Loadout l)=>new[]{l.Health,l.Stamina,l.Speed,l.Strength,l.Range,l.CrouchRest,l.ExtraJump,l.TumbleLaunch,l.TumbleWings,l.TumbleClimb};
  /// <summary>
  /// Older lines held five counts (Health, Stamina, Speed, Strength, Range); they are kept and the
  /// other five take the level's defaults.
  /// </summary>
  public static int[]Migrate(int level,int[]five){if(five==null||five.Length!=5)throw new ArgumentException("Five upgrade counts are required.");return five.Concat(ForLevel(level).Skip(5)).ToArray();}
 }
}
