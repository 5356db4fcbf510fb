/*
 * Replaces a truck's structural collision with collision built from the visible meshes of an
 * Elephant rig, and can undo the change. Apply builds a non-convex MeshCollider for each
 * qualifying rig mesh, grows the truck's room volume and adds a trigger extension, then disables
 * the truck's old colliders except the dock and door parts. Every object, mesh, disabled collider
 * and resized box is recorded in a State, and State.Restore reverses them all. If any step of
 * Apply throws, Restore runs at once, so a failed call leaves the truck as it was.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EvdaVan {
    internal static class ElephantInterior {
        /// <summary>
        /// Holds the record of what Apply changed. Restore reads the internal lists, and callers
        /// read the counts and bounds for reporting.
        /// </summary>
        internal sealed class State {
            /// <summary>
            /// Pairs a truck collider with its enabled flag as it was before the first
            /// SaveAndDisable call on it.
            /// </summary>
            internal sealed class OriginalCollider {
                internal Collider Collider;
                internal bool Enabled;
            }

            /// <summary>
            /// Keeps the box size the truck volume had before it was grown, so Restore can put the
            /// exact center and size back.
            /// </summary>
            internal sealed class OriginalVolume {
                internal BoxCollider Collider;
                internal Vector3 Center;
                internal Vector3 Size;
            }

            /// <summary>
            /// Lists only the colliders this code actually switched off. Colliders already disabled
            /// are recorded in originals but not here.
            /// </summary>
            public readonly List<Collider> DisabledOriginalColliders = new List<Collider>();
            /// <summary>
            /// Holds both the mesh colliders and the trigger extension of the room volume, so it
            /// can be one larger than PhysicalColliderCount.
            /// </summary>
            public readonly List<Collider> NewColliders = new List<Collider>();
            internal readonly List<OriginalCollider> originals = new List<OriginalCollider>();
            internal readonly List<OriginalVolume> volumes = new List<OriginalVolume>();
            internal readonly List<GameObject> createdObjects = new List<GameObject>();
            internal readonly List<Mesh> createdMeshes = new List<Mesh>();

            public int OriginalColliderCount { get { return originals.Count; } }
            public int NewColliderCount { get { return NewColliders.Count; } }
            public int PhysicalColliderCount { get; internal set; }
            public int CollisionTriangleCount { get; internal set; }
            public bool VolumeAdjusted { get; internal set; }
            public Bounds OriginalVolumeBounds { get; internal set; }
            public Bounds AdjustedVolumeBounds { get; internal set; }
            public string Diagnostics { get; internal set; }
            public bool Restored { get; private set; }

            /// <summary>
            /// Only the first call does anything. Created objects are deactivated first, because
            /// Object.Destroy takes effect only later in the frame. Their colliders stop acting
            /// before the old ones are switched back on. Null checks skip anything already
            /// destroyed elsewhere.
            /// </summary>
            public void Restore()
            {
                if (Restored) return;
                Restored = true;
                foreach (GameObject created in createdObjects)
                    if (created) created.SetActive(false);
                foreach (OriginalCollider entry in originals)
                    if (entry.Collider) entry.Collider.enabled = entry.Enabled;
                foreach (OriginalVolume volume in volumes)
                    if (volume.Collider) { volume.Collider.center = volume.Center; volume.Collider.size = volume.Size; }
                foreach (GameObject created in createdObjects)
                    if (created) UnityEngine.Object.Destroy(created);
                foreach (Mesh mesh in createdMeshes)
                    if (mesh) UnityEngine.Object.Destroy(mesh);
            }
        }

        /// <summary>
        /// Throws ArgumentException for a missing truck or rig, or for a scale that is zero,
        /// negative, NaN or infinite; no state exists yet at that point. The scale is not used past
        /// this check.
        /// </summary>
        internal static State Apply(Transform truckRoot, ElephantRig rig, float scale, Transform doorSource)
        {
            if (!truckRoot || !rig || scale <= 0f || float.IsNaN(scale) || float.IsInfinity(scale))
                throw new ArgumentException("An initialized Elephant rig and positive scale are required");
            State state = new State();
            try
            {
                Transform oldMesh = truckRoot.Find("Mesh");
                if (!oldMesh) throw new InvalidOperationException("Truck structural Mesh root was not found");
                Collider originalFloor = FindOriginalFloor(oldMesh);
                MaterialSurface originalSurface = originalFloor ? originalFloor.GetComponent<MaterialSurface>() : null;
                // New colliders take the layer of the original Floor so they collide as it did. If
                // there is no Floor, they take the truck root's layer.
                int layer = originalFloor ? originalFloor.gameObject.layer : truckRoot.gameObject.layer;
                bool hasNamedFloor = false;
                MeshFilter[] filters = rig.GetComponentsInChildren<MeshFilter>(true);
                foreach (MeshFilter filter in filters)
                {
                    if (!IncludePart(filter, rig)) continue;
                    Mesh collisionMesh = BuildCollisionMesh(filter, rig);
                    if (!collisionMesh) continue;
                    state.createdMeshes.Add(collisionMesh);
                    GameObject go = new GameObject("Elephant collision - " + filter.name);
                    state.createdObjects.Add(go);
                    go.layer = layer;
                    // Parenting with worldPositionStays false gives the collider the filter's
                    // transform. The collision mesh can then reuse the source vertices in their
                    // own local space.
                    go.transform.SetParent(filter.transform, false);
                    MeshCollider collider = go.AddComponent<MeshCollider>();
                    collider.convex = false;
                    collider.isTrigger = false;
                    // The mesh is cooked for faster simulation, with colocated vertices welded and
                    // the fast midphase used.
                    collider.cookingOptions = MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.UseFastMidphase;
                    if (originalFloor) collider.sharedMaterial = originalFloor.sharedMaterial;
                    collider.sharedMesh = collisionMesh;
                    if (originalSurface) go.AddComponent<MaterialSurface>().Type = originalSurface.Type;
                    state.NewColliders.Add(collider);
                    state.PhysicalColliderCount++;
                    // Unity stores triangles as three indices each, so a 36-entry index array adds
                    // 12 triangles.
                    state.CollisionTriangleCount += collisionMesh.triangles.Length / 3;
                    // Marks that at least one retained part has a name containing either of these
                    // strings. Without one, the attempt is treated as a failure below.
                    if (filter.name.IndexOf("beh_floor_metal", StringComparison.OrdinalIgnoreCase) >= 0 || filter.name.IndexOf("Dock threshold floor bridge", StringComparison.OrdinalIgnoreCase) >= 0)
                        hasNamedFloor = true;
                }
                if (!hasNamedFloor || state.PhysicalColliderCount == 0)
                    throw new InvalidOperationException("Elephant floor collision could not be constructed");
                ExpandTruckVolume(truckRoot, rig, state);

                // The search includes inactive colliders. Ramp subtrees and anything under
                // doorSource are left alone, and all other colliders are recorded and disabled.
                foreach (Collider collider in oldMesh.GetComponentsInChildren<Collider>(true))
                {
                    if (PreserveDockCollider(collider.transform, oldMesh)) continue;
                    if (doorSource && IsDescendant(collider.transform, doorSource)) continue;
                    SaveAndDisable(collider, state);
                }
                // Only the direct children of truckRoot whose names start with this exact,
                // case-sensitive prefix are searched.
                foreach (Transform child in truckRoot)
                {
                    if (!child.name.StartsWith("Snow Vehicle Back Glass", StringComparison.Ordinal)) continue;
                    foreach (Collider collider in child.GetComponentsInChildren<Collider>(true))
                        SaveAndDisable(collider, state);
                }
                // Pushes the transform and collider changes to the physics scene before Apply
                // returns.
                Physics.SyncTransforms();
                state.Diagnostics = string.Format(
                    "Elephant interior: {0} physical mesh colliders, {1} collision triangles; {2} original structural colliders disabled; truck volume expanded; dock ramp and functional devices preserved.",
                    state.PhysicalColliderCount, state.CollisionTriangleCount, state.DisabledOriginalColliders.Count);
                return state;
            }
            catch
            {
                state.Restore();
                throw;
            }
        }

        /// <summary>
        /// A part is kept only if it has a mesh and is active with an enabled renderer. It must not
        /// be a track renderer, lie under a door part or dock ramp, or have a name containing one
        /// of the listed strings, matched case-insensitively.
        /// </summary>
        private static bool IncludePart(MeshFilter filter, ElephantRig rig)
        {
            if (!filter.sharedMesh || !filter.gameObject.activeInHierarchy) return false;
            Renderer renderer = filter.GetComponent<Renderer>();
            if (!renderer || !renderer.enabled || rig.TrackRenderers.Contains(renderer)) return false;
            foreach (Transform door in rig.DoorParts)
                if (door && IsDescendant(filter.transform, door)) return false;
            foreach (GameObject ramp in rig.DockRamps)
                if (ramp && IsDescendant(filter.transform, ramp.transform)) return false;

            string name = filter.name;
            if (name.IndexOf("scorpion_hull", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("stationary tread fittings", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("generator_turbine", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("quartz_light", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("beh_glass", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("beh_lower_control", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
            return true;
        }

        /// <summary>
        /// Builds a new mesh on the source's full vertex array and keeps only the triangles that
        /// pass the filters. It returns null when every triangle is dropped, and the caller then
        /// skips that part.
        /// </summary>
        private static Mesh BuildCollisionMesh(MeshFilter filter, ElephantRig rig)
        {
            Mesh source = filter.sharedMesh;
            Vector3[] vertices = source.vertices;
            int[] triangles = source.triangles;
            List<int> retained = new List<int>(triangles.Length);
            bool becky = filter.name.StartsWith("Green elephant", StringComparison.Ordinal);
            // Maps vertices from the filter's local space into the rig's local space, where
            // IsCrane's box is defined.
            Matrix4x4 sourceToRig = rig.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            for (int i = 0; i < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
                // Drops degenerate triangles. For example, collinear vertices (0,0,0), (1,0,0) and
                // (2,0,0) give a cross product of zero and are skipped.
                if (Vector3.Cross(b - a, c - a).sqrMagnitude < 1e-10f) continue;
                // For meshes named "Green elephant…", a triangle is dropped only when all three of
                // its vertices lie inside the IsCrane box. A triangle that crosses the box edge is
                // kept.
                if (becky && IsCrane(sourceToRig.MultiplyPoint3x4(a)) &&
                    IsCrane(sourceToRig.MultiplyPoint3x4(b)) &&
                    IsCrane(sourceToRig.MultiplyPoint3x4(c))) continue;
                retained.Add(triangles[i]);
                retained.Add(triangles[i + 1]);
                retained.Add(triangles[i + 2]);
            }
            if (retained.Count == 0) return null;
            Mesh mesh = new Mesh();
            mesh.name = filter.name + " static collision";
            // 32-bit indices let the copied vertex array exceed 65,535 entries.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = vertices;
            mesh.triangles = retained.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Tests a rig-local point against an open box. For example, (5, 10, 0) is inside, while
        /// (5, 9, 0) is not because y must exceed 9.05.
        /// </summary>
        private static bool IsCrane(Vector3 p) { return p.x > 4.25f && p.y > 9.05f && p.z > -10.3f && p.z < 4.3f; }
        /// <summary>
        /// Returns the first collider named exactly "Floor" that also carries a MaterialSurface, or
        /// null if there is none.
        /// </summary>
        private static Collider FindOriginalFloor(Transform root)
        {
            foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
                if (collider.name == "Floor" && collider.GetComponent<MaterialSurface>()) return collider;
            return null;
        }

        /// <summary>
        /// Walks up to the ancestor that is a direct child of oldMesh. If the node is not under
        /// oldMesh, the walk reaches null and the collider is not preserved.
        /// </summary>
        private static bool PreserveDockCollider(Transform node, Transform oldMesh)
        {
            Transform root = node;
            while (root && root.parent != oldMesh) root = root.parent;
            if (!root) return false;
            return root.name == "Truck Ramp" || root.name == "GameObject" || root.name.IndexOf("Ramp", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void SaveAndDisable(Collider collider, State state)
        {
            // If a collider is already recorded, its first saved state is kept. A second call then
            // cannot overwrite the original enabled flag with false.
            foreach (State.OriginalCollider old in state.originals)
                if (old.Collider == collider) return;
            state.originals.Add(new State.OriginalCollider { Collider = collider, Enabled = collider.enabled });
            // Colliders that were already disabled are recorded, so Restore leaves them disabled,
            // but they are not counted as disabled by this code.
            if (!collider.enabled) return;
            collider.enabled = false;
            state.DisabledOriginalColliders.Add(collider);
        }

        /// <summary>
        /// Counts the node itself as its own descendant.
        /// </summary>
        private static bool IsDescendant(Transform node, Transform ancestor)
        {
            while (node) { if (node == ancestor) return true; node = node.parent; }
            return false;
        }

        /// <summary>
        /// Uses the first RoomVolume flagged Truck, looking on its own object first and then in its
        /// children for the box. It throws if either is missing, and Apply's catch then undoes the
        /// collision work.
        /// </summary>
        private static void ExpandTruckVolume(Transform truckRoot, ElephantRig rig, State state)
        {
            RoomVolume truckVolume = null;
            foreach (RoomVolume volume in truckRoot.GetComponentsInChildren<RoomVolume>(true))
                if (volume.Truck) { truckVolume = volume; break; }
            if (!truckVolume) throw new InvalidOperationException("Truck RoomVolume was not found");
            BoxCollider existing = truckVolume.GetComponent<BoxCollider>();
            if (!existing) existing = truckVolume.GetComponentInChildren<BoxCollider>(true);
            if (!existing) throw new InvalidOperationException("Truck RoomVolume has no box volume");

            state.volumes.Add(new State.OriginalVolume { Collider = existing, Center = existing.center, Size = existing.size });
            state.OriginalVolumeBounds = existing.bounds;

            // The box can only grow: the original local box is extended to cover the transformed
            // rig region, and no side shrinks.
            Bounds localBounds = new Bounds(existing.center, existing.size);
            // The rig-space box is expressed in the volume's local space, so it lines up with the
            // BoxCollider's own center and size.
            Bounds desiredInExistingParent = SourceBoundsIn(rig, existing.transform, new Vector3(-5.25f, 1.8f, -14.65f), new Vector3(5.25f, 11.2f, 4.05f));
            localBounds.Encapsulate(desiredInExistingParent.min);
            localBounds.Encapsulate(desiredInExistingParent.max);
            existing.center = localBounds.center;
            existing.size = localBounds.size;

            // A child trigger box covers a second rig-space region whose z range overlaps the
            // grown box (3.9 against 4.05), so the two leave no gap.
            GameObject extension = new GameObject("Elephant forward interior room volume");
            state.createdObjects.Add(extension);
            extension.layer = existing.gameObject.layer;
            extension.transform.SetParent(truckVolume.transform, false);
            BoxCollider collider = extension.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            Bounds extensionLocal = SourceBoundsIn(rig, extension.transform, new Vector3(-5.25f, 1.8f, 3.9f), new Vector3(5.25f, 11.2f, 14.0f));
            collider.center = extensionLocal.center;
            collider.size = extensionLocal.size;
            state.NewColliders.Add(collider);
            state.VolumeAdjusted = true;
            // Syncing first lets the world bounds read next reflect the new parenting and box
            // sizes.
            Physics.SyncTransforms();
            Bounds combined = existing.bounds;
            combined.Encapsulate(collider.bounds);
            state.AdjustedVolumeBounds = combined;
        }

        /// <summary>
        /// Maps the eight corners of a rig-source box through SourcePoint and the rig transform
        /// into the destination's local space. It returns their axis-aligned bounding box.
        /// </summary>
        private static Bounds SourceBoundsIn(ElephantRig rig, Transform destination, Vector3 min, Vector3 max)
        {
            Bounds bounds = new Bounds();
            bool initialized = false;
            for (int ix = 0; ix < 2; ix++)
            for (int iy = 0; iy < 2; iy++)
            for (int iz = 0; iz < 2; iz++)
            {
                Vector3 sourcePoint = new Vector3(ix == 0 ? min.x : max.x, iy == 0 ? min.y : max.y, iz == 0 ? min.z : max.z);
                Vector3 local = destination.InverseTransformPoint(rig.transform.TransformPoint(rig.SourcePoint(sourcePoint)));
                // Starts from the first corner with zero size. Encapsulating into a default Bounds
                // would wrongly include the origin.
                if (!initialized) { bounds = new Bounds(local, Vector3.zero); initialized = true; }
                else bounds.Encapsulate(local);
            }
            return bounds;
        }
    }
}
