/*
 * Returns one page of members with the local player pinned first, then the other members without
 * duplicates.
 */
using System;
using System.Linq;
namespace ZALDEDEX.ScoreRace.Core {
 public static class MemberList {
  public static string[]Page(string[]members,string self,int offset,int size){
   if(size<1)throw new ArgumentOutOfRangeException(nameof(size));
   var ordinary=members.Where(id=>id!=self).Distinct(StringComparer.Ordinal).ToArray();
   // The offset is clamped so the last page stays full. For example, with 10 others, size 5 and
   // self present, 4 others are shown and the offset is at most 6.
   var local=members.Contains(self);var visibleOthers=size-(local?1:0);offset=Math.Max(0,Math.Min(offset,Math.Max(0,ordinary.Length-visibleOthers)));
   return(local?new[]{self}:Array.Empty<string>()).Concat(ordinary.Skip(offset).Take(visibleOthers)).ToArray();
  }
 }
}
