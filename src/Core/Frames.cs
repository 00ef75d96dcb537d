/*
 * Splits a UTF-8 text body into numbered binary packets and reassembles them per sender, then
 * supports the end-of-round flow: picking and agreeing on a follow-up action, paging a ranked
 * results table, checking results reported by other players and timing how long results stay
 * shown. Split writes the exact 48-byte header plus body slice that Receiver.Accept checks.
 * ResultReports fills a shared results dictionary, while ResultNavigation, ResultBarrier and
 * ResultWait each track their own player sets for one round id.
 */
namespace ZALDEDEX.ScoreRace.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public static class Frames
{
    const int Magic = 0x53524331;
    /// <summary>
    /// MaxChunks equals the chunk count of a MaxBytes body: 1,048,576 / 6000 rounds up to 175.
    /// </summary>
    public const int ChunkBytes = 6000, MaxBytes = 1_048_576, MaxChunks = 175;
    /// <summary>
    /// As an iterator, its argument checks run only when enumeration starts, not at the call; the
    /// id must be exactly 32 hex digits of either case.
    /// </summary>
    public static IEnumerable<byte[]> Split(string body, string id)
    {
        byte[] data = Encoding.UTF8.GetBytes(body);
        if (data.Length == 0 || data.Length > MaxBytes || id.Length != 32 || !id.All(Uri.IsHexDigit))
            throw new InvalidDataException("Invalid frame payload.");
        // Ceiling division: a 13,000-byte body gives 3 chunks of 6000, 6000 and 1000 bytes.
        int count = (data.Length + ChunkBytes - 1) / ChunkBytes;
        for (int i = 0; i < count; i++)
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                // Header is 48 bytes in BinaryWriter's little-endian form: magic (4), id (32 ASCII
                // bytes), then chunk count, chunk index and total body length (4 each).
                writer.Write(Magic); writer.Write(Encoding.ASCII.GetBytes(id)); writer.Write(count); writer.Write(i); writer.Write(data.Length);
                int size = Math.Min(ChunkBytes, data.Length - i * ChunkBytes); writer.Write(data, i * ChunkBytes, size);
            }
            yield return stream.ToArray();
        }
    }

    public sealed class Receiver
    {
        sealed class Pending { public byte[][] Parts = Array.Empty<byte[]>(); public int Length, Received; public double Created; }
        readonly Dictionary<string, Pending> pending = new();
        readonly Dictionary<string, double> completed = new(StringComparer.Ordinal);
        /// <summary>
        /// Returns null for any packet that is rejected or leaves its message incomplete, and the
        /// decoded body only on the packet that completes it.
        /// </summary>
        public string? Accept(string sender, byte[] packet, double now)
        {
            // Pruning runs before any check, so even an invalid packet expires pending messages
            // whose age in the units of now exceeds 30.
            foreach (var stale in pending.Where(x => now - x.Value.Created > 30).Select(x => x.Key).ToArray()) pending.Remove(stale);
            // 49 is the header plus at least one body byte; the upper bound is one full chunk plus
            // header.
            if (packet.Length is < 49 or > ChunkBytes + 48) return null;
            using var reader = new BinaryReader(new MemoryStream(packet), Encoding.UTF8);
            if (reader.ReadInt32() != Magic) return null;
            string id = Encoding.ASCII.GetString(reader.ReadBytes(32));
            int count = reader.ReadInt32(), index = reader.ReadInt32(), length = reader.ReadInt32();
            // Header fields must agree exactly as Split derives them, and this packet's body must
            // match its index: with length 13,000, index 2 must carry exactly 1000 bytes.
            if (!id.All(Uri.IsHexDigit) || length <= 0 || length > MaxBytes || count < 1 || count > MaxChunks || count != (length + ChunkBytes - 1) / ChunkBytes ||
                index < 0 || index >= count || packet.Length - 48 != Math.Min(ChunkBytes, length - index * ChunkBytes)) return null;
            string key = sender + ":" + id;
            if (completed.ContainsKey(key)) return null;
            if (!pending.TryGetValue(key, out var message))
            {
                // A new message is refused when 300 are pending overall or this sender already has
                // 2 open.
                if (pending.Count >= 300 || pending.Keys.Count(k => k.StartsWith(sender + ":", StringComparison.Ordinal)) >= 2) return null;
                message = new Pending { Parts = new byte[count][], Length = length, Created = now };
                pending.Add(key, message);
            }
            // A chunk whose length or count disagrees with the message it joins discards
            // everything gathered for that key.
            if (message.Length != length || message.Parts.Length != count) { pending.Remove(key); return null; }
            byte[] part = reader.ReadBytes(packet.Length - 48);
            if (message.Parts[index] != null) return null;
            message.Parts[index] = part; message.Received++;
            if (message.Received != count) return null;
            pending.Remove(key);
            // At 4096 remembered keys, the one completed earliest is dropped to make room.
            if (completed.Count >= 4096) completed.Remove(completed.OrderBy(x => x.Value).First().Key);
            // Recorded before decoding, so repeated or late chunks of this id are ignored even if
            // decoding then throws.
            completed[key] = now;
            byte[] data = new byte[length]; int offset = 0;
            foreach (var chunk in message.Parts) { Buffer.BlockCopy(chunk, 0, data, offset, chunk.Length); offset += chunk.Length; }
            // throwOnInvalidBytes is true, so invalid UTF-8 throws instead of being replaced.
            return new UTF8Encoding(false, true).GetString(data);
        }
        public void Clear() { pending.Clear(); completed.Clear(); }
    }
}

