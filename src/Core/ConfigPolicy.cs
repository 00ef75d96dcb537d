/*
 * Treats a candidate path as the own config when both full paths match, ignoring letter case.
 */
using System;
using System.IO;
namespace ZALDEDEX.ScoreRace.Core {
 public static class ConfigPolicy {
  public static bool IsOwn(string candidate,string ownConfig)
    =>string.Equals(Path.GetFullPath(candidate),Path.GetFullPath(ownConfig),StringComparison.OrdinalIgnoreCase);
 }
}
