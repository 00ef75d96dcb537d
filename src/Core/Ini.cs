/*
 * Parses INI-style text into one sorted map and decides which keys must be hidden or shortened
 * when shown.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace ZALDEDEX.ScoreRace.Core {
 public static class Ini {
  public static SortedDictionary<string,string>Parse(string text){
   // Keys are the section and key joined by a NUL character; a key that comes before any section
   // header gets an empty section. For example, "[Race]" followed by "mode = fast" stores
   // "Race\0mode" with the value "fast".
   var result=new SortedDictionary<string,string>(System.StringComparer.Ordinal);var section="";using var reader=new StringReader(text);string line;
   while((line=reader.ReadLine())!=null){line=line.Trim();if(line.Length==0||line.StartsWith("#",System.StringComparison.Ordinal)||line.StartsWith(";",System.StringComparison.Ordinal))continue;
    if(line.StartsWith("[",System.StringComparison.Ordinal)&&line.EndsWith("]",System.StringComparison.Ordinal)){section=line.Substring(1,line.Length-2).Trim();continue;}
    // A line without '=', or with '=' as its first character, throws. This includes a "[" line
    // that lacks its closing "]". The duplicate-key message shows the NUL as "/".
    var separator=line.IndexOf('=');if(separator<=0)throw new InvalidDataException("Unsupported Config line.");var key=section+"\0"+line.Substring(0,separator).Trim();if(result.ContainsKey(key))throw new InvalidDataException("Duplicate Config key: "+key.Replace('\0','/'));result.Add(key,line.Substring(separator+1).Trim());
   }
   return result;
  }
  /// <summary>
  /// Matching is by lowercase substring, so names such as "AuthorName" or "OAuthMode" are also
  /// treated as secret.
  /// </summary>
  public static bool Secret(string key){var lower=key.ToLowerInvariant();return new[]{"password","token","secret","apikey","api_key","credential","auth"}.Any(lower.Contains);}
  /// <summary>
  /// Longer values are cut to their first 180 characters, followed by "...".
  /// </summary>
  public static string Display(string key,string value)=>Secret(key)?"[redacted]":value.Length>180?value.Substring(0,180)+"...":value;
 }
}
