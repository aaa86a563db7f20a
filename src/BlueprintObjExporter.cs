/*
 * Converts saved building blueprints into Wavefront OBJ models, each with a matching MTL material
 * file, PNG textures and a text manifest. Export drives the work as a coroutine and steps through
 * one blueprint at a time. For each piece line, the named prefab is resolved and flattened into
 * cached meshes by CachePrefab. Vertices are read from CPU copies when a mesh is readable, and
 * otherwise from GPU buffers. Cached geometry is then placed with the piece's saved transform and
 * appended to the OBJ. One prefab cache lives for the whole run, so every prefab is read and its
 * textures exported once, however many blueprints use it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace BriviVan
{
    internal static class BlueprintObjExporter
    {
        /// <summary>
        /// Parsing and formatting both use the invariant culture, so decimals always use a dot
        /// whatever the player's locale.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Number of handled pieces after which the export yields a frame, so the game keeps
        /// rendering during long exports.
        /// </summary>
        private const int PiecesPerFrame = 10;

        /// <summary>
        /// One material slice of a cached mesh; its triangle indices are local to the owning
        /// CachedMesh's vertex array.
        /// </summary>
        private sealed class CachedSubmesh
        {
            public int[] Triangles;
            public string MaterialKey;
            public Color Color;
            public bool HasColor;
            public string TexturePath;
        }
        /// <summary>
        /// Geometry of one mesh filter, already moved into the prefab root's local frame; UVs may
        /// be empty or shorter than Vertices.
        /// </summary>
        private sealed class CachedMesh
        {
            public string Name;
            public Vector3[] Vertices;
            public Vector2[] UVs;
            public readonly List<CachedSubmesh> Submeshes = new List<CachedSubmesh>();
        }
        /// <summary>
        /// Flattened result of one prefab: the meshes to emit per piece, plus warnings copied into
        /// the manifest the first time the prefab is cached.
        /// </summary>
        private sealed class CachedPrefab
        {
            public readonly List<CachedMesh> Meshes = new List<CachedMesh>();
            public readonly List<string> Warnings = new List<string>();
        }
        /// <summary>
        /// Material data written to the MTL, taken from the first submesh that produced a given
        /// material key.
        /// </summary>
        private sealed class ExportMaterial
        {
            public Color Color;
            public bool HasColor;
            public string TexturePath;
        }
        /// <summary>
        /// Mesh data as read from the CPU or the GPU, before it is transformed; Triangles holds one
        /// index array per submesh, empty for non-triangle topology.
        /// </summary>
        internal sealed class RawMesh
        {
            public Vector3[] Vertices;
            public Vector2[] UVs;
            public Vector3[] Normals = Array.Empty<Vector3>();
            public Vector4[] Tangents = Array.Empty<Vector4>();
            public readonly List<int[]> Triangles = new List<int[]>();
        }

        /// <summary>
        /// Runs as a coroutine and ends early if no local player exists, because prefab lookups
        /// need a loaded world.
        /// </summary>
        public static IEnumerator Export()
        {
            if (Player.m_localPlayer == null)
            {
                Jotunn.Logger.LogWarning("Enter a world before starting the dungeon export.");
                yield break;
            }

            string blueprintDirectory = Path.Combine(BepInEx.Paths.ConfigPath, "PlanBuild");
            string outputDirectory = Path.Combine(BepInEx.Paths.BepInExRootPath, "BelbevanDungeonExport");
            if (!Directory.Exists(blueprintDirectory))
            {
                Jotunn.Logger.LogError("Blueprint directory not found: " + blueprintDirectory);
                yield break;
            }
            string[] blueprintFiles = Directory.GetFiles(blueprintDirectory, "*.blueprint");
            if (blueprintFiles.Length == 0)
            {
                Jotunn.Logger.LogWarning("No .blueprint files found in: " + blueprintDirectory);
                yield break;
            }
            // Output lands under the BepInEx root, and any OBJ, MTL or manifest with the same name
            // from an earlier run is overwritten.
            Directory.CreateDirectory(outputDirectory);
            // Shared by every blueprint in this run, so a prefab used in many files is converted
            // once.
            var prefabCache = new Dictionary<string, CachedPrefab>();
            foreach (string input in blueprintFiles)
            {
                // Steps the nested routine by hand and passes on each yielded value, so frame
                // yields inside a blueprint still reach the caller.
                IEnumerator routine = ExportBlueprint(input, outputDirectory, prefabCache);
                while (routine.MoveNext()) yield return routine.Current;
            }
            Jotunn.Logger.LogInfo("All blueprint exports finished.");
        }

        /// <summary>
        /// Streams one blueprint into an OBJ while it collects materials and manifest lines, and
        /// writes the MTL and manifest only after every piece line has been read.
        /// </summary>
        private static IEnumerator ExportBlueprint(string input, string outputDirectory, Dictionary<string, CachedPrefab> prefabCache)
        {
            string fileName = Path.GetFileNameWithoutExtension(input);
            string objPath = Path.Combine(outputDirectory, fileName + ".obj");
            string mtlPath = Path.Combine(outputDirectory, fileName + ".mtl");
            string manifestPath = Path.Combine(outputDirectory, fileName + "_manifest.txt");
            // Maps each source material key to a short OBJ id such as mat_0001; ids are numbered
            // per blueprint, not per run.
            var materialIds = new Dictionary<string, string>();
            var materials = new Dictionary<string, ExportMaterial>();
            var manifest = new StringBuilder();
            // vertexOffset and uvOffset count every v and vt line written so far, because OBJ
            // indices are global and 1-based across the whole file.
            int vertexOffset = 0, uvOffset = 0, pieceCount = 0, meshCount = 0, missingCount = 0, materialNumber = 0,
                processedSinceYield = 0;
            bool readingPieces = false;
            Jotunn.Logger.LogInfo("Starting export: " + Path.GetFileName(input));
            using (var obj = new StreamWriter(objPath, false, new UTF8Encoding(false)))
            {
                obj.WriteLine("# Exported from Valheim by BriviVan");
                obj.WriteLine("mtllib " + fileName + ".mtl");
                foreach (string rawLine in File.ReadLines(input))
                {
                    string line = rawLine.Trim();
                    // Lines before the #Pieces header are skipped; after it, blank lines and other
                    // # lines are ignored.
                    if (line == "#Pieces") { readingPieces = true; continue; }
                    if (!readingPieces || line.Length == 0 || line.StartsWith("#")) continue;
                    try
                    {
                        var fields = line.Split(';');
                        // Piece lines need at least ten semicolon-separated fields, as
                        // TryParsePiece reads position from fields 3 to 5 and rotation from field
                        // 6 onward.
                        if (fields.Length < 10) continue;
                        string prefabName = fields[0].Trim();
                        if (prefabName.Length == 0) continue;
                        if (!TryParsePiece(fields, out Vector3 position, out Quaternion rotation, out Vector3 scale))
                        { manifest.AppendLine("INVALID TRANSFORM: " + prefabName); missingCount++; continue; }
                        if (!prefabCache.TryGetValue(prefabName, out CachedPrefab prefab))
                        {
                            GameObject source = PrefabManager.Instance.GetPrefab(prefabName);
                            if (source == null)
                            { manifest.AppendLine("MISSING PREFAB: " + prefabName); missingCount++; continue; }
                            // Warnings reach the manifest only on the first lookup, since later
                            // pieces reuse the cached prefab.
                            prefab = CachePrefab(source, prefabName, outputDirectory);
                            prefabCache[prefabName] = prefab;
                            foreach (string warning in prefab.Warnings) manifest.AppendLine("MESH WARNING: " + warning);
                            Jotunn.Logger.LogInfo("Cached prefab: " + prefabName + " " + $"({prefab.Meshes.Count} meshes)");
                        }
                        // A prefab with no usable meshes is still cached, so each later piece of
                        // it is reported again as zero geometry.
                        if (prefab.Meshes.Count == 0)
                        {
                            manifest.AppendLine("ZERO GEOMETRY: " + prefabName); missingCount++; continue;
                        }
                        pieceCount++;
                        manifest.AppendLine($"PIECE: {prefabName} | position={position} " +
                            $"rotation={rotation.eulerAngles} scale={scale}");
                        // The saved position, rotation and scale become one matrix and are applied
                        // to vertices already in the prefab's local frame.
                        Matrix4x4 transform = Matrix4x4.TRS(position, rotation, scale);
                        foreach (CachedMesh mesh in prefab.Meshes)
                        {
                            // Offsets are captured before this mesh's vertices are counted; face
                            // indices for this mesh add to these starting values.
                            int localVertexOffset = vertexOffset, localUvOffset = uvOffset;
                            // Keep every blueprint element isolated as a real OBJ object.
                            obj.WriteLine($"o piece_{pieceCount}_{SafeName(mesh.Name)}");

                            Vector3[] world = mesh.Vertices;
                            for (int i = 0; i < world.Length; i++)
                            {
                                Vector3 point = transform.MultiplyPoint3x4(world[i]);
                                // Emits transformed positions only; cached normals are not
                                // written, so OBJ viewers derive their own shading.
                                obj.WriteLine("v " + F(point.x) + " " + F(point.y) + " " + F(point.z));
                            }
                            vertexOffset += mesh.Vertices.Length;
                            Vector2[] uvs = mesh.UVs;
                            for (int i = 0; i < uvs.Length; i++)
                                obj.WriteLine("vt " + F(uvs[i].x) + " " + F(uvs[i].y));
                            uvOffset += mesh.UVs.Length;
                            foreach (CachedSubmesh submesh in mesh.Submeshes)
                            {
                                if (!materialIds.TryGetValue(submesh.MaterialKey, out string materialId))
                                {
                                    // First unseen key gets the next number; with two keys seen so
                                    // far, the third becomes mat_0003.
                                    materialId = $"mat_{++materialNumber:0000}";
                                    materialIds[submesh.MaterialKey] = materialId;
                                    materials[materialId] = new ExportMaterial { Color = submesh.Color,
                                        HasColor = submesh.HasColor, TexturePath = submesh.TexturePath };
                                }
                                obj.WriteLine("usemtl " + materialId);
                                int[] triangles = submesh.Triangles;
                                // Steps in triples; a trailing one or two indices that do not form
                                // a full triangle are dropped.
                                for (int i = 0; i + 2 < triangles.Length; i += 3)
                                {
                                    int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                                    // Triangles pointing outside this mesh's vertex array are
                                    // skipped instead of producing OBJ references into another
                                    // mesh.
                                    if (a < 0 || b < 0 || c < 0 || a >= mesh.Vertices.Length ||
                                        b >= mesh.Vertices.Length || c >= mesh.Vertices.Length) continue;
                                    // Faces get texture indices only when every vertex has a UV.
                                    // For example, with 8 vertices and 8 UVs already written,
                                    // local index 0 becomes "f 9/9".
                                    if (mesh.UVs.Length == mesh.Vertices.Length)
                                        obj.WriteLine($"f {localVertexOffset + a + 1}/{localUvOffset + a + 1} " +
                                            $"{localVertexOffset + b + 1}/{localUvOffset + b + 1} " +
                                            $"{localVertexOffset + c + 1}/{localUvOffset + c + 1}");
                                    else
                                        obj.WriteLine($"f {localVertexOffset + a + 1} " +
                                            $"{localVertexOffset + b + 1} {localVertexOffset + c + 1}");
                                }
                            }
                            meshCount++;
                        }
                    }
                    catch (Exception ex)
                    { manifest.AppendLine("EXPORT ERROR: " + line + " | " + ex.Message);
                      missingCount++; Jotunn.Logger.LogWarning("Could not export a blueprint piece: " + ex.Message); }
                    if (++processedSinceYield >= PiecesPerFrame)
                    {
                        processedSinceYield = 0;
                        // Yields null, so export resumes on the next frame.
                        yield return null;
                    }
                }
            }
            // Written after the OBJ loop because materials are found only while pieces are
            // processed; an empty material set still creates an empty file.
            using (var mtl = new StreamWriter(mtlPath, false, new UTF8Encoding(false)))
            {
                foreach (var pair in materials)
                {
                    mtl.WriteLine("newmtl " + pair.Key);
                    ExportMaterial material = pair.Value;
                    Color color = material.Color;
                    mtl.WriteLine("Kd " + F(color.r) + " " + F(color.g) + " " + F(color.b));
                    // Opacity comes from the material color's alpha, which is 1 when white is used
                    // as the fallback.
                    mtl.WriteLine("d " + F(color.a));
                    if (!string.IsNullOrEmpty(material.TexturePath))
                        mtl.WriteLine("map_Kd " + material.TexturePath);
                    mtl.WriteLine();
                }
            }
            // Totals are prepended once all lines are handled, so they sit above the per-piece
            // entries.
            manifest.Insert(0, $"Pieces exported: {pieceCount}\n" +
                $"Mesh filters exported: {meshCount}\n" +
                $"Missing/errors: {missingCount}\n\n");
            manifest.AppendLine();
            manifest.AppendLine("Material mapping (OBJ ID -> source material):");
            foreach (var pair in materialIds) manifest.AppendLine(pair.Value + " -> " + pair.Key);
            File.WriteAllText(manifestPath, manifest.ToString(), new UTF8Encoding(false));
            Jotunn.Logger.LogInfo($"Finished {fileName}: pieces={pieceCount}, " +
                $"meshes={meshCount}, errors={missingCount}");
            yield return null;
        }

        /// <summary>
        /// Walks the prefab's mesh filters, keeps visible ones, and stores their geometry baked
        /// into the prefab root's frame together with per-submesh material data.
        /// </summary>
        private static CachedPrefab CachePrefab(GameObject source, string prefabName, string outputDirectory)
        {
            var cached = new CachedPrefab();
            // Combined with each child's local-to-world matrix, this maps child-local points into
            // the root's local space whatever the prefab's own placement.
            Matrix4x4 rootToLocal = source.transform.worldToLocalMatrix;
            MeshFilter[] filters = source.GetComponentsInChildren<MeshFilter>(true);
            // Keyed by mesh instance id, so a mesh shared by several filters is read once; failed
            // reads cache null and are not retried.
            var rawMeshes = new Dictionary<int, RawMesh>();
            foreach (MeshFilter filter in filters)
            {
                Mesh sharedMesh = filter.sharedMesh;
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (sharedMesh == null || renderer == null) continue;

                // A prefab asset's root may itself be inactive, so when the hierarchy check fails
                // only the filter's ancestors below the root are tested with activeSelf.
                if (!filter.gameObject.activeInHierarchy || !renderer.enabled)
                {
                    bool pathActive = true;
                    for (var t = filter.transform; t != null && t != source.transform; t = t.parent)
                        if (!t.gameObject.activeSelf) { pathActive = false; break; }
                    if (!pathActive || !renderer.enabled) continue;
                }

                try
                {
                    int rawKey = sharedMesh.GetInstanceID();
                    if (!rawMeshes.TryGetValue(rawKey, out RawMesh raw))
                    {
                        raw = ReadRawMesh(sharedMesh, prefabName, cached.Warnings);
                        rawMeshes[rawKey] = raw;
                    }
                    // A null raw mesh means both the CPU read and the GPU read failed; the warning
                    // is already recorded.
                    if (raw == null) continue;
                    // Freeze the prefab into its own local frame once. The blueprint then
                    // reapplies its saved transform and the children cannot move independently.
                    Matrix4x4 localToPrefab = rootToLocal * filter.transform.localToWorldMatrix;
                    var cachedMesh = new CachedMesh { Name = filter.name, Vertices = new Vector3[raw.Vertices.Length],
                        UVs = raw.UVs };
                    for (int i = 0; i < raw.Vertices.Length; i++)
                        cachedMesh.Vertices[i] = localToPrefab.MultiplyPoint3x4(raw.Vertices[i]);
                    Material[] materials = renderer.sharedMaterials;
                    for (int sub = 0; sub < raw.Triangles.Count; sub++)
                    {
                        int[] triangles = raw.Triangles[sub];
                        if (triangles.Length == 0) continue;
                        // Submesh index matches material slot index; a submesh past the last slot
                        // gets no material, a key of "unknown", white color and no texture.
                        Material material = sub < materials.Length ? materials[sub] : null;
                        Texture2D baseTexture = null;
                        if (material != null)
                        {
                            // Tries the built-in main texture first, then a URP-style base map,
                            // and keeps only Texture2D results.
                            if (material.HasProperty("_MainTex"))
                                baseTexture = material.GetTexture("_MainTex") as Texture2D;
                            if (baseTexture == null && material.HasProperty("_BaseMap"))
                                baseTexture = material.GetTexture("_BaseMap") as Texture2D;
                        }
                        string texturePath = baseTexture != null ? ExportTexture(baseTexture, outputDirectory) : null;
                        // Key combines material name, shader name and texture name, so the same
                        // material name with a different texture gets its own OBJ material.
                        string key = material == null ? "unknown" :
                            material.name + "|" + (material.shader == null ? "unknown" : material.shader.name) +
                            "|" + (baseTexture == null ? "no-texture" : baseTexture.name);
                        cachedMesh.Submeshes.Add(new CachedSubmesh { Triangles = triangles,
                            MaterialKey = key,
                            Color = material != null && material.HasProperty("_Color") ? material.color :
                                    material != null && material.HasProperty("_BaseColor") ? material.GetColor("_BaseColor") : Color.white,
                            HasColor = material != null && (material.HasProperty("_Color") || material.HasProperty("_BaseColor")),
                            TexturePath = texturePath });
                    }
                    // Filters whose submeshes are all empty or non-triangle add no mesh.
                    if (cachedMesh.Submeshes.Count > 0) cached.Meshes.Add(cachedMesh);
                }
                catch (Exception ex)
                { cached.Warnings.Add(prefabName + "/" + filter.name + "/" + sharedMesh.name + ": " + ex.Message); }
            }
            return cached;
        }

        /// <summary>
        /// Returns CPU-side data when the mesh is readable, otherwise tries GPU readback, and
        /// returns null with a warning if both fail.
        /// </summary>
        internal static RawMesh ReadRawMesh(Mesh mesh, string prefabName, List<string> warnings)
        {
            // CPU path first: standard source meshes expose CPU streams and do not
            // require every vertex stream to be in GPU-readback-compatible layout.
            try
            {
                if (mesh.isReadable)
                {
                    var cpu = new RawMesh {
                        Vertices = mesh.vertices,
                        UVs = mesh.uv,
                        Normals = mesh.normals,
                        Tangents = mesh.tangents
                    };
                    for (int i = 0; i < mesh.subMeshCount; i++)
                        cpu.Triangles.Add(mesh.GetTopology(i) == MeshTopology.Triangles
                            ? mesh.GetTriangles(i) : Array.Empty<int>());
                    return cpu;
                }
            }
            catch (Exception ex)
            {
                warnings.Add(prefabName + "/" + mesh.name + ": CPU read failed: " + ex.Message);
            }

            try
            {
                // GPU recovery: works for both stream-separated layouts and interleaved
                // layouts. Position must be Float32x3; UVs must be Float32 x2+; triangle
                // indices come from GPU, so meshReadable is not required.
                RawMesh recovered = ReadBackMeshFromGPU(mesh);
                // The success note still goes to warnings, so the manifest shows which meshes came
                // from GPU data.
                warnings.Add(prefabName + "/" + mesh.name + ": GPU readback succeeded (" + recovered.Vertices.Length + " vertices)");
                return recovered;
            }
            catch (Exception ex)
            {
                warnings.Add(prefabName + "/" + mesh.name + ": GPU recovery unavailable: " +
                    ex.GetType().Name + " - " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Decodes raw vertex and index buffers from GPU memory using each attribute's stream,
        /// stride and offset; any unsupported format throws for ReadRawMesh to catch.
        /// </summary>
        private static RawMesh ReadBackMeshFromGPU(Mesh mesh)
        {
            if (!SystemInfo.supportsAsyncGPUReadback)
                throw new NotSupportedException("Async GPU readback unsupported by this graphics device");
            if (!mesh.HasVertexAttribute(VertexAttribute.Position))
                throw new NotSupportedException("Position attribute missing");
            if (mesh.GetVertexAttributeFormat(VertexAttribute.Position) != VertexAttributeFormat.Float32 ||
                mesh.GetVertexAttributeDimension(VertexAttribute.Position) < 3)
                throw new NotSupportedException("GPU vertex position format is not Float32x3");

            int positionStream = mesh.GetVertexAttributeStream(VertexAttribute.Position);
            // Holds each vertex stream read so far, so attributes interleaved in one stream cause
            // only one readback.
            var streams = new Dictionary<int, byte[]>();
            byte[] vertexBytes = ReadVertexStream(mesh, positionStream);
            streams[positionStream] = vertexBytes;
            int vertexCount = mesh.vertexCount;
            int stride = mesh.GetVertexBufferStride(positionStream);
            int positionOffset = mesh.GetVertexAttributeOffset(VertexAttribute.Position);
            var raw = new RawMesh { Vertices = new Vector3[vertexCount] };
            for (int i = 0; i < vertexCount; i++)
            {
                // Byte position of vertex i's position; with stride 32 and offset 0, vertex 2
                // starts at byte 64 and its z float at byte 72.
                int p = i * stride + positionOffset;
                raw.Vertices[i] = new Vector3(ReadFloat(vertexBytes, p),
                    ReadFloat(vertexBytes, p + 4), ReadFloat(vertexBytes, p + 8));
            }

            // UVs stay empty unless TexCoord0 is 32-bit float with at least two components; other
            // formats are ignored, not converted.
            raw.UVs = Array.Empty<Vector2>();
            if (mesh.HasVertexAttribute(VertexAttribute.TexCoord0) &&
                mesh.GetVertexAttributeFormat(VertexAttribute.TexCoord0) == VertexAttributeFormat.Float32 &&
                mesh.GetVertexAttributeDimension(VertexAttribute.TexCoord0) >= 2)
            {
                int uvStream = mesh.GetVertexAttributeStream(VertexAttribute.TexCoord0);
                if (!streams.TryGetValue(uvStream, out byte[] uvBytes))
                {
                    uvBytes = ReadVertexStream(mesh, uvStream);
                    streams[uvStream] = uvBytes;
                }
                int uvStride = mesh.GetVertexBufferStride(uvStream);
                int uvOffset = mesh.GetVertexAttributeOffset(VertexAttribute.TexCoord0);
                raw.UVs = new Vector2[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    int p = i * uvStride + uvOffset;
                    raw.UVs[i] = new Vector2(ReadFloat(uvBytes, p), ReadFloat(uvBytes, p + 4));
                }
            }
            // Normals are read only when stored as Float32 with three or more components;
            // otherwise the empty default remains.
            if (mesh.HasVertexAttribute(VertexAttribute.Normal) && mesh.GetVertexAttributeFormat(VertexAttribute.Normal) == VertexAttributeFormat.Float32 && mesh.GetVertexAttributeDimension(VertexAttribute.Normal) >= 3) {
                int normalStream = mesh.GetVertexAttributeStream(VertexAttribute.Normal);
                if (!streams.TryGetValue(normalStream, out byte[] normalBytes)) streams[normalStream] = normalBytes = ReadVertexStream(mesh, normalStream);
                int normalStride = mesh.GetVertexBufferStride(normalStream), normalOffset = mesh.GetVertexAttributeOffset(VertexAttribute.Normal);
                raw.Normals = new Vector3[vertexCount];
                for (int i = 0; i < vertexCount; i++) { int p = i * normalStride + normalOffset; raw.Normals[i] = new Vector3(ReadFloat(normalBytes, p), ReadFloat(normalBytes, p+4), ReadFloat(normalBytes, p+8)); }
            }
            // Tangents need four Float32 components, the fourth being read as w.
            if (mesh.HasVertexAttribute(VertexAttribute.Tangent) && mesh.GetVertexAttributeFormat(VertexAttribute.Tangent) == VertexAttributeFormat.Float32 && mesh.GetVertexAttributeDimension(VertexAttribute.Tangent) >= 4) {
                int tangentStream = mesh.GetVertexAttributeStream(VertexAttribute.Tangent);
                if (!streams.TryGetValue(tangentStream, out byte[] tangentBytes)) streams[tangentStream] = tangentBytes = ReadVertexStream(mesh, tangentStream);
                int tangentStride = mesh.GetVertexBufferStride(tangentStream), tangentOffset = mesh.GetVertexAttributeOffset(VertexAttribute.Tangent);
                raw.Tangents = new Vector4[vertexCount];
                for (int i = 0; i < vertexCount; i++) { int p = i * tangentStride + tangentOffset; raw.Tangents[i] = new Vector4(ReadFloat(tangentBytes, p), ReadFloat(tangentBytes, p+4), ReadFloat(tangentBytes, p+8), ReadFloat(tangentBytes, p+12)); }
            }

            byte[] indexBytes = ReadIndexBuffer(mesh);
            // Index width follows the mesh's index format, 2 bytes for UInt16 and 4 otherwise.
            int indexSize = mesh.indexFormat == IndexFormat.UInt16 ? 2 : 4;
            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                SubMeshDescriptor descriptor = mesh.GetSubMesh(sub);
                if (descriptor.topology != MeshTopology.Triangles) { raw.Triangles.Add(Array.Empty<int>()); continue; }
                int[] triangles = new int[descriptor.indexCount];
                for (int i = 0; i < triangles.Length; i++)
                {
                    // indexStart counts indices, not bytes, so it is multiplied by the index size;
                    // with UInt16 and indexStart 6, reading starts at byte 12.
                    int p = (descriptor.indexStart + i) * indexSize;
                    // baseVertex is added, so stored indices become absolute positions in the
                    // vertex array.
                    int index = (int)(indexSize == 2 ? BitConverter.ToUInt16(indexBytes, p) : BitConverter.ToUInt32(indexBytes, p)) + descriptor.baseVertex;
                    // An out-of-range index throws, so the whole GPU read fails rather than
                    // emitting faces that point past the vertices.
                    if (index < 0 || index >= vertexCount) throw new InvalidDataException("Recovered triangle index out of range");
                    triangles[i] = index;
                }
                raw.Triangles.Add(triangles);
            }
            return raw;
        }

        private static byte[] ReadVertexStream(Mesh mesh, int stream)
        {
            GraphicsBuffer buffer = null;
            // The buffer is disposed in finally even when readback throws; the returned bytes are
            // a managed copy.
            try { buffer = mesh.GetVertexBuffer(stream); return ReadGpuBuffer(buffer); }
            finally { buffer?.Dispose(); }
        }

        private static byte[] ReadIndexBuffer(Mesh mesh)
        {
            GraphicsBuffer buffer = null;
            try { buffer = mesh.GetIndexBuffer(); return ReadGpuBuffer(buffer); }
            finally { buffer?.Dispose(); }
        }

        private static byte[] ReadGpuBuffer(GraphicsBuffer buffer)
        {
            // WaitForCompletion blocks the calling frame until the GPU returns the data.
            AsyncGPUReadbackRequest request = AsyncGPUReadback.Request(buffer);
            request.WaitForCompletion();
            if (request.hasError) throw new InvalidOperationException("GPU refused buffer readback (backend/buffer usage limitation)");
            // ToArray copies the data into managed memory, so the caller can dispose the buffer
            // afterward.
            return request.GetData<byte>(0).ToArray();
        }

        private static float ReadFloat(byte[] bytes, int offset) => BitConverter.ToSingle(bytes, offset);

        /// <summary>
        /// Saves a texture as PNG under textures/ and returns its relative path, or null when the
        /// export fails.
        /// </summary>
        private static string ExportTexture(Texture2D source, string outputDirectory)
        {
            string textureDirectory = Path.Combine(outputDirectory, "textures");
            Directory.CreateDirectory(textureDirectory);
            string safeName = SafeName(source.name);
            if (string.IsNullOrWhiteSpace(safeName)) safeName = "texture";
            // The instance id is added so textures with the same name do not overwrite each other.
            string fileName = safeName + "_" + source.GetInstanceID() + ".png";
            string fullPath = Path.Combine(textureDirectory, fileName);
            // An existing file is reused without rewriting, which covers textures already exported
            // by earlier blueprints or runs.
            if (File.Exists(fullPath)) return "textures/" + fileName;

            Texture2D readable = null;
            RenderTexture temporary = null;
            RenderTexture previous = RenderTexture.active;
            try
            {
                temporary = RenderTexture.GetTemporary(source.width, source.height, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
                // Blit copies the texture through the GPU into a readable RGBA target, so
                // non-readable or compressed textures can still be saved.
                Graphics.Blit(source, temporary);
                RenderTexture.active = temporary;
                readable = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
                // ReadPixels reads from RenderTexture.active, which is why the temporary target is
                // made active first.
                readable.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
                readable.Apply();
                File.WriteAllBytes(fullPath, readable.EncodeToPNG());
                Jotunn.Logger.LogInfo($"Exported texture: {source.name} ({source.width}x{source.height})");
                return "textures/" + fileName;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Could not export texture '" + source.name + "': " + ex.Message);
                return null;
            }
            finally
            {
                // Restores the previously active render target and releases temporaries whether or
                // not the export succeeded.
                RenderTexture.active = previous;
                if (temporary != null) RenderTexture.ReleaseTemporary(temporary);
                if (readable != null) UnityEngine.Object.Destroy(readable);
            }
        }

        /// <summary>
        /// Reads position from fields 3 to 5, then finds the first empty field at or after index 6,
        /// which marks the end of the rotation values.
        /// </summary>
        private static bool TryParsePiece(string[] fields, out Vector3 position, out Quaternion rotation, out Vector3 scale)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            scale = Vector3.one;

            try
            {
                position = new Vector3(Parse(fields[3]), Parse(fields[4]), Parse(fields[5]));
                int sentinel = -1;
                // For example "Name;a;b;1;2;3;0;0;0;1;;1;1;1" has its empty field at index 10:
                // four rotation values as a quaternion, then scale from fields 11 to 13.
                for (int i = 6; i < fields.Length; i++)
                    if (fields[i].Length == 0) { sentinel = i; break; }
                if (sentinel < 0) return false;

                int rotationValues = sentinel - 6;
                // Three values before the empty field are read as Euler angles in degrees, and
                // four as quaternion x, y, z, w; any other count fails.
                if (rotationValues == 4)
                    rotation = new Quaternion(Parse(fields[6]), Parse(fields[7]), Parse(fields[8]), Parse(fields[9]));
                else if (rotationValues == 3)
                    rotation = Quaternion.Euler(Parse(fields[6]), Parse(fields[7]), Parse(fields[8]));
                else return false;

                // At least three fields must follow the empty field to hold the x, y and z scale.
                if (sentinel + 3 >= fields.Length) return false;
                scale = new Vector3(Parse(fields[sentinel + 1]), Parse(fields[sentinel + 2]), Parse(fields[sentinel + 3]));
                return true;
            }
            catch { return false; }
        }

        private static float ReadFloat(Unity.Collections.NativeArray<byte> data, int offset) =>
            BitConverter.ToSingle(new[] { data[offset], data[offset + 1], data[offset + 2], data[offset + 3] }, 0);

        private static float Parse(string value) => float.Parse(value, Invariant);
        /// <summary>
        /// "R" round-trip formatting keeps the float exact when the OBJ is read back.
        /// </summary>
        private static string F(float value) => value.ToString("R", Invariant);
        /// <summary>
        /// Replaces characters invalid in file names, and spaces, with underscores for object names
        /// and texture file names.
        /// </summary>
        private static string SafeName(string value)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '_');
            return value.Replace(' ', '_');
        }
    }
}
