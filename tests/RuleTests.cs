/*
 * These tests pin the mod's thresholds by stepping world time to either side of each one. They
 * cover how long a raid roll is held and what releases it, which bosses count as fought, the spawn
 * radius, how the server trims or rejects fight reports and whom it warns, and where the commands
 * refuse. Each test types lines into the example host with Run and searches the printed text.
 */
using UndisturbedBossFights;
using Xunit;

/// <summary>When RaidPatch holds a raid roll and when it lets it go.</summary>
public class RaidRuleTests : WorldTest
{
    [Fact]
    public void AHeldRollGoesAfterMaxRaidDelay()
    {
        Start();
        Run("player Ann 0 0 0", "wait 31", "set 1 - General/MaxRaidDelayMinutes 1", "boss Ogre 50 0 0 alerted", "wait 1.1",
            "devcommands", "ubf_raidsoon", "wait 11");
        // The roll falls due 10 seconds after ubf_raidsoon. After 11 + 55 seconds it has been held
        // for 56 seconds, short of the 1-minute limit, and the next 10 seconds take it past.
        Assert.DoesNotContain("starts.", Run("wait 55"));
        Assert.Matches(@"has waited 1 min for boss fights to end \(MaxRaidDelayMinutes\): it happens now.\s+Raid \w+ starts.", Run("wait 10"));
    }

    [Fact]
    public void RaidsWaitUntilTheFirstPlayerHasBeenIn30Seconds()
    {
        Start();
        // No player exists yet, so the due roll is held for lack of players rather than for a
        // fight.
        Assert.Contains("Holding it until players are in.", Run("devcommands", "ubf_raidsoon", "wait 11"));
        Assert.Contains("A raid roll is due and waits until players have been in the world for 30 seconds.", Run("ubf_status"));
        Assert.DoesNotContain("starts.", Run("player Ann 0 0 0", "wait 29"));
        // Ann joined 29 seconds earlier, and 2 more seconds take her past 30.
        Assert.Matches(@"Players are in the world: the held raid roll happens now.\s+Raid \w+ starts.", Run("wait 2"));
    }

    [Fact]
    public void TurningDelayRaidsOffLetsAHeldRollGo()
    {
        Start();
        Run("player Ann 0 0 0", "wait 31", "boss Ogre 50 0 0 alerted", "wait 1.1", "devcommands", "ubf_raidsoon", "wait 11");
        // The held roll goes on a frame soon after the setting flips, within 0.1 seconds.
        Assert.Matches(@"DelayRaids was turned off: the held raid roll happens now.\s+Raid \w+ starts.",
            Run("set 1 - General/DelayRaids false", "wait 0.1"));
    }

    [Fact]
    public void NothingIsHeldWhileRaidsAreOff()
    {
        Start();
        Run("player Ann 0 0 0", "wait 31", "boss Ogre 50 0 0 alerted");
        // With a rate of zero the stub's UpdateRandomEvent returns before the main timer is
        // checked, so no roll falls due and nothing is held.
        Game.m_eventRate = 0f;
        Assert.DoesNotContain("Holding", Run("wait 2"));
        Assert.False(RaidPatch.Holding);
    }
}

/// <summary>Which bosses count as fought, and which spawns are blocked.</summary>
public class FightRuleTests : WorldTest
{
    [Fact]
    public void ABossThatIsDeadCalmOrTooFarIsNoFight()
    {
        Start();
        // Each boss fails one condition: Dead is dead, Calm is neither alerted nor targeting, and
        // Far is 61 from Ann. Hunter has a target but no alert, and that alone makes it a fight.
        Run("player Ann 0 0 0", "boss Dead 10 0 0 alerted dead", "boss Calm 10 0 0", "boss Far 61 0 0 alerted", "wait 1.1");
        Assert.Contains("No boss fight going on.", Run("ubf_status"));
        Assert.Contains("Boss fight with Hunter", Run("boss Hunter 10 0 0 target", "wait 1.1"));
    }

    [Fact]
    public void SpawnsPassOutsideTheRadiusOrWithBlockingOff()
    {
        Start();
        Run("player Ann 0 0 0", "boss Ogre 50 0 0 alerted", "wait 1.1");
        // The Boar at 131 is 81 away from Ogre at 50, just past the default radius of 80.
        Assert.Contains("Spawned a Boar at (131, 0, 0).", Run("spawn Boar 131 0 0"));
        // With blocking off, a spawn at 100, only 50 away from Ogre, goes through.
        Assert.Contains("Spawned a Boar at (100, 0, 0).", Run("set 1 - General/BlockSpawnsNearFight false", "spawn Boar 100 0 0"));
    }
}

