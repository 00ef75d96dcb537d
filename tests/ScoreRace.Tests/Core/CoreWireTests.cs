/*
 * Unit tests for the core's text, hash and wire formats: INI parsing, hashing, split message
 * frames, per-peer send queues, setup manifests, image and audio packets, and checkpoints. They
 * also cover the ledgers that value deliveries, cosmetics and hunts. Receivers take a sender or
 * round, a packet and a time, and return the whole payload only once every part has arrived. The
 * tests feed parts out of order, twice, late or damaged, and expect null or a throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using ZALDEDEX.ScoreRace.Core;

namespace ZALDEDEX.ScoreRace.Tests.Core;

public class IniHashTests
{
    [Fact]
    public void ParseReadsSectionsAndSplitsAtFirstEquals()
    {
        // Keys come back as section, NUL, key, with an empty section for lines before any header.
        // Lines starting with # or ; are skipped, section names are trimmed, and a value keeps
        // everything after the first '='.
        var d = Ini.Parse("top = 1\n# c\n; c\n[ 01 Level ]\nSeed = a=b\n");
        Assert.Equal("1", d["\0top"]);
        Assert.Equal("a=b", d["01 Level\0Seed"]);
        // Display hides AuthorName values and cuts values longer than 180 characters, adding
        // "...".
        Assert.Equal("[redacted]", Ini.Display("AuthorName", "x"));
        Assert.Equal(new string('v', 180) + "...", Ini.Display("Name", new string('v', 181)));
    }

    [Theory]
    [InlineData("[a]\nx=1\nx=2")] [InlineData("novalue")] [InlineData("=1")]
    public void ParseRejects(string text) => Assert.Throws<InvalidDataException>(() => Ini.Parse(text));

    [Fact]
    public void HashesAreLengthPrefixedAndSeeded()
    {
        // Text returns SHA-256 as lower-case hex.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Hash.Text("abc"));
        // Length prefixes keep ["ab", "c"] and ["a", "bc"] apart, where plain joining would hash
        // the same input.
        Assert.NotEqual(Hash.Fields(["ab", "c"]), Hash.Fields(["a", "bc"]));
        // Seed turns text into a fixed int, so the same text always seeds the same draws.
        Assert.Equal(0x3f1678ba, Hash.Seed("abc"));
    }
}

public class FramesTests
{
    static readonly string Id = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Copies the frame first, then overwrites four bytes at the offset with the value, so the
    /// original stays intact.
    /// </summary>
    static byte[] Patch(byte[] p, int at, int value) { p = (byte[])p.Clone(); BitConverter.GetBytes(value).CopyTo(p, at); return p; }

    [Fact]
    public void SplitAndReassembleInAnyOrderOnce()
    {
        // 6500 'é' are 13000 UTF-8 bytes. They travel as 6000 + 6000 + 1000 payload bytes, each
        // frame with a 48-byte header, giving 6048, 6048 and 1048.
        string body = new string('é', 6500);
        var parts = Frames.Split(body, Id).ToArray();
        Assert.Equal([6048, 6048, 1048], parts.Select(p => p.Length));
        var r = new Frames.Receiver();
        // The first three parts arrive out of order. The part sent by b does not count for a, and
        // a repeated part adds nothing.
        Assert.Null(r.Accept("a", parts[2], 0) ?? r.Accept("b", parts[0], 0) ?? r.Accept("a", parts[0], 0) ?? r.Accept("a", parts[0], 0));
        Assert.Equal(body, r.Accept("a", parts[1], 0));
        // After completion, the same message's parts are ignored.
        Assert.Null(r.Accept("a", parts[1], 0) ?? r.Accept("a", parts[2], 0));
        // Split is lazy: a non-hex id throws only once the result is enumerated.
        var e = Frames.Split("x", "not-hex-" + Id[8..]);
        Assert.Throws<InvalidDataException>(() => e.ToArray());
        Assert.Throws<InvalidDataException>(() => Frames.Split("", Id).ToArray());
    }

    [Theory]
    [InlineData(0, 1)] [InlineData(4, 0x7a7a7a7a)] [InlineData(36, 2)] [InlineData(40, 1)] [InlineData(44, 7000)] [InlineData(44, 0)] [InlineData(-1, 0)]
    public void ReceiverRejectsInconsistentHeaders(int at, int value)
    {
        // A one-frame message: 48 header bytes plus five.
        var p = Frames.Split("hello", Id).Single();
        // Each row overwrites one four-byte header field at the given offset. The -1 row instead
        // appends a stray byte.
        var bad = at < 0 ? p.Append((byte)1).ToArray() : Patch(p, at, value);
        Assert.Null(new Frames.Receiver().Accept("a", bad, 0));
        // The unpatched frame still decodes, so each null above comes from the change.
        Assert.Equal("hello", new Frames.Receiver().Accept("a", p, 0));
    }

    [Fact]
    public void ReceiverLimitsPendingAndDropsStale()
    {
        var r = new Frames.Receiver();
        // 7000 bytes need two frames.
        string body = new string('x', 7000);
        var ids = Enumerable.Range(0, 3).Select(_ => Guid.NewGuid().ToString("N")).ToArray();
        var msgs = ids.Select(id => Frames.Split(body, id).ToArray()).ToArray();
        // Starts three messages from sender a, sending only their first frames.
        foreach (var m in msgs) r.Accept("a", m[0], 0);
        // With two partial messages already pending from a, the third was not kept.
        Assert.Null(r.Accept("a", msgs[2][1], 0));
        // The first message completes at time 0.
        Assert.Equal(body, r.Accept("a", msgs[0][1], 0));
        // At time 31 the second message's pending part has been dropped.
        Assert.Null(r.Accept("a", msgs[1][1], 31));
    }
}

public class PeerOutboxTests
{
    /// <summary>
    /// One-byte packets, each holding its own id, so the send order can be read back.
    /// </summary>
    static byte[][] P(params byte[] ids) => ids.Select(b => new[] { b }).ToArray();

    [Fact]
    public void DrainsRoundRobinKeepingOrderOnFailure()
    {
        var o = new PeerOutbox(); var sent = new List<string>(); bool fail = true;
        o.Enqueue("a", P(1, 2), 0); o.Enqueue("b", P(3), 0);
        // Peers are served in turn. A failed send stops that peer for this drain and keeps a1 at
        // its head, while b still sends.
        o.Drain(0, 10, _ => true, (peer, d) => { if (peer == "a" && fail) { fail = false; return false; } sent.Add(peer + d[0]); return true; });
        Assert.Equal(["b3"], sent);
        o.Drain(0, 10, _ => true, (peer, d) => { sent.Add(peer + d[0]); return true; });
        Assert.Equal(["b3", "a1", "a2"], sent);
        Assert.Equal(0, o.Count);
    }

    [Fact]
    public void LimitsExpiryAndDisallowedPeers()
    {
        var o = new PeerOutbox();
        // A peer can queue 500 packets but not 513, whether in one call or as 500 followed by 13.
        Assert.False(o.Enqueue("a", new byte[513][], 0));
        Assert.True(o.Enqueue("a", new byte[500][], 0));
        Assert.False(o.Enqueue("a", new byte[13][], 0));
        // By time 30 the earlier 500 have expired, so 13 fit and only they remain.
        Assert.True(o.Enqueue("a", new byte[13][], 30));
        Assert.Equal(13, o.Count);
        // For a disallowed peer, Drain discards the packets and never calls send.
        o.Drain(30, 5, _ => false, (_, _) => throw new Exception());
        Assert.Equal(0, o.Count);
        // Once 150 peers have queues, a new peer is refused.
        for (int i = 0; i < 150; i++) o.Enqueue("p" + i, P(1), 0);
        Assert.False(o.Enqueue("x", P(1), 0));
    }
}

public class ManifestTests
{
    /// <summary>
    /// Builds a plugin manifest from key, digest and display triples.
    /// </summary>
    static Manifest M(params (string key, string digest, string display)[] e) =>
        new() { Entries = e.Select(x => new ManifestEntry { Category = "plugin", Key = x.key, Digest = x.digest, Display = x.display }).ToArray() };

    [Fact]
    public void SealIgnoresOrderAndDisplayAndVerifyCatchesChanges()
    {
        // The same entries in the other order, with different display texts.
        var a = M(("a", Fx.Hex(1), "1.0"), ("b", Fx.Hex(2), "x")); var b = M(("b", Fx.Hex(2), "y"), ("a", Fx.Hex(1), "2.0"));
        a.Seal(); b.Seal();
        // Seal refuses duplicate keys and digests that are not 64 hex digits.
        Assert.Throws<InvalidDataException>(() => M(("a", Fx.Hex(1), ""), ("a", Fx.Hex(2), "")).Seal());
        Assert.Throws<InvalidDataException>(() => M(("a", "xyz", "")).Seal());
        Assert.Equal(a.Digest, b.Digest);
        Assert.True(a.Verify());
        // Changing a digest after sealing fails Verify, and so does any recorded error.
        a.Entries[0].Digest = Fx.Hex(3);
        Assert.False(a.Verify());
        b.Errors = ["unreadable"];
        Assert.False(b.Verify());
    }

    [Fact]
    public void DifferencesListAddedRemovedChangedThenErrors()
    {
        var host = M(("a", Fx.Hex(1), "1"), ("b", Fx.Hex(2), "2")); var peer = M(("b", Fx.Hex(3), "3"), ("c", Fx.Hex(4), "4"));
        peer.Errors = ["err"];
        // Lines come in this order: entries only the host has ("-"), changed digests, entries only
        // the peer has ("+"), then the peer's errors.
        Assert.Equal(["- a : 1", "b : host=[2] / peer=[3]", "+ c : 4", "err"], host.Differences(peer));
        // A limit of 1 keeps one line and adds "...".
        Assert.Equal(["- a : 1", "..."], host.Differences(peer, 1));
    }
}

public class MediaPacketsTests
{
    static readonly string Round = Guid.NewGuid().ToString("N");

    [Fact]
    public void ImagesChunkAndReassemble()
    {
        var data = Enumerable.Range(0, 2500).Select(i => (byte)i).ToArray();
        var parts = MediaPackets.Image(Round, 4, data).ToArray();
        // 2500 bytes travel as 1100 + 1100 + 300 payload bytes, each part with a 32-byte header.
        Assert.Equal([1132, 1132, 332], parts.Select(p => p.Length));
        // An image larger than 65536 bytes yields no packets.
        Assert.Empty(MediaPackets.Image(Round, 1, new byte[65537]));
        var r = new MediaPackets.ImageReceiver();
        // The parts arrive out of order with a duplicate, so nothing is complete yet.
        Assert.Null(r.Accept(Round, parts[2], 0) ?? r.Accept(Round, parts[2], 0) ?? r.Accept(Round, parts[0], 0));
        // The last missing part completes the image.
        Assert.Equal(data, r.Accept(Round, parts[1], 1));
        Assert.Null(r.Accept(Round, MediaPackets.Image(Round, 3, data).First(), 1) ?? r.Accept(Guid.NewGuid().ToString("N"), MediaPackets.Image(Round, 9, data).First(), 1));
        var late = MediaPackets.Image(Round, 5, data).ToArray();
        r.Accept(Round, late[0], 10); r.Accept(Round, late[1], 10);
        // Image 5 does not complete when its last part comes 2.5 time units after the others,
        // though the gap of 1 above was accepted.
        Assert.Null(r.Accept(Round, late[2], 12.5));
    }

    /// <summary>
    /// A minimal JPEG head: start-of-image, an APP0 segment, two 0xff fill bytes, then the marker
    /// sof with its length, precision, height and width.
    /// </summary>
    static byte[] Jpeg(int height, int width, byte sof = 0xc0) => new byte[] { 0xff, 0xd8, 0xff, 0xe0, 0, 4, 0, 0, 0xff, 0xff, sof, 0, 8, 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 0 };

    [Theory]
    [InlineData(360, 640, 0xc0, true)] [InlineData(361, 640, 0xc2, false)] [InlineData(360, 0, 0xc1, false)] [InlineData(10, 10, 0xda, false)]
    public void SafeJpegNeedsSmallFrameBeforeScan(int h, int w, int sof, bool ok) => Assert.Equal(ok, MediaPackets.SafeJpeg(Jpeg(h, w, (byte)sof)));

    [Theory]
    [InlineData(0xff)] [InlineData(0xe0)]
    public void SafeJpegRejectsDataEndingInPaddingOrAMarker(int last) => Assert.False(MediaPackets.SafeJpeg(new byte[] { 0xff, 0xd8, 0xff, 0xff, 0xff, 0xff, (byte)last }));

    [Fact]
    public void MuLawRoundTrips()
    {
        // Encoding to μ-law and decoding back stays within 0.02 across the full range.
        foreach (var v in new[] { -1f, -0.3f, 0f, 0.02f, 0.7f, 1f }) Assert.InRange(MediaPackets.MuLaw(MediaPackets.MuLaw(v)) - v, -0.02f, 0.02f);
        Assert.Equal(0xff, MediaPackets.MuLaw(0f));
        // NaN encodes as silence.
        Assert.Equal(MediaPackets.MuLaw(0f), MediaPackets.MuLaw(float.NaN));
    }
}

public class SnapshotsTests
{
    [Fact]
    public void CheckpointPayloadRoundTripsAndRejectsDamage()
    {
        var p = CheckpointPayload.Pack("{\"a\":\"é\"}");
        Assert.Equal("{\"a\":\"é\"}", CheckpointPayload.Unpack(p));
        // A flipped bit, a changed byte 4, truncation to 40 bytes and a changed first byte must
        // each fail Unpack.
        var flipped = (byte[])p.Clone(); flipped[10] ^= 1;
        var longer = (byte[])p.Clone(); longer[4]++;
        foreach (var bad in new[] { flipped, longer, p.Take(40).ToArray(), new byte[] { 1 }.Concat(p.Skip(1)).ToArray() })
            Assert.Throws<InvalidDataException>(() => CheckpointPayload.Unpack(bad));
        // Empty text cannot be packed.
        Assert.Throws<InvalidDataException>(() => CheckpointPayload.Pack(""));
        // Same is false when either side is null.
        Assert.False(CheckpointPayload.Same(p, null) || CheckpointPayload.Same(Array.Empty<byte>(), null));
    }

    /// <summary>
    /// A cosmetic box at full health, with the given id, rarity and maximum.
    /// </summary>
    static CosmeticBox Box(int n, int rarity = 2, int max = 60) => new() { Id = Fx.Hex(n), Rarity = rarity, MaximumHealth = max, InitialHealth = max };

    [Fact]
    public void CosmeticsWeighByRarityAndHealth()
    {
        var boxes = new[] { Box(1), Box(2, 3) };
        // Boxes of rarity 2 and 3 give a reference weight of 12.
        Assert.Equal(12, Cosmetics.ReferenceWeight(boxes));
        var d = new[] { new CosmeticDelivery { Id = Fx.Hex(1), Rarity = 2, Health = 30, MaximumHealth = 60 } };
        // A rarity 2 delivery at 30 of 60 health earns 100.
        Assert.Equal(100, Cosmetics.Bonus(d));
        Assert.True(Cosmetics.Matches(d, boxes));
        // A delivery whose maximum health differs from its box no longer matches. Duplicate ids
        // and rarity 4 make a box list invalid.
        d[0].MaximumHealth = 50;
        Assert.False(Cosmetics.Matches(d, boxes) || Cosmetics.ValidBoxes([Box(1), Box(1)]) || Cosmetics.ValidBoxes([Box(1, 4)]));
    }

    [Fact]
    public void DeliveryLedgerPaysEachSourceOnceWithinCeilings()
    {
        var l = new DeliveryLedger();
        // Source 1 has a ceiling of 100, source 2 of 200 and source 3 of 50, but source 3 is
        // excluded. Registering source 3 again throws.
        l.Register(1, 100); l.Register(2, 200); l.Register(3, 50); l.Exclude(3);
        Assert.Throws<ArgumentException>(() => l.Register(3, 1));
        // Source 1 pays its ceiling of 100 once, a second extraction adds nothing, and excluded
        // source 3 pays nothing.
        l.Extract(1, 500); l.Extract(1, 100); l.Extract(3, 50);
        Assert.Equal(100, l.Delivered);
        // Box 7 holds 300 from source 2, and after ValueReduced(7, 200, 150) it holds 150.
        l.Store(7, 2, 300); l.ValueReduced(7, 200, 150);
        Assert.Equal(150, l.Snapshot().Boxes[7]);
        // Beginning twice and cancelling with 999 leaves the stored value at 150.
        l.BeginBoxExtraction(7); l.BeginBoxExtraction(7); l.CancelBoxExtraction(7, 999);
        Assert.Equal(150, l.Snapshot().Boxes[7]);
        // 120.9 is paid as 120, so 100 + 120 = 220.
        l.BeginBoxExtraction(7); l.ExtractBox(7, 120.9);
        Assert.Equal(220, l.Delivered);
        // A snapshot with a negative delivered value is refused and leaves the ledger unchanged.
        var s = l.Snapshot(); s.Delivered = -1;
        Assert.Throws<ArgumentException>(() => l.Restore(s));
        Assert.Equal(220, l.Delivered);
    }

    /// <summary>
    /// A group with the given id and tier, whose members are Hex ids.
    /// </summary>
    static EnemyGroup G(int id, int tier, params int[] members) => new() { Id = Fx.Hex(id), Tier = tier, Members = members.Select(Fx.Hex).ToArray() };

    [Fact]
    public void HuntsCountFullWipes()
    {
        // Group 1 is tier 2 with members 10 and 11. Group 2 is tier 3 with member 20.
        var g = new[] { G(1, 2, 10, 11), G(2, 3, 20) };
        // Each member of group 1 dies twice, so group 1 is wiped twice. Group 2 is wiped once.
        var kills = new[] { 10, 10, 11, 11, 20 }.Select(Fx.Hex).ToArray();
        // Tier 2 counts the two wipes of group 1.
        Assert.Equal(2, Hunts.Count(g, kills, 2));
        Assert.Equal(200, Hunts.Bonus(g, kills));
        // Four kills of a one-member group, a kill of unknown member 99, and a member shared by
        // two groups are all rejected.
        Assert.False(Hunts.ValidKills(g, Enumerable.Repeat(Fx.Hex(20), 4).ToArray()) || Hunts.ValidKills(g, [Fx.Hex(99)]) || Hunts.ValidGroups([G(1, 1, 10), G(2, 1, 10)]));
        Assert.Throws<ArgumentOutOfRangeException>(() => Hunts.Count(g, kills, 0));
    }

    [Fact]
    public void HuntLedgerCreditsEachLifeOnce()
    {
        // One tier 1 group with the single member 10.
        var h = new HuntLedger([G(1, 1, 10)]);
        // A repeated defeat of the same life is not credited, and unknown member 11 never is.
        Assert.True(h.Defeat(Fx.Hex(10)) && !h.Defeat(Fx.Hex(10)) && !h.Defeat(Fx.Hex(11), 1));
        // Lives 1 and 2 of member 10 are credited; 3 is not.
        Assert.True(h.Defeat(Fx.Hex(10), 1) && h.Defeat(Fx.Hex(10), 2) && !h.Defeat(Fx.Hex(10), 3));
        // The three credited defeats leave a bonus of 75.
        Assert.Equal(75, h.Bonus);
        // Restoring an unknown member throws. An empty restore clears the ledger, so member 10 can
        // be credited again.
        Assert.Throws<ArgumentException>(() => h.Restore([Fx.Hex(11)], []));
        h.Restore([], []);
        Assert.True(h.Defeat(Fx.Hex(10)));
        // A group with no members is refused.
        Assert.Throws<ArgumentException>(() => new HuntLedger([G(1, 1)]));
    }
}
