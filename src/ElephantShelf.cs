/*
 * Fits the truck's cargo shelf and its item slots to the new interior, and undoes those changes on
 * request. A Harmony postfix runs after the scene's item volumes are collected and returns early
 * when SemiFunc.IsNotMasterClient() is true. For each truck slot volume it calls Fit for that
 * truck, then MoveSlot on the shelf. Fit saves the shelf's original transform on an ElephantShelf
 * component, then rescales and places the shelf, disables ceiling colliders, and may swap in a
 * trimmed mesh and hide step objects. MoveSlot depends on the saved transform, so it only works
 * after Fit, and RestoreFor reverses every recorded change.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EvdaVan;

// Once the scene's item volumes are collected, fit each truck's shelf and
// move the truck's slots onto it.
[HarmonyPatch(typeof(ItemManager), "GetAllItemVolumesInScene")]
static class ElephantShelfSlots
{
    /// <summary>
    /// Exceptions are caught and passed to Report so they do not propagate out of the patched call.
    /// </summary>
    static void Postfix(ItemManager __instance)
    {
        ElephantTruckPlugin plugin = ElephantTruckPlugin.Instance;
        if (!plugin || !plugin.CanFit || SemiFunc.IsNotMasterClient()) return;
        try { PrepareSlots(__instance); }
        catch (Exception e) { plugin.Report(e); }
    }

    static void PrepareSlots(ItemManager manager)
    {
        int moved = 0, truckSlots = 0;
        foreach (ItemVolume volume in manager.itemVolumes) {
            // Volumes under an ItemAttributes belong to an item rather than a truck slot, so they
            // are skipped.
            if (!volume || volume.GetComponentInParent<ItemAttributes>())
                continue;
            Transform slot = volume.transform;
            Transform truck = ElephantTruckPlugin.FindGameplayRoot(slot);
            if (!truck) continue;
            Transform shelf = truck.Find("Truck Table");
            Transform items = truck.Find("Items");
            // Only volumes under the shelf itself or under the truck's Items group count as shelf
            // slots.
            if (!shelf || (!slot.IsChildOf(shelf) && (!items || !slot.IsChildOf(items))))
                continue;
            truckSlots++;
            // Fit returns at once when the shelf already has an ElephantShelf, so a truck is
            // fitted once even though this runs per slot.
            ElephantShelf.Fit(truck, ElephantTruckPlugin.Instance.Landmarks);
            ElephantShelf fitted = shelf.GetComponent<ElephantShelf>();
            if (fitted && fitted.MoveSlot(slot))
                moved++;
        }
        // Slots were moved by setting transforms directly, so this pushes the new poses to physics
        // straight away.
        if (truckSlots > 0) Physics.SyncTransforms();
        Debug.Log("[Elephant Truck] Early shelf fit: " + moved + " moved, " + truckSlots +
                  " truck slots, " + manager.itemVolumes.Count + " total volumes.");
    }
}

internal sealed class ElephantShelf : MonoBehaviour
{
    /// <summary>
    /// Maps each moved slot to its world pose before the move, for RestoreFor; it also stops a slot
    /// being moved twice.
    /// </summary>
    readonly Dictionary<Transform, Pose> slots = new Dictionary<Transform, Pose>();
    /// <summary>
    /// Only objects that were active at fit time are recorded, so restoring reactivates nothing
    /// that was already hidden.
    /// </summary>
    readonly List<GameObject> removedSteps = new List<GameObject>();
    readonly List<Collider> displacedCeiling = new List<Collider>();
    /// <summary>
    /// Shelf-mesh local x that the trimmed back face is flattened to; Fit also uses it to find the
    /// shelf's back.
    /// </summary>
    const float BackFace = -1.24511f;
    Vector3 originalPosition, originalScale;
    Quaternion originalRotation;
    MeshFilter shelfFilter;
    Mesh stockMesh, fittedMesh;

    internal static void Fit(Transform truck, ElephantLandmarks landmarks)
    {
        Transform shelf = truck.Find("Truck Table");
        if (!shelf || shelf.GetComponent<ElephantShelf>()) return;
        Transform child = shelf.Find("Truck Item Shelf");
        MeshFilter filter = child ? child.GetComponent<MeshFilter>() : null;
        if (!filter || !filter.sharedMesh) return;
        TruckDoor door = truck.GetComponentInChildren<TruckDoor>(true);
        Vector3 dock = ElephantTruckInstance.ReadDock(truck, door ? door.transform : null);
        // Converts landmark units to world units, for example a rearOpeningWidth of 3 gives 1.5.
        float worldScale = 4.5f / landmarks.rearOpeningWidth;
        Vector3 scale = Vector3.Scale(shelf.localScale, new Vector3(0.72f, 0.85f, 0.79f));
        Mesh fittedMesh = FitRearFace(filter.sharedMesh);
        // Shelf-local x of the shelf's back: BackFace when the trimmed mesh exists, otherwise the
        // stock mesh's minimum x, both scaled and offset by the child transform.
        float localBack = child.localPosition.x - child.localScale.x *
            (fittedMesh ? BackFace : filter.sharedMesh.bounds.min.x);
        // Without a trimmed mesh both steps remain, so the shelf is shortened further along x.
        if (!fittedMesh) scale.x *= 0.84f;
        Vector3 loading = new Vector3(0f, landmarks.upperDeckY,
            -1.363f + localBack * scale.x / worldScale);
        // The offset from the rear landmark is scaled to world units and turned -90° about Y; (0,
        // 0.2, 1) with worldScale 1.5 becomes (0, 0.3, 1.5) and then (-1.5, 0.3, 0), which is
        // added to the dock point.
        Vector3 position = dock + Quaternion.Euler(0f, -90f, 0f) *
            ((loading - landmarks.Rear) * worldScale);
        float surfaceBottom = child.localPosition.y + child.localScale.y * filter.sharedMesh.bounds.min.y;
        // Lowers the shelf by its scaled mesh bottom so that bottom, not the pivot, sits at the
        // computed height.
        position.y -= surfaceBottom * scale.y;
        ElephantShelf fit = shelf.gameObject.AddComponent<ElephantShelf>();
        // Originals are saved before any change, because RestoreFor and MoveSlot both read them.
        fit.originalPosition = shelf.localPosition;
        fit.originalRotation = shelf.localRotation;
        fit.originalScale = shelf.localScale;
        shelf.localScale = scale;
        shelf.localRotation = Quaternion.identity;
        shelf.localPosition = position;

        string[] ceiling = {
            "Mesh/Truck Body Collider/Colliders/Ceiling",
            "Mesh/Truck Interior/Ceiling cabinet colliders",
            "Mesh/Truck Interior/Ceiling cabinet colliders (1)"
        };
        for (int i = 0; i < ceiling.Length; i++) {
            Transform wall = truck.Find(ceiling[i]);
            if (wall) foreach (Collider collider in wall.GetComponentsInChildren<Collider>(true))
                if (collider.enabled && !collider.isTrigger) {
                    fit.displacedCeiling.Add(collider);
                    collider.enabled = false;
                }
        }

        // Steps are hidden only when the trimmed mesh was built; otherwise the stock mesh and its
        // steps stay.
        if (fittedMesh) {
            fit.stockMesh = filter.sharedMesh;
            fit.shelfFilter = filter;
            fit.fittedMesh = fittedMesh;
            filter.sharedMesh = fittedMesh;
            string[] steps = { "Cube (30)", "Jump Surface Hidden",
                "Navmesh/Mid Angled End", "Player Collision/End" };
            for (int i = 0; i < steps.Length; i++) {
                Transform step = shelf.Find(steps[i]);
                if (step && step.gameObject.activeSelf) {
                    fit.removedSteps.Add(step.gameObject);
                    step.gameObject.SetActive(false);
                }
            }
        }
    }

    /// <summary>
    /// Returns a copy that drops every triangle whose x range reaches both below -1.2461101 and
    /// above -1.647, then clamps vertices behind BackFace onto it. A triangle at x -1.3, -1.25,
    /// -1.1 is dropped, while one entirely at -1.1 is kept. It returns null on any failure so Fit
    /// keeps the stock mesh.
    /// </summary>
    static Mesh FitRearFace(Mesh source)
    {
        Mesh cut = null;
        try {
            cut = new Mesh { name = "Truck item shelf - flat back" };
            ushort[] indices = ElephantDeviceMesh.CopyBuffers(source, cut);
            Vector3[] vertices = cut.vertices;
            List<int> kept = new List<int>(indices.Length);
            for (int i = 0; i < indices.Length; i += 3) {
                float a = vertices[indices[i]].x, b = vertices[indices[i + 1]].x,
                      c = vertices[indices[i + 2]].x;
                bool spans = Mathf.Min(a, Mathf.Min(b, c)) < -1.2461101f &&
                             Mathf.Max(a, Mathf.Max(b, c)) > -1.647f;
                if (!spans) {
                    kept.Add(indices[i]);
                    kept.Add(indices[i + 1]);
                    kept.Add(indices[i + 2]);
                }
            }
            // Removing nothing or removing everything both mean the expected step was not cut.
            if (kept.Count == indices.Length || kept.Count == 0)
                throw new InvalidOperationException("Shelf step not found");
            for (int i = 0; i < vertices.Length; i++) {
                float x = vertices[i].x;
                if (x < BackFace)
                    vertices[i].x = BackFace + (x > -1.652f && x < -1.647f ? 0.032f : 0f);
            }
            cut.vertices = vertices;
            cut.SetTriangles(kept, 0);
            cut.RecalculateBounds();
            return cut;
        } catch (Exception ex) {
            // The partly built mesh is destroyed here because nothing else holds it.
            if (cut) UnityEngine.Object.Destroy(cut);
            Debug.LogWarning("[Elephant Truck] Retaining both shelf steps: " + ex.Message);
            return null;
        }
    }

    void OnDestroy()
    {
        // Only the mesh built by FitRearFace is destroyed, never the stock mesh.
        if (fittedMesh) Destroy(fittedMesh);
    }

    /// <summary>
    /// Puts back the transform, mesh, steps, colliders and slot poses, skipping objects destroyed
    /// since. The mesh is swapped back before Destroy, so OnDestroy frees a mesh the filter no
    /// longer uses.
    /// </summary>
    internal static void RestoreFor(Transform truck)
    {
        Transform shelf = truck ? truck.Find("Truck Table") : null;
        ElephantShelf fit = shelf ? shelf.GetComponent<ElephantShelf>() : null;
        if (!fit) return;
        shelf.localPosition = fit.originalPosition;
        shelf.localRotation = fit.originalRotation;
        shelf.localScale = fit.originalScale;
        if (fit.shelfFilter) fit.shelfFilter.sharedMesh = fit.stockMesh;
        foreach (GameObject step in fit.removedSteps) if (step) step.SetActive(true);
        foreach (Collider collider in fit.displacedCeiling) if (collider) collider.enabled = true;
        foreach (KeyValuePair<Transform, Pose> slot in fit.slots)
            if (slot.Key) slot.Key.SetPositionAndRotation(slot.Value.position,
                                                          slot.Value.rotation);
        fit.slots.Clear();
        Destroy(fit);
    }

    /// <summary>
    /// Maps the slot into stock-shelf local space through the saved original TRS and rejects points
    /// outside |x| 1.85, |z| 2.5, y -0.55 to 2. It then places the same local point through the
    /// fitted transform and applies the shelf's rotation change. Points above y 0.53 are raised
    /// along the shelf's up; for y 1.53 with original scale y 1 and fitted scale y 0.85, the lift
    /// is 0.15.
    /// </summary>
    internal bool MoveSlot(Transform slot)
    {
        if (slot.IsChildOf(transform) || slots.ContainsKey(slot)) return false;
        Transform parent = transform.parent;
        Matrix4x4 stock = Matrix4x4.TRS(originalPosition, originalRotation, originalScale);
        Vector3 child = stock.inverse.MultiplyPoint3x4(parent.InverseTransformPoint(slot.position));
        if (Mathf.Abs(child.x) > 1.85f || Mathf.Abs(child.z) > 2.5f || child.y < -0.55f || child.y > 2f) return false;
        // The pose is stored before moving so RestoreFor has the original.
        slots.Add(slot, new Pose(slot.position, slot.rotation));
        Quaternion parentDelta = transform.rotation *
            Quaternion.Inverse(parent.rotation * originalRotation);
        Vector3 world = transform.TransformPoint(child);
        world += transform.up * (Mathf.Max(0f, child.y - 0.53f) *
            (originalScale.y - transform.localScale.y));
        slot.SetPositionAndRotation(world, parentDelta * slot.rotation);
        return true;
    }
}
