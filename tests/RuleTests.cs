/*
 * Tests the radar's rules inside a fresh world that WorldTest sets up. The rules covered are
 * parsing and cloning settings, the mob and resource filters, pin grouping, resource memory, and
 * the settings window. Most tests spawn prefabs at x,z, submit settings through ConfigSync, and
 * run frames so the plugin's jobs act. They then compare the sorted minimap pin names. Settings
 * must be submitted before the frames run, or the jobs still use the old ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace MapRadar.Tests;

/// <summary>The rules that the jobs rest on.</summary>
public class RuleTests : WorldTest
{
    [Fact]
    public void ParseLayoutAndOverrides_DropBadParts()
    {
        // Only name plus three integers survives: "Short:1:2" has too few parts, "Name:x:1:1" has
        // a non-number, and "A:B:1:2:3" has too many. " Deer " is trimmed and keeps its negative
        // category.
        var layout = RadarData.ParseLayout("Raspberry:1:2:5;Short:1:2;Name:x:1:1;A:B:1:2:3; Deer :0:-1:2");
        // Keys are compared in order, so accepted entries keep their input order.
        Assert.Equal(new[] { "Raspberry", "Deer" }, layout.Keys);
        Assert.Equal((1, 2, 5), (layout["Raspberry"].Biome, layout["Raspberry"].Category, layout["Raspberry"].Order));

        // The name ends at the last colon, so "Some:Name:1" keeps "Some:Name". Entries with no
        // colon or an empty name are dropped, and a value like "yes" reads as false.
        var overrides = RadarData.ParseOverrides("FirTree:0;BeechTree:1;NoColon;:1;Odd:yes;Some:Name:1");
        Assert.Equal(new Dictionary<string, bool> { ["FirTree"] = false, ["BeechTree"] = true, ["Odd"] = false, ["Some:Name"] = true },
            overrides);
    }

    [Fact]
    public void WriteRead_RoundTripsAndReadsAnOlderVersion()
    {
        var d = new RadarData { MobRange = 33f, MinStars = 2, RememberResources = false, CatRock = true };
        d.Layout["Deer"] = new LayoutEntry { Biome = 3, Category = -1, Order = 2 };
        d.Overrides.Remove("Pickable_Stone");
        var copy = d.Clone();
        Assert.Equal((33f, 2, false, true), (copy.MobRange, copy.MinStars, copy.RememberResources, copy.CatRock));
        Assert.Equal((d.LayoutToString(), d.OverridesToString()), (copy.LayoutToString(), copy.OverridesToString()));
        // Layout entries are separate objects in the clone, so editing one side leaves the other
        // alone.
        Assert.NotSame(d.Layout["Deer"], copy.Layout["Deer"]);

        // This is a hand-built package of version 1. Read must get through it, keep the values
        // shown below, leave the layout empty, and log the unknown version. The trailing count 1,
        // "Deer", false comes back as "Deer:0".
        var p = new ZPackage();
        p.Write(1); p.Write(true); p.Write(50f); p.Write(70f); p.Write(100); p.Write(1f);
        for (int i = 0; i < 4; i++) p.Write(true);
        p.Write(1); p.Write(true);
        for (int i = 0; i < 4; i++) p.Write(false);
        p.Write(1); p.Write("Deer"); p.Write(false);
        // Rewinds the package so Read starts at the version number.
        p.SetPos(0);
        var old = RadarData.Read(p);
        Assert.Equal((50f, 1, true), (old.MobRange, old.MinStars, old.RememberResources));
        Assert.Empty(old.Layout);
        Assert.Equal("Deer:0", old.OverridesToString());
        // Log catches this because WorldTest redirects Console to it.
        Assert.Contains("Неизвестная версия настроек 1", Log.ToString());
    }

    [Fact]
    public void MobFilters_BossTamedSummonedPassiveMinStarsAndMaxPins()
    {
        // Each mob then gets its own pin, so duplicate names are counted one by one.
        ClientSettings.ClusterMobs.Value = false;
        Spawn(ExampleWorld.Eikthyr, 8, 0);
        Spawn(ExampleWorld.Greydwarf, 0, 15).GetComponent<Character>().m_tamed = true;
        Spawn(ExampleWorld.Greydwarf, -20, 0).GetComponent<Character>().m_faction = Character.Faction.PlayerSpawned;
        Spawn(ExampleWorld.Deer, 0, -25);
        Spawn(ExampleWorld.Greydwarf, 30, 0, level: 2);
        Spawn(ExampleWorld.Greydwarf, 35, 0, level: 3);
        // Starts from default RadarData, not the current settings, so each case differs from
        // defaults in one setting only.
        string[] With(Action<RadarData> change)
        {
            var d = new RadarData();
            change(d);
            ConfigSync.Submit(d);
            Frames();
            return PinNames;
        }

        // Stars are level minus one: level 2 shows "[1*]", level 3 shows "[2*]", and level 1 has
        // no suffix.
        string[] all = { "Олень", "Серый карлик", "Серый карлик", "Серый карлик [1*]", "Серый карлик [2*]", "Эйктюр" };
        Assert.Equal(all, With(d => { }));
        Assert.Equal(all.Where(n => n != "Эйктюр"), With(d => d.ShowBosses = false));
        // Hiding tamed mobs also removes the PlayerSpawned greydwarf at -20,0.
        Assert.Equal(new[] { "Олень", "Серый карлик [1*]", "Серый карлик [2*]", "Эйктюр" }, With(d => d.ShowTamed = false));
        Assert.Equal(all.Where(n => n != "Олень"), With(d => d.ShowPassive = false));
        // Only the two levelled greydwarfs go; tamed, summoned, boss and deer stay.
        Assert.Equal(new[] { "Олень", "Серый карлик", "Серый карлик", "Эйктюр" }, With(d => d.ShowHostile = false));
        // MinStars 2 removes only the level-2 hostile, while the level-1 tamed, summoned, passive
        // and boss pins remain.
        Assert.Equal(new[] { "Серый карлик", "Серый карлик", "Серый карлик [2*]", "Эйктюр" }, With(d => d.MinStars = 2));
        // The one pin kept, Eikthyr at 8 m, is also the mob nearest the origin; the others lie 15
        // to 35 m out.
        Assert.Equal(new[] { "Эйктюр" }, With(d => d.MaxPins = 1));
    }

    [Fact]
    public void Grouping_KeepsLevelsApartAndGivesNegativeCoordinatesTheirOwnCells()
    {
        // The two level-1 greydwarfs merge into "x2", while the level-2 one at 4,4 stays apart.
        Spawn(ExampleWorld.Greydwarf, 2, 2);
        Spawn(ExampleWorld.Greydwarf, 3, 3);
        Spawn(ExampleWorld.Greydwarf, 4, 4, level: 2);
        // The bushes at x −5 and 5 stay separate pins, so negative coordinates don't share the
        // cell at zero.
        Spawn(ExampleWorld.RaspberryBush, -5, 3);
        Spawn(ExampleWorld.RaspberryBush, 5, 3);
        Frames();
        Assert.Equal(new[] { "Малина", "Малина", "Серый карлик [1*]", "Серый карлик x2" }, PinNames);
    }

    [Fact]
    public void PerTypeOverride_WinsOverItsCategory()
    {
        Spawn(ExampleWorld.Stone, 5, 5);
        Spawn(ExampleWorld.RaspberryBush, -5, -5);
        Spawn(ExampleWorld.CopperDeposit, 20, 20);
        Apply(d =>
        {
            // The type override shows the stone and hides the raspberry whatever their categories
            // say.
            d.Overrides["Pickable_Stone"] = true;
            d.Overrides["RaspberryBush"] = false;
            // Moving copper into Other hides it, so that category is off in the current settings.
            d.Layout["MineRock_Copper"] = new LayoutEntry { Biome = 3, Category = (int)ResCategory.Other };
        });
        Assert.Equal(new[] { "Камень" }, PinNames);
    }

    [Fact]
    public void WithoutMemory_OnlyLiveUnpickedResourcesInRangeArePinned()
    {
        // Memory is switched off before anything spawns, so nothing is ever recorded. The picked
        // bush and the one 90 m out get no pin.
        Apply(d => d.RememberResources = false);
        Spawn(ExampleWorld.RaspberryBush, 5, 5);
        Spawn(ExampleWorld.RaspberryBush, -15, 0).GetComponent<Pickable>().Pick();
        Spawn(ExampleWorld.RaspberryBush, 90, 0);
        Frames();
        Assert.Equal(new[] { "Малина" }, PinNames);
        Assert.Equal(0, ResourceMemory.Count);
    }

    [Fact]
    public void Forgetting_WaitsFifteenSecondsAndSparesFarUnloadedAndPickedSpots()
    {
        var near = Spawn(ExampleWorld.RaspberryBush, 5, 5);
        var far = Spawn(ExampleWorld.RaspberryBush, 50, -20);
        var unloaded = Spawn(ExampleWorld.RaspberryBush, 35, 10);
        Spawn(ExampleWorld.RaspberryBush, -5, -5).GetComponent<Pickable>().Pick();
        Frames();
        Object.Destroy(near);
        Object.Destroy(far);
        Object.Destroy(unloaded);
        // Unloads the zone (1,0) so remembered spots there count as unloaded.
        ZoneSystem.instance.m_loadedZones.Remove((1, 0));
        // At 13 s all four spots are still remembered, because forgetting waits 15 s.
        Frames(13, 1f);
        Assert.Equal(4, ResourceMemory.Count);
        Frames(3, 1f);
        // Keys hold each coordinate doubled, so 50,−20 becomes 100|−40. Only the destroyed near
        // bush is gone, and the picked spot stays remembered without a pin.
        Assert.Equal(new[] { "RaspberryBush|-10|-10", "RaspberryBush|100|-40", "RaspberryBush|70|20" },
            ResourceMemory.Spots.Keys.OrderBy(k => k, StringComparer.Ordinal));
        Assert.Equal(new[] { "Малина", "Малина" }, PinNames);
    }

    [Fact]
    public void Memory_IsSavedEveryThirtySeconds()
    {
        Spawn(ExampleWorld.RaspberryBush, 5, 5);
        Frames(29, 1f);
        // Nothing is written before 30 s.
        Assert.False(File.Exists(MemoryFile));
        Frames(2, 1f);
        // The file line is name|x|y|z with plain coordinates, unlike the doubled memory keys.
        Assert.Equal("RaspberryBush|5|0|5\n", File.ReadAllText(MemoryFile));
    }

    [Fact]
    public void Arranging_MovesRowsWithinAGroupAndKeepsTheEndsInPlace()
    {
        OpenTab("Мобы");
        Engine.Click("✎ Расставить");
        // Drops Эйктюр onto the label that follows the "Чёрный лес" button.
        DragRow("Эйктюр", Engine.Next(Engine.Find("Чёрный лес", "button"), "label"));
        int At(string text) => Engine.Shown.ToList().FindIndex(c => c.Text.StartsWith(text));

        // The first button after a row moves it above its neighbour.
        Engine.Click(Engine.Next(Engine.Find("Серый карлик"), "button"));
        Assert.True(At("Серый карлик") < At("Эйктюр"));
        // Эйктюр is at the end of its group here, so its second button leaves the order as it was.
        Engine.Click(Engine.Next(Engine.Next(Engine.Find("Эйктюр"), "button"), "button"));
        Assert.True(At("Серый карлик") < At("Эйктюр"));
        Engine.Click(Engine.Next(Engine.Find("Эйктюр"), "button"));
        Assert.True(At("Эйктюр") < At("Серый карлик"));

        DragRow("Серый карлик", Engine.Find("Олень"));
        // Dropping onto Олень places the row before it while staying below the "Чёрный лес"
        // header, inside its group.
        Assert.True(At("Серый карлик") < At("Олень") && At("Олень") < At("▼  Чёрный лес"));
    }

    [Fact]
    public void OutsideChange_LeavesPendingEditsInTheWindow()
    {
        ModHub.ModHubAPI.Press("Radar");
        Engine.Frame();
        // Leaves the radar toggle pending as "Выкл" without applying it.
        Engine.Click(Engine.Next(Engine.Find("Радар включён"), "button"));
        // Bind with an existing key returns that entry, so this changes the live setting from
        // outside the window.
        MapRadarPlugin.Instance.Config.Bind("2. Радар", "MobRange", 60f, "").Value = 25f;
        Engine.Frame();
        Assert.Equal(25f, RadarSettings.Current.MobRange);
        // The window still shows its own copy (60 m and Выкл) while the current settings already
        // hold 25.
        Assert.NotNull(Engine.Find("Дальность мобов: 60 м"));
        Assert.Equal("Выкл", Engine.Next(Engine.Find("Радар включён"), "button").Text);
    }
}
