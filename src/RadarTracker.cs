/*
 * Maintains radar pins on the game's minimap for nearby creatures and registered resource objects,
 * and restyles those pins' UI. Tick runs on a throttled interval. It gathers candidates from
 * loaded characters, from the resource registry and, when remembering is on, from ResourceMemory
 * spots. It sorts them nearest first, merges same-type neighbours into grid clusters, then
 * creates, moves or deletes pins until Pins matches the kept clusters. Pins go straight into the
 * minimap's private pin list through reflection and are tracked in OurPins, falling back to
 * AddPin/RemovePin when that list cannot be reached. StylePins draws our icon, level badge and
 * scale over each pin's UI, and the diagnostics dump the map's images and pins to the log.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MapRadar
{
    internal static class RadarTracker
    {
        /// <summary>
        /// Bookkeeping for one pin we own, stored in Pins under its cluster key.
        /// </summary>
        private class Entry
        {
            public Minimap.PinData Pin;
            /// <summary>
            /// Stars and Count record the cluster composition the pin was built for; Tick compares
            /// them to decide between moving the pin and recreating it with a new label.
            /// </summary>
            public int Stars;
            public int Count;
            /// <summary>
            /// May be null when TypeDatabase had no icon at creation time; StylePins retries the
            /// lookup through Type.
            /// </summary>
            public Sprite Icon;
            public TrackKind Kind;
            public TrackType Type;
            // Кэш UI-элементов своей картинки вместо поиска по имени каждый кадр.
            public Image Overlay;
            public Image Badge;
            // UI-корень метки и число его потомков: список чужих картинок
            // пересобирается только когда состав меняется.
            public Transform UiRoot;
            /// <summary>
            /// -1 never equals a real child count, so the first StylePins pass always builds the
            /// Foreign list.
            /// </summary>
            public int UiChildCount = -1;
            /// <summary>
            /// Images of the pin UI that are not ours; StylePins disables and clears them on every
            /// pass.
            /// </summary>
            public readonly List<Image> Foreign = new List<Image>();
        }

        // Кэш типа для мобов по instanceID — чтобы не определять тип
        // через TypeDatabase на каждый тик.
        // Сбрасывается при превышении размера (см. Tick): живых мобов немного,
        // а мертвые все равно пропускаются проверкой IsDead().
        private static readonly Dictionary<int, TrackType> MobTypeCache = new Dictionary<int, TrackType>();

        /// <summary>
        /// A group of candidates of the same prefab and stars in one grid cell, or a single
        /// candidate when grouping is off for it.
        /// </summary>
        private class Cluster
        {
            public int Key;
            public Vector3 Sum;
            /// <summary>
            /// Average of the members' positions: members at (0,0,0) and (10,0,4) give Sum (10,0,4)
            /// and Pos (5,0,2).
            /// </summary>
            public Vector3 Pos => Sum / Count;
            public int Count;
            public TrackType Type;
            public int Stars;
        }

        // Кандидат маркера для расчета кластеров.
        private struct Candidate
        {
            public int Id;
            public Vector3 Pos;
            /// <summary>
            /// Squared horizontal distance to the player from DistXZ2, used only for sorting.
            /// </summary>
            public float Dist;
            public TrackType Type;
            public int Stars;
        }

        /// <summary>
        /// Registry of resource components filled by RegisterResource; destroyed entries are pruned
        /// during Tick.
        /// </summary>
        private static readonly Dictionary<Component, TrackType> Resources =
            new Dictionary<Component, TrackType>();
        /// <summary>
        /// Keyed by cluster key, which is either a CellKey hash or a candidate Id when the
        /// candidate is not grouped.
        /// </summary>
        private static readonly Dictionary<int, Entry> Pins = new Dictionary<int, Entry>();
        private static readonly List<Candidate> Cands = new List<Candidate>();
        private static readonly List<Cluster> Clusters = new List<Cluster>();
        private static readonly Dictionary<int, Cluster> ClusterByKey = new Dictionary<int, Cluster>();
        // Постоянные буферы тика, чтобы не выделять память на каждом проходе.
        private static readonly HashSet<int> Keep = new HashSet<int>();
        private static readonly List<int> ToRemove = new List<int>();
        private static readonly List<Component> Dead = new List<Component>();

        private static readonly HashSet<string> LiveKeys = new HashSet<string>();
        private static readonly HashSet<string> PickedKeys = new HashSet<string>();
        private static readonly List<string> ToForget = new List<string>();

        /// <summary>
        /// Minimap instance that the Pins entries belong to; a different instance makes Tick drop
        /// the entries.
        /// </summary>
        private static Minimap _owner;
        /// <summary>
        /// Seconds left until the next full pass; Tick counts it down by dt.
        /// </summary>
        private static float _timer;

        // Флаг «собрано» у Pickable.
        private static readonly AccessTools.FieldRef<Pickable, bool> PickedRef =
            MakePickedRef();

        /// <summary>
        /// Returns null when the field cannot be bound, and Tick then treats every Pickable as not
        /// picked.
        /// </summary>
        private static AccessTools.FieldRef<Pickable, bool> MakePickedRef()
        {
            try { return AccessTools.FieldRefAccess<Pickable, bool>("m_picked"); }
            catch { return null; }
        }

        /// <summary>
        /// Forces the next Tick to remove all our pins and rebuild them at once, without waiting
        /// for the interval.
        /// </summary>
        public static void MarkDirty() => _dirty = true;
        private static bool _dirty;

        public static void MarkResourcesChanged()
        {
        }

        /// <summary>
        /// Only objects whose TrackType is of kind Resource are kept; re-registering the same
        /// component overwrites its entry.
        /// </summary>
        public static void RegisterResource(Component c)
        {
            if (c == null) return;
            var t = TypeDatabase.Get(c.gameObject);
            if (t != null && t.Kind == TrackKind.Resource)
                Resources[c] = t;
        }

        /// <summary>
        /// These reflection handles may be null; CreatePin, DeletePin and PinList then fall back to
        /// the public Minimap API.
        /// </summary>
        private static readonly FieldInfo FPins = AccessTools.Field(typeof(Minimap), "m_pins");
        private static readonly FieldInfo FNameData = AccessTools.Field(typeof(Minimap.PinData), "m_NamePinData");
        private static readonly FieldInfo FUpdateRequired = AccessTools.Field(typeof(Minimap), "m_pinUpdateRequired");
        // Внутренний метод игры, убирающий UI-маркер метки.
        private static readonly MethodInfo MDestroyMarker =
            AccessTools.Method(typeof(Minimap), "DestroyPinMarker");

        // Метки, созданные нами.
        private static readonly HashSet<Minimap.PinData> OurPins = new HashSet<Minimap.PinData>();

        /// <summary>
        /// Visibility by category when there is no per-prefab override. Mobs are always visible
        /// here and are filtered later by PassesMobFilters; Food and Pickable share the CatPickable
        /// switch.
        /// </summary>
        public static bool DefaultVisible(TrackType t, RadarData d)
        {
            if (t.Kind == TrackKind.Mob) return true;
            switch (TypeDatabase.CategoryOf(t, d))
            {
                case ResCategory.Ore: return d.CatOre;
                case ResCategory.Food:
                case ResCategory.Pickable: return d.CatPickable;
                case ResCategory.Rock: return d.CatRock;
                default: return d.CatOther;
            }
        }

        /// <summary>
        /// A per-prefab entry in Overrides wins over the category default in both directions.
        /// </summary>
        public static bool IsVisible(TrackType t, RadarData d) =>
            d.Overrides.TryGetValue(t.Prefab, out var o) ? o : DefaultVisible(t, d);

        // Фильтрация моба по настройкам; заодно вычисляет число звезд.
        private static bool PassesMobFilters(Character c, TrackType t, RadarData d, out int stars)
        {
            // Level 1 means 0 stars, level 3 means 2; stars is set before any return so the out
            // value is valid on every path.
            stars = Mathf.Max(0, c.GetLevel() - 1);
            // The order matters: bosses, tamed and player-spawned creatures return before the
            // passive/hostile and MinStars checks, so MinStars never hides them.
            if (t.Boss || c.IsBoss()) return d.ShowBosses;
            if (c.IsTamed()) return d.ShowTamed;
            Character.Faction faction = c.GetFaction();
            // Призванные игроком существа показываются вместе с прирученными.
            if (faction == Character.Faction.PlayerSpawned) return d.ShowTamed;
            // AnimalsVeg is governed by ShowPassive, and every other faction by ShowHostile.
            if (faction == Character.Faction.AnimalsVeg ? !d.ShowPassive : !d.ShowHostile) return false;
            return stars >= d.MinStars;
        }

        /// <summary>
        /// One radar pass, throttled by UpdateInterval. The steps depend on each other: candidates
        /// are built first, then sorted, then clustered, then the mob and resource limits pick the
        /// kept clusters, and only after that are stale pins removed.
        /// </summary>
        public static void Tick(float dt)
        {
            var mm = Minimap.instance;
            // On a new minimap the old PinData objects belong to the previous instance, so the
            // entries are only forgotten and not deleted.
            if (mm != _owner)
            {
                // Новая карта: старые записи относятся к прежней, удалять их не нужно.
                Pins.Clear();
                _owner = mm;
            }
            Player local = Player.m_localPlayer;
            // The owner switch runs before this check, so a null minimap still clears Pins.
            if (mm == null || local == null) return;

            if (_dirty)
            {
                ClearPins();
                _dirty = false;
                _timer = 0f;                // пересоздать без ожидания интервала
            }
            _timer -= dt;
            if (_timer > 0f) return;
            // Снимок настроек на весь проход.
            var d = RadarSettings.Current;
            // At least 0.1 s, so a zero or negative interval does not run a pass every frame.
            _timer = Mathf.Max(0.1f, d.UpdateInterval);

            // The timer is already reset, so while the radar is off ClearPins runs once per
            // interval and not every frame.
            if (!d.Enabled) { ClearPins(); return; }

            TypeDatabase.EnsureBiomes();

            Vector3 pos = local.transform.position;
            Cands.Clear();

            // Мобы по загруженным персонажам (дешевле перебора всех префабов).
            float range2 = d.MobRange * d.MobRange;
            // Instance IDs of despawned mobs pile up in the cache, so it is emptied wholesale once
            // it passes 4000 entries.
            if (MobTypeCache.Count > 4000) MobTypeCache.Clear();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c is Player || c.IsDead()) continue;
                Vector3 cp = c.transform.position;
                float dd = DistXZ2(pos, cp);
                if (dd > range2) continue;
                int id = c.GetInstanceID();
                // A null type is cached as well, so characters unknown to TypeDatabase are not
                // looked up again.
                if (!MobTypeCache.TryGetValue(id, out TrackType t))
                {
                    t = TypeDatabase.Get(c.gameObject);
                    MobTypeCache[id] = t;
                }
                if (t == null || !TypeDatabase.IsFindable(t)) continue;
                if (!IsVisible(t, d)) continue;
                if (!PassesMobFilters(c, t, d, out int st))
                    continue;

                Cands.Add(new Candidate { Id = id, Pos = cp, Dist = dd, Type = t, Stars = st });
            }

            // Ресурсы из регистра.
            bool remember = d.RememberResources;
            float rRange2 = d.ResourceRange * d.ResourceRange;
            Dead.Clear();
            LiveKeys.Clear();
            PickedKeys.Clear();
            foreach (var kv in Resources)
            {
                var c = kv.Key;
                // Unity's overloaded == flags destroyed components as null. They are collected and
                // removed after the loop because the dictionary cannot change while it is
                // enumerated.
                if (c == null) { Dead.Add(c); continue; }
                if (!c.gameObject.activeInHierarchy) continue;
                Vector3 rp = c.transform.position;
                float rd = DistXZ2(pos, rp);
                if (rd > rRange2) continue;

                TrackType t = kv.Value;
                var pk = c as Pickable;
                // A picked Pickable stays registered but is not shown; with remembering on, its
                // key goes to PickedKeys to hide its memory spot during this pass.
                bool picked = pk != null && PickedRef != null && PickedRef(pk);
                string key = ResourceMemory.Key(t.Prefab, rp);
                // In remember mode live resources are not added here; they reach the candidate
                // list only through the ResourceMemory.Spots loop below.
                if (remember)
                {
                    LiveKeys.Add(key);
                    if (picked) PickedKeys.Add(key);
                    ResourceMemory.Remember(t.Prefab, rp);
                }
                else if (!picked && IsVisible(t, d))
                {
                    // The hash of the position key serves as the Id, so a resource that has not
                    // moved keeps the same pin key across passes.
                    Cands.Add(new Candidate
                    {
                        Id = key.GetHashCode(), Pos = rp, Dist = rd, Type = t
                    });
                }
            }
            foreach (var c in Dead) Resources.Remove(c);

            // Запомненные ресурсы: забыть исчезнувшие рядом и показать остальные.
            if (remember)
            {
                // Spots that have no live object in this pass are forgotten only near the player
                // and only in loaded zones.
                if (ResourceMemory.CanForget)
                {
                    // Забываем только рядом с игроком, не дальше 40 м.
                    float forgetRange = Mathf.Min(d.ResourceRange, 40f);
                    float forgetRange2 = forgetRange * forgetRange;
                    ToForget.Clear();
                    foreach (var kv in ResourceMemory.Spots)
                    {
                        if (LiveKeys.Contains(kv.Key)) continue;
                        if (DistXZ2(pos, kv.Value.Pos) > forgetRange2) continue;
                        if (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(kv.Value.Pos))
                            continue; // зона могла выгрузиться, как и объект
                        ToForget.Add(kv.Key);
                    }
                    // Forgetting happens after the scan, because Spots cannot be changed while it
                    // is enumerated.
                    foreach (var k in ToForget) ResourceMemory.Forget(k);
                }
                // PickedKeys holds only picked resources seen in range during this pass, so picked
                // spots farther away can still be listed.
                foreach (var kv in ResourceMemory.Spots)
                {
                    if (PickedKeys.Contains(kv.Key)) continue;
                    // Spots whose prefab is no longer in TypeDatabase are skipped.
                    if (!TypeDatabase.Types.TryGetValue(kv.Value.Prefab, out var t)) continue;
                    if (!IsVisible(t, d)) continue;
                    Cands.Add(new Candidate
                    {
                        Id = kv.Key.GetHashCode(), Pos = kv.Value.Pos,
                        Dist = DistXZ2(pos, kv.Value.Pos), Type = t
                    });
                }
            }

            // Ближние первыми: при ограничении числа меток остаются ближайшие.
            Cands.Sort((a, b) => a.Dist.CompareTo(b.Dist));

            // --- Кластеризация -----------------------------------------------
            float cell = ClientSettings.ClusterRadius.Value;
            bool mobsToo = ClientSettings.ClusterMobs.Value;

            Clusters.Clear();
            ClusterByKey.Clear();
            foreach (var ci in Cands)
            {
                // A ClusterRadius below 1 turns grouping off. Mobs are grouped only when
                // ClusterMobs is on; otherwise each mob keeps its own Id as the key.
                bool group = cell >= 1f && (ci.Type.Kind == TrackKind.Resource || mobsToo);
                // Grid cells are ClusterRadius wide and FloorToInt rounds toward negative
                // infinity: with a cell of 20, x = 45 falls in cell 2 and x = -5 in cell -1.
                int key = group
                    ? CellKey(ci.Type.Prefab, ci.Stars,
                        Mathf.FloorToInt(ci.Pos.x / cell), Mathf.FloorToInt(ci.Pos.z / cell))
                    : ci.Id;
                // Only grouped candidates are looked up here, so ungrouped ones never merge even
                // if their Id equals some cell key.
                if (group && ClusterByKey.TryGetValue(key, out Cluster ex))
                {
                    ex.Sum += ci.Pos; ex.Count++;
                    continue;
                }
                var cl = new Cluster { Key = key, Sum = ci.Pos, Count = 1,
                                       Type = ci.Type, Stars = ci.Stars };
                Clusters.Add(cl);
                if (group) ClusterByKey[key] = cl;
            }
            // Отдельные лимиты для мобов и ресурсов: иначе ресурсы могут
            // полностью вытеснить мобов.
            int mobLeft = Mathf.Max(1, d.MaxPins);
            int resLeft = Mathf.Max(1, ClientSettings.MaxResourcePins.Value);

            Keep.Clear();
            for (int i = 0; i < Clusters.Count; i++)
            {
                Cluster c = Clusters[i];
                if (c.Type.Kind == TrackKind.Mob ? mobLeft-- <= 0 : resLeft-- <= 0) continue;
                Keep.Add(c.Key);

                Sprite icon = TypeDatabase.GetIcon(c.Type);
                if (Pins.TryGetValue(c.Key, out Entry existing))
                {
                    // The label depends on Count and Stars, so the pin is rebuilt only when one of
                    // them changes; otherwise it is moved to the new average position.
                    if (existing.Stars == c.Stars && existing.Count == c.Count)
                    {
                        // Состав не изменился — только перемещаем метку.
                        existing.Pin.m_pos = c.Pos;
                        continue;
                    }
                    DeletePin(mm, existing.Pin);
                }

                // PinName needs the final Count, so a pin is created only after clustering has
                // finished.
                var pin = CreatePin(mm, c.Pos, PinName(c, d));
                HideStandardIcon(pin, icon);
                Pins[c.Key] = new Entry
                {
                    Pin = pin, Stars = c.Stars, Count = c.Count, Icon = icon,
                    Kind = c.Type.Kind, Type = c.Type
                };
            }

            // Pins whose key was not kept in this pass are collected first and then deleted,
            // because Pins cannot change while its keys are enumerated.
            ToRemove.Clear();
            foreach (var k in Pins.Keys)
                if (!Keep.Contains(k)) ToRemove.Add(k);
            foreach (var k in ToRemove) { DeletePin(mm, Pins[k].Pin); Pins.Remove(k); }
        }

        /// <summary>
        /// Null when the field handle is missing or the value is not a pin list; callers switch to
        /// AddPin or RemovePin in that case.
        /// </summary>
        private static List<Minimap.PinData> PinList(Minimap mm) =>
            FPins?.GetValue(mm) as List<Minimap.PinData>;

        /// <summary>
        /// Adds a non-saved Icon3 pin with a transparent icon, registers it in OurPins and returns
        /// it.
        /// </summary>
        private static Minimap.PinData CreatePin(Minimap mm, Vector3 pos, string name)
        {
            var list = PinList(mm);
            if (list == null)
            {
                // Нет доступа к списку — создаем метку штатным AddPin.
                var fb = mm.AddPin(pos, Minimap.PinType.Icon3, name, false, false);
                HideStandardIcon(fb, null);
                OurPins.Add(fb);
                return fb;
            }

            // m_save false keeps the pin out of the saved map data.
            var p = new Minimap.PinData
            {
                m_type = Minimap.PinType.Icon3,
                m_name = name ?? "",
                m_pos = pos,
                m_icon = Transparent,
                m_save = false,
                m_checked = false
            };

            // The name is kept only if the name-data object was built through its constructor that
            // takes the pin; when construction throws, the name is blanked instead.
            if (!string.IsNullOrEmpty(p.m_name))
            {
                bool created = false;
                if (FNameData != null)
                {
                    try
                    {
                        FNameData.SetValue(p, System.Activator.CreateInstance(FNameData.FieldType, p));
                        created = true;
                    }
                    catch { }
                }
                if (!created && FNameData != null) p.m_name = "";
            }

            list.Add(p);
            // Raising m_pinUpdateRequired makes the minimap rebuild its pin UI for the list that
            // was changed directly.
            FUpdateRequired?.SetValue(mm, true);
            OurPins.Add(p);
            return p;
        }

        /// <summary>
        /// Null minimap or pin is ignored. The pin leaves OurPins before removal, so diagnostics
        /// and cleanup stop treating it as ours.
        /// </summary>
        private static void DeletePin(Minimap mm, Minimap.PinData pin)
        {
            if (mm == null || pin == null) return;
            OurPins.Remove(pin);
            var list = PinList(mm);
            if (list == null) { mm.RemovePin(pin); return; }
            // Сначала убрать UI-маркер, затем саму запись из списка.
            try
            {
                // Uses the game's own marker teardown when it was found, and otherwise destroys
                // the UI object directly; errors are only logged at debug level.
                if (MDestroyMarker != null) MDestroyMarker.Invoke(mm, new object[] { pin });
                else if (pin.m_uiElement != null) UnityEngine.Object.Destroy(pin.m_uiElement.gameObject);
            }
            catch (System.Exception e) { MapRadarPlugin.Log.LogDebug("DestroyPinMarker: " + e.Message); }
            list.Remove(pin);
            FUpdateRequired?.SetValue(mm, true);
        }

        // Суффиксы подписи: количество в кластере и звезды уровня.
        private static readonly Regex Suffix = new Regex(@"( x\d+)?( \[\d+\*\])?$");

        // Удаляет чужие для текущего запуска метки с нашими подписями.
        public static int CleanupLegacyPins()
        {
            Minimap mm = Minimap.instance;
            var list = mm != null ? PinList(mm) : null;
            if (list == null) return 0;

            var labels = new HashSet<string>();
            foreach (TrackType t in TypeDatabase.Types.Values) labels.Add(t.Display);

            var stale = new List<Minimap.PinData>();
            foreach (Minimap.PinData p in list)
            {
                if (OurPins.Contains(p) || p.m_type != Minimap.PinType.Icon3) continue;
                if (string.IsNullOrEmpty(p.m_name)) continue;
                string label = Suffix.Replace(p.m_name, "");
                if (labels.Contains(label)) stale.Add(p);
            }
            foreach (Minimap.PinData p in stale) mm.RemovePin(p);
            MapRadarPlugin.Log.LogInfo($"MapRadar: удалено старых копий меток: {stale.Count}");
            return stale.Count;
        }

        // ---- Диагностика карты (откроется карта — дамп в лог) -----------
        public static bool DumpOnMapOpen;
        private static float _mapOpenTime;

        /// <summary>
        /// Once DumpOnMapOpen is set, writes the dump after the map has stayed open for 2 seconds
        /// in a row; closing the map restarts the count. The flag is cleared, so it fires once.
        /// </summary>
        public static void DiagTick(float dt)
        {
            if (!DumpOnMapOpen) return;
            if (!Minimap.IsOpen()) { _mapOpenTime = 0f; return; }
            _mapOpenTime += dt;
            if (_mapOpenTime < 2f) return;            // дать отрисовать полностью
            DumpOnMapOpen = false;
            DumpMapToLog();
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                "MapRadar: карта записана в лог", 0, null);
        }

        /// <summary>
        /// Logs every visible image reachable from the minimap's fields, grouped by path, sprite
        /// and colour, followed by the pins that are not ours.
        /// </summary>
        public static void DumpMapToLog()
        {
            Minimap mm = Minimap.instance;
            if (mm == null) { MapRadarPlugin.Log.LogWarning("MapRadar диагностика: карты нет"); return; }

            var sb = new StringBuilder("MapRadar ДИАГНОСТИКА КАРТЫ\n");

            // 1) Дерево объектов: все Transform, доступные через поля Minimap.
            var roots = new HashSet<Transform>();
            // Each instance field holding a Component or GameObject adds a root; fields that fail
            // to read are skipped.
            foreach (FieldInfo f in typeof(Minimap).GetFields(
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                object v; try { v = f.GetValue(mm); } catch { continue; }
                Transform t = v is Component c ? c.transform : (v as GameObject)?.transform;
                if (t != null) roots.Add(t);
            }

            // 2) Все видимые графические элементы: спрайт + цвет. Это то, что
            //    игрок реально видит, в том числе вставленные другими модами.
            var counts = new Dictionary<string, int>();
            // Roots can overlap in the hierarchy, so seen stops an image from being counted twice.
            // Inactive objects are excluded by the false argument; disabled or nearly transparent
            // images by the checks.
            var seen = new HashSet<Image>();
            foreach (Transform r in roots)
            foreach (Image img in r.GetComponentsInChildren<Image>(false))
            {
                if (!seen.Add(img) || !img.enabled || img.color.a < 0.05f) continue;
                Transform p = img.transform;
                // The path holds at most the two nearest ancestors plus the object's own name.
                string path = p.name;
                if (p.parent != null) path = p.parent.name + "/" + path;
                if (p.parent != null && p.parent.parent != null) path = p.parent.parent.name + "/" + path;
                string key = $"{path}  sprite={(img.sprite != null ? img.sprite.name : "null")}  color={img.color}";
                counts.TryGetValue(key, out int c);
                counts[key] = c + 1;
            }
            sb.Append("Видимые картинки (кол-во x путь):\n");
            foreach (var kv in counts) sb.Append($"  {kv.Value} x {kv.Key}\n");

            // 3) Метки карты: наши и чужие.
            var pins = PinList(mm);
            if (pins != null)
            {
                sb.Append("Чужие метки:\n");
                int mine = 0, foreign = 0;
                foreach (Minimap.PinData p in pins)
                {
                    if (OurPins.Contains(p)) { mine++; continue; }
                    foreign++;
                    // Only the first 60 foreign pins are printed, but all of them are counted.
                    if (foreign <= 60)
                        sb.Append($"  type={p.m_type} name='{p.m_name}' save={p.m_save} " +
                                  $"owner={p.m_ownerID} icon={(p.m_icon != null ? p.m_icon.name : "null")}\n");
                }
                sb.Append($"Всего меток: {pins.Count}, MapRadar: {mine}, чужих: {foreign}\n");
            }

            MapRadarPlugin.Log.LogInfo(sb.ToString());
        }

        /// <summary>
        /// Mixes the prefab hash, stars and both cell indices with multiply and xor; * binds
        /// tighter than ^, and int overflow wraps. Equal inputs give equal keys.
        /// </summary>
        private static int CellKey(string prefab, int stars, int cx, int cz)
        {
            int h = prefab.GetHashCode();
            h = h * 397 ^ stars;
            h = h * 397 ^ cx * 73856093;
            h = h * 397 ^ cz * 19349663;
            return h;
        }

        // Штатную иконку метки прячем прозрачным спрайтом; свою рисуем в StylePins.
        private static void HideStandardIcon(Minimap.PinData pin, Sprite icon)
        {
            // Replaces both the pin's icon and an existing icon element's sprite with the
            // transparent sprite.
            if (pin == null) return;
            pin.m_icon = Transparent;
            if (pin.m_iconElement != null) pin.m_iconElement.sprite = Transparent;
        }

        private static Sprite _transparent;
        // Прозрачный спрайт 4x4 вместо штатной иконки.
        private static Sprite Transparent
        {
            get
            {
                // Built lazily once. HideAndDontSave keeps the texture and sprite from being
                // unloaded as unused or saved with a scene.
                if (_transparent != null) return _transparent;
                var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false)
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                // A default Color is (0,0,0,0), so all 16 pixels are fully transparent.
                tex.SetPixels(new Color[16]);
                tex.Apply();
                _transparent = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
                _transparent.hideFlags = HideFlags.HideAndDontSave;
                return _transparent;
            }
        }

        /// <summary>
        /// Returns an empty label when large-map names are off. Otherwise a cluster of 3 two-star
        /// mobs with ShowLevels gives "Display x3 [2*]"; resources never get a stars suffix.
        /// </summary>
        private static string PinName(Cluster c, RadarData d)
        {
            if (!ClientSettings.NamesOnLargeMap.Value) return "";
            string name = c.Type.Display;
            if (c.Count > 1) name += $" x{c.Count}";
            if (c.Type.Kind == TrackKind.Mob && d.ShowLevels && c.Stars > 0)
                name += $" [{c.Stars}*]";
            return name;
        }

        /// <summary>
        /// Deletes our pins from the minimap that owns them and empties Pins; without an owner only
        /// the entries are dropped.
        /// </summary>
        private static void ClearPins()
        {
            if (_owner != null)
                foreach (var e in Pins.Values) DeletePin(_owner, e.Pin);
            Pins.Clear();
        }

        private static bool _layoutLogged;

        // Оформление наших меток: своя иконка поверх штатной, цвет по уровню, масштаб.
        public static void StylePins()
        {
            // Restyles every pin in Pins: hides the standard icon, the "sl" child and foreign
            // images, draws our icon or a coloured circle, adds a level badge and scales by
            // cluster size.
            if (Pins.Count == 0) return;
            var d = RadarSettings.Current;
            bool colorByLevel = d.ShowLevels && ClientSettings.ColorByLevel.Value;
            float mobScale = ClientSettings.MobIconScale.Value;
            float resScale = ClientSettings.ResourceIconScale.Value;

            foreach (Entry e in Pins.Values)
            {
                Minimap.PinData pin = e.Pin;
                if (pin == null) continue;
                // Retries a missing icon each pass, so an icon that becomes available later
                // replaces the circle.
                if (e.Icon == null && e.Type != null) e.Icon = TypeDatabase.GetIcon(e.Type);
                // Pins whose UI has not been built yet are skipped and restyled on a later call.
                if (pin.m_iconElement == null) continue;

                Color tint = e.Kind == TrackKind.Mob && colorByLevel ? StarColor(e.Stars) : Color.white;
                // The sprite is reapplied in case the game assigned its own icon after the pin was
                // created.
                if (pin.m_icon != Transparent) pin.m_icon = Transparent;
                if (pin.m_iconElement.sprite != Transparent) pin.m_iconElement.sprite = Transparent;

                Transform root = pin.m_uiElement != null ? pin.m_uiElement : pin.m_iconElement.transform;
                Transform marker = root.Find("sl");
                if (marker != null && marker.gameObject.activeSelf) marker.gameObject.SetActive(false);

                // Чужие картинки метки пересобираем только при смене состава.
                int childCount = CountChildren(root);
                // The recursive child count stands in for a composition check; when it and the
                // root are unchanged, the cached Foreign list is reused.
                if (e.UiRoot != root || e.UiChildCount != childCount)
                {
                    e.UiRoot = root;
                    e.UiChildCount = childCount;
                    e.Foreign.Clear();
                    foreach (Image img in root.GetComponentsInChildren<Image>(true))
                        if (img.gameObject.name != "MapRadarIcon" && img.gameObject.name != "MapRadarStars")
                            e.Foreign.Add(img);
                    LogPinLayoutOnce(root);
                }
                foreach (Image img in e.Foreign)
                {
                    if (img == null) continue;
                    if (img.enabled) img.enabled = false;
                    img.color = Color.clear;
                }

                bool hasIcon = e.Icon != null;
                RectTransform iconRect = pin.m_iconElement.rectTransform;
                // If the icon element was recreated, an overlay or badge still hanging under the
                // old parent is destroyed and rebuilt under the new one.
                if (e.Overlay != null && e.Overlay.transform.parent != iconRect)
                {
                    UnityEngine.Object.Destroy(e.Overlay.gameObject);
                    e.Overlay = null;
                }
                if (e.Badge != null && e.Badge.transform.parent != iconRect)
                {
                    UnityEngine.Object.Destroy(e.Badge.gameObject);
                    e.Badge = null;
                }
                if (e.Overlay == null)
                    e.Overlay = MakeImage("MapRadarIcon", iconRect, Vector2.zero, Vector2.one);
                e.Overlay.enabled = true;

                if (hasIcon)
                {
                    if (e.Overlay.sprite != e.Icon) e.Overlay.sprite = e.Icon;
                    SetAnchors(e.Overlay, Vector2.zero, Vector2.one);
                    e.Overlay.color = Color.white;
                }
                else
                {
                    // Нет иконки — цветной кружок.
                    if (e.Overlay.sprite != Circle) e.Overlay.sprite = Circle;
                    SetAnchors(e.Overlay, new Vector2(0.2f, 0.2f), new Vector2(0.8f, 0.8f));
                    // Without an icon, mobs show a star colour when they have stars and colouring
                    // is on, otherwise a fixed reddish tone; resources show light grey.
                    e.Overlay.color = e.Kind == TrackKind.Mob
                        ? (e.Stars > 0 && colorByLevel ? tint : new Color(0.95f, 0.45f, 0.4f))
                        : new Color(0.8f, 0.8f, 0.8f);
                }

                // Значок уровня в углу иконки моба.
                bool showBadge = hasIcon && e.Kind == TrackKind.Mob && colorByLevel && e.Stars > 0;
                if (showBadge && e.Badge == null)
                    e.Badge = MakeImage("MapRadarStars", iconRect,
                        new Vector2(0.6f, 0f), new Vector2(1.05f, 0.45f), Circle);
                if (e.Badge != null)
                {
                    e.Badge.enabled = showBadge;
                    e.Badge.color = tint;
                }

                if (pin.m_uiElement != null)
                {
                    float scale = e.Kind == TrackKind.Mob ? mobScale : resScale;
                    // Each extra member adds 4%, capped at 10: Count 5 gives 1.16 times the base
                    // scale, Count 20 gives 1.4.
                    scale *= 1f + Mathf.Min(e.Count - 1, 10) * 0.04f;
                    pin.m_uiElement.localScale = Vector3.one * scale;
                }
            }
        }

        /// <summary>
        /// Counts all descendants, not only direct children: a root with 2 children that have 3
        /// children of their own returns 5.
        /// </summary>
        private static int CountChildren(Transform t)
        {
            int n = t.childCount;
            for (int i = 0; i < t.childCount; i++) n += CountChildren(t.GetChild(i));
            return n;
        }

        // Однократно пишет в лог структуру UI метки карты.
        private static void LogPinLayoutOnce(Transform root)
        {
            if (_layoutLogged) return;
            _layoutLogged = true;
            var sb = new StringBuilder("MapRadar: структура метки карты:");
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                sb.Append("\n  ").Append(t == root ? t.name : t.parent.name + "/" + t.name);
                foreach (Component comp in t.GetComponents<Component>())
                    if (!(comp is Transform)) sb.Append(" [").Append(comp.GetType().Name).Append(']');
            }
            MapRadarPlugin.Log.LogInfo(sb.ToString());
        }

        /// <summary>
        /// Returns early when the anchors already match, so offsets are not reset on every styling
        /// pass.
        /// </summary>
        private static void SetAnchors(Image img, Vector2 min, Vector2 max)
        {
            RectTransform rt = img.rectTransform;
            if (rt.anchorMin == min && rt.anchorMax == max) return;
            rt.anchorMin = min;
            rt.anchorMax = max;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Creates a child image that stretches over the given anchor box of the parent;
        /// raycastTarget is off so it does not take clicks meant for the pin.
        /// </summary>
        private static Image MakeImage(string name, RectTransform parent, Vector2 anchorMin,
            Vector2 anchorMax, Sprite sprite = null)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            Image img = go.GetComponent<Image>();
            img.raycastTarget = false;
            img.preserveAspect = true;
            img.sprite = sprite;
            return img;
        }

        /// <summary>
        /// 0 stars gives white, 1 to 3 give their own colours, and 4 or more share the default
        /// colour.
        /// </summary>
        public static Color StarColor(int stars)
        {
            switch (stars)
            {
                case 0: return Color.white;
                case 1: return new Color(1.00f, 0.85f, 0.20f);   // жёлтый
                case 2: return new Color(1.00f, 0.50f, 0.10f);   // оранжевый
                case 3: return new Color(1.00f, 0.20f, 0.20f);   // красный
                default: return new Color(0.80f, 0.35f, 1.00f);  // фиолетовый
            }
        }

        private static Sprite _circle;
        // Круг с тёмной обводкой — для типов без иконки и значка уровня.
        private static Sprite Circle
        {
            get
            {
                // Built lazily once: 32x32 pixels measured from the centre at 15.5, white inside
                // radius 12, a dark ring from 12 to 15 and transparent beyond.
                if (_circle != null) return _circle;
                var t = new Texture2D(32, 32, TextureFormat.RGBA32, false)
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        float dx = x - 15.5f, dy = y - 15.5f;
                        float r = Mathf.Sqrt(dx * dx + dy * dy);
                        Color col = r < 12f ? Color.white
                            : r < 15f ? new Color(0.10f, 0.08f, 0.05f, 1f)  // тёмная обводка
                            : Color.clear;
                        t.SetPixel(x, y, col);
                    }
                t.Apply();
                _circle = Sprite.Create(t, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
                _circle.hideFlags = HideFlags.HideAndDontSave;
                return _circle;
            }
        }

        /// <summary>
        /// Squared distance in the horizontal plane only: (0,5,0) and (3,100,4) give 9 + 16 = 25,
        /// and the height difference is ignored.
        /// </summary>
        private static float DistXZ2(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }
    }
}
