/*
 * Forwards submitted radar data to local settings and unloads resource memory on disconnect.
 */
namespace MapRadar;

internal static class ConfigSync
{
    public static void Submit(RadarData d)            => RadarSettings.ApplyLocal(d);
    public static void OnDisconnected()               => ResourceMemory.Unload();
}
