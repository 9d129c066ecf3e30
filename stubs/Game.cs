// Stand-in for the game's own classes, which can't be had here: only the members the mod and the
// example host call. Calls between a server and its clients travel in bytes over TCP on the
// loopback address; the world is what the host places in it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(new MemoryStream()) { }

    public ZPackage(byte[] data) : this(new MemoryStream(data)) { }

    private ZPackage(MemoryStream stream)
    {
        this.stream = stream;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public byte[] GetArray() => stream.ToArray();

    public void Write(int value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);
    public void Write(byte[] value) { writer.Write(value.Length); writer.Write(value); }

    public void Write(Vector3 value)
    {
        writer.Write(value.x);
        writer.Write(value.y);
        writer.Write(value.z);
    }

    public int ReadInt() => reader.ReadInt32();
    public string ReadString() => reader.ReadString();
    public byte[] ReadByteArray() => reader.ReadBytes(reader.ReadInt32());
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}

/// <summary>
/// One connection. A call is its name and one argument (a ZPackage or a string), sent as a
/// length-prefixed package and run by the handler registered under that name on the other side.
/// </summary>
public class ZRpc
{
    private readonly Socket socket;
    private readonly NetworkStream stream;
    private readonly Dictionary<string, Action<ZPackage>> handlers = new Dictionary<string, Action<ZPackage>>();

    public ZRpc(Socket socket)
    {
        this.socket = socket;
        stream = new NetworkStream(socket, true);
    }

    public void Register<T>(string name, Action<ZRpc, T> f)
    {
        handlers[name] = pkg => f(this, (T)(typeof(T) == typeof(ZPackage) ? new ZPackage(pkg.ReadByteArray()) : (object)pkg.ReadString()));
    }

    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method);
        foreach (object parameter in parameters)
        {
            if (parameter is ZPackage inner) pkg.Write(inner.GetArray());
            else pkg.Write((string)parameter);
        }
        byte[] data = pkg.GetArray();
        stream.Write(BitConverter.GetBytes(data.Length));
        stream.Write(data);
    }

    /// <summary>Runs the calls that have arrived; false once the other side has closed the connection.</summary>
    public bool Update()
    {
        while (socket.Available > 0)
        {
            var length = new byte[4];
            stream.ReadExactly(length);
            var data = new byte[BitConverter.ToInt32(length)];
            stream.ReadExactly(data);
            var pkg = new ZPackage(data);
            if (handlers.TryGetValue(pkg.ReadString(), out Action<ZPackage> handler)) handler(pkg);
        }
        return !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
    }

    internal void Close() => stream.Close();
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName;
    public Vector3 m_refPos;
    internal bool ready;

    public ZNetPeer(ZRpc rpc) { m_rpc = rpc; }

    public bool IsReady() => ready;
}

/// <summary>
/// The network of one world: single player (a server without a listener), a dedicated server
/// listening on the loopback address, or a client joined to one.
/// </summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private readonly bool server;
    private readonly List<ZNetPeer> peers = new List<ZNetPeer>();
    private TcpListener listener;
    private long nextUid = 1;
    private bool sentInfo;
    private Vector3 sentPos;

    public ZNet(bool server)
    {
        this.server = server;
        instance = this;
    }

    public void Listen(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
    }

    public void Connect(int port)
    {
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        OnNewConnection(new ZNetPeer(new ZRpc(client.Client)));
    }

    public bool IsServer() => server;

    public List<ZNetPeer> GetPeers() => peers;

    public ZRpc GetServerRPC() => server || peers.Count == 0 ? null : peers[0].m_rpc;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        peers.Add(peer);
        if (!server) return;
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<ZPackage>("RefPos", (rpc, pkg) => peer.m_refPos = pkg.ReadVector3());
    }

    /// <summary>On the server: a client's player name and position; the peer is ready after it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = peers.Find(p => p.m_rpc == rpc);
        peer.m_uid = nextUid++;
        peer.m_playerName = pkg.ReadString();
        peer.m_refPos = pkg.ReadVector3();
        peer.ready = true;
        Console.WriteLine(peer.m_playerName + " joined.");
    }

    /// <summary>
    /// Called once a frame: takes new clients, sends the local player's name and position to the
    /// server, and runs the calls that have arrived.
    /// </summary>
    public void Update()
    {
        while (listener != null && listener.Pending()) OnNewConnection(new ZNetPeer(new ZRpc(listener.AcceptSocket())));

        ZRpc serverRpc = GetServerRPC();
        Player player = Player.m_localPlayer;
        if (serverRpc != null && player != null && !(sentInfo && sentPos.Equals(player.transform.position)))
        {
            sentPos = player.transform.position;
            var pkg = new ZPackage();
            if (!sentInfo) pkg.Write(player.name);
            pkg.Write(sentPos);
            serverRpc.Invoke(sentInfo ? "RefPos" : "PeerInfo", pkg);
            sentInfo = true;
        }

        foreach (ZNetPeer peer in peers.ToArray())
        {
            if (peer.m_rpc.Update()) continue;
            peers.Remove(peer);
            Console.WriteLine((peer.m_playerName ?? "The server") + " left.");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        listener?.Stop();
        foreach (ZNetPeer peer in peers) peer.m_rpc.Close();
        peers.Clear();
        instance = null;
    }
}

