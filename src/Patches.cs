/*
 * Hooks game methods by name so game events feed the radar. Scene awake builds the type database,
 * network teardown runs disconnect handling, and pin updates restyle pins. Resource objects
 * register themselves as they spawn. While the radar menu is open, the input patches stop player
 * input and mouse look, report the menu as visible, and release the cursor.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MapRadar;

// Патчи ставим по имени метода — если в текущей версии Valheim метода нет или сигнатура
// поехала, мод всё равно грузится, а в лог уходит предупреждение.
internal static class Patches
{
    public static void Apply(Harmony h)
    {
        Post(h, typeof(ZNetScene), "Awake",            nameof(ZNetScene_Awake));
        Post(h, typeof(ZNet),      "OnDestroy",        nameof(ZNet_OnDestroy));
        Post(h, typeof(Minimap),   "UpdatePins",       nameof(Minimap_UpdatePins));
        Post(h, typeof(Menu),      "IsVisible",        nameof(Menu_IsVisible));
        Post(h, typeof(PlayerController), "TakeInput", nameof(BlockBool));
        Pre (h, typeof(Player),    "SetMouseLook",     nameof(SkipWhenMenuOpen));
        Pre (h, typeof(GameCamera),"UpdateMouseCapture", nameof(FreeCursor));
        // Ресурсы не сканируем всей картой — регистрируем объект при его появлении.
        Post(h, typeof(Pickable),  "Awake",            nameof(Resource_Awake));
        Post(h, typeof(MineRock5), "Awake",            nameof(Resource_Awake));
        // MineRock is hooked on Start rather than Awake, and one handler serves all four types
        // because it takes a MonoBehaviour.
        Post(h, typeof(MineRock),  "Start",            nameof(Resource_Awake));
        Post(h, typeof(Destructible), "Awake",         nameof(Resource_Awake));
    }

    private static void Post(Harmony h, Type type, string method, string patch)
    {
        // AccessTools.Method yields null when no such method exists, and the check below turns
        // that into a warning.
        var m = AccessTools.Method(type, method);
        if (m == null) { MapRadarPlugin.Log.LogWarning($"Не найден {type.Name}.{method} — эта часть мода работать не будет"); return; }
        h.Patch(m, postfix: new HarmonyMethod(typeof(Patches), patch));
    }

    private static void Pre(Harmony h, Type type, string method, string patch)
    {
        var m = AccessTools.Method(type, method);
        if (m == null) { MapRadarPlugin.Log.LogWarning($"Не найден {type.Name}.{method} — эта часть мода работать не будет"); return; }
        h.Patch(m, prefix: new HarmonyMethod(typeof(Patches), patch));
    }

    // Блокировка ввода: TakeInput возвращает false + курсор отпущен — мышь идёт в наш GUI.
    private static void BlockBool(ref bool __result) { if (RadarMenu.IsOpen) __result = false; }
    /// <summary>
    /// A Harmony prefix that returns false skips the original, so the view doesn't turn while the
    /// menu is open.
    /// </summary>
    private static bool SkipWhenMenuOpen()            => !RadarMenu.IsOpen;
    private static bool FreeCursor()
    {
        // When the menu is closed, returning true lets the game's own capture run. When it is
        // open, the cursor is freed and the original is skipped so it can't relock the cursor.
        if (!RadarMenu.IsOpen) return true;
        UnityEngine.Cursor.lockState = CursorLockMode.None;
        UnityEngine.Cursor.visible = true;
        return false;
    }

    private static void ZNetScene_Awake(ZNetScene __instance) => TypeDatabase.Build(__instance);
    private static void ZNet_OnDestroy()                      => ConfigSync.OnDisconnected();
    private static void Minimap_UpdatePins()                  => RadarTracker.StylePins();

    private static void Menu_IsVisible(ref bool __result) { if (RadarMenu.IsOpen) __result = true; }

    private static void Resource_Awake(MonoBehaviour __instance) => RadarTracker.RegisterResource(__instance);
}
