/*
 * Records which enemies of a validated set of groups were defeated, and delegates tier counts and
 * bonus scoring to Hunts over a sorted kill list. Kill and life history can be saved through
 * Killed and ObservedLives and later reloaded with Restore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace ZALDEDEX.ScoreRace.Core {
public sealed class HuntLedger {
 private readonly HashSet<string>members;public readonly EnemyGroup[]Groups;private readonly HashSet<string>observedLives=new(StringComparer.Ordinal);private readonly List<string>killed=new();
 public HuntLedger(EnemyGroup[]groups){if(!Hunts.ValidGroups(groups))throw new ArgumentException("Invalid enemy groups.");Groups=groups;members=new HashSet<string>(groups.SelectMany(g=>g.Members),StringComparer.Ordinal);}
 /// <summary>
 /// Rejects a negative life, an id outside the groups, an id already at Hunts.MaximumDefeats, or an
 /// id and life pair seen before. The pair key makes each enemy life count once, even if the same
 /// defeat is reported twice.
 /// </summary>
 public bool Defeat(string id,int life=0){if(life<0||!members.Contains(id)||killed.Count(x=>x==id)>=Hunts.MaximumDefeats||!observedLives.Add(id+":"+life))return false;killed.Add(id);return true;}
 /// <summary>
 /// Restore checks the kills with Hunts.ValidKills and caps observed entries at 3072 before
 /// touching state, so a rejected checkpoint leaves the ledger unchanged.
 /// </summary>
 public string[]ObservedLives=>observedLives.ToArray();public void Restore(string[]kills,string[]observed){if(!Hunts.ValidKills(Groups,kills)||observed.Length>3072)throw new ArgumentException("Invalid hunt checkpoint.");killed.Clear();killed.AddRange(kills);observedLives.Clear();foreach(var entry in observed)observedLives.Add(entry);}
 /// <summary>
 /// Killed is sorted ordinally so that Count and Bonus always see the same order, whatever order
 /// the defeats arrived in.
 /// </summary>
 public string[]Killed=>killed.OrderBy(x=>x,StringComparer.Ordinal).ToArray();public int Count(int tier)=>Hunts.Count(Groups,Killed,tier);public int Bonus=>Hunts.Bonus(Groups,Killed);
}
}
