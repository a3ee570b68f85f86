// Stand-in for the game's own classes (the game can't be had here): the session, the minimap, creatures,
// input, resources, world data, messages and packages that the plugin reads and patches, each doing
// its plain part. Every method that the plugin patches is kept from inlining.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

// ── session ──────────────────────────────────────────────────────────────────

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public string m_worldName;

    private void Awake() => instance = this;
    public string GetWorldName() => m_worldName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class PlayerProfile
{
    private readonly string m_playerName;
    public PlayerProfile(string name) => m_playerName = name;
    public string GetName() => m_playerName;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile;

    private void Awake() => instance = this;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class World
{
    public string m_name = "";
    public string m_seedName = "";
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    private readonly World m_world;
    public WorldGenerator(World world) => m_world = world;
}

// ── minimap ──────────────────────────────────────────────────────────────────

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4 }

    public class PinNameData
    {
        public readonly PinData PinData;
        public PinNameData(PinData pin) => PinData = pin;
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public bool m_save;
        public Vector3 m_pos;
        public bool m_checked;
        public long m_ownerID;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public static Minimap instance;
    /// <summary>Whether the large map is open; the host sets it.</summary>
    public bool m_largeMapOpen;
    public GameObject m_largeRoot;
    public RectTransform m_pinRootLarge;
    private readonly List<PinData> m_pins = new List<PinData>();
    private bool m_pinUpdateRequired;
    /// <summary>The host's view of the pins on the map.</summary>
    public IReadOnlyList<PinData> Pins => m_pins;

    private void Awake()
    {
        instance = this;
        m_largeRoot = new GameObject("large", typeof(RectTransform), typeof(Image));
        m_largeRoot.transform.SetParent(transform);
        m_pinRootLarge = (RectTransform)new GameObject("pins", typeof(RectTransform)).transform;
        m_pinRootLarge.SetParent(m_largeRoot.transform);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() => instance != null && instance.m_largeMapOpen;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked };
        if (!string.IsNullOrEmpty(name)) pin.m_NamePinData = new PinNameData(pin);
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
    }

    private void DestroyPinMarker(PinData pin)
    {
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        pin.m_uiElement = null;
        pin.m_iconElement = null;
    }

    private void Update() => UpdatePins();

    /// <summary>Gives each pin that has none its UI element: a marker under the pin root with an icon image.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePins()
    {
        if (!m_pinUpdateRequired) return;
        m_pinUpdateRequired = false;
        foreach (var pin in m_pins)
        {
            if (pin.m_uiElement != null) continue;
            pin.m_uiElement = (RectTransform)new GameObject("pin", typeof(RectTransform)).transform;
            pin.m_uiElement.SetParent(m_pinRootLarge);
            // Places the marker at the pin's world position; the game converts that position into
            // map coordinates as it draws.
            pin.m_uiElement.position = pin.m_pos;
            var icon = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            icon.transform.SetParent(pin.m_uiElement);
            pin.m_iconElement = icon.GetComponent<Image>();
            pin.m_iconElement.sprite = pin.m_icon;
        }
    }
}

// ── creatures and input ──────────────────────────────────────────────────────

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }

    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public bool m_boss;
    public Faction m_faction = Faction.ForestMonsters;
    public int m_level = 1;
    public bool m_tamed, m_dead;

    protected virtual void Awake() => s_characters.Add(this);
    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public bool IsDead() => m_dead;
    public int GetLevel() => m_level;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public Faction GetFaction() => m_faction;
}

public class Player : Character
{
    public static Player m_localPlayer;
    /// <summary>Where the player looks: yaw and pitch in degrees.</summary>
    public Vector2 m_look;

    /// <summary>
    /// This stub adds the whole delta with no limit, whereas the game clamps the pitch.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook) => m_look += mouseLook;
}

/// <summary>
/// TakeInput always gives true in this stub; the game refuses input while chat, a menu or the map
/// is open.
/// </summary>
public class PlayerController : MonoBehaviour
{
    /// <summary>Whether the player may act on input now.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => true;
}

public class GameCamera : MonoBehaviour
{
    private void LateUpdate() => UpdateMouseCapture();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        // This stub always locks and hides the cursor; the game frees it while a menu, the
        // inventory or the map is open.
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}

public class Menu : MonoBehaviour
{
    /// <summary>Whether the game's menu is open; the host sets it.</summary>
    public static bool s_open;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => s_open;
}

// ── resources and items ──────────────────────────────────────────────────────

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, Trophy = 13 }

        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[0];
            public float m_food;
            public ItemType m_itemType = ItemType.Material;
        }

        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}

public class DropTable
{
    public class DropData { public GameObject m_item; }
    public List<DropData> m_drops = new List<DropData>();
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop { public GameObject m_prefab; }
    public List<Drop> m_drops = new List<Drop>();
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
#pragma warning disable CS0414 // read by the plugin through reflection
    private bool m_picked;
#pragma warning restore CS0414

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    /// <summary>The player picks it: it stays in the world, picked.</summary>
    public void Pick() => m_picked = true;
}

public class MineRock : MonoBehaviour
{
    public string m_name = "";
    public DropTable m_dropItems = new DropTable();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class MineRock5 : MonoBehaviour
{
    public string m_name = "";
    public DropTable m_dropItems = new DropTable();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class Destructible : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

// ── world data ───────────────────────────────────────────────────────────────

public class Heightmap
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public class ZoneSystem : MonoBehaviour
{
    public class ZoneVegetation
    {
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public bool m_enable = true;
    }

    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    /// <summary>The zones that are loaded; the host marks them.</summary>
    public readonly HashSet<(int, int)> m_loadedZones = new HashSet<(int, int)>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static (int, int) GetZone(Vector3 p) =>
        (Mathf.FloorToInt((p.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((p.z + c_ZoneSize / 2f) / c_ZoneSize));

    public bool IsZoneLoaded(Vector3 p) => m_loadedZones.Contains(GetZone(p));
}

public class SpawnSystem
{
    public class SpawnData
    {
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public bool m_enabled = true;
    }
}

/// <summary>A list of what spawns where, in the world.</summary>
public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

/// <summary>
/// This stub's Localize looks up only a whole text that starts with $ and returns an unknown token
/// unchanged. The game replaces each $word inside a text and shows an unknown one in brackets.
/// </summary>
public class Localization
{
    public static Localization instance { get; } = new Localization();
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string text) => m_words[key] = text;

    /// <summary>The registered text for a $token, else the input.</summary>
    public string Localize(string text) =>
        text != null && text.StartsWith("$") && m_words.TryGetValue(text.Substring(1), out string word) ? word : text;
}

// ── messages and packages ────────────────────────────────────────────────────

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// This stub prints the message to the console and ignores the amount and the icon; the game
    /// shows it on the HUD.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) =>
        Console.WriteLine($"[{type}] {text}");
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v);
    public int ReadInt() => m_reader.ReadInt32();
    public bool ReadBool() => m_reader.ReadBoolean();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public void SetPos(int pos) => m_stream.Position = pos;
}
