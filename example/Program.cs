// The start: plays the part of the loader and the game through the stand-ins in stubs/. BepInEx adds
// the plugin to a GameObject; the game opens a world on this machine as a dedicated server, then runs
// frames (one engine step and one send pass each) and takes typed console lines from standard input.
// End of input or `quit` unloads the plugin and closes the world.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using BepInEx;
using SolvoBex;
using UnityEngine;

Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<Plugin>();

new ZDOMan(1L);
ZNet.m_startAsServer = true;
ZNet.m_startDedicated = true;
var world = new GameObject("World");
world.AddComponent<ZoneSystem>();
ZNetScene scene = world.AddComponent<ZNetScene>();
ZNet net = world.AddComponent<ZNet>();
Console console = world.AddComponent<Console>();
Terminal.InitTerminal();

var center = new Vector3(0f, 0f, 0f);
Spawn("Pine", 3f);
Spawn("piece_gate", 4f);
Spawn("Troll", 5f, typeof(Character));
Spawn("Pine", 6f);
Spawn("ArrowWood", 7f, typeof(Projectile));
Spawn("BatteringRam", 8f, typeof(Vagon), typeof(Chair));
Spawn("Player", 9f);
Spawn("Pine", 10f);

var typed = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = System.Console.In.ReadLine()) != null) typed.Add(line);
    typed.CompleteAdding();
}) { IsBackground = true }.Start();

System.Console.WriteLine("World open. Type `combatprio dump`, `combatprio stats`, `help`, or `quit`.");
while (!typed.IsCompleted)
{
    MainLoop.Step();
    ZDOMan.instance.SendZDOs(center);
    if (!typed.TryTake(out string line, 100)) continue;
    if (line.Trim() == "quit") break;
    console.TryRunCommand(line);
}

UnityEngine.Object.Destroy(loader);
net.Shutdown();

void Spawn(string prefabName, float distance, params Type[] parts)
{
    scene.AddPrefab(prefabName, parts);
    ZDOMan.instance.CreateNewZDO(new Vector3(distance, 0f, 0f), prefabName.GetStableHashCode());
}
