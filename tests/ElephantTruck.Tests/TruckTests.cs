/*
 * Tests that build a truck scene, load the plugin and fit an ElephantTruckInstance, then check the
 * fitted truck in menu, level and shop contexts, the item-volume scan, and a full restore after
 * unloading. Each test first records baseline positions or parts, then calls Load and Fit (or
 * Fitted), and only afterwards advances time with Host.Play, so that every comparison isolates one
 * effect.
 */
using System;
using System.Linq;
using EvdaVan;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace ElephantTruck.Tests;

public class TruckTests : Harness
{
    /// <summary>
    /// Resolves a slash-separated child path under the truck to its world position; a wrong path
    /// makes Find return null and fails with an exception rather than an assertion.
    /// </summary>
    static Vector3 At(GameObject truck, string path) => truck.transform.Find(path).position;

    [Fact]
    public void MenuTruckScrollsTheTracksAndFollowsTheShellBob()
    {
        ElephantTruckInstance fit = Fitted("menu");
        Assert.Equal("menu", fit.Context);
        Assert.Same(fit.transform.Find("[BASE]"), fit.Rig.transform.parent);
        // Every mesh renderer outside the rig must be hidden through forceRenderingOff, so only
        // the rig is drawn.
        Assert.All(fit.GetComponentsInChildren<MeshRenderer>().Where(r => !r.transform.IsChildOf(fit.Rig.transform)), r => Assert.True(r.forceRenderingOff));
        Assert.Contains(fit.Rig.AllRenderers, r => r.name.Contains("beh_glass") && r.sharedMaterial.name == "Elephant windshield - native Truck glass");
        // The phase and height are captured before Host.Play so the later asserts prove that
        // advancing time moved both.
        float phase = fit.Rig.TrackPhase;
        Vector3 height = fit.Rig.transform.localPosition;
        Host.Play(0.5f);
        Assert.True(fit.Rig.Speed > 1f);
        Assert.NotEqual(phase, fit.Rig.TrackPhase);
        // The first track material's texture offset must equal the phase exactly on x, with y held
        // at zero.
        Assert.Equal(new Vector2(fit.Rig.TrackPhase, 0f), fit.Rig.TrackMaterials[0].mainTextureOffset);
        Assert.NotEqual(height, fit.Rig.transform.localPosition);
    }

    [Theory]
    [InlineData("level")]
    [InlineData("shop")]
    public void GameplayTruckIsFittedAtTheDockAndItsRampOpens(string context)
    {
        GameObject truck = StandInScene.Build(context);
        // These three positions are read before Load and Fit, so the asserts after fitting show
        // that fitting moved each of them.
        Vector3 screen = At(truck, "Truck Screen Text"), charger = At(truck, "Charging Station New"), camera = At(truck, "cctv");
        Load();
        ElephantTruckInstance fit = Fit(truck);
        Assert.Equal(context, fit.Context);
        Assert.True(fit.NewColliderCount > 0 && fit.DisabledOriginalColliderCount > 0);
        // Both the dock gap and the floor error must be under 0.01 units.
        Assert.True(fit.DockGap < 0.01f && fit.FloorError < 0.01f);
        Assert.NotEqual(screen, At(truck, "Truck Screen Text"));
        Assert.NotEqual(charger, At(truck, "Charging Station New"));
        Assert.NotEqual(camera, At(truck, "cctv"));
        Assert.Equal(2, fit.Ramp.Panels.Count);
        Assert.True(fit.Ramp.UsesShopControls);
        // 3.2 seconds of play must be enough for the ramp to finish opening.
        Host.Play(3.2f);
        Assert.True(fit.Ramp.IsOpen);
    }

    [Fact]
    public void CollectingItemVolumesFitsTheShelfAndMovesItsSlots()
    {
        ElephantTruckInstance fit = Fitted("level");
        Vector3 low = At(fit.gameObject, "Items/Item Volume Low"), high = At(fit.gameObject, "Items/Item Volume High"), cab = At(fit.gameObject, "Items/Item Volume Cab");
        ItemManager.instance.GetAllItemVolumesInScene();
        // Four volumes are expected after the scan; the low and high volumes move while the cab
        // volume keeps its position.
        Assert.Equal(4, ItemManager.instance.itemVolumes.Count);
        Assert.NotEqual(low, At(fit.gameObject, "Items/Item Volume Low"));
        Assert.NotEqual(high, At(fit.gameObject, "Items/Item Volume High"));
        Assert.Equal(cab, At(fit.gameObject, "Items/Item Volume Cab"));
    }

    [Fact]
    public void UnloadingUnpatchesAndRestoresTheStockTruck()
    {
        GameObject truck = StandInScene.Build("level");
        Renderer[] renderers = truck.GetComponentsInChildren<Renderer>(true);
        Collider[] colliders = truck.GetComponentsInChildren<Collider>(true);
        Transform[] parts = truck.GetComponentsInChildren<Transform>(true);
        // Snapshots are stored in the same order as parts, so index i compares the same transform
        // after unloading.
        var poses = parts.Select(p => (p.position, p.rotation, p.lossyScale)).ToArray();
        Mesh pan = truck.transform.Find("Charging Station New/Updated Mesh/Charging Station Base 1").GetComponent<MeshFilter>().sharedMesh;
        var plugin = Load();
        Assert.NotNull(Fit(truck));
        ItemManager.instance.GetAllItemVolumesInScene();
        Host.Play(1f);

        // Destroying the plugin's GameObject is the unload path; the asserts below require poses
        // back within 1e-4 units and 0.01 degrees.
        UnityEngine.Object.Destroy(plugin.gameObject);
        Assert.Null(truck.GetComponent<ElephantTruckInstance>());
        Assert.All(renderers, r => Assert.False(r.forceRenderingOff));
        Assert.All(colliders, c => Assert.True(c.enabled));
        for (int i = 0; i < parts.Length; i++)
        {
            Assert.True((parts[i].position - poses[i].position).magnitude < 1e-4f, parts[i].name);
            Assert.True(Quaternion.Angle(parts[i].rotation, poses[i].rotation) < 0.01f, parts[i].name);
            Assert.True((parts[i].lossyScale - poses[i].lossyScale).magnitude < 1e-4f, parts[i].name);
        }
        Assert.Same(pan, truck.transform.Find("Charging Station New/Updated Mesh/Charging Station Base 1").GetComponent<MeshFilter>().sharedMesh);
        Assert.Null(truck.transform.Find("Truck Table").GetComponent<ElephantShelf>());
        // GetPatchInfo can return null for a method that has no patches, so the null-conditional
        // and the fallback treat that case as an empty postfix list.
        Assert.Empty(Harmony.GetPatchInfo(typeof(ItemManager).GetMethod(nameof(ItemManager.GetAllItemVolumesInScene)))?.Postfixes ?? Enumerable.Empty<Patch>());
    }
}
