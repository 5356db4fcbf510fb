/*
 * A BepInEx plugin that loads the model and its landmark JSON at startup and validates them,
 * keeping the vanilla truck on any error. Once per second it looks for menu trucks and for
 * gameplay truck roots reached through screen and door components, then attaches an
 * ElephantTruckInstance to each. Gameplay trucks are fitted only after the level has been
 * generated and the truck has been seen for at least a second. A truck whose fitting fails is
 * remembered by instance ID and not retried. On shutdown every instance is restored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;

namespace EvdaVan
{
    [Serializable]
    internal sealed class TrackLandmark
    {
        public string name;
        public int unit;
        public float uPerSourceMeter;
    }

    /// <summary>
    /// Field names are the JSON keys read by Newtonsoft. The values are in the model's source
    /// units.
    /// </summary>
    [Serializable]
    internal sealed class ElephantLandmarks
    {
        public float rearThresholdX;
        public float rearThresholdY;
        public float rearThresholdZ;
        public float cargoFloorY;
        public float rearOpeningWidth;
        public float rearOpeningHeight;
        public float bodyWidth;
        public float frontZ;
        public float trackGroundY;
        public TrackLandmark[] tracks;
        internal Vector3 Rear { get { return new Vector3(rearThresholdX,rearThresholdY,rearThresholdZ); } }
    }

    [BepInPlugin("lorvinia.elephanttruck", "Elephant Truck", "0.1.0")]
    public sealed class ElephantTruckPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and used by instances to report frame errors.
        /// </summary>
        internal static ElephantTruckPlugin Instance;
        internal ElephantAsset Asset;
        internal ElephantLandmarks Landmarks;
        internal readonly List<ElephantTruckInstance> Instances = new List<ElephantTruckInstance>();
        private readonly HashSet<int> failed = new HashSet<int>();
        /// <summary>
        /// Records when each gameplay truck was first seen after generation, to delay its fitting.
        /// </summary>
        private readonly Dictionary<int,float> generatedSeen = new Dictionary<int, float>();
        private ConfigEntry<bool> active;
        private float nextScan;
        /// <summary>
        /// Holds the text of the most recent exception from loading, fitting or a frame error.
        /// </summary>
        public static string Error = "";

        private void Awake()
        {
            Instance = this;
            active = Config.Bind("General", "Enabled", true, "Replace truck visuals and structural interior, preserving vanilla truck controls. Restart after changing.");
            // When disabled, Asset stays null and Update never scans.
            if (!active.Value) return;
            try
            {
                string dataDir = Path.Combine(Path.GetDirectoryName(Info.Location), "Assets");
                Landmarks = JsonConvert.DeserializeObject<ElephantLandmarks>(File.ReadAllText(Path.Combine(dataDir, "elephant-landmarks.json")));
                // Rejects data without exactly eight tracks or with a too-small opening width or
                // non-positive floor height.
                if (Landmarks == null || Landmarks.rearOpeningWidth < 1 || Landmarks.cargoFloorY <= 0 || Landmarks.tracks == null || Landmarks.tracks.Length != 8) throw new InvalidDataException("Invalid Elephant landmarks");
                Asset = new ElephantAsset(dataDir);
                Logger.LogInfo("Elephant model ready: " + Asset.Parts.Count + " parts, eight animated track belts.");
            }
            catch (Exception e)
            {
                Error = e.ToString();
                Logger.LogError("Elephant load failed; vanilla truck retained. " + e);
            }
        }

        private void Update()
        {
            // Scans at most once per unscaled second, so the search is not run every frame.
            if (Asset == null || !active.Value || Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 1;
            foreach (TruckMenuAnimated m in UnityEngine.Object.FindObjectsOfType<TruckMenuAnimated>())
                if (m && m.gameObject.activeInHierarchy) TryAttach(m.transform, true);
            foreach (TruckScreenText screen in UnityEngine.Object.FindObjectsOfType<TruckScreenText>())
            {
                Transform truck = FindGameplayRoot(screen.transform);
                if (truck) TryAttach(truck, false);
            }
            foreach (TruckDoor door in UnityEngine.Object.FindObjectsOfType<TruckDoor>())
            {
                Transform truck = FindGameplayRoot(door.transform);
                if (truck) TryAttach(truck, false);
            }
            // Removes entries whose components Unity has destroyed.
            for (int i = Instances.Count - 1; i >= 0; i--) if (!Instances[i]) Instances.RemoveAt(i);
        }

        internal static Transform FindGameplayRoot(Transform t)
        {
            // Walks up from the component, including itself, to the first ancestor that has both
            // the shell and the body-collider children.
            for (Transform p=t;p!=null;p=p.parent)
                if (p.Find("Mesh/Truck Shell Middle")&&p.Find("Mesh/Truck Body Collider")) return p;
            return null;
        }

        private void TryAttach(Transform host, bool menu)
        {
            if (!host.gameObject.scene.IsValid() || host.GetComponent<ElephantTruckInstance>() || failed.Contains(host.GetInstanceID())) return;
            if (!menu) { if(LevelGenerator.Instance==null||!LevelGenerator.Instance.Generated)return;
                // The first sighting only stores the time. Fitting happens on a later scan that is
                // at least one second after that sighting.
                float firstSeen; if(!generatedSeen.TryGetValue(host.GetInstanceID(),out firstSeen)){generatedSeen[host.GetInstanceID()]=Time.unscaledTime;return;}
                if(Time.unscaledTime-firstSeen<1f)return;}
            var instance = host.gameObject.AddComponent<ElephantTruckInstance>();
            try
            {
                instance.Initialize(this, menu);
                Instances.Add(instance);
                Logger.LogInfo("Elephant fitted to " + host.name + " (" + instance.Context + ").");
            }
            catch (Exception e)
            {
                // Blacklists the host, restores whatever Initialize changed and removes the
                // component, leaving the vanilla truck in place.
                failed.Add(host.GetInstanceID());
                Error = e.ToString();
                instance.Failed = true;
                instance.Restore();
                Destroy(instance);
                Logger.LogError("Elephant fitting failed; vanilla truck restored. " + e);
            }
        }

        internal void Report(Exception e)
        {
            Error = e.ToString();
            Logger.LogError(e);
        }

        private void OnDestroy()
        {
            // Restores and removes every live instance before the asset is released.
            foreach (ElephantTruckInstance i in Instances) if (i) { i.Restore(); Destroy(i); }
            if (Asset != null) Asset.Dispose();
        }
    }
}
