using System;
using System.Collections.Generic;
using System.Linq;
namespace ZALDEDEX.ScoreRace.Core {
 /// <summary>
 /// Picks the team host by mean round trip to teammates, from the rows each member publishes.
 /// </summary>
 public static class HostElection {
  /// <summary>
  /// A member's mean counts only when its row was published within maximumAge seconds of now (the
  /// shared clock) and holds a finite, non-negative sample for every other member; otherwise null.
  /// </summary>
  static double? Mean(string id,string[]members,IDictionary<string,PingRow>rows,double now,double maximumAge){
   if(!rows.TryGetValue(id,out var row)||row?.Milliseconds==null||row.Samples==null||!Rules.Finite(row.At)||Math.Abs(now-row.At)>maximumAge)return null;
   var others=members.Where(member=>member!=id).Distinct(StringComparer.Ordinal).ToArray();
   if(!others.All(other=>row.Milliseconds.TryGetValue(other,out var ms)&&Rules.Finite(ms)&&ms>=0&&row.Samples.TryGetValue(other,out var count)&&count>=1))return null;
   return others.Length==0?0:others.Average(other=>row.Milliseconds[other]);}
  public static bool Ready(string[]members,IDictionary<string,PingRow>rows,double now,double maximumAge)=>members.Length>0&&members.All(id=>Mean(id,members,rows,now,maximumAge).HasValue);
  /// <summary>
  /// Lowest mean wins. Members without a usable row rank last; ties go to preferred, then ordinal
  /// id, so with no rows at all preferred is chosen when it is a member.
  /// </summary>
  public static string Choose(string[]members,IDictionary<string,PingRow>rows,double now,double maximumAge,string preferred)=>
   members.OrderBy(id=>Mean(id,members,rows,now,maximumAge)??double.PositiveInfinity).ThenBy(id=>id!=preferred).ThenBy(id=>id,StringComparer.Ordinal).First();
 }
 /// <summary>
 /// Local round trips per teammate: the last 10 within 30 seconds are kept.
 /// </summary>
 public sealed class TeamPingSamples {
  public const int Kept=10;public const double MaximumAge=30;
  readonly Dictionary<string,List<(double Milliseconds,double At)>>samples=new(StringComparer.Ordinal);
  public void Record(string id,double milliseconds,double now){
   if(!Rules.Finite(milliseconds)||milliseconds<0||!Rules.Finite(now))return;
   if(!samples.TryGetValue(id,out var list))samples[id]=list=new();
   list.Add((milliseconds,now));if(list.Count>Kept)list.RemoveAt(0);}
  /// <summary>
  /// now is the local clock the samples were recorded on; at stamps the row with the shared clock.
  /// </summary>
  public PingRow Snapshot(double now,double at){
   var row=new PingRow{At=at};
   foreach(var pair in samples.ToArray()){pair.Value.RemoveAll(s=>now-s.At>MaximumAge);if(pair.Value.Count==0){samples.Remove(pair.Key);continue;}
    row.Milliseconds[pair.Key]=pair.Value.Average(s=>s.Milliseconds);row.Samples[pair.Key]=pair.Value.Count;}
   return row;}
  public void Clear()=>samples.Clear();
 }
}
