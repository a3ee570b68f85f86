/*
 * Keeps one set of radar options in step with a BepInEx config file and copies it through ZPackage
 * buffers. RadarData holds the options and can be written to a ZPackage, read back or cloned that
 * way, and turns its Overrides and Layout dictionaries into semicolon-separated strings and back.
 * RadarSettings.Bind must run first: it creates one config entry per option in the "2. Радар"
 * section and builds Current from them. Later edits to that section outside SaveLocal reload
 * Current, while ApplyLocal writes a set back to the entries, saves the file and raises the change
 * notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;

namespace MapRadar
{
    // ---------------------------- наборы настроек ----------------------------

    // Расстановка одного префаба в меню: биом, категория, порядок.
    internal class LayoutEntry
    {
        /// <summary>
        /// Biome and Order take any integer; neither Read nor ParseLayout checks a range.
        /// </summary>
        public int Biome;
        public int Order = 0;
        public int Category = -1; // -1 — не сохранено, берётся дефолтная
    }

    /// <summary>
    /// The field initialisers double as config defaults, because Bind reads them from a fresh
    /// instance.
    /// </summary>
    internal class RadarData
    {
        public bool Enabled = true;
        public float MobRange = 60f;
        public float ResourceRange = 80f;
        public int MaxPins = 150;
        public float UpdateInterval = 0.5f;
        public bool ShowHostile = true;
        public bool ShowPassive = true;
        public bool ShowTamed = true;
        public bool ShowBosses = true;
        public int MinStars = 0;
        public bool ShowLevels = true;
        public bool CatOre = true;
        public bool CatPickable = true;
        public bool CatRock = false;
        public bool CatOther = false;
        public bool RememberResources = true; // копить открытые ресурсы, не удалять метки

        // Расстановка в меню: префаб → биом/категория/порядок
        public Dictionary<string, LayoutEntry> Layout
            = new Dictionary<string, LayoutEntry>();

        // Префаб → показывать/прятать (перекрывает фильтры)
        public Dictionary<string, bool> Overrides
            = new Dictionary<string, bool>
        {
            ["Pickable_Stone"] = false,
            ["Pickable_Branch"] = false
        };

        /// <summary>
        /// Written first by Write; Read uses it to tell which trailing fields exist: version 2 adds
        /// RememberResources and version 3 adds Layout.
        /// </summary>
        private const int FormatVersion = 3;

        /// <summary>
        /// ZPackage carries no field names, so this order must match Read exactly; a new field has
        /// to be appended here and in Read, with FormatVersion raised.
        /// </summary>
        public void Write(ZPackage p)
        {
            p.Write(FormatVersion);
            p.Write(Enabled); p.Write(MobRange); p.Write(ResourceRange); p.Write(MaxPins);
            p.Write(UpdateInterval);
            p.Write(ShowHostile); p.Write(ShowPassive); p.Write(ShowTamed); p.Write(ShowBosses);
            p.Write(MinStars); p.Write(ShowLevels);
            p.Write(CatOre); p.Write(CatPickable); p.Write(CatRock); p.Write(CatOther);
            p.Write(RememberResources);
            // The count goes first so Read knows how many entries follow; each entry is written as
            // key, Biome, Category, Order, which differs from the field order in LayoutEntry.
            p.Write(Layout.Count);
            foreach (var kv in Layout)
            {
                p.Write(kv.Key);
                p.Write(kv.Value.Biome);
                p.Write(kv.Value.Category);
                p.Write(kv.Value.Order);
            }
            p.Write(Overrides.Count);
            foreach (var kv in Overrides) { p.Write(kv.Key); p.Write(kv.Value); }
        }

        public static RadarData Read(ZPackage p)
        {
            int ver = p.ReadInt();
            // A mismatch only logs a warning and reading goes on, so a version above 3 is read
            // with the version-3 layout.
            if (ver != FormatVersion)
                MapRadarPlugin.Log.LogWarning($"Неизвестная версия настроек {ver}, ожидалась {FormatVersion}.");

            var d = new RadarData();
            d.Enabled = p.ReadBool();
            d.MobRange = p.ReadSingle();
            d.ResourceRange = p.ReadSingle();
            d.MaxPins = p.ReadInt();
            d.UpdateInterval = p.ReadSingle();
            d.ShowHostile = p.ReadBool(); d.ShowPassive = p.ReadBool();
            d.ShowTamed = p.ReadBool(); d.ShowBosses = p.ReadBool();
            d.MinStars = p.ReadInt();
            d.ShowLevels = p.ReadBool();
            d.CatOre = p.ReadBool(); d.CatPickable = p.ReadBool();
            d.CatRock = p.ReadBool(); d.CatOther = p.ReadBool();
            // For a version-1 stream both blocks are skipped: RememberResources keeps its default
            // true and Layout stays empty.
            if (ver >= 2) d.RememberResources = p.ReadBool();
            if (ver >= 3)
            {
                int lc = p.ReadInt();
                for (int i = 0; i < lc; i++)
                {
                    string key = p.ReadString();
                    // The initialiser reads Biome, Category, Order in the order Write wrote them;
                    // a repeated key overwrites the earlier entry.
                    d.Layout[key] = new LayoutEntry {
                        Biome = p.ReadInt(), Category = p.ReadInt(), Order = p.ReadInt() };
                }
            }
            // The two default Pickable entries are dropped here so that only overrides present in
            // the stream remain; this block is read for every version.
            d.Overrides = new Dictionary<string, bool>();
            int oc = p.ReadInt();
            for (int i = 0; i < oc; i++)
            {
                string key = p.ReadString();
                d.Overrides[key] = p.ReadBool();
            }
            return d;
        }

        /// <summary>
        /// Deep copy by round trip: the copy gets its own dictionaries and LayoutEntry objects, so
        /// changing it leaves this instance untouched.
        /// </summary>
        public RadarData Clone()
        {
            var p = new ZPackage();
            Write(p);
            // Rewinds to the start so Read begins at the version integer Write put first.
            p.SetPos(0);
            return Read(p);
        }

        // Overrides храним в конфиге строкой: "FirTree:0;BeechTree:1"
        public string OverridesToString()
            => string.Join(";", Overrides.Select(kv => kv.Key + ":" + (kv.Value ? "1" : "0")));

        // Расстановка: "Префаб:биом:категория:порядок;..."
        public string LayoutToString()
            => string.Join(";", Layout.Select(kv =>
                $"{kv.Key}:{kv.Value.Biome}:{kv.Value.Category}:{kv.Value.Order}"));

        /// <summary>
        /// Parts without exactly four colon-separated fields, or with any non-integer number, are
        /// skipped silently, and later duplicates win; "FirTree:1:2:3" gives Biome 1, Category 2,
        /// Order 3.
        /// </summary>
        public static Dictionary<string, LayoutEntry> ParseLayout(string s)
        {
            var d = new Dictionary<string, LayoutEntry>();
            if (string.IsNullOrWhiteSpace(s)) return d;
            foreach (var part in s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var f = part.Split(':');
                if (f.Length != 4) continue;
                if (int.TryParse(f[1], out int b) && int.TryParse(f[2], out int c)
                    && int.TryParse(f[3], out int o))
                    d[f[0].Trim()] = new LayoutEntry { Biome = b, Category = c, Order = o };
            }
            return d;
        }

        /// <summary>
        /// Splits at the last colon, so a name containing colons survives; idx &lt;= 0 skips parts
        /// with no colon or an empty name. Only "1" means show; "FirTree:0;BeechTree:x" sets both
        /// names to false.
        /// </summary>
        public static Dictionary<string, bool> ParseOverrides(string s)
        {
            var d = new Dictionary<string, bool>();
            if (string.IsNullOrWhiteSpace(s)) return d;
            foreach (var part in s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int idx = part.LastIndexOf(':');
                if (idx <= 0) continue;
                d[part.Substring(0, idx).Trim()] = part.Substring(idx + 1).Trim() == "1";
            }
            return d;
        }
    }

    /// <summary>
    /// Static owner of the active RadarData (Current) and of the config entries that persist it.
    /// </summary>
    internal static class RadarSettings
    {
        private static ConfigFile _cfg;
        /// <summary>
        /// Set by SaveLocal so that the SettingChanged handler in Bind ignores events raised by its
        /// own writes.
        /// </summary>
        private static bool _saving; // программная запись в конфиг — событие не реагировать

        public static bool CanEdit => true;

        private static ConfigEntry<bool> eRemember;

        private static ConfigEntry<bool> eEnabled;
        private static ConfigEntry<bool> eHostile, ePassive, eTamed, eBosses, eLevels;
        private static ConfigEntry<bool> eOre, ePick, eRock, eOther;
        private static ConfigEntry<float> eMobRange, eResRange, eInterval;
        private static ConfigEntry<int> eMaxPins, eMinStars;
        private static ConfigEntry<string> eOverrides, eLayout;

        /// <summary>
        /// Must be called before LoadLocal or ApplyLocal, since the entries stay null until then.
        /// Most keys are field names, but the category flags and Layout use their own keys.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            _cfg = cfg;
            var d = new RadarData();

            eEnabled = cfg.Bind("2. Радар", nameof(RadarData.Enabled), d.Enabled, "Радар включён");
            eMobRange = cfg.Bind("2. Радар", nameof(RadarData.MobRange), d.MobRange, "Дальность пометки мобов (м)");
            eResRange = cfg.Bind("2. Радар", nameof(RadarData.ResourceRange), d.ResourceRange, "Дальность пометки ресурсов (м)");
            eMaxPins = cfg.Bind("2. Радар", nameof(RadarData.MaxPins), d.MaxPins, "Максимум меток одновременно (ближайшие)");
            eInterval = cfg.Bind("2. Радар", nameof(RadarData.UpdateInterval), d.UpdateInterval, "Как часто обновлять метки (сек)");
            eHostile = cfg.Bind("2. Радар", nameof(RadarData.ShowHostile), d.ShowHostile, "Враждебные мобы");
            ePassive = cfg.Bind("2. Радар", nameof(RadarData.ShowPassive), d.ShowPassive, "Мирные животные (олени, кабаны...)");
            eTamed = cfg.Bind("2. Радар", nameof(RadarData.ShowTamed), d.ShowTamed, "Приручённые и призванные");
            eBosses = cfg.Bind("2. Радар", nameof(RadarData.ShowBosses), d.ShowBosses, "Боссы");
            eMinStars = cfg.Bind("2. Радар", nameof(RadarData.MinStars), d.MinStars, "Показывать мобов только от N звёзд");
            eLevels = cfg.Bind("2. Радар", nameof(RadarData.ShowLevels), d.ShowLevels, "Показывать уровень мобов");
            eOre = cfg.Bind("2. Радар", "CategoryOre", d.CatOre, "Руда и металлолом");
            ePick = cfg.Bind("2. Радар", "CategoryPickable", d.CatPickable, "Собирательство (ягоды, грибы, кремень...)");
            eRock = cfg.Bind("2. Радар", "CategoryRock", d.CatRock, "Обычные камни");
            eOther = cfg.Bind("2. Радар", "CategoryOther", d.CatOther, "Прочее");
            eRemember = cfg.Bind("2. Радар", nameof(RadarData.RememberResources), d.RememberResources, "Запоминать найденные ресурсы навсегда (видны на всей карте). Выкл — только рядом с игроком");
            // The default string comes from the fresh instance, so it is
            // "Pickable_Stone:0;Pickable_Branch:0".
            eOverrides = cfg.Bind("2. Радар", nameof(RadarData.Overrides), d.OverridesToString(), "Ручные исключения: Префаб:1 (показать) / Префаб:0 (скрыть), через ;");
            eLayout = cfg.Bind("2. Радар", "Layout", "", "Расстановка в меню (меняется в игре режимом «Расставить»): Префаб:биом:категория:порядок, через ;");

            // Values already stored in the file take effect here; no Changed event is raised for
            // this first load.
            Current = LoadLocal();

            cfg.SettingChanged += (_, e) =>
            {
                // Skips the events fired by each assignment in SaveLocal, which would otherwise
                // rebuild Current from half-written entries once per field.
                if (_saving) return;
                // Changes in other sections are ignored; any change in this one rebuilds the whole
                // set, not only the edited field.
                if (e?.ChangedSetting?.Definition.Section != "2. Радар") return;
                Current = LoadLocal();
                NotifyChanged();
            };
        }

        /// <summary>
        /// Builds a new RadarData on every call, so callers never share dictionaries with Current;
        /// malformed Overrides or Layout parts are dropped by the parsers.
        /// </summary>
        public static RadarData LoadLocal() => new RadarData
        {
            Enabled = eEnabled.Value,
            MobRange = eMobRange.Value,
            ResourceRange = eResRange.Value,
            MaxPins = eMaxPins.Value,
            UpdateInterval = eInterval.Value,
            ShowHostile = eHostile.Value, ShowPassive = ePassive.Value,
            ShowTamed = eTamed.Value, ShowBosses = eBosses.Value,
            MinStars = eMinStars.Value, ShowLevels = eLevels.Value,
            CatOre = eOre.Value, CatPickable = ePick.Value,
            CatRock = eRock.Value, CatOther = eOther.Value,
            RememberResources = eRemember.Value,
            Overrides = RadarData.ParseOverrides(eOverrides.Value),
            Layout = RadarData.ParseLayout(eLayout.Value)
        };

        private static void SaveLocal(RadarData d)
        {
            // The finally block clears the flag even if a write or Save throws, so later external
            // edits are still picked up.
            _saving = true;
            try
            {
                eEnabled.Value = d.Enabled;
                eMobRange.Value = d.MobRange; eResRange.Value = d.ResourceRange;
                eMaxPins.Value = d.MaxPins; eInterval.Value = d.UpdateInterval;
                eHostile.Value = d.ShowHostile; ePassive.Value = d.ShowPassive;
                eTamed.Value = d.ShowTamed; eBosses.Value = d.ShowBosses;
                eMinStars.Value = d.MinStars; eLevels.Value = d.ShowLevels;
                eOre.Value = d.CatOre; ePick.Value = d.CatPickable;
                eRock.Value = d.CatRock; eOther.Value = d.CatOther;
                eRemember.Value = d.RememberResources;
                eOverrides.Value = d.OverridesToString();
                eLayout.Value = d.LayoutToString();
                // Writes the file once after all entries are set.
                _cfg.Save();
            }
            finally { _saving = false; }
        }

        /// <summary>
        /// Raised by ApplyLocal and by outside edits to the "2. Радар" section, always after
        /// RadarTracker.MarkDirty.
        /// </summary>
        public static event System.Action Changed;

        // Применить сразу
        public static void ApplyLocal(RadarData d)
        {
            // Stores the given instance itself, not a copy, so later changes to d also show in
            // Current; Clone gives an independent copy.
            Current = d;
            SaveLocal(d);
            NotifyChanged();
        }

        private static void NotifyChanged()
        {
            // The tracker is marked dirty before subscribers run, so a handler that reads tracker
            // state sees the new settings pending.
            RadarTracker.MarkDirty();
            Changed?.Invoke();
        }

        // ---------------------------- состояние ----------------------------

        public static RadarData Current = new RadarData();
    }
}
