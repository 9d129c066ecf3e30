/*
 * Adds two console commands once the game's terminal is initialised. ubf_status prints the fights
 * FightTracker knows about and the raid timing; ubf_raidsoon moves the raid timer forward. Both
 * read or write RandEventSystem's private fields through reflection and share EventDue, so the
 * remaining time shown and the time forced agree. Raid timing is only handled on the server, and
 * an event rate of zero or below counts as raids being off.
 */
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UndisturbedBossFights
{
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    internal static class Commands
    {
        /// <summary>
        /// Reflected handle to the raid counter: ubf_status reads it to get the remaining time, and
        /// ubf_raidsoon overwrites it.
        /// </summary>
        private static readonly FieldInfo eventTimer = AccessTools.Field(typeof(RandEventSystem), "m_eventTimer");
        private static readonly FieldInfo eventIntervalMin = AccessTools.Field(typeof(RandEventSystem), "m_eventIntervalMin");

        /// <summary>
        /// How many seconds ubf_raidsoon leaves on the timer; it is also printed in that command's
        /// help text and reply.
        /// </summary>
        private const float RaidSoonSeconds = 10f;

        /// <summary>
        /// Harmony postfix on Terminal.InitTerminal; the ConsoleCommand objects built here are not
        /// stored anywhere in this class.
        /// </summary>
        private static void Postfix()
        {
            new Terminal.ConsoleCommand("ubf_status",
                "- UndisturbedBossFights: show boss fights the mod sees and when the next raid roll is due",
                args =>
                {
                    // The flag makes the header print only before the first fight line, and the
                    // fallback line prints only when Describe yields nothing.
                    bool any = false;
                    foreach (string line in FightTracker.Describe())
                    {
                        if (!any) args.Context.AddString("Boss fights:");
                        any = true;
                        args.Context.AddString("  " + line);
                    }
                    if (!any) args.Context.AddString("No boss fight going on.");

                    RandEventSystem events = RandEventSystem.instance;
                    // The raid timer is only read here on the server, so clients and the main menu
                    // stop at this point.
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
                    // Example: with an interval minimum of 46, an event rate of 1 and the timer at
                    // 2160, the due point is 2760 and 600 seconds remain, printed as "10.0 min".
                    float secondsUntil = EventDue(events) - (float)eventTimer.GetValue(events);
                    // HoldingForLogin is checked before Holding, and the countdown shows only when
                    // neither is set.
                    args.Context.AddString(RaidPatch.HoldingForLogin
                        ? "A raid roll is due and waits until players have been in the world for 30 seconds."
                        : RaidPatch.Holding
                            ? "A raid roll is due and waiting for the boss fight to end."
                            : "Next raid roll in " + (secondsUntil / 60f).ToString("0.0", CultureInfo.InvariantCulture) + " min.");
                });

            // Registered with isCheat, unlike ubf_status.
            new Terminal.ConsoleCommand("ubf_raidsoon",
                "- UndisturbedBossFights: make the next raid roll due in " + RaidSoonSeconds + " seconds (for testing)",
                args =>
                {
                    RandEventSystem events = RandEventSystem.instance;
                    if (events == null || ZNet.instance == null || !ZNet.instance.IsServer())
                    {
                        args.Context.AddString("Only works on the server (single player or the host).");
                        return;
                    }
                    if (Game.m_eventRate <= 0f)
                    {
                        args.Context.AddString("Raids are turned off in this world.");
                        return;
                    }
                    // The roll happens when this timer reaches the interval; move the timer so the
                    // roll is due in a few seconds instead of waiting for the config's minimum.
                    eventTimer.SetValue(events, EventDue(events) - RaidSoonSeconds);
                    args.Context.AddString("The next raid roll is due in " + RaidSoonSeconds
                        + " seconds. Its chance to start a raid is still the usual one.");
                },
                isCheat: true);
        }

        /// <summary>
        /// Example: an interval minimum of 46 at event rate 2 gives 46 × 60 × 2 = 5520 seconds of
        /// timer.
        /// </summary>
        private static float EventDue(RandEventSystem events)
        {
            // Same formula as CheckRandomEvent: the roll is due once the timer reaches this amount.
            return (float)eventIntervalMin.GetValue(events) * 60f * Game.m_eventRate;
        }
    }
}
