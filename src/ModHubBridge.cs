/*
 * Adds the radar menu to the soft-dependency mod hub as a "Radar" entry with open and close
 * callbacks and an open-state query. SetInputBlock forwards input blocking under the same owner
 * id. Both methods catch and log any failure so the plugin keeps running.
 */
using System;
using BepInEx.Bootstrap;
using UnityEngine;

namespace MapRadar;

internal static class ModHubBridge
{
    /// <summary>
    /// This matches the plugin GUID, and both hub calls pass it.
    /// </summary>
    private const string Owner = "Brat.MapRadar";

    public static void Register()
    {
        try
        {
            ModHub.ModHubAPI.Register(
                Owner, "Radar",
                (Action)RadarMenu.Open,
                "Wishbone",
                (Sprite)null, (Color?)null,
                "Метки мобов и ресурсов на миникарте",
                50,
                () => true,
                (Action)RadarMenu.Close,
                () => RadarMenu.IsOpen);
            MapRadarPlugin.Log.LogInfo("MapRadar добавлен в ModHub");
        }
        catch (Exception e) { MapRadarPlugin.Log.LogError("Не удалось зарегистрироваться в ModHub: " + e); }
    }

    public static void SetInputBlock(bool blocked)
    {
        try { ModHub.ModHubAPI.SetInputBlock(Owner, blocked); }
        catch (Exception e) { MapRadarPlugin.Log.LogError("ModHub SetInputBlock: " + e.Message); }
    }
}
