/*
 * Mutable record of one spectator's death, team, round, name and voice channel.
 */
using ZALDEDEX.ScoreRace.Core;
namespace ZALDEDEX.ScoreRace;
internal sealed class SpectatorPresence {
  public bool Dead,Wiped,Running,Observer;public int Team;public string Round=string.Empty,Name=string.Empty;public DeadVoiceChannel VoiceChannel;
}
