/*
 * Collects the renderers, materials and transforms that ElephantAsset.Create files by part kind,
 * plus the ground-fit values used to build its meshes. SourcePoint repeats that fit for single
 * points. OnDestroy frees the per-rig track material copies, while the fitted meshes stay owned by
 * the asset.
 */
using UnityEngine;

namespace EvdaVan
{
    public sealed class ElephantRig : MonoBehaviour
    {
        public readonly System.Collections.Generic.List<Renderer> AllRenderers = new System.Collections.Generic.List<Renderer>();
        public readonly System.Collections.Generic.List<Renderer> TrackRenderers = new System.Collections.Generic.List<Renderer>();
        public readonly System.Collections.Generic.List<Material> TrackMaterials = new System.Collections.Generic.List<Material>();
        public readonly System.Collections.Generic.List<int> TrackUnits = new System.Collections.Generic.List<int>();
        public readonly System.Collections.Generic.List<Transform> DoorParts = new System.Collections.Generic.List<Transform>();
        public readonly System.Collections.Generic.List<GameObject> DockRamps = new System.Collections.Generic.List<GameObject>();
        public float TrackPhase { get; internal set; }
        public float Speed { get; internal set; }
        public float GroundShift { get; internal set; }
        public float SourceFloorY { get; internal set; }

        /// <summary>
        /// Applies the vertical fit Create used for vertices to a point in the rig root's space.
        /// With SourceFloorY 0.5 and GroundShift 0.1, height 0 becomes 0.1, and points at or above
        /// the floor stay unchanged.
        /// </summary>
        public Vector3 SourcePoint(Vector3 p)
        {
            if (p.y < SourceFloorY)
                p.y += GroundShift * (1f - p.y / SourceFloorY);
            return p;
        }

        private void OnDestroy()
        {
            foreach (Material material in TrackMaterials)
                if (material != null) Destroy(material);
        }
    }
}
