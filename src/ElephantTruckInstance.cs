/*
 * Replaces the truck's stock visuals with an elephant rig made from the plugin's asset. Initialize
 * scales and places the rig against a dock point and hides the stock renderers through
 * forceRenderingOff. Outside the menu it also applies the interior and moves the cabin devices
 * into the rig. Every moved device has its local pose appended to devicePoses first, and generated
 * meshes and materials go into the rig's owned lists. LateUpdate keeps the stock renderers hidden,
 * drives track speed and texture scroll, and follows the shell's bob. On an exception it sets
 * Failed and calls Restore, which runs once and also runs from OnDestroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EvdaVan;

public sealed class ElephantTruckInstance : MonoBehaviour
{
    /// <summary>
    /// Parallel to OriginalRenderers: entry i holds the forceRenderingOff value renderer i had
    /// before Initialize forced it on. Restore depends on both lists keeping the same order.
    /// </summary>
    readonly List<bool> originalForced = new List<bool>();
    /// <summary>
    /// Converts the wheel's measured rotation per frame into linear speed in LateUpdate.
    /// </summary>
    float wheelRadius = 1.85f;
    /// <summary>
    /// Set only after FitChargingPan swaps in the widened mesh. If the fit is skipped it stays
    /// null, and RestoreChargingPan then does nothing.
    /// </summary>
    MeshFilter panFilter;
    Mesh stockPan;
    /// <summary>
    /// Built lazily by the first olive or non-olive Hardware call, then shared by every later piece
    /// of that kind.
    /// </summary>
    Material steel, enamel;
    ElephantLandmarks landmarks;
    ElephantInterior.State interior;
    Vector3 localDock;
    /// <summary>
    /// restored makes Restore run at most once, however many times it is called.
    /// </summary>
    bool isMenu, travelling, restored;
    /// <summary>
    /// wheel and bob are looked up only in the menu, so track measuring and bob following happen
    /// only there.
    /// </summary>
    Transform wheel, bob, mount;
    Quaternion previousWheel, initialBobRotation, baseRigRotation;
    Vector3 initialBobPosition, baseRigPosition;
    TruckLandscapeScroller landscape;

    /// <summary>
    /// Measures the elephant's width in world units from the track mesh's x bounds times its lossy
    /// x scale. Dividing by the charger base's lossy z scale gives charger-local units, and a fixed
    /// constant is subtracted. For example, width 3 and scale z 2 give extra = 1.5 − 1.0723647 ≈
    /// 0.428. If the result is zero or negative, the stock pan is kept.
    /// </summary>
    void FitChargingPan(Transform charger)
    {
        var track = Rig.transform.Find("Green elephant - beh_lower_control");
        var mesh = charger.Find("Updated Mesh/Charging Station Base 1");
        var colliders = charger.Find("Updated Mesh/colliders");
        if (!track || !mesh || !colliders) return;
        var trackFilter = track.GetComponent<MeshFilter>();
        var source = mesh.GetComponent<MeshFilter>();
        if (!trackFilter || !trackFilter.sharedMesh || !source || !source.sharedMesh) return;
        var sideBars = new[]
        {
            colliders.Find("Collider (2)"), colliders.Find("Collider (4)"), colliders.Find("Collider (5)"), colliders.Find("Collider (6)")
        };
        var center = colliders.Find("Collider (3)");
        if (!center) return;
        // Any missing side bar aborts before anything has been changed.
        foreach (var rail in sideBars) if (!rail) return;
        float elephantWidth = trackFilter.sharedMesh.bounds.size.x * track.lossyScale.x;
        float extra = elephantWidth / mesh.lossyScale.z - 1.0723647f;
        if (extra <= 0f) return;

        var wide = new Mesh { name = "Charging station - wide pan" };
        ushort[] stockTriangles;
        Vector3[] vertices;
        // CopyBuffers fills the new mesh from the stock one and returns its triangle indices.
        // Vertices with y below 0.2 on the negative z side are pushed further out by extra.
        try
        {
            stockTriangles = ElephantDeviceMesh.CopyBuffers(source.sharedMesh, wide);
            vertices = wide.vertices;
            int changed = 0;
            for (int i = 0; i < vertices.Length; i++)
                if (vertices[i].y < 0.2f && vertices[i].z < 0f) { vertices[i].z -= extra; changed++; }
            // Any count other than the expected one means the mesh is not the known shape. The
            // catch then destroys the new mesh and leaves the stock one in place.
            if (changed != 78) throw new InvalidOperationException("Unrecognized charging pan");
            wide.vertices = vertices;
            // Triangles are set again after the vertex edit, converted from ushort to int.
            wide.SetTriangles(Array.ConvertAll(stockTriangles, n => (int)n), 0);
        }
        catch (Exception exception)
        {
            UnityEngine.Object.Destroy(wide);
            Debug.LogWarning("[Elephant Truck] Keeping original charging pan: " + exception.Message);
            return;
        }

        // The stock mesh is remembered before the swap so RestoreChargingPan can undo it. The wide
        // mesh is handed to the rig's owned list.
        panFilter = source;
        stockPan = source.sharedMesh;
        Rig.OwnedMeshes.Add(wide);
        source.sharedMesh = wide;

        // The centre collider moves forward by extra, while the side bars and charge area are
        // stretched to match the wider pan.
        SaveDevice(center);
        center.localPosition += Vector3.forward * extra;
        foreach (var rail in sideBars) ExtendChargingSurface(rail, extra);
        var chargeArea = charger.Find("Charge Area");
        if (chargeArea) ExtendChargingSurface(chargeArea, extra);
    }

    /// <summary>
    /// Grows local z scale by extra and shifts the section by half of extra. For a section one unit
    /// long on z, that keeps one end fixed and extends the other end. For example, scale 1→1.4 with
    /// the position moved +0.2.
    /// </summary>
    void ExtendChargingSurface(Transform section, float extra)
    {
        SaveDevice(section);
        section.localScale += Vector3.forward * extra;
        section.localPosition += Vector3.forward * (0.5f * extra);
    }

    void RestoreChargingPan()
    {
        if (panFilter) panFilter.sharedMesh = stockPan;
    }

    /// <summary>
    /// Maps a point given in the source asset's space through SourcePoint and then the rig
    /// transform to world space. Placements made with it therefore follow the rig's scale, yaw and
    /// offset.
    /// </summary>
    Vector3 CabinPoint(float x, float y, float z)
    {
        return Rig.transform.TransformPoint(Rig.SourcePoint(new Vector3(x, y, z)));
    }

    /// <summary>
    /// The shelf is fitted first. PlaceTaxman throws if its grab collider is missing, and that
    /// exception leaves Initialize. SyncTransforms pushes the moved transforms to the physics
    /// colliders now rather than at the next simulation step.
    /// </summary>
    void PlaceDevices()
    {
        ElephantShelf.Fit(transform, landmarks);
        PlaceTaxman();
        PlaceCeilingFixtures();
        PlaceCamera("cctv", 4.3f, CabinPoint(-1f, 4.25f, -5.5f));
        PlaceCamera("cctv (1)", 3.55f, CabinPoint(.45f, 3.65f, -2.7f));
        PlaceCharger();
        PlaceCounter();
        Physics.SyncTransforms();
    }

    /// <summary>Native Taxman screen, holder and fixed grab collider, raised as one intact device.</summary>
    void PlaceTaxman()
    {
        var text = GetComponentInChildren<TruckScreenText>(true);
        var root = text ? text.transform : null;
        var grab = root ? FindNamed(root, "Static Grab Collider") : null;
        var control = grab ? grab.GetComponent<BoxCollider>() : null;
        if (!control) throw new InvalidOperationException("Native Taxman grab control is missing");
        // The grab box's world centre is the pivot. Each moved part is scaled about it by
        // ExtractScale and turned, so screen, holder and back collider keep their arrangement.
        Vector3 pivot = grab.TransformPoint(control.center);
        // The pivot lands on this cabin point, raised along the rig's up axis by
        // ExtractControlRaise.
        Vector3 target = CabinPoint(0f, 5.91f, -12.61f) + Rig.transform.up * ExtractControlRaise;
        Quaternion displayPitch = transform.rotation * Quaternion.Euler(0f, 0f, 18f);
        // The rotation that takes the screen root from its current rotation to the truck rotation
        // pitched 18° about z. It is applied to every moved part.
        Quaternion rotate = displayPitch * Quaternion.Inverse(root.rotation);
        // Only direct children of the truck are checked, so the root matches only when it is
        // itself a direct child.
        foreach (Transform child in transform)
        {
            if (child == root || child.name.StartsWith("Truck Screen Holder", StringComparison.Ordinal) || child.name.StartsWith("Screen Back Collider", StringComparison.Ordinal))
            {
                SaveDevice(child);
                // A part 0.5 from the pivot ends 0.59 from the target, because the offset is
                // scaled by 1.18 before rotating.
                child.position = target + rotate * ((child.position - pivot) * ExtractScale);
                child.rotation = rotate * child.rotation;
                child.localScale *= ExtractScale;
                if (child.name.StartsWith("Truck Screen Holder", StringComparison.Ordinal))
                {
                    // The holder's rig-local position, nudged 0.08 back on z, anchors the flange
                    // and hanger.
                    var source = Rig.transform.InverseTransformPoint(child.position);
                    source.z -= 0.08f;
                    Hardware("Taxman roof flange", PrimitiveType.Cube, new Vector3(source.x, 10.8619995f, source.z), new Vector3(0.73f, 0.11f, 0.56f), Quaternion.identity, true);
                    // The hanger spans from the holder height up to 10.907. For example, holder y
                    // 7 gives a centre of (7+10.907)/2−0.05 = 8.9035 and a height of 3.967.
                    Hardware("Taxman hanger", PrimitiveType.Cube, new Vector3(source.x, (source.y + 10.907f) * 0.5f - 0.05f, source.z), new Vector3(0.4f, 10.907f - source.y + 0.06f, 0.32f), Quaternion.identity, false);
                }
            }
        }
        // Computed after the screen move, from fixed cabin coordinates.
        ScreenStandingPoint = CabinPoint(0f, 2.057425f, -10.65f);
        ScreenCatwalkPoint = CabinPoint(2.92f, 6.312f, -10.55f);
    }

    /// <summary>Relocate the lamp fixture and its lamps into the cabin.</summary>
    void PlaceCeilingFixtures()
    {
        // Unlike the Taxman screen, a missing fixture is skipped silently.
        var fixture = FindNamed(transform, "Truck Healer / Lamps");
        if (!fixture) return;
        SaveDevice(fixture);
        fixture.position = CabinPoint(0f, 10.92f, -6f);
        foreach (Transform lamp in fixture)
        {
            if (!lamp.name.StartsWith("Truck Lamp", StringComparison.Ordinal)) continue;
            SaveDevice(lamp);
            // The lamp is classified after the fixture moves, by its rig-local z against −6, which
            // is the fixture's new z. Rear lamps go to a lower side point and tilt 52° about the
            // rig's right axis. The others hang at the front ceiling point.
            bool rear = Rig.transform.InverseTransformPoint(lamp.position).z < -6f;
            if (rear)
            {
                lamp.position = CabinPoint(1.9f, 5.955f, 2.83f);
                lamp.rotation = Quaternion.AngleAxis(52f, Rig.transform.right) * lamp.rotation;
            }
            else lamp.position = CabinPoint(0f, 10.92f, -3.33f);
        }
    }

    /// <summary>
    /// x selects the spot along the rig's x axis, while height and depth are fixed. The holder
    /// takes the rig rotation with −90° yaw and −90° roll.
    /// </summary>
    void PlaceCamera(string name, float x, Vector3 target)
    {
        var holder = transform.Find(name);
        if (!holder) return;
        SaveDevice(holder);
        holder.position = CabinPoint(x, 11.197f, -13.55f);
        Quaternion toElephantSurface = Quaternion.Euler(0f, -90f, 0f);
        holder.rotation = Rig.transform.rotation * toElephantSurface * Quaternion.Euler(0f, 0f, -90f);
        var wall = holder.Find("cctv camera");
        if (wall)
        {
            SaveDevice(wall);
            // The trailing −90° yaw is appended after LookRotation, so the camera's local +X axis,
            // not its forward axis, points at the target.
            wall.rotation = Quaternion.LookRotation(target - wall.position, Rig.transform.up) * toElephantSurface;
        }
        var ceiling = holder.Find("cctv camera (1)");
        if (ceiling)
        {
            SaveDevice(ceiling);
            ceiling.localPosition = new Vector3(.31f, -.065f, .136f);
            // The ceiling camera gets a fixed offset inside the holder and then aims at a point on
            // the upper deck height.
            Vector3 down = CabinPoint(3.85f, landmarks.upperDeckY, -5.5f);
            ceiling.rotation = Quaternion.LookRotation(down - ceiling.position, Rig.transform.up) * toElephantSurface;
        }
    }

    /// <summary>
    /// Rotation, scale and position are set before FitChargingPan because that method reads the
    /// charger's lossy scale. The emitter pieces take the coil's rig-local x and z at fixed
    /// heights.
    /// </summary>
    void PlaceCharger()
    {
        var device = transform.Find("Charging Station New");
        if (!device) return;
        SaveDevice(device);
        device.rotation = Rig.transform.rotation * Quaternion.Euler(0f, 90f, 0f);
        device.localScale *= ChargingScale;
        device.position = CabinPoint(-2.9f, 2.651f, -0.365f);
        FitChargingPan(device);
        var coil = device.Find("Updated Mesh/Charging Station Coil");
        if (!coil) return;
        var c = Rig.transform.InverseTransformPoint(coil.position);
        Hardware("Emitter flange", PrimitiveType.Cylinder, new Vector3(c.x, 6.263f, c.z), new Vector3(.98f, .055f, .98f), Quaternion.identity, true);
        Hardware("Emitter socket", PrimitiveType.Cylinder, new Vector3(c.x, 6.18f, c.z), new Vector3(.7f, .07f, .7f), Quaternion.identity, false);
    }

    /// <summary>
    /// The wall point is in the rig's own local space, without SourcePoint mapping. The round
    /// monitor is built at the same point and yaw.
    /// </summary>
    void PlaceCounter()
    {
        var counter = transform.Find("Number Screen");
        if (!counter) return;
        SaveDevice(counter);
        Vector3 wall = new Vector3(-1.37f, 9.54f, 13.25f);
        Quaternion skew = Quaternion.Euler(0f, 196f, 0f);
        counter.position = Rig.transform.TransformPoint(wall);
        counter.rotation = Rig.transform.rotation * skew;
        counter.localScale *= CounterScale;
        BuildRoundMonitor(wall, skew);
    }

    /// <summary>
    /// The two materials use the Standard shader and are made once each. They are registered as
    /// owned by the rig.
    /// </summary>
    void Hardware(string label, PrimitiveType shape, Vector3 center, Vector3 size, Quaternion rotation, bool olive)
    {
        var finish = olive ? enamel : steel;
        if (!finish)
        {
            finish = new Material(Shader.Find("Standard"))
            {
                color = olive ? new Color(.23f, .28f, .17f) : new Color(.09f, .115f, .13f)
            };
            finish.SetFloat("_Metallic", .42f);
            finish.SetFloat("_Glossiness", .31f);
            Rig.OwnedMaterials.Add(finish);
            if (olive) enamel = finish; else steel = finish;
        }
        Hardware(label, shape, center, size, rotation, finish);
    }

    /// <summary>
    /// The piece is parented with worldPositionStays false, so centre, size and rotation are
    /// rig-local. Destroy takes effect only at the end of the frame, so the collider is disabled
    /// first to keep it out of physics until then.
    /// </summary>
    void Hardware(string label, PrimitiveType shape, Vector3 center, Vector3 size, Quaternion rotation, Material finish)
    {
        var piece = GameObject.CreatePrimitive(shape);
        piece.name = label;
        piece.transform.SetParent(Rig.transform, false);
        piece.transform.localPosition = center;
        piece.transform.localScale = size;
        piece.transform.localRotation = rotation;
        piece.GetComponent<Renderer>().sharedMaterial = finish;
        var c = piece.GetComponent<Collider>();
        c.enabled = false;
        UnityEngine.Object.Destroy(c);
    }

    /// <summary>Painted blue metalwork with a self-lit phosphor ring, mounted on a swivel wall arm.</summary>
    void BuildRoundMonitor(Vector3 p, Quaternion face)
    {
        // The bezel borrows the main texture of the first rig material named beh_metal. Without
        // one it stays untextured.
        var bezel = MonitorFinish("Monitor blue steel", new Color(.54f, .66f, 1.07f), .35f);
        foreach (var renderer in Rig.AllRenderers)
        {
            var material = renderer.sharedMaterial;
            if (material && material.name == "beh_metal") { bezel.mainTexture = material.mainTexture; break; }
        }
        var seam = MonitorFinish("Monitor gasket", new Color(.036f,.049f,.075f),.08f);
        var wear = MonitorFinish("Monitor worn edge", new Color(.32f,.405f,.49f),.48f);
        var rim = MonitorFinish("Monitor phosphor rim", new Color(.31f,.68f,.8f),.25f);
        rim.EnableKeyword("_EMISSION"); rim.SetColor("_EmissionColor", new Color(.105f,.395f,.51f));
        var monitor = new GameObject("Round monitor housing");
        monitor.transform.SetParent(Rig.transform, false);
        monitor.transform.localPosition = p;
        monitor.transform.localRotation = face;
        var shell = MonitorShell();
        Rig.OwnedMeshes.Add(shell);
        monitor.AddComponent<MeshFilter>().sharedMesh = shell;
        // The material order matches MonitorShell's triangle list indices 0–3.
        monitor.AddComponent<MeshRenderer>().sharedMaterials = new[]{seam,rim,wear,bezel};
        Hardware("Monitor backing", PrimitiveType.Cube, p + face * new Vector3(0f,-.01f,-.104f), new Vector3(.45f,.6f,.186f), face, seam);

        // Corner screws, vents and the wall mount.
        for (int side=-1;side<2;side+=2) for (int row=-1;row<2;row+=2)
        {
            // side and row take ±1, giving four corners. The top and bottom offsets differ.
            var local = new Vector3(side*.249f,row<0?-.341f:.323f,.048f);
            Hardware("Monitor fastener", PrimitiveType.Cylinder, p + face * local, new Vector3(.028f,.004f,.028f), face * Quaternion.Euler(90f,0,0), seam);
            Hardware("Monitor fastener slot", PrimitiveType.Cube, p + face * (local + Vector3.forward * .004f), new Vector3(.016f,.003f,.002f), face * Quaternion.Euler(0,0,32f), wear);
        }
        // Five vents, i = −2…2, spaced 0.034 apart below the screen.
        for (int i=-2;i<3;i++) Hardware("Monitor vent", PrimitiveType.Cube, p + face * new Vector3(.034f*i,-.349f,.048f), new Vector3(.018f,.028f,.003f), face, seam);
        // The plate and anchors are placed by fixed rig-local x and z at the monitor's height, not
        // rotated by face.
        var wallPoint = new Vector3(-.583f, p.y, 13.4f);
        Hardware("Monitor wall plate", PrimitiveType.Cube, wallPoint, new Vector3(.076f,.415f,.315f), Quaternion.identity, bezel);
        for (int i=-1;i<2;i+=2) Hardware("Wall anchor", PrimitiveType.Cylinder, wallPoint + new Vector3(-.04f,i*.154f,0), new Vector3(.056f,.013f,.056f), Quaternion.Euler(0,0,90), wear);
        var swivel = wallPoint + Vector3.left * .089f;
        var outer = new Vector3(-.905f, p.y, 13.17f);
        // The inner knuckle sits 0.213 behind the monitor along the monitor's facing direction.
        var inner = p - face * Vector3.forward * .213f;
        // The arm runs as a chain: wall swivel to outer knuckle, then outer knuckle to the case.
        MonitorLink("Monitor wall arm", swivel, outer, bezel);
        MonitorLink("Monitor case arm", outer, inner, bezel);
        // Each of the three joints gets a knuckle plus collars 0.091 above and below it.
        foreach (var joint in new[]{swivel, outer, inner}) {
            Hardware("Monitor swivel", PrimitiveType.Cylinder, joint, new Vector3(.147f,.113f,.147f), Quaternion.identity, seam);
            for (int i=-1;i<2;i+=2)
                Hardware("Swivel collar", PrimitiveType.Cylinder, joint + Vector3.up * i*.091f, new Vector3(.163f,.014f,.163f), Quaternion.identity, wear);
        }
    }

    /// <summary>One straight arm segment between adjacent swivel knuckles.</summary>
    void MonitorLink(string label, Vector3 a, Vector3 b, Material finish)
    {
        // A cube centred at the midpoint, with z scale equal to the distance and z aligned by
        // LookRotation, so its ends meet both knuckles.
        Hardware(label, PrimitiveType.Cube, (a + b) * .5f, new Vector3(.104f,.13f,(b-a).magnitude), Quaternion.LookRotation(b-a), finish);
    }

    /// <summary>
    /// Each call makes a new material and registers it as owned by the rig.
    /// </summary>
    Material MonitorFinish(string name, Color color, float metal)
    {
        var material = new Material(Shader.Find("Standard")) { name = name, color = color };
        material.SetFloat("_Metallic", metal);
        material.SetFloat("_Glossiness", .31f);
        Rig.OwnedMaterials.Add(material);
        return material;
    }

    /// <summary>Rounded-rectangle shell lofted through profile rings of half width, half height, corner radius and depth.</summary>
    static Mesh MonitorShell()
    {
        // Fifteen rings give fourteen bands between them, one per entry of surface.
        var profile = new[]
        {
            new Vector4(.199f,.276f,.042f,-.006f), new Vector4(.199f,.276f,.042f,.014f),
            new Vector4(.207f,.284f,.050f,.024f), new Vector4(.218f,.295f,.060f,.039f),
            new Vector4(.224f,.301f,.065f,.045f), new Vector4(.226f,.303f,.067f,.047f),
            new Vector4(.273f,.351f,.062f,.047f), new Vector4(.288f,.366f,.074f,.030f),
            new Vector4(.288f,.366f,.074f,-.032f), new Vector4(.281f,.359f,.068f,-.038f),
            new Vector4(.281f,.359f,.068f,-.056f), new Vector4(.286f,.364f,.072f,-.062f),
            new Vector4(.285f,.363f,.072f,-.105f), new Vector4(.244f,.321f,.055f,-.187f),
            new Vector4(.218f,.295f,.044f,-.193f)
        };
        // surface[k] picks the submesh for the band between ring k and ring k+1.
        int[] surface = {0,0,1,2,0,3,3,3,0,0,0,3,3,0};
        var vertices = new Vector3[profile.Length*24];
        var uv = new Vector2[vertices.Length];
        var triangleLists = new List<int>[] { new List<int>(), new List<int>(), new List<int>(), new List<int>() };
        for (int level=0;level<profile.Length;level++)
        {
            var item = profile[level];
            // The lower half recedes as the profile widens.
            float recess = Mathf.Clamp01((item.x - .226f)/.047f)*.029f;
            for (int index=0;index<24;index++)
            {
                // zone 0–3 is the top-right, top-left, bottom-left and bottom-right corner.
                // index%6/5 steps 0…1, so each arc sweeps 90°, and neighbouring zones share an end
                // position.
                int zone=index/6; float angle=(zone+index%6/5f)*Mathf.PI*.5f;
                float x=(zone==0||zone==3?1:-1)*(item.x-item.z)+Mathf.Cos(angle)*item.z;
                float y=(zone<2?1:-1)*(item.y-item.z)+Mathf.Sin(angle)*item.z;
                if (zone>=2) y-=recess;
                int id=level*24+index; vertices[id]=new Vector3(x,y,item.w);
                // A planar projection, shifted by depth so rings at different depths do not share
                // texture rows.
                uv[id]=new Vector2(x+.5f,y+.5f+item.w*.42f);
                if (level!=0)
                {
                    // %24 closes the ring back to its first vertex. Each quad to the previous ring
                    // becomes two triangles.
                    int next=level*24+(index+1)%24; var list=triangleLists[surface[level-1]];
                    list.Add(id-24); list.Add(id); list.Add(next);
                    list.Add(id-24); list.Add(next); list.Add(next-24);
                }
            }
        }
        var mesh = new Mesh { name = "Rounded monitor bezel", vertices = vertices, uv = uv };
        mesh.subMeshCount = triangleLists.Length;
        for (int sub=0;sub<triangleLists.Length;sub++) mesh.SetTriangles(triangleLists[sub], sub);
        // Normals are computed after all submeshes are set, so they cover every band.
        mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
    }

    public bool Initialized { get; private set; }
    public bool Failed { get; internal set; }
    public string Context { get; private set; }
    public ElephantRig Rig { get; private set; }
    public Renderer[] OriginalRenderers { get; private set; }
    /// <summary>
    /// The world position of the dock point found by Initialize.
    /// </summary>
    public Vector3 DockAnchor => transform.TransformPoint(localDock);
    /// <summary>
    /// The world position of the asset's rear landmark, or zero when there is no rig.
    /// </summary>
    public Vector3 RearThreshold => Rig ? Rig.transform.TransformPoint(Rig.SourcePoint(landmarks.Rear)) : Vector3.zero;
    public float FloorError => Mathf.Abs(RearThreshold.y - DockAnchor.y);
    /// <summary>
    /// Only horizontal distance counts. For example, rear (1,2,3) and dock (1,2.1,3.5) give DockGap
    /// 0.5 and FloorError 0.1.
    /// </summary>
    public float DockGap { get { var d = RearThreshold - DockAnchor; d.y = 0f; return d.magnitude; } }
    public float UniformScale { get; private set; }
    public Transform DoorSource { get; private set; }
    /// <summary>
    /// Zero in the menu or before the interior is applied.
    /// </summary>
    public int NewColliderCount => interior != null ? interior.NewColliderCount : 0;
    public int DisabledOriginalColliderCount => interior != null ? interior.OriginalColliderCount : 0;
    public Vector3 ScreenStandingPoint { get; private set; }
    public Vector3 ScreenCatwalkPoint { get; private set; }
    public ElephantRampController Ramp { get; private set; }
    public bool NativeWindshieldGlass { get; private set; }

    const float ExtractScale = 1.18f;
    const float ChargingScale = .608f;
    const float CounterScale = .7f;
    public float ExtractControlRaise => .445f;

    /// <summary>
    /// Uses the door's truck-local position, or a fixed fallback. y is replaced by the top face of
    /// the Floor box collider (centre plus half height), brought back into truck space, with a
    /// constant as fallback.
    /// </summary>
    internal static Vector3 ReadDock(Transform truck, Transform door)
    {
        var point = door ? truck.InverseTransformPoint(door.position) : new Vector3(-10.15f, 0f, 0f);
        var floor = truck.Find("Mesh/Truck Body Collider/Colliders/Floor");
        var box = floor ? floor.GetComponent<BoxCollider>() : null;
        point.y = box ? truck.InverseTransformPoint(floor.TransformPoint(box.center + Vector3.up * box.size.y * .5f)).y : .7009166f;
        return point;
    }

    internal void Initialize(ElephantTruckPlugin plugin, bool menu)
    {
        landmarks = plugin.Landmarks;
        isMenu = menu;
        travelling = menu || SemiFunc.RunIsLobby() || SemiFunc.MenuLevel();
        Context = menu ? "menu" : (SemiFunc.RunIsShop() ? "shop" : (SemiFunc.RunIsLobby() ? "lobby" : "level"));
        landscape = FindObjectOfType<TruckLandscapeScroller>();

        // The asset's rear opening is scaled to 4.5 units. For example, a width of 3 gives a
        // UniformScale of 1.5.
        UniformScale = 4.5f / landmarks.rearOpeningWidth;
        Quaternion yaw = Quaternion.Euler(0f, -90f, 0f);
        float floorY = .7009166f;
        float desiredRearX = -1.8575045f;
        localDock = new Vector3(-10.15f, floorY, 0f);

        if (!isMenu)
        {
            var door = GetComponentInChildren<TruckDoor>(true);
            DoorSource = door ? door.transform : null;
            localDock = ReadDock(transform, DoorSource);
            floorY = localDock.y;
        }
        // For example, floor 0.7009166, rearThresholdY 0.2 and scale 1.5 give rearY ≈ 0.4009 and
        // offsetX ≈ (−1.8575045−0.4009)/1.5 ≈ −1.5056.
        float rearY = floorY - landmarks.rearThresholdY * UniformScale;
        float offsetX = (desiredRearX - rearY) / UniformScale;

        mount = isMenu ? FindNamed(transform, "[BASE]") : transform;
        if (!mount) throw new InvalidOperationException("Truck chassis mount is missing");
        // The asset is handed the mount, offsetX and the cargo floor height to build the rig
        // under.
        Rig = plugin.Asset.Create(mount, offsetX, landmarks.cargoFloorY);
        Rig.transform.localScale = Vector3.one * UniformScale;
        Rig.transform.localRotation = yaw;
        if (isMenu)
        {
            // In the menu, offsetX·UniformScale is also taken off the rig's height.
            Rig.transform.localPosition = new Vector3(-.7f, -.12f - offsetX * UniformScale, 0f);
            wheel = FindNamed(mount, "[WHEEL MIDDLE FRONT LEFT]");
            if (!wheel) wheel = FindNamed(mount, "[WHEEL BACK LEFT]");
            bob = FindNamed(mount, "[MIDDLE SHELL]");
        }
        else Rig.transform.localPosition = localDock - yaw * (Rig.SourcePoint(landmarks.Rear) * UniformScale);
        // The base pose is captured after placement. LateUpdate's bob following adds offsets to
        // it.
        baseRigPosition = Rig.transform.localPosition;
        baseRigRotation = Rig.transform.localRotation;
        if (bob)
        {
            // The bob's start pose is stored in mount space, which is the frame LateUpdate
            // measures in.
            initialBobPosition = mount.InverseTransformPoint(bob.position);
            initialBobRotation = Quaternion.Inverse(mount.rotation) * bob.rotation;
        }
        if (wheel) previousWheel = wheel.localRotation;

        foreach (var renderer in Rig.AllRenderers) renderer.gameObject.layer = isMenu ? gameObject.layer : LayerMask.NameToLayer("Default");
        // Ramps start inactive. When travelling, the dock wings and ribs are hidden too.
        foreach (var ramp in Rig.DockRamps) ramp.SetActive(false);
        if (travelling) foreach (var renderer in Rig.AllRenderers)
            if (renderer.name.StartsWith("Dock sight-screen wing", StringComparison.Ordinal)
                || renderer.name.StartsWith("Dock armor rib", StringComparison.Ordinal))
                renderer.gameObject.SetActive(false);

        // This throws if the native glass material cannot be found, before any stock renderer has
        // been hidden.
        ApplyWindshieldGlass();
        var owned = new List<Renderer>();
        if (isMenu)
        {
            // In the menu, every MeshRenderer under the mount that is not part of the rig is
            // hidden.
            foreach (var renderer in mount.GetComponentsInChildren<MeshRenderer>(true))
                if (!renderer.transform.IsChildOf(Rig.transform)) owned.Add(renderer);
        }
        else
        {
            // Everything under Mesh is hidden except the Mesh/GameObject folder.
            var mesh = transform.Find("Mesh");
            foreach (var renderer in mesh.GetComponentsInChildren<Renderer>(true))
            {
                // Paths are relative to Mesh, so only renderers in its GameObject folder stay
                // visible.
                string path = RelativePath(renderer.transform, mesh);
                if (!path.StartsWith("GameObject/", StringComparison.Ordinal)) owned.Add(renderer);
            }
            if (DoorSource) foreach (var renderer in DoorSource.GetComponentsInChildren<Renderer>(true)) owned.Add(renderer);
            foreach (Transform child in transform)
                if (child.name.StartsWith("Snow Vehicle Back Glass", StringComparison.Ordinal))
                    foreach (var renderer in child.GetComponentsInChildren<Renderer>(true)) owned.Add(renderer);
            // The interior is applied before the devices are placed. Its counts feed the collider
            // properties.
            interior = ElephantInterior.Apply(transform, Rig, UniformScale, DoorSource);
            PlaceDevices();
        }
        Ramp = Rig.gameObject.AddComponent<ElephantRampController>();
        Ramp.Initialize(this, landmarks, !travelling);
        OriginalRenderers = owned.ToArray();
        // Each renderer's previous flag is recorded just before it is forced off, in the same
        // index order.
        foreach (var r in OriginalRenderers) { originalForced.Add(r.forceRenderingOff); r.forceRenderingOff = true; }
        // Set last, so LateUpdate stays idle if Initialize throws partway through.
        Initialized = true;
    }

    readonly List<DevicePose> devicePoses = new List<DevicePose>();
    sealed class DevicePose { internal Transform Transform; internal Vector3 Position, Scale; internal Quaternion Rotation; }
    /// <summary>
    /// A transform must be saved before its first change. Restore replays entries in list order, so
    /// a transform saved twice would end at its later, already changed pose.
    /// </summary>
    void SaveDevice(Transform t)
    {
        devicePoses.Add(new DevicePose { Transform = t, Position = t.localPosition, Rotation = t.localRotation, Scale = t.localScale });
    }

    /// <summary>Gives the elephant's glass a copy of the native Truck glass material.</summary>
    void ApplyWindshieldGlass()
    {
        Material source = null;
        string name = isMenu ? "Truck Glass Not Transparent" : "Truck glass";
        // break leaves only the inner loop, so the last matching stock renderer in scan order
        // supplies the material.
        foreach (var renderer in GetComponentsInChildren<Renderer>(true))
        {
            if (renderer.transform.IsChildOf(Rig.transform)) continue;
            foreach (var material in renderer.sharedMaterials)
                if (material && material.name == name) { source = material; break; }
        }
        if (!source)
        {
            // If no stock renderer carries the material, every loaded material is searched.
            foreach (var material in Resources.FindObjectsOfTypeAll<Material>())
                if (material && material.name == name) { source = material; break; }
        }
        if (!source) throw new InvalidOperationException("Native Truck glass material was not found");
        // Edits apply to a copy rather than the shared native material. Rig renderers whose name
        // contains beh_glass get it, with shadows off.
        var glass = new Material(source) { name = "Elephant windshield - native Truck glass" };
        Rig.OwnedMaterials.Add(glass);
        foreach (var renderer in Rig.AllRenderers)
        {
            if (renderer.name.IndexOf("beh_glass", StringComparison.Ordinal) >= 0)
            {
                renderer.sharedMaterial = glass;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }
        NativeWindshieldGlass = true;
    }

    void LateUpdate()
    {
        if (!Initialized || Failed || !Rig) return;
        try
        {
            // Re-applied every frame, so a change to forceRenderingOff made elsewhere lasts only
            // until this runs.
            foreach (var renderer in OriginalRenderers) if (renderer) renderer.forceRenderingOff = true;
            float speed = 0f;
            if (travelling)
            {
                // The base speed is 3 times the scroller's speed floored at zero, or 3 when there
                // is no scroller.
                speed = 3f * (landscape ? Mathf.Max(0f, landscape.truckSpeed) : 1f);
                // The deltaTime guard avoids dividing by a near-zero frame time.
                if (wheel && Time.deltaTime > .0001f)
                {
                    float angle = Quaternion.Angle(previousWheel, wheel.localRotation);
                    previousWheel = wheel.localRotation;
                    // For example, 5° in 0.02 s gives 0.0873·1.85/0.02 ≈ 8.07. Quaternion.Angle
                    // ignores direction, and the result is capped at 20.
                    float measured = angle * Mathf.Deg2Rad * wheelRadius / Time.deltaTime;
                    if (measured > .01f) speed = Mathf.Clamp(measured, 0f, 20f);
                }
            }
            Rig.Speed = speed;
            // The phase wraps into [0,1). For example, speed 3, dt 0.02 and scale 1.5 move it by
            // −0.0072 per frame, so 0 becomes 0.9928.
            Rig.TrackPhase = Mathf.Repeat(Rig.TrackPhase + speed * Time.deltaTime / UniformScale * -0.18122289f, 1f);
            // The same offset goes to the bump map when the material has one, so normal detail
            // moves with the colour texture.
            for (int i=0;i<Rig.TrackMaterials.Count;i++){var offset=new Vector2(Rig.TrackPhase,0f);var m=Rig.TrackMaterials[i];m.mainTextureOffset=offset;if(m.HasProperty("_BumpMap"))m.SetTextureOffset("_BumpMap",offset);}

            // Follow the shell's bob, measured in mount space.
            if (bob)
            {
                // The bob's position and rotation change since Initialize, measured in mount
                // space, is laid on top of the rig's base pose.
                Rig.transform.localPosition = baseRigPosition
                    + mount.InverseTransformPoint(bob.position) - initialBobPosition;
                Quaternion bobLocalRotation = Quaternion.Inverse(mount.rotation) * bob.rotation;
                Rig.transform.localRotation = bobLocalRotation
                    * Quaternion.Inverse(initialBobRotation) * baseRigRotation;
            }
        }
        catch (Exception e)
        {
            // Failed is set before restoring, so later LateUpdate calls return at once.
            Failed = true;
            ElephantTruckPlugin.Instance.Report(e);
            Restore();
        }
    }

    public void Restore()
    {
        // Also reached from OnDestroy after a failure, which the flag turns into a no-op.
        if (restored) return;
        restored = true;
        Initialized = false;
        // OriginalRenderers is null if Initialize threw before collecting them.
        if (OriginalRenderers != null)
            for (int i = 0; i < OriginalRenderers.Length; i++)
                if (OriginalRenderers[i]) OriginalRenderers[i].forceRenderingOff = originalForced[i];
        if (interior != null) interior.Restore();
        if (Ramp) Ramp.Restore();
        RestoreChargingPan();
        // The shelf was fitted only outside the menu, in PlaceDevices.
        if (!isMenu) ElephantShelf.RestoreFor(transform);
        foreach (var pose in devicePoses)
        {
            if (!pose.Transform) continue;
            pose.Transform.localPosition = pose.Position;
            pose.Transform.localRotation = pose.Rotation;
            pose.Transform.localScale = pose.Scale;
        }
        // The hardware pieces and monitor are children of the rig, so they are destroyed with it.
        if (Rig) Destroy(Rig.gameObject);
    }

    void OnDestroy() { Restore(); }

    internal static Transform FindNamed(Transform parent, string name)
    {
        // The search includes parent itself and inactive objects. The first match in traversal
        // order wins.
        foreach (var t in parent.GetComponentsInChildren<Transform>(true)) if (t.name == name) return t;
        return null;
    }

    /// <summary>
    /// Builds a slash path up to but excluding root, or up to the hierarchy top if root is not an
    /// ancestor. For example, Mesh/GameObject/Lamp relative to Mesh gives "GameObject/Lamp".
    /// </summary>
    internal static string RelativePath(Transform t, Transform root)
    {
        string s = t.name;
        while (t.parent && t.parent != root) { t = t.parent; s = t.name + "/" + s; }
        return s;
    }
}
