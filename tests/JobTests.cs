using System.IO;
using System.Linq;
using HarmonyLib;
using ModHub;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MapRadar.Tests;

/// <summary>One test per job of ../shared/jobs.md, through the plugin as the loader and the game join it.</summary>
public class JobTests : WorldTest
{
    /// <summary>
    /// Editing the .cfg between Quit and Start shows MobRange is read from disk at startup; the
    /// Replace only takes effect because the line "MobRange = 60" was asserted just above.
    /// </summary>
    [Fact]
    public void Load_BindsBothSectionsPatchesTheGameAndRegistersInModHub()
    {
        Assert.Contains("[1. Клиент]", ConfigText);
        Assert.Contains("MobRange = 60", ConfigText);
        Assert.Contains("MapRadar добавлен в ModHub", Log.ToString());
        Assert.DoesNotContain("Не найден", Log.ToString());
        Assert.Contains(ModHubAPI.Entries, e => e.Name == "Radar" && e.Owner == "Brat.MapRadar");
        Assert.Contains("Brat.MapRadar", Harmony.GetPatchInfo(AccessTools.Method(typeof(Minimap), "UpdatePins")).Owners);

        Engine.Quit();
        File.WriteAllText(Path.Combine(Config, "Brat.MapRadar.cfg"), ConfigText.Replace("MobRange = 60", "MobRange = 90"));
        Start();
        Assert.Equal(90f, RadarSettings.Current.MobRange);
    }

    [Fact]
    public void TypeCatalogue_HoldsCreaturesAndResourcesWithNamesKindsCategoriesBiomesAndIcons()
    {
        Frames(1);
        var types = TypeDatabase.Types;
        Assert.False(types.ContainsKey("Player"));
        Assert.Equal(("Серый карлик", TrackKind.Mob, 3), (types["Greydwarf"].Display, types["Greydwarf"].Kind, types["Greydwarf"].Biome));
        Assert.True(types["Eikthyr"].Boss);
        Assert.Equal("Луга, Чёрный лес", types["Deer"].BiomeNames);
        Assert.Equal((ResCategory.Food, 0), (types["RaspberryBush"].Category, types["RaspberryBush"].Biome));
        Assert.Equal(("Медная жила", ResCategory.Ore), (types["MineRock_Copper"].Display, types["MineRock_Copper"].Category));
        Assert.Equal((ResCategory.Other, 100), (types["Pickable_Stone"].Category, types["Pickable_Stone"].Biome));
        Assert.Equal("TrophyGreydwarf", TypeDatabase.GetIcon(types["Greydwarf"]).name);
    }

    [Fact]
    public void MobPins_MarkCreaturesInRangeWithTheirLevel()
    {
        // Level 3 is expected as two stars, and the deer 70 units out is expected to lie past the
        // default range of 60 checked in the first test.
        Spawn(ExampleWorld.Greydwarf, 10, 0, level: 3);
        Spawn(ExampleWorld.Deer, 70, 0);
        Frames();
        Assert.Equal(new[] { "Серый карлик [2*]" }, PinNames);
    }

    [Fact]
    public void ResourcePins_MarkResourcesByCategoryAndHidePickedOnes()
    {
        var bush = Spawn(ExampleWorld.RaspberryBush, 5, 5);
        Spawn(ExampleWorld.Stone, -5, 5);
        Spawn(ExampleWorld.RaspberryBush, 100, 0);
        Frames();
        // Only the near bush gets a pin: the stone beside it and the bush 100 units out get none,
        // and picking the near one removes its pin.
        Assert.Equal(new[] { "Малина" }, PinNames);
        bush.GetComponent<Pickable>().Pick();
        Frames();
        Assert.Empty(PinNames);
    }

