/*
 * Loads landmark JSON and the model asset at startup and applies the Harmony patches. After that
 * it scans once a second for trucks and attaches an ElephantTruckInstance to each. Hosts whose
 * fitting throws are remembered and not tried again. Instances is kept so every fitted truck can
 * be restored when the plugin is destroyed.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace EvdaVan;

[BepInPlugin("lorvinia.elephanttruck", "Elephant Truck", "0.2.7")]
public sealed class ElephantTruckPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Holds the text of the latest exception from loading, fitting or Report.
    /// </summary>
    public static string Error = "";
    internal static ElephantTruckPlugin Instance;
    internal ElephantAsset Asset;
    internal ElephantLandmarks Landmarks;
    internal readonly List<ElephantTruckInstance> Instances = new List<ElephantTruckInstance>();
    /// <summary>
    /// Instance IDs of hosts whose fitting threw; TryAttach skips them so a broken host is not
    /// retried every scan.
    /// </summary>
    readonly HashSet<int> failed = new HashSet<int>();
    /// <summary>
    /// Unscaled time at which each gameplay host was first seen after level generation.
    /// </summary>
    readonly Dictionary<int, float> generatedSeen = new Dictionary<int, float>();
    ConfigEntry<bool> active;
    Harmony hooks;
    float nextScan;
    /// <summary>
    /// Also serves as the switch for the shelf patch; Asset stays null when loading fails.
    /// </summary>
    internal bool CanFit => Asset != null && active != null && active.Value;

    void Awake()
    {
        Instance = this;
        active = Config.Bind("General", "Enabled", true,
            "Replace truck visuals and structural interior, preserving vanilla truck controls. Restart after changing.");
        if (!active.Value) return;
        try {
            string folder = Path.Combine(Path.GetDirectoryName(Info.Location), "Assets");
            Landmarks = JsonConvert.DeserializeObject<ElephantLandmarks>(File.ReadAllText(Path.Combine(folder, "elephant-landmarks.json")));
            // Data that fails these checks, such as a rearOpeningWidth of 0.5, stops loading
            // before the asset is built.
            if (Landmarks == null || Landmarks.rearOpeningWidth < 1f || Landmarks.cargoFloorY <= 0f ||
                Landmarks.tracks == null || Landmarks.tracks.Length != 8)
                throw new InvalidDataException("Invalid Elephant landmarks");
            Asset = new ElephantAsset(folder);
            hooks = new Harmony("lorvinia.elephanttruck");
            hooks.PatchAll(typeof(ElephantTruckPlugin).Assembly);
            Logger.LogInfo("Elephant model ready: " + Asset.Parts.Count + " parts, eight animated track belts.");
        }
        catch (Exception exception) {
            // Asset is disposed and cleared so Update and CanFit stay inactive after a failed
            // load.
            if (Asset != null) { Asset.Dispose(); Asset = null; }
            Error = exception.ToString();
            Logger.LogError("Elephant load failed; vanilla truck retained. " + exception);
        }
    }

    void Update()
    {
        // Unscaled time keeps the scan running once a second even while the game is paused.
        if (Asset == null || !active.Value || Time.unscaledTime < nextScan) return;
        nextScan = Time.unscaledTime + 1f;
        // Menu trucks are attached directly, while gameplay trucks are reached by walking up from
        // their screen text or door.
        foreach (TruckMenuAnimated host in FindObjectsOfType<TruckMenuAnimated>())
            if (host && host.gameObject.activeInHierarchy) TryAttach(host.transform, true);
        foreach (TruckScreenText screen in FindObjectsOfType<TruckScreenText>()) {
            Transform root = FindGameplayRoot(screen.transform);
            if (root) TryAttach(root, false);
        }
        foreach (TruckDoor door in FindObjectsOfType<TruckDoor>()) {
            Transform root = FindGameplayRoot(door.transform);
            if (root) TryAttach(root, false);
        }
        // The list is walked backwards so RemoveAt does not skip entries; destroyed instances drop
        // out.
        for (int i = Instances.Count - 1; i >= 0; i--) if (!Instances[i]) Instances.RemoveAt(i);
    }

    /// <summary>
    /// Returns the first of t and its ancestors that has both child paths, or null if none has
    /// them.
    /// </summary>
    internal static Transform FindGameplayRoot(Transform t)
    {
        for (Transform r = t; r != null; r = r.parent)
            if (r.Find("Mesh/Truck Shell Middle") != null && r.Find("Mesh/Truck Body Collider") != null)
                return r;
        return null;
    }

    void TryAttach(Transform host, bool menu)
    {
        if (!host.gameObject.scene.IsValid() ||
            host.GetComponent<ElephantTruckInstance>() || failed.Contains(host.GetInstanceID())) return;
        if (!menu) {
            if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return;
            // A gameplay host is only recorded on first sighting and attached on a later scan at
            // least a second on. For example, seen at 10.0 and scanned at 11.0 gives 1.0, which is
            // not below 1, so it attaches.
            if (!generatedSeen.TryGetValue(host.GetInstanceID(), out float seen)) {
                generatedSeen[host.GetInstanceID()] = Time.unscaledTime;
                return;
            }
            if (Time.unscaledTime - seen < 1f) return;
        }
        var fit = host.gameObject.AddComponent<ElephantTruckInstance>();
        try {
            fit.Initialize(this, menu);
            Instances.Add(fit);
            Logger.LogInfo("Elephant fitted to " + host.name + " (" + fit.Context + ").");
        }
        catch (Exception exception) {
            failed.Add(host.GetInstanceID());
            Error = exception.ToString();
            // On failure the component is flagged, restored and removed, and the host is marked
            // failed.
            fit.Failed = true;
            fit.Restore();
            Destroy(fit);
            Logger.LogError("Elephant fitting failed; vanilla truck restored. " + exception);
        }
    }

    internal void Report(Exception e)
    {
        Error = e.ToString();
        Logger.LogError(e);
    }

    void OnDestroy()
    {
        // Patches are removed first so the shelf postfix stops running before trucks are restored.
        if (hooks != null) hooks.UnpatchSelf();
        foreach (ElephantTruckInstance instance in Instances)
            if (instance) { instance.Restore(); Destroy(instance); }
        if (Asset != null) Asset.Dispose();
        Instance = null;
    }
}
