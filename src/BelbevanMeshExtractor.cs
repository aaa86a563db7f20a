/*
 * Turns a Unity mesh into plain arrays of positions, UVs, normals, tangents and per-sub-mesh
 * triangle indices. ReadRawMesh first copies the CPU-side data when the mesh is readable;
 * otherwise, or if that throws, it copies the mesh's GPU vertex and index buffers back into byte
 * arrays and decodes them. Each failure or GPU recovery becomes a warning string instead of an
 * exception, and the caller gets null only when both paths fail. Triangles holds one entry per
 * sub-mesh, with an empty array for any sub-mesh that is not a triangle list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace BriviVan
{
    internal static class BelbevanMeshExtractor
    {
        /// <summary>
        /// Warnings are prefixed with prefabName and the mesh name. A successful GPU readback also
        /// adds a warning, so a non-empty list does not by itself mean the read failed.
        /// </summary>
        internal static RawMesh ReadRawMesh(Mesh mesh, string prefabName, List<string> warnings)
        {
            try
            {
                // A non-readable mesh adds no warning here and goes straight to the GPU path.
                if (mesh.isReadable)
                {
                    var raw = new RawMesh
                    {
                        Vertices = mesh.vertices,
                        UVs = mesh.uv,
                        Normals = mesh.normals,
                        Tangents = mesh.tangents
                    };
                    for (int i = 0; i < mesh.subMeshCount; i++)
                        raw.Triangles.Add(mesh.GetTopology(i) == MeshTopology.Triangles ? mesh.GetTriangles(i) : Array.Empty<int>());
                    return raw;
                }
            }
            catch (Exception ex)
            {
                // Only exceptions from the CPU path are caught here, so the GPU attempt still runs
                // after a failed CPU read.
                warnings.Add($"{prefabName}/{mesh.name}: CPU read failed: {ex.Message}");
            }
            try
            {
                var recovered = ReadBackMeshFromGPU(mesh);
                warnings.Add($"{prefabName}/{mesh.name}: GPU readback succeeded ({recovered.Vertices.Length} vertices)");
                return recovered;
            }
            catch (Exception ex)
            {
                warnings.Add($"{prefabName}/{mesh.name}: GPU recovery unavailable: {ex.GetType().Name} - {ex.Message}");
                return null;
            }
        }

        private static RawMesh ReadBackMeshFromGPU(Mesh mesh)
        {
            // These checks throw instead of returning, so ReadRawMesh records the reason as a
            // warning and returns null.
            if (!SystemInfo.supportsAsyncGPUReadback) throw new NotSupportedException("Async GPU readback unsupported by this graphics device");
            if (!mesh.HasVertexAttribute(VertexAttribute.Position)) throw new NotSupportedException("Position attribute missing");
            if (mesh.GetVertexAttributeFormat(VertexAttribute.Position) != VertexAttributeFormat.Float32 ||
                mesh.GetVertexAttributeDimension(VertexAttribute.Position) < 3)
                throw new NotSupportedException("GPU vertex position format is not Float32x3");

            int positionStream = mesh.GetVertexAttributeStream(VertexAttribute.Position);
            // Caches bytes per vertex stream, so a UV channel stored in the same stream as
            // positions does not trigger a second GPU readback.
            var streamBytes = new Dictionary<int, byte[]>();
            byte[] positionBytes = ReadVertexStream(mesh, positionStream);
            streamBytes[positionStream] = positionBytes;
            int vertexCount = mesh.vertexCount;
            int positionStride = mesh.GetVertexBufferStride(positionStream);
            int positionOffset = mesh.GetVertexAttributeOffset(VertexAttribute.Position);
            var raw = new RawMesh { Vertices = new Vector3[vertexCount] };
            for (int i = 0; i < vertexCount; i++)
            {
                // With a stride of 32 and a position offset of 0, vertex 2 starts at byte 64, and
                // its x, y and z floats are read at 64, 68 and 72.
                int offset = i * positionStride + positionOffset;
                raw.Vertices[i] = new Vector3(
                    ReadFloat(positionBytes, offset),
                    ReadFloat(positionBytes, offset + 4),
                    ReadFloat(positionBytes, offset + 8));
            }

            // UVs stay an empty array, not null, when TexCoord0 is absent or not at least two
            // Float32 values.
            raw.UVs = Array.Empty<Vector2>();
            if (mesh.HasVertexAttribute(VertexAttribute.TexCoord0) &&
                mesh.GetVertexAttributeFormat(VertexAttribute.TexCoord0) == VertexAttributeFormat.Float32 &&
                mesh.GetVertexAttributeDimension(VertexAttribute.TexCoord0) >= 2)
            {
                int uvStream = mesh.GetVertexAttributeStream(VertexAttribute.TexCoord0);
                if (!streamBytes.TryGetValue(uvStream, out var uvBytes))
                {
                    uvBytes = ReadVertexStream(mesh, uvStream);
                    streamBytes[uvStream] = uvBytes;
                }
                int uvStride = mesh.GetVertexBufferStride(uvStream);
                int uvOffset = mesh.GetVertexAttributeOffset(VertexAttribute.TexCoord0);
                raw.UVs = new Vector2[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    int offset = i * uvStride + uvOffset;
                    raw.UVs[i] = new Vector2(ReadFloat(uvBytes, offset), ReadFloat(uvBytes, offset + 4));
                }
            }

            byte[] indexBytes = ReadIndexBuffer(mesh);
            // Any index format other than UInt16 is read as 4-byte indices.
            int indexStride = mesh.indexFormat == IndexFormat.UInt16 ? 2 : 4;
            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                SubMeshDescriptor descriptor = mesh.GetSubMesh(sub);
                if (descriptor.topology != MeshTopology.Triangles)
                {
                    raw.Triangles.Add(Array.Empty<int>());
                    continue;
                }
                int[] indices = new int[descriptor.indexCount];
                for (int i = 0; i < indices.Length; i++)
                {
                    // indexStart is counted in indices, not bytes. With 16-bit indices, indexStart
                    // 6 and i = 1, the offset is 7 * 2 = 14.
                    int offset = (descriptor.indexStart + i) * indexStride;
                    // baseVertex is added after the raw index is read, so the stored value points
                    // into the whole vertex array.
                    indices[i] = (int)(indexStride == 2 ? BitConverter.ToUInt16(indexBytes, offset) : BitConverter.ToUInt32(indexBytes, offset)) + descriptor.baseVertex;
                    // One bad index makes the whole GPU recovery fail, and ReadRawMesh then
                    // returns null.
                    if (indices[i] < 0 || indices[i] >= vertexCount) throw new InvalidDataException("Recovered triangle index out of range");
                }
                raw.Triangles.Add(indices);
            }
            // The GPU path decodes neither normals nor tangents, so both are empty arrays rather
            // than null.
            raw.Normals = Array.Empty<Vector3>();
            raw.Tangents = Array.Empty<Vector4>();
            return raw;
        }

        private static byte[] ReadVertexStream(Mesh mesh, int stream)
        {
            // The buffer handle from the mesh is disposed in finally after its bytes are copied,
            // including when the readback throws.
            GraphicsBuffer buffer = null;
            try
            {
                buffer = mesh.GetVertexBuffer(stream);
                return ReadGpuBuffer(buffer);
            }
            finally { buffer?.Dispose(); }
        }

        private static byte[] ReadIndexBuffer(Mesh mesh)
        {
            GraphicsBuffer buffer = null;
            try
            {
                buffer = mesh.GetIndexBuffer();
                return ReadGpuBuffer(buffer);
            }
            finally { buffer?.Dispose(); }
        }

        private static byte[] ReadGpuBuffer(GraphicsBuffer buffer)
        {
            var request = AsyncGPUReadback.Request(buffer);
            // WaitForCompletion blocks the calling thread until the GPU copy finishes.
            request.WaitForCompletion();
            if (request.hasError) throw new InvalidOperationException("GPU refused buffer readback (backend/buffer usage limitation)");
            // ToArray copies layer 0 of the readback data into a managed array, which stays valid
            // after the request is gone.
            return request.GetData<byte>(0).ToArray();
        }

        private static float ReadFloat(byte[] bytes, int offset) => BitConverter.ToSingle(bytes, offset);

        /// <summary>
        /// Triangles starts out as an empty list, so both read paths can add to it directly.
        /// </summary>
        internal sealed class RawMesh
        {
            public Vector3[] Vertices;
            public Vector2[] UVs;
            public Vector3[] Normals;
            public Vector4[] Tangents;
            public List<int[]> Triangles = new List<int[]>();
        }
    }
}
