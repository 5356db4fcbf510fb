// Stand-in for the Unity engine: colliders with world bounds, a kinematic rigidbody, and raycasts
// against enabled, non-trigger box and mesh colliders of active objects.
using System;
using System.Linq;

namespace UnityEngine
{
    public sealed class PhysicMaterial : Object { }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    [Flags] public enum MeshColliderCookingOptions { None = 0, CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8, UseFastMidphase = 16 }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        /// <summary>The shape's box in its own local space.</summary>
        internal abstract Bounds LocalBounds { get; }
        /// <summary>
        /// Here the bounds are given even for a disabled collider or an inactive object, whereas
        /// Unity gives an empty box in those cases.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds, world = new Bounds();
                Matrix4x4 m = transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z));
                    if (i == 0) world = new Bounds(corner, Vector3.zero); else world.Encapsulate(corner);
                }
                return world;
            }
        }
        /// <summary>Distance along the local ray (origin o, direction d) to the shape, or null.</summary>
        internal abstract float? LocalRaycast(Vector3 o, Vector3 d);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
        internal override float? LocalRaycast(Vector3 o, Vector3 d)
        {
            Bounds b = LocalBounds;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            float[] origin = { o.x, o.y, o.z }, dir = { d.x, d.y, d.z }, min = { b.min.x, b.min.y, b.min.z }, max = { b.max.x, b.max.y, b.max.z };
            for (int a = 0; a < 3; a++)
            {
                if (Math.Abs(dir[a]) < 1e-9f) { if (origin[a] < min[a] || origin[a] > max[a]) return null; continue; }
                float t1 = (min[a] - origin[a]) / dir[a], t2 = (max[a] - origin[a]) / dir[a];
                near = Math.Max(near, Math.Min(t1, t2)); far = Math.Min(far, Math.Max(t1, t2));
            }
            // A ray starting inside the box does not hit it, as in Unity.
            return near <= far && near > 0f ? near : (float?)null;
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        public MeshColliderCookingOptions cookingOptions { get; set; }
        internal override Bounds LocalBounds => sharedMesh ? sharedMesh.bounds : new Bounds();
        /// <summary>
        /// Here triangles are hit from either side and convex is ignored. Unity skips back faces by
        /// default and casts against the hull of a convex collider.
        /// </summary>
        internal override float? LocalRaycast(Vector3 o, Vector3 d)
        {
            if (!sharedMesh) return null;
            Vector3[] v = sharedMesh.vertices; int[] t = sharedMesh.triangles;
            float? best = null;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                // Moller-Trumbore, both faces.
                Vector3 e1 = v[t[i + 1]] - v[t[i]], e2 = v[t[i + 2]] - v[t[i]], p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                if (Math.Abs(det) < 1e-9f) continue;
                Vector3 s = o - v[t[i]];
                float u = Vector3.Dot(s, p) / det; if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(d, q) / det; if (w < 0f || u + w > 1f) continue;
                float dist = Vector3.Dot(e2, q) / det;
                if (dist > 0f && (best == null || dist < best)) best = dist;
            }
            return best;
        }
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        /// <summary>
        /// Here the rotation is set at once, while Unity turns a kinematic body during the next
        /// physics step.
        /// </summary>
        public void MoveRotation(Quaternion rotation) => transform.rotation = rotation;
    }

    public static class Physics
    {
        /// <summary>
        /// Does nothing here, because these raycasts read the transforms directly; Unity pushes
        /// pending transform changes into its physics scene.
        /// </summary>
        public static void SyncTransforms() { }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hit = default;
            Vector3 dir = direction.normalized;
            foreach (var collider in Object.live.OfType<Collider>().ToArray())
            {
                // Here triggers are hit only with Collide. In Unity, UseGlobal follows
                // Physics.queriesHitTriggers, which is true by default.
                if (!collider.enabled || collider.isTrigger && query != QueryTriggerInteraction.Collide || !collider.gameObject.activeInHierarchy ||
                    !collider.gameObject.scene.IsValid() || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                Matrix4x4 toLocal = collider.transform.worldToLocalMatrix;
                Vector3 localOrigin = toLocal.MultiplyPoint3x4(origin), localEnd = toLocal.MultiplyPoint3x4(origin + dir);
                float? t = collider.LocalRaycast(localOrigin, localEnd - localOrigin);
                // The local direction spans one world unit, so t is the world distance.
                if (t is float distance && distance <= maxDistance && (!hit.collider || distance < hit.distance))
                    hit = new RaycastHit { collider = collider, distance = distance, point = origin + dir * distance };
            }
            return hit.collider;
        }
    }
}
