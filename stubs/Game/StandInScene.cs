// Stand-in for the game's scenes: the menu truck, the gameplay truck, the shop button podium
// prefab and the run's managers and local player, built with the names the plug-in looks up.
// The example and the tests share it.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Build makes a root Game object that carries the run managers and UI singletons. It fills
/// RunManager with one level, whose extraction modules hold the shop podium prefab, plus shop,
/// lobby and menu levels, and points levelCurrent at the one the context names; any other context
/// falls to the gameplay level. The menu context adds a landscape scroller and returns the animated
/// menu truck; the others add a LevelGenerator and the local player and return the gameplay truck.
/// Part names a child and sets its local position. Only when given a size does it add a box mesh, a
/// renderer with the shared grey paint unless another material is passed, and optionally a matching
/// box collider. The podium is flagged as a prefab, so its tree belongs to no scene and Host.Step
/// and FindObjectsOfType skip it. FacePanel sets the avatar 1.2 below a point 1.2 along the panel's
/// forward from the button centre, and turns the camera to look from there at that centre.
/// </summary>
public static class StandInScene
{
    /// <summary>Builds the managers and the truck of one context: menu, level, shop or lobby.</summary>
    public static GameObject Build(string context, int localActor = 1)
    {
        var game = new GameObject("Game");
        var run = game.AddComponent<RunManager>();
        game.AddComponent<ItemManager>();
        game.AddComponent<GameDirector>();
        game.AddComponent<ItemInfoUI>();
        game.AddComponent<Aim>();
        var level = ScriptableObject("Level - Manor");
        level.ModulesExtraction1.Add(new PrefabRef { Prefab = ShopPodium() });
        run.levels.Add(level);
        run.levelShop.Add(ScriptableObject("Level - Shop"));
        run.levelLobby = ScriptableObject("Level - Lobby");
        run.levelMainMenu = ScriptableObject("Level - Main Menu");
        run.levelCurrent = context == "menu" ? run.levelMainMenu : context == "shop" ? run.levelShop[0] : context == "lobby" ? run.levelLobby : level;
        if (context == "menu") { game.AddComponent<TruckLandscapeScroller>(); return MenuTruck(); }
        game.AddComponent<LevelGenerator>();
        Player(localActor);
        return GameplayTruck();
    }

    static Level ScriptableObject(string name) => new Level { name = name };

