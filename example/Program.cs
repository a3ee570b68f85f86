// The example start: the host loads the plugin, enters a small world, places creatures and resources
// near the player, runs frames, prints the minimap's pins, opens the settings window from ModHub,
// prints it, then quits, which writes the resource memory file.
using System;
using System.IO;
using UnityEngine;

string config = Path.Combine(Path.GetTempPath(), "MapRadarExample", "config");
ExampleWorld.LoadPlugin(config);
ExampleWorld.Enter();

ExampleWorld.Spawn(ExampleWorld.Greydwarf, 10, 5);
ExampleWorld.Spawn(ExampleWorld.Greydwarf, 14, 8).GetComponent<Character>().m_level = 3;
ExampleWorld.Spawn(ExampleWorld.Deer, -20, 15);
ExampleWorld.Spawn(ExampleWorld.Eikthyr, 30, -25);
ExampleWorld.Spawn(ExampleWorld.RaspberryBush, 5, 5);
ExampleWorld.Spawn(ExampleWorld.RaspberryBush, 7, 6);
ExampleWorld.Spawn(ExampleWorld.RaspberryBush, 8, 9);
ExampleWorld.Spawn(ExampleWorld.CopperDeposit, -15, -10);
ExampleWorld.Spawn(ExampleWorld.Stone, 3, -4);
for (int i = 0; i < 5; i++) Engine.Frame();

Console.WriteLine("\nМетки на миникарте:");
foreach (var pin in Minimap.instance.Pins)
    Console.WriteLine($"  {pin.m_name,-24} {pin.m_pos}  иконка: {pin.m_iconElement?.transform.Find("MapRadarIcon")?.GetComponent<UnityEngine.UI.Image>().sprite.name}");

ModHub.ModHubAPI.Press("Radar");
Engine.Frame();
Console.WriteLine("\nОкно настроек:\n" + Engine.ScreenText() + "\n");

Engine.Quit();
foreach (string file in Directory.GetFiles(Path.Combine(config, "MapRadar")))
    Console.WriteLine($"Память ресурсов {file}:\n{File.ReadAllText(file)}");
