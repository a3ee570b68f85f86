/*
 * Serves as the plugin entry point. Awake binds both settings groups and installs the Harmony
 * patches, and Start registers with the hub. Each frame ticks resource memory, then the tracker
 * and its diagnostics, and LateUpdate restyles pins. Both frame hooks log exceptions instead of
 * letting them escape, and quitting saves resource memory.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MapRadar;

[BepInPlugin(GUID, ModName, Version)]
[BepInDependency("fentafen.modhub", BepInDependency.DependencyFlags.SoftDependency)]
public class MapRadarPlugin : BaseUnityPlugin
{
    public const string GUID    = "Brat.MapRadar";
    public const string ModName = "MapRadar";
    public const string Version = "1.5.0";

    internal static MapRadarPlugin     Instance;
    internal static ManualLogSource    Log;

    private HarmonyLib.Harmony _harmony;

    private void Awake()
    {
        Instance = this;
        // Log must be set before Bind and Apply because Patches.Apply writes its warnings through
        // it.
        Log      = Logger;

        // Both sets of settings share one config file. Both must be bound before patches run.
        ClientSettings.Bind(Config);
        RadarSettings.Bind(Config);

        // Using the GUID as the Harmony id lets UnpatchSelf in OnDestroy remove only these
        // patches.
        _harmony = new HarmonyLib.Harmony(GUID);
        Patches.Apply(_harmony);
    }

    private void Start() => ModHubBridge.Register();

    private void Update()
    {
        try
        {
            ResourceMemory.Tick(Time.deltaTime);
            RadarTracker.Tick(Time.deltaTime);
            RadarTracker.DiagTick(Time.deltaTime);
        }
        catch (Exception e) { Log.LogError(e); }
    }

    private void LateUpdate()
    {
        try { RadarTracker.StylePins(); }
        catch (Exception e) { Log.LogError(e); }
    }

    private void OnGUI() => RadarMenu.Draw();

    private void OnApplicationQuit() => ResourceMemory.Save();   // сохранить базу между сессиями

    private void OnDestroy() => _harmony?.UnpatchSelf();
}
