/*
 * Builds the radar's catalogue of trackable mobs and resources from the prefabs registered in the
 * net scene, and answers lookups about them. Build clears and refills the Types map and the Mobs
 * and Resources lists. It turns each prefab into a TrackType through Make, which reads the
 * prefab's character, pickable, rock or destructible component for a name, drop item and category.
 * EnsureBiomes fills in biome indexes later from zone vegetation and spawn lists, once per Build,
 * because the zone system may not exist when Build runs. The grouping and sorting helpers prefer
 * the layout entry in RadarData for a prefab over the catalogue's defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MapRadar;

internal enum TrackKind { Mob, Resource }

// Числа категорий хранятся в LayoutEntry.Category (-1 — не сохранено).
internal enum ResCategory { Ore, Food, Pickable, Rock, Other }

/// <summary>
/// Каталог того, что знает радар: мобы и ресурсы из префабов ZNetScene, с именами, категориями и
/// биомами.
/// </summary>
internal static class TypeDatabase
{
    /// <summary>
    /// Keyed by prefab name. If two prefabs share a name, the later one wins here, while both stay
    /// in their list.
    /// </summary>
    public static readonly Dictionary<string, TrackType> Types = new();
    public static readonly List<TrackType> Mobs = new();
    public static readonly List<TrackType> Resources = new();

    /// <summary>
    /// This lies past the biome indexes, which start at 0 in BiomeOrder, so it never collides with
    /// a real biome.
    /// </summary>
    public const int NoBiome = 99;
    // Группа «Остальное» — в самом низу вкладки «Ресурсы».
    public const int OtherGroup = 100;

    // Биомы в порядке Heightmap.Biome; индекс в этом массиве и есть TrackType.Biome.
    private static readonly Heightmap.Biome[] BiomeOrder =
        ((Heightmap.Biome[])Enum.GetValues(typeof(Heightmap.Biome))).Where(b => b != Heightmap.Biome.None).ToArray();
    /// <summary>
    /// Matched by index to BiomeOrder; BiomeName shows an index past the titles as its number.
    /// </summary>
    private static readonly string[] BiomeTitles =
        { "Луга", "Болото", "Горы", "Чёрный лес", "Равнины", "Пепельные земли", "Глубокий север", "Океан", "Туманные земли" };

    // Камни, кости, потроха — мусор для группы «Остальное».
    private static readonly HashSet<string> Junk = new() { "Stone", "BoneFragments", "Entrails" };

    /// <summary>
    /// Build clears this so that a new catalogue gets its biomes filled again.
    /// </summary>
    private static bool _biomesDone;

    public static void Build(ZNetScene scene)
    {
        Types.Clear();
        Mobs.Clear();
        Resources.Clear();
        _biomesDone = false;
        foreach (GameObject go in scene.m_prefabs)
        {
            // Null entries in the scene list are skipped. Make also gives null for players and for
            // objects it cannot classify.
            TrackType t = go != null ? Make(go) : null;
            if (t == null) continue;
            Types[t.Prefab] = t;
            (t.Kind == TrackKind.Mob ? Mobs : Resources).Add(t);
        }
        MapRadarPlugin.Log.LogInfo($"MapRadar: в каталоге мобов {Mobs.Count}, ресурсов {Resources.Count}");
    }

    private static TrackType Make(GameObject go)
    {
        var ch = go.GetComponent<Character>();
        if (ch != null)
        {
            if (ch is Player) return null;
            // Иконка моба — его трофей.
            GameObject trophy = go.GetComponent<CharacterDrop>()?.m_drops.Select(d => d.m_prefab)
                .FirstOrDefault(p => Shared(p)?.m_itemType == ItemDrop.ItemData.ItemType.Trophy);
            // The trophy is the first drop whose item type is Trophy, so Greydwarf gets
            // TrophyGreydwarf. With no CharacterDrop, or no trophy among the drops, it is null and
            // HasTrophy is false.
            return new TrackType
            {
                Prefab = go.name, Display = Localize(ch.m_name, go.name), Kind = TrackKind.Mob,
                Boss = ch.m_boss, DropItem = trophy, HasTrophy = trophy != null
            };
        }

        // Only rocks set a name of their own; pickables and destructibles take theirs from the
        // drop item.
        string name = null;
        GameObject drop;
        // Pickable is checked first, so a prefab that also has a rock component counts as a
        // pickable. A destructible takes the first item of its DropOnDestroyed table, if there is
        // one.
        var pickable = go.GetComponent<Pickable>();
        if (pickable != null) drop = pickable.m_itemPrefab;
        else if (go.GetComponent<MineRock>() is MineRock rock) { name = rock.m_name; drop = FirstDrop(rock.m_dropItems); }
        else if (go.GetComponent<MineRock5>() is MineRock5 rock5) { name = rock5.m_name; drop = FirstDrop(rock5.m_dropItems); }
        else if (go.GetComponent<Destructible>() != null) drop = FirstDrop(go.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed);
        else return null;

        // With no drop, the item name is empty, which matches no suffix and no junk entry.
        string item = drop != null ? drop.name : "";
        var shared = Shared(drop);
        // The first match wins: an item name ending in Ore or Scrap, then a positive food value,
        // then a pickable not in Junk, else Other. So Raspberry with food 7 is Food, CopperOre is
        // Ore and Stone is Other. Make never gives Rock; that can only come from a saved category
        // through CategoryOf.
        ResCategory cat = item.EndsWith("Ore") || item.EndsWith("Scrap") ? ResCategory.Ore
            : shared != null && shared.m_food > 0f ? ResCategory.Food
            : pickable != null && !Junk.Contains(item) ? ResCategory.Pickable
            : ResCategory.Other;
        // The rock's token comes first, then the drop item's name, then the prefab name;
        // RaspberryBush shows the localized $item_raspberries.
        string display = !string.IsNullOrEmpty(name) ? Localize(name, go.name) : Localize(shared?.m_name, go.name);
        var t = new TrackType
        {
            Prefab = go.name, Display = display, Kind = TrackKind.Resource, Category = cat, DropItem = drop
        };
        // A fixed biome makes EnsureBiomes leave this type alone.
        if (cat == ResCategory.Other) { t.Biome = OtherGroup; t.FixedBiome = true; }
        return t;
    }

    /// <summary>
    /// Gives null for a missing table and skips drops that have no item.
    /// </summary>
    private static GameObject FirstDrop(DropTable table) => table?.m_drops.Select(d => d.m_item).FirstOrDefault(i => i != null);

    private static ItemDrop.ItemData.SharedData Shared(GameObject item) =>
        item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;

    /// <summary>
    /// Falls back to the prefab name only when the token or its localized text is empty. A token
    /// that Localize returns as it is comes back unchanged.
    /// </summary>
    private static string Localize(string token, string fallback)
    {
        if (string.IsNullOrEmpty(token)) return fallback;
        string s = Localization.instance?.Localize(token);
        return string.IsNullOrEmpty(s) ? fallback : s;
    }

    /// <summary>Тип живого объекта по имени его префаба (без «(Clone)»), или null.</summary>
    public static TrackType Get(GameObject go)
    {
        // Clones are named after the prefab with (Clone) added, so Greydwarf(Clone) finds
        // Greydwarf. The Trim also handles a space before the suffix.
        if (go == null) return null;
        string n = go.name;
        int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
        if (i >= 0) n = n.Substring(0, i);
        return Types.TryGetValue(n.Trim(), out var t) ? t : null;
    }

    /// <summary>
    /// Once the zone system is there, gives each type without a fixed biome the first biome where it
    /// grows or spawns (99 where none is known). Runs once per catalogue.
    /// </summary>
    public static void EnsureBiomes()
    {
        // The flag is not set while the zone system is missing, so a later call tries again.
        if (_biomesDone || ZoneSystem.instance == null) return;
        _biomesDone = true;
        var where = new Dictionary<string, Heightmap.Biome>();
        var spawns = new HashSet<string>();
        // Disabled vegetation and spawners are skipped, and all entries for the same prefab merge
        // their biome flags through Add.
        foreach (var v in ZoneSystem.instance.m_vegetation)
            if (v.m_enable && v.m_prefab != null) Add(where, v.m_prefab.name, v.m_biome);
        foreach (var list in UnityEngine.Object.FindObjectsOfType<SpawnSystemList>())
            foreach (var s in list.m_spawners)
                if (s.m_enabled && s.m_prefab != null) { Add(where, s.m_prefab.name, s.m_biome); spawns.Add(s.m_prefab.name); }

        foreach (TrackType t in Types.Values)
        {
            if (t.FixedBiome) continue;
            // Only prefabs named by an enabled spawner count as spawning; vegetation alone does
            // not set this.
            t.Spawns = spawns.Contains(t.Prefab);
            where.TryGetValue(t.Prefab, out var biomes);
            // Lists the BiomeOrder indexes whose flag is set. Deer with Meadows | BlackForest (1 |
            // 8 = 9) gives [0, 3], so Biome 0 and the names Луга, Чёрный лес. A prefab found in no
            // list gets NoBiome and empty names.
            var idx = Enumerable.Range(0, BiomeOrder.Length).Where(i => (biomes & BiomeOrder[i]) != 0).ToList();
            t.Biome = idx.Count > 0 ? idx[0] : NoBiome;
            t.BiomeNames = string.Join(", ", idx.Select(BiomeName));
        }
    }

    private static void Add(Dictionary<string, Heightmap.Biome> where, string prefab, Heightmap.Biome b)
    {
        where.TryGetValue(prefab, out var had);
        where[prefab] = had | b;
    }

    /// <summary>
    /// For example, 3 gives Чёрный лес, 99 gives Где угодно, 100 gives Остальное, and any other
    /// value gives its number.
    /// </summary>
    public static string BiomeName(int b) =>
        b >= 0 && b < BiomeTitles.Length ? BiomeTitles[b] : b == NoBiome ? "Где угодно" : b == OtherGroup ? "Остальное" : b.ToString();

    /// <summary>
    /// A layout entry always overrides the biome, while the category below is overridden only by a
    /// saved value of 0 or more.
    /// </summary>
    public static int BiomeOf(TrackType t, RadarData d) =>
        d.Layout.TryGetValue(t.Prefab, out var e) ? e.Biome : t.Biome;

    public static ResCategory CategoryOf(TrackType t, RadarData d) =>
        d.Layout.TryGetValue(t.Prefab, out var e) && e.Category >= 0 ? (ResCategory)e.Category : t.Category;

    /// <summary>Порядок внутри группы: сначала по Order из расстановки (с ней — раньше), потом по имени.</summary>
    public static int Compare(TrackType x, TrackType y, RadarData d)
    {
        bool hx = d.Layout.TryGetValue(x.Prefab, out var ex), hy = d.Layout.TryGetValue(y.Prefab, out var ey);
        if (hx != hy) return hx ? -1 : 1;
        // An equal Order, or no entry on either side, falls through to the display name, compared
        // in the current culture without regard to case.
        if (hx && ex.Order != ey.Order) return ex.Order.CompareTo(ey.Order);
        return string.Compare(x.Display, y.Display, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>Отмечать можно только то, что есть в списках меню, — иначе игрок не смог бы это выключить.</summary>
    public static bool IsFindable(TrackType t) => (t.Kind == TrackKind.Mob ? Mobs : Resources).Contains(t);

    /// <summary>Иконка выпадающего предмета (у моба — трофея); ищется один раз.</summary>
    public static Sprite GetIcon(TrackType t)
    {
        // IconResolved is set before the lookup, so a type without an icon also keeps its null and
        // is not searched again.
        if (t.IconResolved) return t.Icon;
        t.IconResolved = true;
        Sprite[] icons = Shared(t.DropItem)?.m_icons;
        t.Icon = icons != null && icons.Length > 0 ? icons[0] : null;
        return t.Icon;
    }
}
