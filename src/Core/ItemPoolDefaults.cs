/*
 * Holds the default item pool as five categories of '|'-separated item names. It also upgrades a
 * category value that still equals the shorter legacy default.
 */
using System;
using System.Linq;
namespace ZALDEDEX.ScoreRace.Core {
 public static class ItemPoolDefaults {
  private static readonly string[] All={"Item Cart Medium","Item Health Pack Medium|Item Health Pack Large|Item Health Pack Small","Item Melee Baseball Bat|Item Melee Frying Pan|Item Melee Inflatable Hammer|Item Melee Sledge Hammer|Item Melee Stun Baton|Item Melee Sword","Item Grenade Stun|Item Mine Stun|Item Grenade Duct Taped|Item Grenade Explosive|Item Grenade Human|Item Grenade Shockwave|Item Mine Explosive|Item Mine Shockwave|Item Orb Zero Gravity|Item Staff Torque|Item Staff Void|Item Staff Zero Gravity|Item Leaf Blower|Item Rubber Duck","Item Gun Shotgun|Item Gun Handgun|Item Gun Laser|Item Gun Shockwave|Item Gun Stun|Item Gun Tranq|Item Cart Cannon|Item Cart Laser"};
  private static readonly string[] Legacy={"Item Cart Medium","Item Health Pack Medium|Item Health Pack Large","Item Melee Baseball Bat|Item Melee Frying Pan","Item Grenade Stun|Item Mine Stun","Item Gun Shotgun|Item Gun Handgun"};
  /// <summary>
  /// Returns a copy, so callers can edit their pool without changing the shared defaults.
  /// </summary>
  public static string[]Create()=>(string[])All.Clone();
  /// <summary>
  /// The value is replaced only when its RaceOptions.Split sequence equals the legacy entry's
  /// sequence in the same order. A value the user changed is returned as it is. A category outside
  /// 0 to 4 throws.
  /// </summary>
  public static string Migrate(int category,string value){if(category<0||category>=All.Length)throw new ArgumentOutOfRangeException(nameof(category));return RaceOptions.Split(value).SequenceEqual(RaceOptions.Split(Legacy[category]))?All[category]:value;}
 }
}
