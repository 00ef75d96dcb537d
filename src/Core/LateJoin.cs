/*
 * Decides who may join a running multiplayer round late, which observers are acceptable, who
 * receives round messages, and whether a shared round snapshot is well-formed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace ZALDEDEX.ScoreRace.Core {
 public static class LateJoin {
  /// <summary>
  /// A player already in the plan qualifies only after leaving, which lets a returning player
  /// rejoin. A player who is present now but was never planned qualifies as a new late joiner.
  /// </summary>
  public static bool Eligible(string player,RoundPlan plan,string[]current,IEnumerable<string>departed)=>plan.Multiplayer&&current.Length<=Rules.MaximumPlayers&&current.Contains(player)&&(!plan.Players.Contains(player)||departed.Contains(player));
  /// <summary>
  /// Every observer must be unique, parse as an unsigned 64-bit id and be in the current room. Both
  /// lists are capped at Rules.MaximumPlayers.
  /// </summary>
  public static bool ValidAudience(string[]observers,string[]current)=>observers!=null&&current.Length<=Rules.MaximumPlayers&&observers.Length<=Rules.MaximumPlayers&&observers.Distinct(StringComparer.Ordinal).Count()==observers.Length&&observers.All(id=>ulong.TryParse(id,out _)&&current.Contains(id));
  /// <summary>
  /// Everyone a round message goes to: the plan's players, then late spectators still in the room,
  /// each once.
  /// </summary>
  public static string[]Participants(RoundPlan plan,IEnumerable<string>late,string[]current)=>plan.Players.Concat(late.Where(current.Contains)).Distinct(StringComparer.Ordinal).ToArray();
  /// <summary>
  /// The plan is validated with its first player passed as both arguments. The stage hash must be
  /// exactly 64 hex digits, health must be from 1 to 10000 with at least one extraction point, and
  /// elapsed must be finite and from 0 to 604800.
  /// </summary>
  public static bool ValidSnapshot(RoundPlan plan,StageReady stage,double elapsed)=>plan?.Players!=null&&plan.Players.Length>0&&plan.Multiplayer&&plan.Validate(plan.Players[0],plan.Players[0])&&stage?.Hash!=null&&stage.Hash.Length==64&&stage.Hash.All(Uri.IsHexDigit)&&stage.Value>0&&stage.Health>=1&&stage.Health<=10000&&stage.ExtractionPoints>=1&&Cosmetics.ValidBoxes(stage.CosmeticBoxes)&&Hunts.ValidGroups(stage.EnemyGroups)&&Rules.Finite(elapsed)&&elapsed>=0&&elapsed<=604800;
 }
}
