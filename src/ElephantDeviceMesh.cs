/*
 * Copies the raw vertex streams of one mesh into another and returns the source's index list, so
 * the caller sets the indices on the target itself. Only a single triangle submesh with 16-bit
 * indices is accepted.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace EvdaVan
{
    internal static class ElephantDeviceMesh
    {
        internal static ushort[] CopyBuffers(Mesh source, Mesh target)
        {
            // Any other layout throws here, before the target is written, so a rejected call
            // leaves the target unchanged.
            if (source.subMeshCount != 1 || source.indexFormat != IndexFormat.UInt16 ||
                source.GetTopology(0) != MeshTopology.Triangles)
                throw new InvalidOperationException("Unknown mesh layout for " + source.name);

            // The vertex count and layout must be set before any stream data can be written.
            target.SetVertexBufferParams(source.vertexCount, source.GetVertexAttributes());
            for (int stream = 0; stream < source.vertexBufferCount; stream++)
            {
                using (var buffer = source.GetVertexBuffer(stream))
                {
                    // Stride times count is the whole stream in bytes, so each stream is copied in
                    // one call.
                    byte[] data = new byte[buffer.stride * buffer.count];
                    buffer.GetData(data);
                    target.SetVertexBufferData(data, 0, 0, data.Length, stream);
                }
            }

            var indices = new ushort[source.GetIndexCount(0)];
            using (var buffer = source.GetIndexBuffer()) buffer.GetData(indices);
            return indices;
        }
    }
}
