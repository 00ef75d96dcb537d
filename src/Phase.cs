using HarmonyLib;
namespace ZALDEDEX.ScoreRace;
/// <summary>
/// Round phases in their order; range checks rely on it (Preparing..Finished is a round in
/// progress, Countdown..Finished a committed start).
/// </summary>
internal enum Phase { Idle, Lobby, Preparing, Generating, Warmup, Armed, Countdown, Running, Finished, Returning, Exiting, Error }
internal static class HarmonyExtensions
{
    /// <summary>Removes every patch this instance's id applied.</summary>
    public static void UnpatchSelf(this Harmony h) => h.UnpatchAll(h.Id);
}
