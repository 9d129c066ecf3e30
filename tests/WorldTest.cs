using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The mod keeps static state, and the host writes to the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs a world of the example host in this process, as the game would after the last test's
/// world, and returns what typed lines print. The plug-in stays loaded between tests.
/// </summary>
public abstract class WorldTest : IDisposable
{
    static readonly TextWriter console = Console.Out;
    readonly StringWriter output = new StringWriter();
    Host host;

    protected WorldTest()
    {
        Character.GetAllCharacters().Clear();
        Player.GetAllPlayers().Clear();
        Player.m_localPlayer = null;
        MessageHud.instance = null;
        Game.m_eventRate = 1f;
        Terminal.m_cheat = false;
        Console.SetOut(output);
    }

    protected void Start(params string[] args)
    {
        host = new Host(args);
        Run("set 1 - General/DelayRaids true", "set 1 - General/MaxRaidDelayMinutes 15", "set 1 - General/BlockSpawnsNearFight true",
            "set 1 - General/SpawnBlockRadius 80", "set 1 - General/FightDistance 60", "set 1 - General/DebugLog true");
    }

    protected string Run(params string[] lines)
    {
        output.GetStringBuilder().Clear();
        foreach (string line in lines) host.Run(line);
        return output.ToString();
    }

    public void Dispose()
    {
        if (ZNet.instance != null) host.Run("quit");
        Console.SetOut(console);
    }

    protected static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Starts a client world joined to a server without the mod, which the test plays.</summary>
    protected TcpListener StartClient()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Start("connect", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
        return listener;
    }

    /// <summary>A peer without the mod, on a connection of its own.</summary>
    protected static ZRpc Connect(int port)
    {
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        return new ZRpc(client.Client);
    }

    /// <summary>Runs the calls that have reached a peer without the mod.</summary>
    protected static void Pump(ZRpc rpc)
    {
        Thread.Sleep(50);
        rpc.Update();
    }

    protected static ZPackage Package(params object[] values)
    {
        var pkg = new ZPackage();
        foreach (object value in values)
        {
            if (value is int number) pkg.Write(number);
            else if (value is string text) pkg.Write(text);
            else pkg.Write((UnityEngine.Vector3)value);
        }
        return pkg;
    }
}

/// <summary>The example host in a process of its own, driven through its standard input.</summary>
sealed class Child : IDisposable
{
    readonly Process process;
    readonly BlockingCollection<string> lines = new BlockingCollection<string>();

    public Child(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        process = Process.Start(start);
        process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
        process.BeginOutputReadLine();
    }

    public void Send(params string[] input)
    {
        foreach (string line in input) process.StandardInput.WriteLine(line);
    }

    public void WaitFor(string text)
    {
        while (lines.TryTake(out string line, 20000))
        {
            if (line.Contains(text)) return;
        }
        Assert.Fail("The host never printed: " + text);
    }

    public void Dispose()
    {
        process.StandardInput.Close();
        if (!process.WaitForExit(10000)) process.Kill();
    }
}
