using UnityEngine;

namespace MapRadar;

/// <summary>
/// One tracked prefab; fields start empty except Biome, which starts at 99 until assigned.
/// </summary>
internal class TrackType
{
    public string Prefab;        // имя префаба
    public string Display;       // что показать, если иконки нет
    public Sprite Icon;          // иконка
    public int Biome = TypeDatabase.NoBiome;
    public string BiomeNames = "";
    public TrackKind Kind;       // ресурс или предметы
    public ResCategory Category; // на какой вкладке показывать
    public bool Boss;
    public GameObject DropItem;  // какой предмет он оставляет
    public bool IconResolved;    // нашли ли иконку префаба
    public bool HasTrophy;
    public bool FixedBiome;
    public bool Spawns;
}
