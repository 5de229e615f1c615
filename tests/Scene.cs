// The host's part for the tests, as example/ does it: both halves loaded by product name on the
// stand-in game, a player joined and greeted; Unload and the end of the game on Dispose.
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using ConVicted;
using ProjectM;
using StandIn;
using Unity.Entities;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ConVicted.Tests;

/// <summary>
/// Sets up a temporary config folder, the plugin halves, a game and a joined player; Dispose tears
/// them down in reverse order.
/// </summary>
internal sealed class Scene : IDisposable
{
    /// <summary>
    /// Every message either plugin logs, as text; each add and read takes lock(Log).
    /// </summary>
    internal readonly List<string> Log = new();
    internal readonly Game Game;
    internal readonly Client Player;
    private readonly ConVictedPlugin _server;
    /// <summary>
    /// Not readonly because UnloadClient clears it, which turns the second UnloadClient in Dispose
    /// into a no-op.
    /// </summary>
    private ConVictedPlugin _client;

    /// <summary>Config lines written before the start, as a user edits the files.</summary>
    internal Scene(string clientConfig = "", string serverConfig = "", bool withClient = true, bool withServer = true)
    {
        // A new GUID folder per Scene keeps one test's config files from reaching the next; the
        // config directory is created right after.
        Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "ConVicted.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.ConfigPath);
        // An empty string leaves the file absent, so the plugin writes its full default file.
        if (clientConfig != "") File.WriteAllText(ClientConfigPath, clientConfig);
        if (serverConfig != "") File.WriteAllText(ServerConfigPath, serverConfig);

        // Server half first, then client; Load sets the product name before each, and the game is
        // created only after both are loaded.
        if (withServer) _server = Load("VRisingServer");
        if (withClient) _client = Load("VRising");
        Game = new Game();
        Player = Game.Connect("Mira");
        // 40 frames let the player join and be greeted before the test starts.
        Frames(40);
    }

    internal static string ClientConfigPath => Path.Combine(Paths.ConfigPath, ConVictedPlugin.PluginGUID + ".cfg");
    internal static string ServerConfigPath => Path.Combine(Paths.ConfigPath, "com.zenroVel.ConVicted.Server.cfg");

    private ConVictedPlugin Load(string product)
    {
        Application.productName = product;
        var plugin = new ConVictedPlugin();
        ((BasePlugin)plugin).Log.LogEvent += (_, e) => { lock (Log) Log.Add(e.Data.ToString()); };
        plugin.Load();
        return plugin;
    }

    internal void Frames(int count = 1) => Game.RunFrames(count);

    internal EntityManager Em => Game.Server.EntityManager;

    internal float HealthPercent(Entity unit)
    {
        Health health = Em.GetComponentData<Health>(unit);
        // A unit at 280 of 1000 health gives 28.
        return health.Value / health.MaxHealth.Value * 100f;
    }

    internal bool Dead(Entity unit) => Em.GetComponentData<Health>(unit).IsDead;

    /// <summary>
    /// Every unit is a Militia Guard with warrior blood and 1000 health unless told otherwise,
    /// which is where the tests' percentages and names come from.
    /// </summary>
    internal Entity Unit(float bloodQuality, bool charmable = true, float maxHealth = 1000f) =>
        Game.SpawnUnit(Prefabs.MilitiaGuard, maxHealth, bloodQuality, Prefabs.WarriorBlood, charmable);

    /// <summary>Presses a key (with held modifiers) for one frame, then lets the answers arrive.</summary>
    internal void Press(KeyCode key, params KeyCode[] held)
    {
        // Modifiers go down before the key and up after it, so they are held for the whole frame
        // the key is down; the three closing frames let the request reach the server and its
        // answer come back.
        foreach (KeyCode k in held) Input.Press(k);
        Input.Press(key);
        Frames();
        Input.Release(key);
        foreach (KeyCode k in held) Input.Release(k);
        Frames(3);
    }

    internal void Mark(Entity unit)
    {
        // Hovering first makes the unit the target of the F4 press, the default mark key.
        Player.Hover(unit);
        Press(KeyCode.F4);
    }

    /// <summary>
    /// Substring match, so tests can check a fragment of a longer line.
    /// </summary>
    internal bool Logged(string part) { lock (Log) return Log.Any(l => l.Contains(part)); }

    internal int LoggedCount(string part) { lock (Log) return Log.Count(l => l.Contains(part)); }

    /// <summary>The named object under a HUD instance.</summary>
    internal static GameObject Child(Component root, string name) =>
        root.gameObject.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).FirstOrDefault(g => g.name == name);

    /// <summary>The player types a line into the chat window.</summary>
    internal void Say(string text)
    {
        EntityManager em = Player.World.EntityManager;
        // Builds a chat event entity on the player's world, as when the player types, then gives
        // it two frames to be sent and handled.
        Entity e = em.CreateEntity(ComponentType.ReadWrite<ProjectM.Network.SendNetworkEventTag>(),
            ComponentType.ReadWrite<ProjectM.Network.NetworkEventType>(), ComponentType.ReadWrite<ProjectM.Network.ChatMessageEvent>());
        em.SetComponentData(e, new ProjectM.Network.ChatMessageEvent { MessageText = new Unity.Collections.FixedString512Bytes(text) });
        em.SetComponentData(e, new ProjectM.Network.NetworkEventType { EventId = ProjectM.Network.NetworkEvents.EventId_ChatMessageEvent });
        Frames(2);
    }

    internal void UnloadClient()
    {
        // The product name is switched back to the client's before Unload, as when it was loaded.
        Application.productName = "VRising";
        _client?.Unload();
        _client = null;
    }

    public void Dispose()
    {
        UnloadClient();
        // Same for the server half; the game ends before its folder is deleted.
        Application.productName = "VRisingServer";
        _server?.Unload();
        Game.Dispose();
        Directory.Delete(Paths.BepInExRootPath, true);
    }
}