public sealed class Wire { public int Protocol = Rules.Protocol; public string Kind = "", Session = "", Data = ""; }
public sealed class StageReady { public long Value; public int Health; public string Hash = ""; public int ExtractionPoints = 1; public CosmeticBox[] CosmeticBoxes = Array.Empty<CosmeticBox>(); public EnemyGroup[] EnemyGroups = Array.Empty<EnemyGroup>(); }
public sealed class StartStamp { public double HostTime; }

public sealed class ResultNavigation
{
    public ResultAction Selection { get; private set; }
    /// <summary>
    /// MainMenu is always allowed, Rematch in single player or for the host, Lobby only for a
    /// multiplayer host.
    /// </summary>
    public static bool Allowed(ResultAction action, bool multiplayer, bool host) =>
        action is ResultAction.MainMenu || (action is ResultAction.Rematch && (!multiplayer || host)) || (action is ResultAction.Lobby && multiplayer && host);
    public bool Select(ResultAction action, bool multiplayer, bool host)
    {
        if (!Allowed(action, multiplayer, host)) return false;
        Selection = action;
        return true;
    }
    /// <summary>
    /// The selection is rechecked against the current role; a multiplayer host also waits for
    /// allFinished, while clients and single player act once finished, otherwise None is returned
    /// and the selection is kept.
    /// </summary>
    public ResultAction Resolve(bool finished, bool allFinished, bool multiplayer, bool host) =>
        finished && Allowed(Selection, multiplayer, host) && (!multiplayer || !host || allFinished) ? Selection : ResultAction.None;
    public void Clear() => Selection = ResultAction.None;
}

public sealed class ResultBarrier
{
    readonly HashSet<string> expected, settled = new();
    public string Round { get; }
    public ResultAction Action { get; }
    public ResultBarrier(string round, IEnumerable<string> players, string host, ResultAction action)
    {
        // The host counts as acknowledged from the start, but only if it is among players.
        Round = round; Action = action; expected = new HashSet<string>(players); Acknowledge(host, round);
    }
    public bool Acknowledge(string player, string round)
    {
        if (round != Round || !expected.Contains(player)) return false;
        settled.Add(player); return true;
    }
    public bool Ready => expected.All(settled.Contains);
}

public sealed class ResultPages
{
    public const int Size = 5;
    Result[] sorted = Array.Empty<Result>();
    public int Page { get; private set; }
    public int Count => sorted.Length;
    /// <summary>
    /// Never below 1, so an empty table shows page 1 of 1; 12 results give 3 pages.
    /// </summary>
    public int PageCount => Math.Max(1, (Count + Size - 1) / Size);
    public int First => Page * Size;
    public Result[] Visible => sorted.Skip(First).Take(Size).ToArray();
    public string Label => "PAGE " + (Page + 1) + " / " + PageCount;
    public void Refresh(IEnumerable<Result> results)
    {
        // Keeps one entry per team (TeamNumber above 0) or solo player, the best by Result.Compare
        // with ordinal PlayerId breaking ties, then sorts those entries the same way.
        sorted = results.GroupBy(r => r.TeamNumber > 0 ? "team:" + r.TeamNumber : "player:" + r.PlayerId).
            Select(g => g.OrderBy(r => r, Comparer<Result>.Create(Result.Compare)).ThenBy(r => r.PlayerId, StringComparer.Ordinal).First()).
            OrderBy(r => r, Comparer<Result>.Create(Result.Compare)).ThenBy(r => r.PlayerId, StringComparer.Ordinal).ToArray();
        Page = Math.Min(Page, PageCount - 1);
    }
    public void Move(int delta) { Page = Math.Max(0, Math.Min(PageCount - 1, Page + delta)); }
    /// <summary>
    /// Returns 0 when the id is absent, including teammates whose entry lost to their team's best.
    /// </summary>
    public int RankOf(string id) => Array.FindIndex(sorted, r => r.PlayerId == id) + 1;
    public void Clear() { sorted = Array.Empty<Result>(); Page = 0; }
    public string Text
    {
        get
        {
            var builder = new System.Text.StringBuilder(); int rank = First;
            foreach (var r in Visible)
            {
                string name = r.PlayerName.Replace('\n', ' ').Replace('\r', ' ');
                if (name.Length > 20) name = name[..20] + "...";
                // Time is rounded to a tenth before splitting, so 59.96 becomes 60.0 and shows
                // 01:00.0, and 125.36 shows 02:05.4.
                string status = r.Died ? "ELIMINATED" : r.State == "aborted" ? "STOPPED" : r.State == "timeout" ? "TIME UP" : ((int)(Math.Round(r.Seconds, 1, MidpointRounding.AwayFromZero) / 60)).ToString("00", English) + ":" + (Math.Round(r.Seconds, 1, MidpointRounding.AwayFromZero) % 60).ToString("00.0", English);
                builder.Append(++rank).Append(".  ").Append(name).Append("    ").Append(r.Points.Total.ToString("N0", English)).Append(" PTS    ").Append(status).AppendLine();
                builder.Append("DELIVERY ").Append(r.Points.Money.ToString("#,0.#", English)).Append("  TIME ").Append(r.Points.Time.ToString("#,0.#", English)).Append("  SAFETY ").Append(r.Points.Safety.ToString("#,0.#", English)).Append("  BOX +").Append(r.Points.Cosmetics.ToString("#,0.#", English)).Append("  HUNT +").Append(r.Points.Hunts.ToString("N0", English));
                if (r.TeamNumber > 0) builder.Append("  TEAM +").Append(r.Points.Underdog.ToString("N0", English));
                builder.AppendLine();
            }
            return builder.ToString().TrimEnd();
        }
    }
    static readonly System.Globalization.CultureInfo English = System.Globalization.CultureInfo.GetCultureInfo("en-US");
}

