// Plays the host's part for the tests: a clean scene, the plug-in loaded as the loader joins it,
// and frames until a truck is fitted.
using System;
using System.IO;
using BepInEx;
using EvdaVan;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElephantTruck.Tests;

public abstract class Harness : IDisposable
{
    protected static readonly string BuiltDll = Path.Combine(AppContext.BaseDirectory, "ElephantTruck.dll");
    protected readonly string ConfigFolder = Directory.CreateTempSubdirectory("elephant-cfg").FullName;

    protected Harness()
    {
        Host.Reset();
        PhotonNetwork.LeaveRoom();
        SemiFunc.KeysDown.Clear();
        ElephantTruckPlugin.Error = "";
    }

    public void Dispose() => Host.Reset();

    protected BaseUnityPlugin Load(string dll = null) => Chainloader.LoadPlugin(dll ?? BuiltDll, ConfigFolder);

    /// <summary>Plays frames until the truck carries an instance, for at most five seconds.</summary>
    protected static ElephantTruckInstance Fit(GameObject truck)
    {
        ElephantTruckInstance fit = null;
        for (float t = 0f; t < 5f && !fit; t += 0.02f) { Host.Step(0.02f); fit = truck.GetComponent<ElephantTruckInstance>(); }
        return fit;
    }

    /// <summary>Loads the plug-in into a fresh scene of the context and fits its truck.</summary>
    protected ElephantTruckInstance Fitted(string context, int localActor = 1)
    {
        GameObject truck = StandInScene.Build(context, localActor);
        Load();
        return Fit(truck);
    }

    /// <summary>A copy of the built plug-in beside a copy of its Assets, for altered data.</summary>
    protected static string CopyOfPlugin(out string assets)
    {
        string folder = Directory.CreateTempSubdirectory("elephant-dll").FullName;
        assets = Path.Combine(folder, "Assets");
        Directory.CreateDirectory(assets);
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Assets")))
            File.Copy(file, Path.Combine(assets, Path.GetFileName(file)));
        File.Copy(BuiltDll, Path.Combine(folder, "ElephantTruck.dll"));
        return Path.Combine(folder, "ElephantTruck.dll");
    }

    protected static void Press(ElephantRampController ramp, int panel = 0)
    {
        StandInScene.FacePanel(ramp.PanelColliders[panel], ramp.Panels[panel]);
        Host.Step(0.02f);
        SemiFunc.KeysDown.Add(InputKey.Interact);
        Host.Step(0.02f);
        SemiFunc.KeysDown.Clear();
    }
}
