/*
 * Carries JSON messages between Steam lobby members over P2P channel 93, splitting each message
 * into frames, queuing them per peer and reassembling incoming frames. Refresh takes the member
 * list and host from the current lobby, or falls back to the local user alone. Tick then flushes
 * the queue to current members, or to pinned peers when no lobby is active, and passes complete
 * messages with the matching protocol to a callback. Without a valid Steam client nothing is sent
 * or received.
 */
using ZALDEDEX.ScoreRace.Core;
using Steamworks;
using Steamworks.Data;
using System;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace ZALDEDEX.ScoreRace
{
    internal sealed class Transport
    {
        private const int Channel = 93;
        private readonly Frames.Receiver receiver = new Frames.Receiver();
        private readonly PeerOutbox outbound = new PeerOutbox();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private string self = "0", name = "Solo";
        public static double Now { get { return Clock.Elapsed.TotalSeconds; } }
        private double nextWarning;
        /// <summary>
        /// Logs at most one warning per ten seconds; any others in that window are dropped.
        /// </summary>
        private void Warn(string message) { if (Now < nextWarning) return; nextWarning = Now + 10; Plugin.Log.LogWarning(message); }
        /// <summary>
        /// Keeps the last known Steam id, or "0", when the client is not valid.
        /// </summary>
        public string Self { get { if (SteamClient.IsValid) self = SteamClient.SteamId.ToString(); return self; } }
        public string Name { get { if (SteamClient.IsValid) name = SteamClient.Name; return name; } }
        public string LobbyId = "";
        public string Host = "";
        public string[] Members = Array.Empty<string>();
        public string[] PinnedPeers = Array.Empty<string>();
        /// <summary>
        /// When pinned is true the current Host is kept; otherwise it follows the lobby owner or
        /// becomes the local user. Members are sorted ordinally, and a P2P session is accepted for
        /// every other member on each call.
        /// </summary>
        public void Refresh(bool pinned)
        {
            if (!SteamClient.IsValid) { Members = new[] { Self }; if (!pinned) Host = Self; return; }
            if (SteamManager.instance != null)
            {
                var lobby = Access.Read<Lobby>(SteamManager.instance, "currentLobby");
                if (lobby.Id.Value != 0)
                {
                    LobbyId = lobby.Id.ToString();
                    Members = lobby.Members.Select(f => f.Id.ToString()).OrderBy(x => x, StringComparer.Ordinal).ToArray();
                    if (!pinned) Host = lobby.Owner.Id.ToString();
                    foreach (var id in Members.Where(id => id != Self)) SteamNetworking.AcceptP2PSessionWithUser((SteamId)ulong.Parse(id));
                    return;
                }
            }
            LobbyId = ""; Members = new[] { Self }; if (!pinned) Host = Self;
        }
        public int PendingPackets { get { return outbound.Count; } }
        public bool TrySend(string to, Wire wire)
        {
            // A message to self counts as sent without being queued; each message gets a fresh
            // GUID to tie its frames together, and false means the outbox refused it.
            if (to == Self) return true;
            return outbound.Enqueue(to, Frames.Split(Codec.Write(wire), Guid.NewGuid().ToString("N")).ToArray(), Now);
        }
        public void Send(string to, Wire wire)
        {
            if (!TrySend(to, wire)) Warn("ScoreRace peer send queue full; packet deferred to the next report/heartbeat.");
        }
        public void Tick(Action<string, Wire> onMessage)
        {
            if (!SteamClient.IsValid) return;
            // Sends only to peers passing this filter, meaning current members or, while not in a
            // lobby, pinned peers; a send that throws is logged and reported to the outbox as
            // false.
            outbound.Drain(Now, 256, id => Members.Contains(id) || (LobbyId.Length == 0 && PinnedPeers.Contains(id)), (id, packet) =>
            {
                try { return SteamNetworking.SendP2PPacket((SteamId)ulong.Parse(id), packet, packet.Length, Channel, P2PSend.Reliable); }
                catch (Exception error) { Warn("ScoreRace peer send failed: " + error.GetType().Name); return false; }
            });
            // Reads at most 600 packets per tick, skipping those from senders that are neither
            // members nor pinned.
            for (var i = 0; i < 600 && SteamNetworking.IsP2PPacketAvailable(Channel); i++)
            {
                var packet = SteamNetworking.ReadP2PPacket(Channel);
                if (!packet.HasValue) break;
                var id = packet.Value.SteamId.ToString();
                if (!Members.Contains(id) && !PinnedPeers.Contains(id)) continue;
                try
                {
                    // The receiver returns null until all of a message's frames have arrived; an
                    // exception from reassembly or parsing discards only that packet.
                    var json = receiver.Accept(id, packet.Value.Data, Now);
                    if (json != null)
                    {
                        var wire = Codec.Read<Wire>(json);
                        // Messages with another protocol or oversized kind or session fields are
                        // dropped without a warning.
                        if (wire.Protocol == Rules.Protocol && wire.Kind.Length < 32 && wire.Session.Length <= 64) onMessage(id, wire);
                    }
                }
                catch (Exception error) { Plugin.Log.LogWarning("Ignored malformed ScoreRace packet: " + error.GetType().Name); }
            }
        }
        /// <summary>
        /// Drops partial incoming frames, pending outgoing frames and pinned peers; lobby id, host
        /// and members stay until the next Refresh.
        /// </summary>
        public void Clear()
        {
            receiver.Clear(); outbound.Clear();
            PinnedPeers = Array.Empty<string>();
        }
    }
}
