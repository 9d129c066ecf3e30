/*
 * Each test builds a world through the example host with Start, types lines into it with Run and
 * searches the printed text that Run returns. All timing is world time, stepped in 0.02-second
 * frames by wait lines. The network tests add a second side: either a child host or a bare ZRpc
 * that the test reads and writes itself.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UndisturbedBossFights;
using Xunit;

/// <summary>One test for each job of the mod, run through the example host.</summary>
public class JobTests : WorldTest
{
    [Fact]
    public void AwakeBindsTheSettingsAndAppliesThePatches()
    {
        Start();
        ConfigFile config = Plugin.Instance.Config;
        foreach (string key in new[] { "DelayRaids", "MaxRaidDelayMinutes", "BlockSpawnsNearFight", "SpawnBlockRadius", "FightDistance" })
            Assert.EndsWith("In multiplayer, the server's value is used.", config["1 - General", key].Description.Description);
        Assert.DoesNotContain("server's value", config["1 - General", "DebugLog"].Description.Description);
        // Sorting by name keeps the check independent of the order in which Harmony lists the
        // patched methods.
        Assert.Equal(new[] { "InitTerminal", "OnDestroy", "OnNewConnection", "RPC_PeerInfo", "Spawn", "UpdateRandomEvent" },
            Harmony.GetAllPatchedMethods().Select(method => method.Name).OrderBy(name => name));
    }

    [Fact]
    public void AnAlertedBossWithAPlayerNearIsAFightUntil20SecondsAfterItWasLastSeen()
    {
        Start();
        Assert.Contains("Boss fight with Ogre at (50, 0, 0).", Run("player Ann 0 0 0", "boss Ogre 50 0 0 alerted", "wait 1.1"));
        // Without "alerted" the boss is calm, so it was last seen fighting during the first wait.
        // Another 19 seconds stays inside the 20-second grace, and 2 more seconds pass it.
        Assert.DoesNotContain("is over", Run("boss Ogre 50 0 0", "wait 19"));
        Assert.Contains("Boss fight with Ogre is over.", Run("wait 2"));
    }

    [Fact]
    public void ARaidRollDueDuringAFightHappensRightAfterIt()
    {
        Start();
        // Waiting 31 seconds gets past the 30 seconds that players must be in the world before a
        // raid. Cheats are switched on before ubf_raidsoon runs.
        Run("player Ann 0 0 0", "wait 31", "boss Ogre 50 0 0 alerted", "wait 1.1", "devcommands", "ubf_raidsoon");
        // The roll falls due 10 seconds after ubf_raidsoon, inside these 11 seconds, while Ogre is
        // still a fight.
        string during = Run("wait 11");
        Assert.Contains("Holding it until the fight is over.", during);
        Assert.DoesNotContain("starts.", during);
        // The boss is now calm, and 22 seconds passes the 20-second grace, so the fight ends and
        // the held roll runs.
        string after = Run("boss Ogre 50 0 0", "wait 22");
        Assert.Matches(@"Boss fight over: the held raid roll happens now.\s+Raid \w+ starts.", after);
    }

    [Fact]
    public void ANaturalSpawnNearAFightIsBlockedAndAnEventSpawnPasses()
    {
        Start();
        Run("player Ann 0 0 0", "boss Ogre 50 0 0 alerted", "wait 1.1");
        // The Wolf at 100 is 50 away from Ogre at 50, inside the default radius of 80; the event
        // flag lets the same spawn through.
        Assert.Contains("Blocked a Wolf from spawning at (100, 0, 0) during the fight with Ogre.", Run("spawn Wolf 100 0 0"));
        Assert.Contains("Spawned a Wolf at (100, 0, 0) for an event.", Run("spawn Wolf 100 0 0 event"));
    }

    [Fact]
    public void AClientsReportReachesTheServerWhichRelaysItUntilItRunsOut()
    {
        int port = FreePort();
        Start("server", port.ToString());
        using var client = new Child("connect", port.ToString());
        // The child only steps frames on its own wait lines, so its reports stop after wait 1.5.
        // The server shows Bob's fight, relays it back, and lets it lapse within the 7 seconds
        // waited below.
        client.Send("player Bob 0 0 0", "boss Ogre 5 0 0 alerted", "wait 1.5", "ubf_status");
        client.WaitFor("Raid timing is only known on the server.");
        Assert.Contains("Bob is in a boss fight with Ogre.", Run("wait 0.5"));
        Assert.Contains("Ogre at (5, 0, 0), 1 player(s) near (reported by Bob)", Run("ubf_status"));
        client.Send("wait 0.5", "ubf_status");
        client.WaitFor("Ogre at (5, 0, 0), 1 player(s) near (reported by the server)");
        Assert.Contains("Bob's boss fight is over.", Run("wait 7"));
    }

    [Fact]
    public void AClientTakesTheServersValuesClampedAndFallsBackOnLeaving()
    {
        var listener = StartClient();
        var server = new ZRpc(listener.AcceptSocket());
        string hello = null;
        server.Register<string>("UndisturbedBossFights_Hello", (rpc, version) => hello = version);
        // The config message is the version, a count of 2, then key and value text for each
        // setting; the radius of 500 comes back clamped to 200.
        server.Invoke("UndisturbedBossFights_Config", Package("1.0.4", 2, "1 - General/SpawnBlockRadius", "500", "1 - General/DelayRaids", "false"));

        Assert.Contains("Using the server's UndisturbedBossFights settings.", Run("wait 0.1"));
        Assert.Equal(200f, Plugin.SpawnBlockRadius.Value);
        Assert.False(Plugin.DelayRaids.Value);
        Pump(server);
        Assert.Equal("1.0.4", hello);
        // Quitting runs ZNet.OnDestroy, one of the patched methods, and the local values 80 and
        // true return.
        Run("quit");
        Assert.Equal(80f, Plugin.SpawnBlockRadius.Value);
        Assert.True(Plugin.DelayRaids.Value);
        listener.Stop();
    }

    [Fact]
    public void StatusPrintsTheFightsAndTheRaidTiming()
    {
        Start();
        string status = Run("player Ann 0 0 0", "boss Ogre 50 0 0 alerted", "wait 2", "ubf_status");
        Assert.Contains("Boss fights:\n  Ogre at (50, 0, 0), 1 player(s) near, last seen fighting", status);
        Assert.Contains("Next raid roll in 46.0 min.", status);
    }

    [Fact]
    public void RaidSoonMakesTheNextRollDueIn10Seconds()
    {
        Start();
        Run("player Ann 0 0 0", "wait 31", "devcommands");
        Assert.Contains("The next raid roll is due in 10 seconds.", Run("ubf_raidsoon"));
        // The roll lands between 9.5 and 10.5 seconds after the command.
        Assert.DoesNotContain("starts.", Run("wait 9.5"));
        Assert.Contains("starts.", Run("wait 1"));
    }
}
