// The host's part, in place of the game and its loader: loads the plug-in, runs a world and reads
// typed lines from standard input. `dotnet Example.dll` plays single player, `server PORT` runs a
// dedicated server on the loopback address and `connect PORT` joins one.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using UnityEngine;

public class Host
{
    const float FrameTime = 0.02f;
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    // Loaded once per process, as the loader does.
    static BaseUnityPlugin plugin;

    readonly bool networked;
    readonly Terminal terminal = new Terminal();
    readonly RandEventSystem events = new RandEventSystem
    {
        m_eventIntervalMin = 46f,
        m_events =
        {
            new RandomEvent { m_name = "army_goblins" },
            new RandomEvent { m_name = "wolves" },
            new RandomEvent { m_name = "skeletons", m_standaloneInterval = 3600f },
        },
    };

    public static void Main(string[] args)
    {
        var host = new Host(args);
        string line;
        while ((line = Console.ReadLine()) != null && host.Run(line)) { }
        if (line == null) host.Run("quit");
    }

    public Host(string[] args)
    {
        if (plugin == null)
        {
            Assembly mod = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "UndisturbedBossFights.dll"));
            Type type = mod.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
            type.GetMethod("Awake", Private).Invoke(plugin, null);
        }
        // A frame at the main menu, before the world exists.
        Frame();
        terminal.InitTerminal();
        networked = args.Length > 0;
        new ZNet(args.Length == 0 || args[0] == "server");
        if (args.Length == 0 || args[0] == "connect") new MessageHud();
        if (networked && args[0] == "server") ZNet.instance.Listen(int.Parse(args[1]));
        if (networked && args[0] == "connect") ZNet.instance.Connect(int.Parse(args[1]));
    }

    /// <summary>Runs one typed line; false once the world has been left.</summary>
    public bool Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        switch (words[0])
        {
            case "player":
                if (Player.m_localPlayer == null) Player.m_localPlayer = new Player { name = words[1] };
                Player.m_localPlayer.transform.position = Position(words, 2);
                break;
            case "boss":
                Character boss = Character.GetAllCharacters().FirstOrDefault(c => c.IsBoss() && c.name == words[1])
                    ?? new Character { name = words[1], m_boss = true };
                boss.transform.position = Position(words, 2);
                boss.m_baseAI.m_alerted = words.Contains("alerted");
                boss.m_baseAI.m_haveTarget = words.Contains("target");
                boss.m_dead = words.Contains("dead");
                break;
            case "wait":
                for (float left = Number(words[1]); left > 0f; left -= FrameTime) Frame();
                break;
            case "spawn":
                var data = new SpawnSystem.SpawnData { m_prefab = new GameObject { name = words[1] } };
                SpawnSystem.Spawn(data, Position(words, 2), words.Contains("event"));
                break;
            case "set":
                // "set Section/Key VALUE", as a config editor would; the section may hold spaces.
                int slash = line.LastIndexOf('/'), space = line.LastIndexOf(' ');
                var entry = plugin.Config[line.Substring(4, slash - 4), line.Substring(slash + 1, space - slash - 1)];
                entry.BoxedValue = BepInEx.Configuration.TomlTypeConverter.ConvertToValue(line.Substring(space + 1), entry.SettingType);
                break;
            case "quit":
                ZNet.instance.OnDestroy();
                return false;
            default:
                terminal.TryRunCommand(line);
                break;
        }
        return true;
    }

    void Frame()
    {
        Time.deltaTime = FrameTime;
        Time.time += FrameTime;
        plugin?.GetType().GetMethod("Update", Private).Invoke(plugin, null);
        MonoBehaviour.StepCoroutines();
        if (ZNet.instance == null) return;
        typeof(RandEventSystem).GetMethod("UpdateRandomEvent", Private).Invoke(events, new object[] { FrameTime });
        ZNet.instance.Update();
        // Gives the other side's calls time to arrive.
        if (networked) Thread.Sleep(1);
    }

    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    static Vector3 Position(string[] words, int at) => new Vector3(Number(words[at]), Number(words[at + 1]), Number(words[at + 2]));
}
