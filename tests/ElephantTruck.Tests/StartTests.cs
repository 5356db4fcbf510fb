/*
 * Tests what loading the plug-in does at start. With the shipped assets it can fit, has 18 model
 * parts and 8 track landmarks, and adds its postfix to GetAllItemVolumesInScene. Broken landmarks
 * or a missing model file leave it unable to fit and record the error, and a config that disables
 * it loads no landmarks. The broken cases edit a copy of the plug-in and its Assets made by
 * CopyOfPlugin.
 */
using System.IO;
using System.Linq;
using EvdaVan;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ElephantTruck.Tests;

public class StartTests : Harness
{
    [Fact]
    public void AwakeLoadsTheModelAndPatchesTheItemCollection()
    {
        Load();
        ElephantTruckPlugin plugin = ElephantTruckPlugin.Instance;
        Assert.True(plugin.CanFit, ElephantTruckPlugin.Error);
        Assert.Equal(18, plugin.Asset.Parts.Count);
        Assert.Equal(8, plugin.Landmarks.tracks.Length);
        Assert.Equal("", ElephantTruckPlugin.Error);
        var patches = Harmony.GetPatchInfo(typeof(ItemManager).GetMethod(nameof(ItemManager.GetAllItemVolumesInScene)));
        Assert.Contains(patches.Postfixes, p => p.owner == "lorvinia.elephanttruck");
    }

    /// <summary>
    /// Each row swaps one landmarks field for a narrow opening, a zero floor height, or a ninth
    /// track belt after the eight shipped ones.
    /// </summary>
    [Theory]
    [InlineData("\"rearOpeningWidth\": 9", "\"rearOpeningWidth\": 0.5")]
    [InlineData("\"cargoFloorY\": 1.8", "\"cargoFloorY\": 0")]
    [InlineData("\"uPerSourceMeter\": 0.25\n    }\n  ]", "\"uPerSourceMeter\": 0.25\n    },\n    { \"name\": \"Track belt 8\" }\n  ]")]
    public void BadLandmarksKeepTheStockTruck(string field, string bad)
    {
        string dll = CopyOfPlugin(out string assets);
        string json = Path.Combine(assets, "elephant-landmarks.json");
        // Line endings are normalised so the multi-line field of the third row matches on any
        // platform.
        string text = File.ReadAllText(json).Replace("\r\n", "\n");
        Assert.Contains(field, text);
        File.WriteAllText(json, text.Replace(field, bad));
        GameObject truck = StandInScene.Build("level");
        Load(dll);
        Assert.False(ElephantTruckPlugin.Instance.CanFit);
        Assert.Contains("Invalid Elephant landmarks", ElephantTruckPlugin.Error);
        Assert.Null(Fit(truck));
    }

    [Fact]
    public void MissingModelFileKeepsTheStockTruck()
    {
        string dll = CopyOfPlugin(out string assets);
        File.Delete(Path.Combine(assets, "elephant.elph"));
        Load(dll);
        Assert.Null(ElephantTruckPlugin.Instance.Asset);
        Assert.Contains("FileNotFoundException", ElephantTruckPlugin.Error);
    }

    [Fact]
    public void DisabledInTheConfigLoadsNothing()
    {
        File.WriteAllText(Path.Combine(ConfigFolder, "lorvinia.elephanttruck.cfg"), "[General]\nEnabled = false\n");
        GameObject truck = StandInScene.Build("menu");
        Load();
        Assert.Null(ElephantTruckPlugin.Instance.Landmarks);
        Assert.Null(Fit(truck));
    }
}