    [Fact]
    public void ResourceMemory_KeepsFoundResourcesAcrossSessionsUntilForgotten()
    {
        // The x of 5.254 checks that the memory file keeps three decimals, as the saved line below
        // shows.
        Spawn(ExampleWorld.RaspberryBush, 5.254f, 5);
        Frames();
        // Far from the player the bush can no longer be seen, so the pin left comes from memory;
        // switching the world name then hides it.
        Player.transform.position = new Vector3(2000, 0, 2000);
        Frames();
        Assert.Equal(new[] { "Малина" }, PinNames);
        ZNet.instance.m_worldName = "Other";
        Frames();
        Assert.Empty(PinNames);
        // Set back before Quit so that saving and the reload below use the same world.
        ZNet.instance.m_worldName = "Midgard";

        Engine.Quit();
        Assert.Equal("RaspberryBush|5.254|0|5\n", File.ReadAllText(MemoryFile));
        Start();
        // The game places the same bush again, on the very spot that was saved.
        Spawn(ExampleWorld.RaspberryBush, 5.254f, 5);
        Frames();
        Assert.Equal(new[] { "Малина" }, PinNames);
        Player.transform.position = new Vector3(2000, 0, 2000);

        OpenTab("Мои настройки");
        Engine.Click("Забыть всё в этом мире");
        Frames();
        Assert.Empty(PinNames);
        Assert.Equal("", File.ReadAllText(MemoryFile));
    }

    [Fact]
    public void Grouping_JoinsSameTypeAndLevelNearby()
    {
        // Three bushes and two greydwarfs each lie within a few units of one another, so each set
        // is expected as one counted pin.
        Spawn(ExampleWorld.RaspberryBush, 1, 1);
        Spawn(ExampleWorld.RaspberryBush, 3, 2);
        Spawn(ExampleWorld.RaspberryBush, 4, 4);
        Spawn(ExampleWorld.Greydwarf, 30, 30);
        Spawn(ExampleWorld.Greydwarf, 32, 31);
        Frames();
        Assert.Equal(new[] { "Малина x3", "Серый карлик x2" }, PinNames);

        // Turning mob clustering off splits only the greydwarfs; radius 0 and a limit of one
        // resource pin then leave a single raspberry.
        ClientSettings.ClusterMobs.Value = false;
        Frames();
        Assert.Equal(new[] { "Малина x3", "Серый карлик", "Серый карлик" }, PinNames);
        ClientSettings.MaxResourcePins.Value = 1;
        ClientSettings.ClusterRadius.Value = 0;
        Frames();
        Assert.Equal(new[] { "Малина", "Серый карлик", "Серый карлик" }, PinNames);
    }

    [Fact]
    public void PinLook_DrawsOurIconOverTheHiddenOneWithStarBadgeAndSize()
    {
        Spawn(ExampleWorld.Greydwarf, 10, 0, level: 3);
        Frames();
        var pin = Minimap.instance.Pins.Single();
        // The plugin's icon and star badge are children of the pin's icon element, and the game's
        // own icon image is switched off.
        var icon = pin.m_iconElement.transform.Find("MapRadarIcon").GetComponent<Image>();
        var badge = pin.m_iconElement.transform.Find("MapRadarStars").GetComponent<Image>();
        Assert.Equal("TrophyGreydwarf", icon.sprite.name);
        Assert.NotSame(icon.sprite, pin.m_icon);
        Assert.False(pin.m_iconElement.enabled);
        Assert.True(badge.enabled);
        Assert.Equal(RadarTracker.StarColor(2), badge.color);

        ClientSettings.MobIconScale.Value = 1.5f;
        Engine.Frame();
        Assert.Equal(1.5f, pin.m_uiElement.localScale.x);
    }

