/*
 * Tests ElephantAsset against a small binary model that the nested Elph builder writes. Each test
 * changes one field of a valid default file, writes the file into a fresh temporary folder beside
 * a copy of grey.png, and gives that folder to the ElephantAsset constructor. The tests cover
 * reading one material and one part, doubling a two-sided part, the fitted vertex heights for each
 * part and floor height, and an InvalidDataException with an exact message for each malformed
 * variant.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using EvdaVan;
using UnityEngine;
using Xunit;

namespace ElephantTruck.Tests;

public class AssetTests : Harness
{
    /// <summary>One material and one three-vertex part in the layout ElephantAsset reads.</summary>
    public sealed class Elph
    {
        /// <summary>
        /// Each field here is one value of the written file. The defaults make a valid file, and
        /// each BadFiles case breaks exactly one of them.
        /// </summary>
        public string Magic = "ELPH", Texture = "grey.png";
        public int Version = 1, Materials = 1, Kind = 0, Vertices = 3, Parts = 1;
        public int[] Indices = { 0, 1, 2 };
        /// <summary>
        /// The x of the first vertex of every part; the other two vertices take their own index as
        /// x.
        /// </summary>
        public float FirstX;
        /// <summary>
        /// TwoSided is the flag that ends the material record. Trailing writes one extra byte after
        /// the last part.
        /// </summary>
        public bool TwoSided, Trailing;

        /// <summary>
        /// Returns the folder, not the file. BinaryWriter gives strings a length prefix and writes
        /// ints and floats as four little-endian bytes each.
        /// </summary>
        public string Write()
        {
            string folder = Directory.CreateTempSubdirectory("elephant-asset").FullName;
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", "grey.png"), Path.Combine(folder, "grey.png"));
            using var w = new BinaryWriter(File.Create(Path.Combine(folder, "elephant.elph")));
            // The magic is written as raw ASCII bytes with no length prefix, unlike every string
            // written after it.
            w.Write(Encoding.ASCII.GetBytes(Magic)); w.Write(Version); w.Write(Materials);
            w.Write("beh_metal"); Floats(w, 0.5f, 0.5f, 0.5f, 1f, 0f, 0.2f);
            w.Write(Texture); w.Write(""); w.Write(""); Floats(w, 0f, 0f, 0f, 1f); w.Write(TwoSided);
            w.Write(Parts);
            for (int p = 0; p < Parts; p++)
            {
                // Every part has the same name; each later one stands one unit higher.
                w.Write("Green elephant - beh_hull"); w.Write(Kind); w.Write(0); w.Write(0); Floats(w, 0f, 1f, 0f);
                w.Write(Vertices);
                // Each vertex is eight floats. For part 1, the third vertex has x 2 and a second
                // float of 1 + 1 = 2.
                for (int v = 0; v < 3; v++) { Floats(w, v == 0 ? FirstX : v, (v == 2 ? 1f : 0f) + p, 0f, 0f, 0f, 1f, 0f, 0f); }
                // The index count comes before the indices. BadFiles expects four indices to be
                // refused as non-triangular.
                w.Write(Indices.Length); foreach (int i in Indices) w.Write(i);
            }
            if (Trailing) w.Write((byte)0);
            return folder;
        }

        static void Floats(BinaryWriter w, params float[] values) { foreach (float f in values) w.Write(f); }
    }

    [Fact]
    public void ReadsMaterialsAndPartsWithTheirTexture()
    {
        var asset = new ElephantAsset(new Elph().Write());
        Assert.Equal("beh_metal", asset.Materials[0].name);
        Assert.Equal("grey.png", asset.Materials[0].mainTexture.name);
        Mesh mesh = asset.Parts.Single().Mesh;
        Assert.Equal(new[] { 0, 1, 2 }, mesh.triangles);
        Assert.Equal(new Vector3(0f, 1f, 0f), asset.Bounds.min);
    }

    [Fact]
    public void TwoSidedMaterialDoublesThePartWithReversedBackFaces()
    {
        // The back copy appends the three vertices as 3 to 5 and lists them as 3, 5, 4. This
        // reverses the winding and keeps each position, while its normals point the other way.
        Mesh mesh = new ElephantAsset(new Elph { TwoSided = true }.Write()).Parts.Single().Mesh;
        Assert.Equal(6, mesh.vertices.Length);
        Assert.Equal(new[] { 0, 1, 2, 3, 5, 4 }, mesh.triangles);
        Assert.Equal(-mesh.normals[0], mesh.normals[3]);
        Assert.Equal(mesh.vertices[1], mesh.vertices[4]);
    }

    [Fact]
    public void FittedMeshesFollowEachPartAndFloorHeight()
    {
        var asset = new ElephantAsset(new Elph { Parts = 2 }.Write());
        Transform parent = new GameObject("mount").transform;
        Vector3[] Vertices(ElephantRig rig, int part) => rig.AllRenderers[part].GetComponent<MeshFilter>().sharedMesh.vertices;
        // Create runs twice on one parent, with floor heights 1.5 and then 2.5. Only the rig from
        // the second call is checked.
        asset.Create(parent, 0.1f, 1.5f);
        ElephantRig rig = asset.Create(parent, 0.1f, 2.5f);
        // The vertex at root height 1 rises by 0.1 * (1 - 1 / 2.5) under the second floor height.
        Assert.Equal(0.06f, Vertices(rig, 0)[0].y, 4);
        // The third vertex of the second part is written at y 2 and must keep that height.
        Assert.Equal(2f, Vertices(rig, 1)[2].y, 4);
    }

    /// <summary>
    /// Each row pairs a file broken in one field with the exact message of the exception it must
    /// raise.
    /// </summary>
    public static TheoryData<Elph, string> BadFiles => new()
    {
        { new Elph { Magic = "ELPX" }, "Unsupported Elephant asset" },
        { new Elph { Version = 2 }, "Unsupported Elephant asset" },
        { new Elph { Materials = 0 }, "Invalid materials count" },
        { new Elph { Vertices = 2 }, "Invalid vertices count" },
        { new Elph { Kind = 4 }, "Invalid Elephant part" },
        { new Elph { Indices = new[] { 0, 1, 3 } }, "Invalid Elephant vertex index" },
        { new Elph { Indices = new[] { 0, 1, 2, 0 } }, "Non-triangular Elephant mesh" },
        { new Elph { FirstX = float.NaN }, "Non-finite model coordinate" },
        { new Elph { Trailing = true }, "Unexpected Elephant asset bytes" },
        { new Elph { Texture = "../grey.png" }, "Texture must be beside Elephant asset" },
    };

    [Theory]
    [MemberData(nameof(BadFiles))]
    public void RejectsMalformedFiles(Elph file, string message)
    {
        // Assert.Throws needs exactly this exception type, so any other failure, such as a missing
        // file, fails the case.
        var error = Assert.Throws<InvalidDataException>(() => new ElephantAsset(file.Write()));
        Assert.Equal(message, error.Message);
    }
}
