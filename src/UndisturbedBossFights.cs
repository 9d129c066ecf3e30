/*
 * Holds random raids back and blocks natural spawns during boss fights by patching the game's
 * raid-timer update and its spawn call. The Unity Update hook refreshes FightTracker every frame,
 * and both patches read its fight state. RaidPatch runs only on the server. When a raid timer is
 * about to pass its interval while a fight or the post-load grace period is active, RaidPatch
 * rewinds the timer to just short of that interval, keeping the hold in static fields until the
 * reason ends or the cap runs out. SpawnPatch cancels a spawn whenever its position is near an
 * active fight. Plugin binds the settings in Awake before applying the patches.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace UndisturbedBossFights
{
    /// <summary>
    /// A raid (random event) is picked from a timer. When that timer fires while a boss fight is going on, the
    /// raid is held back: the timer is kept just below the moment it would normally fire, so the roll happens
    /// after the fight. It is not blocked outright.
    ///
    /// MaxRaidDelayMinutes is the longest a raid may wait this way, so a boss left alone near a base (which keeps
    /// "seeing" its surroundings) cannot hold raids back forever. Raids started from the console are never held.
    /// </summary>
    [HarmonyPatch(typeof(RandEventSystem), "UpdateRandomEvent")]
    internal static class RaidPatch
    {
        // The game picks a raid when its timer goes past the event's interval.
        // The timer is set to just under the interval so the same roll is retried on the next update.
        const float Margin = 0.01f;

        // Right after loading the world, raids are held until the first player has been in for this many seconds.
        const float LoginGrace = 30f;

        // Raids are held for login at most this many seconds after the world starts.
        const float LoginGraceWindow = 300f;

        // After a held raid is let go because of the cap, the timers are left alone for this long.
        const float ReleaseTime = 2f;

        /// <summary>
        /// Hold reasons are returned by HoldReason and compared with ==, which for C# strings
        /// compares the text.
        /// </summary>
        const string FightReason = "fight";
        const string LoginReason = "login";

        /// <summary>
        /// These fields are static, so they persist across updates and are cleared only by Reset.
        /// </summary>
        static bool holding;            // a raid has been held back
        static string holdingFor;       // why, "fight" or "login"
        static float holdStart;         // when the raid was first held
        static float releaseUntil;      // timers are not held again before this time

        /// <summary>
        /// -1 marks a time that has not been recorded yet; HoldReason fills both in on first use.
        /// </summary>
        static float worldStart = -1f;
        static float firstPlayer = -1f;

        /// <summary>
        /// Harmony passes the method's first argument as __0 and the private fields by name;
        /// m_eventTimer is by ref so it can be rewritten. A void prefix never skips the original,
        /// so the game's own update still runs after the timers have been rewound.
        /// </summary>
        static void Prefix(float __0, ref float ___m_eventTimer, float ___m_eventIntervalMin, List<RandomEvent> ___m_events, RandomEvent ___m_activeEvent)
        {
            // Only the server deals with event timers.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            // Every timestamp here (holdStart, releaseUntil, worldStart, firstPlayer) uses this
            // same Time.time clock, in seconds.
            float now = Time.time;
            float dt = __0;

            string holdReason = HoldReason(now);

            // Nothing is going on, or nothing to release: back to normal.
            if (holdReason == null)
            {
                // Nothing is clamped on this update, so the game's own check sees the real timer
                // and rolls as usual.
                if (holding)
                {
                    holding = false;
                    // DelayRaids is tested first because turning it off also makes HoldReason
                    // return null, whatever the stored reason was.
                    Plugin.Debug(!Plugin.DelayRaids.Value
                        ? "DelayRaids was turned off: the held raid roll happens now."
                        : holdingFor == LoginReason
                            ? "Players are in the world: the held raid roll happens now."
                            : "Boss fight over: the held raid roll happens now.");
                }
                return;
            }

            // The reason can change while raids are being held, so keep it up to date.
            if (holding)
                holdingFor = holdReason;

            // A boss left alone keeps "seeing" its surroundings, so the fight may never end: give up and let the
            // raid go, or it would be delayed for hours.
            if (holding && holdReason != LoginReason && now - holdStart > Plugin.MaxRaidDelay.Value * 60f)
            {
                // Example: with MaxRaidDelayMinutes 15, a hold that started at 100 s is let go
                // once now passes 1000 s. Login holds are exempt here because LoginGraceWindow
                // already bounds them.
                holding = false;
                releaseUntil = now + ReleaseTime;
                Plugin.Debug("A raid roll has waited " + Plugin.MaxRaidDelay.Value.ToString("0") + " min for boss fights to end (MaxRaidDelayMinutes): it happens now.");
                return;
            }

            // During the release window nothing is rewound, so the overdue timer fires normally in
            // the game's own update.
            if (now < releaseUntil)
                return;

            bool due = false;

            // Worldwide raids (the rate-scaled timer).
            if (Game.m_eventRate > 0f)
            {
                // The interval is in minutes and is scaled by the event rate. Example: 46 min at
                // rate 1 gives 2760 s. If the timer is 2759.99 and dt is 0.02, it would reach
                // 2760.01, so it is set to 2760 − 0.02 − 0.01 = 2759.97. Adding dt then leaves it
                // at 2759.99, one margin short.
                float wide = ___m_eventIntervalMin * 60f * Game.m_eventRate;
                if (___m_eventTimer + dt > wide)
                {
                    ___m_eventTimer = wide - dt - Margin;
                    due = true;
                }
            }

            // Events with their own standalone timer.
            foreach (var ev in ___m_events)
            {
                // Disabled events, events without a standalone interval, and the currently running
                // event are left alone, as are all of them while raids are off (event rate zero).
                if (!ev.m_enabled || ev.m_standaloneInterval <= 0f || ev == ___m_activeEvent || Game.m_eventRate <= 0f)
                    continue;
                float interval = ev.m_standaloneInterval * Game.m_eventRate;
                if (ev.m_time + dt > interval)
                {
                    ev.m_time = interval - dt - Margin;
                    due = true;
                }
            }

            // holdStart is set only when a hold begins, so later rewinds keep the original start
            // and the cap counts from the first due roll.
            if (due && !holding)
            {
                holding = true;
                holdingFor = holdReason;
                holdStart = now;
                Plugin.Debug(holdReason == LoginReason
                    ? "A raid roll is due right after loading the world. Holding it until players are in."
                    : "A raid roll is due, but a boss fight is going on. Holding it until the fight is over.");
            }
        }

        /// <summary>Why raids are being held right now, or null when they are not.</summary>
        static string HoldReason(float now)
        {
            // Turning DelayRaids off ends any hold at once, because Prefix treats a null reason as
            // release.
            if (!Plugin.DelayRaids.Value) return null;

            // A boss fight is going on.
            if (FightTracker.AnyFightActive)
                return FightReason;

            // Right after loading the world, until the first player has been in for LoginGrace seconds,
            // but no longer than LoginGraceWindow seconds after the world started.
            if (worldStart < 0f)
                worldStart = now;
            // The first player seen is recorded only once, so players leaving and rejoining does
            // not restart the grace.
            if (firstPlayer < 0f && AnyPlayer())
                firstPlayer = now;

            // Example: the world starts at 10 s and a player is first seen at 100 s, so raids are
            // held until 130 s. With no player at all, the hold ends at 310 s.
            if ((now - worldStart) < LoginGraceWindow &&
                (firstPlayer < 0f || now - firstPlayer < LoginGrace))
                return LoginReason;

            return null;
        }

        static bool AnyPlayer()
        {
            // A local player counts, as does any connected peer that reports ready.
            if (Player.m_localPlayer != null)
                return true;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady())
                    return true;
            return false;
        }

        internal static void Reset()
        {
            // holdingFor and holdStart are left as they are; with holding false they are
            // overwritten before they are read again.
            holding = false;
            releaseUntil = 0f;
            worldStart = -1f;
            firstPlayer = -1f;
        }

        internal static bool Holding => holding;
        /// <summary>
        /// True only during an active hold whose current reason is the post-load grace.
        /// </summary>
        internal static bool HoldingForLogin => holding && holdingFor == LoginReason;
    }

    /// <summary>
    /// Creatures cannot spawn naturally near a boss fight while one is going on. Creatures already in the
    /// area are not affected, and neither are spawns for events.
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    internal static class SpawnPatch
    {
        static bool Prefix(SpawnSystem.SpawnData __0, Vector3 __1, bool __2)
        {
            // A true third argument lets the spawn go ahead untouched, as does BlockSpawns being
            // off. Returning true runs the game's spawn.
            if (__2 || !Plugin.BlockSpawns.Value) return true;

            // The boss name is reported only for the log. Returning false makes Harmony skip the
            // original spawn.
            if (FightTracker.IsNearFight(__1, out string boss))
            {
                if (Plugin.DebugLog.Value)
                    Plugin.Log.LogInfo("Blocked a " + __0.m_prefab.name + " from spawning at " + __1.ToString("0") + " during the fight with " + boss + ".");
                return false;
            }
            return true;
        }
    }

    [BepInPlugin(Guid, ModName, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "UndisturbedBossFights";
        public const string ModName = "UndisturbedBossFights";
        public const string Version = "1.0.4";

        // Values the server owns in multiplayer; DebugLog is local.
        internal static Synced<bool> DelayRaids, BlockSpawns;
        /// <summary>
        /// These are wrapped by Bind, which appends the server-value note to the description.
        /// </summary>
        internal static Synced<float> MaxRaidDelay, SpawnBlockRadius, FightDistance;
        /// <summary>
        /// Bound straight through Config.Bind, so it is not wrapped in Synced and stays local.
        /// </summary>
        internal static ConfigEntry<bool> DebugLog;

        internal static Plugin Instance;
        internal static ManualLogSource Log;

        Synced<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // A new description is built so the suffix is added while the original
            // acceptable-value range is kept.
            return new Synced<T>(Config.Bind(section, key, defaultValue,
                new ConfigDescription(description.Description + " In multiplayer, the server's value is used.", description.AcceptableValues)));
        }

        Synced<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        void Awake()
        {
            // Instance and Log are set before patching, so patched code can log from its first
            // call.
            Instance = this;
            Log = Logger;

            DelayRaids = Bind("1 - General", "DelayRaids", true,
                "While a boss fight is going on, no raid (random event) can start. A raid that was due waits until the " +
                "fight is over, then the game rolls for it as usual. Raids started from the console are not held back.");
            MaxRaidDelay = Bind("1 - General", "MaxRaidDelayMinutes", 15f, new ConfigDescription(
                "The longest a raid roll waits for boss fights to end. If fights keep going longer (for example a boss " +
                "left alive near a base keeps noticing someone), the roll happens anyway.",
                new AcceptableValueRange<float>(1f, 120f)));
            BlockSpawns = Bind("1 - General", "BlockSpawnsNearFight", true,
                "While a boss fight is going on, no new creatures spawn naturally near the boss or the players fighting " +
                "it. Creatures already there and the boss's own summons are not affected, and neither are creature " +
                "nests and other fixed spawners.");
            SpawnBlockRadius = Bind("1 - General", "SpawnBlockRadius", 80f, new ConfigDescription(
                "How close (in meters) to the boss or a player fighting it a new creature may not spawn. The game spawns " +
                "creatures 40-80 m from a player, so 80 blocks almost all of them.",
                new AcceptableValueRange<float>(20f, 200f)));
            FightDistance = Bind("1 - General", "FightDistance", 60f, new ConfigDescription(
                "A boss counts as being fought when it is alerted or has a target and a player is within this many meters of it.",
                new AcceptableValueRange<float>(20f, 150f)));
            DebugLog = Config.Bind("1 - General", "DebugLog", false,
                "Writes boss fights, held-back raids and blocked spawns to the BepInEx log. Useful when reporting a problem. Not synced in multiplayer.");

            // Applies every Harmony-attributed patch class in this assembly, including RaidPatch
            // and SpawnPatch.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        }

        void Update()
        {
            // Fight state is recomputed once per frame; RaidPatch and SpawnPatch only read it.
            FightTracker.Update();
        }

        internal static void Debug(string message)
        {
            // Plugin.Debug output appears only when the local DebugLog setting is on.
            if (DebugLog.Value)
                Log.LogInfo(message);
        }
    }

    /// <summary>
    /// A setting addressed by Key that can be written as text and can take or drop a value in text
    /// form through ApplyServer and ClearServer.
    /// </summary>
    internal interface ISynced
    {
        string Key { get; }
        string Serialize();
        void ApplyServer(string text);
        void ClearServer();
    }
}