    [Fact]
    public void SettingsWindow_EditsACopyAndAppliesOrRevertsIt()
    {
        Spawn(ExampleWorld.Greydwarf, 10, 0);
        Frames();
        ModHubAPI.Press("Radar");
        // The frame after the hub press draws the window, so its controls can be found; Apply is
        // disabled while nothing has changed.
        Engine.Frame();
        Assert.Contains("[button] Применить (недоступно)", Engine.ScreenText());

        // Engine.Next picks the first button drawn after the label, the toggle on that row; the
        // change stays pending and RadarSettings.Current stays enabled until Apply.
        Engine.Click(Engine.Next(Engine.Find("Радар включён"), "button"));
        Assert.NotNull(Engine.Find("есть несохранённые изменения"));
        Assert.True(RadarSettings.Current.Enabled);
        Engine.Click("Отменить изменения");
        Assert.Null(Engine.Find("есть несохранённые изменения"));

        var slider = Engine.Next(Engine.Find("Дальность мобов"), "slider").Rect;
        // Press only queues; the frame of the next Click handles it first. At the slider's left
        // edge the stub gives min + (x - r.x) / width * (max - min) = min, so MobRange becomes 10.
        Engine.Press(new Vector2(slider.x, slider.center.y));
        Engine.Click(Engine.Next(Engine.Find("Радар включён"), "button"));
        Engine.Click("Применить");
        Assert.Contains("MobRange = 10", ConfigText);
        Assert.Contains("Enabled = False", ConfigText);
        Frames();
        Assert.Empty(PinNames);

        ModHubAPI.Press("Radar");
        Assert.False(RadarMenu.IsOpen);
    }

    [Fact]
    public void TypeLists_GroupByBiomeSearchAndSwitchRows()
    {
        OpenTab("Мобы");
        Assert.NotNull(Engine.Find("▼  Чёрный лес", "button"));
        // Clicking a row's button hides that type and marks it as set by hand.
        Engine.Click(Engine.Next(Engine.Find("Серый карлик"), "button"));
        Assert.Contains("Greydwarf · вручную", Engine.ScreenText());
        Assert.Equal("Скрыто", Engine.Next(Engine.Find("Серый карлик"), "button").Text);

        var field = Engine.Next(Engine.Find("Поиск:"), "field").Rect;
        // The press focuses the field and the typed letters follow in the same frame, press first;
        // three backspaces clear the search again.
        Engine.Press(field.center);
        Engine.TypeText("оле");
        Engine.Frame();
        Assert.Null(Engine.Find("Серый карлик"));
        Assert.NotNull(Engine.Find("Олень"));
        Engine.TypeText("\b\b\b");
        Engine.Frame();

        Engine.Click("Скрыть все");
        Assert.Equal("видно 0 из 1", Engine.Find("видно").Text);
        // Clicking a biome header collapses its rows and turns its arrow from ▼ to ►.
        Engine.Click("▼  Луга");
        Assert.Null(Engine.Find("Олень"));
        Assert.NotNull(Engine.Find("►  Луга", "button"));

        Engine.Click("Ресурсы");
        // The ✔ Руда category button hides every ore type, the copper vein included.
        Engine.Click("✔ Руда");
        Assert.Contains("Скрыто", Engine.Next(Engine.Find("Медная жила"), "button").Text);
    }

    [Fact]
    public void ArrangeMode_DragsARowOntoABiomeHeaderAndSavesTheLayout()
    {
        OpenTab("Мобы");
        Engine.Click("✎ Расставить");
        // The drop target is the first label after the Black Forest header button, which puts
        // Eikthyr after the greydwarf in the saved Layout.
        DragRow("Эйктюр", Engine.Next(Engine.Find("Чёрный лес", "button"), "label"));
        Engine.Click("Применить");
        Assert.Contains("Layout = Greydwarf:3:-1:1;Eikthyr:3:-1:2", ConfigText);

        Engine.Click("Сбросить расстановку");
        Engine.Click("Применить");
        // \r is removed so the empty-Layout check holds with either line ending.
        Assert.Contains("Layout = \n", ConfigText.Replace("\r", ""));
    }

    [Fact]
    public void PersonalTab_TakesEffectAtOnceWithoutApply()
    {
        Spawn(ExampleWorld.Greydwarf, 10, 0);
        Frames();
        OpenTab("Мои настройки");
        // A personal setting is written at once, with no pending-changes notice, and the next
        // frames redraw the pin with no name.
        Engine.Click(Engine.Next(Engine.Find("Подписи на большой карте"), "button"));
        Assert.Contains("NamesOnLargeMap = False", ConfigText);
        Assert.Null(Engine.Find("есть несохранённые изменения"));
        Frames();
        Assert.Equal(new[] { "" }, PinNames);
    }

