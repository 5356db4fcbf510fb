/*
 * Reads a binary model file and its textures into shared materials and per-part meshes, then
 * builds renderable copies of the model under a given parent. The ElephantAsset constructor parses
 * the whole file once, checking every count, index and coordinate and throwing on bad data. Create
 * can then be called many times to spawn ElephantRig hierarchies, reusing ground-fitted meshes
 * cached per part, shift and floor height. The asset owns the source meshes, materials, textures
 * and fitted meshes and frees them in Dispose. Each rig destroys only the material and mesh lists
 * it holds itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace EvdaVan
{
    /// <summary>
    /// Holds one parsed model. Its parts refer to materials by index into Materials, which the
    /// constructor checks before any part is accepted.
    /// </summary>
    internal sealed class ElephantAsset
    {
        internal readonly Material[] Materials;
        internal readonly List<Part> Parts = new List<Part>();
        /// <summary>
        /// Box around every vertex after its part pivot is added, in model space before any ground
        /// fitting.
        /// </summary>
        internal readonly Bounds Bounds;
        /// <summary>
        /// Cache keyed by file name plus a color or linear suffix, so one file loaded once per
        /// color space is shared across materials.
        /// </summary>
        readonly Dictionary<string,Texture2D> textures = new Dictionary<string,Texture2D>();
        /// <summary>
        /// Cache of ground-fitted mesh copies keyed by part name and index, shift and floor height,
        /// filled by Create and freed by Dispose.
        /// </summary>
        readonly Dictionary<string,Mesh> groundedMeshes = new Dictionary<string,Mesh>();

        internal ElephantAsset(string directory)
        {
            using (BinaryReader r = new BinaryReader(File.OpenRead(Path.Combine(directory,"elephant.elph"))))
            {
                // The header must be the four characters ELPH followed by format version 1, or
                // nothing else is read.
                if (new string(r.ReadChars(4)) != "ELPH" || r.ReadInt32() != 1) throw new InvalidDataException("Unsupported Elephant asset");
                int materials = Count(r,1,128,"materials");
                Materials = new Material[materials];
                // Kept per material because each part's mesh is doubled later when the material it
                // names is flagged two-sided.
                bool[] twoSided = new bool[materials];
                Shader shader = Shader.Find("Standard");
                if (shader == null) throw new InvalidOperationException("Standard shader is unavailable");
                for (int i=0;i<materials;i++)
                {
                    Material m = new Material(shader);
                    // Fields are read in the file's fixed layout order (name, color, metallic,
                    // smoothness, three texture names, emission color, two-sided flag), so
                    // reordering these reads breaks every later value.
                    m.name = r.ReadString();
                    m.color = ReadColor(r);
                    m.SetFloat("_Metallic",r.ReadSingle());
                    m.SetFloat("_Glossiness",r.ReadSingle());
                    string color = r.ReadString();
                    string bump = r.ReadString();
                    string emission = r.ReadString();
                    Color emissionColor = ReadColor(r);
                    twoSided[i] = r.ReadBoolean();
                    // An empty texture name means the slot is unused.
                    if (color.Length > 0) m.mainTexture = Texture(directory,color,false);
                    if (bump.Length > 0)
                    {
                        m.SetTexture("_BumpMap",Texture(directory,bump,true));
                        m.SetFloat("_BumpScale",1f);
                        m.EnableKeyword("_NORMALMAP");
                    }
                    // Emission is switched on only when some emission color component is above
                    // zero; otherwise an emission texture name is read but ignored.
                    if (emissionColor.maxColorComponent > 0f)
                    {
                        m.EnableKeyword("_EMISSION");
                        m.SetColor("_EmissionColor",emissionColor);
                        if (emission.Length > 0) m.SetTexture("_EmissionMap",Texture(directory,emission,false));
                    }
                    Materials[i] = m;
                }
                int parts = Count(r,1,512,"parts");
                Bounds bounds = new Bounds();
                bool hasBounds = false;
                for (int p=0;p<parts;p++)
                {
                    Part part = new Part();
                    part.Name = r.ReadString();
                    part.Kind = r.ReadInt32();
                    part.Material = r.ReadInt32();
                    part.TrackUnit = r.ReadInt32();
                    part.Pivot = ReadVector(r);
                    // Kind must be 0 to 3, matching the track, door and ramp cases in Create plus
                    // an ordinary part.
                    if (part.Material < 0 || part.Material >= Materials.Length || part.Kind < 0 || part.Kind > 3) throw new InvalidDataException("Invalid Elephant part");
                    int vertexCount = Count(r,3,250000,"vertices");
                    Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
                    Vector2[] uvs = new Vector2[vertexCount];
                    for (int v=0;v<vertexCount;v++)
                    {
                        vertices[v] = ReadVector(r);
                        normals[v] = ReadVector(r);
                        uvs[v] = new Vector2(r.ReadSingle(),r.ReadSingle());
                        // Bounds use pivot-offset points. The first point seeds them so the origin
                        // is not included by default.
                        Vector3 point = vertices[v] + part.Pivot;
                        if (!hasBounds) { bounds = new Bounds(point,Vector3.zero); hasBounds = true; }
                        else bounds.Encapsulate(point);
                    }
                    int indexCount = Count(r,3,1500000,"indices");
                    // Counts must be multiples of three, e.g. 36 indices make 12 triangles, and
                    // every index must point inside this part's vertices.
                    if (indexCount % 3 != 0) throw new InvalidDataException("Non-triangular Elephant mesh");
                    int[] indices = new int[indexCount];
                    for (int i=0;i<indexCount;i++) { indices[i] = r.ReadInt32(); if (indices[i] < 0 || indices[i] >= vertexCount) throw new InvalidDataException("Invalid Elephant vertex index"); }
                    // For two-sided materials, vertices are duplicated with flipped normals and
                    // each triangle is added again with reversed winding. With 4 vertices,
                    // triangle (0,1,2) gains a back face (4,6,5).
                    if (twoSided[part.Material])
                    {
                        Vector3[] sideVertices = new Vector3[vertexCount*2], sideNormals = new Vector3[vertexCount*2];
                        Vector2[] sideUvs = new Vector2[vertexCount*2];
                        for (int v=0;v<vertexCount;v++)
                        {
                            sideVertices[v] = sideVertices[v+vertexCount] = vertices[v];
                            sideNormals[v] = normals[v];
                            sideNormals[v+vertexCount] = -normals[v];
                            sideUvs[v] = sideUvs[v+vertexCount] = uvs[v];
                        }
                        vertices = sideVertices;
                        normals = sideNormals;
                        uvs = sideUvs;
                        int[] sideIndices = new int[indexCount*2];
                        Array.Copy(indices,sideIndices,indexCount);
                        for (int i=0;i<indexCount;i+=3)
                        {
                            sideIndices[indexCount+i] = indices[i]+vertexCount;
                            sideIndices[indexCount+i+1] = indices[i+2]+vertexCount;
                            sideIndices[indexCount+i+2] = indices[i+1]+vertexCount;
                        }
                        indices = sideIndices;
                    }
                    part.Mesh = new Mesh();
                    part.Mesh.name = part.Name;
                    // 32-bit indices are needed because a part may hold up to 250000 vertices, or
                    // 500000 once doubled, well above the 16-bit limit.
                    part.Mesh.indexFormat = IndexFormat.UInt32;
                    part.Mesh.vertices = vertices;
                    part.Mesh.normals = normals;
                    part.Mesh.uv = uvs;
                    part.Mesh.triangles = indices;
                    part.Mesh.RecalculateBounds();
                    // Tangents are computed after normals and uvs are set, since normal-mapped
                    // materials rely on them.
                    part.Mesh.RecalculateTangents();
                    Parts.Add(part);
                }
                // The file must be consumed exactly; leftover bytes make the whole load fail.
                if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Unexpected Elephant asset bytes");
                Bounds = bounds;
            }
        }

        /// <summary>
        /// Builds one GameObject per part under a new root with an ElephantRig, sorting parts into
        /// the rig's lists by Kind. Vertices below floorY are raised by up to groundShift.
        /// </summary>
        internal ElephantRig Create(Transform parent,float groundShift,float floorY)
        {
            GameObject root = new GameObject("Elephant truck replacement");
            root.transform.SetParent(parent,false);
            ElephantRig rig = root.AddComponent<ElephantRig>();
            rig.GroundShift = groundShift;
            rig.SourceFloorY = floorY;
            foreach (Part part in Parts)
            {
                GameObject go = new GameObject(part.Name);
                go.transform.SetParent(root.transform,false);
                go.transform.localPosition = part.Pivot;
                // Two calls whose shifts and floor heights format to the same four decimals, e.g.
                // 0.1 and 0.10001 both giving "0.1000", share one fitted mesh.
                string key = part.Name + "|" + Parts.IndexOf(part) + "|" + groundShift.ToString("F4",CultureInfo.InvariantCulture) + "|" + floorY.ToString("F4",CultureInfo.InvariantCulture);
                Mesh mesh;
                if (!groundedMeshes.TryGetValue(key,out mesh))
                {
                    // Instantiate copies the source mesh, so the original in Parts stays unfitted
                    // for later shifts.
                    mesh = UnityEngine.Object.Instantiate(part.Mesh);
                    mesh.name = part.Name + " fitted ground";
                    Vector3[] vertices = mesh.vertices, normals = mesh.normals;
                    for (int i=0;i<vertices.Length;i++)
                    {
                        // Height is measured in root space by adding the pivot, matching the space
                        // of floorY.
                        float y = vertices[i].y + part.Pivot.y;
                        if (y < floorY)
                        {
                            // The lift fades to zero at the floor. With floorY 0.5 and groundShift
                            // 0.1, a vertex at y 0 rises by 0.1, one at 0.25 rises by 0.05, and
                            // one at 0.5 is not touched.
                            vertices[i].y += groundShift * (1f - y / floorY);
                            // Normal y is divided by 1 - groundShift / floorY, e.g. 0.8 for the
                            // numbers above, then renormalized, tilting normals to follow the
                            // stretched underside.
                            normals[i].y /= (1f - groundShift / floorY);
                            normals[i].Normalize();
                        }
                    }
                    mesh.vertices = vertices;
                    mesh.normals = normals;
                    mesh.RecalculateBounds();
                    mesh.RecalculateTangents();
                    groundedMeshes[key] = mesh;
                }
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = Materials[part.Material];
                renderer.shadowCastingMode = ShadowCastingMode.On;
                renderer.receiveShadows = true;
                if (part.Kind == 1)
                {
                    // Track parts get their own material copy, so changes on one rig's track do
                    // not reach the shared material. The rig destroys these copies on destroy.
                    Material material = new Material(Materials[part.Material]);
                    renderer.sharedMaterial = material;
                    rig.TrackMaterials.Add(material); rig.TrackRenderers.Add(renderer); rig.TrackUnits.Add(part.TrackUnit);
                }
                if (part.Kind == 2) rig.DoorParts.Add(go.transform);
                if (part.Kind == 3) rig.DockRamps.Add(go);
                // Every part's renderer lands here, whatever its Kind.
                rig.AllRenderers.Add(renderer);
            }
            return rig;
        }

        /// <summary>
        /// Frees everything this asset created: source meshes, shared materials, cached textures
        /// and fitted meshes. Rig-owned track material copies are left to each rig.
        /// </summary>
        internal void Dispose()
        {
            foreach (Part part in Parts) if (part.Mesh != null) UnityEngine.Object.Destroy(part.Mesh);
            foreach (Material material in Materials) if (material != null) UnityEngine.Object.Destroy(material);
            foreach (Texture2D texture in textures.Values) if (texture != null) UnityEngine.Object.Destroy(texture);
            foreach (Mesh mesh in groundedMeshes.Values) if (mesh != null) UnityEngine.Object.Destroy(mesh);
        }

        /// <summary>
        /// Reads an int count and throws unless it lies in the inclusive range min to max, e.g.
        /// materials must number 1 to 128.
        /// </summary>
        static int Count(BinaryReader r,int min,int max,string label)
        {
            int n = r.ReadInt32();
            if (n < min || n > max) throw new InvalidDataException("Invalid " + label + " count");
            return n;
        }
        /// <summary>
        /// Reads three floats and throws on any NaN or infinity, so bounds and meshes only see
        /// finite coordinates.
        /// </summary>
        static Vector3 ReadVector(BinaryReader r)
        {
            Vector3 v = new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
            if (float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z) || float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z)) throw new InvalidDataException("Non-finite model coordinate");
            return v;
        }
        /// <summary>
        /// Four floats in red, green, blue, alpha order.
        /// </summary>
        static Color ReadColor(BinaryReader r)
        {
            return new Color(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
        }
        /// <summary>
        /// Only bare file names beside the model are accepted, since any directory part makes
        /// GetFileName differ from the name. LoadImage resizes the 2x2 placeholder to the image,
        /// and linear is set for normal maps.
        /// </summary>
        Texture2D Texture(string directory,string name,bool linear)
        {
            if (Path.GetFileName(name) != name) throw new InvalidDataException("Texture must be beside Elephant asset");
            string key = name + (linear ? " linear" : " color");
            Texture2D texture;
            if (textures.TryGetValue(key,out texture)) return texture;
            texture = new Texture2D(2,2,TextureFormat.RGBA32,true,linear);
            texture.name = name;
            if (!texture.LoadImage(File.ReadAllBytes(Path.Combine(directory,name)))) { UnityEngine.Object.Destroy(texture); throw new InvalidDataException("Invalid texture " + name); }
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Bilinear;
            textures[key] = texture;
            return texture;
        }

        internal sealed class Part
        {
            internal string Name;
            internal int Kind;
            internal int Material;
            internal int TrackUnit;
            internal Vector3 Pivot;
            internal Mesh Mesh;
        }
    }

    /// <summary>
    /// Root component of one spawned model. It exposes the part lists Create fills and the
    /// ground-fit settings used for that copy.
    /// </summary>
    public sealed class ElephantRig : MonoBehaviour
    {
        public readonly List<Renderer> AllRenderers = new List<Renderer>();
        public readonly List<Renderer> TrackRenderers = new List<Renderer>();
        public readonly List<Material> TrackMaterials = new List<Material>();
        /// <summary>
        /// Parallel to TrackRenderers and TrackMaterials: entry i is the track unit number from the
        /// file for the i-th track part.
        /// </summary>
        public readonly List<int> TrackUnits = new List<int>();
        public readonly List<Material> OwnedMaterials = new List<Material>();
        public readonly List<Mesh> OwnedMeshes = new List<Mesh>();
        public readonly List<Transform> DoorParts = new List<Transform>();
        public readonly List<GameObject> DockRamps = new List<GameObject>();
        public float TrackPhase { get; internal set; }
        public float Speed { get; internal set; }
        public float GroundShift { get; internal set; }
        public float SourceFloorY { get; internal set; }
        /// <summary>
        /// Applies the same lift as mesh fitting to a single point in root space, e.g. with floorY
        /// 0.5 and shift 0.1 a point at y 0 maps to y 0.1.
        /// </summary>
        public Vector3 SourcePoint(Vector3 p)
        {
            if (p.y < SourceFloorY) p.y += GroundShift * (1f - p.y / SourceFloorY);
            return p;
        }
        /// <summary>
        /// Destroys only the lists this rig holds. Shared materials and meshes belong to
        /// ElephantAsset and are freed by its Dispose.
        /// </summary>
        void OnDestroy()
        {
            foreach (Material m in TrackMaterials) if (m != null) UnityEngine.Object.Destroy(m);
            foreach (Material m in OwnedMaterials) if (m != null) UnityEngine.Object.Destroy(m);
            foreach (Mesh mesh in OwnedMeshes) if (mesh != null) UnityEngine.Object.Destroy(mesh);
        }
    }
}
