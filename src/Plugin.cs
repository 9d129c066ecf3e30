/*
 * Keeps boss fights from being interrupted. A per-frame tracker finds bosses that are alerted or
 * have a target while a living player is close by. Harmony patches use that state to hold the
 * random-event timers on the server and to refuse natural spawns near the fight. Clients that see
 * a fight report it to the server every few seconds, since only the server's raid timers are
 * changed. ConfigSync pushes the server's settings to each client after the peer handshake and
 * expects a reply with the client's version, and two console commands show or move the raid timer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace UndisturbedBossFights
{
    [BepInPlugin(Guid, ModName, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "UndisturbedBossFights";
        public const string ModName = "UndisturbedBossFights";
        /// <summary>
        /// Version is sent both ways in the config handshake and compared as an exact string, so
        /// any difference at all raises a warning on both sides.
        /// </summary>
        public const string Version = "1.0.3";

        /// <summary>
        /// Set in Awake and read by the tracker and the patches, so none of them may run before
        /// Awake.
        /// </summary>
        internal static Synced<bool> DelayRaids;
        internal static Synced<bool> BlockSpawns;
        internal static Synced<float> SpawnBlockRadius;
        internal static Synced<float> FightDistance;
        /// <summary>
        /// DebugLog stays a plain ConfigEntry, so it never registers with ConfigSync and each
        /// player's own value applies.
        /// </summary>
        internal static ConfigEntry<bool> DebugLog;

        /// <summary>
        /// ConfigSync uses Instance to start its coroutine, since the static classes have no
        /// component of their own.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// Wraps the bound entry in Synced, whose constructor registers it with ConfigSync; the
        /// description gets a note about the server's value appended, and any acceptable-value
        /// range is kept.
        /// </summary>
        private Synced<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            return new Synced<T>(Config.Bind(section, key, defaultValue, new ConfigDescription(
                description.Description + " In multiplayer, the server's value is used.",
                description.AcceptableValues)));
        }

        /// <summary>
        /// Overload for plain-text descriptions that have no value range.
        /// </summary>
        private Synced<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            DelayRaids = Bind("1 - General", "DelayRaids", true,
                "While a boss fight is going on, no raid (random event) can start. A raid that was due waits until the fight is over, " +
                "then the game rolls for it as usual. Raids started from the console are not held back.");
            BlockSpawns = Bind("1 - General", "BlockSpawnsNearFight", true,
                "While a boss fight is going on, no new creatures spawn naturally near the boss or the players fighting it. " +
                "Creatures already there, the boss's own summons and creatures of a raid that was already running are not affected.");
            SpawnBlockRadius = Bind("1 - General", "SpawnBlockRadius", 80f,
                new ConfigDescription("How close (in meters) to the boss or a player fighting it a new creature may not spawn. " +
                    "The game spawns creatures 40-80 m from a player, so 80 blocks almost all of them.",
                    new AcceptableValueRange<float>(20f, 200f)));
            FightDistance = Bind("1 - General", "FightDistance", 60f,
                new ConfigDescription("A boss counts as being fought when it is alerted or has a target and a player is within this many meters of it.",
                    new AcceptableValueRange<float>(20f, 150f)));
            DebugLog = Config.Bind("1 - General", "DebugLog", false,
                "Writes boss fights, held-back raids and blocked spawns to the BepInEx log. Useful when reporting a problem. Not synced in multiplayer.");

            // PatchAll applies every class in this assembly that carries a HarmonyPatch attribute,
            // including the ones nested in FightTracker and ConfigSync; two of them postfix the
            // same ZNet method.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        }

        /// <summary>
        /// Called every frame; FightTracker does its own timing on top of it.
        /// </summary>
        private void Update()
        {
            FightTracker.Update();
        }

        /// <summary>
        /// The flag is checked on each call, so toggling DebugLog takes effect at once, though
        /// callers still build the message string either way.
        /// </summary>
        internal static void Debug(string message)
        {
            if (DebugLog.Value)
            {
                Log.LogInfo(message);
            }
        }
    }

    /// <summary>
    /// Keeps track of the boss fights going on.
    ///
    /// A boss counts as being fought when it is alive, alerted or has a target, and a player is within
    /// FightDistance of it. Once that no longer holds, the fight still counts for a while before it ends.
    ///
    /// In multiplayer the client of a player doing the fighting reports its fights to the server, which
    /// keeps them for a few seconds after the last report.
    /// </summary>
    internal static class FightTracker
    {
        /// <summary>
        /// Bosses are rescanned about once a second, not every frame.
        /// </summary>
        private const float ScanInterval = 1f;
        /// <summary>
        /// A fight stays in the table this many seconds after the last scan that saw it, so it
        /// survives a player stepping out of range for a short while.
        /// </summary>
        private const float EndDelay = 20f;
        /// <summary>
        /// A client repeats its report every 2 s and the server drops it 6 s after the last one, so
        /// a single lost report does not end the remote fight.
        /// </summary>
        private const float ReportInterval = 2f;
        private const float ReportTimeout = 6f;
        /// <summary>
        /// The server registers this name and clients invoke it, so both ends must use the same
        /// string.
        /// </summary>
        private const string ReportRpc = "UndisturbedBossFights_Fight";

        /// <summary>
        /// One boss seen in local scans. BossPos and Players are snapshots from the last scan that
        /// found a player in range, and IsNearFight measures against them.
        /// </summary>
        private class Fight
        {
            public string BossName;
            public Vector3 BossPos;
            public float LastSeen;
            public readonly List<Vector3> Players = new List<Vector3>();
        }

        /// <summary>
        /// What the server knows from a client's report: names and an expiry time only, with no
        /// positions, so it counts for AnyFightActive but not for spawn blocking.
        /// </summary>
        private class RemoteFight
        {
            public string PlayerName;
            public string BossNames;
            public float Until;
        }

        /// <summary>
        /// Local fights are keyed by the boss Character and remote ones by the peer's uid, so a
        /// client fighting several bosses is one remote entry.
        /// </summary>
        private static readonly Dictionary<Character, Fight> fights = new Dictionary<Character, Fight>();
        private static readonly Dictionary<long, RemoteFight> remoteFights = new Dictionary<long, RemoteFight>();
        /// <summary>
        /// Reused scratch lists, because entries can't be removed from a Dictionary while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<Character> toRemove = new List<Character>();
        private static readonly List<long> remoteToRemove = new List<long>();

        private static float scanTimer;
        private static float reportTimer;
        /// <summary>
        /// Only used to log a message when AnyFightActive changes.
        /// </summary>
        private static bool wasActive;

        /// <summary>
        /// True for local or reported fights; RaidPatch checks this on the server.
        /// </summary>
        internal static bool AnyFightActive
        {
            get { return fights.Count > 0 || remoteFights.Count > 0; }
        }

        internal static void Update()
        {
            // With no ZNet instance there is no session, so all fight state is dropped and the
            // next session starts empty.
            if (ZNet.instance == null)
            {
                fights.Clear();
                remoteFights.Clear();
                wasActive = false;
                return;
            }

            scanTimer += Time.deltaTime;
            if (scanTimer >= ScanInterval)
            {
                // Resetting to zero rather than subtracting drops the overshoot, so the real
                // period is slightly over one second.
                scanTimer = 0f;
                Scan();
                ExpireRemote();
            }

            // Only a client with a local fight reports; the server keeps its own fights and needs
            // no report.
            if (!ZNet.instance.IsServer() && fights.Count > 0)
            {
                reportTimer += Time.deltaTime;
                if (reportTimer >= ReportInterval)
                {
                    reportTimer = 0f;
                    Report();
                }
            }
            else
            {
                // Keeping the timer at ReportInterval while idle makes the first report go out on
                // the first frame a fight appears, not 2 s later.
                reportTimer = ReportInterval;
            }

            bool active = AnyFightActive;
            if (active != wasActive)
            {
                wasActive = active;
                Plugin.Debug(active ? "A boss fight started: raids and nearby spawns are held back." :
                    "No boss fight anymore: raids and spawns are back to normal.");
            }
        }

        /// <summary>
        /// For each living boss whose AI is alerted or has a target, every living player within
        /// FightDistance is collected. The first such player creates or refreshes the entry and
        /// clears its player list, so only this scan's positions remain. A boss with no player in
        /// range is left untouched, so its old entry keeps its last positions until EndDelay
        /// passes.
        /// </summary>
        private static void Scan()
        {
            float now = Time.time;
            float distance = Plugin.FightDistance.Value;

            foreach (Character character in Character.GetAllCharacters())
            {
                // A dead boss is skipped from then on, so its fight ends EndDelay seconds after
                // the last scan that saw it fighting, not at once.
                if (character == null || !character.IsBoss() || character.IsDead())
                {
                    continue;
                }
                var ai = character.GetBaseAI();
                if (ai == null || (!ai.IsAlerted() && !ai.HaveTarget()))
                {
                    continue;
                }
                Vector3 pos = character.transform.position;

                Fight fight = null;
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player == null || player.IsDead())
                    {
                        continue;
                    }
                    Vector3 playerPos = player.transform.position;
                    // With FightDistance 60, a player 61 m away is skipped; if every player is
                    // that far, the boss gets no update this scan.
                    if (Vector3.Distance(playerPos, pos) > distance)
                    {
                        continue;
                    }
                    // The entry is looked up or created only once a player in range is found, so a
                    // boss nobody is near never gets an entry.
                    if (fight == null)
                    {
                        fights.TryGetValue(character, out fight);
                        if (fight == null)
                        {
                            fight = new Fight();
                            fight.BossName = character.GetHoverName();
                            fights[character] = fight;
                            Plugin.Debug("Boss fight with " + fight.BossName + " at " + pos.ToString("0") + ".");
                        }
                        fight.Players.Clear();
                        fight.BossPos = pos;
                        fight.LastSeen = now;
                    }
                    fight.Players.Add(playerPos);
                }
            }

            // A fight last seen at time 100 stays while now − 100 ≤ 20 and is removed at the first
            // scan after 120, around 121 with a one-second scan.
            toRemove.Clear();
            foreach (KeyValuePair<Character, Fight> entry in fights)
            {
                if (now - entry.Value.LastSeen > EndDelay)
                {
                    toRemove.Add(entry.Key);
                }
            }
            foreach (Character character in toRemove)
            {
                Plugin.Debug("Boss fight with " + fights[character].BossName + " is over.");
                fights.Remove(character);
            }
        }

        /// <summary>
        /// Compares squared distances, so no square roots are needed, and returns true at the first
        /// boss or player position within SpawnBlockRadius. Only local fights count. With radius 80
        /// the limit is 6400, and a point 70 m from a player gives 4900, which is inside.
        /// </summary>
        internal static bool IsNearFight(Vector3 pos, out string bossName)
        {
            float radius = Plugin.SpawnBlockRadius.Value;
            float radiusSqr = radius * radius;
            foreach (Fight fight in fights.Values)
            {
                // Set before the checks so it is already correct when either check returns; it is
                // set back to null if nothing matches.
                bossName = fight.BossName;
                if ((fight.BossPos - pos).sqrMagnitude <= radiusSqr)
                {
                    return true;
                }
                foreach (Vector3 playerPos in fight.Players)
                {
                    if ((playerPos - pos).sqrMagnitude <= radiusSqr)
                    {
                        return true;
                    }
                }
            }
            bossName = null;
            return false;
        }

        /// <summary>
        /// Joins the local boss names with ", "; two bosses with the same hover name give that name
        /// twice.
        /// </summary>
        private static string LocalBossNames()
        {
            List<string> names = new List<string>();
            foreach (Fight fight in fights.Values)
            {
                names.Add(fight.BossName);
            }
            return string.Join(", ", names.ToArray());
        }

        private static void Report()
        {
            // With no server RPC the report is skipped and tried again at the next interval.
            ZRpc serverRpc = ZNet.instance.GetServerRPC();
            if (serverRpc != null)
            {
                serverRpc.Invoke(ReportRpc, LocalBossNames());
            }
        }

        /// <summary>
        /// On the server only, registers the report handler on each new peer's RPC; ConfigSync has
        /// its own postfix on the same method.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class NewConnectionPatch
        {
            private static void Postfix(ZNet __instance, ZNetPeer __0)
            {
                if (__instance.IsServer())
                {
                    __0.m_rpc.Register<string>(ReportRpc, OnReport);
                }
            }
        }

        /// <summary>
        /// Finds the sending peer by its RPC object and ignores reports from an RPC that matches no
        /// peer. Each report replaces the boss names and moves the expiry to ReportTimeout seconds
        /// from now; the debug message fires only when the entry is new.
        /// </summary>
        private static void OnReport(ZRpc rpc, string bossNames)
        {
            ZNetPeer peer = null;
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                if (p.m_rpc == rpc)
                {
                    peer = p;
                }
            }
            if (peer == null)
            {
                return;
            }
            RemoteFight fight;
            if (!remoteFights.TryGetValue(peer.m_uid, out fight))
            {
                fight = new RemoteFight();
                remoteFights[peer.m_uid] = fight;
                Plugin.Debug(peer.m_playerName + " is in a boss fight with " + bossNames + ".");
            }
            fight.PlayerName = peer.m_playerName;
            fight.BossNames = bossNames;
            fight.Until = Time.time + ReportTimeout;
        }

        /// <summary>
        /// Runs with the scan, about once a second. A report at time 50 sets Until to 56, and the
        /// first scan after 56 removes the entry if no newer report has come.
        /// </summary>
        private static void ExpireRemote()
        {
            remoteToRemove.Clear();
            foreach (KeyValuePair<long, RemoteFight> entry in remoteFights)
            {
                if (Time.time > entry.Value.Until)
                {
                    remoteToRemove.Add(entry.Key);
                }
            }
            foreach (long uid in remoteToRemove)
            {
                Plugin.Debug(remoteFights[uid].PlayerName + "'s boss fight is over.");
                remoteFights.Remove(uid);
            }
        }

        /// <summary>
        /// Evaluated lazily for ubf_status. Local fights give position, player count and seconds
        /// since last seen, while reported fights give only the names.
        /// </summary>
        internal static IEnumerable<string> Describe()
        {
            foreach (Fight fight in fights.Values)
            {
                yield return fight.BossName + " at " + fight.BossPos.ToString("0") + ", " + fight.Players.Count +
                    " player(s) near, last seen fighting " + (Time.time - fight.LastSeen).ToString("0") + " s ago";
            }
            foreach (RemoteFight fight in remoteFights.Values)
            {
                yield return fight.PlayerName + " is fighting " + fight.BossNames + " (reported by their game)";
            }
        }
    }

    /// <summary>
    /// Holds random events back while a boss fight is going on.
    ///
    /// Before the game updates its random events, the main event timer and the timers of enabled
    /// standalone events that are not running are kept just short of their interval while a boss fight
    /// is going on, so the raid is rolled the moment the fight is over.
    /// Raids started from the console are not held back.
    /// </summary>
    [HarmonyPatch(typeof(RandEventSystem), "UpdateRandomEvent")]
    internal static class RaidPatch
    {
        /// <summary>
        /// Sets the held timer 0.01 s further back, so timer plus dt stays below the interval
        /// rather than landing on it.
        /// </summary>
        private const float Margin = 0.01f;
        /// <summary>
        /// Remembers that a roll is being held, so the message logs once per hold and ubf_status
        /// can report it.
        /// </summary>
        private static bool holding;

        /// <summary>
        /// __0 is used as the frame's time step. The timer is taken by ref so it can be written
        /// back, and writing ev.m_time inside foreach compiles only because RandomEvent is a class,
        /// so the game's own entries change.
        /// </summary>
        private static void Prefix(float __0, ref float ___m_eventTimer, float ___m_eventIntervalMin,
            List<RandomEvent> ___m_events, RandomEvent ___m_activeEvent)
        {
            // Only the server's timers are changed; on a client the prefix does nothing.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            float dt = __0;

            // A zero or negative event rate is left alone, because a zero interval would push the
            // held timer below zero. Leaving this branch also ends any hold.
            if (!Plugin.DelayRaids.Value || !FightTracker.AnyFightActive || Game.m_eventRate <= 0f)
            {
                if (holding)
                {
                    holding = false;
                    Plugin.Debug("Boss fight over: the held raid roll happens now.");
                }
                return;
            }

            bool held = false;
            // An interval of 46 min at rate 1 gives 2760 s. With the timer at 2759.99 and dt 0.02
            // the sum passes 2760, so the timer becomes 2760 − 0.02 − 0.01 = 2759.97 and timer
            // plus dt is 2759.99.
            float mainInterval = ___m_eventIntervalMin * 60f * Game.m_eventRate;
            if (___m_eventTimer + dt > mainInterval)
            {
                ___m_eventTimer = mainInterval - dt - Margin;
                held = true;
            }

            // Standalone events are held on their own timers, scaled by the same event rate;
            // disabled ones, ones with no interval and the event already running are skipped.
            foreach (RandomEvent ev in ___m_events)
            {
                if (!ev.m_enabled || ev.m_standaloneInterval <= 0f || ev == ___m_activeEvent)
                {
                    continue;
                }
                float interval = ev.m_standaloneInterval * Game.m_eventRate;
                if (ev.m_time + dt > interval)
                {
                    ev.m_time = interval - dt - Margin;
                    held = true;
                }
            }

            // The message logs only on the first held frame of a hold.
            if (held && !holding)
            {
                holding = true;
                Plugin.Debug("A raid roll is due, but a boss fight is going on. Holding it until the fight is over.");
            }
        }

        /// <summary>
        /// True from the first held roll until a frame in which the setting, the fights or the
        /// event rate no longer allow holding.
        /// </summary>
        internal static bool Holding
        {
            get { return holding; }
        }
    }

    /// <summary>
    /// Holds natural spawns back while a boss fight is going on and the spawn point is near it.
    /// Spawns made for an event are let through.
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    internal static class SpawnPatch
    {
        /// <summary>
        /// Returning false skips the game's Spawn for this creature. __1 is the spawn point
        /// measured against the fights, __2 being true lets the spawn through, and __0 is only used
        /// for the log line. With BlockSpawns off, no fight lookup is done.
        /// </summary>
        private static bool Prefix(SpawnSystem.SpawnData __0, Vector3 __1, bool __2)
        {
            if (__2 || !Plugin.BlockSpawns.Value)
            {
                return true;
            }
            string bossName;
            if (!FightTracker.IsNearFight(__1, out bossName))
            {
                return true;
            }
            Plugin.Debug("Blocked a " + __0.m_prefab.name + " from spawning at " + __1.ToString("0") +
                " during the fight with " + bossName + ".");
            return false;
        }
    }

    /// <summary>
    /// A config entry of the mod, known to the code that syncs them.
    /// </summary>
    internal interface ISynced
    {
        /// <summary>
        /// Key is the entry's "Section/Key"; values are matched across the network by it, so server
        /// and client must bind the same sections and keys.
        /// </summary>
        string Key { get; }
        string Serialize();
        void ApplyServer(string text);
        void ClearServer();
    }

    /// <summary>
    /// A config entry whose value in multiplayer comes from the server. The config file holds the value
    /// the player chose, so the setting is back as it was when a connection to a server is left.
    /// </summary>
    public class Synced<T> : ISynced
    {
        /// <summary>
        /// Entry holds the player's own value; a server value is never written into it.
        /// </summary>
        public readonly ConfigEntry<T> Entry;

        public event Action Changed;

        private T serverValue;
        private bool hasServerValue;

        /// <summary>
        /// A local edit raises Changed and tells ConfigSync. On the server that resends every
        /// setting to every peer; on a client the call returns at once, so the edit reaches the
        /// file but Value still gives the server's value.
        /// </summary>
        public Synced(ConfigEntry<T> entry)
        {
            Entry = entry;
            entry.SettingChanged += delegate
            {
                RaiseChanged();
                ConfigSync.OnLocalChanged();
            };
            ConfigSync.Register(this);
        }

        public T Value
        {
            // Gives the server's value once one has arrived, and the file value otherwise.
            get { return hasServerValue ? serverValue : Entry.Value; }
        }

        public string Key
        {
            get { return Entry.Definition.Section + "/" + Entry.Definition.Key; }
        }

        public string Serialize()
        {
            // Sends Entry.Value, the server's own file value, never one it received. The value
            // travels as TOML text and ApplyServer parses it back.
            return TomlTypeConverter.ConvertToString(Entry.Value, typeof(T));
        }

        public void ApplyServer(string text)
        {
            // Text that doesn't convert throws here before hasServerValue is set, so the previous
            // value stays in use; OnConfig catches the exception.
            serverValue = (T)TomlTypeConverter.ConvertToValue(text, typeof(T));
            hasServerValue = true;
            RaiseChanged();
        }

        public void ClearServer()
        {
            // With no server value held, leaving a session raises no Changed event.
            if (!hasServerValue)
            {
                return;
            }
            hasServerValue = false;
            RaiseChanged();
        }

        private void RaiseChanged()
        {
            if (Changed != null)
            {
                Changed();
            }
        }
    }

    /// <summary>
    /// Makes every player use the settings of the server, over an RPC the client registers when it
    /// connects.
    /// </summary>
    internal static class ConfigSync
    {
        private const string ConfigRpc = "UndisturbedBossFights_Config";
        private const string HelloRpc = "UndisturbedBossFights_Hello";
        /// <summary>
        /// How long the server waits after sending settings before warning that a peer never
        /// answered.
        /// </summary>
        private const float HelloTimeout = 20f;

        /// <summary>
        /// Filled by Synced constructors during Awake in binding order; Send writes in that order,
        /// but OnConfig matches by key, so the order doesn't have to agree.
        /// </summary>
        private static readonly List<ISynced> settings = new List<ISynced>();
        /// <summary>
        /// Uids of peers that answered with Hello; emptied when ZNet is destroyed.
        /// </summary>
        private static readonly HashSet<long> peersWithMod = new HashSet<long>();

        internal static void Register(ISynced setting)
        {
            settings.Add(setting);
        }

        private static bool IsServer
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        internal static void OnLocalChanged()
        {
            if (!IsServer)
            {
                return;
            }
            // Resends the full set of settings to each peer that has an RPC.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer.m_rpc != null)
                {
                    Send(peer);
                }
            }
        }

        /// <summary>
        /// Each side registers only the handler for what it receives: the server listens for Hello
        /// and the client listens for the config package.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class NewConnectionPatch
        {
            private static void Postfix(ZNet __instance, ZNetPeer __0)
            {
                if (__instance.IsServer())
                {
                    __0.m_rpc.Register<string>(HelloRpc, OnHello);
                }
                else
                {
                    __0.m_rpc.Register<ZPackage>(ConfigRpc, OnConfig);
                }
            }
        }

        /// <summary>
        /// The package holds the version, the count, then key and text pairs; OnConfig reads them
        /// in the same order.
        /// </summary>
        private static void Send(ZNetPeer peer)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Plugin.Version);
            pkg.Write(settings.Count);
            foreach (ISynced setting in settings)
            {
                pkg.Write(setting.Key);
                pkg.Write(setting.Serialize());
            }
            peer.m_rpc.Invoke(ConfigRpc, pkg);
        }

        /// <summary>
        /// Reads every pair into a dictionary first, then applies those whose key a local setting
        /// has. Unknown keys are ignored, and settings the server didn't send keep whatever value
        /// they had. The Hello reply at the end marks this client as having the mod.
        /// </summary>
        private static void OnConfig(ZRpc rpc, ZPackage pkg)
        {
            string serverVersion = pkg.ReadString();
            int count = pkg.ReadInt();
            Dictionary<string, string> values = new Dictionary<string, string>();
            for (int i = 0; i < count; i++)
            {
                string key = pkg.ReadString();
                values[key] = pkg.ReadString();
            }
            foreach (ISynced setting in settings)
            {
                string text;
                if (!values.TryGetValue(setting.Key, out text))
                {
                    continue;
                }
                try
                {
                    setting.ApplyServer(text);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Could not apply server value for " + setting.Key + ": " + ex.Message);
                }
            }
            Plugin.Log.LogInfo("Using the server's UndisturbedBossFights settings.");
            if (serverVersion != Plugin.Version)
            {
                Warn("UndisturbedBossFights version mismatch: server has " + serverVersion + ", you have " + Plugin.Version + ".");
            }
            rpc.Invoke(HelloRpc, Plugin.Version);
        }

        /// <summary>
        /// Adds the peer's uid even when the versions differ; a difference only raises a warning on
        /// the server.
        /// </summary>
        private static void OnHello(ZRpc rpc, string clientVersion)
        {
            ZNetPeer peer = FindPeer(rpc);
            if (peer == null)
            {
                return;
            }
            peersWithMod.Add(peer.m_uid);
            if (clientVersion != Plugin.Version)
            {
                Warn(peer.m_playerName + " has UndisturbedBossFights " + clientVersion + ", the server has " + Plugin.Version + ".");
            }
        }

        /// <summary>
        /// After HelloTimeout the warning shows only if the session still exists, the peer is still
        /// connected and it never sent Hello; otherwise the coroutine ends quietly.
        /// </summary>
        private static IEnumerator CheckHello(ZNetPeer peer)
        {
            yield return new WaitForSeconds(HelloTimeout);
            if (ZNet.instance == null || !ZNet.instance.GetPeers().Contains(peer) || peersWithMod.Contains(peer.m_uid))
            {
                yield break;
            }
            Warn(peer.m_playerName + " doesn't have UndisturbedBossFights installed. Raids and spawns near them may still interrupt boss fights.");
        }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static class PeerInfoPatch
        {
            /// <summary>
            /// On the server, settings go out to the peer after its peer-info step, and the Hello
            /// check starts at the same time; a peer that isn't found gets neither.
            /// </summary>
            private static void Postfix(ZNet __instance, ZRpc __0)
            {
                if (!__instance.IsServer())
                {
                    return;
                }
                ZNetPeer peer = FindPeer(__0);
                if (peer == null)
                {
                    return;
                }
                Send(peer);
                Plugin.Instance.StartCoroutine(CheckHello(peer));
            }
        }

        private static ZNetPeer FindPeer(ZRpc rpc)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer.m_rpc == rpc)
                {
                    return peer;
                }
            }
            return null;
        }

        /// <summary>
        /// Always logs the message; it also appears in the center of the screen only when
        /// MessageHud has an instance.
        /// </summary>
        private static void Warn(string message)
        {
            Plugin.Log.LogWarning(message);
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message);
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        private static class LeavePatch
        {
            /// <summary>
            /// After ZNet is destroyed, every setting falls back to its file value and the peer
            /// list is emptied, so the next session starts over.
            /// </summary>
            private static void Postfix()
            {
                foreach (ISynced setting in settings)
                {
                    setting.ClearServer();
                }
                peersWithMod.Clear();
            }
        }
    }

    /// <summary>
    /// Console commands. Raid timing is only known and changed on the server (single player and the host).
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class Commands
    {
        private const float RaidSoonSeconds = 10f;

        /// <summary>
        /// Reflection handles to private RandEventSystem fields, looked up once: ubf_status reads
        /// the timer and ubf_raidsoon writes it.
        /// </summary>
        private static readonly System.Reflection.FieldInfo eventTimer = AccessTools.Field(typeof(RandEventSystem), "m_eventTimer");
        private static readonly System.Reflection.FieldInfo eventIntervalMin = AccessTools.Field(typeof(RandEventSystem), "m_eventIntervalMin");

        /// <summary>
        /// Registers both commands each time InitTerminal runs.
        /// </summary>
        private static void Postfix()
        {
            new Terminal.ConsoleCommand("ubf_status", "- UndisturbedBossFights: show boss fights the mod sees and when the next raid roll is due", args =>
            {
                bool any = false;
                foreach (string line in FightTracker.Describe())
                {
                    if (!any)
                    {
                        args.Context.AddString("Boss fights:");
                    }
                    any = true;
                    args.Context.AddString("  " + line);
                }
                if (!any)
                {
                    args.Context.AddString("No boss fight going on.");
                }

                RandEventSystem events = RandEventSystem.instance;
                // Raid timing comes from the server's RandEventSystem, so on a client the command
                // stops after listing the fights.
                if (events == null || ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    args.Context.AddString("Raid timing is only known on the server.");
                    return;
                }
                if (Game.m_eventRate <= 0f)
                {
                    args.Context.AddString("Raids are turned off in this world.");
                    return;
                }
                float timer = (float)eventTimer.GetValue(events);
                // An interval of 2760 s with the timer at 2400 gives 360 s due, printed as "6.0
                // min"; InvariantCulture keeps a dot as the decimal separator.
                float due = EventDue(events) - timer;
                // While RaidPatch holds a roll the timer sits just below the interval, so the
                // command reports the wait instead of a time near zero.
                args.Context.AddString(RaidPatch.Holding
                    ? "A raid roll is due and waiting for the boss fight to end."
                    : "Next raid roll in " + (due / 60f).ToString("0.0", CultureInfo.InvariantCulture) + " min.");
            });

            new Terminal.ConsoleCommand("ubf_raidsoon", "- UndisturbedBossFights: make the next raid roll due in " + RaidSoonSeconds + " seconds (for testing)", args =>
            {
                RandEventSystem events = RandEventSystem.instance;
                if (events == null || ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    args.Context.AddString("Only works on the server (single player or the host).");
                    return;
                }
                // Sets the timer 10 s short of the interval, for example 2760 − 10 = 2750. During
                // a fight RaidPatch still holds it, and the command is marked as a cheat.
                eventTimer.SetValue(events, EventDue(events) - RaidSoonSeconds);
                args.Context.AddString("The next raid roll is due in " + RaidSoonSeconds + " seconds. " +
                    "Its chance to start a raid is still the usual one.");
            }, isCheat: true);
        }

        /// <summary>
        /// Uses the same main-interval formula as RaidPatch: minutes times 60 times the world's
        /// event rate.
        /// </summary>
        private static float EventDue(RandEventSystem events)
        {
            return (float)eventIntervalMin.GetValue(events) * 60f * Game.m_eventRate;
        }
    }

}