    [Fact]
    public void InputBlock_HoldsWhileTheWindowIsOpenAndIsReleasedOnClose()
    {
        var controller = Object.FindObjectsOfType<PlayerController>().Single();
        ModHubAPI.Press("Radar");
        Engine.Frame();
        // While the window is open, mouse look is expected to stay zero, input to be refused and
        // the cursor to be free and shown; closing gives all of it back.
        Player.SetMouseLook(new Vector2(5, 0));
        Assert.Equal((false, true, CursorLockMode.None, true), (controller.TakeInput(), Menu.IsVisible(), Cursor.lockState, Cursor.visible));
        Assert.Equal(Vector2.zero, Player.m_look);
        Assert.Contains("Brat.MapRadar", ModHubAPI.BlockedOwners);

        Engine.Click("Закрыть");
        Engine.Frame();
        Player.SetMouseLook(new Vector2(5, 0));
        Assert.Equal((true, false, CursorLockMode.Locked, false), (controller.TakeInput(), Menu.IsVisible(), Cursor.lockState, Cursor.visible));
        Assert.Equal(new Vector2(5, 0), Player.m_look);
        Assert.Empty(ModHubAPI.BlockedOwners);
    }

    [Fact]
    public void OutsideChange_ReloadsSettingsRedrawsPinsAndShowsInTheWindow()
    {
        Spawn(ExampleWorld.Greydwarf, 40, 0);
        Frames();
        ModHubAPI.Press("Radar");
        // Bind on an existing section and key is expected to return the plugin's own entry, so
        // this set is a change made outside the window.
        MapRadarPlugin.Instance.Config.Bind("2. Радар", "MobRange", 60f, "").Value = 25f;
        Engine.Frame();
        Assert.NotNull(Engine.Find("Дальность мобов: 25 м"));
        Frames();
        Assert.Empty(PinNames);
    }

    [Fact]
    public void MapDiagnostics_DumpsTheOpenMapToTheLogAfterTwoSeconds()
    {
        Minimap.instance.AddPin(new Vector3(1, 0, 1), Minimap.PinType.Icon0, "Дом", true, false);
        OpenTab("Мои настройки");
        Engine.Click("Записать карту в лог");
        Minimap.instance.m_largeMapOpen = true;
        // Frames last 0.1 s by default: 15 of them make 1.5 s with no dump yet, and 6 more make
        // 2.1 s, past two seconds.
        Frames(15);
        Assert.DoesNotContain("ДИАГНОСТИКА", Log.ToString());
        Frames(6);
        Assert.Contains("MapRadar ДИАГНОСТИКА КАРТЫ", Log.ToString());
        Assert.Contains("name='Дом'", Log.ToString());
        Assert.Contains("[Center] MapRadar: карта записана в лог", Log.ToString());
    }

    [Fact]
    public void OldPinCleanup_RemovesSavedRadarLabelsOnly()
    {
        // Only the pin labelled like a radar pin, with name, count and stars, is expected to go;
        // "Дом" stays.
        Minimap.instance.AddPin(new Vector3(1, 0, 1), Minimap.PinType.Icon3, "Серый карлик x3 [2*]", true, false);
        Minimap.instance.AddPin(new Vector3(2, 0, 2), Minimap.PinType.Icon3, "Дом", true, false);
        OpenTab("Мои настройки");
        Engine.Click("Удалить старые копии меток");
        Assert.Equal(new[] { "Дом" }, PinNames);
    }

    [Fact]
    public void Leaving_SavesOnDisconnectAndRemovesPatchesWithThePlugin()
    {
        Spawn(ExampleWorld.RaspberryBush, 5, 5);
        Frames();
        // Destroy acts at once in the stub, so the save on leaving can be checked without running
        // a frame.
        Object.Destroy(ZNet.instance);
        Assert.Equal("RaspberryBush|5|0|5\n", File.ReadAllText(MemoryFile));
        Assert.Equal(0, ResourceMemory.Count);

        Object.Destroy(MapRadarPlugin.Instance.gameObject);
        // With no patches left GetPatchInfo may give null, hence the fallback to an empty list.
        Assert.DoesNotContain("Brat.MapRadar", Harmony.GetPatchInfo(AccessTools.Method(typeof(Minimap), "UpdatePins"))?.Owners ?? []);
    }
}
