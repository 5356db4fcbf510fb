// Stand-in for the Unity engine: meshes with submeshes, 16/32-bit indices, and the raw vertex and
// index buffers (one interleaved stream: position, normal, uv) that ElephantDeviceMesh copies.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0 }

    public sealed class GraphicsBuffer : IDisposable
    {
        readonly byte[] bytes;
        readonly ushort[] shorts;
        public int stride { get; }
        public int count { get; }
        internal GraphicsBuffer(byte[] bytes, int stride) { this.bytes = bytes; this.stride = stride; count = stride == 0 ? 0 : bytes.Length / stride; }
        internal GraphicsBuffer(ushort[] shorts) { this.shorts = shorts; stride = 2; count = shorts.Length; }
        public void GetData(Array data)
        {
            if (bytes != null) Buffer.BlockCopy(bytes, 0, data, 0, Math.Min(bytes.Length, Buffer.ByteLength(data)));
            else Array.Copy(shorts, data, Math.Min(shorts.Length, data.Length));
        }
        /// <summary>
        /// Dispose does nothing in this stub, while Unity's releases the buffer's GPU memory.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class Mesh : Object
    {
        Vector3[] positions = new Vector3[0], normalArray = new Vector3[0];
        Vector2[] uvArray = new Vector2[0];
        List<int[]> submeshes = new List<int[]> { new int[0] };
        VertexAttributeDescriptor[] layout = new VertexAttributeDescriptor[0];
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public int vertexCount => positions.Length;
        public int vertexBufferCount => 1;
        public Vector3[] vertices
        {
            get => (Vector3[])positions.Clone();
            set { if (value.Length != positions.Length) { normalArray = new Vector3[0]; uvArray = new Vector2[0]; } positions = (Vector3[])value.Clone(); }
        }
        public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvArray.Clone(); set => uvArray = (Vector2[])value.Clone(); }
        public int[] triangles { get => submeshes.SelectMany(s => s).ToArray(); set => submeshes = new List<int[]> { Checked(value) }; }
        public int subMeshCount
        {
            get => submeshes.Count;
            set { while (submeshes.Count < value) submeshes.Add(new int[0]); if (submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value); }
        }
        public Bounds bounds
        {
            get
            {
                if (positions.Length == 0) return new Bounds();
                var b = new Bounds(positions[0], Vector3.zero);
                foreach (var p in positions) b.Encapsulate(p);
                return b;
            }
        }
        int[] Checked(IEnumerable<int> indices)
        {
            int[] list = indices.ToArray();
            if (list.Any(i => i < 0 || i >= positions.Length)) throw new ArgumentException("Mesh index out of range");
            return list;
        }
        public void SetTriangles(int[] indices, int submesh) => SetTriangles((IEnumerable<int>)indices, submesh);
        public void SetTriangles(List<int> indices, int submesh) => SetTriangles((IEnumerable<int>)indices, submesh);
        void SetTriangles(IEnumerable<int> indices, int submesh) { if (submesh >= subMeshCount) subMeshCount = submesh + 1; submeshes[submesh] = Checked(indices); }
        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;
        public uint GetIndexCount(int submesh) => (uint)submeshes[submesh].Length;
        /// <summary>
        /// Empty here because bounds is recomputed from the positions on every read; Unity stores
        /// the bounds and updates them in this call.
        /// </summary>
        public void RecalculateBounds() { }
        /// <summary>
        /// Does nothing in this stub, which stores no tangents; Unity computes tangents from the
        /// normals and uv.
        /// </summary>
        public void RecalculateTangents() { }
        public void RecalculateNormals()
        {
            var n = new Vector3[positions.Length];
            int[] t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 face = Vector3.Cross(positions[t[i + 1]] - positions[t[i]], positions[t[i + 2]] - positions[t[i]]);
                n[t[i]] += face; n[t[i + 1]] += face; n[t[i + 2]] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normalArray = n;
        }
        internal override Object Clone()
        {
            var copy = new Mesh { name = name + "(Clone)", indexFormat = indexFormat, positions = positions, normalArray = normalArray, uvArray = uvArray };
            copy.submeshes = submeshes.Select(s => (int[])s.Clone()).ToList();
            return copy;
        }

        public VertexAttributeDescriptor[] GetVertexAttributes()
        {
            var list = new List<VertexAttributeDescriptor> { new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3) };
            if (normalArray.Length == positions.Length && positions.Length > 0) list.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3));
            if (uvArray.Length == positions.Length && positions.Length > 0) list.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2));
            return list.ToArray();
        }
        public void SetVertexBufferParams(int count, params VertexAttributeDescriptor[] attributes)
        {
            layout = attributes;
            positions = new Vector3[count];
            normalArray = attributes.Any(a => a.attribute == VertexAttribute.Normal) ? new Vector3[count] : new Vector3[0];
            uvArray = attributes.Any(a => a.attribute == VertexAttribute.TexCoord0) ? new Vector2[count] : new Vector2[0];
            submeshes = new List<int[]> { new int[0] };
        }
        static int Stride(VertexAttributeDescriptor[] attributes) => attributes.Sum(a => a.dimension * 4);
        /// <summary>
        /// The stream argument is ignored because this stub keeps a single interleaved stream,
        /// while Unity returns the buffer of the stream asked for.
        /// </summary>
        public GraphicsBuffer GetVertexBuffer(int stream)
        {
            var attributes = GetVertexAttributes();
            int stride = Stride(attributes);
            var floats = new List<float>();
            for (int v = 0; v < positions.Length; v++)
                foreach (var a in attributes)
                {
                    if (a.attribute == VertexAttribute.Position) floats.AddRange(new[] { positions[v].x, positions[v].y, positions[v].z });
                    if (a.attribute == VertexAttribute.Normal) floats.AddRange(new[] { normalArray[v].x, normalArray[v].y, normalArray[v].z });
                    if (a.attribute == VertexAttribute.TexCoord0) floats.AddRange(new[] { uvArray[v].x, uvArray[v].y });
                }
            var bytes = new byte[floats.Count * 4];
            Buffer.BlockCopy(floats.ToArray(), 0, bytes, 0, bytes.Length);
            return new GraphicsBuffer(bytes, stride);
        }
        public void SetVertexBufferData(byte[] data, int dataStart, int meshBufferStart, int count, int stream)
        {
            var floats = new float[count / 4];
            Buffer.BlockCopy(data, dataStart, floats, 0, floats.Length * 4);
            int k = meshBufferStart / 4, perVertex = Stride(layout) / 4;
            for (int v = k / perVertex; v < positions.Length && k < floats.Length; v++)
                foreach (var a in layout)
                {
                    if (a.attribute == VertexAttribute.Position) positions[v] = new Vector3(floats[k], floats[k + 1], floats[k + 2]);
                    if (a.attribute == VertexAttribute.Normal) normalArray[v] = new Vector3(floats[k], floats[k + 1], floats[k + 2]);
                    if (a.attribute == VertexAttribute.TexCoord0) uvArray[v] = new Vector2(floats[k], floats[k + 1]);
                    k += a.dimension;
                }
        }
        public GraphicsBuffer GetIndexBuffer()
        {
            // Unity also reads 32-bit index buffers; this stub throws for them.
            if (indexFormat != IndexFormat.UInt16) throw new NotSupportedException("Only 16-bit index buffers are read here");
            return new GraphicsBuffer(triangles.Select(i => (ushort)i).ToArray());
        }

        /// <summary>An axis-aligned box of 24 vertices and 12 triangles, for primitives and stand-in content.</summary>
        internal static Mesh Box(string name, Vector3 center, Vector3 size)
        {
            var mesh = new Mesh { name = name };
            var v = new List<Vector3>(); var t = new List<int>(); var uv = new List<Vector2>();
            AddBox(v, t, uv, center, size);
            mesh.vertices = v.ToArray(); mesh.uv = uv.ToArray(); mesh.triangles = t.ToArray(); mesh.RecalculateNormals();
            return mesh;
        }
        internal static void AddBox(List<Vector3> v, List<int> t, List<Vector2> uv, Vector3 center, Vector3 size)
        {
            Vector3 h = size * 0.5f;
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            for (int a = 0; a < 3; a++) for (int sign = -1; sign <= 1; sign += 2)
            {
                Vector3 n = axes[a] * sign, u = axes[(a + 1) % 3], w = axes[(a + 2) % 3];
                if (sign < 0) { var swap = u; u = w; w = swap; }
                int start = v.Count;
                foreach (var (i, j) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                {
                    v.Add(center + Vector3.Scale(n + u * i + w * j, h));
                    uv.Add(new Vector2((i + 1) * 0.5f, (j + 1) * 0.5f));
                }
                t.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0 }
    public enum VertexAttributeFormat { Float32 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute;
        public VertexAttributeFormat format;
        public int dimension;
        public int stream;
        public VertexAttributeDescriptor(VertexAttribute attribute, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
    }
}
