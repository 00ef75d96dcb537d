/*
 * Packs JSON team checkpoints into a checked, deflate-compressed binary packet and unpacks them
 * again, validates cosmetic box and enemy group records, turns deliveries and kills into bonus
 * points, and tracks how much valuable value has been delivered. Pack writes a 40-byte header of a
 * format marker, the raw length and a SHA-256 digest of the UTF-8 bytes, then the deflated body,
 * and Unpack checks all three. DeliveryLedger keeps its state in private collections that only
 * Snapshot and Restore copy out or in. The Cosmetics and Hunts scoring methods validate their
 * input first and throw on invalid records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZALDEDEX.ScoreRace.Core
{
    public static class CheckpointPayload
    {
        /// <summary>
        /// Raw JSON is capped at 1 MiB, and the packet may exceed that by 2048 bytes to leave room
        /// for the header and deflate overhead.
        /// </summary>
        public const int MaximumRawBytes = 1024 * 1024;
        public const int MaximumPacketBytes = MaximumRawBytes + 2048;
        private const int Magic = 0x31504353;
        /// <summary>
        /// The header is the marker int, the raw length int and a 32-byte SHA-256 digest, 40 bytes
        /// in total, so a valid packet needs at least one byte past it.
        /// </summary>
        private const int HeaderBytes = 4 + 4 + 32;
        /// <summary>
        /// Strict UTF-8 with no byte-order mark: a lone surrogate in Pack or an invalid byte
        /// sequence in Unpack throws instead of being replaced.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Rejects empty JSON and JSON over the cap, measured in encoded bytes rather than
        /// characters, then writes the header and the deflated body into one stream.
        /// </summary>
        public static byte[] Pack(string json)
        {
            var raw = Utf8.GetBytes(json);
            if (raw.Length == 0 || raw.Length > MaximumRawBytes)
                throw new InvalidDataException("Team checkpoint size is outside the supported range.");
            using (var output = new MemoryStream())
            {
                // The writer and the deflate stream both leave the memory stream open, so the
                // header and body land in one buffer in order; disposing the writer first flushes
                // the header before compression starts.
                using (var writer = new BinaryWriter(output, Utf8, true))
                {
                    writer.Write(Magic);
                    writer.Write(raw.Length);
                    using (var hash = SHA256.Create())
                        writer.Write(hash.ComputeHash(raw));
                }
                // Disposing the deflate stream flushes its final block, so the size check and
                // ToArray below see the complete packet.
                using (var deflate = new DeflateStream(output, CompressionLevel.Fastest, true))
                    deflate.Write(raw, 0, raw.Length);
                if (output.Length > MaximumPacketBytes)
                    throw new InvalidDataException("Compressed team checkpoint is too large.");
                return output.ToArray();
            }
        }
        /// <summary>
        /// Reverses Pack, throwing InvalidDataException for every malformed case rather than
        /// returning partial text.
        /// </summary>
        public static string Unpack(byte[] packet)
        {
            // A packet no longer than the 40-byte header has no compressed body and is rejected
            // before any reading.
            if (packet == null || packet.Length <= HeaderBytes || packet.Length > MaximumPacketBytes)
                throw new InvalidDataException("Invalid team checkpoint packet.");
            using (var input = new MemoryStream(packet, false))
            using (var reader = new BinaryReader(input, Utf8, true))
            {
                if (reader.ReadInt32() != Magic)
                    throw new InvalidDataException("Unknown team checkpoint format.");
                var expectedLength = reader.ReadInt32();
                // The declared length is bounded here because it also sets the inflation limit in
                // the loop below.
                if (expectedLength < 1 || expectedLength > MaximumRawBytes)
                    throw new InvalidDataException("Invalid team checkpoint length.");
                var expectedHash = reader.ReadBytes(32);
                using (var deflate = new DeflateStream(input, CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    var buffer = new byte[8192];
                    int read;
                    // Inflation fails as soon as output would pass the declared length, so a small
                    // packet cannot expand beyond 1 MiB; with 500 bytes declared, any read that
                    // would bring output to 501 throws.
                    while ((read = deflate.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (output.Length + read > expectedLength)
                            throw new InvalidDataException("Team checkpoint inflation limit exceeded.");
                        output.Write(buffer, 0, read);
                    }
                    var raw = output.ToArray();
                    using (var hash = SHA256.Create())
                    {
                        // A body shorter than declared gets through the loop, so both the exact
                        // length and the digest are checked here before the bytes are decoded.
                        if (raw.Length != expectedLength || !hash.ComputeHash(raw).SequenceEqual(expectedHash))
                            throw new InvalidDataException("Incomplete or corrupt team checkpoint.");
                    }
                    return Utf8.GetString(raw);
                }
            }
        }
        /// <summary>
        /// True for the same array instance, including both null, or for two non-null arrays with
        /// equal bytes; one null and one non-null is false.
        /// </summary>
        public static bool Same(byte[] previous, byte[] current)
        {
            return ReferenceEquals(previous, current) || (previous != null && current != null && previous.SequenceEqual(current));
        }
    }
    public sealed class CosmeticBox
    {
        public string Id = "";
        public int Rarity;
        public int MaximumHealth;
        public int InitialHealth;
    }
    /// <summary>
    /// A delivered box with its health at delivery time; Valid applies the same range and
    /// uniqueness rules to it that ValidBoxes applies to boxes.
    /// </summary>
    public sealed class CosmeticDelivery
    {
        public string Id = "";
        public int Rarity;
        public int Health;
        public int MaximumHealth;
    }
    public static class Cosmetics
    {
        public const int MaximumBoxes = 1024;
        /// <summary>
        /// Each unit of rarity weight is worth 50 bonus points, scaled in Bonus by the fraction of
        /// health remaining.
        /// </summary>
        public const int PointsPerWeight = 50;
        /// <summary>
        /// Rarity 0, 1, 2 or 3 maps to weight 1, 2, 4 or 8; any other rarity throws.
        /// </summary>
        public static int RarityWeight(int rarity)
        {
            if (rarity < 0 || rarity > 3) throw new ArgumentOutOfRangeException("rarity");
            return 1 << rarity;
        }
        /// <summary>
        /// Requires a non-null array of at most 1024 boxes, each with a 64-character hex id, rarity
        /// 0 to 3, positive maximum health and initial health within 0..maximum, and no id repeated
        /// under ordinal comparison; an empty array is valid.
        /// </summary>
        public static bool ValidBoxes(CosmeticBox[] boxes)
        {
            if (boxes == null || boxes.Length > MaximumBoxes) return false;
            if (!boxes.All(b => b != null && ValidId(b.Id) && b.Rarity >= 0 && b.Rarity <= 3 && b.MaximumHealth > 0 && b.InitialHealth >= 0 && b.InitialHealth <= b.MaximumHealth)) return false;
            return boxes.Select(b => b.Id).Distinct(StringComparer.Ordinal).Count() == boxes.Length;
        }
        /// <summary>
        /// Upper- and lower-case hex both pass, so ids that differ only in case count as distinct
        /// in the duplicate checks.
        /// </summary>
        private static bool ValidId(string id) { return id != null && id.Length == 64 && id.All(Uri.IsHexDigit); }
        public static int ReferenceWeight(CosmeticBox[] boxes)
        {
            if (!ValidBoxes(boxes)) throw new ArgumentException("Invalid initial cosmetic boxes.");
            return boxes.Sum(b => RarityWeight(b.Rarity));
        }
        public static int DeliveredWeight(CosmeticDelivery[] deliveries)
        {
            if (!Valid(deliveries)) throw new ArgumentException("Invalid cosmetic deliveries.");
            return deliveries.Sum(d => RarityWeight(d.Rarity));
        }
        /// <summary>
        /// Each delivery adds its weight times health over maximum health; rarity 2 at 30 of 60
        /// health adds 4 * 0.5 = 2.
        /// </summary>
        public static double HealthWeight(CosmeticDelivery[] deliveries)
        {
            if (!Valid(deliveries)) throw new ArgumentException("Invalid cosmetic deliveries.");
            return deliveries.Sum(d => RarityWeight(d.Rarity) * ((double)d.Health / d.MaximumHealth));
        }
        /// <summary>
        /// For that single delivery the bonus is 50 * 2 = 100; invalid deliveries throw through
        /// HealthWeight.
        /// </summary>
        public static double Bonus(CosmeticDelivery[] deliveries)
        {
            return PointsPerWeight * HealthWeight(deliveries);
        }
        /// <summary>
        /// Both arrays must be valid and equal in length, and each box in a needs an identical box
        /// in b; because ids are unique within a valid array, this means the same set of boxes in
        /// any order.
        /// </summary>
        public static bool Same(CosmeticBox[] a, CosmeticBox[] b)
        {
            return ValidBoxes(a) && ValidBoxes(b) && a.Length == b.Length
                && a.All(x => b.Any(y => x.Id == y.Id && x.Rarity == y.Rarity && x.MaximumHealth == y.MaximumHealth && x.InitialHealth == y.InitialHealth));
        }
        public static bool Valid(CosmeticDelivery[] deliveries)
        {
            if (deliveries == null || deliveries.Length > MaximumBoxes) return false;
            if (!deliveries.All(d => d != null && ValidId(d.Id) && d.Rarity >= 0 && d.Rarity <= 3 && d.MaximumHealth > 0 && d.Health >= 0 && d.Health <= d.MaximumHealth)) return false;
            return deliveries.Select(d => d.Id).Distinct(StringComparer.Ordinal).Count() == deliveries.Length;
        }
        /// <summary>
        /// Each delivery must name a box with the same id, rarity and maximum health, with no more
        /// deliveries than boxes; health is not compared, so a damaged box still matches.
        /// </summary>
        public static bool Matches(CosmeticDelivery[] deliveries, CosmeticBox[] boxes)
        {
            return ValidBoxes(boxes) && Valid(deliveries) && deliveries.Length <= boxes.Length
                && deliveries.All(d => boxes.Any(b => b.Id == d.Id && b.Rarity == d.Rarity && b.MaximumHealth == d.MaximumHealth));
        }
    }
    /// <summary>
    /// Plain copy of the ledger's state passed between Snapshot and Restore, with the sets stored
    /// as arrays.
    /// </summary>
    public sealed class DeliverySnapshot
    {
        public long Delivered;
        public Dictionary<int, long> Original = new Dictionary<int, long>();
        public int[] Consumed = Array.Empty<int>(), Excluded = Array.Empty<int>();
        public Dictionary<int, double> Boxes = new Dictionary<int, double>();
        public Dictionary<int, double> Extracting = new Dictionary<int, double>();
    }
    /// <summary>
    /// Counts delivered value in whole units from registered sources, each taken at most once and
    /// capped at its registered maximum, either directly through Extract or through boxes that hold
    /// stored value until they are extracted or destroyed.
    /// </summary>
    public sealed class DeliveryLedger
    {
        private readonly Dictionary<int, long> original = new Dictionary<int, long>();
        private readonly HashSet<int> consumed = new HashSet<int>();
        private readonly HashSet<int> excluded = new HashSet<int>();
        private readonly Dictionary<int, double> boxes = new Dictionary<int, double>();
        private readonly Dictionary<int, double> extracting = new Dictionary<int, double>();
        /// <summary>
        /// A source stays known after Exclude, so it can never be registered again.
        /// </summary>
        public bool Known(int source) { return original.ContainsKey(source) || excluded.Contains(source); }
        /// <summary>
        /// Exclusion removes the source's ceiling, so later Extract or Store calls for it add
        /// nothing.
        /// </summary>
        public void Exclude(int source) { excluded.Add(source); original.Remove(source); }
        public long Delivered { get; private set; }
        public void Register(int source, long maximum)
        {
            // A negative maximum or a repeat registration, including one for an excluded source,
            // throws.
            if (maximum < 0 || Known(source)) throw new ArgumentException("Invalid valuable source.");
            original.Add(source, maximum);
        }
        /// <summary>
        /// Returns 0 for an unregistered or excluded source and for any source already taken;
        /// otherwise it marks the source consumed and clamps the value to 0..maximum, so maximum
        /// 300 and value 450 give 300. The consumed set is only touched after the lookup succeeds,
        /// so a failed lookup does not use up the source.
        /// </summary>
        private long Take(int source, long value)
        {
            long ceiling; if (!original.TryGetValue(source, out ceiling) || !consumed.Add(source)) return 0;
            return Math.Min(ceiling, Math.Max(0, value));
        }
        public void Extract(int source, long value) { Delivered += Take(source, value); }
        /// <summary>
        /// Adds to the box's running value, starting from 0 for a new box; the source is consumed
        /// even when the clamped amount is 0.
        /// </summary>
        public void Store(int box, int source, long value) { double current; boxes.TryGetValue(box, out current); boxes[box] = current + Take(source, value); }
        /// <summary>
        /// Scales the stored value by after over before, so a box holding 200 whose item drops from
        /// 100 to 60 keeps 120; increases, a non-positive before and unknown boxes are ignored, and
        /// a negative after empties the box.
        /// </summary>
        public void ValueReduced(int box, double before, double after)
        {
            double current; if (before > 0 && after < before && boxes.TryGetValue(box, out current))
                boxes[box] = current * Math.Max(0, after) / before;
        }
        /// <summary>
        /// Moves the box's value into the extracting set and zeroes the box; a repeat call while
        /// extracting does nothing, so the held ceiling is not overwritten with 0.
        /// </summary>
        public void BeginBoxExtraction(int box)
        {
            if (extracting.ContainsKey(box)) return;
            double current; boxes.TryGetValue(box, out current);
            extracting[box] = current; boxes[box] = 0;
        }
        /// <summary>
        /// Gives the box back the smaller of the held value and the reported value, so cancelling
        /// can lower its value but never raise it; does nothing when the box is not extracting.
        /// </summary>
        public void CancelBoxExtraction(int box, double actualValue)
        {
            double ceiling; if (!extracting.TryGetValue(box, out ceiling)) return;
            boxes[box] = Math.Min(ceiling, Math.Max(0, actualValue)); extracting.Remove(box);
        }
        /// <summary>
        /// Adds the reported value, capped at the held value and rounded down, so held 120.7 and
        /// actual 150 add 120; the box keeps an entry of zero.
        /// </summary>
        public void ExtractBox(int box, double actualValue)
        {
            double ceiling; if (!extracting.TryGetValue(box, out ceiling)) return;
            Delivered += (long)Math.Floor(Math.Min(ceiling, Math.Max(0, actualValue)));
            extracting.Remove(box); boxes[box] = 0;
        }
        /// <summary>
        /// Drops the box and any pending extraction without adding anything to Delivered.
        /// </summary>
        public void DestroyBox(int box) { extracting.Remove(box); boxes.Remove(box); }
        /// <summary>
        /// Copies every collection, so later ledger changes do not alter the returned snapshot.
        /// </summary>
        public DeliverySnapshot Snapshot()
        {
            return new DeliverySnapshot { Delivered = Delivered, Original = new Dictionary<int, long>(original), Consumed = consumed.ToArray(), Excluded = excluded.ToArray(), Boxes = new Dictionary<int, double>(boxes), Extracting = new Dictionary<int, double>(extracting) };
        }
        /// <summary>
        /// Rejects negative totals or maxima, box values that are negative or fail Rules.Finite,
        /// and oversized collections before Clear runs, so a rejected snapshot leaves the current
        /// state untouched.
        /// </summary>
        public void Restore(DeliverySnapshot s)
        {
            if (s.Delivered < 0 || s.Original.Count > 32768 || s.Boxes.Count > 4096 || s.Extracting.Count > 4096 || s.Consumed.Length > 32768 || s.Excluded.Length > 32768 || s.Original.Values.Any(x => x < 0) || s.Boxes.Values.Concat(s.Extracting.Values).Any(x => !Rules.Finite(x) || x < 0)) throw new ArgumentException("Invalid delivery checkpoint.");
            Clear();
            Delivered = s.Delivered;
            foreach (var entry in s.Original) original[entry.Key] = entry.Value;
            foreach (var source in s.Consumed) consumed.Add(source);
            foreach (var source in s.Excluded) excluded.Add(source);
            foreach (var entry in s.Boxes) boxes[entry.Key] = entry.Value;
            foreach (var entry in s.Extracting) extracting[entry.Key] = entry.Value;
        }
        public void Clear() { original.Clear(); consumed.Clear(); excluded.Clear(); boxes.Clear(); extracting.Clear(); Delivered = 0; }
    }
    /// <summary>
    /// A group of enemies scored as one unit at tier 1 to 3; its members are 64-character hex ids.
    /// </summary>
    public sealed class EnemyGroup
    {
        public string Id = "";
        public int Tier;
        public string[] Members = Array.Empty<string>();
    }
    public static class Hunts
    {
        public const int MaximumGroups = 256;
        public const int MaximumMembers = 1024;
        /// <summary>
        /// A single enemy id may appear in the kill list at most three times.
        /// </summary>
        public const int MaximumDefeats = 3;
        private static bool Id(string id) { return id != null && id.Length == 64 && id.All(Uri.IsHexDigit); }
        /// <summary>
        /// Tiers 1, 2 and 3 are worth 25, 50 and 100 points; any other tier throws.
        /// </summary>
        public static int Points(int tier)
        {
            switch (tier) { case 1: return 25; case 2: return 50; case 3: return 100; default: throw new ArgumentOutOfRangeException("tier"); }
        }
        /// <summary>
        /// Requires at most 256 groups with unique ids, each non-empty, at most 1024 members across
        /// all groups, and no member id shared within or between groups.
        /// </summary>
        public static bool ValidGroups(EnemyGroup[] groups)
        {
            if (groups == null || groups.Length > MaximumGroups || !groups.All(g => g != null && Id(g.Id) && g.Tier >= 1 && g.Tier <= 3 && g.Members != null && g.Members.Length > 0 && g.Members.All(Id))) return false;
            if (groups.Select(g => g.Id).Distinct(StringComparer.Ordinal).Count() != groups.Length) return false;
            if (groups.Sum(g => g.Members.Length) > MaximumMembers) return false;
            return groups.SelectMany(g => g.Members).Distinct(StringComparer.Ordinal).Count() == groups.Sum(g => g.Members.Length);
        }
        /// <summary>
        /// Member lists are compared after ordinal sorting, so neither member order inside a group
        /// nor group order matters.
        /// </summary>
        public static bool Same(EnemyGroup[] a, EnemyGroup[] b)
        {
            return ValidGroups(a) && ValidGroups(b) && a.Length == b.Length && a.All(g => b.Any(x => x.Id == g.Id && x.Tier == g.Tier && x.Members.OrderBy(id => id, StringComparer.Ordinal).SequenceEqual(g.Members.OrderBy(id => id, StringComparer.Ordinal))));
        }
        /// <summary>
        /// Every kill must be a valid id, appear at most MaximumDefeats times and belong to some
        /// group; the length cap follows from those limits.
        /// </summary>
        public static bool ValidKills(EnemyGroup[] groups, string[] killed)
        {
            if (!ValidGroups(groups) || killed == null || killed.Length > MaximumMembers * MaximumDefeats) return false;
            if (!killed.All(Id) || !killed.GroupBy(id => id, StringComparer.Ordinal).All(g => g.Count() <= MaximumDefeats)) return false;
            return killed.All(id => groups.Any(g => g.Members.Contains(id)));
        }
        public static int Count(EnemyGroup[] groups, string[] killed, int tier)
        {
            // Called only so that a tier outside 1 to 3 throws; its result is discarded.
            Points(tier);
            if (!ValidKills(groups, killed)) throw new ArgumentException("Invalid enemy defeat record.");
            var counts = killed.GroupBy(id => id, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
            // A group counts as defeated as many times as its least-killed member, so members
            // killed 2 and 1 times give 1, and any unkilled member gives 0.
            return groups.Where(g => g.Tier == tier).Sum(g => g.Members.Min(id => counts.TryGetValue(id, out var kills) ? kills : 0));
        }
        public static int Bonus(EnemyGroup[] groups, string[] killed)
        {
            if (!ValidKills(groups, killed)) throw new ArgumentException("Invalid enemy defeat record.");
            var counts = killed.GroupBy(id => id, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
            // Sums tier points times defeats per group; a tier-3 group defeated twice and a tier-1
            // group defeated once give 2 * 100 + 25 = 225.
            return groups.Sum(g => Points(g.Tier) * g.Members.Min(id => counts.TryGetValue(id, out var kills) ? kills : 0));
        }
    }
}
