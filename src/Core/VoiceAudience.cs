namespace ZALDEDEX.ScoreRace.Core {
 public enum DeadVoiceChannel:byte{Global,Team}
 public static class VoiceAudience {
  public static bool Valid(DeadVoiceChannel channel)=>channel is DeadVoiceChannel.Global or DeadVoiceChannel.Team;
  /// <summary>
  /// Observers (team -1) and teamless players (0) always use Global. A team still racing keeps its
  /// dead members on Team, as Teams.CanWatch keeps their view; once wiped the selection holds.
  /// </summary>
  public static DeadVoiceChannel Effective(int team,bool wiped,DeadVoiceChannel selected)=>
   team>0&&(!wiped||selected==DeadVoiceChannel.Team)?DeadVoiceChannel.Team:DeadVoiceChannel.Global;
  /// <summary>
  /// Both must be dead and on the same effective channel; Team also needs the same team.
  /// </summary>
  public static bool CanTalk(int aTeam,bool aDead,bool aWiped,DeadVoiceChannel aChannel,int bTeam,bool bDead,bool bWiped,DeadVoiceChannel bChannel){
   var channel=Effective(aTeam,aWiped,aChannel);
   return aDead&&bDead&&channel==Effective(bTeam,bWiped,bChannel)&&(channel==DeadVoiceChannel.Global||aTeam==bTeam);}
 }
}
