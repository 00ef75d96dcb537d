/*
 * Runs one team's private Photon room during a score race. Enter leaves the current room, joins or
 * creates a hidden room named after the round and team, waits until exactly the listed members are
 * present, and agrees on a host using round-trip samples that each client publishes in its player
 * properties. After that, Tick is polled on every client. It mirrors the room properties for
 * shared revive lives, score checkpoint and world state. When the master client changes mid-race
 * it freezes the game, runs a re-election and handover, and rebuilds authority on the new host.
 * Only the host then folds in member damage, settles deaths and revives, and publishes snapshots.
 */
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using ZALDEDEX.ScoreRace.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace ZALDEDEX.ScoreRace
{
    internal sealed class TeamRuntime
    {
        /// <summary>
        /// Property keys. IdentityKey and PingKey live on each Player; LifeKey, CheckpointKey and
        /// InitialHostKey live on the room.
        /// </summary>
        public const string IdentityKey = "sr-id", LifeKey = "sr-lives", CheckpointKey = "sr-score", PingKey = "sr-ping", InitialHostKey = "sr-initial-host";
        private readonly Plugin plugin; public TeamLives Lives = new TeamLives(); public TeamCheckpoint Latest = new TeamCheckpoint();
        public bool Connecting, Migrating, Resuming;
        /// <summary>
        /// round is the plan id that Tick requires in the room's "sr-round". lifeJson and
        /// checkpointData cache the last accepted raw property so unchanged payloads are skipped.
        /// lifeWriting is a lives value this host wrote but has not yet read back. permit names the
        /// avatar that Tick itself is reviving.
        /// </summary>
        private string round = "", roster = "", lifeJson = "", permit = "", lifeWriting = ""; private byte[] checkpointData; private int master;
        private readonly TeamPingSamples samples = new TeamPingSamples();
        private readonly Dictionary<string, double> probes = new Dictionary<string, double>();
        private readonly Dictionary<string, long> damageByPlayer = new Dictionary<string, long>();
        /// <summary>
        /// reviving holds ids whose revive was requested but not yet reserved; appliedRevives holds
        /// "id:serial" pairs already carried out on this client; truckRevives maps ObjectId to the
        /// truck flag of the request.
        /// </summary>
        private readonly HashSet<string> reviving = new HashSet<string>();
        private readonly HashSet<string> appliedRevives = new HashSet<string>();
        private readonly Dictionary<int, bool> truckRevives = new Dictionary<int, bool>();
        private readonly NativeTeamCheckpoint world = new NativeTeamCheckpoint();
        /// <summary>
        /// Deadlines and throttles, all in Transport.Now seconds.
        /// </summary>
        private double nextPing, nextSnapshot, nextWorld, migrationAt, lifeWriteAt;
        private bool finishSent;
        public TeamRuntime(Plugin plugin) { this.plugin = plugin; }
        public bool Enabled => plugin.Game.Active && plugin.Race.Plan?.HasTeams == true && !plugin.Race.Observing;
        /// <summary>
        /// Only the master client, outside setup and migration, may write shared state; WriteLives,
        /// Flush and Finish all check this.
        /// </summary>
        public bool Authority => Enabled && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && !Connecting && !Migrating;
        public TeamDefinition Own => plugin.Race.Plan?.Team(plugin.Race.Net.Self);
        public bool LocalDead => PlayerAvatar.instance != null && Access.Read<bool>(PlayerAvatar.instance, "deadSet");
        public int Remaining => Lives.Remaining;
        public long Damage => Latest.Damage;
        public string HostId => PhotonNetwork.InRoom ? Identity(PhotonNetwork.MasterClient) : "";
        public static string Identity(Player player) => player?.CustomProperties[IdentityKey] as string ?? "";
        /// <summary>
        /// Uses the PhotonView id when teams are on, because it matches on every client; the
        /// instance id used otherwise only holds inside this process.
        /// </summary>
        public static int ObjectId(Component obj)
        {
            if (Plugin.Instance?.Teams?.Enabled == true)
            {
                PhotonView view = obj.GetComponent<PhotonView>() ?? obj.GetComponentInParent<PhotonView>();
                if (view != null && view.ViewID != 0) return view.ViewID;
            }
            return obj.GetInstanceID();
        }
        /// <summary>
        /// Active room players whose identity is in this team's member list; outside a room the
        /// array is empty.
        /// </summary>
        public Player[] Players => !PhotonNetwork.InRoom ? Array.Empty<Player>() : PhotonNetwork.PlayerList.Where(x => !x.IsInactive && Own.Members.Contains(Identity(x))).ToArray();
        public IEnumerator Enter(RoundPlan plan, Action<string> error)
        {
            // Reset clears everything left from an earlier round. Connecting keeps Tick and
            // MasterChanged idle until the host is settled. Lives start at the plan's
            // SharedRevives.
            Reset(); Connecting = true; round = plan.Id; Lives.Remaining = plan.SharedRevives; PhotonNetwork.AutomaticallySyncScene = false;
            if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom(false);
            // A single 30-second deadline covers both leaving the old room and becoming ready
            // again.
            double until = Transport.Now + 30;
            while (PhotonNetwork.InRoom || (PhotonNetwork.IsConnected && !PhotonNetwork.IsConnectedAndReady))
            {
                if (Transport.Now > until) { error("Leaving the previous room timed out."); yield break; }
                yield return null;
            }
            if (!PhotonNetwork.IsConnected) PhotonNetwork.ConnectUsingSettings();
            while (!PhotonNetwork.IsConnectedAndReady) { if (Transport.Now > until) { error("Connecting the team room timed out."); yield break; } yield return null; }
            Player local = PhotonNetwork.LocalPlayer;
            // Identity, round, zero damage and an empty ping row are published before joining, so
            // other members can match this player against the team list.
            local.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { IdentityKey, plugin.Race.Net.Self }, { "sr-round", plan.Id }, { "sr-damage", 0L }, { PingKey, "" } });
            // These options only take effect if this client creates the room. PlayerTtl 0 removes
            // a leaver at once, and CleanupCacheOnLeave false keeps the leaver's networked objects
            // in the room.
            RoomOptions options = new RoomOptions
            {
                MaxPlayers = 6,
                IsVisible = false,
                IsOpen = true,
                CleanupCacheOnLeave = false,
                PlayerTtl = 0,
                EmptyRoomTtl = 0,
                CustomRoomProperties = new ExitGames.Client.Photon.Hashtable
                {
                    { LifeKey, Codec.Write(Lives) },
                    { CheckpointKey, Array.Empty<byte>() },
                    { "sr-world", Array.Empty<byte>() },
                    { "sr-round", plan.Id },
                    { InitialHostKey, "" }
                }
            };
            // The name combines plan id and team number, so members of the same team in the same
            // round converge on one room.
            if (!PhotonNetwork.JoinOrCreateRoom("ScoreRace-" + plan.Id + "-" + Own.Number, options, TypedLobby.Default)) { error("Cannot request a team room."); yield break; }
            // 90 seconds cover the join and the wait for every member.
            until = Transport.Now + 90;
            while (!PhotonNetwork.InRoom) { if (Transport.Now > until) { error("Joining the team room timed out."); yield break; } yield return null; }
            while (Players.Length != Own.Members.Length)
            {
                // A player with a published identity that is not on the list aborts the entry;
                // players whose identity is still empty are tolerated.
                if (PhotonNetwork.PlayerList.Any(x => Identity(x).Length > 0 && !Own.Members.Contains(Identity(x)))) { error("Unexpected participant in team room."); yield break; }
                if (Transport.Now > until) { error("Waiting for team members timed out."); yield break; }
                yield return null;
            }
            // The master closes the room once the team is complete.
            if (PhotonNetwork.IsMasterClient) PhotonNetwork.CurrentRoom.IsOpen = false;
            // Host selection gets 45 seconds; nextDecision and nextHandover limit proposals and
            // handovers to one per second.
            until = Transport.Now + 45; double nextDecision = 0, nextHandover = 0;
            while (true)
            {
                if (!PhotonNetwork.InRoom || Players.Length != Own.Members.Length) { error("Team membership changed before host selection."); yield break; }
                double now = Transport.Now;
                if (now > until) { error("Team host ping measurement or handover timed out."); yield break; }
                // Probes run every 0.5 seconds here, faster than the 2-second interval Tick uses
                // later.
                ProbePeers(now, 0.5);
                string currentRoster = Roster();
                TeamElection selection = null;
                // Once a host is chosen, InitialHostKey holds the encoded TeamElection.
                if (PhotonNetwork.CurrentRoom.CustomProperties[InitialHostKey] is string choice && choice.Length > 0) selection = Codec.Read<TeamElection>(choice);
                if (selection == null)
                {
                    Dictionary<string, PingRow> rows = PingRows();
                    if (PhotonNetwork.IsMasterClient && now >= nextDecision && HostElection.Ready(Own.Members, rows, PhotonNetwork.Time, 3))
                    {
                        nextDecision = now + 1;
                        // The expected value "" makes this a compare-and-set, so only the first
                        // proposal is stored and a later one cannot overwrite it.
                        PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
                        {
                            { InitialHostKey, Codec.Write(new TeamElection { Roster = currentRoster, Target = HostElection.Choose(Own.Members, rows, PhotonNetwork.Time, 15, plugin.Race.Net.Host) }) }
                        }, new ExitGames.Client.Photon.Hashtable { { InitialHostKey, "" } });
                    }
                }
                else
                {
                    // A selection taken with a different roster, or naming a non-member, aborts
                    // the entry rather than being redone.
                    if (selection.Roster != currentRoster || !Own.Members.Contains(selection.Target)) { error("Invalid initial team host selection."); yield break; }
                    Player selected = Players.First(x => Identity(x) == selection.Target);
                    // The loop ends only when the chosen player is already master; until then the
                    // current master keeps handing over.
                    if (PhotonNetwork.MasterClient.ActorNumber == selected.ActorNumber) break;
                    if (PhotonNetwork.IsMasterClient && now >= nextHandover) { nextHandover = now + 1; PhotonNetwork.SetMasterClient(selected); }
                }
                yield return null;
            }
            // master is the baseline that Tick compares against to detect a later host change;
            // roster records the membership it was taken with.
            master = PhotonNetwork.MasterClient.ActorNumber; roster = Roster(); Connecting = false;
            Plugin.Log.LogInfo("Initial team host selected: " + HostId + " using mean teammate RTT.");
        }
        /// <summary>
        /// Sorted ordinally so every client builds the same string; members "b" and "a" give "a|b".
        /// </summary>
        private string Roster() => string.Join("|", Players.Select(Identity).OrderBy(x => x, StringComparer.Ordinal));
        public void Reset() { Connecting = Migrating = Resuming = false; round = roster = lifeJson = permit = ""; checkpointData = null; master = 0; nextPing = nextSnapshot = nextWorld = 0; lifeWriting = ""; Lives = new TeamLives(); Latest = new TeamCheckpoint(); samples.Clear(); probes.Clear(); damageByPlayer.Clear(); reviving.Clear(); appliedRevives.Clear(); truckRevives.Clear(); world.Clear(); finishSent = false; }
        /// <summary>
        /// Only acts between Preparing and Finished. The first call records migrationAt and freezes
        /// the game; repeated calls keep the original start time.
        /// </summary>
        public void MasterChanged() { if (!Enabled || Connecting || plugin.Race.State < Phase.Preparing || plugin.Race.State > Phase.Finished) return; if (!Migrating) { Migrating = true; migrationAt = Transport.Now; plugin.Game.Freeze(); } }
        public void Tick()
        {
            // Rooms from another round are ignored entirely.
            if (!Enabled || Connecting || !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom.CustomProperties["sr-round"] as string != round) return;
            // Every client reads lives, checkpoint and world each tick, so non-hosts stay mirrored
            // and have current data if they inherit the host role.
            ReadLives(); ReadCheckpoint(); world.Receive(PhotonNetwork.CurrentRoom.CustomProperties["sr-world"] as byte[]);
            double now = Transport.Now; ProbePeers(now, 2); string currentRoster = Roster();
            // A master change during race phases starts a migration; outside those phases the new
            // master is simply accepted as the baseline.
            if (master != PhotonNetwork.MasterClient.ActorNumber)
            {
                if (plugin.Race.State >= Phase.Preparing && plugin.Race.State <= Phase.Finished) MasterChanged();
                else { master = PhotonNetwork.MasterClient.ActorNumber; roster = currentRoster; }
            }
            else if (!Migrating) roster = currentRoster;
            if (Migrating)
            {
                TeamElection election = null;
                if (PhotonNetwork.CurrentRoom.CustomProperties["sr-election"] is string raw) election = Codec.Read<TeamElection>(raw);
                // An election that is missing, taken with an older roster, or aimed at a departed
                // player is replaced by the master. Replacement candidates come only from players
                // still present. Every client fails the race once 20 seconds pass since
                // migrationAt.
                if (election == null || election.Roster != currentRoster || !Players.Any(x => Identity(x) == election.Target))
                {
                    if (PhotonNetwork.IsMasterClient)
                    {
                        Dictionary<string, PingRow> rows = PingRows();
                        TeamElection replacement = new TeamElection { Roster = currentRoster, Target = HostElection.Choose(Players.Select(Identity).ToArray(), rows, PhotonNetwork.Time, 15, plugin.Race.Net.Host) };
                        // Unlike the initial choice, this write has no expected value, so the
                        // master overwrites whatever election is stored.
                        PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { "sr-election", Codec.Write(replacement) } });
                    }
                    if (now - migrationAt > 20) plugin.Race.Fail("Team host election timed out.", true);
                    return;
                }
                string selected = election.Target; Player selectedPlayer = Players.First(x => Identity(x) == selected);
                // The first half second after a migration starts is spent waiting before the
                // handover is attempted.
                if (now - migrationAt < 0.5) return;
                // The current master repeats SetMasterClient every tick until the switch is
                // observed, under the same 20-second limit.
                if (PhotonNetwork.MasterClient.ActorNumber != selectedPlayer.ActorNumber)
                {
                    if (PhotonNetwork.IsMasterClient) PhotonNetwork.SetMasterClient(selectedPlayer);
                    if (now - migrationAt > 20) plugin.Race.Fail("Team host handover timed out.", true);
                    return;
                }
                master = selectedPlayer.ActorNumber; roster = currentRoster;
                // The new host seeds per-member damage from the last checkpoint, then restores
                // world, authority and score. Resuming is true only while this runs, and finally
                // clears it even if a step throws.
                if (PhotonNetwork.IsMasterClient)
                {
                    foreach (KeyValuePair<string, long> item in Latest.MemberDamage) damageByPlayer[item.Key] = item.Value;
                    Resuming = true;
                    try { world.Apply(); AdoptNativeAuthority(); RestoreScore(Latest); }
                    finally { Resuming = false; }
                    // Avatars whose owner is no longer among the team's players are destroyed.
                    foreach (PlayerAvatar avatar in Object.FindObjectsOfType<PlayerAvatar>(true).Where(a => !Players.Any(player => Identity(player) == AvatarId(a))))
                        PhotonNetwork.Destroy(avatar.gameObject);
                }
                // Simulation resumes only if the race is still running.
                Migrating = false; if (plugin.Race.State == Phase.Running) plugin.Game.ResumeSimulation();
                Plugin.Log.LogInfo("Team host inherited by " + selected + " using recent mean peer RTT.");
            }
            if (!Authority) return;
            // Published damage outside 0..int.MaxValue is ignored, and each member's stored value
            // only rises. For example, stored 500 and published 300 keeps 500.
            foreach (Player player in Players)
                if (player.CustomProperties["sr-damage"] is long damage && damage >= 0 && damage <= int.MaxValue)
                    damageByPlayer[Identity(player)] = Math.Max(damageByPlayer.TryGetValue(Identity(player), out long stored) ? stored : 0, damage);
            damageByPlayer[plugin.Race.Net.Self] = plugin.Race.Damage;
            // Team damage never decreases, even if the per-member sum drops.
            Latest.Damage = Math.Max(Latest.Damage, damageByPlayer.Values.Sum());
            if (plugin.Race.State == Phase.Running)
            {
                // Encoding and decoding makes a deep copy, so edits stay out of Lives until they
                // are written and read back from the room.
                TeamLives next = Codec.Read<TeamLives>(Codec.Write(Lives));
                bool changed = false;
                foreach (PlayerAvatar avatar in Object.FindObjectsOfType<PlayerAvatar>(true))
                {
                    string id = AvatarId(avatar);
                    if (!Own.Members.Contains(id)) continue;
                    // A dead avatar whose pending serial was already applied has died again after
                    // its revive, so that revive is confirmed and a new death recorded.
                    if (Access.Read<bool>(avatar, "deadSet") && next.Pending.TryGetValue(id, out int serial) && appliedRevives.Contains(id + ":" + serial)) { next.Confirm(id); next.Die(id); changed = true; }
                    if (Access.Read<bool>(avatar, "deadSet") && !next.Dead.Contains(id)) { next.Die(id); changed = true; }
                    // A living avatar with a pending revive confirms it. A living avatar the lives
                    // state still marks dead gets PlayerDeathRPC sent to all clients.
                    if (!Access.Read<bool>(avatar, "deadSet") && next.Pending.ContainsKey(id)) { next.Confirm(id); changed = true; }
                    else if (!Access.Read<bool>(avatar, "deadSet") && next.Dead.Contains(id)) avatar.GetComponent<PhotonView>().RPC("PlayerDeathRPC", RpcTarget.All, -1);
                }
                // A copy of the set is iterated because entries are removed inside the loop. A
                // request is dropped if the player left, already has a pending revive, or is not
                // recorded dead.
                foreach (string id in reviving.ToArray())
                {
                    if (!Players.Any(player => Identity(player) == id) || next.Pending.ContainsKey(id) || !next.Dead.Contains(id)) { reviving.Remove(id); continue; }
                    PlayerAvatar avatar = Object.FindObjectsOfType<PlayerAvatar>(true).FirstOrDefault(a => AvatarId(a) == id);
                    if (avatar != null && next.Reserve(id, truckRevives.TryGetValue(ObjectId(avatar), out bool truck) && truck)) changed = true;
                }
                // The state counts as changed if CheckWipe flips the elimination flag.
                bool wasEliminated = next.Eliminated; next.CheckWipe(Players.Select(Identity)); changed |= wasEliminated != next.Eliminated;
                // If WriteLives refuses, nothing is lost: next is rebuilt from Lives on the next
                // tick.
                if (changed) WriteLives(next);
                // Reads the replicated Lives rather than next, so a revive runs only after its
                // reservation has come back from the room. permit lets Revive pass this call, and
                // finally clears it.
                foreach (string id in Lives.Pending.Keys.ToArray())
                {
                    PlayerAvatar avatar = Object.FindObjectsOfType<PlayerAvatar>(true).FirstOrDefault(a => AvatarId(a) == id);
                    if (avatar != null && Access.Read<bool>(avatar, "deadSet") && Lives.Allowed(id)) { permit = id; try { avatar.Revive(Lives.Truck.Contains(id)); } finally { permit = ""; } }
                }
                if (Lives.Eliminated && !finishSent) Finish("death");
            }
            // While running, checkpoints publish every 0.25 seconds and world state every second.
            if (plugin.Race.State == Phase.Running && now >= nextSnapshot) { nextSnapshot = now + 0.25; Flush(); }
            if (plugin.Race.State == Phase.Running && now >= nextWorld) { nextWorld = now + 1; world.Publish(); }
        }
        public void PublishDamage()
        {
            if (Enabled && PhotonNetwork.InRoom && plugin.Race.State == Phase.Running)
                PhotonNetwork.LocalPlayer.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { "sr-damage", plugin.Race.Damage } });
        }
        /// <summary>
        /// Rows that fail to parse are skipped, so that player is simply missing from the result.
        /// </summary>
        private Dictionary<string, PingRow> PingRows()
        {
            Dictionary<string, PingRow> rows = new Dictionary<string, PingRow>();
            foreach (Player player in Players)
            {
                try
                {
                    if (player.CustomProperties[PingKey] is string raw && raw.Length > 0) rows[Identity(player)] = Codec.Read<PingRow>(raw);
                }
                catch (JsonException) { }
                catch (ArgumentException) { }
            }
            return rows;
        }
        private void ProbePeers(double now, double interval)
        {
            // Throttled by interval. Each peer has at most one outstanding probe, and one older
            // than 10 seconds is replaced.
            if (now < nextPing) return; nextPing = now + interval;
            foreach (Player player in Players.Where(x => !x.IsLocal))
            {
                string id = Identity(player); if (probes.TryGetValue(id, out double sentAt) && now - sentAt < 10) continue;
                probes[id] = now; plugin.Race.SendPeer(id, "team-ping", new Ping { Sent = now, Round = round });
            }
            // After probing, this client publishes its own RTT snapshot and current damage.
            PingRow row = samples.Snapshot(now, PhotonNetwork.Time);
            PhotonNetwork.LocalPlayer.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { PingKey, Codec.Write(row) }, { "sr-damage", plugin.Race.Damage } });
        }
        public void ReceivePing(string sender, Ping ping, bool pong)
        {
            if (!Enabled || Own == null || ping.Round != round || !Own.Members.Contains(sender)) return;
            // A ping is echoed back as a pong. A pong is counted only if its Sent value exactly
            // matches the outstanding probe for that sender.
            if (!pong) { plugin.Race.SendPeer(sender, "team-pong", ping); return; }
            if (!probes.TryGetValue(sender, out double start) || start != ping.Sent) return;
            // A probe sent at 100.00 and answered at 100.08 gives 80 ms; results outside 0..10000
            // or non-finite are dropped.
            probes.Remove(sender); double milliseconds = (Transport.Now - start) * 1000;
            if (milliseconds < 0 || milliseconds > 10000 || !Rules.Finite(milliseconds)) return;
            samples.Record(sender, milliseconds, Transport.Now);
        }
        private void ReadLives()
        {
            // Unchanged or empty values are skipped.
            string raw = PhotonNetwork.CurrentRoom.CustomProperties[LifeKey] as string ?? ""; if (raw == lifeJson || raw.Length == 0) return;
            // An invalid state throws to the caller of Tick or ReviveRpc.
            TeamLives next = Codec.Read<TeamLives>(raw); if (!next.Valid(Own.Members, plugin.Race.Plan.SharedRevives)) throw new InvalidOperationException("Invalid team revival state.");
            // Seeing our own write come back ends the pending-write window.
            Lives = next; lifeJson = raw; if (raw == lifeWriting) lifeWriting = "";
        }
        private bool WriteLives(TeamLives next)
        {
            if (!Authority) return false;
            // While an earlier write is unconfirmed, new writes are refused for 2 seconds.
            if (lifeWriting.Length > 0 && Transport.Now - lifeWriteAt < 2) return false;
            string old = PhotonNetwork.CurrentRoom.CustomProperties[LifeKey] as string ?? "", value = Codec.Write(next);
            // Passing the current value as expected makes this a compare-and-set, so it fails if
            // the room changed since it was read.
            if (!PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { LifeKey, value } }, new ExitGames.Client.Photon.Hashtable { { LifeKey, old } })) return false;
            lifeWriting = value; lifeWriteAt = Transport.Now; return true;
        }
        public static string AvatarId(PlayerAvatar avatar) { PhotonView view = avatar.GetComponent<PhotonView>(); return view != null ? Identity(view.Owner) : ""; }
        /// <summary>
        /// Returns whether a revive may go ahead. Disabled teams allow it, and so does Tick's own
        /// call marked by permit. Any other call on the host that meets every condition records a
        /// request for Tick to reserve. All other calls, and non-hosts, return false.
        /// </summary>
        public bool Revive(PlayerAvatar avatar, bool truck)
        {
            if (!Enabled) return true;
            string id = AvatarId(avatar); if (permit == id && Authority && Lives.Allowed(id)) return true;
            if (!Authority || plugin.Race.State != Phase.Running || !Own.Members.Contains(id) || !Access.Read<bool>(avatar, "deadSet") || reviving.Contains(id) || Access.Read<PlayerDeathHead>(avatar, "playerDeathHead") == null || Lives.Eliminated || Lives.Remaining <= 0 || !Players.Any(player => Identity(player) == id)) return false;
            truckRevives[ObjectId(avatar)] = truck; reviving.Add(id); return false;
        }
        /// <summary>
        /// Accepted only from the current master, outside migration, while running, for an allowed
        /// revive whose pending serial has not been applied here; even then it proceeds only if the
        /// avatar is dead.
        /// </summary>
        public bool ReviveRpc(PlayerAvatar avatar, PhotonMessageInfo info)
        {
            if (!Enabled) return true; ReadLives();
            if (!Migrating && plugin.Race.State == Phase.Running && PhotonNetwork.InRoom && info.Sender == PhotonNetwork.MasterClient && Lives.Allowed(AvatarId(avatar)) && !appliedRevives.Contains(AvatarId(avatar) + ":" + Lives.Pending[AvatarId(avatar)])) return Access.Read<bool>(avatar, "deadSet");
            return false;
        }
        /// <summary>
        /// Records the serial once the avatar is alive, so the same revive is refused again and a
        /// later death is recognised by Tick.
        /// </summary>
        public void Revived(PlayerAvatar avatar) { string id = AvatarId(avatar); if (Enabled && !Access.Read<bool>(avatar, "deadSet") && Lives.Pending.TryGetValue(id, out int serial)) appliedRevives.Add(id + ":" + serial); }
        public void Flush()
        {
            if (!Authority || plugin.Race.Initial == null) return;
            // Each snapshot increments Revision, which ReadCheckpoint uses to reject older data.
            // Finish carries over from the previous checkpoint.
            Latest = new TeamCheckpoint { Round = round, Revision = Latest.Revision + 1, Host = PhotonNetwork.LocalPlayer.ActorNumber, Seconds = plugin.Race.Elapsed, Damage = Latest.Damage, MemberDamage = new Dictionary<string, long>(damageByPlayer), Delivery = plugin.Game.Deliveries.Ledger.Snapshot(), Boxes = plugin.Game.Cosmetics.Delivered, Hunts = plugin.Game.Hunts.Snapshot(), Finish = Latest.Finish };
            PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { CheckpointKey, CheckpointPayload.Pack(Codec.Write(Latest)) } });
        }
        /// <summary>
        /// Runs at most once. A death finish first writes a copy of the lives marked eliminated,
        /// and the recorded result is "death" whenever Lives is already eliminated.
        /// </summary>
        public void Finish(string state) { if (!Authority || finishSent) return; finishSent = true; if (state == "death") { TeamLives terminal = Codec.Read<TeamLives>(Codec.Write(Lives)); terminal.Eliminated = true; WriteLives(terminal); } Latest.Finish = Lives.Eliminated ? "death" : state; Flush(); plugin.Race.FinishTeam(Latest); }
        private void ReadCheckpoint()
        {
            byte[] raw = PhotonNetwork.CurrentRoom.CustomProperties[CheckpointKey] as byte[]; if (raw == null || raw.Length == 0 || CheckpointPayload.Same(checkpointData, raw)) return;
            // Checkpoints from another round, with an older revision, or with damage or seconds
            // out of range are rejected without caching, so they are decoded again on each tick.
            TeamCheckpoint next = Codec.Read<TeamCheckpoint>(CheckpointPayload.Unpack(raw)); if (next.Round != round || next.Revision < Latest.Revision || next.Damage < 0 || next.Damage > int.MaxValue || !Rules.Finite(next.Seconds) || next.Seconds < 0) return; checkpointData = raw;
            // Only non-hosts, or any client during migration, adopt the checkpoint; a settled host
            // keeps its own.
            if (!PhotonNetwork.IsMasterClient || Migrating) { Latest = next; if (plugin.Race.Initial != null) RestoreScore(next); }
            // A finished checkpoint ends the race on every client that is still running.
            if (next.Finish.Length > 0 && plugin.Race.State == Phase.Running) plugin.Race.FinishTeam(next);
        }
        private void RestoreScore(TeamCheckpoint snapshot)
        {
            if (snapshot.Round != round || plugin.Race.Initial == null) return;
            foreach (KeyValuePair<string, long> item in snapshot.MemberDamage) damageByPlayer[item.Key] = item.Value;
            plugin.Game.Deliveries.Ledger.Restore(snapshot.Delivery); plugin.Game.Cosmetics.Restore(snapshot.Boxes); plugin.Game.Hunts.Restore(snapshot.Hunts);
        }
        /// <summary>
        /// Takes over enemy simulation on this client. Enemies get the MasterClient flag set,
        /// navmesh agents are re-enabled and warped in place, and each EnemyParent restarts its
        /// Logic and PlayerCloseLogic coroutines through reflection.
        /// </summary>
        private void AdoptNativeAuthority()
        {
            foreach (Enemy enemy in Object.FindObjectsOfType<Enemy>()) Access.Set(enemy, "MasterClient", true);
            foreach (NavMeshAgent agent in Object.FindObjectsOfType<NavMeshAgent>()) { agent.enabled = true; if (agent.isOnNavMesh) agent.Warp(agent.transform.position); }
            foreach (EnemyParent parent in Object.FindObjectsOfType<EnemyParent>())
            {
                parent.StopAllCoroutines();
                // Logic is advanced once by hand before it is handed to StartCoroutine.
                IEnumerator logic = (IEnumerator)AccessTools.Method(typeof(EnemyParent), "Logic").Invoke(parent, null); logic.MoveNext(); parent.StartCoroutine(logic);
                parent.StartCoroutine((IEnumerator)AccessTools.Method(typeof(EnemyParent), "PlayerCloseLogic").Invoke(parent, null));
            }
            world.Apply();
            // Network objects whose owner is gone, inactive or no longer in the room are
            // transferred to this client.
            foreach (PhotonView view in PhotonNetwork.PhotonViewCollection)
                if (view != null && (view.Owner == null || view.Owner.IsInactive || !PhotonNetwork.CurrentRoom.Players.ContainsKey(view.OwnerActorNr)))
                    view.TransferOwnership(PhotonNetwork.LocalPlayer);
            if (RunManager.instance != null) Access.Set(RunManager.instance, "masterSwitched", false);
        }
    }
}