    static Transform Part(Transform parent, string name, Vector3 position, Vector3? size = null, Material material = null, bool collider = false)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = position;
        if (size is Vector3 box)
        {
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(name, Vector3.zero, box);
            go.AddComponent<MeshRenderer>().sharedMaterial = material ?? Grey;
            if (collider) go.AddComponent<BoxCollider>().size = box;
        }
        return go.transform;
    }

    static Material grey;
    static Material Grey => grey ? grey : grey = new Material(Shader.Find("Standard")) { name = "Truck paint" };

    /// <summary>The main menu's driving truck.</summary>
    public static GameObject MenuTruck()
    {
        var truck = new GameObject("Truck Menu");
        truck.AddComponent<TruckMenuAnimated>();
        Transform chassis = Part(truck.transform, "[BASE]", Vector3.zero);
        Part(chassis, "[WHEEL MIDDLE FRONT LEFT]", new Vector3(0f, 0.9f, 1.2f), new Vector3(0.4f, 1.8f, 1.8f));
        Part(chassis, "[MIDDLE SHELL]", new Vector3(0f, 1.2f, 0f), new Vector3(8f, 3f, 3f),
            new Material(Shader.Find("Standard")) { name = "Truck Glass Not Transparent" });
        return truck;
    }

    /// <summary>The gameplay truck with its devices, shelf and item slots.</summary>
    public static GameObject GameplayTruck()
    {
        var truck = new GameObject("Truck");
        Transform t = truck.transform, mesh = Part(t, "Mesh", Vector3.zero);
        Part(mesh, "Truck Shell Middle", new Vector3(0f, 2f, 0f), new Vector3(8f, 3f, 3.4f));
        Part(mesh, "Truck Windows", new Vector3(3.8f, 2.5f, 0f), new Vector3(0.1f, 1f, 2.8f),
            new Material(Shader.Find("Standard")) { name = "Truck glass" });
        Transform colliders = Part(mesh, "Truck Body Collider", Vector3.zero).gameObject.transform;
        colliders = Part(colliders, "Colliders", Vector3.zero);
        Part(colliders, "Floor", new Vector3(0f, 0.6f, 0f), new Vector3(8f, 0.2009166f, 3f), null, true)
            .gameObject.AddComponent<MaterialSurface>();
        Part(colliders, "Ceiling", new Vector3(0f, 3.5f, 0f), new Vector3(8f, 0.2f, 3f), null, true);
        Part(mesh, "Truck Ramp", new Vector3(-4.5f, 0.4f, 0f), new Vector3(1f, 0.1f, 2.6f), null, true);
        Part(Part(mesh, "GameObject", Vector3.zero), "Interior Lamp", new Vector3(0f, 3.3f, 0f), new Vector3(0.3f, 0.1f, 0.3f));
        Part(Part(mesh, "Truck Interior", Vector3.zero), "Ceiling cabinet colliders", new Vector3(1f, 3.2f, 1f), new Vector3(2f, 0.5f, 0.8f), null, true);
        Part(t, "Truck Door", new Vector3(-10.15f, 0f, 0f), new Vector3(0.2f, 3f, 3f), null, true).gameObject.AddComponent<TruckDoor>();

        Transform screen = Part(t, "Truck Screen Text", new Vector3(3f, 2.5f, 0.8f), new Vector3(0.6f, 0.4f, 0.05f));
        screen.gameObject.AddComponent<TruckScreenText>();
        screen.gameObject.AddComponent<PhotonView>().ViewID = 1007;
        Part(screen, "Static Grab Collider", new Vector3(0f, -0.3f, 0.1f)).gameObject.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.2f, 0.2f);
        Part(t, "Truck Screen Holder", new Vector3(3f, 2.9f, 0.8f), new Vector3(0.2f, 0.4f, 0.2f));
        Part(t, "Screen Back Collider", new Vector3(3f, 2.5f, 0.75f), new Vector3(0.6f, 0.4f, 0.02f), null, true);

        Transform lamps = Part(t, "Truck Healer / Lamps", new Vector3(0f, 3.3f, 0f));
        Part(lamps, "Truck Lamp", new Vector3(1.5f, 0f, 0f), new Vector3(0.3f, 0.1f, 0.3f)).gameObject.AddComponent<Light>();
        Part(lamps, "Truck Lamp (1)", new Vector3(-1.5f, 0f, 0f), new Vector3(0.3f, 0.1f, 0.3f)).gameObject.AddComponent<Light>();
        Part(Part(t, "cctv", new Vector3(3.5f, 3.2f, 1.3f)), "cctv camera", Vector3.zero, new Vector3(0.2f, 0.2f, 0.3f));
        Part(Part(t, "cctv (1)", new Vector3(3.5f, 3.2f, -1.3f)), "cctv camera (1)", Vector3.zero, new Vector3(0.2f, 0.2f, 0.3f));

        Transform charger = Part(t, "Charging Station New", new Vector3(2f, 0.7f, -1.2f));
        Transform updated = Part(charger, "Updated Mesh", Vector3.zero);
        Transform pan = Part(updated, "Charging Station Base 1", Vector3.zero);
        pan.gameObject.AddComponent<MeshFilter>().sharedMesh = ChargingPan();
        pan.gameObject.AddComponent<MeshRenderer>().sharedMaterial = Grey;
        Transform rails = Part(updated, "colliders", Vector3.zero);
        for (int i = 2; i <= 6; i++)
            Part(rails, "Collider (" + i + ")", new Vector3(0.3f * (i - 4), 0.05f, 0f), new Vector3(0.1f, 0.1f, 1f), null, true);
        Part(updated, "Charging Station Coil", new Vector3(0f, 0.6f, 0f), new Vector3(0.3f, 0.3f, 0.3f));
        Part(charger, "Charge Area", new Vector3(0f, 0.3f, 0f)).gameObject.AddComponent<BoxCollider>().isTrigger = true;
        Part(t, "Number Screen", new Vector3(3.9f, 2.8f, 0f), new Vector3(0.05f, 0.3f, 0.5f));
        Part(t, "Snow Vehicle Back Glass", new Vector3(-4f, 2.2f, 0f), new Vector3(0.05f, 1f, 2.8f), null, true);

        Transform room = Part(t, "Truck Room Volume", new Vector3(0f, 2f, 0f));
        room.gameObject.AddComponent<RoomVolume>().Truck = true;
        var volume = room.gameObject.AddComponent<BoxCollider>();
        volume.size = new Vector3(8f, 3f, 3f);
        volume.isTrigger = true;

        Transform table = Part(t, "Truck Table", new Vector3(2.5f, 0.7f, 1f));
        Transform shelf = Part(table, "Truck Item Shelf", Vector3.zero);
        shelf.gameObject.AddComponent<MeshFilter>().sharedMesh = ItemShelf();
        shelf.gameObject.AddComponent<MeshRenderer>().sharedMaterial = Grey;
        Part(table, "Cube (30)", new Vector3(-1.45f, 0.2f, 0f), new Vector3(0.4f, 0.4f, 1f), null, true);
        Part(table, "Jump Surface Hidden", new Vector3(-1.45f, 0.4f, 0f));
        Part(Part(table, "Navmesh", Vector3.zero), "Mid Angled End", new Vector3(-1.45f, 0.4f, 0f));
        Part(Part(table, "Player Collision", Vector3.zero), "End", new Vector3(-1.45f, 0.4f, 0f), new Vector3(0.4f, 0.4f, 1f), null, true);
        Part(table, "Item Volume Shelf", new Vector3(0.5f, 1.53f, 0f)).gameObject.AddComponent<ItemVolume>();
        Transform items = Part(t, "Items", Vector3.zero);
        Part(items, "Item Volume Low", new Vector3(2.5f, 1.2f, 0.5f)).gameObject.AddComponent<ItemVolume>();
        Part(items, "Item Volume High", new Vector3(2.0f, 2.2f, 1.5f)).gameObject.AddComponent<ItemVolume>();
        Part(items, "Item Volume Cab", new Vector3(-2f, 1.2f, 0f)).gameObject.AddComponent<ItemVolume>();
        return truck;
    }

    /// <summary>A 16-bit strip pan whose 78 front vertices lie low on the negative z side.</summary>
    static Mesh ChargingPan()
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        for (int i = 0; i < 78; i++) { vertices.Add(new Vector3(i / 77f - 0.5f, 0f, -0.5f)); vertices.Add(new Vector3(i / 77f - 0.5f, 0f, 0.5f)); }
        for (int i = 0; i < 77; i++) triangles.AddRange(new[] { 2 * i, 2 * i + 1, 2 * i + 2, 2 * i + 1, 2 * i + 3, 2 * i + 2 });
        var mesh = new Mesh { name = "Charging Station Base", vertices = vertices.ToArray(), uv = new Vector2[vertices.Count] };
        mesh.triangles = triangles.ToArray();
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>A 16-bit shelf: a top board plus a step spanning x −1.647…−1.2461 at its back.</summary>
    static Mesh ItemShelf()
    {
        var v = new List<Vector3>(); var t = new List<int>(); var uv = new List<Vector2>();
        Mesh.AddBox(v, t, uv, new Vector3(0f, 0.5f, 0f), new Vector3(2.4f, 0.1f, 4.8f));
        Mesh.AddBox(v, t, uv, new Vector3(-1.45f, 0.2f, 0f), new Vector3(0.4f, 0.4f, 4.8f));
        var mesh = new Mesh { name = "Truck Item Shelf", vertices = v.ToArray(), uv = uv.ToArray() };
        mesh.triangles = t.ToArray();
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>The shop's extraction podium as a level prefab, outside every scene.</summary>
    public static GameObject ShopPodium()
    {
        var podium = new GameObject("Shop Extraction Point") { isPrefab = true };
        var point = podium.AddComponent<ExtractionPoint>();
        point.shopStation = Part(podium.transform, "Shop Station", Vector3.zero);
        Part(Part(point.shopStation, "Extraction Point Side Button", Vector3.zero), "Button Base", Vector3.zero, new Vector3(0.3f, 0.05f, 0.3f));
        Transform mount = Part(point.shopStation, "Button Mount", Vector3.zero);
        var box = mount.gameObject.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.06f, 0f);
        box.size = new Vector3(0.22f, 0.12f, 0.22f);
        point.shopButton = Part(mount, "Shop Button", new Vector3(0f, 0.05f, 0f), new Vector3(0.18f, 0.06f, 0.18f),
            new Material(Shader.Find("Standard")) { name = "Shop button red" });
        point.buttonPressAnimationCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.5f, 0.5f), new Keyframe(1f, 1f));
        return podium;
    }

    /// <summary>The local player's avatar, owned by localActor, with its camera 1.2 above.</summary>
    public static PlayerAvatar Player(int localActor)
    {
        var body = new GameObject("Player Avatar");
        var avatar = body.AddComponent<PlayerAvatar>();
        body.AddComponent<PhotonView>().OwnerActorNr = localActor;
        body.AddComponent<PlayerController>();
        avatar.localCamera = Part(body.transform, "Local Camera", Vector3.up * 1.2f).gameObject.AddComponent<PlayerLocalCamera>();
        return PlayerAvatar.instance = avatar;
    }

    /// <summary>Stands the local player 1.2 in front of a button collider, looking at its centre.</summary>
    public static void FacePanel(Collider button, Transform panel)
    {
        Vector3 center = button.bounds.center, eye = center + panel.forward * 1.2f;
        Transform avatar = PlayerAvatar.instance.transform, look = PlayerAvatar.instance.localCamera.transform;
        avatar.position = eye - Vector3.up * 1.2f;
        look.rotation = Quaternion.LookRotation(center - eye, Vector3.up);
    }
}
