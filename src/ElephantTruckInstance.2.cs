/*
 * Replaces a truck's visuals with a scaled model rig. It hides the truck's own renderers and docks
 * the rig so its rear threshold lands on a dock point taken from the truck's door and floor
 * collider. Initialize must run before LateUpdate does any work. It records each hidden renderer's
 * flag, each moved device pose and each door part's base position, and Restore later puts these
 * back. Every frame, LateUpdate keeps the old renderers hidden, drives track speed and texture
 * scroll, follows a bobbing shell in menu mode and slides door parts with the door's vertical
 * travel. Any exception there restores the truck.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace EvdaVan
{
    public sealed class ElephantTruckInstance : MonoBehaviour
    {
        private ElephantLandmarks landmarks;
        private ElephantInterior.State interior;
        /// <summary>
        /// Dock point in the truck's local space. In gameplay its x and z come from the door and
        /// its y from the top of the floor collider.
        /// </summary>
        private Vector3 localDock;

        public bool Initialized { get; private set; }
        public bool Failed { get; internal set; }
        public string Context { get; private set; }
        public ElephantRig Rig { get; private set; }
        public Renderer[] OriginalRenderers { get; private set; }
        public Transform DoorSource { get; private set; }
        public Vector3 DockAnchor { get { return transform.TransformPoint(localDock); } }
        /// <summary>
        /// Returns Vector3.zero when no rig exists. Otherwise it is the rear landmark mapped
        /// through the rig's transform into world space.
        /// </summary>
        public Vector3 RearThreshold { get { if (!Rig) return Vector3.zero; return Rig.transform.TransformPoint(Rig.SourcePoint(landmarks.Rear)); } }
        public float FloorError { get { return Mathf.Abs(RearThreshold.y - DockAnchor.y); } }
        /// <summary>
        /// Horizontal distance only, so together with FloorError it separates the height mismatch
        /// from the sideways or lengthwise offset.
        /// </summary>
        public float DockGap { get { Vector3 d = RearThreshold - DockAnchor; d.y = 0; return d.magnitude; } }
        public float UniformScale { get; private set; }
        public int NewColliderCount { get { return interior != null ? interior.NewColliderCount : 0; } }
        public int DisabledOriginalColliderCount { get { return interior != null ? interior.OriginalColliderCount : 0; } }
        public Vector3 ScreenStandingPoint { get; private set; }

        /// <summary>
        /// Index-aligned with OriginalRenderers, and Restore reads both lists by the same index.
        /// </summary>
        private readonly List<bool> originalForced = new List<bool>();
        private bool isMenu;
        private bool travelling;
        private bool restored;
        /// <summary>
        /// Converts the wheel's angular change into linear speed in LateUpdate.
        /// </summary>
        private float wheelRadius = 1.85f;
        private Transform wheel;
        private Transform bob;
        private Transform mount;
        private Quaternion previousWheel;
        private Quaternion initialBobRotation;
        private Quaternion baseRigRotation;
        private Vector3 initialBobPosition;
        private Vector3 baseRigPosition;
        private TruckLandscapeScroller landscape;
        /// <summary>
        /// Index-aligned with Rig.DoorParts and filled once by SetupDoor.
        /// </summary>
        private readonly List<Vector3> doorBase = new List<Vector3>();
        private readonly List<DevicePose> devicePoses = new List<DevicePose>();
        private sealed class DevicePose { internal Transform Transform; internal Vector3 Position; internal Quaternion Rotation; }
        private float closedDoorY;
        private BoxCollider doorCollider;
        private Vector3 doorColliderBase;

        /// <summary>
        /// Throws when the chassis mount cannot be found. TryAttach catches this and restores the
        /// truck.
        /// </summary>
        internal void Initialize(ElephantTruckPlugin plugin, bool menu)
        {
            landmarks = plugin.Landmarks;
            isMenu = menu;
            // Track animation runs only while travelling, which is true in the menu, the lobby or
            // the menu level.
            travelling = menu || SemiFunc.RunIsLobby() || SemiFunc.MenuLevel();
            Context = menu ? "menu" : SemiFunc.RunIsShop() ? "shop" : (SemiFunc.RunIsLobby() ? "lobby" : "level");
            landscape = UnityEngine.Object.FindObjectOfType<TruckLandscapeScroller>();
            // The model is scaled so its rear opening becomes 4.5 units wide. For example, a
            // rearOpeningWidth of 2.25 gives a scale of 2.
            UniformScale = 4.5f / landmarks.rearOpeningWidth;
            Quaternion modelRotation = Quaternion.Euler(0,-90,0);
            float wheelHubY = 0.7009166f;
            float closedDeckY = -1.8575045f;
            float sourceThresholdY = landmarks.rearThresholdY;
            localDock = new Vector3(-10.15f, wheelHubY, 0f);
            if (!menu)
            {
                TruckDoor door = GetComponentInChildren<TruckDoor>(true);
                DoorSource = door ? door.transform : null;
                Transform wc = transform.Find("Mesh/Truck Body Collider/Colliders/Floor");
                if (wc)
                {
                    BoxCollider box = wc.GetComponent<BoxCollider>();
                    // Replaces the default hub height with the top face of the floor box (center
                    // plus half its height), expressed in the truck's local space.
                    if (box) wheelHubY = transform.InverseTransformPoint(box.transform.TransformPoint(box.center + Vector3.up*box.size.y*0.5f)).y;
                }
                if (door)
                {
                    localDock.x = transform.InverseTransformPoint(door.transform.position).x;
                    localDock.z = transform.InverseTransformPoint(door.transform.position).z;
                    FieldInfo fd=typeof(TruckDoor).GetField("startYPosition", BindingFlags.NonPublic|BindingFlags.Instance);
                    // Reads the door's private start height by reflection. If that field is absent
                    // it falls back to a constant offset from the truck's world y. LateUpdate
                    // measures door travel from this height.
                    closedDoorY=fd==null?2.936f+transform.position.y:(float)fd.GetValue(door);
                }
                localDock.y = wheelHubY;
            }
            float inclineAltitude=wheelHubY-sourceThresholdY*UniformScale;
            // Worked example: with wheelHubY 0.7, rearThresholdY 0.5 and scale 2, inclineAltitude
            // is 0.7 - 1.0 = -0.3. chassisSourceRunAtRear is then (-1.8575 + 0.3) / 2 ≈ -0.779, in
            // source units, and is passed to Asset.Create.
            float chassisSourceRunAtRear=(closedDeckY-inclineAltitude)/UniformScale;

            // Menu trucks attach the rig under a descendant named "[BASE]". Gameplay trucks use
            // the root itself.
            mount = menu ? FindNamed(transform,"[BASE]") : transform;
            if (!mount) throw new InvalidOperationException("Truck chassis mount is missing");
            Rig = plugin.Asset.Create(mount, chassisSourceRunAtRear, landmarks.cargoFloorY);
            Rig.transform.localScale = Vector3.one * UniformScale;
            Rig.transform.localRotation = modelRotation;
            if (menu) { Rig.transform.localPosition = new Vector3(-0.7f,-0.12f-chassisSourceRunAtRear*UniformScale,0f); wheel=FindNamed(mount,"[WHEEL MIDDLE FRONT LEFT]")??FindNamed(mount,"[WHEEL BACK LEFT]"); bob=FindNamed(mount,"[MIDDLE SHELL]"); }
            else Rig.transform.localPosition = localDock - modelRotation*(Rig.SourcePoint(landmarks.Rear) * UniformScale);
            // Captured after placement because the bob-following step in LateUpdate offsets from
            // these values.
            baseRigPosition=Rig.transform.localPosition; baseRigRotation=Rig.transform.localRotation;
            if (bob)
            {
                initialBobPosition = mount.InverseTransformPoint(bob.position);
                initialBobRotation = Quaternion.Inverse(mount.rotation) * bob.rotation;
            }
            if (wheel) previousWheel = wheel.localRotation;
            foreach (Renderer r in Rig.AllRenderers) r.gameObject.layer = menu ? gameObject.layer : LayerMask.NameToLayer("Default");
            foreach (GameObject obj in Rig.DockRamps) obj.SetActive(false);

            List<Renderer> old=new List<Renderer>();
            if (menu)
            {
                // Collects every mesh renderer under the mount except the rig's own, so the model
                // is not hidden along with the truck.
                foreach (MeshRenderer r in mount.GetComponentsInChildren<MeshRenderer>(true))
                    if (!r.transform.IsChildOf(Rig.transform)) old.Add(r);
            }
            else
            {
                Transform m = transform.Find("Mesh");
                foreach (Renderer r in m.GetComponentsInChildren<Renderer>(true))
                {
                    string path = RelativePath(r.transform, m);
                    // Paths are taken relative to "Mesh". Renderers whose paths begin with these
                    // prefixes stay visible.
                    if (path.StartsWith("Truck Ramp",StringComparison.Ordinal)) continue;
                    if (path.StartsWith("GameObject/",StringComparison.Ordinal)) continue;
                    old.Add(r);
                }
                if (DoorSource)
                    foreach (Renderer r in DoorSource.GetComponentsInChildren<Renderer>(true)) old.Add(r);
                foreach (Transform child in transform)
                    if (child.name.StartsWith("Snow Vehicle Back Glass",StringComparison.Ordinal))
                        foreach (Renderer r in child.GetComponentsInChildren<Renderer>(true)) old.Add(r);
                // Runs after the rig is placed, because interior, device placement and door setup
                // all read positions from the rig.
                interior = ElephantInterior.Apply(transform, Rig, UniformScale, DoorSource);
                PlaceDevices();
                SetupDoor();
            }

            OriginalRenderers = old.ToArray();
            // Stores each renderer's prior flag before forcing it off, so Restore returns exactly
            // the earlier state rather than simply re-enabling.
            foreach (Renderer r in OriginalRenderers) { originalForced.Add(r.forceRenderingOff); r.forceRenderingOff = true; }
            Initialized = true;
        }

        /// <summary>
        /// Saves local pose before anything is moved, and Restore replays these saved poses.
        /// </summary>
        private void SaveDevice(Transform t){devicePoses.Add(new DevicePose{Transform=t,Position=t.localPosition,Rotation=t.localRotation});}

        private void PlaceDevices()
        {
            TruckScreenText live = GetComponentInChildren<TruckScreenText>(true); Transform old=live?live.transform:null;
            if (old)
            {
                Matrix4x4 oldPanel=Matrix4x4.TRS(old.localPosition,old.localRotation,Vector3.one);
                Vector3 panel=transform.InverseTransformPoint(Rig.transform.TransformPoint(Rig.SourcePoint(new Vector3(-1.3f,4.5f,3f))));
                Quaternion r=Quaternion.Euler(0,180,0)*Quaternion.Euler(0,0,10);
                // Maps the screen's old local pose onto the new panel pose. The screen, its holder
                // and its back collider all take the same transform, so they keep their
                // arrangement relative to one another.
                Matrix4x4 move=Matrix4x4.TRS(panel,r,Vector3.one)*oldPanel.inverse;
                Quaternion q=r*Quaternion.Inverse(old.localRotation);
                foreach (Transform t in transform) if (t==old||t.name.StartsWith("Truck Screen Holder",StringComparison.Ordinal)||t.name.StartsWith("Screen Back Collider",StringComparison.Ordinal))
                {SaveDevice(t);t.localPosition=move.MultiplyPoint3x4(t.localPosition);t.localRotation=q*t.localRotation;}
            }
            // Set even when no screen exists, because it depends only on the rig.
            ScreenStandingPoint=Rig.transform.TransformPoint(Rig.SourcePoint(new Vector3(-1.3f,2.2313f,1f)));
            Transform lamps=FindNamed(transform,"Truck Healer / Lamps");
            if(lamps){SaveDevice(lamps);lamps.position=Rig.transform.TransformPoint(Rig.SourcePoint(new Vector3(0,9.25f,-6f)));}
            Transform cab=transform.Find("Charging Station New");
            if(cab){SaveDevice(cab);cab.localPosition+=Vector3.up*.14f;}
            // Pushes the moved transforms to the physics engine now, so colliders on moved devices
            // take effect before the next simulation step.
            Physics.SyncTransforms();
        }

        private void SetupDoor()
        {
            foreach (Transform p in Rig.DoorParts) doorBase.Add(p.localPosition);
            GameObject cz=new GameObject("Elephant rear door collision");cz.transform.SetParent(Rig.transform,false);
            // Center and size are in the rig's source units, so the rig's uniform scale enlarges
            // the collider to the same size as the visible opening.
            doorCollider=cz.AddComponent<BoxCollider>();doorCollider.center=new Vector3(0,landmarks.rearThresholdY+landmarks.rearOpeningHeight*.5f,landmarks.rearThresholdZ);
            doorCollider.size=new Vector3(landmarks.rearOpeningWidth,landmarks.rearOpeningHeight,.16f);doorColliderBase=cz.transform.localPosition;
        }

        private void LateUpdate()
        {
            if (!Initialized || Failed || !Rig) return;
            try
            {
                // Forced off again every frame, in case something else turns these renderers back
                // on.
                foreach (Renderer r in OriginalRenderers) if(r)r.forceRenderingOff = true;
                float speed = 0;
                if (travelling)
                {
                    // Base speed is three times the scroller's truck speed, with negative values
                    // clamped to zero, or 3 when there is no scroller.
                    speed = 3 * (landscape ? Mathf.Max(0, landscape.truckSpeed) : 1);
                    if (wheel && Time.deltaTime > .0001f)
                    {
                        float d = Quaternion.Angle(previousWheel, wheel.localRotation); previousWheel = wheel.localRotation;
                        // Example: a 10° turn in 0.02 s gives 10 × 0.01745 × 1.85 / 0.02 ≈ 16.1.
                        // Values above 0.01 override the base speed, capped at 20.
                        float wheelSpeed = d * Mathf.Deg2Rad * wheelRadius / Time.deltaTime;
                        if (wheelSpeed >.01f) speed = Mathf.Clamp(wheelSpeed,0,20);
                    }
                }
                Rig.Speed = speed;
                // Dividing by UniformScale keeps the texture scroll matched to the rig's size.
                // Mathf.Repeat wraps the phase into [0, 1).
                Rig.TrackPhase = Mathf.Repeat(Rig.TrackPhase + speed*Time.deltaTime/UniformScale*-0.18122289f,1);
                for (int i=0;i<Rig.TrackMaterials.Count;i++){Vector2 o=new Vector2(Rig.TrackPhase,0);Material m=Rig.TrackMaterials[i];m.mainTextureOffset=o;if(m.HasProperty("_BumpMap"))m.SetTextureOffset("_BumpMap",o);}
                if (bob)
                {
                    // Moves and turns the rig by the same delta the shell has made since
                    // Initialize, relative to the mount.
                    Rig.transform.localPosition = baseRigPosition + mount.InverseTransformPoint(bob.position) - initialBobPosition;
                    Quaternion relative = Quaternion.Inverse(mount.rotation) * bob.rotation;
                    Rig.transform.localRotation = relative * Quaternion.Inverse(initialBobRotation) * baseRigRotation;
                }
                if (DoorSource)
                {
                    // Converts the door's world-height change into the rig's local space. For
                    // example, at scale 2 a 2-unit rise becomes a 1-unit local shift, which
                    // matches doorBase.
                    Vector3 w=Rig.transform.InverseTransformVector(Vector3.up*(DoorSource.position.y-closedDoorY));
                    for (int i=0;i<Rig.DoorParts.Count;i++)
                        Rig.DoorParts[i].localPosition = doorBase[i] + w;
                    if (doorCollider) doorCollider.transform.localPosition = doorColliderBase+w;
                }
            }
            catch (Exception e)
            {
                // Marks the instance failed before restoring, so the guard stops further frames.
                Failed = true; ElephantTruckPlugin.Instance.Report(e); Restore();
            }
        }

        public void Restore()
        {
            // The restored flag makes repeated calls harmless, whether they come from failure,
            // OnDestroy or plugin shutdown. Clearing Initialized stops LateUpdate.
            if (restored) return; restored = true; Initialized=false;
            if (OriginalRenderers != null) for (int i = 0; i < OriginalRenderers.Length; i++) if(OriginalRenderers[i])OriginalRenderers[i].forceRenderingOff = originalForced[i];
            if (interior != null) interior.Restore();
            foreach(DevicePose p in devicePoses) if(p.Transform){p.Transform.localPosition=p.Position;p.Transform.localRotation=p.Rotation;}
            if (Rig) Destroy(Rig.gameObject);
        }

        private void OnDestroy()
        {
            Restore();
        }

        /// <summary>
        /// Builds a slash-joined path that excludes root. For example, Mesh/A/B relative to Mesh
        /// gives "A/B". A transform outside root climbs up to the scene root.
        /// </summary>
        internal static string RelativePath(Transform t, Transform root)
        {
            string path = t.name;
            while (t.parent && t.parent != root) { t=t.parent; path = t.name + "/" + path; }
            return path;
        }

        /// <summary>
        /// Searches the parent itself and every descendant, inactive ones included, and returns the
        /// first exact name match in hierarchy order.
        /// </summary>
        internal static Transform FindNamed(Transform parent, string name)
        {
            foreach(Transform t in parent.GetComponentsInChildren<Transform>(true))
                if(t.name==name)return t; return null;
        }
    }
}
