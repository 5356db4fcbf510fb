/*
 * Gives a truck solid interior collision built from the visible parts of an ElephantRig, then
 * swaps out the truck's own structure. Apply first builds non-convex mesh colliders under the
 * rig's parts, copying the layer, physics material and surface type of the truck's original
 * "Floor" collider. It then enlarges the truck's room volume box and adds a second trigger box.
 * Only after that does it disable the colliders under "Mesh" and the back-glass children, keeping
 * ramp and door ones. Every change is recorded in State, and Restore undoes it, also when Apply
 * fails partway.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace EvdaVan
{
    internal static class ElephantInterior
    {
        /// <summary>
        /// Records everything Apply changed or created, plus counts for the diagnostics text.
        /// Restore is the only way to undo it and acts at most once.
        /// </summary>
        internal sealed class State
        {
            internal sealed class OriginalCollider { internal Collider Collider; internal bool Enabled; }
            internal sealed class OriginalVolume { internal BoxCollider Collider; internal Vector3 Center; internal Vector3 Size; }
            public readonly List<Collider> DisabledOriginalColliders = new List<Collider>();
            public readonly List<Collider> NewColliders = new List<Collider>();
            /// <summary>
            /// Every collider that was touched is stored with its prior enabled flag, even ones
            /// that were already off, so Restore puts back the exact old state.
            /// </summary>
            internal readonly List<OriginalCollider> originals = new List<OriginalCollider>();
            internal readonly List<OriginalVolume> volumes = new List<OriginalVolume>();
            internal readonly List<GameObject> createdObjects = new List<GameObject>();
            internal readonly List<Mesh> createdMeshes = new List<Mesh>();
            public int OriginalColliderCount { get { return originals.Count; } }
            public int NewColliderCount { get { return NewColliders.Count; } }
            /// <summary>
            /// Counts only the mesh colliders, while NewColliders also holds the trigger box added
            /// by ExpandTruckVolume.
            /// </summary>
            public int PhysicalColliderCount { get; internal set; }
            public int CollisionTriangleCount { get; internal set; }
            public bool VolumeAdjusted { get; internal set; }
            public Bounds OriginalVolumeBounds { get; internal set; }
            public Bounds AdjustedVolumeBounds { get; internal set; }
            public string Diagnostics { get; internal set; }
            public bool Restored { get; private set; }
            /// <summary>
            /// Created objects are deactivated first so that they stop colliding at once, because
            /// Object.Destroy only takes effect at the end of the frame. Then the old colliders and
            /// the volume box are set back, and the created objects and meshes are destroyed. The
            /// Unity null checks skip anything that is already destroyed.
            /// </summary>
            public void Restore()
            {
                // The flag lets both Apply's catch and a later caller call this without undoing
                // twice.
                if (Restored) return;
                Restored = true;
                foreach (var item in createdObjects) if (item) item.SetActive(false);
                foreach (var item in originals)
                    if (item.Collider) item.Collider.enabled = item.Enabled;
                foreach (var item in volumes)
                    if (item.Collider) { item.Collider.center = item.Center; item.Collider.size = item.Size; }
                foreach (var item in createdObjects) if (item) UnityEngine.Object.Destroy(item);
                foreach (var item in createdMeshes) if (item) UnityEngine.Object.Destroy(item);
            }
        }

        /// <summary>
        /// Throws on a missing truck root or rig, or on a non-positive scale. NaN needs its own
        /// test, because scale &lt;= 0f is false for NaN.
        /// </summary>
        internal static State Apply(Transform truckRoot, ElephantRig rig, float scale, Transform doorSource)
        {
            if (!truckRoot || !rig || scale <= 0f || float.IsNaN(scale) || float.IsInfinity(scale))
                throw new ArgumentException("An initialized Elephant rig and positive scale are required");
            var state = new State();
            // On any exception, the catch below calls Restore to undo the partial work and then
            // rethrows, so a failed Apply leaves nothing behind.
            try
            {
                var mesh = truckRoot.Find("Mesh");
                if (!mesh) throw new InvalidOperationException("Truck structural Mesh root was not found");
                // The floor may be null; then the new colliders take the truck root's layer and
                // get no physics material or surface type.
                Collider floor = FindOriginalFloor(mesh);
                MaterialSurface floorSurface = floor ? floor.GetComponent<MaterialSurface>() : null;
                int layer = floor ? floor.gameObject.layer : truckRoot.gameObject.layer;
                var floorAdded = false;
                foreach (var filter in rig.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (!IncludePart(filter, rig)) continue;
                    Mesh collisionMesh = BuildCollisionMesh(filter, rig);
                    if (!collisionMesh) continue;
                    state.createdMeshes.Add(collisionMesh);
                    var collisionObject = new GameObject("Elephant collision - " + filter.name);
                    state.createdObjects.Add(collisionObject);
                    collisionObject.layer = layer;
                    // With worldPositionStays false the child has an identity local transform, so
                    // the collision mesh, which is in the filter's local space, lines up with the
                    // rendered mesh.
                    collisionObject.transform.SetParent(filter.transform, false);
                    var collider = collisionObject.AddComponent<MeshCollider>();
                    // Non-convex so that concave interiors keep their shape and can be walked in;
                    // Unity only allows this on non-trigger, non-kinematic use.
                    collider.convex = false;
                    collider.isTrigger = false;
                    collider.cookingOptions = MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.UseFastMidphase | MeshColliderCookingOptions.WeldColocatedVertices;
                    if (floor) collider.sharedMaterial = floor.sharedMaterial;
                    collider.sharedMesh = collisionMesh;
                    if (floorSurface) collisionObject.AddComponent<MaterialSurface>().Type = floorSurface.Type;
                    state.NewColliders.Add(collider);
                    state.PhysicalColliderCount++;
                    // A mesh with 3600 kept indices adds 1200 triangles.
                    state.CollisionTriangleCount += collisionMesh.triangles.Length / 3;
                    if (filter.name.IndexOf("beh_floor_metal", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        filter.name.IndexOf("Dock threshold floor bridge", StringComparison.OrdinalIgnoreCase) >= 0)
                        floorAdded = true;
                }
                if (!floorAdded || state.PhysicalColliderCount == 0) throw new InvalidOperationException("Elephant floor collision could not be constructed");
                // The volume is expanded before the old colliders are turned off, so a missing
                // RoomVolume throws while nothing has been disabled yet.
                ExpandTruckVolume(truckRoot, rig, state);
                foreach (var collider in mesh.GetComponentsInChildren<Collider>(true))
                {
                    // Ramp colliders and colliders under doorSource stay active.
                    if (PreserveDockCollider(collider.transform, mesh)) continue;
                    if (doorSource && IsDescendant(collider.transform, doorSource)) continue;
                    SaveAndDisable(collider, state);
                }
                // Back-glass children sit directly under the truck root, outside "Mesh", so they
                // are searched on their own.
                foreach (Transform child in truckRoot)
                    if (child.name.StartsWith("Snow Vehicle Back Glass", StringComparison.Ordinal))
                        foreach (var collider in child.GetComponentsInChildren<Collider>(true)) SaveAndDisable(collider, state);
                // Makes the physics scene see the new colliders and their parents at once rather
                // than at the next simulation step.
                Physics.SyncTransforms();
                state.Diagnostics = string.Format("Elephant interior: {0} physical mesh colliders, {1} collision triangles; {2} original structural colliders disabled; truck volume expanded; dock ramp and functional devices preserved.", state.PhysicalColliderCount, state.CollisionTriangleCount, state.DisabledOriginalColliders.Count);
                return state;
            }
            catch { state.Restore(); throw; }
        }

        /// <summary>
        /// Keeps only active, rendered parts that are not in the rig's track renderers, door parts
        /// or dock ramps, and whose names contain none of the listed substrings (case-insensitive).
        /// </summary>
        static bool IncludePart(MeshFilter filter, ElephantRig rig)
        {
            if (!filter.sharedMesh || !filter.gameObject.activeInHierarchy) return false;
            var renderer = filter.GetComponent<Renderer>();
            if (!renderer || !renderer.enabled || rig.TrackRenderers.Contains(renderer)) return false;
            foreach (var door in rig.DoorParts) if (door && IsDescendant(filter.transform, door)) return false;
            foreach (var ramp in rig.DockRamps) if (ramp && IsDescendant(filter.transform, ramp.transform)) return false;
            string n = filter.name;
            if (n.IndexOf("scorpion_hull", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("stationary tread fittings", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("generator_turbine", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("quartz_light", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("beh_lower_control", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return true;
        }

        /// <summary>
        /// Returns a copy of the part's mesh that keeps every vertex but only the chosen triangles,
        /// or null if none remain. The 32-bit index format lets this work with any vertex count.
        /// </summary>
        static Mesh BuildCollisionMesh(MeshFilter filter, ElephantRig rig)
        {
            Mesh source = filter.sharedMesh;
            var vertices = source.vertices;
            int[] triangles = source.triangles;
            var kept = new List<int>(triangles.Length);
            bool green = filter.name.StartsWith("Green elephant", StringComparison.Ordinal);
            // Maps the filter's local points into the rig's local space, where the IsCrane box is
            // defined.
            var toModel = rig.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            for (int index = 0; index < triangles.Length; index += 3)
            {
                Vector3 a = vertices[triangles[index]], b = vertices[triangles[index + 1]], c = vertices[triangles[index + 2]];
                // Drops zero-area triangles. For example, a=(0,0,0), b=(0.001,0,0), c=(0,0.001,0)
                // gives a cross product of (0,0,1e-6) with a squared length of 1e-12, below the
                // threshold, so it is skipped.
                if (Vector3.Cross(b - a, c - a).sqrMagnitude < 1e-10f) continue;
                // Only on parts named "Green elephant…", and only when all three corners fall
                // inside the IsCrane box, so triangles that cross its edge are kept.
                if (green && IsCrane(toModel.MultiplyPoint3x4(a)) && IsCrane(toModel.MultiplyPoint3x4(b)) && IsCrane(toModel.MultiplyPoint3x4(c))) continue;
                kept.Add(triangles[index]); kept.Add(triangles[index + 1]); kept.Add(triangles[index + 2]);
            }
            if (kept.Count == 0) return null;
            var result = new Mesh { name = filter.name + " static collision", indexFormat = IndexFormat.UInt32 };
            result.vertices = vertices;
            result.triangles = kept.ToArray();
            result.RecalculateBounds();
            return result;
        }

        /// <summary>
        /// A box in rig-local space that is open toward +x and +y: (5,10,0) is inside, while
        /// (5,10,5) is outside because z must be under 4.3.
        /// </summary>
        static bool IsCrane(Vector3 p) { return p.x > 4.25f && p.y > 9.05f && p.z > -10.3f && p.z < 4.3f; }
        static Collider FindOriginalFloor(Transform root)
        { foreach (var collider in root.GetComponentsInChildren<Collider>(true)) if (collider.name == "Floor" && collider.GetComponent<MaterialSurface>()) return collider; return null; }
        static bool PreserveDockCollider(Transform node, Transform oldMesh)
        {
            // Climbs to the ancestor whose parent is oldMesh. If the node is not under oldMesh,
            // the climb ends at null and the collider is not preserved.
            Transform top = node; while (top && top.parent != oldMesh) top = top.parent;
            if (!top) return false;
            return top.name == "Truck Ramp" || top.name == "GameObject" || top.name.IndexOf("Ramp", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// A collider reached twice keeps only its first record, so a later pass cannot overwrite
        /// its true original state. Colliders that were already disabled are recorded for Restore
        /// but not counted as disabled.
        /// </summary>
        static void SaveAndDisable(Collider collider, State state)
        {
            foreach (var item in state.originals) if (item.Collider == collider) return;
            state.originals.Add(new State.OriginalCollider { Collider = collider, Enabled = collider.enabled });
            if (!collider.enabled) return;
            collider.enabled = false;
            state.DisabledOriginalColliders.Add(collider);
        }
        /// <summary>
        /// The node counts as its own descendant.
        /// </summary>
        static bool IsDescendant(Transform node, Transform ancestor)
        { while (node) { if (node == ancestor) return true; node = node.parent; } return false; }

        /// <summary>
        /// Uses the first RoomVolume whose Truck flag is set and its box collider (its own or a
        /// descendant's). The box is grown to also cover the forward region, and a second trigger
        /// box is added for the rear region. Both regions are given as corners that rig.SourcePoint
        /// converts.
        /// </summary>
        static void ExpandTruckVolume(Transform truckRoot, ElephantRig rig, State state)
        {
            RoomVolume truckVolume = null;
            foreach (var volume in truckRoot.GetComponentsInChildren<RoomVolume>(true))
            {
                if (!volume.Truck) continue;
                truckVolume = volume;
                break;
            }
            if (!truckVolume) throw new InvalidOperationException("Truck RoomVolume was not found");
            var volumeCollider = truckVolume.GetComponent<BoxCollider>();
            if (!volumeCollider) volumeCollider = truckVolume.GetComponentInChildren<BoxCollider>(true);
            if (!volumeCollider) throw new InvalidOperationException("Truck RoomVolume has no box volume");
            state.volumes.Add(new State.OriginalVolume { Collider = volumeCollider, Center = volumeCollider.center, Size = volumeCollider.size });
            state.OriginalVolumeBounds = volumeCollider.bounds;
            // Center and size are in the collider's local space, so the forward region is measured
            // in that same space before the two are merged.
            Bounds combined = new Bounds(volumeCollider.center, volumeCollider.size);
            Bounds forward = SourceBoundsIn(rig, volumeCollider.transform, new Vector3(-5.25f, 1.8f, -14.65f), new Vector3(5.25f, 11.2f, 4.05f));
            combined.Encapsulate(forward.min); combined.Encapsulate(forward.max);
            volumeCollider.center = combined.center; volumeCollider.size = combined.size;

            // The extra box is a child of the volume object with an identity local transform, so
            // its bounds are computed in its own space.
            var extra = new GameObject("Elephant forward interior room volume");
            state.createdObjects.Add(extra);
            extra.layer = volumeCollider.gameObject.layer;
            extra.transform.SetParent(truckVolume.transform, false);
            var box = extra.AddComponent<BoxCollider>();
            box.isTrigger = true;
            // This region starts at z=3.9 while the forward one ends at z=4.05, so their input
            // ranges overlap by 0.15.
            Bounds rear = SourceBoundsIn(rig, extra.transform, new Vector3(-5.25f, 1.8f, 3.9f), new Vector3(5.25f, 11.2f, 14f));
            box.center = rear.center; box.size = rear.size;
            state.NewColliders.Add(box);
            state.VolumeAdjusted = true;
            // Syncing first makes the world bounds read below reflect the new parent and the
            // changed box.
            Physics.SyncTransforms();
            var adjusted = volumeCollider.bounds;
            // A world-space box around both the expanded volume and the extra box.
            adjusted.Encapsulate(box.bounds);
            state.AdjustedVolumeBounds = adjusted;
        }

        /// <summary>
        /// Transforms all eight corners, not just min and max, because a rotation between the
        /// spaces can move any corner outward. The result is the axis-aligned box in destination
        /// space that encloses them all.
        /// </summary>
        static Bounds SourceBoundsIn(ElephantRig rig, Transform destination, Vector3 min, Vector3 max)
        {
            Bounds result = new Bounds();
            bool first = true;
            for (int x = 0; x < 2; x++) for (int y = 0; y < 2; y++) for (int z = 0; z < 2; z++)
            {
                var corner = new Vector3(x == 0 ? min.x : max.x, y == 0 ? min.y : max.y, z == 0 ? min.z : max.z);
                var local = destination.InverseTransformPoint(rig.transform.TransformPoint(rig.SourcePoint(corner)));
                // The first corner starts the bounds; merging into a default Bounds would wrongly
                // pull in the origin, e.g. corners that all have x > 2 would otherwise get min.x =
                // 0.
                if (first) { result = new Bounds(local, Vector3.zero); first = false; } else result.Encapsulate(local);
            }
            return result;
        }
    }
}