public class BaseAI
{
    public bool m_alerted;
    public bool m_haveTarget;

    public bool IsAlerted() => m_alerted;
    public bool HaveTarget() => m_haveTarget;
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> characters = new List<Character>();

    public bool m_boss;
    public bool m_dead;
    public BaseAI m_baseAI = new BaseAI();

    public Character() { characters.Add(this); }

    public static List<Character> GetAllCharacters() => characters;

    public bool IsBoss() => m_boss;
    public bool IsDead() => m_dead;
    public BaseAI GetBaseAI() => m_baseAI;
    public string GetHoverName() => name;
}

public class Player : Character
{
    private static readonly List<Player> players = new List<Player>();

    public static Player m_localPlayer;

    public Player() { players.Add(this); }

    public static List<Player> GetAllPlayers() => players;
}

public static class Game
{
    /// <summary>Scales the raid intervals; zero or below turns raids off.</summary>
    public static float m_eventRate = 1f;
}

public class RandomEvent
{
    public string m_name;
    public bool m_enabled = true;
    /// <summary>Seconds between rolls of an event with a timer of its own; zero for none.</summary>
    public float m_standaloneInterval;
    public float m_time;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    public float m_eventIntervalMin;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    private float m_eventTimer;
    private RandomEvent m_activeEvent;
    private readonly System.Random random = new System.Random();

    public RandEventSystem() { instance = this; }

    /// <summary>
    /// Advances the main timer and each enabled standalone event's timer, and starts a raid when a
    /// timer passes its interval times the event rate: for the main timer one of the enabled
    /// events without a timer of their own, picked at random.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRandomEvent(float dt)
    {
        // Raids are rolled on the server only.
        if (!ZNet.instance.IsServer()) return;
        m_eventTimer += dt;
        List<RandomEvent> standalone = m_events.FindAll(ev => ev.m_enabled && ev.m_standaloneInterval > 0f);
        foreach (RandomEvent ev in standalone) ev.m_time += dt;
        if (Game.m_eventRate <= 0f) return;

        if (m_eventTimer > m_eventIntervalMin * 60f * Game.m_eventRate)
        {
            m_eventTimer = 0f;
            List<RandomEvent> picks = m_events.FindAll(ev => ev.m_enabled && ev.m_standaloneInterval <= 0f);
            if (picks.Count > 0) StartEvent(picks[random.Next(picks.Count)]);
        }
        foreach (RandomEvent ev in standalone)
        {
            if (ev.m_time <= ev.m_standaloneInterval * Game.m_eventRate) continue;
            ev.m_time = 0f;
            StartEvent(ev);
        }
    }

    private void StartEvent(RandomEvent ev)
    {
        m_activeEvent = ev;
        Console.WriteLine("Raid " + ev.m_name + " starts.");
    }
}

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public GameObject m_prefab;
    }

    /// <summary>Places the creature in the world; an event spawner spawns for a raid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        var creature = new Character { name = critter.m_prefab.name };
        creature.transform.position = spawnPoint;
        Console.WriteLine("Spawned a " + creature.name + " at " + spawnPoint.ToString("0") + (eventSpawner ? " for an event." : "."));
    }
}

public class Terminal
{
    private static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    /// <summary>Switched by devcommands; a cheat command is refused while it is off.</summary>
    public static bool m_cheat;

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        internal readonly bool isCheat;
        internal readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            this.action = action;
            this.isCheat = isCheat;
            commands[command] = this;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitTerminal()
    {
        new ConsoleCommand("devcommands", "switch cheat commands on and off", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + (m_cheat ? "on" : "off"));
        });
    }

    public void AddString(string text) => Console.WriteLine(text);

    /// <summary>Runs the command a typed line names.</summary>
    public void TryRunCommand(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (!commands.TryGetValue(words[0], out ConsoleCommand command))
            AddString("Unknown command: " + words[0]);
        else if (command.isCheat && !m_cheat)
            AddString("Cheats are off: type devcommands first.");
        else
            command.action(new ConsoleEventArgs { Context = this });
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft }

    public static MessageHud instance;

    public MessageHud() { instance = this; }

    public void ShowMessage(MessageType type, string text) => Console.WriteLine("[" + type + " message] " + text);
}
