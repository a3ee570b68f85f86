/*
 * Draws a centred IMGUI settings window for the map radar with four tabs. Shared settings are
 * edited in a cloned RadarData held in `_edit`. Widget helpers set `_dirty` when a value changes,
 * "Apply" passes a fresh clone to `ConfigSync.Submit`, and "Revert" re-clones
 * `RadarSettings.Current`. The personal tab writes `ClientSettings` values directly and never sets
 * `_dirty`. The mob and resource tabs list types grouped by biome (and by category for resources)
 * through `TypeList`. In layout mode, `TypeList` records drop rectangles on each non-Layout event
 * and rewrites Layout order entries when a dragged row is released. `Draw` does nothing until
 * `Open` sets `IsOpen`, and it uses GUILayout, so it runs inside an OnGUI pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MapRadar
{
    // Окно настроек радара. Общие настройки правятся в копии и отправляются кнопкой «Применить»,
    // личные (вкладка «Мои настройки») сразу попадают в ClientSettings.
    internal static class RadarMenu
    {
        /// <summary>
        /// Gates both `Draw` and the settings-changed handler. Only `Open` and `Close` change it.
        /// </summary>
        public static bool IsOpen { get; private set; }
        /// <summary>
        /// Working copy of the shared settings. Every tab widget reads and writes this copy, never
        /// `RadarSettings.Current`. It is replaced by `Open`, by "Revert", and by outside changes
        /// that arrive while `_dirty` is false.
        /// </summary>
        private static RadarData _edit;
        /// <summary>
        /// Set once any shared widget changes `_edit`. While true, it enables "Apply", shows the
        /// warning label, and keeps outside setting changes from overwriting the edits.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Index into `Tabs`. Index 3 (personal settings) is exempt from edit rights and from the
        /// Apply/Revert bar in `Draw`.
        /// </summary>
        private static int _tab;
        private static Vector2 _scroll;
        /// <summary>
        /// Filter text used by `Matches`. A non-empty value also disables group folding, so every
        /// match stays visible.
        /// </summary>
        private static string _search = "";

        /// <summary>
        /// Order must match the switch in `Draw`, which maps each index to its tab method.
        /// </summary>
        private static readonly string[] Tabs = { "Общее", "Мобы", "Ресурсы", "Мои настройки" };

        /// <summary>
        /// Gold is used for titles, headers, divider lines, the window frame and the drop-indicator
        /// texture `tGold`.
        /// </summary>
        private static readonly Color Gold = new Color(0.87f, 0.70f, 0.36f);
        private static readonly Color Text = new Color(0.93f, 0.88f, 0.78f);
        private static readonly Color Dim = new Color(0.62f, 0.57f, 0.49f);

        // ── стили ────────────────────────────────────────────────────────────
        private static bool _styles;
        /// <summary>
        /// All styles stay null until `EnsureStyles` builds them on the first `Draw`.
        /// </summary>
        private static GUIStyle sPanel, sTitle, sBiome, sSub, sHandle, sRowDrag, sDragLabel, sLabel, sDim, sHeader, sButton, sTab, sTabOn, sOn, sOff, sRow, sField, sWarn;
        private static Texture2D tGold, tSlot;
        // UV-координаты иконок считаются один раз для каждого спрайта
        private static readonly Dictionary<Sprite, Rect> UvCache = new Dictionary<Sprite, Rect>();
        /// <summary>
        /// Holds keys made of a list prefix plus a biome number, such as "r3" or "m3", so the mob
        /// and resource tabs fold their groups independently.
        /// </summary>
        private static readonly HashSet<string> Folded = new HashSet<string>();

        // ── расстановка: перетаскивание строк между группами ─────────────────
        private static bool _editLayout;
        /// <summary>
        /// The row being dragged. It is set by a left mouse-down on a row handle and cleared on
        /// mouse-up (in `TypeList` or `Draw`) or when layout mode is toggled.
        /// </summary>
        private static TrackType _drag;
        /// <summary>
        /// Records which list the drag started in, so only the `TypeList` call for that same list
        /// handles the drop.
        /// </summary>
        private static List<TrackType> _dragList;
        /// <summary>
        /// `R` is the rect of the element recorded last. `Cat` -1 means no category (a mob group or
        /// a biome header). A null `Before` means "append at the end of the group".
        /// </summary>
        private struct DropTarget { public Rect R; public int Biome; public int Cat; public TrackType Before; }
        /// <summary>
        /// Rebuilt on every non-Layout event, then scanned on mouse-up to find where the row was
        /// dropped.
        /// </summary>
        private static readonly List<DropTarget> Targets = new List<DropTarget>();
        /// <summary>
        /// Reused buffer of the filtered, sorted types for the list currently being drawn.
        /// </summary>
        private static readonly List<TrackType> Shown = new List<TrackType>();
        /// <summary>
        /// Order in which the resource subgroups are drawn under each biome header.
        /// </summary>
        private static readonly ResCategory[] AllCats = {
            ResCategory.Ore, ResCategory.Food, ResCategory.Pickable, ResCategory.Other
        };

        /// <summary>
        /// Runs once, on first use of the class, so the handler below is attached exactly once and
        /// is never detached.
        /// </summary>
        static RadarMenu()
        {
            // внешние изменения настроек, пока окно открыто и своих правок нет — подхватить
            RadarSettings.Changed += () => { if (IsOpen && !_dirty) _edit = RadarSettings.Current.Clone(); };
        }

        /// <summary>
        /// Cloning keeps edits away from the live settings until "Apply". Calling `Open` while
        /// already open discards unsaved edits, because `_edit` is re-cloned and `_dirty` is reset.
        /// </summary>
        public static void Open()
        {
            _edit = RadarSettings.Current.Clone();
            _dirty = false;
            IsOpen = true;
            ModHubBridge.SetInputBlock(true);
        }

        /// <summary>
        /// The guard makes repeated calls harmless, so each input block from `Open` is released
        /// only once. `_edit` and `_dirty` are left as they are, and the next `Open` overwrites
        /// them.
        /// </summary>
        public static void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            ModHubBridge.SetInputBlock(false);
        }

        public static void Toggle() { if (IsOpen) Close(); else Open(); }

        /// <summary>
        /// Each event draws the frame, title row and tab bar, then the selected tab inside a scroll
        /// view. The Apply/Revert bar follows for the shared tabs. A floating label for the dragged
        /// row is drawn last, outside the area.
        /// </summary>
        public static void Draw()
        {
            if (!IsOpen) return;
            EnsureStyles();
            TypeDatabase.EnsureBiomes();           // страховка: биомы могли ещё не определиться

            // The window is capped at 860×640 and keeps a 20-pixel margin on small screens. For
            // example, 1280×720 gives 860×640, while 800×600 gives 760×560.
            float w = Mathf.Min(860f, Screen.width - 40f), h = Mathf.Min(640f, Screen.height - 40f);
            var win = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            GUI.Box(win, GUIContent.none, sPanel);
            Frame(win, 2f);

            // The content area is inset 18 pixels left and right and 14 pixels top and bottom from
            // the frame.
            GUILayout.BeginArea(new Rect(win.x + 18f, win.y + 14f, w - 36f, h - 28f));

            GUILayout.BeginHorizontal();
            GUILayout.Label("MapRadar — миникарта", sTitle);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Закрыть", sButton, GUILayout.Width(90f))) Close();
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);

            GUILayout.BeginHorizontal();
            // Switching tabs resets the scroll position, so the new tab starts at its top.
            for (int i = 0; i < Tabs.Length; i++)
                if (GUILayout.Button(Tabs[i], i == _tab ? sTabOn : sTab, GUILayout.Height(30f)))
                { _tab = i; _scroll = Vector2.zero; }
            GUILayout.EndHorizontal();
            Line();

            bool edits = _tab != 3;                // «Мои настройки» правятся всегда и без «Применить»
            _scroll = GUILayout.BeginScrollView(_scroll);
            // Without edit rights, all shared-tab widgets are drawn greyed out and do not react.
            // The previous enabled state is restored right after the switch.
            bool wasEnabled = GUI.enabled; GUI.enabled = !edits || RadarSettings.CanEdit;
            switch (_tab)
            {
                case 0: DrawGeneral(); break;
                case 1: DrawMobs(); break;
                case 2: DrawResources(); break;
                case 3: DrawClient(); break;
            }
            GUI.enabled = wasEnabled;
            GUILayout.EndScrollView();

            if (edits)
            {
                Line();
                GUILayout.BeginHorizontal();
                // This one enabled state covers both buttons, so "Apply" and "Revert" only work
                // with edit rights and unsaved changes.
                GUI.enabled = RadarSettings.CanEdit && _dirty;
                if (GUILayout.Button("Применить", sButton, GUILayout.Height(32f), GUILayout.Width(280f)))
                {
                    // `Submit` receives the result of a separate `Clone` call rather than `_edit`
                    // itself.
                    ConfigSync.Submit(_edit.Clone());
                    // Once `_dirty` is cleared, a later `RadarSettings.Changed` event may replace
                    // `_edit` with the settings that were actually applied.
                    _dirty = false;
                }
                if (GUILayout.Button("Отменить изменения", sButton, GUILayout.Height(32f), GUILayout.Width(200f)))
                {
                    _edit = RadarSettings.Current.Clone();
                    _dirty = false;
                }
                GUI.enabled = wasEnabled;
                GUILayout.FlexibleSpace();
                if (_dirty) GUILayout.Label("есть несохранённые изменения", sWarn);
                GUILayout.EndHorizontal();
            }

            GUILayout.EndArea();

            // плавающая подпись перетаскиваемой строки (только в режиме расстановки)
            var ev = Event.current;
            // Drawn after `EndArea` so the label uses window coordinates and sits above the panel,
            // offset 14 pixels right of the cursor. A mouse-up that no list handled, such as a
            // release outside the window, ends the drag here.
            if (_drag != null)
            {
                if (ev.type == EventType.MouseUp) _drag = null;
                else GUI.Label(new Rect(ev.mousePosition.x + 14f, ev.mousePosition.y - 6f, 300f, 26f),
                               "≡  " + _drag.Display, sDragLabel);
            }
        }

        // ───────────────────────────── вкладки ────────────────────────────────

        private static void DrawGeneral()
        {
            // Each widget returns its possibly changed value, and the result is written straight
            // back into `_edit` on every event.
            Header("Радар");
            _edit.Enabled = Toggle("Радар включён", _edit.Enabled);
            _edit.ShowLevels = Toggle("Показывать уровень (звёзды) мобов", _edit.ShowLevels);
            _edit.RememberResources = Toggle("Запоминать найденные ресурсы навсегда", _edit.RememberResources);
            GUILayout.Label(
                "Ресурсы, которые ты хоть раз видел, остаются на карте всегда (у каждого игрока своя память). Выкопанные пропадают, когда снова окажешься рядом. Мобы видны только вблизи.", sDim);

            Header("Дальность и производительность");
            // Range values are rounded to whole metres after the slider, so 57.4 becomes 57.
            _edit.MobRange      = Mathf.Round(Slider("Дальность мобов", _edit.MobRange, 10f, 300f, "0 м"));
            // The label changes when remembering is on, because the range then limits discovery
            // rather than display.
            _edit.ResourceRange = Mathf.Round(Slider(_edit.RememberResources ? "Дальность обнаружения ресурсов" : "Дальность ресурсов",
                                                     _edit.ResourceRange, 10f, 300f, "0 м"));
            _edit.MaxPins       = Mathf.RoundToInt(Slider("Максимум меток мобов", _edit.MaxPins, 20f, 500f, "0"));
            // Rounded to one decimal. For example, 0.87 becomes 8.7, rounds to 9, and is stored as
            // 0.9.
            _edit.UpdateInterval = Mathf.Round(Slider("Обновление раз в", _edit.UpdateInterval, 0.1f, 3f, "0.0 с") * 10f) / 10f;

            GUILayout.Space(6f);
            GUILayout.Label("Метки ставятся только на ближайшие объекты в пределах дальности. Если начнёт подлагивать — уменьши максимум меток или увеличь интервал.", sDim);
        }

        private static void DrawMobs()
        {
            Header("Каких мобов показывать");
            GUILayout.BeginHorizontal();
            _edit.ShowHostile = ToggleBtn("Враждебные", _edit.ShowHostile);
            _edit.ShowPassive = ToggleBtn("Мирные", _edit.ShowPassive);
            _edit.ShowTamed   = ToggleBtn("Приручённые", _edit.ShowTamed);
            _edit.ShowBosses  = ToggleBtn("Боссы", _edit.ShowBosses);
            GUILayout.EndHorizontal();
            _edit.MinStars = Mathf.RoundToInt(Slider("Только от звёзд", _edit.MinStars, 0f, 5f, "0"));

            GUILayout.BeginHorizontal();
            GUILayout.Label("Цвет меток: ", sDim);
            // Draws a colour legend for levels 0 to 4, with 4 shown as "4+". `GUI.color` is saved
            // and restored so the tint affects only that one label.
            for (int i = 0; i <= 4; i++)
            {
                var c = GUI.color;
                GUI.color = RadarTracker.StarColor(i);
                GUILayout.Label(i == 4 ? "■ 4+" : "■ " + i + "*", sLabel, GUILayout.Width(55f));
                GUI.color = c;
            }
            GUILayout.EndHorizontal();

            TypeList(TypeDatabase.Mobs);
        }

        private static void DrawResources()
        {
            Header("Категории");
            GUILayout.BeginHorizontal();
            _edit.CatOre      = ToggleBtn("Руда", _edit.CatOre);
            _edit.CatPickable = ToggleBtn("Еда и собирательство", _edit.CatPickable);
            _edit.CatOther    = ToggleBtn("Остальное", _edit.CatOther);
            GUILayout.EndHorizontal();
            GUILayout.Label("Сверху — стоящие ресурсы по биомам. Камни, кости, потроха и прочий мусор — в группе «Остальное» в самом низу, по умолчанию скрыты. Любой ресурс можно включить/выключить поштучно.", sDim);

            TypeList(TypeDatabase.Resources);
        }

        /// <summary>
        /// Every widget here passes `markDirty = false` and assigns to a `ClientSettings` value
        /// directly, so changes apply at once. `Draw` keeps this tab enabled even without edit
        /// rights.
        /// </summary>
        private static void DrawClient()
        {
            Header("Вид меток");
            ClientSettings.ColorByLevel.Value   = Toggle("Красить мобов по звёздам", ClientSettings.ColorByLevel.Value, false);
            ClientSettings.NamesOnLargeMap.Value = Toggle("Подписи на большой карте", ClientSettings.NamesOnLargeMap.Value, false);
            // Icon scales are rounded to one decimal. For example, 1.234 becomes 12.34, rounds to
            // 12, and is stored as 1.2.
            ClientSettings.MobIconScale.Value      = Mathf.Round(Slider("Размер иконок мобов", ClientSettings.MobIconScale.Value, 0.4f, 2.5f, "0.0x", false) * 10f) / 10f;
            ClientSettings.ResourceIconScale.Value = Mathf.Round(Slider("Размер иконок ресурсов", ClientSettings.ResourceIconScale.Value, 0.4f, 2.5f, "0.0x", false) * 10f) / 10f;

            Header("Запомненные ресурсы");
            GUILayout.BeginHorizontal();
            GUILayout.Label($"В этом мире запомнено: {ResourceMemory.Count}", sLabel);
            GUILayout.FlexibleSpace();
            // Acts immediately and does not go through "Apply".
            if (GUILayout.Button("Забыть всё в этом мире", sButton, GUILayout.Width(220f)))
                ResourceMemory.ForgetAll();
            GUILayout.EndHorizontal();
            ClientSettings.MaxResourcePins.Value = Mathf.RoundToInt(Slider("Максимум меток ресурсов", ClientSettings.MaxResourcePins.Value, 100f, 5000f, "0", false));

            Header("Группировка меток");
            ClientSettings.ClusterRadius.Value = Mathf.Round(Slider("Радиус группы", ClientSettings.ClusterRadius.Value, 0f, 60f, "0 м", false));
            ClientSettings.ClusterMobs.Value   = Toggle("Группировать мобов тоже", ClientSettings.ClusterMobs.Value, false);
            GUILayout.Label("Одинаковые объекты рядом сливаются в одну метку, на большой карте подпись «Морошка x7». Чем больше группа — тем крупнее иконка. 0 м — без группировки.", sDim);

            Header("Диагностика");
            GUILayout.BeginHorizontal();
            // Only sets a flag for `RadarTracker` and does nothing else here.
            if (GUILayout.Button("Записать карту в лог при открытии", sButton, GUILayout.Width(300f)))
                RadarTracker.DumpOnMapOpen = true;
            if (GUILayout.Button("Удалить старые копии меток", sButton, GUILayout.Width(260f)))
                RadarTracker.CleanupLegacyPins();
            GUILayout.EndHorizontal();
        }

        // ───────────────────── список типов с группами ────────────────────────

        private static IEnumerable<int> BiomeSequence(bool resources)
        {
            for (int b = 0; b < 9; b++) yield return b;     // биомы по порядку enum'а
            yield return TypeDatabase.NoBiome;
            if (resources) yield return TypeDatabase.OtherGroup;
        }

        /// <summary>
        /// Draws the toolbar (search, layout mode, show/hide all), then one group per biome with
        /// rows sorted through `_edit`. In layout mode, it records a drop target for every header,
        /// subgroup and row. On mouse-up it moves the dragged row in front of whichever target lies
        /// under the cursor.
        /// </summary>
        private static void TypeList(List<TrackType> list)
        {
            // Reference equality with `TypeDatabase.Resources` decides whether category subgroups
            // and the "Other" group are drawn.
            bool resources = list == TypeDatabase.Resources;
            bool canEdit = RadarSettings.CanEdit;
            if (!canEdit) _editLayout = false;                // редактор недоступен — выйти из расстановки
            var ev = Event.current;
            // `AddTarget` records rects only outside Layout events, when `GetLastRect` is valid.
            // Clearing here on the same events means a mouse-up pass first rebuilds the targets,
            // then scans them at the end of this method.
            if (ev.type != EventType.Layout) Targets.Clear();

            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Поиск:", sLabel, GUILayout.Width(60f));
            bool wasEnabled = GUI.enabled;
            // Searching is not an edit, so the field stays usable without edit rights.
            GUI.enabled = true;                    // поиск не относится к «правам на редактирование»
            _search = GUILayout.TextField(_search ?? "", sField, GUILayout.Width(220f));
            GUI.enabled = wasEnabled;
            GUILayout.FlexibleSpace();
            if (canEdit)
            {
                if (GUILayout.Button(_editLayout ? "✔ Готово" : "✎ Расставить", _editLayout ? sOn : sButton,
                                     GUILayout.Width(130f)))
                {
                    _editLayout = !_editLayout;
                    _drag = null;
                }
                if (_editLayout && GUILayout.Button("Сбросить расстановку", sButton, GUILayout.Width(180f)))
                {
                    // Removes this list's Layout entries, so its types fall back to the default
                    // order and grouping.
                    foreach (var t in list) _edit.Layout.Remove(t.Prefab);
                    _dirty = true;
                }
            }
            if (!_editLayout)
            {
                // `int.MinValue` tells `SetAll` to ignore biome. Only types that match the current
                // search are changed.
                if (GUILayout.Button("Показать все", sButton, GUILayout.Width(120f))) SetAll(list, int.MinValue, true);
                if (GUILayout.Button("Скрыть все", sButton, GUILayout.Width(120f))) SetAll(list, int.MinValue, false);
            }
            GUILayout.EndHorizontal();
            if (_editLayout)
                GUILayout.Label("Тащи строку за ≡ на другую строку, подгруппу или заголовок биома. ▲▼ — сдвиг внутри группы. Потом «Применить» — расстановка сохранится.", sDim);
            GUILayout.Space(4f);

            // Returns before drawing groups. The toolbar above is still shown.
            if (list.Count == 0)
            {
                GUILayout.Label("Список появится, когда зайдёшь в мир.", sDim);
                return;
            }

            Shown.Clear();
            foreach (var t in list) if (Matches(t)) Shown.Add(t);
            // Sorting through `_edit` makes unapplied layout edits take effect at once.
            Shown.Sort((x, y) => TypeDatabase.Compare(x, y, _edit));

            foreach (int biome in BiomeSequence(resources))
            {
                var grp = Shown.Where(t => TypeDatabase.BiomeOf(t, _edit) == biome).ToList();
                // Empty groups are still drawn in layout mode so rows can be dropped onto their
                // headers.
                if (grp.Count == 0 && !_editLayout) continue;
                string key = (resources ? "r" : "m") + biome;
                // Folding is ignored while searching or dragging, so every match and every drop
                // target stays visible.
                bool folded = Folded.Contains(key) && string.IsNullOrEmpty(_search) && _drag == null;

                int shownCount = grp.Count(t => RadarTracker.IsVisible(t, _edit));
                GUILayout.Space(6f);
                GUILayout.BeginHorizontal();
                bool wasEnabled2 = GUI.enabled;
                GUI.enabled = true;                       // складывание групп тоже не редактирование
                if (GUILayout.Button((folded ? "►  " : "▼  ") + TypeDatabase.BiomeName(biome), sBiome,
                                     GUILayout.Height(28f)))
                { if (!Folded.Remove(key)) Folded.Add(key); }
                GUI.enabled = wasEnabled2;
                GUILayout.Label($"видно {shownCount} из {grp.Count}", sDim, GUILayout.Width(110f));
                if (!_editLayout)
                {
                    if (GUILayout.Button("Показать", sButton, GUILayout.Width(100f))) SetAll(list, biome, true);
                    if (GUILayout.Button("Скрыть", sButton, GUILayout.Width(100f))) SetAll(list, biome, false);
                }
                GUILayout.EndHorizontal();
                // Recorded after `EndHorizontal`, so the rect covers the whole header row. A
                // folded biome keeps this target.
                AddTarget(biome, -1, null);                 // заголовок биома — тоже цель перетаскивания

                if (folded) continue;

                if (resources)
                {
                    foreach (var cat in AllCats)
                    {
                        var catList = grp.Where(t => TypeDatabase.CategoryOf(t, _edit) == cat).ToList();
                        if (catList.Count == 0 && !_editLayout) continue;
                        // In layout mode, empty subgroups get a label that can serve as a drop
                        // target.
                        GUILayout.Label("   " + CatTitle(cat) + (catList.Count == 0 ? "  (пусто — можно перетащить сюда)" : ""), sSub);
                        AddTarget(biome, (int)cat, null);
                        foreach (var t in catList) Row(t, list, biome, (int)cat);
                    }
                }
                else foreach (var t in grp) Row(t, list, biome, -1);
            }

            // бросили на цель, пока тащили
            if (_drag != null && _dragList == list && ev.type == EventType.MouseUp)
            {
                foreach (var d in Targets)
                    if (d.R.Contains(ev.mousePosition))
                    {
                        if (d.Before != _drag)
                        {
                            // A header target has no category, so a resource keeps its current
                            // one. For example, an Ore resource dropped on biome header 2 is
                            // appended to the end of that biome's Ore subgroup. Mobs always use
                            // -1.
                            int cat = d.Cat >= 0 ? d.Cat : (resources ? (int)TypeDatabase.CategoryOf(_drag, _edit) : -1);
                            MoveTo(_drag, list, d.Biome, cat, d.Before);
                        }
                        break;
                    }
                _drag = null;
                ev.Use();
            }
        }

        // полоса над самой собой = «встать перед этой строкой»
        private static void AddTarget(int biome, int cat, TrackType before)
        {
            if (!_editLayout || Event.current.type == EventType.Layout) return;
            var r = GUILayoutUtility.GetLastRect();
            Targets.Add(new DropTarget { R = r, Biome = biome, Cat = cat, Before = before });
            if (_drag != null && Event.current.type == EventType.Repaint && r.Contains(Event.current.mousePosition))
                GUI.DrawTexture(new Rect(r.x, r.y - 1f, r.width, 3f), tGold);
        }

        // переставить одну строку на место перед before в группе (biome, cat), пересобрать Order всей группы подряд
        private static void MoveTo(TrackType t, List<TrackType> list, int biome, int cat, TrackType before)
        {
            // Leaving the moved type out keeps it from appearing twice, and makes
            // `IndexOf(before)` match its final position.
            var grp = list.Where(x => x != t && TypeDatabase.BiomeOf(x, _edit) == biome
                                      && (cat < 0 || (int)TypeDatabase.CategoryOf(x, _edit) == cat)).ToList();
            grp.Sort((x, y) => TypeDatabase.Compare(x, y, _edit));
            int at = before != null ? grp.IndexOf(before) : -1;
            if (at < 0) at = grp.Count;
            grp.Insert(at, t);
            for (int i = 0; i < grp.Count; i++)
                _edit.Layout[grp[i].Prefab] = new LayoutEntry { Biome = biome, Category = cat, Order = i + 1 };
            _dirty = true;
        }

        /// <summary>
        /// Swaps a row with its neighbour in its group, then renumbers the whole group. Example:
        /// [A, B, C] with B moved up (`dir` -1) gives i = 1 and j = 0, producing [B, A, C] with
        /// orders 1, 2, 3. Moving past either end does nothing and leaves `_dirty` unchanged.
        /// </summary>
        private static void MoveBy(TrackType t, List<TrackType> list, int biome, int cat, int dir)
        {
            var grp = list.Where(x => TypeDatabase.BiomeOf(x, _edit) == biome
                                      && (cat < 0 || (int)TypeDatabase.CategoryOf(x, _edit) == cat)).ToList();
            grp.Sort((x, y) => TypeDatabase.Compare(x, y, _edit));
            int i = grp.IndexOf(t), j = i + dir;
            if (i < 0 || j < 0 || j >= grp.Count) return;
            grp[i] = grp[j]; grp[j] = t;
            for (int k = 0; k < grp.Count; k++)
                _edit.Layout[grp[k].Prefab] = new LayoutEntry { Biome = biome, Category = cat, Order = k + 1 };
            _dirty = true;
        }

        private static void Row(TrackType t, List<TrackType> list, int biome, int cat)
        {
            bool v = RadarTracker.IsVisible(t, _edit);
            var ev = Event.current;
            // The dragged row is drawn with a brighter background.
            GUILayout.BeginHorizontal(t == _drag ? sRowDrag : sRow, GUILayout.Height(34f));

            if (_editLayout)
            {
                var handle = GUILayoutUtility.GetRect(24f, 28f, GUILayout.Width(24f), GUILayout.Height(28f));
                GUI.Label(handle, "≡", sHandle);
                // A left mouse-down on the handle starts the drag. `ev.Use()` stops other controls
                // from also taking the click.
                if (ev.type == EventType.MouseDown && ev.button == 0 && handle.Contains(ev.mousePosition))
                { _drag = t; _dragList = list; ev.Use(); }
            }

            var r = GUILayoutUtility.GetRect(28f, 28f, GUILayout.Width(28f), GUILayout.Height(28f));
            GUI.DrawTexture(r, tSlot);                // «гнездо» иконки, чтобы маленькие не сливались
            DrawSprite(new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f), t.Icon);
            GUILayout.Space(6f);
            GUILayout.Label(t.Boss ? t.Display + "  (босс)" : t.Display, sLabel, GUILayout.Width(260f));
            // Resources also show their current category, which layout edits in `_edit` can
            // change.
            string extra = t.Kind == TrackKind.Resource
                ? t.Prefab + " · " + CatName(TypeDatabase.CategoryOf(t, _edit))
                : t.Prefab;
            // Marks types whose visibility differs from their default.
            if (_edit.Overrides.ContainsKey(t.Prefab)) extra += " · вручную";
            GUILayout.Label(extra, sDim);
            GUILayout.FlexibleSpace();

            if (_editLayout)
            {
                if (GUILayout.Button("▲", sButton, GUILayout.Width(34f))) MoveBy(t, list, biome, cat, -1);
                if (GUILayout.Button("▼", sButton, GUILayout.Width(34f))) MoveBy(t, list, biome, cat, 1);
            }
            else
            if (GUILayout.Button(v ? "Видно" : "Скрыто", v ? sOn : sOff, GUILayout.Width(100f)))
                SetVisible(t, !v);

            GUILayout.EndHorizontal();
            AddTarget(biome, cat, t);                 // встать перед этой строкой
        }

        /// <summary>
        /// Only deviations from the default are stored. If a type is visible by default and `v` is
        /// false, `Overrides[prefab]` becomes false; setting it visible again removes the entry.
        /// </summary>
        private static void SetVisible(TrackType t, bool v)
        {
            if (v == RadarTracker.DefaultVisible(t, _edit)) _edit.Overrides.Remove(t.Prefab);
            else _edit.Overrides[t.Prefab] = v;
            _dirty = true;
        }

        /// <summary>
        /// Routes each change through `SetVisible`, so types set back to their default lose their
        /// overrides. `biome` equal to `int.MinValue` means every biome.
        /// </summary>
        private static void SetAll(List<TrackType> list, int biome, bool v)
        {
            foreach (var t in list)
                if (Matches(t) && (biome == int.MinValue || TypeDatabase.BiomeOf(t, _edit) == biome))
                    SetVisible(t, v);
        }

        /// <summary>
        /// Case-insensitive substring match on either the display name or the prefab name. Empty
        /// search text matches everything.
        /// </summary>
        private static bool Matches(TrackType t)
        {
            if (string.IsNullOrEmpty(_search)) return true;
            return t.Display.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0
                || t.Prefab.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Subgroup heading for a category. Any value not listed falls back to the generic heading.
        /// </summary>
        private static string CatTitle(ResCategory c)
        {
            switch (c)
            {
                case ResCategory.Ore:      return "Руда и металлы";
                case ResCategory.Food:     return "Еда";
                case ResCategory.Pickable: return "Собирательство";
                case ResCategory.Rock:     return "Камни";
                default:                   return "Прочее";
            }
        }

        /// <summary>
        /// Lower-case category name shown inline in a row. It uses the same fallback as `CatTitle`.
        /// </summary>
        private static string CatName(ResCategory c)
        {
            switch (c)
            {
                case ResCategory.Ore:      return "руда";
                case ResCategory.Food:     return "еда";
                case ResCategory.Pickable: return "собирательство";
                case ResCategory.Rock:     return "камень";
                default:                   return "прочее";
            }
        }

        // ───────────────────────────── виджеты ────────────────────────────────

        private static bool Toggle(string label, bool v, bool markDirty = true)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, sLabel, GUILayout.Width(360f));
            bool res = v;
            if (GUILayout.Button(v ? "Вкл" : "Выкл", v ? sOn : sOff, GUILayout.Width(90f))) res = !v;
            GUILayout.EndHorizontal();
            // личные настройки (markDirty = false) пишутся сразу и не требуют «Применить»
            if (markDirty && res != v) _dirty = true;
            return res;
        }

        /// <summary>
        /// Always sets `_dirty` on a click, so it is used only for shared settings.
        /// </summary>
        private static bool ToggleBtn(string label, bool v)
        {
            if (GUILayout.Button((v ? "✔ " : "✖ ") + label, v ? sOn : sOff, GUILayout.Height(28f)))
            { _dirty = true; return !v; }
            return v;
        }

        /// <summary>
        /// The label shows the incoming value formatted with `fmt`. A change counts as dirty only
        /// when it exceeds 0.0001. The raw slider value is returned, and callers round it.
        /// </summary>
        private static float Slider(string label, float v, float min, float max, string fmt, bool markDirty = true)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label + ": " + v.ToString(fmt), sLabel, GUILayout.Width(260f));
            float r = GUILayout.HorizontalSlider(v, min, max, GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
            if (markDirty && Mathf.Abs(r - v) > 0.0001f) _dirty = true;
            return r;
        }

        private static void Header(string text)
        {
            GUILayout.Space(8f);
            GUILayout.Label(text, sHeader);
        }

        /// <summary>
        /// Full-width 1-pixel gold rule with 4 pixels of space above and below.
        /// </summary>
        private static void Line()
        {
            GUILayout.Space(4f);
            var r = GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true), GUILayout.Height(1f));
            GUI.DrawTexture(r, tGold);
            GUILayout.Space(4f);
        }

        /// <summary>
        /// Four gold strips of thickness `t`, drawn inside the edges of `r`.
        /// </summary>
        private static void Frame(Rect r, float t)
        {
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, t), tGold);
            GUI.DrawTexture(new Rect(r.x, r.yMax - t, r.width, t), tGold);
            GUI.DrawTexture(new Rect(r.x, r.y, t, r.height), tGold);
            GUI.DrawTexture(new Rect(r.xMax - t, r.y, t, r.height), tGold);
        }

        // ───────────────────────────── графика ────────────────────────────────

        private static void DrawSprite(Rect r, Sprite s)
        {
            if (s == null || s.texture == null) return;
            if (!UvCache.TryGetValue(s, out var uv))
            {
                Rect rr;
                // Falls back to `rect` when `textureRect` throws.
                try { rr = s.textureRect; } catch { rr = s.rect; }
                var tex = s.texture;
                uv = new Rect(rr.x / tex.width, rr.y / tex.height, rr.width / tex.width, rr.height / tex.height);
                UvCache[s] = uv;
            }
            GUI.DrawTextureWithTexCoords(r, s.texture, uv);
        }

        private static Texture2D Tex(Color c)
        {
            // A 1×1 texture stretched as a solid fill. `HideAndDontSave` keeps it out of scene
            // saving and scene unloading, and `Apply` uploads the pixel.
            var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Builds a button style from the skin's button. Hover uses the `hover` colour, and pressed
        /// uses that colour times 1.2; for example, hover (0.34, 0.26, 0.16) becomes about (0.41,
        /// 0.31, 0.19) when pressed.
        /// </summary>
        private static GUIStyle Btn(Color bg, Color hover, Color text)
        {
            var s = new GUIStyle(GUI.skin.button) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
            s.normal.background = Tex(bg);
            s.normal.textColor = text;
            s.hover.background = Tex(hover);
            s.hover.textColor = Color.white;
            s.active.background = Tex(hover * 1.2f);
            s.active.textColor = Color.white;
            return s;
        }

        /// <summary>
        /// Runs once, because the flag is set before any style is built. It is called from `Draw`,
        /// inside OnGUI, where `GUI.skin` is available.
        /// </summary>
        private static void EnsureStyles()
        {
            if (_styles) return;
            _styles = true;

            tGold = Tex(Gold);
            tSlot = Tex(new Color(0.16f, 0.13f, 0.10f, 1f));

            sPanel = new GUIStyle(GUI.skin.box);
            sPanel.normal.background = Tex(new Color(0.09f, 0.075f, 0.06f, 0.97f));

            sTitle = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold };
            sTitle.normal.textColor = Gold;

            sHeader = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold };
            sHeader.normal.textColor = Gold;

            sBiome = new GUIStyle(GUI.skin.button)
            {
                fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(10, 10, 4, 4)
            };
            sBiome.normal.background = Tex(new Color(0.20f, 0.15f, 0.09f));
            sBiome.hover.background = Tex(new Color(0.28f, 0.21f, 0.12f));
            sBiome.normal.textColor = Gold;
            sBiome.hover.textColor = Color.white;

            sSub = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, margin = new RectOffset(0, 0, 6, 2) };
            sSub.normal.textColor = new Color(0.78f, 0.62f, 0.32f);

            sLabel = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleLeft };
            sLabel.normal.textColor = Text;

            // Copies `sLabel`, so it keeps the left alignment and adds word wrap for long help
            // text.
            sDim = new GUIStyle(sLabel) { fontSize = 12, wordWrap = true };
            sDim.normal.textColor = Dim;

            sWarn = new GUIStyle(sLabel) { fontSize = 13 };
            sWarn.normal.textColor = new Color(1f, 0.6f, 0.35f);

            sButton = Btn(new Color(0.22f, 0.17f, 0.12f), new Color(0.34f, 0.26f, 0.16f), Gold);
            sTab    = Btn(new Color(0.15f, 0.12f, 0.09f), new Color(0.28f, 0.21f, 0.13f), Dim);
            sTabOn  = Btn(new Color(0.42f, 0.31f, 0.15f), new Color(0.48f, 0.36f, 0.18f), Color.white);
            sOn     = Btn(new Color(0.20f, 0.30f, 0.14f), new Color(0.26f, 0.38f, 0.18f), new Color(0.85f, 1f, 0.7f));
            sOff    = Btn(new Color(0.18f, 0.14f, 0.12f), new Color(0.28f, 0.20f, 0.16f), Dim);

            sRow = new GUIStyle(GUI.skin.box) { padding = new RectOffset(6, 6, 3, 3), margin = new RectOffset(0, 0, 1, 1) };
            sRow.normal.background = Tex(new Color(0.13f, 0.11f, 0.085f, 1f));

            sHandle = new GUIStyle(GUI.skin.label) { fontSize = 20, alignment = TextAnchor.MiddleCenter };
            sHandle.normal.textColor = Gold;
            // Shares `sRow`'s padding and margin, so a row does not shift when it becomes the
            // dragged row; only the background changes.
            sRowDrag = new GUIStyle(sRow);
            sRowDrag.normal.background = Tex(new Color(0.30f, 0.22f, 0.10f, 1f));
            sDragLabel = new GUIStyle(GUI.skin.box) { fontSize = 14, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(8, 8, 3, 3) };
            sDragLabel.normal.background = Tex(new Color(0.42f, 0.31f, 0.15f, 0.95f));
            sDragLabel.normal.textColor = Color.white;

            sField = new GUIStyle(GUI.skin.textField) { fontSize = 14 };
            sField.normal.background = Tex(new Color(0.05f, 0.04f, 0.03f));
            // Uses the same background when focused, so the field does not change look on focus.
            sField.focused.background = sField.normal.background;
            sField.normal.textColor = Text;
            sField.focused.textColor = Color.white;
        }
    }
}
