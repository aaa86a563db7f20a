// Plain stand-in of the Unity engine: Mesh with submeshes, its GPU vertex/index buffers, async readback and NativeArray.
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0 }

    public static class SystemInfo
    {
        /// <summary>
        /// Settable here and true by default, unlike Unity, where this property is read-only and
        /// reports what the device supports.
        /// </summary>
        public static bool supportsAsyncGPUReadback { get; set; } = true;
    }

    public sealed class Mesh : Object
    {
        private sealed class SubMesh
        {
            public int[] indices = Array.Empty<int>();
            public int baseVertex;
            public MeshTopology topology = MeshTopology.Triangles;
            public SubMesh Copy() => new SubMesh { indices = (int[])indices.Clone(), baseVertex = baseVertex, topology = topology };
        }

        private Vector3[] verts = Array.Empty<Vector3>();
        private Vector2[] uv0 = Array.Empty<Vector2>();
        private Vector3[] norms = Array.Empty<Vector3>();
        private Vector4[] tans = Array.Empty<Vector4>();
        private List<SubMesh> subMeshes = new List<SubMesh> { new SubMesh() };
        private bool readable = true;

        public Mesh() { }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable => readable;
        /// <summary>
        /// Only clears the readable flag and uploads nothing; the arrays stay in memory. Unity
        /// sends the data to the GPU and, when markNoLongerReadable is true, frees the CPU copy.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable && readable) readable = false; }

        private static T[] Copy<T>(T[] a) => a == null ? Array.Empty<T>() : (T[])a.Clone();
        private T[] Read<T>(T[] a) => readable ? (T[])a.Clone() : Array.Empty<T>();

        public Vector3[] vertices { get => Read(verts); set => verts = Copy(value); }
        public Vector2[] uv { get => Read(uv0); set => uv0 = Copy(value); }
        public Vector3[] normals { get => Read(norms); set => norms = Copy(value); }
        public Vector4[] tangents { get => Read(tans); set => tans = Copy(value); }
        public int vertexCount => verts.Length;
        public Bounds bounds { get; set; }

        public void SetVertices(List<Vector3> inVertices) => verts = inVertices == null ? Array.Empty<Vector3>() : inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => norms = inNormals == null ? Array.Empty<Vector3>() : inNormals.ToArray();
        public void SetTangents(List<Vector4> inTangents) => tans = inTangents == null ? Array.Empty<Vector4>() : inTangents.ToArray();
        /// <summary>
        /// Only channel 0 is stored, and any other channel is silently ignored, unlike Unity, which
        /// keeps separate UV channels 0 to 7.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv0 = uvs == null ? Array.Empty<Vector2>() : uvs.ToArray(); }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value), "subMeshCount can't be negative");
                while (subMeshes.Count > value) subMeshes.RemoveAt(subMeshes.Count - 1);
                while (subMeshes.Count < value) subMeshes.Add(new SubMesh());
            }
        }

        public int[] triangles
        {
            get
            {
                if (!readable) return Array.Empty<int>();
                var all = new List<int>();
                for (int i = 0; i < subMeshes.Count; i++) all.AddRange(AbsoluteIndices(i));
                return all.ToArray();
            }
            set { subMeshCount = 1; subMeshes[0] = new SubMesh { indices = Copy(value) }; RecalculateBounds(); }
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh, true, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= subMeshes.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            subMeshes[submesh] = new SubMesh { indices = Copy(triangles), baseVertex = baseVertex };
            if (calculateBounds) RecalculateBounds();
        }

        private int[] AbsoluteIndices(int submesh)
        {
            SubMesh s = subMeshes[submesh];
            var result = new int[s.indices.Length];
            for (int i = 0; i < result.Length; i++) result[i] = s.indices[i] + s.baseVertex;
            return result;
        }

        private void CheckSubMesh(int submesh) { if (submesh < 0 || submesh >= subMeshes.Count) throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount."); }
        public int[] GetTriangles(int submesh) { CheckSubMesh(submesh); return readable ? AbsoluteIndices(submesh) : Array.Empty<int>(); }
        public MeshTopology GetTopology(int submesh) { CheckSubMesh(submesh); return subMeshes[submesh].topology; }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            CheckSubMesh(index);
            int start = 0;
            for (int i = 0; i < index; i++) start += subMeshes[i].indices.Length;
            SubMesh s = subMeshes[index];
            return new SubMeshDescriptor(start, s.indices.Length, s.topology) { baseVertex = s.baseVertex };
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            foreach (Vector3 v in verts)
            {
                minX = Math.Min(minX, v.x); minY = Math.Min(minY, v.y); minZ = Math.Min(minZ, v.z);
                maxX = Math.Max(maxX, v.x); maxY = Math.Max(maxY, v.y); maxZ = Math.Max(maxZ, v.z);
            }
            bounds = new Bounds(new Vector3((minX + maxX) * 0.5f, (minY + maxY) * 0.5f, (minZ + maxZ) * 0.5f), new Vector3(maxX - minX, maxY - minY, maxZ - minZ));
        }

        public void RecalculateNormals()
        {
            int n = verts.Length;
            var acc = new double[n * 3];
            for (int s = 0; s < subMeshes.Count; s++)
            {
                if (subMeshes[s].topology != MeshTopology.Triangles) continue;
                int[] idx = AbsoluteIndices(s);
                for (int t = 0; t + 2 < idx.Length; t += 3)
                {
                    int a = idx[t], b = idx[t + 1], c = idx[t + 2];
                    if ((uint)a >= n || (uint)b >= n || (uint)c >= n) continue;
                    Vector3 p = verts[a], q = verts[b], r = verts[c];
                    double ux = q.x - p.x, uy = q.y - p.y, uz = q.z - p.z, vx = r.x - p.x, vy = r.y - p.y, vz = r.z - p.z;
                    double cx = uy * vz - uz * vy, cy = uz * vx - ux * vz, cz = ux * vy - uy * vx;
                    foreach (int k in new[] { a, b, c }) { acc[k * 3] += cx; acc[k * 3 + 1] += cy; acc[k * 3 + 2] += cz; }
                }
            }
            var result = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                double x = acc[i * 3], y = acc[i * 3 + 1], z = acc[i * 3 + 2], len = Math.Sqrt(x * x + y * y + z * z);
                result[i] = len > 1e-12 ? new Vector3((float)(x / len), (float)(y / len), (float)(z / len)) : new Vector3(0f, 0f, 0f);
            }
            norms = result;
        }

        // GPU side: one interleaved Float32 stream (Position, Normal, Tangent, TexCoord0), answered from the mesh's own data.
        private static int Dimension(VertexAttribute a) => a switch { VertexAttribute.Position => 3, VertexAttribute.Normal => 3, VertexAttribute.Tangent => 4, VertexAttribute.TexCoord0 => 2, _ => 0 };
        private static readonly VertexAttribute[] Layout = { VertexAttribute.Position, VertexAttribute.Normal, VertexAttribute.Tangent, VertexAttribute.TexCoord0 };

        public bool HasVertexAttribute(VertexAttribute attr)
        {
            int n = verts.Length;
            if (n == 0) return false;
            return attr switch { VertexAttribute.Position => true, VertexAttribute.Normal => norms.Length == n, VertexAttribute.Tangent => tans.Length == n, VertexAttribute.TexCoord0 => uv0.Length == n, _ => false };
        }
        /// <summary>
        /// Float32 for every attribute, present or not, unlike Unity, which reports the format the
        /// mesh actually stores, and that can be a format other than Float32.
        /// </summary>
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => VertexAttributeFormat.Float32;
        public int GetVertexAttributeDimension(VertexAttribute attr) => HasVertexAttribute(attr) ? Dimension(attr) : 0;
        public int GetVertexAttributeStream(VertexAttribute attr) => HasVertexAttribute(attr) ? 0 : -1;
        public int GetVertexAttributeOffset(VertexAttribute attr)
        {
            if (!HasVertexAttribute(attr)) return -1;
            int offset = 0;
            foreach (VertexAttribute a in Layout) { if (a == attr) return offset; if (HasVertexAttribute(a)) offset += Dimension(a) * 4; }
            return -1;
        }
        /// <summary>
        /// Fixed at one stream, unlike Unity, where a mesh can spread its attributes over several
        /// vertex streams.
        /// </summary>
        public int vertexBufferCount => 1;
        public int GetVertexBufferStride(int stream)
        {
            if (stream != 0) return 0;
            int stride = 0;
            foreach (VertexAttribute a in Layout) if (HasVertexAttribute(a)) stride += Dimension(a) * 4;
            return stride;
        }

        /// <summary>
        /// Each call packs a new byte snapshot of the current arrays, even for a mesh that is no
        /// longer readable. Later edits to the mesh do not reach a buffer that was already
        /// returned, unlike Unity, whose buffer refers to the mesh's own GPU data.
        /// </summary>
        public GraphicsBuffer GetVertexBuffer(int stream)
        {
            if (stream < 0 || stream >= vertexBufferCount) throw new ArgumentOutOfRangeException(nameof(stream), "Vertex stream index is out of range.");
            int n = verts.Length, stride = GetVertexBufferStride(0);
            bool hasN = HasVertexAttribute(VertexAttribute.Normal), hasT = HasVertexAttribute(VertexAttribute.Tangent), hasUV = HasVertexAttribute(VertexAttribute.TexCoord0);
            var data = new byte[n * stride];
            int o = 0;
            void Put(float f) { BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(o, 4), f); o += 4; }
            for (int i = 0; i < n; i++)
            {
                Put(verts[i].x); Put(verts[i].y); Put(verts[i].z);
                if (hasN) { Put(norms[i].x); Put(norms[i].y); Put(norms[i].z); }
                if (hasT) { Put(tans[i].x); Put(tans[i].y); Put(tans[i].z); Put(tans[i].w); }
                if (hasUV) { Put(uv0[i].x); Put(uv0[i].y); }
            }
            return new GraphicsBuffer(GraphicsBuffer.Target.Vertex, data, n, stride);
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            bool wide = indexFormat == IndexFormat.UInt32;
            if (!wide && verts.Length > 65535) throw new InvalidOperationException("Mesh '" + name + "' has " + verts.Length + " vertices, too many for a 16-bit index buffer (set indexFormat to UInt32).");
            int total = 0;
            foreach (SubMesh s in subMeshes) total += s.indices.Length;
            int size = wide ? 4 : 2;
            var data = new byte[total * size];
            int o = 0;
            foreach (SubMesh s in subMeshes)
                foreach (int index in s.indices)
                {
                    if (wide) BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(o, 4), (uint)index);
                    else if (index < 0 || index > ushort.MaxValue) throw new InvalidOperationException("Index " + index + " of mesh '" + name + "' does not fit a 16-bit index buffer.");
                    else BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(o, 2), (ushort)index);
                    o += size;
                }
            return new GraphicsBuffer(GraphicsBuffer.Target.Index, data, total, size);
        }

        internal override Object CloneAsset()
        {
            var copy = (Mesh)base.CloneAsset();
            copy.verts = Copy(verts); copy.uv0 = Copy(uv0); copy.norms = Copy(norms); copy.tans = Copy(tans);
            copy.subMeshes = subMeshes.ConvertAll(s => s.Copy());
            return copy;
        }
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags] public enum Target { Vertex = 1, Index = 2 }

        internal byte[] data;
        internal bool released;

        internal GraphicsBuffer(Target target, byte[] data, int count, int stride) { this.target = target; this.data = data; this.count = count; this.stride = stride; }

        public Target target { get; }
        public int count { get; }
        public int stride { get; }
        /// <summary>
        /// Only sets a flag and keeps the bytes, unlike Unity, which releases the GPU memory. After
        /// this, a readback request on the buffer reports an error.
        /// </summary>
        public void Dispose() => released = true;
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0 }
    public enum VertexAttributeFormat { Float32 }
    public enum ShadowCastingMode { Off, On }

    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, baseVertex;
        public MeshTopology topology;
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles) { this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; baseVertex = 0; }
        public override string ToString() => $"(topo={topology} indices={indexStart},{indexCount} baseVertex={baseVertex})";
    }

    public struct AsyncGPUReadbackRequest
    {
        private readonly byte[] bytes;
        private readonly bool error;
        internal AsyncGPUReadbackRequest(byte[] bytes, bool error) { this.bytes = bytes; this.error = error; }

        public bool hasError => error || bytes == null;
        /// <summary>
        /// Does nothing, because the request already holds a full copy of its bytes. Unity blocks
        /// here until the GPU has finished the readback.
        /// </summary>
        public void WaitForCompletion() { }
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (hasError) throw new InvalidOperationException("Cannot access the data as the readback request has an error.");
            if (layer != 0) throw new ArgumentOutOfRangeException(nameof(layer));
            return new NativeArray<T>(MemoryMarshal.Cast<byte, T>(bytes).ToArray(), Allocator.None);
        }
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src)
        {
            if (src == null || src.released || !SystemInfo.supportsAsyncGPUReadback) return new AsyncGPUReadbackRequest(null, true);
            return new AsyncGPUReadbackRequest((byte[])src.data.Clone(), false);
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        private T[] items;
        /// <summary>
        /// The allocator argument is ignored and the items live in a managed array, unlike Unity,
        /// which allocates native memory of the kind the allocator names.
        /// </summary>
        public NativeArray(T[] array, Allocator allocator) { if (array == null) throw new ArgumentNullException(nameof(array)); items = (T[])array.Clone(); }

        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        private T[] Items => items ?? throw new ObjectDisposedException("The NativeArray has been deallocated.");
        public T[] ToArray() => (T[])Items.Clone();
        /// <summary>
        /// Clears only this struct copy's reference, so other copies keep working. In Unity, every
        /// copy shares the freed memory, and later use of any of them fails.
        /// </summary>
        public void Dispose() => items = null;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
