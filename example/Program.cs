// The start: plays the host's part. It loads the built plug-in through the BepInEx stand-in,
// builds a stand-in scene, plays frames, presses the inside ramp panel, and unloads the plug-in.
// Usage: dotnet run --project example -- <menu|level|shop|lobby> [--room]
using System;
using System.IO;
using System.Linq;
using BepInEx;
using EvdaVan;
using Photon.Pun;
using UnityEngine;

// Takes the first argument without a leading -- as the context and defaults to level. Before
// loading, it records the truck's renderers, its enabled colliders and every transform's world
// pose. It then steps 20 ms frames until the plug-in has added ElephantTruckInstance, or until 5 s
// have passed. The menu context only samples the rig's track motion. The other contexts watch the
// ramp open, press its first panel and, in a room, hand the queued request to the master. After
// unloading, it counts how much of the recorded state matches again.
string context = args.FirstOrDefault(a => !a.StartsWith("--")) ?? "level";
bool room = args.Contains("--room");
if (!new[] { "menu", "level", "shop", "lobby" }.Contains(context)) { Console.WriteLine("Usage: <menu|level|shop|lobby> [--room]"); return 1; }
// Joins as actor 2 and not as master, and Build then gives the local avatar's PhotonView that same
// owner number.
if (room) PhotonNetwork.JoinLocalRoom(2, false);

GameObject truck = StandInScene.Build(context, room ? 2 : 1);
Renderer[] stock = truck.GetComponentsInChildren<Renderer>(true);
Collider[] colliders = truck.GetComponentsInChildren<Collider>(true).Where(c => c.enabled).ToArray();
Transform[] devices = truck.GetComponentsInChildren<Transform>(true);
var poses = devices.Select(d => (d.position, d.rotation)).ToArray();

BaseUnityPlugin plugin = Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "ElephantTruck.dll"));
ElephantTruckInstance fit = null;
// Polls for up to 5 s of 0.02 s steps; !fit uses the Unity bool operator, so it stays true while
// the component is absent.
for (float t = 0f; t < 5f && !fit; t += 0.02f) { Host.Step(0.02f); fit = truck.GetComponent<ElephantTruckInstance>(); }
if (!fit) { Console.WriteLine("No truck fitted."); UnityEngine.Object.Destroy(plugin.gameObject); return 0; }
Console.WriteLine($"Fitted at {Time.time:0.00} s");
Console.WriteLine($"Fitted: {fit.Context}; scale {fit.UniformScale}; new colliders {fit.NewColliderCount}; disabled original colliders {fit.DisabledOriginalColliderCount}; stock renderers hidden {stock.Count(r => r.forceRenderingOff)} of {stock.Length}");
if (context == "menu")
{
    float phase = fit.Rig.TrackPhase;
    Host.Play(0.5f);
    Console.WriteLine($"Track phase {phase:0.000} -> {fit.Rig.TrackPhase:0.000}; speed {fit.Rig.Speed:0.00}; rig height {fit.Rig.transform.localPosition.y:0.000}");
}
else
{
    Console.WriteLine($"DockGap {fit.DockGap:0.000}; FloorError {fit.FloorError:0.000}; windshield native glass {fit.NativeWindshieldGlass}");
    ItemManager.instance.GetAllItemVolumesInScene();
    Host.Play(3.2f);
    ElephantRampController ramp = fit.Ramp;
    Console.WriteLine($"Ramp open fraction {ramp.OpenFraction:0.00}; panels {ramp.Panels.Count}");
    StandInScene.FacePanel(ramp.PanelColliders[0], ramp.Panels[0]);
    Host.Step(0.02f);
    Console.WriteLine($"Prompt: {ItemInfoUI.instance.shownText}");
    // Interact is held for exactly one step and then cleared, so InputDown reports a single press.
    SemiFunc.KeysDown.Add(InputKey.Interact);
    Host.Step(0.02f);
    SemiFunc.KeysDown.Clear();
    if (room)
    {
        Console.WriteLine($"Client pressed; ramp moving {ramp.IsMoving}. Master's turn:");
        // Acts as the master for one delivery, running the queued events through every registered
        // OnEvent target, then switches back to client actor 2 for the frames that follow.
        PhotonNetwork.IsMasterClient = true;
        PhotonNetwork.LocalActorNumber = 1;
        Console.WriteLine($"Requests delivered {PhotonNetwork.DeliverEvents()}; ramp moving {ramp.IsMoving}; published {PhotonNetwork.CurrentRoom.CustomProperties.Count} room properties");
        PhotonNetwork.IsMasterClient = false;
        PhotonNetwork.LocalActorNumber = 2;
    }
    for (int i = 0; i < 4; i++)
    {
        Console.WriteLine($"t+{i}s: open fraction {ramp.OpenFraction:0.00}; moving {ramp.IsMoving}; closed lens {ramp.Panels[0].GetComponentsInChildren<Renderer>().First(r => r.name == "Closed LED").sharedMaterial.GetColor("_EmissionColor")}; open lens {ramp.Panels[0].GetComponentsInChildren<Renderer>().First(r => r.name == "Open LED").sharedMaterial.GetColor("_EmissionColor")}");
        Host.Play(1f);
    }
    Host.Step(0.02f);
    Console.WriteLine($"Prompt: {ItemInfoUI.instance.shownText}");
}

UnityEngine.Object.Destroy(plugin.gameObject);
// A destroyed collider counts as not enabled through the c && test; a device pose counts as back
// when its world position lies within 1e-4 of the recorded one.
Console.WriteLine($"Unloaded: stock renderers shown {stock.Count(r => !r.forceRenderingOff)} of {stock.Length}; original colliders enabled {colliders.Count(c => c && c.enabled)} of {colliders.Length}; device poses back {devices.Where((d, i) => (d.position - poses[i].position).magnitude < 1e-4f).Count()} of {devices.Length}");
return 0;
