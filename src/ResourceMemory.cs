/*
 * Keeps a set of remembered resource spots for each pair of world and player, stored as a
 * pipe-separated text file in the MapRadar config folder. Tick runs every frame and builds a file
 * key from the world and player names. When that key changes, it saves the old set, loads the new
 * one and autosaves unsaved changes after 30 seconds. Remember, Forget and ForgetAll edit the
 * shared Spots dictionary, set the dirty flag and notify RadarTracker. Unload saves and clears
 * everything when leaving the world.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace MapRadar;

internal static class ResourceMemory
{
    /// <summary>Запомненные ресурсы. Ключ = имя префаба + точка (округлённая до 0,5 м).</summary>
    public static readonly Dictionary<string, Spot> Spots = new();
    public static int Count => Spots.Count;

    private static string _fileKey;
    private static bool _dirty;
    private static float _saveTimer;

    public class Spot
    {
        public string Prefab;
        public Vector3 Pos;
    }

    private static string Folder => Path.Combine(BepInEx.Paths.ConfigPath, "MapRadar");

    /// <summary>
    /// Rounds x and z to half-metre cells and ignores y, so "Rock" at (10.3, 5, -2.2) gives
    /// "Rock|21|-4", and two spots in one cell share an entry.
    /// </summary>
    public static string Key(string prefab, Vector3 pos) =>
        prefab + "|" + Mathf.RoundToInt(pos.x * 2f) + "|" + Mathf.RoundToInt(pos.z * 2f);

    /// <summary>Сколько секунд мы уже в одном мире. Забывать ресурсы можно
    /// только спустя 15 секунд после загрузки.</summary>
    private static float _sinceLoad;
    /// <summary>
    /// _sinceLoad restarts at zero on each Load and whenever there is no local player.
    /// </summary>
    public static bool CanForget => _sinceLoad > 15f;

    /// <summary>Вызывается каждый кадр. Следит: сменился ли игрок или мир — и подгружает нужный файл памяти.</summary>
    public static void Tick(float dt)
    {
        if (Player.m_localPlayer == null) { _sinceLoad = 0f; return; } // не в мире
        _sinceLoad += dt;
        string key = CurrentFileKey();
        if (key == null) return;
        // Save runs before Load because it writes to the current _fileKey, so pending changes for
        // the old world reach the old file.
        if (key != _fileKey) { Save(); Load(key); }
        _saveTimer += dt;
        // Every Save call resets _saveTimer, even one that writes nothing.
        if (_dirty && _saveTimer > 30f) Save(); // автосохранение раз в полминуты
    }

    /// <summary>Запомнить ресурс в указанной точке.</summary>
    public static void Remember(string prefab, Vector3 pos)
    {
        // Nothing is remembered until Tick has loaded a file.
        if (_fileKey == null) return;
        string key = Key(prefab, pos);
        // A repeat in the same cell keeps the first stored position.
        if (Spots.ContainsKey(key)) return;
        Spots[key] = new Spot { Prefab = prefab, Pos = pos };
        _dirty = true;
        RadarTracker.MarkResourcesChanged();
    }

    /// <summary>Забыть одну точку.</summary>
    public static void Forget(string key)
    {
        if (!Spots.Remove(key)) return;
        _dirty = true;
        RadarTracker.MarkResourcesChanged();
    }

    /// <summary>Забыть всё запомненное в этом мире.</summary>
    public static void ForgetAll()
    {
        Spots.Clear();
        _dirty = true;
        Save();
        RadarTracker.MarkDirty();
    }

    /// <summary>Выход на главное меню — сбрасываем, чтобы не тянуть чужой мир в новый.</summary>
    public static void Unload()
    {
        Save();
        Spots.Clear();
        _fileKey = null;
        _sinceLoad = 0f;
    }

    public static void Save()
    {
        // The timer resets before the early return, so skipped saves also restart the 30-second
        // wait.
        _saveTimer = 0f;
        if (_fileKey == null || !_dirty) return;
        try
        {
            Directory.CreateDirectory(Folder);
            var sb = new System.Text.StringBuilder();
            // x and z use round-trip format so reloading rebuilds the same key; y is not part of
            // the key and keeps two decimals.
            foreach (var s in Spots.Values)
                sb.Append(s.Prefab).Append('|')
                  .Append(s.Pos.x.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                  .Append(s.Pos.y.ToString("0.##", CultureInfo.InvariantCulture)).Append('|')
                  .Append(s.Pos.z.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
            string path = FilePath(_fileKey);
            // Writing to .tmp first means a failed write leaves the previous file untouched.
            File.WriteAllText(path + ".tmp", sb.ToString());
            if (File.Exists(path)) File.Delete(path);
            File.Move(path + ".tmp", path);
            // If an exception is thrown, _dirty stays true, so a later autosave tries again.
            _dirty = false;
        }
        catch (Exception e) { MapRadarPlugin.Log.LogError("Не смог сохранить память ресурсов: " + e.Message); }
    }

    private static void Load(string key)
    {
        Spots.Clear();
        _fileKey = key;
        _dirty = false;
        _sinceLoad = 0f;
        string path = FilePath(key);
        try
        {
            if (File.Exists(path))
                foreach (string line in File.ReadAllLines(path))
                {
                    var p = line.Split('|');
                    // Lines without exactly four fields, including prefab names that contain '|',
                    // are skipped.
                    if (p.Length != 4) continue;
                    // A number that fails to parse makes F throw, which ends the loop; spots
                    // already read stay loaded.
                    var pos = new Vector3(F(p[1]), F(p[2]), F(p[3]));
                    // The key is rebuilt from the stored position, so it matches what Remember
                    // would make.
                    Spots[Key(p[0], pos)] = new Spot { Prefab = p[0], Pos = pos };
                }
            MapRadarPlugin.Log.LogInfo($"MapRadar: загружено запомненных ресурсов: {Spots.Count} ({key})");
        }
        catch (Exception e) { MapRadarPlugin.Log.LogError("Не смог загрузить память ресурсов: " + e.Message); }
        RadarTracker.MarkDirty(); // метки собирались по старой памяти — соберём заново
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static string FilePath(string key) => Path.Combine(Folder, key + ".txt");

    /// <summary>Кто сейчас играет и в каком мире. null, если ещё не в мире.</summary>
    private static string CurrentFileKey()
    {
        string world = null;
        try
        {
            var zn = ZNet.instance;
            // The world name comes from GetWorldName through reflection; if that is empty, it
            // falls back to the world's name plus seed. Any exception leaves world as it was.
            var m = AccessTools.Method(typeof(ZNet), "GetWorldName");
            if (zn != null && m != null) world = m.Invoke(zn, null) as string;
            if (string.IsNullOrEmpty(world) && WorldGenerator.instance != null)
            {
                var f = AccessTools.Field(typeof(WorldGenerator), "m_world");
                if (f?.GetValue(WorldGenerator.instance) is World w)
                    world = string.IsNullOrEmpty(w.m_name) ? w.m_seedName : w.m_name + "_" + w.m_seedName;
            }
        }
        catch { }
        string player = Game.instance?.GetPlayerProfile()?.GetName();
        // A null return makes Tick skip all work for this frame.
        if (string.IsNullOrEmpty(world) || string.IsNullOrEmpty(player)) return null;
        return Sanitize(world) + "__" + Sanitize(player);
    }

    private static string Sanitize(string s)
    {
        // Each invalid file-name character becomes '_', then the edges are trimmed; world "A" and
        // player "B" give "A__B".
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s.Trim();
    }
}
