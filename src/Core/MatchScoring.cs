/*
 * Sets the match clock from the fastest completed clear. Results that finish at or after that
 * clear plus Rules.MatchTimeAfterFirstClear count as timeouts. Deadline and Expired read the
 * plan's UsesRaceClock, while Apply reads Multiplayer and SingleTeamTime.
 */
using System.Collections.Generic;
using System.Linq;
namespace ZALDEDEX.ScoreRace.Core {
 public static class MatchScoring {
  public static double? Deadline(RoundPlan plan,IEnumerable<Result>results)=>Deadline(plan?.UsesRaceClock??false,results);
  public static bool Expired(RoundPlan plan,IEnumerable<Result>results,double elapsed)=>Expired(plan?.UsesRaceClock??false,results,elapsed);
  public static void Apply(RoundPlan plan,IEnumerable<Result>results)=>Apply(plan.Multiplayer,results,plan.SingleTeamTime);
  /// <summary>
  /// Returns null when no result is completed; otherwise returns the smallest Seconds among
  /// completed results.
  /// </summary>
  public static double? Fastest(IEnumerable<Result>results)=>results.Where(r=>r.Completed).Select(r=>(double?)r.Seconds).DefaultIfEmpty().Min();
  /// <summary>
  /// Outside multiplayer there is never a deadline, and Expired then always returns false.
  /// </summary>
  public static double? Deadline(bool multiplayer,IEnumerable<Result>results){var fastest=multiplayer?Fastest(results):null;return fastest.HasValue?fastest.Value+Rules.MatchTimeAfterFirstClear:(double?)null;}
  public static bool Expired(bool multiplayer,IEnumerable<Result>results,double elapsed){var deadline=Deadline(multiplayer,results);return deadline.HasValue&&elapsed>=deadline.Value;}
  /// <summary>
  /// With single-team time, no fastest clear is taken, so no result is turned into a timeout. Every
  /// result is still updated and recalculated.
  /// </summary>
  public static void Apply(bool multiplayer,IEnumerable<Result>results,bool singleTeamTime=false){var all=results.ToArray();var fastest=multiplayer&&!singleTeamTime?Fastest(all):null;
   // The check uses >=, so a clear exactly at fastest plus the margin becomes "timeout".
   // Recalculate runs after the state change so the score reflects it.
   foreach(var r in all){r.Multiplayer=multiplayer;r.SingleTeamTime=multiplayer&&singleTeamTime;r.FastestClearSeconds=fastest;if(multiplayer&&fastest.HasValue&&r.Completed&&r.Seconds>=fastest.Value+Rules.MatchTimeAfterFirstClear)r.State="timeout";r.Recalculate();}}
 }
}
