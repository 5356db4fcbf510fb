/*
 * Tests when and how the plug-in fits a truck built by StandInScene. Fitting must wait a second
 * after level generation, and a failed fit or a failed later frame must restore the stock truck.
 * The tests also check that fitting replaces the stock colliders, that the charger pan is widened
 * only for a known mesh, and that GetAllItemVolumesInScene does not move the low item volume in a
 * joined room with local actor 2. Each test builds a scene, loads the plug-in and drives frames
 * through Host.
 */
using System.Linq;
using EvdaVan;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace ElephantTruck.Tests;

public class FittingTests : Harness
{
    [Fact]
    public void GameplayTruckIsAttachedOnlyASecondAfterTheLevelIsGenerated()
    {
        GameObject truck = StandInScene.Build("level");
        // While the generator is disabled, three seconds of play must not fit the truck.
        LevelGenerator.Instance.enabled = false;
        Load();
        Host.Play(3f);
        Assert.Null(truck.GetComponent<ElephantTruckInstance>());
        LevelGenerator.Instance.enabled = true;
        float generated = -1f;
        while (!truck.GetComponent<ElephantTruckInstance>())
        {
            Host.Step(0.02f);
            // Records the unscaled time of the first frame in which Generated is true. The gap
            // from there to the frame in which the instance appears must be at least one second.
            if (generated < 0f && LevelGenerator.Instance.Generated) generated = Time.unscaledTime;
        }
        Assert.True(Time.unscaledTime - generated >= 1f);
    }

    [Fact]
    public void FittingFailureRestoresTheTruckAndIsNotRetried()
    {
        GameObject truck = StandInScene.Build("level");
        // Removing this child makes fitting fail, with the error about the missing grab control.
        Object.Destroy(truck.transform.Find("Truck Screen Text/Static Grab Collider").gameObject);
        Load();
        Assert.Null(Fit(truck));
        Assert.Contains("Native Taxman grab control is missing", ElephantTruckPlugin.Error);
        // After the failure, every renderer is drawn again, every collider is enabled, and no rig
        // is left under the truck.
        Assert.All(truck.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.forceRenderingOff));
        Assert.All(truck.GetComponentsInChildren<Collider>(true), c => Assert.True(c.enabled));
        Assert.Null(truck.GetComponentInChildren<ElephantRig>(true));
        // The error is cleared here, and two more seconds of play must not set it again, so
        // fitting is not attempted twice.
        ElephantTruckPlugin.Error = "";
        Host.Play(2f);
        Assert.Equal("", ElephantTruckPlugin.Error);
    }

    [Fact]
    public void FailingFrameRestoresTheTruck()
    {
        ElephantTruckInstance fit = Fitted("level");
        // A null entry in the track materials makes the next frame throw. The instance then marks
        // itself failed, reports the exception, turns rendering back on and leaves no live rig.
        fit.Rig.TrackMaterials.Add(null);
        Host.Step(0.02f);
        Assert.True(fit.Failed);
        Assert.Contains("NullReferenceException", ElephantTruckPlugin.Error);
        Assert.All(fit.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.forceRenderingOff));
        Assert.False(fit.Rig);
    }

    [Fact]
    public void InteriorReplacesTheStockCollidersAndGrowsTheTruckVolume()
    {
        GameObject truck = StandInScene.Build("level");
        // The stock box size is kept before loading, so the fitted volume can be compared by the
        // product of its three sides.
        BoxCollider volume = truck.GetComponentInChildren<RoomVolume>().GetComponent<BoxCollider>();
        Vector3 size = volume.size;
        Load();
        ElephantTruckInstance fit = Fit(truck);
        Assert.False(truck.transform.Find("Mesh/Truck Body Collider/Colliders/Floor").GetComponent<Collider>().enabled);
        Assert.True(volume.size.x * volume.size.y * volume.size.z > size.x * size.y * size.z);
        MeshCollider[] collision = fit.Rig.GetComponentsInChildren<MeshCollider>(true);
        Assert.NotEmpty(collision);
        // The rig supplies mesh colliders, but no track belt is among them.
        Assert.DoesNotContain(collision, c => c.name.StartsWith("Track belt"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ChargerPanIsWidenedOnlyWhenItsMeshHasTheKnownShape(bool knownShape)
    {
        GameObject truck = StandInScene.Build("level");
        MeshFilter pan = truck.transform.Find("Charging Station New/Updated Mesh/Charging Station Base 1").GetComponent<MeshFilter>();
        // In the unknown case the pan gets a cube's mesh, which fitting must leave in place.
        if (!knownShape) pan.sharedMesh = GameObject.CreatePrimitive(PrimitiveType.Cube).GetComponent<MeshFilter>().sharedMesh;
        Mesh stock = pan.sharedMesh;
        Load();
        Assert.NotNull(Fit(truck));
        // Only the known shape gets a new mesh, and that mesh is deeper along z than the stock
        // one.
        Assert.Equal(knownShape, pan.sharedMesh != stock);
        if (knownShape) Assert.True(pan.sharedMesh.bounds.size.z > stock.bounds.size.z);
    }

    [Fact]
    public void ShelfSlotsAreLeftToTheMasterInARoom()
    {
        PhotonNetwork.JoinLocalRoom(2, false);
        ElephantTruckInstance fit = Fitted("level", 2);
        Transform low = fit.transform.Find("Items/Item Volume Low");
        Vector3 before = low.position;
        // Calling the patched item collection as actor 2 must leave the low item volume where
        // fitting put it.
        ItemManager.instance.GetAllItemVolumesInScene();
        Assert.Equal(before, low.position);
    }
}
