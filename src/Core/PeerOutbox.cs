/*
 * Queues outgoing packets per peer and sends them round-robin, one packet per peer turn, within a
 * per-call budget. Each packet expires 30 after the now it was queued at, and a peer's queue is
 * removed once empty.
 */
namespace ZALDEDEX.ScoreRace.Core;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed class PeerOutbox
{
    readonly Dictionary<string, Queue<(byte[] data, double expiry)>> queues = new();
    readonly Queue<string> turns = new();
    public int Count => queues.Values.Sum(q => q.Count);

    public bool Enqueue(string peer, byte[][] packets, double now)
    {
        if (packets.Length == 0 || packets.Length > 512) return false;
        if (!queues.TryGetValue(peer, out var queue))
        {
            if (queues.Count >= Rules.MaximumPlayers) return false;
            queues[peer] = queue = new();
            turns.Enqueue(peer);
        }
        while (queue.Count > 0 && queue.Peek().expiry <= now) queue.Dequeue();
        // A batch is all-or-nothing: at most 512 packets per peer, counting those still queued.
        if (queue.Count + packets.Length > 512) return false;
        foreach (var packet in packets) queue.Enqueue((packet, now + 30));
        return true;
    }

    public void Drain(double now, int budget, Func<string, bool> allowed, Func<string, byte[], bool> send)
    {
        var blocked = new HashSet<string>();
        // The guard ends the loop when remaining peers are all blocked, so it cannot spin.
        int guard = budget + turns.Count;
        while (turns.Count > 0 && budget > 0 && guard-- > 0)
        {
            var peer = turns.Dequeue(); var queue = queues[peer];
            while (queue.Count > 0 && queue.Peek().expiry <= now) queue.Dequeue();
            if (!allowed(peer)) queue.Clear();
            if (queue.Count > 0 && !blocked.Contains(peer) && --budget >= 0)
            {
                // A failed send keeps the packet and skips that peer for the rest of this drain.
                if (send(peer, queue.Peek().data)) queue.Dequeue(); else blocked.Add(peer);
            }
            if (queue.Count == 0) queues.Remove(peer); else turns.Enqueue(peer);
        }
    }

    public void Clear() { queues.Clear(); turns.Clear(); }
}