/// <summary>What the server drops from reports, and whom it warns.</summary>
public class ServerRuleTests : WorldTest
{
    [Fact]
    public void ValidateDropsFarFightsAndCapsAReportAndABrokenReportIsIgnored()
    {
        int port = FreePort();
        Start("server", port.ToString());
        ZRpc client = Connect(port);
        client.Invoke("PeerInfo", Package("Cy", new UnityEngine.Vector3(0, 0, 0)));
        // A report is a fight count, then for each fight its name, position, player count and that
        // many positions. Cy stands at the origin, so a fight at 301 is dropped.
        client.Invoke("UndisturbedBossFights_Report", Package(1, "Far", new UnityEngine.Vector3(301, 0, 0), 0));
        Assert.Contains("No boss fight going on.", Run("wait 0.1", "ubf_status"));

        ZPackage many = Package(9);
        for (int i = 0; i < 9; i++)
        {
            many.Write("Boss" + i);
            many.Write(new UnityEngine.Vector3(i, 0, 0));
            many.Write(17);
            for (int p = 0; p < 17; p++) many.Write(new UnityEngine.Vector3(0, 0, 0));
        }
        client.Invoke("UndisturbedBossFights_Report", many);
        string status = Run("wait 0.1", "ubf_status");
        // Nine fights with 17 players each come back as eight fights, Boss0 to Boss7, with 16
        // players each.
        Assert.Contains("Boss7 at (7, 0, 0), 16 player(s) near (reported by Cy)", status);
        Assert.DoesNotContain("Boss8", status);

        // The count says 1, but the message ends after the name, so the whole report is dropped
        // with a warning that names the sender.
        client.Invoke("UndisturbedBossFights_Report", Package(1, "Broken"));
        Assert.Contains("Ignored a broken boss fight message from Cy", Run("wait 0.1"));
    }

    [Fact]
    public void TheServerWarnsOfAnotherVersionAndOfAClientWithoutTheMod()
    {
        int port = FreePort();
        Start("server", port.ToString());
        ZRpc old = Connect(port), plain = Connect(port);
        ZPackage config = null;
        old.Register<ZPackage>("UndisturbedBossFights_Config", (rpc, pkg) => config = pkg);
        old.Invoke("PeerInfo", Package("Old", new UnityEngine.Vector3(0, 0, 0)));
        plain.Invoke("PeerInfo", Package("Plain", new UnityEngine.Vector3(0, 0, 0)));
        Run("wait 0.1");
        Pump(old);
        // After PeerInfo, Old receives the server's config, which starts with the version.
        Assert.Equal("1.0.4", config.ReadString());
        old.Invoke("UndisturbedBossFights_Hello", "1.0.3");
        Assert.Contains("Old has UndisturbedBossFights 1.0.3, the server has 1.0.4.", Run("wait 0.1"));
        // Plain never sends UndisturbedBossFights_Hello, so within 20 seconds it is named as
        // lacking the mod; Old sent one and is not named.
        string later = Run("wait 20");
        Assert.Contains("Plain doesn't have UndisturbedBossFights installed.", later);
        Assert.DoesNotContain("Old doesn't", later);
    }
}

/// <summary>The commands' refusals where raid timing is not known or raids are off.</summary>
public class CommandRuleTests : WorldTest
{
    [Fact]
    public void OnAClientBothCommandsRefuse()
    {
        var listener = StartClient();
        // StartClient makes this host a client, which has no raid timer to report.
        Assert.Contains("Raid timing is only known on the server.", Run("ubf_status"));
        Assert.Contains("Only works on the server (single player or the host).", Run("devcommands", "ubf_raidsoon"));
        listener.Stop();
    }

    [Fact]
    public void WithRaidsOffBothCommandsRefuse()
    {
        Start();
        // A rate of zero turns raids off in this world.
        Game.m_eventRate = 0f;
        Assert.Contains("Raids are turned off in this world.", Run("ubf_status"));
        Assert.Contains("Raids are turned off in this world.", Run("devcommands", "ubf_raidsoon"));
    }
}
