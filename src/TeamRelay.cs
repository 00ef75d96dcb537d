/*
 * Records spawned enemy groups and their defeats for a team score race, and defines the plain data
 * carriers used to checkpoint that state. Spawning runs through nested scopes: Begin opens one,
 * Created attributes each new enemy parent to the innermost open scope, and End closes it and
 * turns the parents into a hashed, tiered group. Spawned and Defeated then follow each health
 * component by object id, counting respawned lives and passing first deaths to the ledger.
 * Snapshot and Restore copy the tracker state in and out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZALDEDEX.ScoreRace.Core;
using UnityEngine;

namespace ZALDEDEX.ScoreRace
{
    internal sealed class TeamStage
    {
        public StageReady Stage = new StageReady();
        public HuntSnapshot Hunts = new HuntSnapshot();
    }

    internal sealed class HuntTracker
    {
        /// <summary>
        /// One open spawn scope, holding the setup being spawned and every parent created while it
        /// is the innermost scope.
        /// </summary>
        internal sealed class Spawn
        {
            public EnemySetup Setup;
            public readonly List<EnemyParent> Parents = new List<EnemyParent>();
        }

        private readonly Stack<Spawn> spawning = new Stack<Spawn>();
        private readonly List<EnemyGroup> groups = new List<EnemyGroup>();
        /// <summary>
        /// Maps a health component's object id to the hashed member name of the parent that owns
        /// it.
        /// </summary>
        private readonly Dictionary<int, string> members = new Dictionary<int, string>();
        /// <summary>
        /// Ids whose death has been counted and not yet followed by a respawn.
        /// </summary>
        private readonly HashSet<int> observedDeaths = new HashSet<int>();
        /// <summary>
        /// Respawn count per member name, starting from zero when a member has no entry.
        /// </summary>
        private readonly Dictionary<string, int> lives = new Dictionary<string, int>();

        public HuntLedger Ledger = new HuntLedger(Array.Empty<EnemyGroup>());
        /// <summary>
        /// Builds a new array on each read, so callers cannot change the tracked list.
        /// </summary>
        public EnemyGroup[] Initial { get { return groups.ToArray(); } }

        public void Clear()
        {
            spawning.Clear();
            groups.Clear();
            members.Clear();
            observedDeaths.Clear();
            lives.Clear();
            Ledger = new HuntLedger(Array.Empty<EnemyGroup>());
        }

        public HuntSnapshot Snapshot()
        {
            // The dictionaries and death ids are copied, so later tracking does not change the
            // returned snapshot.
            return new HuntSnapshot
            {
                Groups = Initial,
                Members = new Dictionary<int, string>(members),
                Deaths = observedDeaths.ToArray(),
                Lives = new Dictionary<string, int>(lives),
                Killed = Ledger.Killed,
                Observed = Ledger.ObservedLives
            };
        }

        public void Restore(HuntSnapshot s)
        {
            // Each collection is capped at 1024 entries, and the checkpoint is rejected before any
            // current state is cleared.
            if (!Hunts.ValidGroups(s.Groups) || s.Members.Count > 1024 ||
                s.Deaths.Length > 1024 || s.Lives.Count > 1024)
            {
                throw new InvalidOperationException("Invalid team hunt checkpoint.");
            }

            Clear();
            groups.AddRange(s.Groups);
            foreach (var entry in s.Members) members[entry.Key] = entry.Value;
            foreach (int id in s.Deaths) observedDeaths.Add(id);
            foreach (var entry in s.Lives) lives[entry.Key] = entry.Value;
            // The ledger is rebuilt from the restored groups before its kill and observation lists
            // are applied.
            Ledger = new HuntLedger(Initial);
            Ledger.Restore(s.Killed, s.Observed);
        }

        public Spawn Begin(EnemySetup setup)
        {
            var scope = new Spawn { Setup = setup };
            spawning.Push(scope);
            return scope;
        }

        public void Created(EnemyParent parent)
        {
            // Parents created outside any open scope are ignored.
            if (spawning.Count > 0) spawning.Peek().Parents.Add(parent);
        }

        public void End(Spawn s, bool succeeded)
        {
            // Scopes must close in the reverse order they were opened.
            if (spawning.Count == 0 || !ReferenceEquals(spawning.Pop(), s))
            {
                throw new InvalidOperationException("Enemy group spawn scope changed.");
            }
            if (!succeeded || s.Parents.Count == 0) return;

            EnemyDirector director = EnemyDirector.instance;
            // The director's explicit difficulty lists are checked from 3 down; only if none
            // contains the setup does the tier come from the parents, e.g. difficulties casting to
            // 0 and 1 give tier 2.
            int tier = director.enemiesDifficulty3.Contains(s.Setup) ? 3 :
                director.enemiesDifficulty2.Contains(s.Setup) ? 2 :
                director.enemiesDifficulty1.Contains(s.Setup) ? 1 :
                s.Parents.Max(e => (int)e.difficulty + 1);
            // Including the current group count keeps ids distinct when the same setup spawns
            // twice, e.g. the second group hashes index 1.
            string id = ScoreRace.Core.Hash.Text("enemy-group:" + groups.Count + ":" + s.Setup.name);
            var names = new List<string>();
            for (int i = 0; i < s.Parents.Count; i++)
            {
                EnemyParent p = s.Parents[i];
                string name = ScoreRace.Core.Hash.Text(id + ":" + i + ":" + p.name.Replace("(Clone)", ""));
                names.Add(name);
                foreach (EnemyHealth h in p.GetComponentsInChildren<EnemyHealth>(true))
                    members.Add(TeamRuntime.ObjectId(h), name);
            }
            groups.Add(new EnemyGroup { Id = id, Tier = tier, Members = names.ToArray() });
        }

        public IEnumerable<string> Capture()
        {
            if (spawning.Count != 0) throw new InvalidOperationException("An enemy group has not finished spawning.");
            // Starts a fresh ledger over the groups recorded so far, and throws while any spawn
            // scope is still open.
            Ledger = new HuntLedger(Initial);
            return groups.Select(g => "enemy-group:" + g.Id + ":" + g.Tier + ":" + string.Join(",", g.Members));
        }

        public void Spawned(EnemyHealth health)
        {
            int id = TeamRuntime.ObjectId(health);
            string group;
            // Counts a new life only for a living enemy whose earlier death was observed; removing
            // the id means each death adds at most one life.
            if (!Access.Read<bool>(health, "dead") && observedDeaths.Remove(id) &&
                members.TryGetValue(id, out group))
            {
                int previous;
                lives.TryGetValue(group, out previous);
                lives[group] = previous + 1;
            }
        }

        public void Defeated(EnemyHealth health)
        {
            int id = TeamRuntime.ObjectId(health);
            string group;
            // observedDeaths.Add stops a second report of the same death, and the member's current
            // life count is passed with the defeat.
            if (Access.Read<bool>(health, "dead") && members.TryGetValue(id, out group) && observedDeaths.Add(id))
            {
                int life;
                lives.TryGetValue(group, out life);
                Ledger.Defeat(group, life);
            }
        }
    }

    internal sealed class HuntSnapshot
    {
        public EnemyGroup[] Groups = Array.Empty<EnemyGroup>();
        public Dictionary<int, string> Members = new Dictionary<int, string>();
        public int[] Deaths = Array.Empty<int>();
        public Dictionary<string, int> Lives = new Dictionary<string, int>();
        public string[] Killed = Array.Empty<string>();
        public string[] Observed = Array.Empty<string>();
    }

    internal sealed class ObserverRoster
    {
        public string Round = "";
        public string[] Players = Array.Empty<string>();
    }

    internal sealed class ObserverRequest
    {
        public string Round = "";
        public string Environment = "";
    }

    internal sealed class ObserverSnapshot
    {
        public double Elapsed;
        public bool Finished;
        public RoundPlan Plan = new RoundPlan();
        public StageReady Initial = new StageReady();
        public string[] Observers = Array.Empty<string>();
        public string[] Departed = Array.Empty<string>();
    }
}
