/*
 * Checks a lobby slot change. Only the host, or the player themselves, may move a room member.
 * Slot -1 and slot 0 skip the team-size check. A spectator cannot join play once competitors are
 * full.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace ZALDEDEX.ScoreRace.Core {
 public static class LobbyRoles {
  public static bool CanAssign(string sender,string host,string[]members,string[]spectators,IReadOnlyDictionary<string,int>choices,string player,int slot){
   if(!members.Contains(sender)||!members.Contains(player)||sender!=host&&sender!=player||slot<-1||slot>Teams.MaximumTeams)return false;
   if(slot<0)return true;
   if(spectators.Contains(player)&&members.Count(id=>!spectators.Contains(id))>=Rules.MaximumCompetitors)return false;
   // Counts only other non-spectator members who are still in the room and already chose this
   // slot, so a player reselecting their own slot is not counted twice.
   return slot==0||choices.Count(pair=>pair.Key!=player&&pair.Value==slot&&members.Contains(pair.Key)&&!spectators.Contains(pair.Key))<Teams.MaximumSize;}
 }
}
