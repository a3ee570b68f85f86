using System;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// The host's part, for the example and the tests: the plugin loaded as the loader loads it, and a
/// small world on the game stand-in: creatures, resources, the session, the zones and the minimap.
/// </summary>
public static class ExampleWorld
{
    /// <summary>
    /// These are null until Enter runs, and each call to Enter replaces them with newly built
    /// prefabs.
    /// </summary>
    public static GameObject Greydwarf, Deer, Eikthyr, RaspberryBush, CopperDeposit, Stone;

    /// <summary>Loads the plugin with its config in configPath and runs its first frame.</summary>
    public static void LoadPlugin(string configPath)
    {
        // This is set before the plugin is created, because the plugin base constructor builds its
        // config file path from Paths.ConfigPath.
        Paths.ConfigPath = configPath;
        Chainloader.LoadPlugins(typeof(MapRadar.MapRadarPlugin).Assembly);
        Engine.Frame();
    }

    /// <summary>Enters a world: the prefab registry, the session, the zones near the origin, the minimap and the local player at the origin.</summary>
    public static Player Enter(string world = "Midgard", string player = "Ragnar")
    {
        // Keys carry no leading $, since Localize strips it from a token such as $enemy_deer
        // before the lookup. AddWord overwrites, so entering again does no harm.
        var words = Localization.instance;
        words.AddWord("enemy_greydwarf", "Серый карлик");
        words.AddWord("enemy_deer", "Олень");
        words.AddWord("enemy_eikthyr", "Эйктюр");
        words.AddWord("item_raspberries", "Малина");
        words.AddWord("piece_deposit_copper", "Медная жила");
        words.AddWord("item_stone", "Камень");

        // The Greydwarf trophy is kept in a variable because it is also listed in the net scene
        // below, unlike the other trophies.
        GameObject trophy = Item("TrophyGreydwarf", ItemDrop.ItemData.ItemType.Trophy);
        Greydwarf = Creature("Greydwarf", "$enemy_greydwarf", Character.Faction.ForestMonsters, trophy);
        Deer = Creature("Deer", "$enemy_deer", Character.Faction.AnimalsVeg, Item("TrophyDeer", ItemDrop.ItemData.ItemType.Trophy));
        Eikthyr = Creature("Eikthyr", "$enemy_eikthyr", Character.Faction.Boss, Item("TrophyEikthyr", ItemDrop.ItemData.ItemType.Trophy));
        Eikthyr.GetComponent<Character>().m_boss = true;

        RaspberryBush = Prefab("RaspberryBush", typeof(Pickable));
        GameObject raspberry = Item("Raspberry", ItemDrop.ItemData.ItemType.Consumable, "$item_raspberries");
        // A food value above zero makes the catalogue file RaspberryBush under Food: the name
        // Raspberry ends in neither Ore nor Scrap, so its m_food of 7 is checked next.
        raspberry.GetComponent<ItemDrop>().m_itemData.m_shared.m_food = 7f;
        RaspberryBush.GetComponent<Pickable>().m_itemPrefab = raspberry;
        CopperDeposit = Prefab("MineRock_Copper", typeof(MineRock5));
        CopperDeposit.GetComponent<MineRock5>().m_name = "$piece_deposit_copper";
        // CopperOre ends in Ore, so the deposit falls in the Ore category, and its display name
        // comes from the rock's own token.
        CopperDeposit.GetComponent<MineRock5>().m_dropItems.m_drops.Add(new DropTable.DropData { m_item = Item("CopperOre") });
        Stone = Prefab("Pickable_Stone", typeof(Pickable));
        // Stone is in the catalogue's junk set, so Pickable_Stone goes to the Other group with a
        // fixed biome.
        Stone.GetComponent<Pickable>().m_itemPrefab = Item("Stone", ItemDrop.ItemData.ItemType.Material, "$item_stone");

        var scene = Prefab("_NetScene", typeof(ZNetScene));
        scene.GetComponent<ZNetScene>().m_prefabs.AddRange(new[]
            { Prefab("Player", typeof(Player)), Greydwarf, Deer, Eikthyr, RaspberryBush, CopperDeposit, Stone, trophy, raspberry });
        // Activating the scene runs its Awake, which sets ZNetScene.instance; the prefab list is
        // filled before that.
        scene.SetActive(true);

        // A new GameObject starts active, so each component's Awake runs here and sets its static
        // instance; the fields below are set afterwards.
        var main = new GameObject("_GameMain", typeof(ZNet), typeof(Game), typeof(ZoneSystem), typeof(Minimap),
            typeof(MessageHud), typeof(GameCamera), typeof(PlayerController));
        main.GetComponent<ZNet>().m_worldName = world;
        main.GetComponent<Game>().m_playerProfile = new PlayerProfile(player);
        var zones = main.GetComponent<ZoneSystem>();
        // Marks the 5 by 5 zones around the origin. With 64-unit zones centred on multiples of 64,
        // zone -2 starts at x -160 and zone 2 ends before 160.
        for (int x = -2; x <= 2; x++)
            for (int z = -2; z <= 2; z++) zones.m_loadedZones.Add((x, z));
        // Vegetation and spawners decide each type's biome. Deer's Meadows | BlackForest gives
        // Meadows first, and Eikthyr, which is in neither list, gets no biome.
        zones.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_prefab = RaspberryBush, m_biome = Heightmap.Biome.Meadows });
        zones.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_prefab = CopperDeposit, m_biome = Heightmap.Biome.BlackForest });
        // This is added as a component so the catalogue finds it through FindObjectsOfType.
        var spawns = main.AddComponent<SpawnSystemList>();
        spawns.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = Greydwarf, m_biome = Heightmap.Biome.BlackForest });
        spawns.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = Deer, m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest });

        // Index 0 is the Player prefab, listed first above.
        Player.m_localPlayer = Spawn(scene.GetComponent<ZNetScene>().m_prefabs[0], 0, 0).GetComponent<Player>();
        return Player.m_localPlayer;
    }

    /// <summary>Places a copy of the prefab in the world, as the game spawns it.</summary>
    public static GameObject Spawn(GameObject prefab, float x, float z) => Object.Instantiate(prefab, new Vector3(x, 0f, z));

    /// <summary>
    /// Prefabs start inactive so their components' Awake does not run; a Character prefab therefore
    /// stays out of the live character list.
    /// </summary>
    private static GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        foreach (var t in components) go.AddComponent(t);
        return go;
    }

    /// <summary>
    /// Without a token, the item's name is its prefab name, as for TrophyGreydwarf or CopperOre.
    /// The type defaults to Material.
    /// </summary>
    private static GameObject Item(string name, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material, string token = null)
    {
        var go = Prefab(name, typeof(ItemDrop));
        var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = token ?? name;
        shared.m_itemType = type;
        // A blank placeholder for the item's art.
        shared.m_icons = new[] { Sprite.Create(new Texture2D(32, 32) { name = name }, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f)) };
        return go;
    }

    /// <summary>
    /// The trophy is the creature's only drop, and the catalogue takes it as the creature's icon
    /// item.
    /// </summary>
    private static GameObject Creature(string name, string token, Character.Faction faction, GameObject trophy)
    {
        var go = Prefab(name, typeof(Character), typeof(CharacterDrop));
        var c = go.GetComponent<Character>();
        c.m_name = token;
        c.m_faction = faction;
        go.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy });
        return go;
    }
}
