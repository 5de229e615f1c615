// The host's part, as BepInEx and the game do it: the server process loads the plugin as
// "VRisingServer", the game as itself; frames run; Unload at the end. A short fixed scene on the
// stand-in game shows the plugin's jobs.
using ConVicted;
using StandIn;
using UnityEngine;

// The player's own choice in the client config, as a user would edit it: diagnostics on.
Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, ConVictedPlugin.PluginGUID + ".cfg"), "[8. Debug]\nLogDiagnostics = true\n");

Application.productName = "VRisingServer";
var serverPlugin = new ConVictedPlugin();
serverPlugin.Load();
Application.productName = "VRising";
var clientPlugin = new ConVictedPlugin();
clientPlugin.Load();

var game = new Game();
int toServer = 0, toClient = 0, shownLines = 0;
void Run(int frames)
{
    for (int i = 0; i < frames; i++)
    {
        game.RunFrames();
        for (; toServer < game.ServerReceived.Count; toServer++) Console.WriteLine("[server receives] " + game.ServerReceived[toServer]);
        foreach (Client c in game.Clients)
        {
            for (; toClient < c.Received.Count; toClient++) Console.WriteLine("[client receives] " + c.Received[toClient]);
            for (; shownLines < c.Chat.Count; shownLines++) Console.WriteLine("[client chat] " + c.Chat[shownLines]);
        }
    }
}

Client player = game.Connect("Mira");
Run(40);
var good = game.SpawnUnit(Prefabs.MilitiaGuard, 1000f, 85f, Prefabs.WarriorBlood, charmable: true);
var poor = game.SpawnUnit(Prefabs.MilitiaTorchbearer, 1000f, 40f, Prefabs.WorkerBlood, charmable: true);
var minion = game.SpawnMinion(player.Character);
Run(2);

player.BloodHunger = true;
for (int i = 0; i < 12; i++)
{
    game.Hit(minion, good, 100f);
    game.Hit(minion, poor, 100f);
    Run(1);
}
var health = game.Server.EntityManager.GetComponentData<ProjectM.Health>(good);
Console.WriteLine($"[scene] 85 % unit at {health.Value / health.MaxHealth.Value * 100f:0} % health; 40 % unit dead: {game.Server.EntityManager.GetComponentData<ProjectM.Health>(poor).IsDead}");

player.Hover(good);
Input.Press(KeyCode.F4);
Run(1);
Input.Release(KeyCode.F4);
Run(5);
var hud = player.HudOf(good);
void ShowHud() =>
    Console.WriteLine($"[scene] HUD of the 85 % unit: health bar {hud.Health.gameObject.activeSelf}, blood icon {hud.BloodTypeIcon.activeSelf}, " +
                      $"blood info {Child(hud.gameObject, "ConVicted_BloodInfo")?.activeSelf}, subdue icon {Child(hud.gameObject, "ConVicted_SubdueIcon")?.activeSelf}, " +
                      $"mark icon {Child(hud.gameObject, "ConVicted_MarkIcon")?.activeSelf}");
ShowHud();
// The marked unit takes no damage from the player's minion.
game.Hit(minion, good, 100f);
Run(2);
// The clear-all-marks key.
Input.Press(KeyCode.Delete);
Run(1);
Input.Release(KeyCode.Delete);
Run(3);

game.AddBuff(player.Character, Prefabs.DominatingPresenceForm);
Run(5);
Console.WriteLine($"[scene] minion dead: {game.Server.EntityManager.GetComponentData<ProjectM.Health>(minion).IsDead}");

// The player edits the client config while the game runs (LiveReload).
string configPath = Path.Combine(BepInEx.Paths.ConfigPath, ConVictedPlugin.PluginGUID + ".cfg");
File.WriteAllText(configPath, File.ReadAllText(configPath)
    .Replace("KeepHealthBarsInBloodHunger = true", "KeepHealthBarsInBloodHunger = false")
    .Replace("ProtectedHealthPercent = 28", "ProtectedHealthPercent = 30"));
Run(100);
ShowHud();

Application.productName = "VRising";
clientPlugin.Unload();
Application.productName = "VRisingServer";
serverPlugin.Unload();
game.Dispose();

static GameObject Child(GameObject root, string name) =>
    root.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).FirstOrDefault(g => g.name == name);
