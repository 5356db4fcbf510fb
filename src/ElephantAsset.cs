/*
 * Loads a binary model file and its textures from one directory into Unity materials and per-part
 * meshes, then builds ElephantRig hierarchies from that data. The constructor reads everything in
 * one fixed order: header, materials, then parts with their vertices and indices. It throws
 * InvalidDataException on any out-of-range count, index, kind or coordinate, or on leftover bytes.
 * Create clones each part mesh with a ground fit, caches the clone across calls, attaches
 * renderers and files parts into the rig's lists by kind. The asset owns the textures, materials,
 * base meshes and fitted meshes, and Dispose destroys all of them.
 */
using UnityEngine;

namespace EvdaVan
{
    internal sealed class ElephantAsset
    {
        private const int FormatVersion = 1;
        /// <summary>
        /// Limit on vertices per part as stored in the file; a double-sided part ends up with twice
        /// this many in its mesh.
        /// </summary>
        private const int MaxVertices = 250000;
        /// <summary>
        /// Part kind codes read from the file: a value outside KindBody through KindDockRamp is
        /// rejected, and Create uses the code to decide which rig list a part joins.
        /// </summary>
        private const int KindBody = 0;
        private const int KindTrack = 1;
        private const int KindCargoDoor = 2;
        private const int KindDockRamp = 3;

        internal readonly Material[] Materials;
        internal readonly System.Collections.Generic.List<Part> Parts = new System.Collections.Generic.List<Part>();
        /// <summary>
        /// Box around every part vertex offset by its pivot, taken from the file data before
        /// double-siding or ground fitting.
        /// </summary>
        internal readonly Bounds Bounds;
        /// <summary>
        /// Keyed by file name plus a color-space suffix, so materials that name the same image
        /// share one texture.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Texture2D> textures = new System.Collections.Generic.Dictionary<string, Texture2D>();
        /// <summary>
        /// Survives across Create calls so rigs with matching keys share one fitted mesh.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Mesh> groundedMeshes =
            new System.Collections.Generic.Dictionary<string, Mesh>();