public static class ResultReports
{
    public static bool Accept(string sender, string self, Result? r, RoundPlan plan, StageReady initial, IDictionary<string, Result> results)
    {
        // Maximum health must equal stage health times the sender's team size, or times 1 when
        // solo, and "timeout" counts only when the plan uses the race clock.
        if (r == null || sender == self || r.PlayerId != sender || !plan.Competitors.Contains(sender) || r.RoundId != plan.Id || r.Key != plan.RecordKey || r.Level != plan.Level || r.ReferenceValue != initial.Value ||
            r.MaximumHealth != initial.Health * (plan.Team(sender)?.Members.Length ?? 1) || r.ExtractionPoints < 1 || r.ExtractionPoints != initial.ExtractionPoints ||
            r.PlayerName == null || r.PlayerName.Length > 128 || r.Reason == null || r.Reason.Length > 1000 || !Rules.Finite(r.Seconds) || r.Seconds is < 0 or > 604800 ||
            r.Delivered is < 0 or > int.MaxValue || r.Damage is < 0 or > int.MaxValue || r.CosmeticReferenceWeight != Cosmetics.ReferenceWeight(initial.CosmeticBoxes) ||
            !Cosmetics.Matches(r.CosmeticDeliveries, initial.CosmeticBoxes) || !Hunts.Same(r.EnemyGroups, initial.EnemyGroups) || !Hunts.ValidKills(initial.EnemyGroups, r.DefeatedEnemies) || !new[] { "complete", "death", "aborted", "timeout" }.Contains(r.State) || (r.State == "timeout" && !plan.UsesRaceClock))
            return false;
        var team = plan.Team(sender);
        if (r.TeamNumber != (team?.Number ?? 0) || r.TeamSize != (team?.Members.Length ?? 1) ||
            r.UnderdogBonus != (team == null ? 0 : Teams.Bonus(plan.Teams, team.Number, plan.UnderdogPerMember))) return false;
        // Only the first valid report per sender is stored; later valid ones still return true and
        // rescore the stored results.
        if (!results.ContainsKey(sender))
        {
            if (r.State == "death") r.Died = true;
            results.Add(sender, r);
        }
        MatchScoring.Apply(plan, results.Values);
        return true;
    }
}

public sealed class ResultWait
{
    public const double Seconds = 15;
    readonly string round;
    readonly HashSet<string> expected;
    readonly HashSet<string> withdrawn = new();
    readonly Dictionary<string, double> shown = new();
    public ResultWait(string round, IEnumerable<string> players) { this.round = round; expected = new HashSet<string>(players); }
    public bool Presented(string player, string round, double now)
    {
        if (this.round != round || !expected.Contains(player) || !Rules.Finite(now)) return false;
        if (!shown.ContainsKey(player)) shown.Add(player, now);
        return true;
    }
    public void Withdraw(string player) { if (expected.Contains(player)) withdrawn.Add(player); }
    /// <summary>
    /// False with no expected players, so such a wait never becomes ready.
    /// </summary>
    public bool AllPresented => expected.Count > 0 && expected.All(p => shown.ContainsKey(p) || withdrawn.Contains(p));
    /// <summary>
    /// Example: the latest player shown at 100 gives Remaining(110) = 5; if nobody was shown
    /// because all withdrew, the wait is over.
    /// </summary>
    public double Remaining(double now) => !AllPresented ? double.PositiveInfinity : shown.Count == 0 ? 0 : Math.Max(0, shown.Values.Max() + Seconds - now);
    public bool Ready(double now) => AllPresented && Remaining(now) == 0;
}
