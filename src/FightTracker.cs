/*
 * Tracks boss fights seen locally or reported by others, and answers whether a position is near
 * one. Update runs per frame: once a second it scans for alerted bosses with living players within
 * FightDistance and expires stale reports. A client sends its own fights to the server every two
 * seconds; the server relays its own fights plus every client report to all ready peers. The
 * server stores each client's report under that peer's uid, and a client stores the server's relay
 * under key 0. Both kinds of entry lapse six seconds after their last refresh, and IsNearFight and
 * AnyFightActive consider local and received fights alike.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UndisturbedBossFights
{
    internal static class FightTracker
    {
        private const float ScanInterval = 1f;     // how often the world is checked for alerted bosses
        private const float EndDelay = 20f;        // keep holding for a while after the last sign of a fight
        private const float SendInterval = 2f;     // how often a connected player repeats the local result
        private const float ReceivedTimeout = 6f;  // the server forgets a client's report unless it is repeated
        private const string ReportRpc = "UndisturbedBossFights_Report";
        private const string RelayRpc = "UndisturbedBossFights_Relay";
        /// <summary>
        /// Key for the relay entry on a client; on the server, entries use peer uids instead.
        /// </summary>
        private const long ServerKey = 0L;

        // A reported fight is dropped when it is implausibly far from whoever reported it, and a
        // report is capped in size, so a wrong value can't mute raids or spawns across the map.
        private const float MaxReportDistance = 300f;
        private const int MaxReportedFights = 8;
        private const int MaxReportedPlayers = 16;

        /// <summary>
        /// Keyed by the boss Character, so a boss keeps one entry, and the name taken when it was
        /// first seen, across scans.
        /// </summary>
        private static readonly Dictionary<Character, Fight> fights = new Dictionary<Character, Fight>();
        private static readonly Dictionary<long, Received> received = new Dictionary<long, Received>();
        /// <summary>
        /// Reused scratch lists that collect keys first, so the dictionaries are not modified while
        /// being enumerated.
        /// </summary>
        private static readonly List<Character> toRemove = new List<Character>();
        private static readonly List<long> receivedToRemove = new List<long>();

        private static float scanTimer;
        private static float sendTimer;
        /// <summary>
        /// Set after any send during a fight, so exactly one empty message follows its end. That
        /// lets the receiver drop the entry at once instead of waiting for ReceivedTimeout.
        /// </summary>
        private static bool sentFights;

        /// <summary>
        /// Last state reported in the debug log, so only changes are logged.
        /// </summary>
        private static bool wasActive;
        /// <summary>
        /// On the server, received holds client reports; on a client, it holds the server's relay.
        /// </summary>
        internal static bool AnyFightActive { get { return fights.Count > 0 || received.Count > 0; } }

        internal static void Update()
        {
            if (ZNet.instance == null)
            {
                // Back at the main menu: nothing is fighting anymore.
                fights.Clear();
                received.Clear();
                wasActive = false;
                sentFights = false;
                RaidPatch.Reset();
                return;
            }

            scanTimer += Time.deltaTime;
            if (scanTimer >= ScanInterval)
            {
                scanTimer = 0f;
                Scan();
                ExpireReceived();
            }

            bool server = ZNet.instance.IsServer();
            // The server sends while any fight is known, including client reports, so other
            // clients learn of them. A client sends only its own scans, so relayed fights are not
            // echoed back.
            if (server ? AnyFightActive : fights.Count > 0)
            {
                sendTimer += Time.deltaTime;
                if (sendTimer >= SendInterval)
                {
                    sendTimer = 0f;
                    if (server) Relay(); else Report();
                    sentFights = true;
                }
            }
            else
            {
                if (sentFights)
                {
                    // Say once that there is no fight anymore.
                    if (server) Relay(); else Report();
                    sentFights = false;
                }
                // Keeping the timer at SendInterval means the first frame of a new fight sends
                // immediately instead of waiting two seconds.
                sendTimer = SendInterval;
            }

            bool active = AnyFightActive;
            if (active != wasActive)
            {
                wasActive = active;
                Plugin.Debug(active
                    ? "A boss fight started: raids and nearby spawns are held back."
                    : "No boss fight anymore: raids and spawns are back to normal.");
            }
        }

        /// <summary>
        /// A boss counts only when at least one living player is within FightDistance. If an
        /// alerted boss loses all nearby players, LastSeen stops advancing and the entry ages out.
        /// Example: last seen with a player at t=100, it is removed at the first scan after t=120.
        /// </summary>
        private static void Scan()
        {
            float now = Time.time;
            float radius = Plugin.FightDistance.Value;

            // A boss whose AI is alerted or has a target is fighting someone.
            foreach (Character boss in Character.GetAllCharacters())
            {
                if (boss == null || !boss.IsBoss() || boss.IsDead()) continue;
                BaseAI ai = boss.GetBaseAI();
                if (ai == null || !(ai.IsAlerted() || ai.HaveTarget())) continue;

                Vector3 pos = boss.transform.position;
                Fight fight = null;
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player == null || player.IsDead()) continue;
                    Vector3 p = player.transform.position;
                    if (Vector3.Distance(p, pos) > radius) continue;

                    // The entry is found or created only on the first nearby player, so bosses
                    // with nobody near create none. The player list is rebuilt each such scan.
                    if (fight == null)
                    {
                        if (!fights.TryGetValue(boss, out fight))
                        {
                            fight = new Fight();
                            fight.BossName = boss.GetHoverName();
                            fights[boss] = fight;
                            Plugin.Debug("Boss fight with " + fight.BossName + " at " + pos.ToString("0") + ".");
                        }
                        fight.Players.Clear();
                        fight.BossPos = pos;
                        fight.LastSeen = now;
                    }
                    fight.Players.Add(p);
                }
            }

            toRemove.Clear();
            foreach (KeyValuePair<Character, Fight> pair in fights)
            {
                // The comparison is strictly greater than, so an entry exactly EndDelay old
                // survives one more scan.
                if (now - pair.Value.LastSeen > EndDelay) toRemove.Add(pair.Key);
            }
            foreach (Character boss in toRemove)
            {
                Plugin.Debug("Boss fight with " + fights[boss].BossName + " is over.");
                fights.Remove(boss);
            }
        }

        /// <summary>
        /// True when a boss fight is going on near <paramref name="pos"/>: close to a boss still
        /// standing and fighting, or close to a player already fighting one.
        /// </summary>
        internal static bool IsNearFight(Vector3 pos, out string bossName)
        {
            // Uses SpawnBlockRadius, not the FightDistance used by Scan, and compares squared
            // distances. Example: radius 50 gives 2500, and an offset of (30, 0, 40) gives 900 +
            // 1600 = 2500, which counts as near.
            float radius = Plugin.SpawnBlockRadius.Value;
            float radiusSqr = radius * radius;

            foreach (Fight fight in fights.Values)
            {
                if (IsNear(fight, pos, radiusSqr)) { bossName = fight.BossName; return true; }
            }
            foreach (Received entry in received.Values)
            {
                foreach (Fight fight in entry.Fights)
                {
                    if (IsNear(fight, pos, radiusSqr)) { bossName = fight.BossName; return true; }
                }
            }
            bossName = null;
            return false;
        }

        private static bool IsNear(Fight fight, Vector3 pos, float radiusSqr)
        {
            if ((fight.BossPos - pos).sqrMagnitude <= radiusSqr) return true;
            foreach (Vector3 player in fight.Players)
            {
                if ((player - pos).sqrMagnitude <= radiusSqr) return true;
            }
            return false;
        }

        /// <summary>
        /// Must match Read field for field: count, then per fight the name, boss position, player
        /// count and positions. LastSeen is not sent; receivers rely on Until instead.
        /// </summary>
        private static void Write(ZPackage pkg, ICollection<Fight> list)
        {
            pkg.Write(list.Count);
            foreach (Fight fight in list)
            {
                pkg.Write(fight.BossName);
                pkg.Write(fight.BossPos);
                pkg.Write(fight.Players.Count);
                foreach (Vector3 p in fight.Players) pkg.Write(p);
            }
        }

        /// <summary>
        /// Clears first, so a message replaces the previous report instead of adding to it. A
        /// failed read leaves the list empty and returns false.
        /// </summary>
        private static bool Read(ZPackage pkg, Received into)
        {
            into.Fights.Clear();
            try
            {
                int fightCount = pkg.ReadInt();
                for (int f = 0; f < fightCount; f++)
                {
                    var fight = new Fight();
                    fight.BossName = pkg.ReadString();
                    fight.BossPos = pkg.ReadVector3();
                    int playerCount = pkg.ReadInt();
                    for (int p = 0; p < playerCount; p++) fight.Players.Add(pkg.ReadVector3());
                    into.Fights.Add(fight);
                }
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Ignored a broken boss fight message from " + into.From + ": " + e.Message);
                into.Fights.Clear();
                return false;
            }
        }

        /// <summary>
        /// Drops anything that is too far from whoever reported it, or more than a report should
        /// plausibly carry.
        /// </summary>
        private static void Validate(Received from, Vector3 reporterPos)
        {
            float maxSqr = MaxReportDistance * MaxReportDistance;
            for (int i = from.Fights.Count - 1; i >= 0; i--)
            {
                if ((from.Fights[i].BossPos - reporterPos).sqrMagnitude > maxSqr) from.Fights.RemoveAt(i);
            }
            if (from.Fights.Count > MaxReportedFights) from.Fights.RemoveRange(MaxReportedFights, from.Fights.Count - MaxReportedFights);
            foreach (Fight fight in from.Fights)
            {
                if (fight.Players.Count > MaxReportedPlayers) fight.Players.RemoveRange(MaxReportedPlayers, fight.Players.Count - MaxReportedPlayers);
            }
        }

        /// <summary>
        /// Does nothing without a server connection. During a fight's end it sends an empty list.
        /// </summary>
        private static void Report()
        {
            ZRpc rpc = ZNet.instance.GetServerRPC();
            if (rpc == null) return;
            var pkg = new ZPackage();
            Write(pkg, fights.Values);
            rpc.Invoke(ReportRpc, pkg);
        }

        /// <summary>
        /// Combines local fights with every stored client report, so a client also receives its own
        /// fights back. One package is built and sent to every ready peer.
        /// </summary>
        private static void Relay()
        {
            var all = new List<Fight>(fights.Values);
            foreach (Received entry in received.Values) all.AddRange(entry.Fights);

            var pkg = new ZPackage();
            Write(pkg, all);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer.IsReady() && peer.m_rpc != null) peer.m_rpc.Invoke(RelayRpc, pkg);
            }
        }

        private static void OnReport(ZRpc rpc, ZPackage pkg)
        {
            ZNetPeer peer = null;
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                if (p.m_rpc == rpc) { peer = p; break; }
            }
            if (peer == null || !peer.IsReady()) return;

            Received entry;
            // A new entry is stored only after it reads and validates with at least one fight.
            bool isNew = !received.TryGetValue(peer.m_uid, out entry);
            if (isNew) entry = new Received();
            entry.From = peer.m_playerName;
            if (!Read(pkg, entry)) return;

            // m_refPos serves as the reporter's position for the distance check.
            Validate(entry, peer.m_refPos);
            // An empty result removes the entry immediately, whether the report was an end message
            // or everything was filtered out.
            if (entry.Fights.Count == 0)
            {
                if (!isNew) Plugin.Debug(entry.From + "'s boss fight is over.");
                received.Remove(peer.m_uid);
                return;
            }
            received[peer.m_uid] = entry;
            // Example: a report at t=10 keeps the entry until t=16, removed at the first scan
            // after that. With reports every 2 seconds, about two can be missed.
            entry.Until = Time.time + ReceivedTimeout;
            if (isNew) Plugin.Debug(entry.From + " is in a boss fight with " + BossNames(entry.Fights) + ".");
        }

        private static void OnRelay(ZRpc rpc, ZPackage pkg)
        {
            // Relays arriving on any other connection are ignored.
            if (rpc != ZNet.instance.GetServerRPC()) return; // only the server's own report counts

            Received entry;
            if (!received.TryGetValue(ServerKey, out entry))
            {
                entry = new Received();
                entry.From = "the server";
                received[ServerKey] = entry;
            }
            // A broken or empty relay drops everything the server had said.
            if (!Read(pkg, entry) || entry.Fights.Count == 0)
            {
                received.Remove(ServerKey);
                return;
            }
            entry.Until = Time.time + ReceivedTimeout;
        }

        /// <summary>
        /// Runs once per scan, so removal can come up to a second after Until.
        /// </summary>
        private static void ExpireReceived()
        {
            receivedToRemove.Clear();
            foreach (KeyValuePair<long, Received> pair in received)
            {
                if (Time.time > pair.Value.Until) receivedToRemove.Add(pair.Key);
            }
            foreach (long key in receivedToRemove)
            {
                // The server's relay entry is removed without a log line.
                if (key != ServerKey) Plugin.Debug(received[key].From + "'s boss fight is over.");
                received.Remove(key);
            }
        }

        private static string BossNames(List<Fight> list)
        {
            var names = new List<string>();
            foreach (Fight fight in list) names.Add(fight.BossName);
            return string.Join(", ", names.ToArray());
        }

        /// <summary>
        /// Yields lazily: local fights first, with the seconds since last seen, then received
        /// fights with their reporter.
        /// </summary>
        internal static IEnumerable<string> Describe()
        {
            foreach (Fight fight in fights.Values)
            {
                yield return fight.BossName + " at " + fight.BossPos.ToString("0") + ", " + fight.Players.Count
                    + " player(s) near, last seen fighting " + (Time.time - fight.LastSeen).ToString("0") + " s ago";
            }
            foreach (Received entry in received.Values)
            {
                foreach (Fight fight in entry.Fights)
                {
                    yield return fight.BossName + " at " + fight.BossPos.ToString("0") + ", " + fight.Players.Count
                        + " player(s) near (reported by " + entry.From + ")";
                }
            }
        }

        /// <summary>
        /// LastSeen is set only by Scan; fights read from messages keep 0 and are timed by their
        /// Received entry instead.
        /// </summary>
        private class Fight
        {
            public string BossName;
            public Vector3 BossPos;
            public readonly List<Vector3> Players = new List<Vector3>();
            public float LastSeen;
        }

        /// <summary>
        /// From is a player name or "the server", used in logs and Describe; Until is a Time.time
        /// deadline.
        /// </summary>
        private class Received
        {
            public string From;
            public readonly List<Fight> Fights = new List<Fight>();
            public float Until;
        }

        /// <summary>
        /// Registers the report RPC on the server and the relay RPC on clients.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
        private static class NewConnectionPatch
        {
            /// <summary>
            /// Uses the same hook as the ConfigSync patch, each registering its own RPC names on
            /// the connection.
            /// </summary>
            private static void Postfix(ZNet __instance, ZNetPeer __0)
            {
                if (__instance.IsServer())
                    __0.m_rpc.Register<ZPackage>(ReportRpc, OnReport);
                else
                    __0.m_rpc.Register<ZPackage>(RelayRpc, OnRelay);
            }
        }
    }
}
