/*
 * Describes a set of hashed entries keyed by category and key. Seal sorts and checks the entries
 * and derives one overall digest, Verify reseals to confirm that digest, and Differences lists
 * what differs between a host manifest and a peer manifest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace ZALDEDEX.ScoreRace.Core {
 public sealed class ManifestEntry {
  public string Category="";public string Key="";public string Digest="";public string Display="";
 }

 public sealed class Manifest {
  public int Format=1;public ManifestEntry[]Entries=Array.Empty<ManifestEntry>();
  public string[]Errors=Array.Empty<string>();public string Digest="";
  public void Seal(){
   // Sorting before hashing makes the digest independent of the order in which entries were added.
   Entries=Entries.OrderBy(x=>x.Category,StringComparer.Ordinal).ThenBy(x=>x.Key,StringComparer.Ordinal).ToArray();
   if(Format!=1||Entries.Length>20000||Errors.Length>200)throw new System.IO.InvalidDataException("Manifest too large.");
   var keys=new HashSet<string>(StringComparer.Ordinal);
   // Each entry digest must be 64 hex characters, and category plus key must be unique.
   foreach(var e in Entries){if(e.Key.Length>2048||e.Category.Length>64||e.Display.Length>256||e.Digest.Length!=64||!e.Digest.All(Uri.IsHexDigit))throw new System.IO.InvalidDataException("Malformed manifest entry.");if(!keys.Add(e.Category+"\0"+e.Key))throw new System.IO.InvalidDataException("Duplicate manifest key: "+e.Key);}
   // Only category, key and entry digest go into the hash; Display does not, so changing display
   // text leaves the digest unchanged.
   Digest=Hash.Fields(new[]{"manifest-1"}.Concat(Entries.SelectMany(e=>new[]{e.Category,e.Key,e.Digest})));
  }
  /// <summary>
  /// Verify reorders Entries and rewrites Digest as a side effect. It returns false on any
  /// mismatch, any recorded error, or any validation exception.
  /// </summary>
  public bool Verify(){try{var old=Digest;Seal();return old==Digest&&Errors.Length==0;}catch{return false;}}
  public List<string>Differences(Manifest other,int limit=100){
   var result=new List<string>();var mine=Entries.ToDictionary(x=>x.Category+"\0"+x.Key,StringComparer.Ordinal);var theirs=other.Entries.ToDictionary(x=>x.Category+"\0"+x.Key,StringComparer.Ordinal);
   // Keys present only in other are marked "+", keys present only here are marked "-", and keys
   // with different digests show both display values. Once limit lines are reached, "..." is added
   // and the loop stops.
   foreach(var key in mine.Keys.Union(theirs.Keys).OrderBy(x=>x,StringComparer.Ordinal)){if(result.Count>=limit){result.Add("...");break;}if(!mine.TryGetValue(key,out var own))result.Add("+ "+theirs[key].Key+" : "+theirs[key].Display);else if(!theirs.TryGetValue(key,out var peer))result.Add("- "+own.Key+" : "+own.Display);else if(own.Digest!=peer.Digest)result.Add(own.Key+" : host=["+own.Display+"] / peer=["+peer.Display+"]");}
   // Peer errors fill only the room left under limit. After "..." the count is limit + 1, so no
   // errors are added.
   result.AddRange(other.Errors.Take(Math.Max(0,limit-result.Count)));return result;
  }
 }
}
