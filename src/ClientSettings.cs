/*
 * Binds the client-side display options into the shared BepInEx config under one section and keeps
 * the entries in static fields for other code to read. Only the label, cluster radius and
 * mob-clustering entries get change handlers, and each of them calls RadarTracker.MarkDirty.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace MapRadar;

internal static class ClientSettings
{
    /// <summary>
    /// These stay null until Bind runs, and the plugin's Awake calls Bind, so nothing may read them
    /// earlier.
    /// </summary>
    public static ConfigEntry<bool>  ColorByLevel;
    public static ConfigEntry<bool>  NamesOnLargeMap;
    public static ConfigEntry<float> MobIconScale;
    public static ConfigEntry<float> ResourceIconScale;
    public static ConfigEntry<float> ClusterRadius;
    public static ConfigEntry<bool>  ClusterMobs;
    public static ConfigEntry<int>   MaxResourcePins;

    public static void Bind(ConfigFile cfg)
    {
        ColorByLevel     = cfg.Bind("1. Клиент", "ColorByLevel",      true, "Красить иконку моба по количеству звёзд");
        NamesOnLargeMap  = cfg.Bind("1. Клиент", "NamesOnLargeMap",   true, "Подписи (имя + звёзды) на большой карте");
        MobIconScale     = cfg.Bind("1. Клиент", "MobIconScale",      1f,   "Размер иконок мобов");
        ResourceIconScale= cfg.Bind("1. Клиент", "ResourceIconScale", 0.8f, "Размер иконок ресурсов");
        // The default is 12 m, and the description promises that 0 turns grouping off.
        ClusterRadius = cfg.Bind("1. Клиент", "ClusterRadius", 12f,
            "Одинаковые объекты ближе этого расстояния (м) сливаются в одну метку «x N». 0 — не группировать");
        ClusterMobs = cfg.Bind("1. Клиент", "ClusterMobs", true,
            "Группировать и мобов (стаи одного вида и уровня)");
        MaxResourcePins = cfg.Bind("1. Клиент", "MaxResourcePins", 1500,
            "Максимум меток запомненных ресурсов (ближайшие). Если карта начнёт тормозить — уменьши");

        // Each call to Bind adds these handlers again, so Bind is meant to run once per config
        // file.
        NamesOnLargeMap.SettingChanged += (_, __) => RadarTracker.MarkDirty();
        ClusterRadius.SettingChanged   += (_, __) => RadarTracker.MarkDirty();
        ClusterMobs.SettingChanged     += (_, __) => RadarTracker.MarkDirty();
    }
}
