/*
 * Scores and organises races. Rules turns level, delivery, time, damage and bonus figures into a
 * Score, and Result.Recalculate feeds its own fields through Rules.Calculate before Compare ranks
 * results. RoundPlan describes one round and checks it in Validate, using Supplies to test the
 * item list against the level's loadout and Teams to test the team split. Teams also builds team
 * splits, picks team slots, sizes the underdog bonus and decides who may watch whom.
 * SpectatorTargets steps a viewer through a sorted list of ids, and TeamLives tracks one team's
 * shared revive budget through Die, Reserve and Confirm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZALDEDEX.ScoreRace.Core {
    public static class Rules {
        public const string Version = "4.1.0";
        public const int Protocol = 13;
        public const int MaximumPlayers = 150;
        public const int MaximumCompetitors = 144;
        public const string ScoringVersion = "score-5-balanced-delivery-boxes-extraction-time";
        public const string LoadoutVersion = "loadout-6-unique-weapons";
        public const double DeliveryReferencePoints = 5000;
        public const double ExcessDeliveryPoints = 2000;
        public const double MaximumSafetyPoints = 2000;
        public const double MaximumTimePoints = 3000;
        public const double TimePenaltyPerSecond = 2;
        public const double MatchTimeAfterFirstClear = 1500;
        /// <summary>
        /// Levels fall into six sets: 1-3, 4-6, 7-9, 10-12, 13-16 and 17-20. For example, level 11
        /// is set 3 ("D"), which gives 2 carts, 3 heals, 2 melee, 2 control and 1 ranged before
        /// Upgrades.Apply receives the loadout and that level's counts.
        /// </summary>
        public static Loadout ForLevel(int level) {
            // TimeReference, Calculate and RoundPlan.Validate call this method to reuse this range
            // check.
            if (level < 1 || level > 20) throw new ArgumentOutOfRangeException("level");
            int set = level <= 3 ? 0 : level <= 6 ? 1 : level <= 9 ? 2 : level <= 12 ? 3 : level <= 16 ? 4 : 5;
            var counts = Upgrades.ForLevel(level);
            var loadout = new Loadout();
            loadout.Level = level; loadout.Set = ((char)('A' + set)).ToString(); loadout.Carts = set >= 3 ? 2 : 1;
            loadout.Heals = new[] { 1, 2, 2, 3, 3, 4 }[set]; loadout.Melee = set >= 3 ? 2 : 1;
            loadout.Control = new[] { 1, 0, 1, 2, 2, 3 }[set]; loadout.Ranged = set >= 4 ? 2 : set >= 2 ? 1 : 0;
            Upgrades.Apply(loadout, counts);
            return loadout;
        }
        /// <summary>
        /// Draws a uniform integer in [minimum, maximumExclusive) from a cryptographic generator.
        /// The span must fit in a uint, or the checked cast throws.
        /// </summary>
        public static int RandomInt(int minimum, int maximumExclusive) {
            if (minimum >= maximumExclusive) throw new ArgumentException("Invalid range.");
            uint range = checked((uint)(maximumExclusive - minimum));
            // Uses the largest multiple of range at or below 2^32, so every residue is equally
            // likely. For range 3 the limit is 4294967295, so only that one raw value is redrawn.
            ulong rejectionLimit = ((1UL << 32) / range) * range;
            using (var generator = RandomNumberGenerator.Create()) {
                var bytes = new byte[4]; uint value;
                do {
                    generator.GetBytes(bytes);
                    value = BitConverter.ToUInt32(bytes, 0);
                } while (value >= rejectionLimit);
                return minimum + (int)(value % range);
            }
        }
        /// <summary>
        /// Gives the full clock in seconds. Level 5 with 2 extraction points gives 600 + 240 + 180
        /// = 1020.
        /// </summary>
        public static double TimeReference(int level, int extractionPoints = 1) {
            // The returned loadout is discarded; the call only rejects levels outside 1-20.
            ForLevel(level);
            if (extractionPoints < 1) throw new ArgumentOutOfRangeException(nameof(extractionPoints));
            return 600 + 60 * (level - 1) + 180 * (extractionPoints - 1);
        }
        /// <summary>
        /// Race scoring loses 2 points per second behind the fastest clear. At 100 s behind the
        /// result is 2800, and at 1500 s or more behind it is 0.
        /// </summary>
        public static double RaceTimePoints(double seconds, double fastest) {
            if (!Finite(seconds) || seconds < 0 || !Finite(fastest) || fastest < 0) throw new ArgumentException("Invalid finish time.");
            return Math.Max(0, MaximumTimePoints - TimePenaltyPerSecond * Math.Max(0, seconds - fastest));
        }
        public static double Clamp(double value) { return Math.Max(0, Math.Min(1, value)); }
        /// <summary>
        /// Adds money, time, safety, cosmetic and hunt parts into a rounded Total. When timePoints
        /// is given, it replaces the level-clock formula, so callers can supply race or timeout
        /// values.
        /// </summary>
        public static Score Calculate(int level, double seconds, long delivered, long referenceValue,
            long damage, int maximumHealth, double cosmeticWeight = 0, int cosmeticReferenceWeight = 0,
            double? timePoints = null, int huntBonus = 0, int extractionPoints = 1) {
            ForLevel(level);
            // Any out-of-range or non-finite input throws instead of producing a partial score.
            // The cosmetic weight may not exceed its reference weight, and the reference weight
            // may not exceed 8192.
            if (extractionPoints < 1 || huntBonus < 0 || huntBonus > 76800 || !Finite(seconds) ||
                seconds < 0 || delivered < 0 || referenceValue <= 0 || damage < 0 || maximumHealth <= 0 ||
                (timePoints.HasValue && (!Finite(timePoints.Value) || timePoints.Value < 0 || timePoints.Value > MaximumTimePoints)) ||
                (!Finite(cosmeticWeight) || cosmeticWeight < 0 || cosmeticReferenceWeight < cosmeticWeight || cosmeticReferenceWeight > 8192))
                throw new ArgumentException("Invalid score measurements.");
            double delivery = (double)delivered / referenceValue;
            // Delivery up to the reference earns up to 5000, and each reference's worth beyond
            // that earns 2000. For example, 15000 delivered against 10000 gives 5000 + 1000 =
            // 6000.
            double money = DeliveryReferencePoints * Math.Min(1, delivery) + ExcessDeliveryPoints * Math.Max(0, delivery - 1);
            // Level 1 finished in 300 s against a 600 s reference gives 3000 × 0.5 = 1500.
            // Finishing at or past the reference gives 0.
            double time = timePoints ?? MaximumTimePoints * Clamp(1 - seconds / TimeReference(level, extractionPoints));
            // Safety only reaches 0 when damage reaches twice maximum health. For example, 100
            // damage with 100 health keeps half, which is 1000.
            double safety = MaximumSafetyPoints * Clamp(1 - (double)damage / (2L * maximumHealth));
            double cosmetics = Cosmetics.PointsPerWeight * cosmeticWeight;
            return new Score { Money = money, Time = time, Safety = safety, Cosmetics = cosmetics, Hunts = huntBonus,
                Total = Math.Round(money + time + safety + cosmetics + huntBonus, MidpointRounding.AwayFromZero) };
        }
        public static bool Finite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }
    }
    /// <summary>
    /// Total holds the rounded sum from Calculate, plus Underdog once Result.Recalculate adds it.
    /// </summary>
    public sealed class Score { public double Money, Time, Safety, Cosmetics, Total; public int Hunts, Underdog; }
    public sealed class Result {
        public string RoundId = "", PlayerId = "", PlayerName = "", Key = "", State = "", Reason = "";
        public int ExtractionPoints = 1, TeamSize = 1, Level, MaximumHealth, CosmeticReferenceWeight, TeamNumber, UnderdogBonus;
        public double Seconds; public long Delivered, ReferenceValue, Damage;
        public bool Died, Multiplayer, SingleTeamTime; public double? FastestClearSeconds;
        public CosmeticDelivery[] CosmeticDeliveries = Array.Empty<CosmeticDelivery>();
        public EnemyGroup[] EnemyGroups = Array.Empty<EnemyGroup>(); public string[] DefeatedEnemies = Array.Empty<string>();
        public Score Points = new Score();
        public bool Completed { get { return State == "complete" && !Died; } }
        /// <summary>
        /// A timeout still earns points, but a death never does, whatever State says.
        /// </summary>
        public bool Scored { get { return (Completed || State == "timeout") && !Died; } }
        /// <summary>
        /// Points are rebuilt from scratch on every call, so any earlier Score is replaced. A
        /// result that is not scored gets an all-zero Score.
        /// </summary>
        public void Recalculate() {
            if (Died) State = "death"; if (Scored) Points = Rules.Calculate(Level, Seconds, Delivered, ReferenceValue, Damage, MaximumHealth,
                Cosmetics.HealthWeight(CosmeticDeliveries), CosmeticReferenceWeight,
                State == "timeout" ? 0 : Multiplayer && !SingleTeamTime ? Rules.RaceTimePoints(Seconds, FastestClearSeconds ?? Seconds) : (double?)null,
                Hunts.Bonus(EnemyGroups, DefeatedEnemies), ExtractionPoints); else Points = new Score();
            // The underdog bonus is added after Calculate's rounding, so it lands on Total
            // unchanged.
            if (Scored) { Points.Underdog = UnderdogBonus; Points.Total += UnderdogBonus; }
        }
        /// <summary>
        /// Gives the ranking order for sorting: scored results come first, then higher Total. Ties
        /// are broken by lower Seconds, then higher Delivered, then lower Damage.
        /// </summary>
        public static int Compare(Result a, Result b) {
            int c = b.Scored.CompareTo(a.Scored); if (c != 0) return c;
            // Results that are not scored all compare equal, so their relative order is left to
            // the sort.
            if (!a.Scored) return 0;
            c = b.Points.Total.CompareTo(a.Points.Total); if (c != 0) return c;
            c = a.Seconds.CompareTo(b.Seconds); if (c != 0) return c;
            c = b.Delivered.CompareTo(a.Delivered); if (c != 0) return c;
            return a.Damage.CompareTo(b.Damage);
        }
    }
    public sealed class RoundPlan {
        public string Id = "", Environment = "", LevelName = "", SettingsJson = "", SettingsHash = "";
        public Loadout Loadout = new Loadout(); public string[] Items = Array.Empty<string>();
        public TeamDefinition[] Teams = Array.Empty<TeamDefinition>();
        public string[] Players = Array.Empty<string>();
        public string[] Spectators = Array.Empty<string>();
        public int SharedRevives, UnderdogPerMember, Seed, Level, Attempt;
        public bool Multiplayer;
        /// <summary>
        /// HasTeams needs multiplayer and at least one team. With exactly one team, the level clock
        /// replaces race timing.
        /// </summary>
        public bool HasTeams { get { return Multiplayer && Teams.Length != 0; } }
        public bool SingleTeamTime { get { return HasTeams && Teams.Length == 1; } }
        public bool UsesRaceClock { get { return Multiplayer && !SingleTeamTime; } }
        /// <summary>
        /// Returns null for a player in no team. Teammates then treats that player as a team of
        /// one.
        /// </summary>
        public TeamDefinition Team(string player) { return Teams.FirstOrDefault(t => t.Members.Contains(player)); }
        public string[] Teammates(string player) { var team = Team(player); return team == null ? new[] { player } : team.Members; }
        /// <summary>
        /// Hashes the rules and settings that make scores comparable. Teams enter only as sorted
        /// member counts, so sizes 3 and 2 become "teams:2/3", and one team of 4 becomes
        /// "solo-clock:teams:4"; which players are on a team does not change the key.
        /// </summary>
        public string RecordKey {
            get {
                return Hash.Fields(new[] {
                    Environment, SettingsHash, Rules.ScoringVersion, Rules.LoadoutVersion, LevelName,
                    Level.ToString(), Seed.ToString(), HasTeams
                        ? (SingleTeamTime ? "solo-clock:" : "") + "teams:" + string.Join("/", Teams.Select(t => t.Members.Length).OrderBy(n => n))
                        : Multiplayer ? "multiplayer" : "solo"
                });
            }
        }
        /// <summary>
        /// Keeps the order of Players and drops anyone also listed as a spectator.
        /// </summary>
        public string[] Competitors { get { return Players.Where(id => !IsSpectator(id)).ToArray(); } }
        public bool IsSpectator(string id) { return Spectators.Contains(id); }
        /// <summary>
        /// Checks the plan as RaceOptions.Create and the host's team setup build it: an "N" id,
        /// distinct numeric players holding host and self (one alone when solo), a level 1-20
        /// loadout whose counts fit the settings' ranges (upgrades 0-50 plus variation 3), the
        /// items those counts draw plus the fixed drones, and teams covering the competitors.
        /// </summary>
        public bool Validate(string host, string self) {
            // The id must be exactly the lowercase 32-digit form that Guid formats, and
            // Environment must be 64 hex characters. SettingsHash must match a fresh hash of
            // SettingsJson.
            if (Id == null || !Guid.TryParseExact(Id, "N", out Guid id) || id.ToString("N") != Id || Environment == null ||
                Environment.Length != 64 || !Environment.All(Uri.IsHexDigit) || string.IsNullOrEmpty(LevelName) || LevelName.Length > 256 ||
                SettingsJson == null || SettingsHash != Hash.Text(SettingsJson) || Level < 1 || Level > 20 || Seed < 1 || Attempt < 0 ||
                SharedRevives < 0 || SharedRevives > 99 || UnderdogPerMember < 0 || UnderdogPerMember > 2000) return false;
            // Players are compared as strings but must each parse as ulong. A solo plan has
            // exactly one player.
            if (Players == null || Players.Length < 1 || Players.Length > Rules.MaximumPlayers || (!Multiplayer && Players.Length != 1) ||
                Players.Any(p => !ulong.TryParse(p, out _)) || Players.Distinct(StringComparer.Ordinal).Count() != Players.Length ||
                !Players.Contains(host) || !Players.Contains(self)) return false;
            // Spectators must be players, and at least one competitor must remain, up to 144.
            if (Spectators == null || (!Multiplayer && Spectators.Length != 0) || Spectators.Distinct(StringComparer.Ordinal).Count() != Spectators.Length ||
                !Spectators.All(Players.Contains) || Competitors.Length < 1 || Competitors.Length > Rules.MaximumCompetitors) return false;
            // The namespace is written out because the Teams field hides the Teams class here. The
            // team check runs against competitors only, so spectators are in no team.
            if (Teams == null || (HasTeams && !ZALDEDEX.ScoreRace.Core.Teams.Valid(Teams, Competitors))) return false;
            var loadout = Loadout; int[] kit = loadout == null ? null : new[] { loadout.Carts, loadout.Heals, loadout.Melee, loadout.Control, loadout.Ranged };
            // The set letter is recomputed from Level so the loadout cannot claim a different
            // tier. Each of the five kit counts is limited to 0-10, and together they are limited
            // to 24.
            if (kit == null || loadout.Level != Level || loadout.Set != Rules.ForLevel(Level).Set || Upgrades.Values(loadout).Any(v => v < 0 || v > 53) ||
                kit.Any(v => v < 0 || v > 10) || kit.Sum() > Supplies.MaximumConfiguredItems) return false;
            // The list holds one item per kit count, in carts, heals, melee, control, ranged
            // order, followed by the three fixed drones.
            return Items != null && Items.Length == kit.Sum() + Supplies.FixedDrones.Count && Items.All(x => !string.IsNullOrEmpty(x) && x.Length <= 256) &&
                Supplies.ValidWeaponItems(Items, loadout) && Supplies.ValidFixedItems(Items);
        }
    }
    public static class SpectatorTargets {
        /// <summary>
        /// Picks the next or previous target in ordinal id order, wrapping at both ends.
        /// </summary>
        public static string Select(string[] available, string current, int direction, string viewer, string round) {
            string[] ordered = available.Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).ToArray();
            if (ordered.Length == 0) return "";
            int index = Array.IndexOf(ordered, current);
            // A viewer whose current target has gone starts from a spot derived from the round and
            // viewer. That spot stays the same for the same pair, and direction is still applied
            // to it.
            if (index < 0) index = Hash.Seed(round + "/spectator/" + viewer) % ordered.Length;
            // The inner modulo keeps large steps in range, and adding the length keeps negative
            // ones positive. With 4 ids at index 0, direction -1 gives 3 and direction 5 gives 1.
            return ordered[(index + direction % ordered.Length + ordered.Length) % ordered.Length];
        }
    }
    public static class Supplies {
        public static IReadOnlyList<string> FixedDrones { get; } = Array.AsReadOnly(new[] {
            "Item Drone Feather", "Item Drone Indestructible", "Item Drone Zero Gravity"
        });
        public const int StationChargePercent = 30;
        public const int StationCrystals = 3;
        public const int MaximumConfiguredItems = 24;
        /// <summary>
        /// This is 24 + 3 = 27.
        /// </summary>
        public static int MaximumItems { get { return MaximumConfiguredItems + FixedDrones.Count; } }
        public const string PowerCrystal = "Item Power Crystal", ChargeDrone = "Item Drone Battery";
        /// <summary>
        /// Every "Item Drone " name is reserved, including ChargeDrone and the three fixed drones.
        /// </summary>
        public static bool IsReservedItem(string id) { return id == PowerCrystal || id.StartsWith("Item Drone ", StringComparison.Ordinal); }
        public static bool IsWeapon(string id) {
            return id.StartsWith("Item Melee ", StringComparison.Ordinal) ||
                id.StartsWith("Item Gun ", StringComparison.Ordinal) ||
                id == "Item Cart Cannon" || id == "Item Cart Laser";
        }
        public static bool ValidWeaponItems(string[] items, Loadout loadout) {
            // Takes the items sitting in the melee and ranged positions of the kit layout, plus
            // any item elsewhere that IsWeapon recognises. With carts 1, heals 2, melee 1 and
            // control 1, these are items[3] and items[5].
            var weapons = items.Skip(loadout.Carts + loadout.Heals).Take(loadout.Melee)
                .Concat(items.Skip(loadout.Carts + loadout.Heals + loadout.Melee + loadout.Control).Take(loadout.Ranged))
                .Concat(items.Where(IsWeapon)).Distinct(StringComparer.Ordinal);
            // Each such weapon must appear exactly once in the whole list, so no weapon is
            // repeated anywhere.
            return weapons.All(id => items.Count(x => x == id) == 1);
        }
        public static bool ValidFixedItems(string[] items) {
            // Each fixed drone must appear exactly once. Any other reserved item, such as the
            // power crystal or the battery drone, fails the check.
            return FixedDrones.All(id => items.Count(x => x == id) == 1) &&
                !items.Any(id => IsReservedItem(id) && !FixedDrones.Contains(id));
        }
    }
    public sealed class TeamDefinition { public int Number; public string[] Members = Array.Empty<string>(); }
    public static class Teams {
        public const int MaximumSize = 6;
        public const int MaximumTeams = 24;
        /// <summary>
        /// Returns the lowest team number 1-24 not in use. First throws when all 24 are taken.
        /// </summary>
        public static int FirstEmpty(IEnumerable<int> occupied) {
            HashSet<int> used = new HashSet<int>(occupied);
            return Enumerable.Range(1, MaximumTeams).First(n => !used.Contains(n));
        }
        /// <summary>
        /// Picks a team that is not full, preferring the fewest members, then the lowest number.
        /// Occupied {1,1,2} gives 3. Numbers outside 1-24 are ignored, and First throws if every
        /// team holds six.
        /// </summary>
        public static int InitialSlot(IEnumerable<int> occupied) {
            Dictionary<int, int> counts = occupied.Where(n => n >= 1 && n <= MaximumTeams)
                .GroupBy(n => n).ToDictionary(g => g.Key, g => g.Count());
            return Enumerable.Range(1, MaximumTeams).Where(n => !counts.ContainsKey(n) || counts[n] < MaximumSize)
                .OrderBy(n => counts.TryGetValue(n, out int size) ? size : 0).ThenBy(n => n).First();
        }
        public static bool Valid(TeamDefinition[] teams, string[] players) {
            if (teams == null || teams.Length < 1 || teams.Length > MaximumTeams) return false;
            if (teams.Any(t => t == null || t.Number < 1 || t.Number > MaximumTeams || t.Members == null ||
                t.Members.Length < 1 || t.Members.Length > MaximumSize)) return false;
            if (teams.Select(t => t.Number).Distinct().Count() != teams.Length) return false;
            // Comparing sorted lists means every player appears in exactly one team, with none
            // missing and none doubled.
            return teams.SelectMany(t => t.Members).OrderBy(x => x, StringComparer.Ordinal)
                .SequenceEqual(players.OrderBy(x => x, StringComparer.Ordinal));
        }
        /// <summary>
        /// Splits players into numbered teams. Valid chosen teams are filled first, and the rest
        /// are shuffled with the seed and spread evenly.
        /// </summary>
        public static TeamDefinition[] Assign(string[] players, int count, int seed, IDictionary<string, int> choices = null) {
            if (players.Length < 1 || players.Length > Rules.MaximumCompetitors ||
                players.Distinct().Count() != players.Length || count < 0 || count > MaximumTeams) throw new ArgumentException("Invalid team roster.");
            // A count of 0 means one team per player, up to 24. The count never exceeds the player
            // count.
            count = count == 0 ? Math.Min(MaximumTeams, players.Length) : Math.Min(count, players.Length);
            var buckets = Enumerable.Range(1, count).ToDictionary(n => n, _ => new List<string>());
            foreach (var id in players.OrderBy(x => x, StringComparer.Ordinal)) {
                // A choice may name a team beyond count, which adds that bucket. Choices outside
                // 1-24 are ignored.
                if (choices != null && choices.TryGetValue(id, out int chosen) && chosen >= 1 && chosen <= MaximumTeams) {
                    if (!buckets.ContainsKey(chosen)) buckets[chosen] = new List<string>();
                    if (buckets[chosen].Count >= MaximumSize) throw new ArgumentException("That team is full.");
                    buckets[chosen].Add(id);
                }
            }
            // After choices, the buckets must have room for everyone. For example, 13 players in 2
            // teams throws.
            if (buckets.Count * MaximumSize < players.Length) throw new ArgumentException(
                "More teams are required (maximum six players per team).");
            Random random = new Random(seed);
            string[] rest = players.Where(id => !buckets.Values.Any(b => b.Contains(id)))
                .OrderBy(x => x, StringComparer.Ordinal).ToArray();
            // This is a Fisher-Yates shuffle over the ordinal-sorted remainder, so the same seed
            // and roster give the same order.
            for (int i = rest.Length - 1; i > 0; i--) {
                int j = random.Next(i + 1); string t = rest[i]; rest[i] = rest[j]; rest[j] = t;
            }
            // Each player joins the smallest team that is not full, with the lowest number winning
            // ties. Seven unplaced players across two empty teams end up 4 and 3.
            foreach (string id in rest) {
                KeyValuePair<int, List<string>> target = buckets.Where(b => b.Value.Count < MaximumSize)
                    .OrderBy(b => b.Value.Count).ThenBy(b => b.Key).First();
                target.Value.Add(id);
            }
            // Buckets that stayed empty are dropped, so team numbers can have gaps.
            return buckets.Where(b => b.Value.Count > 0).OrderBy(b => b.Key)
                .Select(b => new TeamDefinition { Number = b.Key, Members = b.Value.OrderBy(x => x, StringComparer.Ordinal).ToArray() }).ToArray();
        }
        /// <summary>
        /// Grants perMissing for each member the team is short of the largest team. Sizes 4, 3 and
        /// 2 with 500 per member give the 2-player team 1000. First throws if the team number is
        /// absent.
        /// </summary>
        public static int Bonus(TeamDefinition[] teams, int team, int perMissing) {
            TeamDefinition ownTeam = teams.First(x => x.Number == team);
            return Math.Max(0, teams.Max(x => x.Members.Length) - ownTeam.Members.Length) * perMissing;
        }
        public static bool CanWatch(int viewerTeam, bool viewerDead, bool viewerWiped, int targetTeam, bool targetAlive) {
            // Only a dead viewer may watch, and only a living target. Team 0 or a wiped team may
            // watch anyone; otherwise the target must be a teammate.
            return viewerDead && targetAlive && (viewerTeam == 0 || viewerWiped || viewerTeam == targetTeam);
        }
        public static bool CanTalk(int aTeam, bool aDead, bool aWiped, int bTeam, bool bDead, bool bWiped) {
            // Both sides are passed the global dead-voice channel.
            return VoiceAudience.CanTalk(aTeam, aDead, aWiped, DeadVoiceChannel.Global,
                bTeam, bDead, bWiped, DeadVoiceChannel.Global);
        }
    }
    /// <summary>
    /// A player's revive runs Die, then Reserve, then Confirm. Pending and Revived store the death
    /// count at reservation, which ties a revive to one specific death.
    /// </summary>
    public sealed class TeamLives {
        /// <summary>
        /// This is the team's unspent shared revives; Reserve spends one.
        /// </summary>
        public int Remaining;
        public Dictionary<string, int> Deaths = new Dictionary<string, int>();
        public Dictionary<string, int> Revived = new Dictionary<string, int>();
        public Dictionary<string, int> Pending = new Dictionary<string, int>();
        public HashSet<string> Dead = new HashSet<string>();
        public HashSet<string> Truck = new HashSet<string>();
        public bool Eliminated;
        /// <summary>
        /// Dying again while already dead adds no death.
        /// </summary>
        public void Die(string id) { if (!Dead.Add(id)) return; int deaths; Deaths.TryGetValue(id, out deaths); Deaths[id] = deaths + 1; }
        public bool Reserve(string id, bool truck = false) {
            if (Eliminated || Remaining <= 0 || !Dead.Contains(id) || Pending.ContainsKey(id)) return false;
            // Deaths[id] exists here because Die records a count for every dead player.
            Remaining--; Pending[id] = Deaths[id]; if (truck) Truck.Add(id); return true;
        }
        public bool Allowed(string id) {
            // A reservation holds only while the player is still dead and the death count matches
            // the one recorded when it was made.
            int reserved, current; return !Eliminated && Dead.Contains(id) && Pending.TryGetValue(id, out reserved) && Deaths.TryGetValue(id, out current) && reserved == current;
        }
        public bool Confirm(string id) {
            // The reserved life is only spent at Reserve, so Confirm costs nothing more; it
            // records the revive and clears the dead and truck marks.
            if (!Allowed(id)) return false; Revived[id] = Pending[id]; Pending.Remove(id); Truck.Remove(id); Dead.Remove(id); return true;
        }
        public bool CheckWipe(IEnumerable<string> connected) {
            if (Eliminated) return true;
            string[] present = connected.ToArray();
            // Once set, elimination is never undone. The team is out when no member is connected,
            // or when every connected member is dead with no revive pending.
            Eliminated = present.Length == 0 || present.All(id => Dead.Contains(id) && !Pending.ContainsKey(id));
            return Eliminated;
        }
        /// <summary>
        /// A state read from the room must fit the team: only members listed, a death counted for
        /// every dead or revived player, pending revives only for the dead (trucks only for those),
        /// and no more lives spent than the budget allows; each pending or confirmed revive spent one.
        /// </summary>
        public bool Valid(string[] members, int sharedRevives) {
            if (Deaths == null || Revived == null || Pending == null || Dead == null || Truck == null ||
                Remaining < 0) return false;
            if (!Deaths.Keys.Concat(Revived.Keys).Concat(Pending.Keys).Concat(Dead).Concat(Truck).All(members.Contains) ||
                Deaths.Values.Any(n => n < 1) || !Dead.All(Deaths.ContainsKey) || !Pending.Keys.All(Dead.Contains) || !Truck.All(Pending.ContainsKey)) return false;
            return Pending.All(x => x.Value >= 1 && x.Value <= Deaths[x.Key]) &&
                Revived.All(x => x.Value >= 1 && Deaths.TryGetValue(x.Key, out int deaths) && x.Value <= deaths) &&
                Pending.Count + Revived.Count <= sharedRevives - Remaining;
        }
    }
    public sealed class PingRow {
        public Dictionary<string, double> Milliseconds = new Dictionary<string, double>();
        public Dictionary<string, int> Samples = new Dictionary<string, int>();
        public double At;
    }
}