        internal ElephantAsset(string directory)
        {
            using (var r = new System.IO.BinaryReader(System.IO.File.OpenRead(
                System.IO.Path.Combine(directory, "elephant.elph"))))
            {
                if (new string(r.ReadChars(4)) != "ELPH" || r.ReadInt32() != FormatVersion)
                    throw new System.IO.InvalidDataException("Unsupported Elephant asset");
                // Materials must number 1 to 128, and each part's material index is checked
                // against this array.
                int count = Count(r, 1, 128, "materials");
                Materials = new Material[count];
                // Kept per material because the flag is applied to part geometry below rather than
                // to the Material itself.
                bool[] doubleSidedMats = new bool[count];
                Shader shader = Shader.Find("Standard");
                if (shader == null) throw new System.InvalidOperationException("Standard shader is unavailable");
                for (int i = 0; i < count; i++)
                {
                    var m = new Material(shader);
                    m.name = r.ReadString(); m.color = ReadColor(r);
                    m.SetFloat("_Metallic", r.ReadSingle());
                    m.SetFloat("_Glossiness", r.ReadSingle());
                    string texture = r.ReadString();
                    string normalTexture = r.ReadString();
                    string emissionTexture = r.ReadString();
                    Color emission = ReadColor(r);
                    doubleSidedMats[i] = r.ReadBoolean();
                    if (texture.Length > 0) m.mainTexture = Texture(directory, texture, false);
                    if (normalTexture.Length > 0)
                    {
                        m.SetTexture("_BumpMap", Texture(directory, normalTexture, true));
                        m.SetFloat("_BumpScale", 1f);
                        m.EnableKeyword("_NORMALMAP");
                    }
                    // Emission is switched on only when some component of the color is above zero;
                    // otherwise the emission texture is never loaded, even if one is named.
                    if (emission.maxColorComponent > 0f)
                    {
                        m.EnableKeyword("_EMISSION");
                        m.SetColor("_EmissionColor", emission);
                        if (emissionTexture.Length > 0)
                            m.SetTexture("_EmissionMap", Texture(directory, emissionTexture, false));
                    }
                    Materials[i] = m;
                }
                count = Count(r, 1, 512, "parts");
                Bounds b = new Bounds();
                bool first = true;
                for (int p = 0; p < count; p++)
                {
                    // Object initializers run in written order, so this reads name, kind, material
                    // index, track unit and pivot in file order.
                    Part part = new Part {Name = r.ReadString(), Kind = r.ReadInt32(),
                        Material = r.ReadInt32(), TrackUnit = r.ReadInt32(), Pivot = ReadVector(r)};
                    if (part.Material < 0 || part.Material >= Materials.Length ||
                        part.Kind < KindBody || part.Kind > KindDockRamp)
                        throw new System.IO.InvalidDataException("Invalid Elephant part");
                    int vertexCount = Count(r, 3, MaxVertices, "vertices");
                    Vector3[] verts = new Vector3[vertexCount];
                    Vector3[] normals = new Vector3[vertexCount];
                    Vector2[] uvs = new Vector2[vertexCount];
                    for (int i = 0; i < vertexCount; i++)
                    {
                        verts[i] = ReadVector(r); normals[i] = ReadVector(r);
                        uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                        Vector3 world = verts[i] + part.Pivot;
                        // The first vertex seeds the box, because a default Bounds sits at the
                        // origin and would pull the origin into the result.
                        if (first) { b = new Bounds(world, Vector3.zero); first = false; }
                        else b.Encapsulate(world);
                    }
                    // Accepts 3 to 1,500,000 indices, and the count must divide into whole
                    // triangles.
                    int indexCount = Count(r, 3, 1_500_000, "indices");
                    if ((indexCount % 3) != 0)
                        throw new System.IO.InvalidDataException("Non-triangular Elephant mesh");
                    int[] triangles = new int[indexCount];
                    for (int i = 0; i < indexCount; i++)
                    {
                        triangles[i] = r.ReadInt32();
                        if (triangles[i] < 0 || triangles[i] >= vertexCount)
                            throw new System.IO.InvalidDataException("Invalid Elephant vertex index");
                    }
                    // Builds a back face by copying every vertex and pointing the copy's normal
                    // the other way, so one material flag makes the part visible from both sides.
                    if (doubleSidedMats[part.Material])
                    {
                        Vector3[] duplicatedVerts = new Vector3[vertexCount * 2];
                        Vector3[] duplicatedNormals = new Vector3[vertexCount * 2];
                        Vector2[] duplicatedUvs = new Vector2[vertexCount * 2];
                        for (int i = 0; i < vertexCount; i++)
                        {
                            duplicatedVerts[i] = duplicatedVerts[i + vertexCount] = verts[i];
                            duplicatedNormals[i] = normals[i];
                            duplicatedNormals[i + vertexCount] = -normals[i];
                            duplicatedUvs[i] = duplicatedUvs[i + vertexCount] = uvs[i];
                        }
                        verts = duplicatedVerts; normals = duplicatedNormals; uvs = duplicatedUvs;
                        int[] duplicatedTriangles = new int[indexCount * 2];
                        System.Array.Copy(triangles, duplicatedTriangles, indexCount);
                        for (int i = 0; i < indexCount; i += 3)
                        {
                            // Swapping the second and third index reverses the winding; with 10
                            // vertices, triangle (0,1,2) gains a back face (10,12,11).
                            duplicatedTriangles[indexCount + i] = triangles[i] + vertexCount;
                            duplicatedTriangles[indexCount + i + 1] = triangles[i + 2] + vertexCount;
                            duplicatedTriangles[indexCount + i + 2] = triangles[i + 1] + vertexCount;
                        }
                        triangles = duplicatedTriangles;
                    }
                    part.Mesh = new Mesh {name = part.Name,
                        indexFormat = UnityEngine.Rendering.IndexFormat.UInt32};
                    part.Mesh.vertices = verts; part.Mesh.normals = normals; part.Mesh.uv = uvs;
                    part.Mesh.triangles = triangles; part.Mesh.RecalculateBounds();
                    // Tangents are derived from the normals and UVs set above, which the normal
                    // map depends on.
                    part.Mesh.RecalculateTangents();
                    Parts.Add(part);
                }
                // Rejects the file if anything follows the last part.
                if (r.BaseStream.Position != r.BaseStream.Length)
                    throw new System.IO.InvalidDataException("Unexpected Elephant asset bytes");
                Bounds = b;
            }
        }

