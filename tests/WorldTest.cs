/*
 * Gives every test an isolated game. The constructor redirects Console to Log, resets RadarMenu's
 * static state, loads the plugin with a new temporary config folder, and enters a world. Dispose
 * closes the menu, quits the engine, restores the console and deletes the folder. Tests run one at
 * a time because they share static game state and Console.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using MapRadar;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MapRadar.Tests;

/// <summary>
/// Each test: the plugin loaded through the loader stand-in with a fresh config folder, then the
/// example's world entered; at the end the game quits.
/// </summary>
public abstract class WorldTest : IDisposable
{
    /// <summary>
    /// A new GUID per instance gives every test its own config folder.
    /// </summary>
    protected readonly string Config = Path.Combine(Path.GetTempPath(), "MapRadarTests", Guid.NewGuid().ToString("N"));
    protected readonly StringWriter Log = new();
    private readonly TextWriter _console = Console.Out;
    protected Player Player;

    protected WorldTest()
    {
        Console.SetOut(Log);
        // The menu's tab, search and edit mode are private statics that outlive a test. They and
        // the Folded set are reset through reflection so window state from an earlier test cannot
        // leak in.
        foreach (var (field, value) in new (string, object)[] { ("_tab", 0), ("_search", ""), ("_editLayout", false) })
            typeof(RadarMenu).GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, value);
        ((System.Collections.Generic.HashSet<string>)typeof(RadarMenu).GetField("Folded", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
        Start();
    }

    protected void Start(string world = "Midgard")
    {
        ExampleWorld.LoadPlugin(Config);
        Player = ExampleWorld.Enter(world);
    }

    public void Dispose()
    {
        RadarMenu.Close();
        Menu.s_open = false;
        Engine.Quit();
        Console.SetOut(_console);
        if (Directory.Exists(Config)) Directory.Delete(Config, true);
    }

    protected static GameObject Spawn(GameObject prefab, float x, float z, int level = 1)
    {
        var go = ExampleWorld.Spawn(prefab, x, z);
        // Only characters get a level; other prefabs are returned unchanged.
        if (go.GetComponent<Character>() is Character c) c.m_level = level;
        return go;
    }

    /// <summary>
    /// The defaults run six frames of 0.1 s, 0.6 s in all.
    /// </summary>
    protected static void Frames(int n = 6, float dt = 0.1f)
    {
        for (int i = 0; i < n; i++) Engine.Frame(dt);
    }

    /// <summary>
    /// Names are sorted so pin creation order does not matter.
    /// </summary>
    protected static string[] PinNames => Minimap.instance.Pins.Select(p => p.m_name).OrderBy(n => n).ToArray();

    /// <summary>Applies changed radar settings as the window's «Применить» does.</summary>
    private protected static void Apply(Action<RadarData> change)
    {
        // Cloning the current settings keeps every value the change does not touch.
        var d = RadarSettings.Current.Clone();
        change(d);
        ConfigSync.Submit(d);
        Frames();
    }

    /// <summary>
    /// The memory file path is tied to the default "Midgard" world.
    /// </summary>
    protected string MemoryFile => Path.Combine(Config, "MapRadar", "Midgard__Ragnar.txt");
    protected string ConfigText => File.ReadAllText(Path.Combine(Config, "Brat.MapRadar.cfg"));

    /// <summary>Drags a row of the type list by its «≡» and drops it onto a control.</summary>
    protected static void DragRow(string row, Engine.Control onto)
    {
        // The row's handle is the last "≡" shown before the row's text. Last throws if the row has
        // none.
        var handle = Engine.Shown.TakeWhile(c => !c.Text.StartsWith(row)).Last(c => c.Text == "≡");
        Engine.Press(handle.Rect.center);
        Engine.Drag(onto.Rect.center);
        Engine.Release(onto.Rect.center);
        Engine.Frame();
    }

    protected static void OpenTab(string tab)
    {
        if (!RadarMenu.IsOpen) ModHub.ModHubAPI.Press("Radar");
        Engine.Frame();
        Engine.Click(tab);
    }
}