        /// <summary>
        /// Ground-fitted meshes are cached per part name and index, ground shift and floor height,
        /// rounded to four decimals. Rigs with the same shift and floor height share one mesh,
        /// owned by this asset and not by the rig.
        /// </summary>
        internal ElephantRig Create(Transform parent, float groundShift, float floorY)
        {
            var root = new GameObject("Elephant truck replacement");
            root.transform.SetParent(parent, false);
            var rig = root.AddComponent<ElephantRig>();
            rig.GroundShift = groundShift; rig.SourceFloorY = floorY;
            foreach (Part part in Parts)
            {
                var go = new GameObject(part.Name);
                go.transform.SetParent(root.transform, false);
                go.transform.localPosition = part.Pivot;
                // The part index keeps parts that share a name apart. The invariant F4 format
                // gives the same key under any culture, so 0.10001 and 0.1 both become 0.1000 and
                // share a mesh.
                string key = part.Name + "|" + Parts.IndexOf(part) + "|" + groundShift.ToString("F4",
                    System.Globalization.CultureInfo.InvariantCulture) + "|" + floorY.ToString("F4",
                    System.Globalization.CultureInfo.InvariantCulture);
                Mesh mesh;
                if (!groundedMeshes.TryGetValue(key, out mesh))
                {
                    // Works on a copy so the part's base mesh stays unfitted for other keys.
                    mesh = Object.Instantiate(part.Mesh) as Mesh;
                    mesh.name = part.Name + " fitted ground";
                    Vector3[] verts = mesh.vertices;
                    Vector3[] normals = mesh.normals;
                    for (int i = 0; i < verts.Length; i++)
                    {
                        // The floor test uses height in rig space, which includes the pivot, but
                        // the shift is added to the part-local vertex.
                        float y = verts[i].y + part.Pivot.y;
                        if (y < floorY)
                        {
                            // With floorY 0.5 and groundShift 0.1, a vertex at height 0 gets keep
                            // 1 and rises to 0.1, one at 0.25 rises to 0.3, and at the floor keep
                            // is 0, so the surface stays continuous.
                            float keep = 1f - y / floorY;
                            verts[i].y += groundShift * keep;
                            // Below the floor, heights map as y(1 - s/f) + s, a vertical stretch
                            // by 1 - s/f. Dividing the normal's y by that factor keeps it
                            // perpendicular; for the numbers above it divides by 0.8.
                            normals[i].y /= 1f - groundShift / floorY;
                            normals[i].Normalize();
                        }
                    }
                    mesh.vertices = verts;
                    mesh.normals = normals;
                    mesh.RecalculateBounds();
                    mesh.RecalculateTangents();
                    groundedMeshes[key] = mesh;
                }
                go.AddComponent<MeshFilter>().sharedMesh = (Mesh)mesh;
                var renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = Materials[part.Material];
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                renderer.receiveShadows = true;
                // Each rig gets its own copy of a track material, so changes to it reach only this
                // rig; ElephantRig destroys these copies itself.
                if (part.Kind == KindTrack)
                {
                    Material material = new Material(Materials[part.Material]);
                    renderer.sharedMaterial = material;
                    rig.TrackMaterials.Add(material); rig.TrackRenderers.Add(renderer);
                    rig.TrackUnits.Add(part.TrackUnit);
                }
                if (part.Kind == KindCargoDoor) rig.DoorParts.Add(go.transform);
                if (part.Kind == KindDockRamp) rig.DockRamps.Add(go);
                // Holds every part renderer, track renderers included.
                rig.AllRenderers.Add(renderer);
            }
            return rig;
        }

        /// <summary>
        /// Destroys the fitted meshes that rigs built by Create still reference through their
        /// MeshFilters. It does not touch the per-rig track materials, which ElephantRig destroys.
        /// </summary>
        internal void Dispose()
        {
            foreach (Part p in Parts) if (p.Mesh != null) Object.Destroy(p.Mesh);
            foreach (Material m in Materials) if (m != null) Object.Destroy(m);
            foreach (Texture2D t in textures.Values) if (t != null) Object.Destroy(t);
            foreach (Mesh m in groundedMeshes.Values) if (m != null) Object.Destroy(m);
        }

        /// <summary>
        /// Reads one 32-bit count and throws unless it lies within the inclusive min to max range.
        /// </summary>
        private static int Count(System.IO.BinaryReader r, int min, int max, string label)
        {
            int count = r.ReadInt32();
            if (count < min || count > max) throw new System.IO.InvalidDataException("Invalid " + label + " count");
            return count;
        }
        private static Vector3 ReadVector(System.IO.BinaryReader r)
        {
            Vector3 v = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            // Positions, normals and pivots must be finite; colors read by ReadColor get no such
            // check.
            if (float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z) ||
                float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z))
                throw new System.IO.InvalidDataException("Non-finite model coordinate");
            return v;
        }
        private static Color ReadColor(System.IO.BinaryReader r)
        {
            return new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }
        private Texture2D Texture(string directory, string name, bool linear)
        {
            // A name equal to its own file-name part contains no directory components, so only
            // files directly in the asset directory load.
            if (System.IO.Path.GetFileName(name) != name)
                throw new System.IO.InvalidDataException("Texture must be beside Elephant asset");
            // The suffix keeps the same file as two separate textures when it is used both as
            // color and as normal data.
            string key = name + (linear ? " linear" : " color");
            Texture2D t;
            if (textures.TryGetValue(key, out t)) return t;
            // The 2x2 size is a placeholder that LoadImage replaces with the image's size; mipmaps
            // are on, and the linear flag selects the color space.
            t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) {name = name};
            if (!ImageConversion.LoadImage(t, System.IO.File.ReadAllBytes(System.IO.Path.Combine(directory, name))))
            {
                // A failed texture is destroyed before the throw and never enters the cache.
                Object.Destroy(t);
                throw new System.IO.InvalidDataException("Invalid texture " + name);
            }
            t.wrapMode = TextureWrapMode.Repeat; t.filterMode = FilterMode.Bilinear;
            textures[key] = t; return t;
        }
        /// <summary>
        /// Holds one part's values as read from the file, together with its built mesh; Kind holds
        /// one of the Kind constants.
        /// </summary>
        internal sealed class Part
        {
            internal string Name; internal int Kind, Material, TrackUnit; internal Vector3 Pivot; internal Mesh Mesh;
        }
    }
}
